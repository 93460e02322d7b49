// Stand-in for NetTopologySuite.IO.SqlServer2008, which is not served: converts between NTS geometries and
// Microsoft.SqlServer.Types' SqlGeometry through WKB. SqlGeometry needs a Windows-only native library at run time.
using System.Data.SqlTypes;
using Microsoft.SqlServer.Types;
using NetTopologySuite.Geometries;

namespace NetTopologySuite.IO
{
    public class MsSql2008GeometryReader
    {
        /// <summary>The geometry with the SqlGeometry's SRID; null for a null SqlGeometry.</summary>
        public Geometry Read(SqlGeometry geometry)
        {
            if (geometry == null || geometry.IsNull)
                return null;
            Geometry geom = new WKBReader().Read(geometry.STAsBinary().Value);
            geom.SRID = geometry.STSrid.Value;
            return geom;
        }
    }

    public class MsSql2008GeometryWriter
    {
        /// <summary>The SqlGeometry of the geometry, with its SRID.</summary>
        public SqlGeometry Write(Geometry geometry)
        {
            return SqlGeometry.STGeomFromWKB(new SqlBytes(new WKBWriter().Write(geometry)), geometry.SRID);
        }
    }
}

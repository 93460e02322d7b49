/*
 * Converts between NetTopologySuite geometries and Well-Known Text with that library's WKT reader
 * and writer.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace quanelin.Core3.Web.MapResources
{
    public static class WktSerializer
    {
        /// <summary>
        /// Parse errors are swallowed, so unreadable text returns null rather than throwing.
        /// </summary>
        public static Geometry Deserialize(string geostring)
        {
            WKTReader wktrd = new WKTReader();
            Geometry ret = null;
            try
            {
                ret = wktrd.Read(geostring);
            }
            catch
            {
            }
            if (ret == null)
            {
                try
                {
                    ret = wktrd.Read(geostring);
                }
                catch
                {
                }
            }
            if (ret == null)
            {
                try
                {
                    ret = wktrd.Read(geostring);
                }
                catch
                {
                }
            }
            return ret;
        }
        /// <summary>
        /// Parse errors propagate here, while a geometry of another type than T comes back as null
        /// through the as cast.
        /// </summary>
        public static T Deserialize<T>(string geostring) where T : Geometry
        {
            return new WKTReader().Read(geostring) as T;
        }

        public static string Serialize(Geometry geom)
        {
            return new WKTWriter().Write(geom);
        }
    }
}

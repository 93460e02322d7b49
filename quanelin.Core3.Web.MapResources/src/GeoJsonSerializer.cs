/*
 * Converts between NetTopologySuite geometries and GeoJSON text with that library's reader and
 * writer, offering one lenient reader that tries several geometry kinds and one typed reader that
 * lets read errors reach the caller.
 */
using NetTopologySuite.IO;
using NetTopologySuite.Geometries;

namespace quanelin.Core3.Web.MapResources
{
    public static class GeoJsonSerializer
    {
        /// <summary>
        /// Tries Point, then LineString, then Polygon, stopping at the first read that returns a
        /// geometry; each failure is swallowed, so text none of the three accept yields null
        /// instead of an exception.
        /// </summary>
        public static Geometry Deserialize(string geostring)
        {
            GeoJsonReader r = new GeoJsonReader();
            Geometry ret = null;
            try
            {
                ret = r.Read<NetTopologySuite.Geometries.Point>(geostring);
            }
            catch
            {
            }
            if (ret == null)
            {
                try
                {
                    ret = r.Read<NetTopologySuite.Geometries.LineString>(geostring);
                }
                catch
                {
                }
            }
            if (ret == null)
            {
                try
                {
                    ret = r.Read<NetTopologySuite.Geometries.Polygon>(geostring);
                }
                catch
                {
                }
            }
            return ret;


        }

        /// <summary>
        /// Unlike the untyped overload, read errors propagate to the caller.
        /// </summary>
        public static T Deserialize<T>(string geostring) where T : Geometry
        {
            return new GeoJsonReader().Read<T>(geostring);
        }

        public static string Serialize(Geometry geom)
        {
            return new GeoJsonWriter().Write(geom);
        }
    }
}

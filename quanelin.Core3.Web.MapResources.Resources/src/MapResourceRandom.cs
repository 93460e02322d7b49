/*
 * Serves generated point features instead of stored data. Each query returns one DataResult
 * holding a random number of points laid out over the given bounds. The count comes from
 * getRandomFC, kept below GetFeatureLimit, and the layout from GetFeatures(int, MapBounds).
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace quanelin.Core3.Web.MapResources
{
    public partial class MapResourceRandom : MapResource, IQueryResource
    {
        /// <summary>
        /// Exclusive upper bound for the random point count; the setter does no checks.
        /// </summary>
        int getFeatureLimit = 500;

        public MapResourceRandom(string name, string title) : base(name, title, "", MapResourceType.None) {}

        public int GetFeatureLimit
        {
            get { return getFeatureLimit; }
            set { getFeatureLimit = value; }
        }
        public DataResult[] GetFeatures(string[] layernames, string query = null)
        {
            DataResult[] results = new DataResult[] { GetFeatures(getRandomFC()) };
            return results;
        }
        public DataResult[] GetFeatures(string[] layernames, MapBounds bounds, string query = null)
        {
            DataResult[] results = new DataResult[] { GetFeatures(getRandomFC(), bounds) };
            return results;
        }

        /// <summary>
        /// Points go on shrinking rectangles: i % 4 picks a corner and i / 4 steps inward. With the
        /// default bounds and 8 points, the factors are 180 and 90, giving (-180,90), (180,90),
        /// (180,-90), (0,0), (0,0) and so on.
        /// </summary>
        public DataResult GetFeatures(int numberPoints, MapBounds bounds = null)
        {
            // A null bounds means the whole longitude and latitude range.
            bounds = bounds ?? new MapBounds(-180, -90, 180, 90);
            // The casts drop fractions, so a span of 10.7 is stepped as if it were 10.
            int XDistance = (int)(bounds.MaxX - bounds.MinX);
            int YDistance = (int)(bounds.MaxY - bounds.MinY);
            double xFactor = XDistance * 1.0 / (numberPoints / 4.0);
            double yFactor = YDistance * 1.0 / (numberPoints / 4.0);

            DataResult result = new DataResult();
            result.Results = new List<MapFeature>();
            for (int i = 1; i < numberPoints + 1; i++)
            {
                int DivRes = i / 4;
                int ModRes = i % 4;
                double lon = 0.0, lat = 0.0;
                switch (ModRes)
                {
                    case 0:
                        lon = bounds.MinX + DivRes * xFactor;
                        lat = bounds.MinY + DivRes * yFactor;
                        break;
                    case 1:
                        lon = bounds.MinX + DivRes * xFactor;
                        lat = bounds.MaxY - DivRes * yFactor;
                        break;
                    case 2:
                        lon = bounds.MaxX - DivRes * xFactor;
                        lat = bounds.MaxY - DivRes * yFactor;
                        break;
                    case 3:
                        lon = bounds.MaxX - DivRes * xFactor;
                        lat = bounds.MinY + DivRes * yFactor;
                        break;
                }
                Dictionary<string, object> attributes = new Dictionary<string, object>();
                // Invariant culture keeps '.' as the decimal separator in both the attributes and
                // the POINT text, so "POINT(-180 90)" reads the same under any locale.
                attributes.Add("LONGITUDE", lon.ToString(CultureInfo.InvariantCulture));
                attributes.Add("LATITUDE", lat.ToString(CultureInfo.InvariantCulture));

                result.Results.Add(new MapFeature() { Geometry = String.Format(CultureInfo.InvariantCulture, "POINT({0} {1})", lon, lat), Attributes = attributes });
            }

            return result;
        }

        /// <summary>
        /// The random points form one layer, named after the resource.
        /// </summary>
        public string[] GetLayers()
        {
            return new string[] { this.Name };
        }

        private int getRandomFC()
        {
            Random r = new Random();
            // Random.Next excludes the upper bound, so the count runs from 1 to GetFeatureLimit -
            // 1, which is 1 to 499 by default. A limit below 1 makes it throw.
            return r.Next(1, GetFeatureLimit);
        }
    }

}

/*
 * A MapResource of type WFS built from a URL, implementing IQueryResource with a feature limit
 * that starts at 500.
 */
using System;

namespace quanelin.Core3.Web.MapResources
{
    public partial class MapResourceWFS : MapResource, IQueryResource
    {
        int getFeatureLimit = 500;

        /// <summary>
        /// The base constructor requires a non-empty name and title, and passes url through
        /// unchecked.
        /// </summary>
        public MapResourceWFS(string name, string title, string url) : base(name, title, url, MapResourceType.WFS) {}

        /// <summary>
        /// The setter stores any value, including zero or negatives, without checks.
        /// </summary>
        public int GetFeatureLimit
        {
            get { return getFeatureLimit; }
            set { getFeatureLimit = value; }
        }
        public DataResult[] GetFeatures(string[] layernames, string query = null)
        {
            throw new Exception("not implemented");
        }
        public DataResult[] GetFeatures(string[] layernames, MapBounds bounds, string query = null)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// Like the feature queries, the layer list is not there yet for WFS.
        /// </summary>
        public string[] GetLayers()
        {
            throw new Exception("not implemented");
        }
    }
}

using System;

namespace quanelin.Core3.Web.MapResources
{
    public partial class MapResourceWFS
    {
        /// <summary>
        /// Like the feature queries, the layer list is not there yet for WFS.
        /// </summary>
        public string[] GetLayers()
        {
            throw new Exception("not implemented");
        }
    }
}

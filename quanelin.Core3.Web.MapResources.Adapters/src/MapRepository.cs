/*
 * Bundles up to three resource objects for one map source under a name and a title, and forwards
 * single-feature and render calls to them. Each Supports flag is only a null check on the matching
 * resource, so callers can test a flag before using that resource. The obsolete wrapper methods
 * pass each call straight to the resource without consulting the flags. The name and title get
 * generated defaults at construction when they are not given.
 */
using quanelin.Core3.Web.MapResources;
using System;

namespace quanelin.Core3.Web.MapResources.Adapters
{
    public class MapRepository : IMapRepository
    {
        private IRenderResource renderResource;
        private IQueryResource queryResource;
        private IEditResource editResource;
        private string name;
        private string title;

        public IRenderResource RenderResource { get { return renderResource; } }
        public IQueryResource QueryResource { get { return queryResource; } }
        public IEditResource EditResource { get { return editResource; } }
        public string Name { get { return name; } }
        public string Title { get { return title; } }
   
        public MapRepository(IRenderResource renderres, IQueryResource queryres=null, IEditResource editres=null, string name=null, string title=null)        
        {
            this.renderResource = renderres;
            this.queryResource = queryres;
            this.editResource = editres;
            // A null or empty name is replaced by a new random GUID string, so every instance ends
            // up with a non-empty name, and unnamed repositories get different names.
            this.name = String.IsNullOrEmpty(name) ? Guid.NewGuid().ToString() : name;
            // The title falls back to the final name, so with no name and no title both hold the
            // same GUID string.
            this.title = String.IsNullOrEmpty(title) ? this.name : title;
        }

        public bool SupportsQuery { get { return this.queryResource != null; } }
        public bool SupportsEdit { get { return this.editResource != null; } }
        public bool SupportsRender { get { return this.renderResource != null; } }

        [Obsolete("use RenderResource")]
        public byte[] RenderMap(MapBounds extent, int width, int height, string srsdefinition = null)
        {
            return this.renderResource.RenderMap(extent, width, height, srsdefinition);   
        }

        [Obsolete("use QueryResource")]
        public DataResult[] GetFeatures(string[] layernames, MapBounds extent, string query = null)
        {
            return queryResource.GetFeatures(layernames, extent, query);
        }

        [Obsolete("use QueryResource")]
        public DataResult[] GetFeatures(string[] layernames, string query = null)
        {
            return queryResource.GetFeatures(layernames, query);
        }


        [Obsolete("use EditResource")]
        public MapFeature[] AddFeature(MapFeature feature) 
        {
            // Wraps the single feature in a one-element array and returns whatever array the batch
            // call returns.
            return editResource.AddFeatures(new MapFeature[]{feature});
        }

        [Obsolete("use EditResource")]
        public void DeleteFeature(MapFeature feature) 
        {
            editResource.DeleteFeatures(new MapFeature[] {feature});
        }

        [Obsolete("use EditResource")]
        public MapFeature[] UpdateFeature(MapFeature feature) 
        {
            return this.editResource.UpdateFeatures(new MapFeature[] {feature});
        }
    }
}

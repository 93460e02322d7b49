/*
 * Describes a WMTS resource by its URL, with a fixed DataFrame in EPSG:3857 using meters. It
 * reports one layer, named from the resource name with "_WMTS" appended, under the resource
 * itself.
 */
using System;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceWMTS : MapResource, IMapResourceBase, IRenderResource
    {
        private DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get
            {
                return dataFrame;
            }
        }

        public MapResourceWMTS(string name, string title, string url, MapBounds maxExt = null)
            : base(name, title, url, MapResourceType.WMTS)
        {
            // Bounds are used only when the caller passes no maximum extent.
            maxExt = maxExt ?? new MapBounds(-20037508.3427877, -30240971.9583857, 20037508.3427877, 30240971.9583857);
            // Only the maximum extent differs between instances; the reference system, units and
            // the other frame values stay the same.
            dataFrame = new DataFrame("EPSG:3857", MapUnits.m, maxExt, 1.40625, 256, 256);
        }

        #region Methoden IMapResource

        public byte[] RenderMap(MapBounds extent, int width, int height, string srsdefinition = null)
        {
            throw new Exception("not implemented");
        }

        public byte[] RenderLegend(string layername)
        {
            throw new Exception("not implemented");
        }

        public string[] GetLayers()
        {
            throw new Exception("not implemented");
        }

        public ILayerInfo[] GetLayersInfo()
        {
            // For example, a resource named "ortho" reports the layer "ortho_WMTS" with "ortho" as
            // its parent.
            var layername = Name + "_WMTS";
            return new ILayerInfo[] {
                new MapInfo(){Name=Name,Title=Title,MinScale=0,MaxScale=0,Displayintoc=DisplayInToc,Defaultvisible=DefaultVisible},
                new LayerInfo(){Name=layername,Title=layername,MinScale=0,MaxScale=0,Displayintoc=true,Defaultvisible=true,ParentName=Name}
            };
        }

        /// <summary>
        /// Returns the resource and layer entries only when layernames contains the "_WMTS" layer
        /// name; otherwise the array is empty.
        /// </summary>
        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            var layername = Name + "_WMTS";
            if (layernames.Contains(layername))
            {
                return new ILayerInfo[] {
                    new MapInfo(){Name=Name,Title=Title,MinScale=0,MaxScale=0,Displayintoc=DisplayInToc,Defaultvisible=DefaultVisible},
                    new LayerInfo(){Name=layername,Title=layername,MinScale=0,MaxScale=0,Displayintoc=true,Defaultvisible=true,ParentName=Name}
                };
            }
            return new ILayerInfo[] { };
        }

        #endregion

    }
}

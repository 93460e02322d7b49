/*
 * Describes a Bing map resource that has no URL. It holds a map type, an API key and a DataFrame
 * in EPSG:3857 with meters, and reports one layer, named from the resource name and the map type,
 * under the resource itself.
 */
using System;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceBing : MapResource, IMapResourceBase, IRenderResource
    {
        /// <summary>
        /// The Road default is always replaced by the constructor argument.
        /// </summary>
        private MapTypeBing mapType = MapTypeBing.Road;
        private DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get
            {
                return dataFrame;
            }
        }

        public MapTypeBing MapType
        {
            get
            {
                return mapType;
            }
        }

        public string ApiKey { get; set; }

        public MapResourceBing(string name, string title, MapTypeBing mapType, MapBounds maxExt = null)
            : base(name, title, null, MapResourceType.Bing)
        {
            this.mapType = mapType;
            // Bounds are used only when no maximum extent is passed.
            maxExt = maxExt ?? new MapBounds(-20037508.3427877, -30240971.9583857, 20037508.3427877, 30240971.9583857);
            // Every instance gets the same EPSG:3857 frame in meters; only its maximum extent
            // varies.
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
            // The layer name joins Name and the enum member name; for example, "bg" with Road
            // gives "bg_Road".
            return new string[] { Name + "_" + Enum.GetName(typeof(MapTypeBing), mapType) };
        }

        public ILayerInfo[] GetLayersInfo()
        {
            var layername = Name + "_" + Enum.GetName(typeof(MapTypeBing), mapType);
            return new ILayerInfo[] {
                new MapInfo(){Name=Name,Title=Title,MinScale=0,MaxScale=0,Displayintoc=DisplayInToc,Defaultvisible=DefaultVisible},
                new LayerInfo(){Name=layername,Title=layername,MinScale=0,MaxScale=0,Displayintoc=true,Defaultvisible=true,ParentName=Name}
            };
        }

        /// <summary>
        /// Returns both entries only when layernames contains the generated layer name. Asking for
        /// the resource's own Name alone returns an empty array.
        /// </summary>
        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            var layername = Name + "_" + Enum.GetName(typeof(MapTypeBing), mapType);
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

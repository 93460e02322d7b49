/*
 * A MapResource of type XYZ built from a URL, with a DataFrame in EPSG:3857 and one layer named
 * after the resource with a "_BASEMAP" suffix. Its layer-info methods return the resource's
 * MapInfo and that layer as a child LayerInfo.
 */
using System;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceXYZ : MapResource, IMapResourceBase, IRenderResource
    {
        DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get { return dataFrame; }
        }
        public MapResourceXYZ(string name, string title, string url, MapBounds maxExt=null)
            : base(name, title, url, MapResourceType.XYZ)
        {
            // If maxExt is null these fixed bounds are used instead; a given extent is kept.
            maxExt = maxExt ?? new MapBounds(-2.00375083427877E7, -3.02409719583857E7, 2.00375083427877E7, 3.02409719583857E7);
            dataFrame = new DataFrame("EPSG:3857", MapUnits.m, maxExt, 1.40625, 256, 256);
        }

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
            // A resource named "tiles" yields the layer "tiles_BASEMAP", and only the map entry
            // follows the resource's display flags.
            string layerName = Name + "_BASEMAP";
            return new ILayerInfo[] { 
                new MapInfo() { Name = Name, Title=Title, MinScale=0, MaxScale=0, Displayintoc=DisplayInToc, Defaultvisible=DefaultVisible},
                new LayerInfo() { Name = layerName, Title = layerName, MinScale = 0, MaxScale = 0, Displayintoc = true, Defaultvisible = true, ParentName=Name}
            };
        }

        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            string layerName = Name + "_BASEMAP";
            // The request must name "<Name>_BASEMAP" exactly, case included; otherwise an empty
            // array comes back rather than null.
            if (layernames.Contains(layerName))
            {
                return new ILayerInfo[] { 
                    new MapInfo() { Name = Name, Title=Title, MinScale=0, MaxScale=0, Displayintoc=DisplayInToc, Defaultvisible= DefaultVisible},
                    new LayerInfo() { Name = layerName, Title = layerName, MinScale = 0, MaxScale = 0, Displayintoc = true, Defaultvisible = true, ParentName = Name }
                };
            }
            return new ILayerInfo[] { };
        }
    }
}

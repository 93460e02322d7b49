/*
 * A MapResource of type Google with no URL, one fixed layer named from the resource name and map
 * type, and a DataFrame in EPSG:3857 built at construction. Its layer-info methods return a
 * MapInfo for the resource, followed by a LayerInfo whose ParentName links it back.
 */
using System;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceGoogle : MapResource, IMapResourceBase, IRenderResource
    {
        DataFrame dataFrame;
        MapTypeGoogle mapType;

        public DataFrame DataFrame
        {
            get { return dataFrame; }
        }
        public MapTypeGoogle MapType
        {
            get { return mapType; }
        }
        public string ApiKey
        {
            get;
            set;
        }
        public MapResourceGoogle(string name, string title, MapTypeGoogle mapType, MapBounds maxExt = null)
            : base(name, title, null, MapResourceType.Google)
        {
            this.mapType = mapType;
            // A null maxExt falls back to these fixed bounds; a given extent is used as is.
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
            // Built the same way as in GetLayersInfo: a resource named "base" with Roadmap gives
            // "base_Roadmap".
            return new string[] { Name + "_" + Enum.GetName(typeof(MapTypeGoogle), mapType) };
        }

        public ILayerInfo[] GetLayersInfo()
        {
            string layerName = Name + "_" + Enum.GetName(typeof(MapTypeGoogle), mapType);
            // Both entries have MinScale and MaxScale 0. The map entry takes its display flags
            // from the resource, while the layer entry is always shown and visible.
            return new ILayerInfo[] { 
                new MapInfo() { Name = Name, Title=Title, MinScale=0, MaxScale=0, Displayintoc=DisplayInToc, Defaultvisible=DefaultVisible},
                new LayerInfo() { Name = layerName, Title = layerName, MinScale = 0, MaxScale = 0, Displayintoc = true, Defaultvisible = true, ParentName=Name}
            };
        }

        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            string layerName = Name + "_" + Enum.GetName(typeof(MapTypeGoogle), mapType);
            // Matching is exact and case-sensitive. Both entries come back only when the composed
            // layer name is requested; otherwise the result is an empty array, not null.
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

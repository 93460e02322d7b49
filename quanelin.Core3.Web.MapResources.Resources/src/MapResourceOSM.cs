/*
 * A MapResource of type OSM with no URL, one layer named from the resource name and MapTypeOSM,
 * and a DataFrame in EPSG:3857 built at construction. Its layer-info methods pair a MapInfo for
 * the resource with a LayerInfo child that names it as parent.
 */
using System;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceOSM : MapResource, IMapResourceBase, IRenderResource
    {
        DataFrame dataFrame;
        MapTypeOSM mapType;

        public DataFrame DataFrame
        {
            get { return dataFrame; }
        }
        public MapTypeOSM MapType
        {
            get { return mapType; }
        }

        public MapResourceOSM(string name, string title, MapTypeOSM mapType, MapBounds maxExt = null)
            : base(name, title, null, MapResourceType.OSM)
        {
            this.mapType = mapType;
            // Without maxExt these fixed bounds apply; a supplied extent is kept unchanged.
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
            // For a resource "streets" of type CycleMap this yields "streets_CycleMap", and the
            // layer-info methods compose the same name.
            return new string[] { Name + "_" + Enum.GetName(typeof(MapTypeOSM), mapType) };
        }

        public ILayerInfo[] GetLayersInfo()
        {
            string layerName = Name + "_" + Enum.GetName(typeof(MapTypeOSM), mapType);
            // Scales are 0 on both entries. Only the map entry copies DisplayInToc and
            // DefaultVisible, while the layer entry is fixed to shown and visible.
            return new ILayerInfo[] { 
                new MapInfo() { Name = Name, Title=Title, MinScale=0, MaxScale=0, Displayintoc=DisplayInToc, Defaultvisible=DefaultVisible},
                new LayerInfo() { Name = layerName, Title = layerName, MinScale = 0, MaxScale = 0, Displayintoc = true, Defaultvisible = true, ParentName=Name}
            };
        }

        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            string layerName = Name + "_" + Enum.GetName(typeof(MapTypeOSM), mapType);
            // An exact, case-sensitive match on the composed name returns both entries; any other
            // list, including an empty one, returns an empty array.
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

/*
 * Declares rendering a map image or a layer legend as bytes, and listing layer names and
 * ILayerInfo entries.
 */
namespace quanelin.Core3.Web.MapResources
{
    public interface IRenderResource
    {
        byte[] RenderMap(MapBounds extent, int width, int height, string srsdefinition = null);
        byte[] RenderLegend(string layername);

        string[] GetLayers();
        ILayerInfo[] GetLayersInfo(string[] layernames);
        ILayerInfo[] GetLayersInfo();
    }
}

/*
 * Declares feature queries by layer name, with or without MapBounds and a query string, plus layer
 * listing and a settable limit.
 */
namespace quanelin.Core3.Web.MapResources
{
    public interface IQueryResource
    {
        int GetFeatureLimit { get; set; }
        DataResult[] GetFeatures(string[] layernames, string query = null);
        DataResult[] GetFeatures(string[] layernames, MapBounds bounds, string query = null);
        string[] GetLayers();
    }

}

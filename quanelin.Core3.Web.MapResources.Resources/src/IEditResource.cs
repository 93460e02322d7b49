/*
 * Declares adding, deleting and updating MapFeature objects, each method taking any number of
 * features.
 */
namespace quanelin.Core3.Web.MapResources
{
    public interface IEditResource
    {
        MapFeature[] AddFeatures(params MapFeature[] feature);
        void DeleteFeatures(params MapFeature[] feature);
        MapFeature[] UpdateFeatures(params MapFeature[] feature);
    }
}

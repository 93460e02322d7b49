/*
 * Adds a read-only DataFrame, fixed at construction, to a MapResource so that it implements
 * IMapResourceBase.
 */
namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceBase : MapResource, IMapResourceBase
    {
        DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get { return dataFrame; }
        }
        public MapResourceBase(string name, string title, string url, MapResourceType type, DataFrame dataframe)
            : base(name, title, url, type)
        {
            dataFrame = dataframe;
        }
    }
}

/*
 * Adds a read-only DataFrame, supplied at construction, to a MapResourceWMS so it implements
 * IMapResourceBase.
 */
namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceWMSBase : MapResourceWMS, IMapResourceBase
    {
        DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get { return dataFrame; }
        }
        public MapResourceWMSBase(string name, string title, string url, DataFrame dataframe)
            : base(name, title, url)
        {
            dataFrame = dataframe;
        }
    }
}

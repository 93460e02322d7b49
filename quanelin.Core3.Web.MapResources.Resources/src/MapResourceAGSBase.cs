/*
 * Adds a DataFrame to the map service resource; it is supplied at construction and exposed
 * read-only for the IMapResourceBase contract.
 */
namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceAGSBase : MapResourceAGS, IMapResourceBase
    {
        private DataFrame dataFrame;

        public DataFrame DataFrame
        {
            get
            {
                return dataFrame;
            }
        }

        public MapResourceAGSBase(string name, string title, string url, DataFrame dataframe, MapTypeAGS mapType = MapTypeAGS.Dynamic)
            : base(name, title, url, mapType)
        {
            dataFrame = dataframe;
        }
    }

}

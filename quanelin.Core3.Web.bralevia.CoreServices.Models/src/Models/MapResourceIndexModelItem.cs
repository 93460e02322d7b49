using System.Collections.Generic;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// View model for a map resource in a list. TypeOptions holds the type's further addresses:
    /// FeatureServerUrl for AGS and WfsUrl for WMS resources.
    /// </summary>
    public class MapResourceIndexModelItem
    {
        public string Name { get; set; }

        public string Url { get; set; }

        public Dictionary<string, string> TypeOptions { get; set; }

        public MapResourceIndexModelItem()
        {
            TypeOptions = new Dictionary<string, string>();
        }

        public MapResourceIndexModelItem(IBraleviaMapResource mapres)
            : this()
        {
            Name = mapres.Name;
            Url = mapres.Url;
            if (mapres is BraleviaMapResourceAGS)
            {
                TypeOptions.Add("FeatureServerUrl", ((BraleviaMapResourceAGS)mapres).FeatureServerUrl);
            }
            else if (mapres is BraleviaMapResourceWMS)
            {
                TypeOptions.Add("WfsUrl", ((BraleviaMapResourceWMS)mapres).WfsUrl);
            }
        }
    }
}

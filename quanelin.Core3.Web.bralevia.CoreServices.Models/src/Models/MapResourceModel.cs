/*
 * Builds a view model for a map resource that can also carry models wrapped from extension
 * providers, one for each provider given.
 */
using System.ComponentModel.DataAnnotations;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Resources;

using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
	public class MapResourceModel : MapResourceIndexModelItem
	{
		public MapResourceModel()
		{

		}

		public MapResourceModel(IBraleviaMapResource mapres)
			: base(mapres)
		{

		}

		/// <param name="mapres"></param>
		/// <param name="extensions"></param>
		public MapResourceModel(IBraleviaMapResource mapres, List<ExtensionsProvider> extensions)
			: base(mapres)
		{
			// Only this constructor sets Extensions; after the other two it stays null. A null
			// extensions list would throw when the loop reads it.
			Extensions = new List<ExtensionsProviderModel>();
			foreach (ExtensionsProvider ext in extensions)
			{
				Extensions.Add(new ExtensionsProviderModel(ext));
			}
		}

		public List<ExtensionsProviderModel> Extensions { get; set; }
	}
}

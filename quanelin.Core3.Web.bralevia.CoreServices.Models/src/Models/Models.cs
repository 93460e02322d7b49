/*
 * Plain data models: a definition query aimed at a layer of a named map resource, and a row of
 * untyped values.
 */
using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
	public class DefinitionQueryModel
	{
		public string MapResourceName { get; set; }

		public string LayerName { get; set; }

		public string DefinitionQuery { get; set; }

	}

	public class DataRowModel : List<object>
	{
		public DataRowModel()
		{

		}
	}

}

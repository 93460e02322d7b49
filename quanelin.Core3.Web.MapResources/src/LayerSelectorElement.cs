/*
 * Defines the element tokens All, Mapresource and Layer of a layer selector expression and tests
 * whether a string is exactly one of them, case-sensitively.
 */
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
	struct LayerSelectorElement
	{
		public const string All = "*";
		public const string Mapresource = "mr";
		public const string Layer = "l";
		public static string[] GetAll() { return new string[] { LayerSelectorElement.All, LayerSelectorElement.Mapresource, LayerSelectorElement.Layer }; }

		public static bool IsElement(string s)
		{
			foreach (string el in LayerSelectorElement.GetAll())
			{
				if (el == s)
					return true;
			}
			return false;
		}
	}
}

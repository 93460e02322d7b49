/*
 * Lists the two relation characters of a selector expression, a space for Descendant and > for
 * Children, and tests a character against them.
 */
namespace quanelin.Core3.Web.MapResources
{
	struct LayerSelectorRelation
	{
		public const char Descendant = ' ';
		public const char Children = '>';

		public static char[] GetAll() { return new char[] { LayerSelectorRelation.Descendant, LayerSelectorRelation.Children }; }

		public static bool IsRelation(char c)
		{
			foreach (char relation in LayerSelectorRelation.GetAll())
			{
				if (relation == c)
					return true;
			}
			return false;
		}
	}
}

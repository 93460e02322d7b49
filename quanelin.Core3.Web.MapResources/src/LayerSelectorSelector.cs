/*
 * Holds the marker characters ByNameId (#) and ByTitle (.), plus None, and tests whether a
 * character or the start of a string is one of the two markers.
 */
namespace quanelin.Core3.Web.MapResources
{
	struct LayerSelectorSelector
	{
		public const char None = '\0';
		public const char ByNameId = '#';
		public const char ByTitle = '.';


		/// <summary>
		/// None is left out, so IsSelector('\0') is false.
		/// </summary>
		public static char[] GetAll() { return new char[] { LayerSelectorSelector.ByNameId, LayerSelectorSelector.ByTitle }; }

		public static bool IsSelector(char c)
		{
			foreach (char selector in LayerSelectorSelector.GetAll())
			{
				if (selector == c)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only the first character counts: #roads and .Roads both pass, null or empty text does
		/// not.
		/// </summary>
		public static bool IsSelector(string s)
		{
			if(!string.IsNullOrEmpty(s))
				return IsSelector(s[0]);
			return false;
			

		}
	}
}

using System.Collections.Generic;

using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.Extension.QueryBase.Models
{
	/// <summary>
	/// Listenelement für das Ergebnis "Suggestion"
	/// </summary>
	public class SuggestionModelItem
	{
		public SuggestionModelItem()
		{ }

		public SuggestionModelItem(object displayString, Dictionary<string,object> ids)
		{
			this.DisplayString = System.Convert.ToString(displayString);
			this.IDs = ids;
		}

		public SuggestionModelItem(object displayString, string idname, object id)
		{
			this.DisplayString = System.Convert.ToString(displayString);
			this.IDs = new Dictionary<string,object>();
			this.IDs.Add(idname, id);
		}

		/// <summary>
		/// Darstellungstext für User
		/// </summary>
		public string DisplayString { get; set; }

		/// <summary>
		/// Werte für die Unique-Felder, die identisch sein müssen
		/// </summary>
		public Dictionary<string,object> IDs { get; set; }
	}

	/// <summary>
	/// Ergebnisliste für "Suggestion"
	/// </summary>
	public class SuggestionModel : List<SuggestionModelItem>
	{ 
	}


    /// <summary>
    /// Listenelement für das Ergebnis "Suggestion"
    /// für das JQuery UI "Autocomplete"-Plugin.
    /// </summary>
    public class SuggestionModelJqUiAcItem
    {
        public SuggestionModelJqUiAcItem()
        { }

        public SuggestionModelJqUiAcItem(string label, string value)
        {
            this.label = label;
            this.value = value;
        }

        /// <summary>
        /// Der im Feld anzuzeigende Label.
        /// </summary>
        public string label { get; set; }

        /// <summary>
        /// Der in das Feld einzutragende Wert.
        /// </summary>
        public string value { get; set; }
    }

    /// <summary>
    /// Ergebnisliste für "Suggestion"
    /// für das JQuery UI "Autocomplete"-Plugin.
    /// </summary>
    public class SuggestionModelJqUiAc : List<SuggestionModelJqUiAcItem>
    {
        /// <summary>
        /// Erstellt ein Ergebnis für das Autocomplete-Plugin
        /// aus einem Datenmodell unserer Suggestion.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static SuggestionModelJqUiAc FromSuggestionModel(SuggestionModel model)
        {
            var result = new SuggestionModelJqUiAc();

            foreach (var item in model)
            {
                var resItem = new SuggestionModelJqUiAcItem();
                resItem.label = item.DisplayString;
                if (item.IDs != null)
                {
                    using (var en = item.IDs.GetEnumerator())
                    {
                        if (en.MoveNext())
                        {
                            resItem.value = en.Current.Value.ToString();
                        }
                    }
                }
                result.Add(resItem);
            }

            return result;
        }
    }

}

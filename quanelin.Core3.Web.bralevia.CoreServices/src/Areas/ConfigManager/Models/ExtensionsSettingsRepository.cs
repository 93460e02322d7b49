/*
 * Reads and edits the enabled flags of configured extensions through a web config manager that
 * each repository instance creates for itself. GetAll turns the providers of the extension section
 * into flat ExtensionsSettings rows for display. Update writes the rows' Enabled values back into
 * that section and then saves. ExtensionsSettingsList is a plain list type that these rows are
 * bound through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class ExtensionsSettingsRepository
    {
        private BraleviaWebConfigManager webConfigManager;

        public ExtensionsSettingsRepository()
        {
            webConfigManager = new BraleviaWebConfigManager();
        }

        public ExtensionsSettingsList GetAll()
        {
            var extsec = webConfigManager.Extension;

            var extensionsProvidersList = ExtensionsProvider.GetExtensionsProvider(extsec);

            var returnlist = new ExtensionsSettingsList();
            foreach (var provider in extensionsProvidersList)
            {
                // TypeName repeats Type.Name as a string for display next to the Type itself.
                returnlist.Add(new ExtensionsSettings() { 
                    Name = provider.Name, Type = provider.Type, 
                    Enabled=provider.Enabled,
                    TypeName = provider.Type.Name
                });
            }

            return returnlist;
        }

        public void Update(ExtensionsSettingsList setlist)
        {
            var extsec = webConfigManager.Extension;
            foreach (ExtensionsSettings setting in setlist)
            {
                // Rows are matched to extension entries by Name, and booleans are stored as
                // lower-case text, e.g. true becomes "true" rather than "True".
                extsec.Extensions[setting.Name].Parameters["enabled"] =setting.Enabled.ToString().ToLowerInvariant();
            }

            // Save is called once, after every row has been written.
            webConfigManager.Save();
        }
    }

    public class ExtensionsSettings
    {
        [Display(Name = "Name")]
        public string Name { get; set; }
        
        [Display(Name = "Enabled")]
        public bool Enabled { get; set; }

        [Display(Name = "Type")]
        public string TypeName { get; set; }

        [Display(Name = "Type")]
        public Type Type { get; set; }

    }

    public class ExtensionsSettingsList : List<ExtensionsSettings>
    {
    }
}

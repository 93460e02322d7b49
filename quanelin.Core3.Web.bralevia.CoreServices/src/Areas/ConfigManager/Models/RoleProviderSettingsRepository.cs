/*
 * Writes the role manager section of the web configuration from a ProviderSectionModel, on top of
 * ProviderSettingsRepository's webConfigManager and webConfigTemplate. Update sets the default
 * provider and enabled flag. It then checks whether a provider with that name is configured, and
 * if not it replaces the configured providers with the template's entry of that name. Finally it
 * applies the posted settings for the default and saves. The protected overrides give the base
 * class the role manager section's live and template provider collections and its current state.
 */
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class RoleProviderSettingsRepository : ProviderSettingsRepository
    {
        public override void Update(ProviderSectionModel setlist)
        {
            var profssec = webConfigManager.RoleManager;
            var profssecT = webConfigTemplate.RoleManager;
            
            profssec.DefaultProvider = setlist.DefaultProvider;
            profssec.Enabled = setlist.Enabled;
            
            var hascurrentprov = false;
            // Linear search by name, since the default must match a configured provider for the
            // existing list to be kept.
            foreach (ProviderSettings existingprov in profssec.Providers)
            {
                if (existingprov.Name == profssec.DefaultProvider)
                {
                    hascurrentprov = true;
                    break;
                }
            }

            // Example: configured A and B with default C leaves only the template's C, while
            // default A keeps A and B.
            if (!hascurrentprov)
            {
                profssec.Providers.Clear();
                profssec.Providers.Add(profssecT.Providers[profssec.DefaultProvider]);    
            }

            if (setlist.Providers != null)
            {
                // Only the posted provider matching the new default is applied, and the rest of
                // the posted list is ignored.
                var currentprov = setlist.Providers.Find(item => item.Name == profssec.DefaultProvider);
                if (currentprov != null)
                {
                    // Base overload for a single provider, with its flag passed as false.
                    Update(currentprov, false);
                }
            }
            // All edits above reach the file only through this Save.
            webConfigManager.Save();
        }

        protected override ProviderSettingsCollection getProvidersConfig()
        {
            return webConfigManager.RoleManager.Providers;
        }

        protected override ProviderSettingsCollection getProvidersTemplate()
        {
            return webConfigTemplate.RoleManager.Providers;
        }

        protected override ProviderSectionModel getProviderSectionModel()
        {
            var result = new ProviderSectionModel
                             {
                                 Enabled = webConfigManager.RoleManager.Enabled,
                                 DefaultProvider = webConfigManager.RoleManager.DefaultProvider
                             };
            return result;
        }
    }
}

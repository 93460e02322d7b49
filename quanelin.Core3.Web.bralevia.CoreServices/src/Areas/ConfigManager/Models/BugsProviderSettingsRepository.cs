/*
 * Writes the bugs section of the web configuration from a ProviderSectionModel, on top of
 * ProviderSettingsRepository's webConfigManager and webConfigTemplate. Update sets the default
 * provider and enabled flag. If the chosen default is not configured, it replaces the configured
 * providers with the template's entry of that name. It then applies the posted settings for that
 * provider and saves. The three protected overrides point the base class at the bugs section's
 * live and template provider collections and its current state.
 */
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class BugsProviderSettingsRepository : ProviderSettingsRepository
    {
        public override void Update(ProviderSectionModel setlist)
        {
            var profssec = webConfigManager.Bugs;
            var profssecT = webConfigTemplate.Bugs;
            profssec.DefaultProvider = setlist.DefaultProvider;
            profssec.Enabled = setlist.Enabled;
            var hascurrentprov = false;
            // Linear search by name for a configured provider matching the new default.
            foreach (ProviderSettings existingprov in profssec.Providers)
            {
                if (existingprov.Name == profssec.DefaultProvider)
                {
                    hascurrentprov = true;
                    break;
                }
            }

            // Example: providers A and B are configured and C becomes the default, so the list
            // becomes just the template's C. If A becomes the default, A and B both stay.
            if (!hascurrentprov)
            {
                profssec.Providers.Clear();
                profssec.Providers.Add(profssecT.Providers[profssec.DefaultProvider]);    
            }

            if (setlist.Providers != null)
            {
                // Only the posted entry whose name equals the default provider is applied, and any
                // other posted providers are ignored.
                var currentprov = setlist.Providers.Find(item => item.Name == profssec.DefaultProvider);
                if (currentprov != null)
                {
                    // Delegates to the base Update overload that takes one provider. The false is
                    // passed through as that method defines it.
                    Update(currentprov, false);
                }
            }

            // Nothing reaches the file until this Save, so every change above is written together.
            webConfigManager.Save();
        }

        protected override ProviderSettingsCollection getProvidersConfig()
        {
            return webConfigManager.Bugs.Providers;
        }

        protected override ProviderSettingsCollection getProvidersTemplate()
        {
            return webConfigTemplate.Bugs.Providers;
        }

        protected override ProviderSectionModel getProviderSectionModel()
        {
            var result = new ProviderSectionModel
            {
                Enabled = webConfigManager.Bugs.Enabled,
                DefaultProvider = webConfigManager.Bugs.DefaultProvider
            };
            return result;
        }
    }
}

/*
 * Writes the profile section of the web configuration from a ProviderSectionModel, on top of
 * ProviderSettingsRepository's webConfigManager and webConfigTemplate. Update sets the default
 * provider and enabled flag. When that default is not configured, it swaps the configured
 * providers for the template's entry of the same name. It then applies the posted settings for the
 * default and saves. The protected overrides give the base class the profile section's live and
 * template provider collections and its current state.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quaneLin.Core3.web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class ProfileProviderSettingsRepository : ProviderSettingsRepository
    {
        public override void Update(ProviderSectionModel setlist)
        {
            var profssec = webConfigManager.Profile;
            var profssecT = webConfigTemplate.Profile;
            profssec.DefaultProvider = setlist.DefaultProvider;
            profssec.Enabled = setlist.Enabled;

            // The name indexer returns null when no configured provider has that name. Example:
            // configured A and B with default C replaces the list with only the template's C,
            // while default A keeps A and B.
            if (profssec.Providers[profssec.DefaultProvider] == null)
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

            // Single write of every change made above.
            webConfigManager.Save();
        }

        protected override ProviderSettingsCollection getProvidersConfig()
        {
            return webConfigManager.Profile.Providers;
        }

        protected override ProviderSettingsCollection getProvidersTemplate()
        {
            return webConfigTemplate.Profile.Providers;
        }

        protected override ProviderSectionModel getProviderSectionModel()
        {
            var result = new ProviderSectionModel
                             {
                                 Enabled = webConfigManager.Profile.Enabled,
                                 DefaultProvider = webConfigManager.Profile.DefaultProvider
                             };
            return result;
        }
    }
}

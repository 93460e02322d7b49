/*
 * Applies a submitted membership section to the web config. It sets or clears the default
 * provider, makes sure that provider has an entry, copies the provider's posted parameters and
 * saves once. The three overrides point the shared base-class reads at the Membership section of
 * the live config and of the template.
 */
using System.Web;
using System.Web.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Configuration;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class MembershipProviderSettingsRepository : ProviderSettingsRepository
    {
        public override void Update(ProviderSectionModel setlist)
        {
            var profssec = webConfigManager.Membership;
            var profssectemplate = webConfigTemplate.Membership;
            // Disabling sets the default to null, so the loop below normally finds no match and
            // the provider collection is emptied.
            profssec.DefaultProvider = (setlist.Enabled ? setlist.DefaultProvider : null);
            bool found = false;
            foreach (ProviderSettings ps in profssec.Providers)
            {
                if (ps.Name == profssec.DefaultProvider)
                {
                    found = true;
                    break;
                }
            }
            // Example: with default "X" and no configured X entry, every configured provider is
            // removed and the template's X entry is copied in.
            if (!found)
            {
                profssec.Providers.Clear();
                if (profssec.DefaultProvider != null)
                    profssec.Providers.Add(profssectemplate.Providers[profssec.DefaultProvider]);
            }

            if (setlist.Providers != null)
            {
                var prof = setlist.Providers.Find(item => item.Name == profssec.DefaultProvider);
                if (prof != null)
                {
                    // Passing false defers saving, so the section change and the parameter copy
                    // are saved together below.
                    Update(prof, false);
                }
            }

            webConfigManager.Save();
        }

        protected override ProviderSettingsCollection getProvidersConfig()
        {
            return webConfigManager.Membership.Providers;
        }

        protected override ProviderSettingsCollection getProvidersTemplate()
        {
            return webConfigTemplate.Membership.Providers;
        }

        protected override ProviderSectionModel getProviderSectionModel()
        {
            var profssec = webConfigManager.Membership;
            var profssecmod = new ProviderSectionModel
            {
                Enabled = (!string.IsNullOrEmpty(profssec.DefaultProvider) && profssec.Providers.Count > 0),
                DefaultProvider = profssec.DefaultProvider
            };
            return profssecmod;
        }
    }
}

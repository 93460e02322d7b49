/*
 * Base for repositories that list and edit the provider entries of one web config section,
 * comparing the live web config with a template file under ~/ConfigTemplates. Subclasses supply
 * the section model and the two provider collections. The shared methods build sorted
 * ProviderSettingsModel lists from these and copy parameters back. Both config managers are
 * created in the constructor.
 */
using System;
using System.Configuration;
using System.Web;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using System.Web.Configuration;
using System.Configuration.Provider;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public abstract class ProviderSettingsRepository
    {
        protected BraleviaWebConfigManager webConfigManager;
        protected BraleviaWebConfigManager webConfigTemplate;

        public abstract void Update(ProviderSectionModel setlist);

        protected abstract ProviderSectionModel getProviderSectionModel();
        protected abstract ProviderSettingsCollection getProvidersConfig(); 
        protected abstract ProviderSettingsCollection getProvidersTemplate();

        public ProviderSettingsRepository()
        {
            webConfigManager = new BraleviaWebConfigManager();
            // HttpContext.Current must be non-null here, so instances can only be built while a
            // request is being handled.
            string webconfigtemplatePath = System.Web.HttpContext.Current.Server.MapPath("~/ConfigTemplates/web.config");
            webConfigTemplate = new BraleviaWebConfigManager(quaneLin.Core3.web.WebConfigManager.OpenWebConfigFile(webconfigtemplatePath));
        }

        /// <summary>
        /// Lists only the providers present in the live config, sorted.
        /// </summary>
        public ProviderSectionModel GetAllConfigured()
        {
            var profssec = getProviderSectionModel();
            var profs = getProvidersConfig();

            foreach (ProviderSettings profset in profs)
            {
                var setmod = new ProviderSettingsModel(profset);
                profssec.Providers.Add(setmod);
            }
            profssec.Providers.Sort();
            return profssec;
        }

        /// <summary>
        /// Configured entries are added first, then template entries whose name is not already
        /// listed, so a configured entry wins. Example: config {A} and template {A, B} give A from
        /// the config plus B from the template.
        /// </summary>
        public ProviderSectionModel GetAll()
        {
            var profssec = getProviderSectionModel();
            var profs = getProvidersConfig();

            foreach (ProviderSettings profset in profs) {
                ProviderSettingsModel model = new ProviderSettingsModel(profset);
                profssec.Providers.Add(model);
            }

            var templprofs = getProvidersTemplate();
            foreach (ProviderSettings templprofset in templprofs)
            {
                ProviderSettingsModel templmodel = new ProviderSettingsModel(templprofset);
                if (profssec.Providers.Find(item => item.Name == templmodel.Name) == null)
                {
                    profssec.Providers.Add(templmodel);
                }
            }
            profssec.Providers.Sort();
            return profssec;
        }

        public ProviderSettingsModel Get(string name)
        {
            var profs = getProvidersConfig();
            var profset = profs[name];
            var returnmodel = new ProviderSettingsModel(profset);
            return returnmodel;
        }

        /// <summary>
        /// Copies each posted parameter onto the configured entry with the same name, overwriting
        /// existing keys and keeping any keys that were not posted. Pass save as false to batch
        /// several changes before a single Save.
        /// </summary>
        public void Update(ProviderSettingsModel set, bool save = true)
        {
            var profs = getProvidersConfig();
            var profset = profs[set.Name];

            foreach (string key in set.Parameters.Keys)
            {
                profset.Parameters[key] = set.Parameters[key];
            }

            if (save)
            {
                webConfigManager.Save();
            }
        }
    }
}

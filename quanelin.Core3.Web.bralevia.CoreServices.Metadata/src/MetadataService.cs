/*
 * Gives static, lazily built access to the metadata providers configured in web.config and
 * forwards each call to the default one. Every public member calls LoadProviders first, so the
 * first use reads the section, instantiates all providers and picks the default, while later calls
 * reuse the two static fields. ReloadConfig clears both fields and builds them again, so
 * references handed out earlier keep the old instances while new calls reach fresh ones.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Web.Configuration;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// Static access to the default metadata provider configured in system.web/bralevia.metadata.
    /// </summary>
    public static class MetadataService
    {
        /// <summary>
        /// Guards the first build and the clearing in ReloadConfig; the null tests outside it take
        /// no lock.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Serves as the loaded flag: null means the section has not been read yet or a reload has
        /// cleared it.
        /// </summary>
        private static MetadataProvider _provider = null;
        private static MetadataProviderCollection _providers = null;

        /// <summary>
        /// Reads the section and builds the providers on first use; later calls skip the lock.
        /// </summary>
        private static void LoadProviders()
        {
            if (_provider == null)
            {
                lock (_lock)
                {
                    if (_provider == null)
                    {
                        // If the section is missing, GetSection returns null and the next step
                        // throws NullReferenceException on section.Providers.
                        MetadataSection section = (MetadataSection)WebConfigurationManager.GetSection("system.web/bralevia.metadata");
                        MetadataProviderCollection providers = new MetadataProviderCollection();
                        // Creates each configured provider from the type named in its entry and
                        // passes it the entry's parameters; an entry whose type does not derive
                        // from MetadataProvider makes this call throw.
                        ProvidersHelper.InstantiateProviders(section.Providers, providers, typeof(MetadataProvider));
                        // An unknown defaultProvider name gives null here, which the check below
                        // turns into a ProviderException.
                        MetadataProvider provider = providers[section.DefaultProvider];
                        if (provider == null)
                        {
                            throw new ProviderException("Unable to load default MetadataProvider");
                        }
                        // Both fields are set only once the default has been found, so a failed
                        // load leaves them null and the next call tries again.
                        _providers = providers;
                        _provider = provider;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the providers anew, so they read their metadata again.
        /// </summary>
        public static void ReloadConfig()
        {
            lock (_lock)
            {
                _provider = null;
                _providers = null;
            }
            // The load runs outside the lock above, so if another thread builds first, the second
            // null check in LoadProviders makes this call reuse that build.
            LoadProviders();
        }

        public static Dictionary<String, Application> GetAllApplications()
        {
            LoadProviders();
            return _provider.GetAllApplications();
        }

        public static Application GetApplication(string appname)
        {
            LoadProviders();
            return _provider.GetApplication(appname);
        }

        public static Dictionary<String, Application> GetApplicationsForRoles(string[] rolenames)
        {
            LoadProviders();
            return _provider.GetApplicationsForRoles(rolenames);
        }

        public static Dictionary<String, Application> GetApplicationsForPublic()
        {
            LoadProviders();
            return _provider.GetApplicationsForPublic();
        }

        public static void CreateApplication(Application app)
        {
            LoadProviders();
            _provider.CreateApplication(app);
        }

        public static bool DeleteApplication(string appname)
        {
            LoadProviders();
            return _provider.DeleteApplication(appname);
        }

        public static void UpdateApplication(Application app)
        {
            LoadProviders();
            _provider.UpdateApplication(app);
        }

        public static bool SupportsExtension(string extensionname)
        {
            LoadProviders();
            // SupportedExtensions is a List, so Contains matches names case-sensitively.
            return _provider.SupportedExtensions.Contains(extensionname);
        }

        public static object GetExtensionConfig(string extensionname, string applicationname)
        {
            LoadProviders();
            return _provider.GetExtensionConfig(extensionname, applicationname);
        }

        public static object GetExtensionConfig(string extensionname, string applicationname, string rolename)
        {
            LoadProviders();
            return _provider.GetExtensionConfig(extensionname, applicationname, rolename);
        }

        public static object GetExtensionConfig(string extensionname, string applicationname, String[] rolenames)
        {
            LoadProviders();
            return _provider.GetExtensionConfig(extensionname, applicationname, rolenames);
        }

        /// <summary>
        /// Returns the instance current at the time of the call; a reference held across
        /// ReloadConfig still points to the old provider.
        /// </summary>
        public static MetadataProvider Provider
        {
            get
            {
                LoadProviders();
                return _provider;
            }
        }

        /// <summary>
        /// Includes the default provider and every other configured one, built in the same load.
        /// </summary>
        public static MetadataProviderCollection Providers
        {
            get
            {
                LoadProviders();
                return _providers;
            }
        }
    }
}

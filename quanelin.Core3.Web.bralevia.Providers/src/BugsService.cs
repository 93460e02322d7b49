/*
 * Gives the application one static entry point to bug reporting, backed by providers named in the
 * system.web/bralevia.bugs configuration section. Every public member first calls LoadProviders,
 * which reads the section once under a lock, builds the provider collection when the section is
 * enabled, and picks the default provider by name. The result lives in static fields shared by all
 * threads for the rest of the process, and AddBug, GetBugs and ApplicationName forward to that
 * default provider.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
    using quanelin.Core3.Web.bralevia.CoreServices.Models;
    using System.Collections.Generic;
    using System.Configuration.Provider;
    using System.Runtime.CompilerServices;
    using System.Web.Configuration;

    public static class BugsService
    {
        /// <summary>
        /// Volatile so that the unlocked check in LoadProviders sees the flag once it has been
        /// written inside the lock.
        /// </summary>
        private static volatile bool _configLoaded = false;
        private static bool _enabled = false;
        private static object _lock = new object();
        private static BugsProvider _provider = null;
        private static BugsProviderCollection _providers = null;

        /// <summary>
        /// Reads the system.web/bralevia.bugs section on first use; later calls skip the lock.
        /// </summary>
        private static void LoadProviders()
        {
            if (!_configLoaded && (_provider == null))
            {
                lock (_lock)
                {
                    // Checked again inside the lock because another thread may have finished
                    // loading while this one waited.
                    if (_provider == null)
                    {
                        BugsSection section = (BugsSection) WebConfigurationManager.GetSection("system.web/bralevia.bugs");
                        _enabled = section.Enabled;
                        if (_enabled)
                        {
                            _providers = new BugsProviderCollection();
                            // Creates and initializes each configured provider, requiring every
                            // configured type to derive from BugsProvider.
                            ProvidersHelper.InstantiateProviders(section.Providers, _providers, typeof(BugsProvider));
                            _provider = _providers[section.DefaultProvider];
                            if (_provider == null)
                            {
                                throw new ProviderException("Unable to load default BugsProvider");
                            }
                        }
                        // Set last: other threads skip the lock only once the provider is built.
                        _configLoaded = true;
                        return;
                    }
                }
            }
        }

        public static bool AddBug(BugModel bug)
        {
            LoadProviders();
            return _provider.AddBug(bug);
        }

        public static List<BugModel> GetBugs()
        {
            LoadProviders();
            return _provider.GetBugs();
        }

        /// <summary>
        /// When the section is disabled no provider is built, so this is false and Provider and
        /// Providers return null.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                LoadProviders();
                return _enabled;
            }
        }

        public static string ApplicationName
        {
            get
            {
                LoadProviders();
                return _provider.ApplicationName;
            }
            set
            {
                LoadProviders();
                _provider.ApplicationName = value;
            }
        }

        public static BugsProvider Provider
        {
            get
            {
                LoadProviders();
                return _provider;
            }
        }

        public static BugsProviderCollection Providers
        {
            get
            {
                LoadProviders();
                return _providers;
            }
        }
    }
}

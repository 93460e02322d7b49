using System.Configuration;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// system.web/bralevia.metadata: the metadata providers and the default one.
    /// </summary>
    public class MetadataSection : ConfigurationSection
    {
        [ConfigurationProperty("defaultProvider")]
        public string DefaultProvider
        {
            get { return (string)base["defaultProvider"]; }
            set { base["defaultProvider"] = value; }
        }

        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)base["providers"]; }
        }
    }

    /// <summary>
    /// system.web/bralevia.bugs: whether bug reports are taken, the providers and the default one.
    /// </summary>
    public class BugsSection : ConfigurationSection
    {
        [ConfigurationProperty("enabled", DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)base["enabled"]; }
            set { base["enabled"] = value; }
        }

        [ConfigurationProperty("defaultProvider")]
        public string DefaultProvider
        {
            get { return (string)base["defaultProvider"]; }
            set { base["defaultProvider"] = value; }
        }

        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)base["providers"]; }
        }
    }

    /// <summary>
    /// system.web/bralevia.extensions: one entry per extension with name, type, enabled and the
    /// extension's own parameters.
    /// </summary>
    public class ExtensionSection : ConfigurationSection
    {
        [ConfigurationProperty("extensions")]
        public ProviderSettingsCollection Extensions
        {
            get { return (ProviderSettingsCollection)base["extensions"]; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    /// <summary>
    /// One entry of system.web/bralevia.extensions: the extension's name, its type, whether it is
    /// enabled and its parameters (enabled among them).
    /// </summary>
    public class ExtensionsProvider
    {
        public string Name { get; private set; }
        public Type Type { get; private set; }

        /// <summary>
        /// An entry without an enabled parameter is enabled.
        /// </summary>
        public bool Enabled { get; private set; }
        public NameValueCollection Parameters { get; private set; }

        public ExtensionsProvider(ProviderSettings settings)
        {
            Name = settings.Name;
            Type = Type.GetType(settings.Type, true);
            Parameters = new NameValueCollection(settings.Parameters);
            Enabled = string.IsNullOrEmpty(Parameters["enabled"]) || bool.Parse(Parameters["enabled"]);
        }

        /// <summary>
        /// A new instance of the extension's type, e.g. a controller for one request.
        /// </summary>
        public object CreateInstance()
        {
            return Activator.CreateInstance(Type);
        }

        /// <summary>
        /// Every configured extension, enabled or not, in configuration order.
        /// </summary>
        public static List<ExtensionsProvider> GetExtensionsProvider(ExtensionSection section)
        {
            List<ExtensionsProvider> providers = new List<ExtensionsProvider>();
            foreach (ProviderSettings settings in section.Extensions)
            {
                providers.Add(new ExtensionsProvider(settings));
            }
            return providers;
        }
    }
}

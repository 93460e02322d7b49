/*
 * Holds the configured bug providers by name, refusing anything that is not a BugsProvider when
 * added so that the typed indexer's cast cannot fail.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using System;
    using System.Configuration.Provider;
    using System.Runtime.CompilerServices;

    public class BugsProviderCollection : ProviderCollection
    {
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (!(provider is BugsProvider))
            {
                throw new ArgumentException("Invalid provider type", "provider");
            }
            base.Add(provider);
        }

        /// <summary>
        /// Returns null for an unknown name, which BugsService turns into a ProviderException when
        /// looking up the default provider.
        /// </summary>
        public BugsProvider this[string name]
        {
            get
            {
                return (BugsProvider) base[name];
            }
        }
    }
}

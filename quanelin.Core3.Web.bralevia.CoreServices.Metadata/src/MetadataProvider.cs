/*
 * Declares what every metadata back end provides: reading applications (all, for given roles or
 * for the public), changing applications along with their roles and map resources, and returning
 * per-extension configuration. MetadataProviderCollection admits only these providers, so code
 * reading it by name gets a MetadataProvider without a failing cast.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// Base for metadata back ends; MetadataService builds the configured ones and uses the default.
    /// </summary>
    public abstract class MetadataProvider : ProviderBase
    {
        public abstract string ApplicationName { get; set; }

        public abstract Application GetApplication(string appname);
        public abstract Dictionary<String, Application> GetAllApplications();
        /// <summary>
        /// How roles select applications is left to each provider; the base fixes only the result
        /// type.
        /// </summary>
        public abstract Dictionary<String, Application> GetApplicationsForRoles(string[] rolenames);
        public abstract Dictionary<String, Application> GetApplicationsForPublic();

        public abstract void CreateApplication(Application app);
        public abstract bool DeleteApplication(string appname);
        public abstract void UpdateApplication(Application app);
        public abstract void AddRolesToApplications(string[] rolenames, string[] appnames);
        public abstract void RemoveRolesFromApplications(string[] rolenames, string[] appnames);
        public abstract void AddMapResourcesToApplication(string appname, IBraleviaMapResource mapres);
        public abstract void RemoveMapResourcesFromApplication(string appname, IBraleviaMapResource mapres);

        /// <summary>
        /// Names of the extensions whose configuration this provider holds.
        /// </summary>
        public abstract List<String> SupportedExtensions { get; }
        public abstract object GetExtensionConfig(string extensionname, string applicationname);
        public abstract object GetExtensionConfig(string extensionname, string applicationname, string rolename);
        /// <summary>
        /// Overloads for no role, one role and several roles; what each returns, and the real type
        /// behind object, depend on the provider and the extension.
        /// </summary>
        public abstract object GetExtensionConfig(string extensionname, string applicationname, String[] rolenames);
    }

    public class MetadataProviderCollection : ProviderCollection
    {
        /// <summary>
        /// Rejects anything but a MetadataProvider, so the typed indexer's cast cannot fail.
        /// </summary>
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            if (!(provider is MetadataProvider))
            {
                throw new ArgumentException("Invalid provider type", "provider");
            }
            // The base Add refuses a second provider with a name already held.
            base.Add(provider);
        }

        public new MetadataProvider this[string name]
        {
            // For an unknown name the base indexer gives null and the cast passes it through, so
            // callers test for null, as LoadProviders does.
            get { return (MetadataProvider)base[name]; }
        }
    }
}

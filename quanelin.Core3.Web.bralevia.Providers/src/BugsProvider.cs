/*
 * Defines the base contract for bug-report providers in the configuration provider model: accept
 * one BugModel, return the stored list, and carry a settable application name.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using quanelin.Core3.Web.bralevia.CoreServices.Models;
    using System.Collections.Generic;
    using System.Configuration.Provider;
    using System.Runtime.CompilerServices;

    public abstract class BugsProvider : ProviderBase
    {
        protected BugsProvider()
        {
        }

        public abstract bool AddBug(BugModel bug);
        public abstract List<BugModel> GetBugs();

        public abstract string ApplicationName { get; set; }
    }
}

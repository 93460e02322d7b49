/*
 * Declares the contract for an extension that handles a named action, given request parameters and
 * an application, and returns an untyped result.
 */
using System.Collections.Specialized;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    public interface IApplicationExtension : IExtension
    {
        object OnAction(string action, NameValueCollection parameters, quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application application);
    }
}

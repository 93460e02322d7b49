/*
 * Declares the contract for an extension whose actions receive the targeted map resource as well
 * as the application, returning an untyped result.
 */
using System.Collections.Specialized;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    public interface IMapResourceExtension : IExtension
    {
        object OnAction(string action, NameValueCollection parameters, quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application application, MapResource mapresource);
    }
}

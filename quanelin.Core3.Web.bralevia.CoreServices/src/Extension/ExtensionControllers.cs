using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers
{
    /// <summary>
    /// Base of the extensions of an application; the hooks let an extension add to the
    /// applications index and to one application's model.
    /// </summary>
    public abstract class ApplicationExtensionController : BraleviaController
    {
        /// <summary>
        /// The extension's url part: applications/{applicationname}/extensions/{Name}.
        /// </summary>
        public abstract string Name { get; }

        protected List<ExtensionRoute> routes = new List<ExtensionRoute>();

        /// <summary>
        /// Adds the extension's routes to routes, each url below the extension's own.
        /// </summary>
        protected abstract void fillRoutes();

        public void RegisterRoutes(RouteCollection routecollection)
        {
            fillRoutes();
            ExtensionRoute.Map(routecollection, "applications/{applicationname}/extensions/" + Name, GetType(), routes);
        }

        public virtual void OnApplicationIndex(HttpContextBase context, ApplicationIndexModel model)
        {
        }

        public virtual void OnApplication(HttpContextBase context, Application app, ApplicationModel model)
        {
        }
    }

    /// <summary>
    /// Base of the extensions of a map resource; the hooks let an extension change a map resource
    /// index and one map resource's model.
    /// </summary>
    public abstract class MapResourceExtensionController : BraleviaController
    {
        /// <summary>
        /// The extension's url part: applications/{applicationname}/mapresources/{mapresourcename}/extensions/{Name}.
        /// </summary>
        public abstract string Name { get; }

        protected List<ExtensionRoute> routes = new List<ExtensionRoute>();

        protected abstract void fillRoutes();

        public void RegisterRoutes(RouteCollection routecollection)
        {
            fillRoutes();
            ExtensionRoute.Map(routecollection, "applications/{applicationname}/mapresources/{mapresourcename}/extensions/" + Name, GetType(), routes);
        }

        /// <summary>
        /// The map resource of the application as the current user's roles may see it, or null.
        /// </summary>
        protected IBraleviaMapResource getMapResource(string applicationname, string mapresourcename)
        {
            if (!Applications.ContainsKey(applicationname))
            {
                return null;
            }
            string[] roles = Roles.Enabled ? Roles.GetRolesForUser(HttpContext.User.Identity.Name) : new string[0];
            Dictionary<string, IBraleviaMapResource> mapresources = Applications[applicationname].GetMapResources(roles, true);
            return mapresources.ContainsKey(mapresourcename) ? mapresources[mapresourcename] : null;
        }

        public virtual void OnMapResourceIndex(HttpContextBase context, Application app, MapResourceIndexModel model)
        {
        }

        public virtual void OnMapResource(HttpContextBase context, Application app, IBraleviaMapResource mapres, MapResourceModel model)
        {
        }
    }

}

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    /// <summary>
    /// A route of an extension: its url below the extension's own and its defaults.
    /// </summary>
    public class ExtensionRoute
    {
        public ExtensionRoute(string url, object defaults)
        {
            Url = url;
            Defaults = defaults;
        }

        public string Url { get; private set; }
        public object Defaults { get; private set; }

        /// <summary>
        /// Maps the routes below prefix, in their order, to the controller's namespace only.
        /// </summary>
        internal static void Map(RouteCollection routecollection, string prefix, Type controllertype, List<ExtensionRoute> routes)
        {
            for (int i = 0; i < routes.Count; i++)
            {
                routecollection.MapRoute(controllertype.FullName + "_" + i, prefix + routes[i].Url, routes[i].Defaults, new string[] { controllertype.Namespace })
                    .DataTokens["UseNamespaceFallback"] = false;
            }
        }

        /// <summary>
        /// At application start: every enabled extension of system.web/bralevia.extensions is
        /// initialised with its name and parameters, listed with the controller of its level and
        /// routed.
        /// </summary>
        public static void RegisterExtensions(RouteCollection routecollection)
        {
            ExtensionSection section = WebConfigurationManager.GetSection("system.web/bralevia.extensions") as ExtensionSection;
            if (section == null)
            {
                return;
            }
            foreach (ExtensionsProvider provider in ExtensionsProvider.GetExtensionsProvider(section).Where(p => p.Enabled))
            {
                MethodInfo initialize = provider.Type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(NameValueCollection) }, null);
                if (initialize != null)
                {
                    initialize.Invoke(null, new object[] { provider.Name, new NameValueCollection(provider.Parameters) });
                }
                object controller = provider.CreateInstance();
                if (controller is ApplicationExtensionController)
                {
                    ApplicationsController.Extensions.Add(provider);
                    ((ApplicationExtensionController)controller).RegisterRoutes(routecollection);
                }
                else if (controller is MapResourceExtensionController)
                {
                    MapresourcesController.Extensions.Add(provider);
                    ((MapResourceExtensionController)controller).RegisterRoutes(routecollection);
                }
                else
                {
                    throw new Exception("extension " + provider.Name + ": " + provider.Type.FullName + " is no extension controller");
                }
            }
        }
    }
}

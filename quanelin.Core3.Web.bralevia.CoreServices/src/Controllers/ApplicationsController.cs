/*
 * Serves the list of applications and the detail of one application, each rendered in the format
 * taken from the URL. The routes registered here feed both actions, which read the inherited
 * Applications lookup and build a model. Before rendering, every provider in the static Extensions
 * list creates a controller that may change that model. The detail action also runs the providers
 * of MapresourcesController over the application's map resources.
 */
using System;
using System.Web.Security;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using System.Web.Routing;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers {
    public class ApplicationsController : Controllers.BraleviaController {

        public override bool ClientCacheable {
            get { return false; }
        }

        #region routing & extensions
        /// <summary>
        /// Each route with an explicit .{format} extension is mapped before its plain counterpart,
        /// which defaults format to html. For example, applications/roads.json gives
        /// applicationname roads and format json, while applications/roads gives format html. The
        /// namespace array limits controller lookup to this namespace.
        /// </summary>
        public static void RegisterRoutes(System.Web.Routing.RouteCollection routes) {
            routes.MapRoute(
                "ApplicationIndex",
                "applications.{format}",
                new { action = "ApplicationIndex", controller = "Applications" },
                new string[] {"quanelin.Core3.Web.bralevia.CoreServices.Controllers"}
            );
            routes.MapRoute(
                "ApplicationIndexDefault",
                "applications",
                new { action = "ApplicationIndex", controller = "Applications", format = "html" },
                new string[] { "quanelin.Core3.Web.bralevia.CoreServices.Controllers" }
            );
            routes.MapRoute(
                "Application",
                "applications/{applicationname}.{format}",
                new { action = "Application", controller = "Applications" },
                new string[] { "quanelin.Core3.Web.bralevia.CoreServices.Controllers" }
            );
            routes.MapRoute(
                "ApplicationDefault",
                "applications/{applicationname}",
                new { action = "Application", controller = "Applications", format = "html" },
                new string[] { "quanelin.Core3.Web.bralevia.CoreServices.Controllers" }
            );
        }

        /// <summary>
        /// Shared by all instances and requests; the getter hands out this same list, so providers
        /// are added and removed through it.
        /// </summary>
        private static List<ExtensionsProvider> extensions = new List<ExtensionsProvider>();
        public static List<ExtensionsProvider> Extensions {
			get { return ApplicationsController.extensions; }
		}
        #endregion

        #region Actions
        public ActionResult ApplicationIndex(string applicationname, string format) {
            ApplicationIndexModel model = new ApplicationIndexModel();
            // Every application in the inherited lookup becomes one item before any extension
            // runs, so extensions see the full list.
            foreach (quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application app in this.Applications.Values) {
                model.Add(new ApplicationIndexModelItem(app));
            }
            foreach (ExtensionsProvider provider in ApplicationsController.Extensions) {
                // Each provider must create an ApplicationExtensionController, because the as cast
                // gives null otherwise and the next call then throws.
                ApplicationExtensionController controller = provider.CreateInstance() as ApplicationExtensionController;
                controller.OnApplicationIndex(this.HttpContext, model);
            }
            return this.ModelToView(format, model);
           
        }
        public ActionResult Application(string applicationname, string format) {
            if (Applications.Keys.Contains(applicationname)) {
                // With role management disabled the user has no roles, so an empty array is passed
                // on.
                string[] roles = Roles.Enabled ? Roles.GetRolesForUser(HttpContext.User.Identity.Name) : new string[0];
                quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application application = Applications[applicationname];
                ApplicationModel model = new ApplicationModel(application, roles, ApplicationsController.extensions);
                foreach (ExtensionsProvider provider in ApplicationsController.Extensions) {
                    ApplicationExtensionController controller = provider.CreateInstance() as ApplicationExtensionController;
                    controller.OnApplication(HttpContext, application, model);
                }
                // Each map extension first sees the application's own map resources. It is then
                // called once per repository with a new index model holding only that repository's
                // non-null query, render and edit resources. For example, a repository with query
                // and render resources but no edit resource yields a two-item model.
                foreach (ExtensionsProvider mapProvider in MapresourcesController.Extensions) {
                    MapResourceExtensionController mapController = mapProvider.CreateInstance() as MapResourceExtensionController;
                    mapController.OnMapResourceIndex(this.HttpContext, application, model.MapResources);
                    foreach (MapRepositoryIndexModelItem repository in model.MapRepositories) {
                        MapResourceIndexModel resources = new MapResourceIndexModel();
                        if (repository.QueryResource != null) {
                            resources.Add(repository.QueryResource);
                        }
                        if (repository.RenderResource != null) {
                            resources.Add(repository.RenderResource);
                        }
                        if (repository.EditResource != null) {
                            resources.Add(repository.EditResource);
                        }
                        mapController.OnMapResourceIndex(this.HttpContext, application, resources);
                    }

                }
                return this.ModelToView(format, model);
            }
            else {
                // An unknown name ends in an exception rather than an empty view.
                throw new Exception("application " + applicationname + " not found");
            }
            
        }
        #endregion
    }
}

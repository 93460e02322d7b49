/*
 * Serves the map resource list of one application and the detail of one map resource, in the
 * format taken from the URL. The routes nest under applications/{applicationname}. Both actions
 * resolve the application from the inherited Applications lookup and take the user's roles before
 * building a model. Each provider in the static Extensions list, which ApplicationsController also
 * reads, creates a controller that may change the model before it is rendered.
 */
using System;
using System.Web.Security;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers {
    public class MapresourcesController : BraleviaController {

        public override bool ClientCacheable {
            get { return false; }
        }

        #region routing & extensions
        /// <summary>
        /// As in ApplicationsController, each .{format} route comes before its html default, so
        /// applications/roads/mapresources/streets.xml sets mapresourcename streets and format xml.
        /// These routes carry no namespace restriction.
        /// </summary>
        public static void RegisterRoutes(System.Web.Routing.RouteCollection routes) {
            routes.MapRoute(
               "MapresourceIndex",
               "applications/{applicationname}/mapresources.{format}",
               new { action = "MapresourceIndex", controller = "Mapresources" }
           );
            routes.MapRoute(
                "MapresourceIndexDefault",
                "applications/{applicationname}/mapresources",
                new { action = "MapresourceIndex", controller = "Mapresources", format = "html" }
            );
            routes.MapRoute(
                "Mapresource",
                "applications/{applicationname}/mapresources/{mapresourcename}.{format}",
                new { action = "Mapresource", controller = "Mapresources" }
            );
            routes.MapRoute(
                "MapresourceDefault",
                "applications/{applicationname}/mapresources/{mapresourcename}",
                new { action = "Mapresource", controller = "Mapresources", format = "html" }
            );
        }

        /// <summary>
        /// Static and shared: ApplicationsController.Application also runs these providers over
        /// each application's resources.
        /// </summary>
        private static List<ExtensionsProvider> extensions = new List<ExtensionsProvider>();
        public static List<ExtensionsProvider> Extensions {
            get { return MapresourcesController.extensions; }
        }

        #endregion


        #region actions

        public ActionResult MapresourceIndex(string applicationname, string format) {
            string[] roles = Roles.Enabled ? Roles.GetRolesForUser(HttpContext.User.Identity.Name) : new string[0];
            quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application application = Applications[applicationname];
            // The model is built before the null check, so its constructor receives the
            // application even when the lookup gave null.
            MapResourceIndexModel model = new MapResourceIndexModel(application,roles);
            if (application != null) {
                foreach (ExtensionsProvider provider in Extensions) {
                    // Providers must create MapResourceExtensionController instances, or the cast
                    // yields null and the call throws.
                    MapResourceExtensionController controller = provider.CreateInstance() as MapResourceExtensionController;
                    controller.OnMapResourceIndex(this.HttpContext, application, model);
                }
                return this.ModelToView(format, model);
            }
            else {
                throw new Exception("application " + applicationname + " not found.");
            }
        }
        public ActionResult Mapresource(string applicationname, string mapresourcename, string format) {
            quanelin.Core3.Web.bralevia.CoreServices.Metadata.Application application = Applications[applicationname];
            if (application != null) {
                string[] roles = Roles.Enabled ? Roles.GetRolesForUser(HttpContext.User.Identity.Name) : new string[0];
                // Only resources in the dictionary returned for these roles can be found; any
                // other name ends in the exception below, which names both resource and
                // application.
                Dictionary<string, IBraleviaMapResource> mapresources = application.GetMapResources(roles, true);
                if (mapresources.Keys.Contains(mapresourcename)) {
                    // The extension list goes to the model, and each extension also gets the
                    // resource itself.
                    MapResourceModel model = new MapResourceModel(mapresources[mapresourcename], MapresourcesController.Extensions);
                    foreach (ExtensionsProvider provider in Extensions) {
                        MapResourceExtensionController controller = provider.CreateInstance() as MapResourceExtensionController;
                        controller.OnMapResource(this.HttpContext, application, mapresources[mapresourcename], model);
                    }
                    return this.ModelToView(format, model);
                }
                else {
                    throw new Exception("mapresource " + mapresourcename + " not found in application " + applicationname);
                }
            }
            else {
                throw new Exception("application " + applicationname + " not found.");
            }

        }
        #endregion

    }
}

using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;

namespace quanelin.Core3.Web.bralevia.CoreServices
{
    /// <summary>
    /// The web application: routes, logging and the error page.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            ApplicationsController.RegisterRoutes(routes);
            MapresourcesController.RegisterRoutes(routes);
            Extension.ExtensionRoute.RegisterExtensions(routes);

            // The MetadataManager area has an ApplicationsController too.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional },
                new string[] { "quanelin.Core3.Web.bralevia.CoreServices.Controllers" }
            );
        }

        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
            AreaRegistration.RegisterAllAreas();
            GlobalFilters.Filters.Add(new ViewNamesFilter());
            RegisterRoutes(RouteTable.Routes);
        }

        /// <summary>
        /// ErrorController reads the errors from the context, so it runs while they are pending;
        /// they are cleared after it has rendered them.
        /// </summary>
        protected void Application_Error(object sender, EventArgs e)
        {
            // Under Mono, Response.End in an MVC action (the extensions end their own responses)
            // reaches here as an error: the ended response is sent as it is.
            if (Server.GetLastError() is System.Threading.ThreadAbortException)
            {
                Server.ClearError();
                return;
            }
            HttpContextWrapper context = new HttpContextWrapper(Context);
            RouteData failedRoute = RouteTable.Routes.GetRouteData(context);
            RouteData routeData = new RouteData();
            routeData.Values["controller"] = "Error";
            routeData.Values["action"] = "Index";
            if (failedRoute != null && failedRoute.Values.ContainsKey("format"))
            {
                routeData.Values["format"] = failedRoute.Values["format"];
            }
            HttpException httpException = Server.GetLastError() as HttpException;
            Response.Clear();
            Response.StatusCode = httpException != null ? httpException.GetHttpCode() : 500;
            IController controller = new ErrorController();
            controller.Execute(new RequestContext(context, routeData));
            Server.ClearError();
        }
    }
}

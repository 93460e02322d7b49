using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Runtime.Serialization;
using System.Xml;
using log4net;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers
{
    /// <summary>
    /// Base of the root controllers and of the extension controllers: the shared log, the
    /// applications the current user may see, and one action result in html, json or xml.
    /// </summary>
    public class BraleviaController : Controller
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(BraleviaController));

        private const string applicationsKey = "ApplicationsController_applications";

        /// <summary>
        /// False makes every response of the controller uncacheable by the client.
        /// </summary>
        public virtual bool ClientCacheable
        {
            get { return true; }
        }

        /// <summary>
        /// A url may name the controller and action in any case (the extensions' /{action} routes); the
        /// view is looked up under the class and method names, as view files are found by their exact
        /// name under Mono.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            ReflectedActionDescriptor action = filterContext.ActionDescriptor as ReflectedActionDescriptor;
            if (action != null)
            {
                RouteData.Values["controller"] = action.ControllerDescriptor.ControllerName;
                RouteData.Values["action"] = action.MethodInfo.Name;
            }
            base.OnActionExecuting(filterContext);
        }

        protected override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            if (!ClientCacheable)
            {
                filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                filterContext.HttpContext.Response.Cache.SetNoStore();
            }
            base.OnResultExecuting(filterContext);
        }

        /// <summary>
        /// The applications open to the current user's roles, kept in the session until
        /// clearApplications (log on, log off).
        /// </summary>
        public Dictionary<string, Application> Applications
        {
            get
            {
                Dictionary<string, Application> applications = Session[applicationsKey] as Dictionary<string, Application>;
                if (applications == null)
                {
                    string[] roles = Roles.Enabled && Request.IsAuthenticated ? Roles.GetRolesForUser(User.Identity.Name) : new string[0];
                    applications = MetadataService.GetApplicationsForRoles(roles);
                    Session[applicationsKey] = applications;
                }
                return applications;
            }
        }

        public void clearApplications()
        {
            Session[applicationsKey] = null;
        }

        public ActionResult ModelToView(string format, object model)
        {
            return ModelToView(format, model, null);
        }

        /// <summary>
        /// html renders the view (the action's own when view is null), json and xml serialise the
        /// model.
        /// </summary>
        public ActionResult ModelToView(string format, object model, string view)
        {
            switch ((format ?? "html").ToLower())
            {
                case "html":
                    return view == null ? View(model) : View(view, model);
                case "json":
                    return Json(model, JsonRequestBehavior.AllowGet);
                case "xml":
                    // DataContractSerializer, because the models hold dictionaries.
                    DataContractSerializer serializer = new DataContractSerializer(model.GetType());
                    using (StringWriter writer = new Utf8StringWriter())
                    {
                        using (XmlWriter xmlWriter = XmlWriter.Create(writer))
                        {
                            serializer.WriteObject(xmlWriter, model);
                        }
                        return Content(writer.ToString(), "text/xml", Encoding.UTF8);
                    }
                default:
                    throw new Exception("format " + format + " not supported");
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}

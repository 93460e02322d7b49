using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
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

        protected const string applicationsKey = "ApplicationsController_applications";

        /// <summary>
        /// False makes every response of the controller uncacheable by the client.
        /// </summary>
        public virtual bool ClientCacheable
        {
            get { return true; }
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
                    // The json answer's values as xml, so every model that json takes (internal ones too).
                    byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(model));
                    using (StringWriter writer = new Utf8StringWriter())
                    {
                        using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max))
                        using (XmlWriter xmlWriter = XmlWriter.Create(writer))
                        {
                            xmlWriter.WriteNode(reader, true);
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

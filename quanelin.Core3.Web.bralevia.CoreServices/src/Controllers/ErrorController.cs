/*
 * Logs every error of the current request and renders their HTML-encoded messages, in the route's
 * format or in html when none is given.
 */
using System;
using System.Web;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers {
    public class ErrorController : BraleviaController {

        public override bool ClientCacheable {
            get { return false; }
        }

        public ActionResult Index() {
            ExceptionModel model = new ExceptionModel();
            foreach (Exception ex in ControllerContext.HttpContext.AllErrors) {
                log.Error(ex);
                model.Errors.Add(new ErrorModel(){ Message = HttpUtility.HtmlEncode(ex.Message)});
            }
            string format = Request.RequestContext.RouteData.Values["format"] as string;
            // Falls back to html when the route supplies no format value.
            format = String.IsNullOrEmpty(format) ? "html" : format;
            return ModelToView(format, model);
        }

    }
}

/*
 * Serves the config manager's provider settings page; Index passes no model, so MVC renders the
 * view named after the action.
 */
using System.Web.Mvc;
using log4net;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers {
    public class ProviderSettingsController : ConfigManagerController {

        public ActionResult Index() {
            return View();
        }         
    }
}

/*
 * Serves the config manager's user manager settings page; Index passes no model, so MVC renders
 * its view named Index.
 */
using System.Web.Mvc;
using log4net;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers {
    public class UserManagerSettingsController : ConfigManagerController {

        public ActionResult Index() {
            return View();
        }
    }
}

/*
 * Controller for the extension settings in the web configuration. GET Index shows the list from
 * ExtensionsSettingsRepository. POST Index writes a valid posted ExtensionsSettingsList and then
 * reloads it, and with validation errors it shows the posted list unchanged.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.Mvc;
using quaneLin.Core3.web;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    public class ExtensionsSettingsController : ConfigManagerController
    {
        private ExtensionsSettingsRepository rep;

        public ExtensionsSettingsController()
            : base()
        {
            this.rep = new ExtensionsSettingsRepository();
        }

        public ActionResult Index()
        {
            var setlist = rep.GetAll();
            return View(setlist);
        }

        [HttpPost]
        public ActionResult Index(ExtensionsSettingsList model)
        {
            if (ModelState.IsValid)
            {
                rep.Update(model);
                // Reload after writing so the view reflects what the repository actually stored.
                model = rep.GetAll();
            }
            return View(model);
        }
    }
}

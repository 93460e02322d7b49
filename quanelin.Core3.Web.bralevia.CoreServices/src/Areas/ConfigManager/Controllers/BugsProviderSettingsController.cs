/*
 * Controller for the bugs provider section of the web configuration, and inherits role
 * authorization and no caching from ConfigManagerController. GET Index shows the configured
 * section and POST Index writes it through BugsProviderSettingsRepository and then reloads it.
 * Edit shows every provider the repository knows. POST Edit writes the posted model and shows it
 * again.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.web;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    public class BugsProviderSettingsController : ConfigManagerController
    {
        /// <summary>
        /// One repository per controller instance, and so per request.
        /// </summary>
        private BugsProviderSettingsRepository rep;

        public BugsProviderSettingsController()
            : base()
        {
            rep = new BugsProviderSettingsRepository();
        }

        public ActionResult Index()
        {
            var setlist = rep.GetAllConfigured();
            return View(setlist);
        }

        [HttpPost]
        public ActionResult Index(ProviderSectionModel model)
        {
            // When validation fails nothing is written, and the posted model comes back with its
            // errors.
            if (ModelState.IsValid)
            {
                rep.Update(model);
                // Reload after saving so the view shows what was stored, not what was posted.
                model = rep.GetAllConfigured();
            }
            return View(model);
        }

        public ActionResult Edit(string name)
        {
            var set = rep.GetAll();
            return View(set);
        }

        [HttpPost]
        public ActionResult Edit(ProviderSectionModel model)
        {
            if (ModelState.IsValid)
            {
                rep.Update(model);
            }
            return View(model);
        }
    }
}

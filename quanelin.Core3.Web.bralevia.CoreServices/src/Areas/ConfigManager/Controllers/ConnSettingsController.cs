/*
 * Controller for creating, listing, editing and deleting the connection strings in the web
 * configuration through ConnSettingsRepository. Successful writes redirect to Index, and failed
 * validation shows the posted form again.
 */
using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    public class ConnSettingsController : ConfigManagerController
    {
        ConnSettingsRepository rep;

        public ConnSettingsController()
            : base()
        {
            rep = new ConnSettingsRepository();
        }

        public ActionResult Index()
        {
            var connSettings = rep.GetAll();
            return View(connSettings);
        }

        public ActionResult Create()
        {
            var set = new ConnSetting();
            // Create forms need the available provider names for their provider choice, so they
            // are loaded before rendering.
            set.ProviderList = rep.GetProviderList();
            return View(set);
        }

        [HttpPost]
        public ActionResult Create(ConnSetting model)
        {
            if (ModelState.IsValid)
            {
                rep.Create(model);
                // Redirect after a successful write so that a browser refresh does not post the
                // same connection string again.
                return RedirectToAction("Index");
            }
            return View(model);
        }

        public ActionResult Edit(string name)
        {
            // The name picks one existing entry, which the repository maps into a ConnSetting with
            // the provider list attached.
            var connSettings = rep.Get(name);
            return View(connSettings);
        }

        [HttpPost]
        public ActionResult Edit(ConnSetting model)
        {
            if (ModelState.IsValid)
            {
                // Only Provider and ConnectionString are rewritten, and Name selects which entry.
                rep.Update(model);
                return RedirectToAction("Index");
            }
            return View(model);
        }

        /// <summary>
        /// Deletion is reachable only by POST with a valid anti-forgery token, so a plain link or a
        /// cross-site form cannot remove a connection string.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string name)
        {
            rep.Delete(name);
            return RedirectToAction("Index");
        }

        
    }
}

/*
 * Controller for SMTP, culture and log settings through GeneralSettingsRepository. Index shows and
 * saves them. LogFile streams the log as a plain text download.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    public class GeneralSettingsController : ConfigManagerController
    {
        private GeneralSettingsRepository rep;

        public GeneralSettingsController() : base()
        {
            rep = new GeneralSettingsRepository();
        }

        public ActionResult Index()
        {
            var setting = rep.Get();
            return View(setting);
        }

        [HttpPost]
        public ActionResult Index(GeneralSettings model)
        {
            if(ModelState.IsValid)
            {
                // Save writes SMTP and culture only, so the posted log path is never stored.
                rep.Save(model);
            }
            return View(model);
        }

        public ActionResult LogFile()
        {
            var stream = rep.GetLogFile();
            // Download name built from local time to the second, in the form
            // logfile-yyyyMMdd-HHmmss.txt.
            var filename = String.Format("logfile-{0:yyyyMMdd-HHmmss}.txt",DateTime.Now);
            // MVC's FileStreamResult disposes the stream after writing it, so it does not need to
            // be closed here.
            return File(stream,"text/plain",filename);
        }
    }
}

/*
 * Shows a bug report form and passes submitted reports to BugsService; both steps add a model
 * error while the service is disabled.
 */
using System.Web.Mvc;
using System.Web.Security;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers {
    public class BugsController : Controllers.BraleviaController {

        public override bool ClientCacheable {
            get { return false; }
        }

        public ActionResult Add() {
            BugModel model = new BugModel();
            if (!quanelin.Core3.Web.bralevia.Providers.BugsService.Enabled) {
                this.ModelState.AddModelError("notenabled", "BugService is not enabled, it can be enabled in \"Config\\bralevia.bugs.config\"");
            }
            // Signed-in users get their name and email prefilled from their membership record.
            if (this.Request.IsAuthenticated) {
                MembershipUser user = Membership.GetUser();
                model.SenderName = user.UserName;
                model.SenderEmail = user.Email;
            }
            return View(model);
        }
        [HttpPost]
        public ActionResult Add(BugModel model, string format) {
            // The error is added again on post so that ModelState is invalid and AddBug is skipped
            // while the service is disabled.
            if (!quanelin.Core3.Web.bralevia.Providers.BugsService.Enabled) {
                this.ModelState.AddModelError("notenabled", "BugService is not enabled, it can be enabled in \"Config\\bralevia.bugs.config\"");
            }
            if (this.ModelState.IsValid) {
                log.InfoFormat("adding bug - {0},{1},{2},{3}", model.AppName, model.Description, model.SenderName, model.SenderEmail);
                quanelin.Core3.Web.bralevia.Providers.BugsService.AddBug(model);
            }
            // Renders the model in the requested format whether or not the bug was added.
            return ModelToView(format, model);
        }

       
    }
}

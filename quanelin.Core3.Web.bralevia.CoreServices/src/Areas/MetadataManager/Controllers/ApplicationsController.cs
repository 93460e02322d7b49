/*
 * Serves the MetadataManager pages for listing, creating, editing and deleting applications
 * through MetadataService, and inherits the role check of MetadataManagerController. The List and
 * Edit actions catch exceptions into the returned model, so the view can show the error instead of
 * the request failing.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Models;

using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Controllers
{
    public class ApplicationsController : MetadataManagerController
    {
        // GET: /MetadataManager/Applications/

        public ActionResult Index()
        {
            return ViewOrPartialView();
        }


        public ActionResult List()
        {
            ApplicationList model;
            try
            {
                // Reloads the config before reading, so the list reflects the metadata as
                // currently stored.
                MetadataService.ReloadConfig();
                model = new ApplicationList(MetadataService.GetAllApplications());
            }
            catch (Exception ex)
            {
                // The model carrying the error still goes to the same view.
                model = new ApplicationList(ex);
            }
            return ViewOrPartialView(model);
        }


        public ActionResult Create()
        {
            var model = new ApplicationCreateModel();
            return ViewOrPartialView(model);
        }

        [HttpPost]
        public ActionResult Create(ApplicationCreateModel model)
        {
            // When Name or Titel is missing, the form is shown again with the posted values and
            // the validation messages, and nothing is created.
            if (ModelState.IsValid)
            {
                var app = new Application(model.Name, model.Titel);
                MetadataService.CreateApplication(app);
                return RedirectToAction("Index");
            }
            else
                return ViewOrPartialView(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string appname)
        {
            // Reachable only by POST with a valid anti-forgery token, and redirects to Index
            // afterwards.
            MetadataService.DeleteApplication(appname);
            return RedirectToAction("Index");
        }

        public ActionResult Edit(string appname)
        {
            ApplicationEditModel model;
            try
            {
                var app = MetadataService.GetApplication(appname);
                model = ApplicationEditModel.FromApplication(app);

            }
            catch (Exception ex)
            {
                model = new ApplicationEditModel(ex);
            }
            return ViewOrPartialView(model);
        }

        [HttpPost]
        public ActionResult Edit(string appname, ApplicationEditModel model)
        {
            // Invalid input skips the update. Success adds an info message and failure adds the
            // exception as an error. In every case the same view is returned with the posted
            // model.
            if (ModelState.IsValid)
            {
                try
                {
                    MetadataService.UpdateApplication(model.ToApplication());
                    model.Messages.AddInfo("Application updated");
                }
                catch (Exception ex)
                {
                    model.Messages.AddError(ex);
                }
            }

            return ViewOrPartialView(model);
        }

    }
}

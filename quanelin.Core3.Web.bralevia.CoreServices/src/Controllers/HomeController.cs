/*
 * Serves the site's home pages and a setup flow that bootstraps ASP.NET role-based security. The
 * setup controller first creates a user together with the "Administrator" role, and does so only
 * while that role does not exist yet. An administrator can then create every role that the
 * applications from MetadataService list as allowed. The roles page needs the Administrator role,
 * so the admin user must be created first.
 */
using System.Web.Hosting;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Web.Mvc;
using System;
using System.Web.Security;
using System.Web.UI;
using log4net;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Resources;
using WebActivator;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult About()
        {
            return View();
        }
    }

    public class SetupController : BraleviaController
    {
        public IFormsAuthenticationService FormsService { get; set; }
        public IMembershipService MembershipService { get; set; }


        /// <summary>
        /// Default forms-authentication and membership services are filled in before base
        /// initialization, only when role management is enabled and none were assigned; otherwise
        /// the properties keep whatever was set, possibly null.
        /// </summary>
        protected override void Initialize(System.Web.Routing.RequestContext requestContext)
        {
            if (Roles.Enabled)
            {
                if (FormsService == null) { FormsService = new FormsAuthenticationService(); }
                if (MembershipService == null) { MembershipService = new AccountMembershipService(); }
               
            }
       
            base.Initialize(requestContext);
        }
        
        //
        // GET: /Setup/

        public ActionResult Index()
        {
            return View();
        }

        //
        // GET: /Setup/CreateAdminuser

        public ActionResult CreateAdminuser()
        {
            return View();
        }

        //
        // POST: /Setup/CreateAdminuser

        [HttpPost]
        public ActionResult CreateAdminuser(CreateAdminuserModel model)
        {

            // Makes admin creation one-time: once the Administrator role exists, the posted form
            // is ignored and only an error message is shown.
            if (!Roles.RoleExists("Administrator"))
            {
                if (ModelState.IsValid)
                {

                    try
                    {
                        // Attempt to register the user
                        MembershipCreateStatus createStatus;

                        // The user is approved at once and gets no password question or answer.
                        Membership.CreateUser(model.Username, model.Password, model.EMail, null /* passwordQuestion */, null /* passwordAnswer */, true /* isApproved */, out createStatus);

                        if (createStatus == MembershipCreateStatus.Success)
                        {
                            // The role is created only after the user was created successfully, so
                            // a failed attempt leaves no role behind and the form can be posted
                            // again.
                            Roles.CreateRole("Administrator");
                            Roles.AddUserToRole(model.Username, "Administrator");
                            ViewBag.Message = "Successfully created Role Administrator and User " + model.Username;

                           
                           
                        }
                        else
                        {
                            // The membership status is turned into a readable message for the
                            // redisplayed form.
                            ModelState.AddModelError("ValidationError", AccountValidation.ErrorCodeToString(createStatus));
                        }
                    }

                    catch (Exception ex)
                    {
                      // Unexpected failures become model errors, so the same view is shown again
                      // with the entered model.
                      ModelState.AddModelError("ErrorCreatingAdmin", ex);
                    }
                }
            }
            else
            {
               ViewBag.Message = "Error: Administrator Role exists, can not create Admin User and Role";
            }


            return View(model);
        }


        [Authorize(Roles = "Administrator")]
        public ActionResult CreateRolesForApplications()
        {
            // Both the Authorize attribute and this check require the Administrator role, so this
            // branch handles the role being missing.
            if (Roles.RoleExists("Administrator"))
           {
            try
            {
                string msg = "";
                var applications = MetadataService.GetAllApplications();
                foreach (Application app in applications.Values)
                {
                    string[] allowedRoles = app.GetAllowedRoles();

                    // Roles within one application are joined with commas, but lists from
                    // different applications are appended directly, so A,B followed by C gives
                    // "A,BC".
                    msg += String.Join(",", allowedRoles);
                    foreach (string role in allowedRoles)
                    {
                        // Existing roles are skipped, so rerunning is harmless and a role shared
                        // by several applications is created once.
                        if (!Roles.RoleExists(role))
                        {
                            Roles.CreateRole(role);
                        }
                    }
                }

                ViewBag.Message = "Successfully created Roles: " + msg;
               
            }
            catch (Exception e)
            {
                // A failure ends the loop, but roles already created stay in place.
                ViewBag.Message = "Error: " + e.Message;
            }
           }
            else
            {
                ViewBag.Message = "Error: Administrator Role does not exist, please create an Administrator User and Role first.";
            }
           
            return View();
        }
    }
}

/*
 * Handles sign-in, sign-out, the current account, password changes and the per-user profile
 * setting. Initialize decides per request whether the app runs on Windows roles or on forms
 * authentication with membership, and only in the membership case does it supply default services.
 * Actions that take a format hand their model to the base ModelToView. LogOn and LogOff both reset
 * the applications data the base controller keeps in session.
 */
#region using

using System;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.UI;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

#endregion

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers
{
    public class AccountController : quanelin.Core3.Web.bralevia.CoreServices.Controllers.BraleviaController
    {
        /// <summary>
        /// Settable so callers can supply an implementation before Initialize runs; otherwise
        /// Initialize fills in a default.
        /// </summary>
        public IFormsAuthenticationService FormsService { get; set; }
        public IMembershipService MembershipService { get; set; }
        /// <summary>
        /// Recomputed on each request by Initialize; Current reads it to decide where the user name
        /// comes from.
        /// </summary>
        private bool WindowsRolesEnabled = false;

        /// <summary>
        /// Always false for this controller, since every account response depends on who is signed
        /// in.
        /// </summary>
        public override bool ClientCacheable
        {
            get { return false; }
        }

        protected override void Initialize(System.Web.Routing.RequestContext requestContext)
        {
            // Windows roles count only when role management is on and its provider is
            // WindowsTokenRoleProvider; any other provider, or roles switched off, means
            // membership. The type is compared by name: Mono's System.Web has no WindowsTokenRoleProvider.
            WindowsRolesEnabled = System.Web.Security.Roles.Enabled && System.Web.Security.Roles.Provider.GetType().FullName == "System.Web.Security.WindowsTokenRoleProvider";
            if (!WindowsRolesEnabled)
            {
                // Defaults are created only when the service is still null, so a service assigned
                // before Initialize is kept. In Windows mode both services stay null unless
                // assigned.
                if (FormsService == null)
                {
                    FormsService = new FormsAuthenticationService();
                }
                if (MembershipService == null)
                {
                    MembershipService = new AccountMembershipService();
                }
            }
            base.Initialize(requestContext);
        }

        public ActionResult LogOn()
        {
            return View();
        }

        [HttpPost]

        public ActionResult LogOn(LogOnModel model, string format)
        {
            // In Windows mode this error makes ModelState invalid, so the form is shown again and
            // ValidateUser is never reached.
            if (MembershipService == null) { ModelState.AddModelError("membershipdisabled", "Membership disabled"); }
            // Runs on every posted attempt, before the credentials are checked and whether or not
            // they pass.
            clearApplications();
            if (ModelState.IsValid)
            {
                string returnUrl = Request.QueryString["ReturnUrl"];
                if (MembershipService.ValidateUser(model.UserName, model.Password))
                {
                    FormsService.SignIn(model.UserName, model.RememberMe);
                    // Only a local return URL is followed. A missing or external one falls back to
                    // the applications index, passing the format along and defaulting it to html.
                    if (Url.IsLocalUrl(returnUrl))
                    {
                        return Redirect(returnUrl);
                    }
                    else
                    {
                        return RedirectToAction("ApplicationIndex", "Applications", new { format = format ?? "html" });
                    }
                }
                else
                {
                    // The format is compared case-insensitively, so "JSON" also gets the error
                    // model. A null format counts as html, which adds the error and redisplays the
                    // view.
                    if ((format ?? "html").ToLower() == "json")
                    {
                        ExceptionModel controllerException = new ExceptionModel();
                        controllerException.Errors.Add(new ErrorModel { Message = "The user name or password provided is incorrect." });
                        return ModelToView(format, controllerException);
                    }
                    ModelState.AddModelError("ValidateUserError", "The user name or password provided is incorrect.");
                }
            }
            return View(model);
        }

        public ActionResult LogOff(string format)
        {
            Session[applicationsKey] = null;
            FormsService.SignOut();
            string returnUrl = Request.QueryString["ReturnUrl"];
            // The return URL is passed on as a route value, so the LogOn page receives it in its
            // query string.
            return RedirectToAction("LogOn", new { returnUrl });
        }

        public ActionResult Current(string format)
        {
            AccountModel model = new AccountModel();
            // For anonymous requests the name and email are null and Comment keeps its default.
            if (Request.IsAuthenticated)
            {
                if (WindowsRolesEnabled)
                {
                    model.UserName = User.Identity.Name;
                }
                else
                {

                    // Reads from the static Membership API rather than MembershipService. If no
                    // user is found, the model's fields stay unset.
                    MembershipUser user = Membership.GetUser(User.Identity.Name);
                    if (user != null)
                    {
                        model.UserName = user.UserName;
                        model.Email = user.Email;
                        model.Comment = user.Comment;
                    }
                }
            }
            else
            {
                model.UserName = null;
                model.Email = null;
            }
            return ModelToView(format, model);
        }

        [Authorize]
        public ActionResult ChangePassword()
        {
            // The view uses this minimum length to describe the password rule.
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
            return View();
        }

        [Authorize]
        [HttpPost]

        public ActionResult ChangePassword(ChangePasswordModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    if (MembershipService.ChangePassword(User.Identity.Name, model.OldPassword, model.NewPassword))
                    {
                        return RedirectToAction("ChangePasswordSuccess");
                    }
                    else
                    {
                        ModelState.AddModelError("", "The current password is incorrect or the new password is invalid.");
                    }
                }
                catch (Exception e)
                {
                    // An exception from the provider is shown as a form error instead of
                    // propagating.
                    ModelState.AddModelError("", e.Message);
                }
            }

            // Set again because the view needs the value whenever the form is redisplayed.
            ViewBag.PasswordLength = MembershipService.MinPasswordLength;
            return View(model);
        }

        [Authorize]
        public ActionResult ChangePasswordSuccess()
        {
            return View();
        }

        [Authorize]
        public ActionResult Profile(string format)
        {
            BraleviaProfile profile = BraleviaProfile.GetUserProfile();
            BraleviaProfileModel model = new BraleviaProfileModel(profile);

            // Renders the "ChangeProfile" view, or the format-specific output chosen by
            // ModelToView.
            return ModelToView(format, model, "ChangeProfile");

        }
        [Authorize]
        [HttpPost]
        public ActionResult Profile(BraleviaProfileModel model, string format)
        {
            if (ModelState.IsValid)
            {
                BraleviaProfile profile = BraleviaProfile.GetUserProfile();
                // Only WebClientSetting is copied onto the stored profile. An invalid model is
                // returned without being saved.
                profile.WebClientSetting = model.WebClientSetting;
                profile.Save();
            }
            return ModelToView(format, model, "ChangeProfile");
        }
    }
}

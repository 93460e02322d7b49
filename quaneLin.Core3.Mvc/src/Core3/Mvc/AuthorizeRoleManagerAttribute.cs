/*
 * Authorizes a request against a role list stored in appSettings under RolesAppSettingsKey. The
 * list is copied into the inherited Roles before the base AuthorizeAttribute check runs.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;


namespace quaneLin.Core3.Mvc {
    public class AuthorizeRoleManagerAttribute : AuthorizeAttribute {
        public string RolesAppSettingsKey;
        public bool OnlyIfRoleManagerEnabled;

        protected override bool AuthorizeCore(HttpContextBase httpContext) {
            if (httpContext == null) {
                throw new ArgumentNullException("httpContext");
            }

            // With OnlyIfRoleManagerEnabled set and the role manager off, every caller passes,
            // anonymous ones included, and the key is never read.
            if (OnlyIfRoleManagerEnabled == true && System.Web.Security.Roles.Enabled == false) {
                return true; //kein Role-Mangement
            }
            
            if(RolesAppSettingsKey == null) {
                throw new ArgumentNullException("RolesAppSettingsKey");
            }

            if (!httpContext.User.Identity.IsAuthenticated) {
                return false;
            }

            string appSettingValue = ConfigurationManager.AppSettings[RolesAppSettingsKey];
            if (string.IsNullOrEmpty(appSettingValue)) {
                throw new Exception("AppSettings[" + RolesAppSettingsKey + "] is null");
            }

            // Roles is overwritten on each call, so the attribute instance keeps whatever value
            // was last read from configuration.
            this.Roles = appSettingValue;
            return base.AuthorizeCore(httpContext); //Roles-Prüfung
        }
    }
}

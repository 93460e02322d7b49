using System.ComponentModel.DataAnnotations;
using System.Web.Security;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// The form of Account/LogOn.
    /// </summary>
    public class LogOnModel
    {
        [Required]
        [Display(Name = "Name")]
        public string UserName { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Stay logged on")]
        public bool RememberMe { get; set; }
    }

    /// <summary>
    /// The form of Account/ChangePassword: the new password is typed twice.
    /// </summary>
    public class ChangePasswordModel
    {
        [Required]
        [Display(Name = "Password now")]
        public string OldPassword { get; set; }

        [Required]
        [Display(Name = "New password")]
        public string NewPassword { get; set; }

        [Display(Name = "New password again")]
        [System.Web.Mvc.Compare("NewPassword", ErrorMessage = "The two new passwords differ.")]
        public string ConfirmPassword { get; set; }
    }

    /// <summary>
    /// The signed-in user as Account/Current reports it; empty for anonymous callers.
    /// </summary>
    public class AccountModel
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// The form of Setup/CreateAdminuser.
    /// </summary>
    public class CreateAdminuserModel
    {
        [Required]
        [Display(Name = "Name")]
        public string Username { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "E-mail")]
        public string EMail { get; set; }
    }

    /// <summary>
    /// IMembershipService on the membership provider of the web.config.
    /// </summary>
    public class AccountMembershipService : IMembershipService
    {
        private readonly MembershipProvider provider = Membership.Provider;

        public int MinPasswordLength
        {
            get { return provider.MinRequiredPasswordLength; }
        }

        public bool ValidateUser(string userName, string password)
        {
            return provider.ValidateUser(userName, password);
        }

        public MembershipCreateStatus CreateUser(string userName, string password, string email)
        {
            MembershipCreateStatus status;
            provider.CreateUser(userName, password, email, null, null, true, null, out status);
            return status;
        }

        /// <summary>
        /// False for a wrong current password; a new password the provider refuses throws.
        /// </summary>
        public bool ChangePassword(string userName, string oldPassword, string newPassword)
        {
            return provider.ChangePassword(userName, oldPassword, newPassword);
        }
    }

    /// <summary>
    /// IFormsAuthenticationService on the forms authentication cookie.
    /// </summary>
    public class FormsAuthenticationService : IFormsAuthenticationService
    {
        public void SignIn(string userName, bool createPersistentCookie)
        {
            FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
        }

        public void SignOut()
        {
            FormsAuthentication.SignOut();
        }
    }

    /// <summary>
    /// The message Setup shows when the membership provider refuses the new user.
    /// </summary>
    public static class AccountValidation
    {
        public static string ErrorCodeToString(MembershipCreateStatus createStatus)
        {
            switch (createStatus)
            {
                case MembershipCreateStatus.DuplicateUserName:
                    return "This name belongs to another user.";
                case MembershipCreateStatus.DuplicateEmail:
                    return "This e-mail address belongs to another user.";
                case MembershipCreateStatus.InvalidUserName:
                    return "The membership provider does not take this name.";
                case MembershipCreateStatus.InvalidPassword:
                    return "The membership provider does not take this password.";
                case MembershipCreateStatus.InvalidEmail:
                    return "The membership provider does not take this e-mail address.";
                default:
                    return "The membership provider did not create the user: " + createStatus + ".";
            }
        }
    }
}

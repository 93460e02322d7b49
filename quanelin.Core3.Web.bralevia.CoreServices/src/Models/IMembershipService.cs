/*
 * Abstraction over membership operations: the minimum password length, credential checks, user
 * creation that reports a MembershipCreateStatus, and password changes that report success.
 */
using System.Web.Security;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    // Interface defined in the domain model
    public interface IMembershipService
    {
        int MinPasswordLength { get; }

        bool ValidateUser(string userName, string password);
        MembershipCreateStatus CreateUser(string userName, string password, string email);
        bool ChangePassword(string userName, string oldPassword, string newPassword);
    }
}

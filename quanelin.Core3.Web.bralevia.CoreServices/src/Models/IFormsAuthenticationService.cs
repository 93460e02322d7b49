/*
 * Abstraction over forms authentication sign-in, taking a user name and whether the cookie
 * persists, and sign-out.
 */
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using System.Web.Security;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    // Interface defined in the domain model
    public interface IFormsAuthenticationService
    {
        void SignIn(string userName, bool createPersistentCookie);
        void SignOut();
    }
}

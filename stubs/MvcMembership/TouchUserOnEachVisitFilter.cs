// Stand-in for the MvcMembership package (not served), holding only the filter the web application
// (011) registers: on each request of a signed-in user it reads the membership user as online, which
// makes the membership provider update the user's last activity date.
using System.Web.Mvc;
using System.Web.Security;

namespace MvcMembership
{
    public class TouchUserOnEachVisitFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.Request.IsAuthenticated)
            {
                Membership.GetUser(filterContext.HttpContext.User.Identity.Name, true);
            }
        }
    }
}

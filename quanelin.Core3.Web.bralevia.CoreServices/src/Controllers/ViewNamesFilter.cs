using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Controllers
{
    /// <summary>
    /// A url may name the controller and action in any case (/home/about, the extensions' /{action}
    /// routes); the view is looked up under the class and method names, as view files are found by
    /// their exact name under Mono. Global.asax registers it for every controller.
    /// </summary>
    public class ViewNamesFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            ReflectedActionDescriptor action = filterContext.ActionDescriptor as ReflectedActionDescriptor;
            if (action != null)
            {
                filterContext.RouteData.Values["controller"] = action.ControllerDescriptor.ControllerName;
                filterContext.RouteData.Values["action"] = action.MethodInfo.Name;
            }
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
        }
    }
}

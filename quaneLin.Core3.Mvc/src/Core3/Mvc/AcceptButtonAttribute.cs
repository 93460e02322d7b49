/*
 * Lets an action be picked only when the request posts or queries a non-empty value under
 * ButtonName, so same-named actions can be split by that field.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;


namespace quaneLin.Core3.Mvc {
    public class AcceptButtonAttribute : ActionMethodSelectorAttribute {
        public string ButtonName { get; set; }

        public override bool IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo) {
            var request = controllerContext.RequestContext.HttpContext.Request;
            return !String.IsNullOrEmpty(request.Form[ButtonName]) || !String.IsNullOrEmpty(request.QueryString[ButtonName]);
        }
    }
}

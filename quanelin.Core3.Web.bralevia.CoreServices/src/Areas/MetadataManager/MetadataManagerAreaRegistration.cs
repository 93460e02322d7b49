/*
 * Registers the MetadataManager area with two routes, tried in order, so the Applications
 * controller and the per-application controllers share one URL prefix.
 */
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager
{
    
    public class MetadataManagerAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "MetadataManager";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {

            // The constraint limits this route to the Applications controller. Otherwise, e.g. for
            // /MetadataManager/Shop/Security, the first segment becomes appname and the request
            // goes to the Security controller.
            context.MapRoute(
                "MetadataManager_default",
                "MetadataManager/{controller}/{action}/{id}",
                new { action = "Index", controller = "Applications", id = UrlParameter.Optional },
                new { controller = "Applications" }
            );
            context.MapRoute(
                "MetadataManager_default_appname",
                "MetadataManager/{appname}/{controller}/{action}/{id}",
                new { action = "Index", controller = "Applications", id = UrlParameter.Optional }
            );
        }
    }
}

/*
 * Registers the ConfigManager MVC area and its single route, so that URLs under ConfigManager
 * reach that area's controllers.
 */
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager
{
    public class ConfigManagerAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "ConfigManager";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // A bare /ConfigManager URL falls back to GeneralSettings.Index, and id may be
            // omitted.
            context.MapRoute(
                "ConfigManager_default", 
                "ConfigManager/{controller}/{action}/{id}",
                new { action = "Index", controller="GeneralSettings", id = UrlParameter.Optional }
            );
        }
    }
}

/*
 * Registers the "Statistics" MVC area with one route, Statistics/{controller}/{action}/{id}. The
 * action defaults to Index and id may be omitted, but the controller has no default, so every URL
 * must name one.
 */
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics
{
    public class StatisticsAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Statistics";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Statistics_default",
                "Statistics/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}

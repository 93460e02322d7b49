using System;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Controllers
{
    /// <summary>
    /// Base of the statistics screens: the weblog analyzer built from the appSettings
    /// Statistics.LogparserPath, Statistics.LogfilePathPattern, Statistics.ReportQueriesPath and
    /// Statistics.ReportOutputPath (paths starting with ~ are in the web root).
    /// </summary>
    [AuthorizeRoleManager(OnlyIfRoleManagerEnabled = true, RolesAppSettingsKey = "ConfigManager.AdministratorRolenames")]
    public abstract class StatisticsController : Controller
    {
        protected WeblogAnalyzer analyzer;

        protected StatisticsController()
        {
            analyzer = new WeblogAnalyzer(setting("Statistics.LogparserPath"), setting("Statistics.LogfilePathPattern"), setting("Statistics.ReportQueriesPath"), setting("Statistics.ReportOutputPath"));
        }

        private static string setting(string key)
        {
            string value = WebConfigurationManager.AppSettings[key];
            return value != null && value.StartsWith("~") ? HostingEnvironment.MapPath(value) : value;
        }

        /// <summary>
        /// Adds zero-hit items for the hours missing between the first and the last item of a list
        /// sorted by date.
        /// </summary>
        protected void addMissingDatetimes(List<RequestsHistoryItem> items)
        {
            for (int i = 1; i < items.Count; i++)
            {
                DateTime next = items[i - 1].Date.AddHours(1);
                if (items[i].Date > next)
                {
                    items.Insert(i, new RequestsHistoryItem { Date = next, Hits = 0 });
                }
            }
        }
    }
}

/*
 * Serves statistics pages that read report tables through analyzer and pass chart models to views.
 * UpdateAll deletes and rebuilds every named report, then redirects to RequestsHistory. Browsers,
 * RequestsHourly and RequestsHistory each build a model, fill its item lists with SQL queries, and
 * render it. RequestsHistory also binds a date range as SQLite parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Controllers
{
    public class GeneralStatisticsController : StatisticsController
    {
        
        public ActionResult Index()
        {
            return View();
            
        }
        
        public ActionResult UpdateAll()
        {
            // Reports are deleted before the loop, so every name from GetReportNames is rebuilt
            // from scratch rather than added to old data.
            analyzer.DeleteReports();
            var reportNames = analyzer.GetReportNames();
            foreach (var reportName in reportNames)
            {
                analyzer.UpdateReport(reportName);
            }
            return RedirectToAction("RequestsHistory");
        }

        public ActionResult Browsers()
        {
            // Both lists are created here because QueryDb receives them as targets, one for top
            // browsers and one for the rest.
            PieChartModel model = new PieChartModel { Name = "Browsers", TopItems = new List<PieChartItem>(), OtherItems = new List<PieChartItem>() };
            analyzer.QueryDb(model.TopItems, "select browsername as Name, requestcount as Count, requestpercentage as Percentage from general_browser_top");
            analyzer.QueryDb(model.OtherItems, "select browsername as Name, requestcount as Count, requestpercentage as Percentage from general_browser_others");
            return View(model);
        }

        public ActionResult RequestsHourly()
        {
            BarChartModel model = new BarChartModel { Name = "Hourly Requests", Items = new List<BarChartItem>() };
            // strftime keeps only hour and minute for the category label, so a stored hour of
            // 14:00:00 shows as 14:00.
            analyzer.QueryDb(model.Items, "select strftime('%H:%M',hour) as Category, requestcount as Count from general_requestcount_hourly");
            return View(model);
        }

        public ActionResult RequestsHistory(DateTime? from, DateTime? to, string resolution)
        {
            // With neither bound given, the range is the seven days up to now; with only to given,
            // from is seven days before it.
            if (!to.HasValue)
                to = DateTime.Now;
            if (!from.HasValue)
                from = to.Value.Subtract(new TimeSpan(7,0,0,0));
            RequestsHistoryModel model = new RequestsHistoryModel { Name = "Request History", Items = new List<RequestsHistoryItem>(), From = from.Value, To = to.Value, Resolution="Hour" };
            List<System.Data.SQLite.SQLiteParameter> parameters = new List<System.Data.SQLite.SQLiteParameter>();
            parameters.Add(quaneLin.Core3.Data.SqlDbHelpers.SqliteDbUtility.CreateInputParam("@fromdate", System.Data.DbType.DateTime, from));
            parameters.Add(quaneLin.Core3.Data.SqlDbHelpers.SqliteDbUtility.CreateInputParam("@todate", System.Data.DbType.DateTime, to));
            // BETWEEN includes both bounds, and ascending order gives addMissingDatetimes the rows
            // in time sequence.
            analyzer.QueryDb(model.Items, "SELECT datetime(hour) as Date, requestcount as Hits FROM general_requestcount_hour WHERE Date BETWEEN @fromdate AND @todate ORDER BY Date asc", parameters);
            addMissingDatetimes(model.Items);
            return View(model);
        }

        public ActionResult Requests(DateTime? from, DateTime? to, TimeSpan? hour, bool? onlyerrors)
        {
            return View();
        }

    }
}

/*
 * Serves statistics pages by reading hourly aggregates through the inherited analyzer's QueryDb
 * and passing the results to views. Both history actions default to the seven days ending now.
 * They bind the range as the @fromdate and @todate parameters and label the model's resolution
 * "Hour". MapresHistory groups rows into one coloured series per application and mapres pair, then
 * fills the gaps in each series. AppsHistory hands the whole result table to the model's own
 * import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data;
using System.Data.SQLite;
using quaneLin.Core3.Data.DbHelpers;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models;
using quaneLin.Core3.Data.SqlDbHelpers;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Controllers
{
    public class AppsStatisticsController : StatisticsController
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult MapresHistory(DateTime? from, DateTime? to, String resolution)
        {
            // The end is resolved first because the start is derived from it; e.g. with neither
            // given at noon on the 10th, the range runs from noon on the 3rd to noon on the 10th.
            to = (to.HasValue) ? to : DateTime.Now;
            from = (from.HasValue) ? from : to.Value.Subtract(new TimeSpan(7, 0, 0, 0));

            MapresHistoryModel model = new MapresHistoryModel();
            model.Name = "Mapres History";
            model.Items = new Dictionary<String, MapresHistoryItem>();
            model.From = from.Value;
            model.To = to.Value;
            model.Resolution = "Hour";

            ColorGenerator colgen = new ColorGenerator();

            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            // The nullable values are passed as they are; both already hold values after the
            // defaulting above.
            parameters.Add(SqliteDbUtility.CreateInputParam("@fromdate", DbType.DateTime, from));
            parameters.Add(SqliteDbUtility.CreateInputParam("@todate", DbType.DateTime, to));
            DataTable dt = analyzer.QueryDb("SELECT datetime(hour) as Date, requestcount as Hits, Appname, Mapresname FROM mapres_requestcount_hour WHERE Date BETWEEN @fromdate AND @todate ORDER BY Date asc", parameters);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                // Rows for the same application and mapres in different hours share one key, e.g.
                // "Shop,Tiles", so they append to the same series.
                String key = String.Format("{0},{1}", row["Appname"], row["Mapresname"]);
                // A colour is drawn only when a key is first seen, so each series keeps a single
                // colour for all of its points.
                if (!model.Items.ContainsKey(key))
                {
                    model.Items[key] = new MapresHistoryItem();
                    model.Items[key].Colour = colgen.GetNewColor();
                }

                // The query orders rows by Date ascending, so each series receives its points in
                // time order.
                model.Items[key].Add(new RequestsHistoryItem
                {
                    Date = DbUtility.Convert.ToDateTime(row["Date"]),
                    Hits = DbUtility.Convert.ToInt32(row["Hits"])
                });
            }
            // Gap filling runs only after all rows are grouped, when each series holds every hour
            // that came back from the query.
            foreach(String key in model.Items.Keys)
            {
                addMissingDatetimes(model.Items[key]);
            }

            return View(model);
        }

        public ActionResult AppsHistory(DateTime? from, DateTime? to, String resolution)
        {
            to = (to.HasValue) ? to : DateTime.Now;
            from = (from.HasValue) ? from : to.Value.Subtract(new TimeSpan(7, 0, 0, 0));

            VisitsHistoryModel model = new VisitsHistoryModel();
            model.Name = "Apps History";
            model.Items = new List<VisitsHistoryItem>();
            model.From = from.Value;
            model.To = to.Value;
            model.Resolution = "Hour";

            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@fromdate", DbType.DateTime, from));
            parameters.Add(SqliteDbUtility.CreateInputParam("@todate", DbType.DateTime, to));
            DataTable historydt = analyzer.QueryDb("SELECT datetime(hour) as Date, Visits, Appname FROM apps_visits_hour WHERE Date BETWEEN @fromdate AND @todate ORDER BY Date asc", parameters);
            // Grouping by application is left to the model, unlike MapresHistory, which builds its
            // series here.
            model.ImportDataTable(historydt);

            return View(model);
        }
    }
}

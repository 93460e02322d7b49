/*
 * Tests the Statistics area over HTTP on the shared WebApp, whose server writes each request to a
 * W3C-format access log in the run folder. The tests log on as administrator and call
 * GeneralStatistics/UpdateAll to rebuild the reports from that log. Counts reads the numbers out
 * of the returned HTML tables. The first test compares the sums before and after a set of tagged
 * requests. Two tests drive WeblogAnalyzer directly with query folders of their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics;
using quaneLin.Tests.Web;
using Xunit;

namespace quaneLin.Tests.Statistics
{
    /// <summary>
    /// The Statistics area (011) through HTTP on the application start.sh runs: nginx logs every request
    /// in W3C format, GeneralStatistics/UpdateAll runs the Log Parser stand-in over that log.
    /// </summary>
    [Collection("Web")]
    public class StatisticsTests
    {
        /// <summary>
        /// Route prefixes of the two statistics controllers that the tests call.
        /// </summary>
        const string Area = "/Statistics/GeneralStatistics/", Apps = "/Statistics/AppsStatistics/";
        readonly WebApp app;

        public StatisticsTests(WebApp app)
        {
            this.app = app;
        }

        /// <summary>
        /// The access log inside the application's run folder. HistoriesShowTheHoursWithoutRequests
        /// also appends a line to it.
        /// </summary>
        string Log { get { return Path.Combine(app.Run, "logs", "access_w3c.log"); } }

        HttpClient Admin()
        {
            // Each new client has its own cookie container, so the logon cookie stays with this
            // client only.
            var client = app.Client();
            app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
            return client;
        }

        /// <summary>The numbers of a screen's table rows (date or name, count), in one series if given.</summary>
        static int[] Counts(string page, string series = null)
        {
            if (series != null)
            {
                // Cuts the page down to the text between the series heading and the end of its
                // table. If the series is absent, the text is empty and no counts are found.
                var m = Regex.Match(page, ">" + Regex.Escape(series) + "</h3>(.*?)</table>", RegexOptions.Singleline);
                page = m.Success ? m.Groups[1].Value : "";
            }
            // Takes the second cell of each two-cell row. For example,
            // "<tr><td>public</td><td>7</td>" yields 7.
            return Regex.Matches(page, @"<tr><td>[^<]*</td><td>(\d+)</td>").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        int LoggedRequests()
        {
            // nginx writes a request's line right after answering it.
            Thread.Sleep(300);
            // W3C header lines start with #, so only request lines are counted.
            return File.ReadAllLines(Log).Count(l => !l.StartsWith("#"));
        }

        [Fact]
        public void ReportsCountTheApplicationsOwnRequests()
        {
            using (var client = Admin())
            {
                // This first UpdateAll brings the reports up to date, so the sums read next form a
                // baseline.
                app.Get(client, Area + "UpdateAll");
                int mapres = Counts(app.Get(client, Apps + "MapresHistory"), "public,demo").Sum();
                int visits = Counts(app.Get(client, Apps + "AppsHistory"), "public").Sum();

                // A unique user agent makes the five probe requests identifiable in the Browsers
                // report.
                string agent = "StatsProbe/" + Guid.NewGuid().ToString("N");
                client.DefaultRequestHeaders.UserAgent.ParseAdd(agent);
                for (int i = 0; i < 2; i++) app.Get(client, "/applications/public");
                for (int i = 0; i < 3; i++) app.Get(client, "/applications/public/mapresources/demo");
                // Clearing the agent keeps later report requests out of the probe's count.
                client.DefaultRequestHeaders.UserAgent.Clear();
                // The count is taken before the second UpdateAll. That request's line is written
                // only after its answer, so the history it returns must sum to exactly this count.
                int logged = LoggedRequests();

                // UpdateAll rebuilds every report and goes on to the request history.
                string history = app.Get(client, Area + "UpdateAll");
                Assert.Contains("<h2>Request History</h2>", history);
                Assert.Equal(logged, Counts(history).Sum());
                Assert.Equal(logged, Counts(app.Get(client, Area + "RequestsHourly")).Sum());
                // The probe agent made 2 + 3 = 5 requests.
                Assert.Contains("<td>" + agent + "</td><td>5</td>", app.Get(client, Area + "Browsers"));
                // The map resource history grows by the three mapresources requests, and the
                // application history by the two application requests.
                Assert.Equal(mapres + 3, Counts(app.Get(client, Apps + "MapresHistory"), "public,demo").Sum());
                Assert.Equal(visits + 2, Counts(app.Get(client, Apps + "AppsHistory"), "public").Sum());
            }
        }

        [Fact]
        public void HistoriesShowTheHoursWithoutRequests()
        {
            // A log line three hours back, plus a request in the current hour, leaves two hours
            // between them with no requests.
            DateTime earlier = DateTime.Now.AddHours(-3);
            File.AppendAllText(Log, earlier.ToString("yyyy-MM-dd HH:mm:ss") + " 127.0.0.1 GET /applications/public/mapresources/demo - 80 - 127.0.0.1 \"Old/1.0\" 200\n");
            using (var client = Admin())
            {
                app.Get(client, "/applications/public/mapresources/demo");
                string history = app.Get(client, Area + "UpdateAll");
                string mapres = app.Get(client, Apps + "MapresHistory");
                foreach (int hours in new[] { 2, 1 })
                {
                    // Both empty hours must appear with count 0, in the request history and in the
                    // public,demo series. For example, an entry at 09:40 gives the rows 10:00 and
                    // 11:00.
                    string hour = "<tr><td>" + earlier.AddHours(hours).ToString("yyyy-MM-dd HH:00") + "</td><td>0</td>";
                    Assert.Contains(hour, history);
                    Assert.Contains(hour, Regex.Match(mapres, "public,demo</h3>.*?</table>", RegexOptions.Singleline).Value);
                }
            }
        }

        [Fact]
        public void StatisticsAreForAdministratorsOnly()
        {
            using (var client = app.Client())
                Assert.Contains("<h2>Log on</h2>", app.Get(client, Area + "Browsers"));
        }

        [Fact]
        public void ReportParametersReachLogParserUnderANameWithCapitals()
        {
            string queries = Path.Combine(app.Run, "paramqueries");
            Directory.CreateDirectory(queries);
            // The query uses a %label% report parameter alongside the output and log path
            // placeholders.
            File.WriteAllText(Path.Combine(queries, "labelled.sql"), "SELECT '%label%' AS label, COUNT(*) AS requestcount INTO %outfilepath% FROM %logfilepath%");
            var analyzer = new WeblogAnalyzer(Path.Combine(WebApp.Root, "stubs", "LogParser", "logparser.py"), Log, queries, queries);
            // The report is named with a capital letter while its query file is lowercase. The
            // assertion shows the parameter still reaches that query.
            analyzer.AddReportParameter("Labelled", "label", "plain");
            analyzer.UpdateReport("Labelled");
            Assert.Equal("plain", (string)analyzer.GetReport("Labelled").Rows[0]["label"]);
        }

        [Fact]
        public void AFailingLogParserRunOrAMissingQueryFileReachesTheCaller()
        {
            string broken = Path.Combine(app.Run, "web", "Areas", "Statistics", "queries", "zz_broken.sql");
            // The query calls a function that does not exist, so the run fails and UpdateAll
            // answers 500 with a message about the missing report file. The finally block removes
            // the query so it cannot break later tests on the shared application.
            File.WriteAllText(broken, "SELECT nosuchfunction(date) AS x INTO %outfilepath% FROM %logfilepath%");
            try
            {
                using (var client = Admin())
                {
                    var response = app.Send(client, Area + "UpdateAll");
                    Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                    Assert.Contains("Reportfile does not exist", response.Content.ReadAsStringAsync().Result);
                }
            }
            finally
            {
                File.Delete(broken);
            }

            string empty = Path.Combine(app.Run, "noqueries");
            Directory.CreateDirectory(empty);
            // The query folder is empty, so the report's SQL file is missing and UpdateReport
            // throws a plain Exception.
            var analyzer = new WeblogAnalyzer("logparser.py", Log, empty, empty);
            var error = Assert.Throws<Exception>(() => analyzer.UpdateReport("general_browser_top"));
            Assert.StartsWith("Report SQL file does not exist", error.Message);
        }
    }
}

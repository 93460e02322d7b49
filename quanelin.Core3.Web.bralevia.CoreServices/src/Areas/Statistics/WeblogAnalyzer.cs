/*
 * Runs the external Log Parser over web-server log files to build per-report CSV files, then loads
 * them into a SQLite file named statistics.db in the output folder. That database is what the
 * QueryDb overloads read. UpdateReport is the central path. It reads a named .sql query and builds
 * a where-clause fragment from IncludeRequestPaths and ExcludeIPs. It appends any parameters
 * stored by AddReportParameter, runs the process, imports the CSV into a table named after the
 * report, and runs an optional .dbpost.txt script. Filters and parameters must therefore be set
 * before UpdateReport is called.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Web.Security;
using log4net;
using quaneLin.Core3.Data.SqlDbHelpers;
using quaneLin.Core3.Data.DbHelpers;
using System.Data.SQLite;
using quaneLin.Core3.Data.CsvDbHelpers;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics
{
    public class WeblogAnalyzer
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private string logparserPath;
        private string reportQueriesPath;
        private string reportOutputPath;
        private string logfilePathPattern;
        /// <summary>
        /// Holds the most recent process so the output handlers can log its Id; it is replaced on
        /// every run.
        /// </summary>
        private Process logProcess = null;
        /// <summary>
        /// Collects messages for non-zero exit codes; a failed run adds an entry here instead of
        /// throwing.
        /// </summary>
        private List<string> errors = new List<string>();
        /// <summary>
        /// When set, each stderr line from Log Parser is appended to this file; when null, lines
        /// are only logged.
        /// </summary>
        public FileInfo stdErrorFile;
        public FileInfo stdOutputFile;
        /// <summary>
        /// Wall-clock time of the last Log Parser run; it stays zero until a run has finished.
        /// </summary>
        private TimeSpan processingTime = new TimeSpan();
        private FileInfo sqliteDb;

        /// <param name="logparserPath">Path to logparser executable; e.g. C:/Program Files (x86)/Log Parser 2.2/LogParser.exe</param>
        /// <param name="logfilePathPattern">Path to webserver logfiles incl. pattern; e.g. C:/logs/u_ex12123*.log</param>
        /// <param name="reportQueriesPath">Path to queries that shall be executed; e.g. C:/CoreServices/Areas/Statistics/queries</param>
        /// <param name="reportOutputPath">Path where reports shall be stored; e.g. C:/CoreServices/App_Data/Reports/</param>
        public WeblogAnalyzer(string logparserPath, string logfilePathPattern, string reportQueriesPath, string reportOutputPath)
        {
            this.logparserPath = logparserPath;
            this.logfilePathPattern = logfilePathPattern;
            this.reportQueriesPath = reportQueriesPath;
            this.reportOutputPath = reportOutputPath;
            // The database location is fixed at construction; every query, import and delete uses
            // this one file.
            this.sqliteDb = new FileInfo(Path.Combine(this.reportOutputPath, "statistics.db"));
        }

        public TimeSpan ProcessingTime
        {
            get
            {
                return processingTime;
            }
        }

        public FileInfo SqliteDb
        {
            get
            {
                return sqliteDb;
            }
        }

        /// <summary>
        /// Checks only for the CSV file, using the name exactly as given without lowercasing it.
        /// </summary>
        public bool ReportExists(string reportname)
        {
            FileInfo reportfile = new FileInfo(Path.Combine(reportOutputPath, reportname + ".csv"));
            return reportfile.Exists;
        }

        /// <summary>
        /// Opens a new repository on each call and returns only the first table of the result.
        /// </summary>
        public DataTable QueryDb(string query, List<SQLiteParameter> sqlparams = null)
        {
            SqliteDbRepository reportdb = new SqliteDbRepository(SqliteDb.FullName);
            return reportdb.Query(query, sqlparams).Tables[0];
        }

        public void QueryDb<T>(List<T> modellist, string query)
        {
            SqliteDbRepository reportdb = new SqliteDbRepository(SqliteDb.FullName);
            reportdb.FillDbModel(modellist, query);
        }

        public void QueryDb<T>(List<T> modellist, string query, List<SQLiteParameter> sqlparams = null)
        {
            // A null parameter list is replaced by an empty one before it is passed to
            // FillDbModel.
            sqlparams = (sqlparams == null) ? new List<SQLiteParameter>() : sqlparams;
            SqliteDbRepository reportdb = new SqliteDbRepository(SqliteDb.FullName);
            reportdb.FillDbModel(modellist, query, sqlparams);
        }

        public DataTable GetReport(string reportname)
        {
            // Lowercased so the lookup matches the file name that UpdateReport writes for the same
            // report.
            reportname = reportname.ToLower();

            FileInfo reportfile = new FileInfo(Path.Combine(reportOutputPath, reportname + ".csv"));
            if (!reportfile.Exists)
            {
                throw new Exception(String.Format("Reportfile does not exist ({0})", reportfile.FullName));
            }

            // Reads the CSV through the CSV helper and returns the first table of its result.
            DataSet ds = CsvDbUtility.ExecuteSql(reportfile.FullName, null, true, ',');
            return ds.Tables[0];
        }

        public void UpdateReport(string reportname)
        {
            reportname = reportname.ToLower();

            FileInfo queryfile = new FileInfo(Path.Combine(reportQueriesPath, reportname + ".sql"));
            // Takes the directory part of the pattern, e.g. "C:/logs/u_ex12123*.log" gives
            // "C:/logs".
            DirectoryInfo logfileDir = new DirectoryInfo(Path.GetDirectoryName(logfilePathPattern));            
            FileInfo reportfile = new FileInfo(Path.Combine(reportOutputPath, reportname + ".csv"));

            //clean up and pre checks
            if (reportfile.Exists)
            {
                // The old CSV is removed before the checks, so a run that throws below still
                // leaves no stale report and ReportExists returns false.
                reportfile.Delete();
            }
            if (!queryfile.Exists)
            {
                throw new Exception(String.Format("Report SQL file does not exist ({0})", queryfile.FullName));
            }
            if (!reportfile.Directory.Exists)
            {
                throw new Exception(String.Format("Output directory does not exist ({0})", reportfile.Directory.FullName));
            }
            if (!logfileDir.Exists)
            {
                throw new Exception(String.Format("Logfile directory does not exist ({0})", logfileDir.FullName));
            }


            //inject filters
            String includeString = String.Empty;
            // E.g. paths {"/App", "/x"} give " and (to_lowercase(cs-uri-stem) like '/app%' or
            // to_lowercase(cs-uri-stem) like '/x%' )". The trailing "or " is cut, leaving a space
            // before the parenthesis.
            if (IncludeRequestPaths.Length > 0)
            {
                includeString += " and (";
                //IIS log parser uses string -> 'test' inside single quotes
                foreach (string s in IncludeRequestPaths)
                {
                    // Single quotes are stripped from each value because Log Parser string
                    // literals are delimited by them.
                    includeString += String.Format("to_lowercase(cs-uri-stem) like '{0}%' or ", s.ToLower().Replace("'", String.Empty));
                }
                includeString = includeString.Substring(0, includeString.Length - "or ".Length) + ")";
            }
            String excludeString = String.Empty;
            if (ExcludeIPs.Length > 0)
            {
                excludeString += " and (";
                //IIS log parser uses string -> 'test' inside single quotes
                foreach (string s in ExcludeIPs)
                {
                    excludeString += String.Format("c-ip <> '{0}' and ", s.ToLower().Replace("'", String.Empty));
                }
                excludeString = excludeString.Substring(0, excludeString.Length - "and ".Length) + ")";
            }

            //use report parameters if set
            String paramString = String.Empty;
            // The lookup uses the lowercased report name, under which AddReportParameter stores them.
            if (reportParams.ContainsKey(reportname))
            {
                // Each parameter becomes "+name=value", e.g. "+top=10". Names added twice appear
                // twice, in the order they were added.
                foreach (WeblogReportParameter p in this.reportParams[reportname])
                {
                    paramString += String.Format("+{0}={1}", p.Name, p.Value);
                }
            }

            //execute log parser
            String argument = String.Format("-i:IISW3C file:\"{0}?logfilepath={1}+outfilepath={2}+whereclause={3}{4}\" -q:off -o:CSV",
                queryfile.FullName,
                logfilePathPattern,
                reportfile.FullName,
                includeString + excludeString,
                paramString);
            // The query file is followed by "?" and "+"-separated name=value pairs (logfilepath,
            // outfilepath, whereclause, then the extra parameters). Input is IISW3C logs and
            // output is CSV. A non-zero exit does not throw, so the import below still runs and
            // throws through GetReport if no CSV was written.
            executeLogParser(argument);

            SqliteDbRepository reportdb = new SqliteDbRepository(SqliteDb.FullName);
            // Loads the freshly written CSV into the database as a table named after the
            // lowercased report.
            reportdb.Import(GetReport(reportname), reportname, false, true, true);

            //execute post db transformations 
            FileInfo query = new FileInfo(Path.Combine(reportQueriesPath, reportname + ".dbpost.txt"));
            // The post script is optional. Its whole text is sent as a single non-query, so it can
            // run several SQLite statements that reshape the imported table.
            if (query.Exists)
            {
                //execute sqlite query
                TextReader sqliteReportQuery = new StreamReader(query.FullName);
                String sqlString = sqliteReportQuery.ReadToEnd();
                sqliteReportQuery.Close();

                reportdb.NonQuery(sqlString);
            }
        }

        public String[] GetReportNames()
        {
            // Throws rather than returning an empty list when the query folder is missing.
            DirectoryInfo queryDir = new DirectoryInfo(reportQueriesPath);
            if (!queryDir.Exists)
            {
                throw new Exception(String.Format("Report query directory does not exist ({0})", queryDir.FullName));
            }
            FileInfo[] queries = queryDir.GetFiles("*.sql");
            List<string> reports = new List<string>(queries.Length);
            foreach (FileInfo report in queries)
            {
                // Names keep the case of the .sql file names; each one becomes a report name
                // accepted by UpdateReport and GetReport.
                reports.Add(Path.GetFileNameWithoutExtension(report.FullName));
            }
            return reports.ToArray();
        }

        public void DeleteReports()
        {
            // Only CSVs whose names match a current .sql file are removed; other files in the
            // output folder stay.
            String[] reports = GetReportNames();
            foreach (String report in reports)
            {
                FileInfo target = new FileInfo(Path.Combine(reportOutputPath, report + ".csv"));
                if (target.Exists)
                {
                    target.Delete();
                }
            }
            // The whole database file is deleted, dropping every imported table at once.
            if (SqliteDb.Exists)
            {
                SqliteDb.Delete();
            }
        }

        /// <summary>
        /// The report name is stored lowercased, as UpdateReport looks it up.
        /// </summary>
        public void AddReportParameter(String reportname, String name, String value)
        {
            reportname = reportname.ToLower();

            // The list is created the first time a report is seen, so later calls append to it
            // instead of replacing it.
            if (!reportParams.ContainsKey(reportname))
            {
                reportParams.Add(reportname, new List<WeblogReportParameter>());
            }

            WeblogReportParameter rp = new WeblogReportParameter();
            rp.Name = name;
            rp.Value = value;

            reportParams[reportname].Add(rp);
        }

        /// <summary>
        /// Both filter arrays default to empty, which leaves the where-clause fragment empty.
        /// </summary>
        public String[] IncludeRequestPaths = new String[] {};
        public String[] ExcludeIPs = new String[] { };
        private Dictionary<string, List<WeblogReportParameter>> reportParams = new Dictionary<string, List<WeblogReportParameter>>();


        private void executeLogParser(String arguments)
        {
            // Checked before each run so a missing executable fails with a logged error instead of
            // a Process.Start failure.
            if (!File.Exists(logparserPath))
            {
                log.ErrorFormat("Could not found LogParser executable at {0}", logparserPath);
                throw new Exception(String.Format("Could not found LogParser executable at {0}", logparserPath));
            }

            logProcess = new Process();
            logProcess.StartInfo.FileName = logparserPath;
            logProcess.StartInfo.Arguments = arguments;
            // Shell execution is turned off because redirecting stdout and stderr requires it.
            logProcess.StartInfo.UseShellExecute = false;
            logProcess.StartInfo.RedirectStandardOutput = true;
            logProcess.StartInfo.RedirectStandardError = true;

            //start processing
            logProcess.Start();
            log.DebugFormat("LogParser started with processid {2} ({0} {1})", logProcess.StartInfo.FileName, logProcess.StartInfo.Arguments, logProcess.Id);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // the asynchronous reads, so no line is missed.
            logProcess.OutputDataReceived += new DataReceivedEventHandler(logProcess_OutputDataReceived);
            logProcess.ErrorDataReceived += new DataReceivedEventHandler(logProcess_ErrorDataReceived);
            logProcess.BeginOutputReadLine();
            logProcess.BeginErrorReadLine();
            // Blocks the caller until Log Parser exits, which makes UpdateReport synchronous.
            logProcess.WaitForExit();
            // Measured from the process's own start and exit times, so it excludes the setup
            // above.
            processingTime = logProcess.ExitTime.Subtract(logProcess.StartTime);
            log.DebugFormat("LogParser with processid {1} needed {0}.", processingTime, logProcess.Id);
            log.DebugFormat("LogParser with processid {1} TotalProcessorTime is {0}.", logProcess.TotalProcessorTime, logProcess.Id);

            //checking exit code
            if (logProcess.ExitCode != 0)
            {
                log.ErrorFormat("LogParser with processid {1} exit code was {0}.", logProcess.ExitCode, logProcess.Id);
                errors.Add(String.Format("LogParser with processid {1} exit code was {0}.", logProcess.ExitCode, logProcess.Id));
            }
        }

        private void logProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Called once per stderr line; each line is logged as an error whether or not a file
            // is set.
            log.ErrorFormat("LogParser with processid {1} stderror {0}.", e.Data, logProcess.Id);
            if (stdErrorFile != null)
            {
                // The file is opened in append mode and closed again for every line, so the output
                // of successive runs accumulates in it.
                using (StreamWriter w = new StreamWriter(stdErrorFile.FullName, true))
                {
                    w.WriteLine(e.Data);
                }
            }
        }

        private void logProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Called once per stdout line; lines are logged at debug level and appended to
            // stdOutputFile when it is set.
            log.DebugFormat("LogParser with processid {1} stdout {0}.", e.Data, logProcess.Id);
            if (stdOutputFile != null)
            {
                using (StreamWriter w = new StreamWriter(stdOutputFile.FullName, true))
                {
                    w.WriteLine(e.Data);
                }
            }
        }
    }
}

/*
 * Runs a small SQL-like query against a CSV file and returns the result as a DataSet with one
 * table. ExecuteSql reads the file with the LumenWorks CsvReader. It takes the column list from
 * the text between select and from, and the row filter from the text after where, which it applies
 * with DataTable.Select. Errors are logged and, while EnableExceptionFilters is set, rewritten by
 * parseException using the patterns in ExceptionFilters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using log4net;

namespace quaneLin.Core3.Data.CsvDbHelpers
{
    public static class CsvDbUtility
    {
        /// <summary>
        /// Regex patterns tried in order against an error message; the first match decides the
        /// exception that is thrown.
        /// </summary>
        public static string[] ExceptionFilters = new string[] { };
        public static bool EnableExceptionFilters = true;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static int Loglevel = 0;

        public static List<string> BoolStringValues = new List<string>() { "true", "yes" };


        public static System.Data.DataSet ExecuteSql(string filepath, string query = null, bool hasHeaders = true, char delimiter = ',')
        {
            try
            {
                log.DebugFormat("opening csv: {0}", filepath);
                log.DebugFormat("executing sql: {0}", query);
                System.Data.DataTable returnTable = null;
                using (LumenWorks.Framework.IO.Csv.CsvReader reader = new LumenWorks.Framework.IO.Csv.CsvReader(new StreamReader(filepath), hasHeaders, delimiter))
                {
                    // Records shorter than the header get empty strings instead of raising an
                    // error.
                    reader.MissingFieldAction = LumenWorks.Framework.IO.Csv.MissingFieldAction.ReplaceByEmpty;
                    // With no query the whole file is loaded via DataTable.Load; otherwise every
                    // column is created as string.
                    if (string.IsNullOrEmpty(query))
                    {
                        returnTable = new System.Data.DataTable();
                        returnTable.Load(reader);
                    }
                    else
                    {
                        string[] heads = reader.GetFieldHeaders();
                        returnTable = new System.Data.DataTable();
                        var cols = getColumnsFromQuery(query);
                        // "select * from x" takes every header in file order; "select name, age
                        // from x" gives only columns name and age.
                        if (cols.Length > 0 && cols[0] == "*")
                        {
                            foreach (var h in heads)
                                returnTable.Columns.Add(h, typeof(System.String));
                        }
                        else
                        {
                            foreach (var col in cols)
                                returnTable.Columns.Add(col, typeof(System.String));
                        }

                        while (reader.ReadNextRecord())
                        {
                            System.Data.DataRow nextRow = returnTable.NewRow();
                            foreach (System.Data.DataColumn h in returnTable.Columns)
                                nextRow[h] = reader[h.ColumnName];
                            returnTable.Rows.Add(nextRow);
                        }

                        string filter = getWhereFromQuery(query);
                        if (!string.IsNullOrEmpty(filter))
                        {
                            // The where text must follow DataTable.Select expression syntax.
                            // Matching rows are copied into an empty clone with the same columns.
                            System.Data.DataRow[] rows = returnTable.Select(filter);
                            System.Data.DataTable filteredTable = returnTable.Clone();
                            foreach (System.Data.DataRow r in rows)
                                filteredTable.ImportRow(r);
                            returnTable = filteredTable;
                        }
                    }

                    return new System.Data.DataSet
                    {
                        Tables = { returnTable }
                    };
                }
            }
            catch (Exception ex)
            {
                log.Error("error executing sql", ex);
                throw (EnableExceptionFilters ? parseException(ex) : ex);
            }
        }

        static Exception parseException(Exception ex)
        {
            foreach (string filter in ExceptionFilters)
            {
                Regex r = new Regex(filter);
                var m = r.Match(ex.Message);
                if (m.Success)
                {
                    // A pattern with a messageforuser group supplies the new message and wraps the
                    // original; a match without that group rethrows the original.
                    if (r.GroupNumberFromName("messageforuser") > -1)
                        return new Exception(m.Groups["messageforuser"].Value, ex);
                    else
                        return ex;
                }
            }
            // With no match this throws instead of returning, so this exception leaves ExecuteSql.
            // With the default empty ExceptionFilters, every error ends here.
            throw new Exception("database access error", ex);
        }

        static string[] getColumnsFromQuery(string query)
        {
            // Matching is case-sensitive and greedy, so select and from must be lowercase and the
            // list runs to the last from; without a match no columns are returned.
            if (Regex.Match(query, "select(.*)from").Success)
            {
                string[] ca = Regex.Match(query, "select(.*)from").Groups[1].Value.Split(',');
                for (int i = 0; i < ca.Length; i++)
                {
                    ca[i] = ca[i].Trim();
                }
                return ca;
            }
            else
                return new string[] { };
        }

        static string getWhereFromQuery(string query)
        {
            // Takes the text after the first "where " up to the end of the line; a failed match
            // gives an empty value, so no filter is applied.
            var returnVal = Regex.Match(query, "where (.*)").Groups[1].Value;
            if (!string.IsNullOrEmpty(returnVal))
                returnVal = returnVal.Trim();
            return returnVal;
        }

    }
}

/*
 * Builds "top five" and "the rest" tables from request statistics held in DataTables. Each model
 * constructor uses DataTableHelpers.Cut to split its input into the first five rows and all later
 * rows, optionally dropping rows whose username is null. It then appends to the top table one
 * summary row whose request count is the sum of the rest. Only after that summing are the tables
 * and columns renamed for display, because the helpers look columns up by their original names.
 * The user-agent models reshape their input first: one keeps a single row per browser name, and
 * the other rewrites each raw user agent in place as browser and major version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Data;
using System.Globalization;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class GeneralUserAgentsModel
    {
        /// <summary>
        /// Holds up to five deduplicated rows plus one trailing row with the summed hits of
        /// OtherUserAgents.
        /// </summary>
        public DataTable TopUserAgents;
        public DataTable OtherUserAgents;
        public string Name;

        public GeneralUserAgentsModel(DataTable usersAgentsData)
        {
            // Keeps only the first row seen for each browsername, and a later duplicate is dropped
            // together with its count. For example, (A,10),(B,4),(A,3) becomes (A,10),(B,4).
            DataTable dtdistinct = DataTableHelpers.Distinct(usersAgentsData, "browsername");
            // Clone keeps the table name, so this is the input table's name.
            Name = dtdistinct.TableName;

            TopUserAgents = DataTableHelpers.Cut(dtdistinct, 0, 5);
            // Passing the full row count as end takes every row from index 5 on. Cut clamps that
            // bound, so an input of five rows or fewer yields an empty table here.
            OtherUserAgents = DataTableHelpers.Cut(dtdistinct, 5, dtdistinct.Rows.Count);

            // The summary row leaves browsername unset and holds only the summed requestcount. It
            // is added even when OtherUserAgents is empty, with a sum of 0.
            DataRow topdr = TopUserAgents.NewRow();
            topdr["requestcount"] = DataTableHelpers.SumInt(OtherUserAgents, "requestcount").ToString(CultureInfo.InvariantCulture);
            TopUserAgents.Rows.Add(topdr);

            // The renames must follow SumInt, which still looks up the requestcount column by that
            // name.
            TopUserAgents.TableName = "Top User Agents";
            TopUserAgents.Columns["browsername"].ColumnName = "Browsername";
            TopUserAgents.Columns["requestcount"].ColumnName = "Hits";
            OtherUserAgents.TableName = "Other User Agents";
            OtherUserAgents.Columns["browsername"].ColumnName = "Browsername";
            OtherUserAgents.Columns["requestcount"].ColumnName = "Hits";
        }
    }

    public class UsersUserAgentsModel
    {
        public DataTable TopUserAgents;
        public DataTable OtherUserAgents;
        public string Name;
        public bool IncludeAnonymous;

        /// <summary>
        /// Changes the caller's table: the useragent column is made writable and every value in it
        /// is overwritten before the split.
        /// </summary>
        public UsersUserAgentsModel(DataTable usersAgents, bool includeanonymous = true)
        {
            // Without clearing ReadOnly, the assignment inside the loop would throw.
            usersAgents.Columns["useragent"].ReadOnly = false;
            foreach (DataRow dr in usersAgents.Rows)
            {
                string uagent = dr["useragent"] as string;
                // Stores the raw string under the empty key of the capabilities table, where the
                // factory reads the user agent. The factory then fills in Browser and
                // MajorVersion.
                HttpBrowserCapabilities browser = new HttpBrowserCapabilities
                {
                    Capabilities = new Hashtable { { string.Empty, uagent } }
                };
                System.Web.Configuration.BrowserCapabilitiesFactory factory = new System.Web.Configuration.BrowserCapabilitiesFactory();
                factory.ConfigureBrowserCapabilities(new NameValueCollection(), browser);

                // Each row ends up as "Browser/MajorVersion". Rows are not merged, so the same
                // value can appear in several rows.
                dr["useragent"] = browser.Browser + "/" + browser.MajorVersion.ToString();
            }

            IncludeAnonymous = includeanonymous;
            // With includeanonymous false, Cut passes this filter to DataTable.Select. Rows with a
            // null username are therefore removed before positions are counted.
            string expression = includeanonymous ? null : "username is not null";
            Name = usersAgents.TableName;
            TopUserAgents = DataTableHelpers.Cut(usersAgents, 0, 5, expression);
            // The unfiltered row count is only an upper bound, and Cut clamps it to the filtered
            // length. For example, 8 rows of which 3 have a username give a 3-row top table and an
            // empty rest table.
            OtherUserAgents = DataTableHelpers.Cut(usersAgents, 5, usersAgents.Rows.Count, expression);
            DataRow topdr = TopUserAgents.NewRow();
            // The summary row is labelled "others" in the username column, and its useragent stays
            // unset.
            topdr["username"] = "others";
            topdr["requestcount"] = DataTableHelpers.SumInt(OtherUserAgents, "requestcount").ToString(CultureInfo.InvariantCulture);
            TopUserAgents.Rows.Add(topdr);

            TopUserAgents.TableName = "Top User Agents";
            TopUserAgents.Columns["requestcount"].ColumnName = "Hits";
            TopUserAgents.Columns["useragent"].ColumnName = "User Agent";
            OtherUserAgents.TableName = "Other User Agents";
            OtherUserAgents.Columns["requestcount"].ColumnName = "Hits";
            OtherUserAgents.Columns["useragent"].ColumnName = "User Agent";
        }
    }

    public class UsersIPsModel
    {
        public DataTable TopIPs;
        public DataTable OtherIPs;
        public string Name;
        public bool IncludeAnonymous;

        /// <summary>
        /// Splits the input the same way as the user-agent model and renames the ip column, but
        /// leaves the input table unchanged.
        /// </summary>
        public UsersIPsModel(DataTable usersIps, bool includeanonymous = true)
        {
            IncludeAnonymous = includeanonymous;
            string expression = includeanonymous ? null : "username is not null";
            Name = usersIps.TableName;
            TopIPs = DataTableHelpers.Cut(usersIps, 0, 5, expression);
            OtherIPs = DataTableHelpers.Cut(usersIps, 5, usersIps.Rows.Count, expression);

            DataRow topdr = TopIPs.NewRow();
            topdr["username"] = "others";
            topdr["requestcount"] = DataTableHelpers.SumInt(OtherIPs, "requestcount").ToString(CultureInfo.InvariantCulture);
            TopIPs.Rows.Add(topdr);

            TopIPs.TableName = "Top IPs";
            TopIPs.Columns["requestcount"].ColumnName = "Hits";
            TopIPs.Columns["ip"].ColumnName = "IP";
            OtherIPs.TableName = "Other IPs";
            OtherIPs.Columns["requestcount"].ColumnName = "Hits";
            OtherIPs.Columns["ip"].ColumnName = "IP";
        }
    }

    public class UsersActivityModel
    {
        public DataTable TopUsers;
        public DataTable OtherUsers;
        public string Name;
        public bool IncludeAnonymous;

        public UsersActivityModel(DataTable userRequestsCount, bool includeanonymous = true)
        {
            IncludeAnonymous = includeanonymous;
            string expression = includeanonymous ? null : "username is not null";
            Name = userRequestsCount.TableName;
            // Cut only reads its source, so taking OtherUsers before TopUsers gives the same
            // tables as the reverse order.
            OtherUsers = DataTableHelpers.Cut(userRequestsCount, 5, userRequestsCount.Rows.Count, expression);
            TopUsers = DataTableHelpers.Cut(userRequestsCount, 0, 5, expression);

            DataRow topdr = TopUsers.NewRow();
            topdr["username"] = "others";
            topdr["requestcount"] = DataTableHelpers.SumInt(OtherUsers, "requestcount").ToString(CultureInfo.InvariantCulture);
            // The summary row also sums requestpercent as doubles. The top rows plus this row
            // therefore total the percentages of all filtered rows.
            topdr["requestpercent"] = DataTableHelpers.SumDouble(OtherUsers, "requestpercent").ToString(CultureInfo.InvariantCulture);
            TopUsers.Rows.Add(topdr);

            OtherUsers.TableName = "Other users";
            OtherUsers.Columns["requestcount"].ColumnName = "Hits";
            OtherUsers.Columns["requestpercent"].ColumnName = "%";
            TopUsers.TableName = "Top users";
            TopUsers.Columns["requestcount"].ColumnName = "Hits";
            TopUsers.Columns["requestpercent"].ColumnName = "%";


        }
    }

    public static class DataTableHelpers
    {
        /// <summary>
        /// Returns a new table with the source schema, holding copies of rows start to end-1 taken
        /// from all rows or from those matching filterexpression. An end below zero or past the row
        /// count means "up to the last row". A start past that point yields an empty table, so
        /// Cut(dt, 5, -1) on a 3-row table returns no rows.
        /// </summary>
        public static DataTable Cut(DataTable dt, int start, int end = -1, string filterexpression = null)
        {
            DataRow[] drs;
            if (filterexpression != null)
                drs = dt.Select(filterexpression);
            else
                dt.Rows.CopyTo((drs = new DataRow[dt.Rows.Count]), 0);

            if (end < 0 || end > drs.Length) end = drs.Length;
            if (end < start) end = start;

            // Clone copies the columns and table name but no rows. ImportRow then copies each
            // row's values, leaving the source untouched.
            DataTable newdt = dt.Clone();
            for (int i = start; i < end; i++)
                newdt.ImportRow(drs[i]);
            return newdt;
        }

        /// <summary>
        /// Adds up a column as integers. An empty table gives 0, and a DBNull cell makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public static int SumInt(DataTable dt, string columnname)
        {
            int value = 0;
            foreach (DataRow dr in dt.Rows)
                value += Convert.ToInt32(dr[columnname], CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>
        /// Same as SumInt, but converting each cell to double.
        /// </summary>
        public static double SumDouble(DataTable dt, string columnname)
        {
            double value = 0;
            foreach (DataRow dr in dt.Rows)
                value += Convert.ToDouble(dr[columnname], CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>
        /// Returns a new table holding the first row for each distinct combination of the given
        /// columns. Each source row is checked against the rows already kept, using a Select
        /// expression built from its values.
        /// </summary>
        public static DataTable Distinct(DataTable dt, params string[] distinctcolumns)
        {
            DataTable newdt = dt.Clone();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                string expression = string.Empty;
                foreach (string distinctcolumn in distinctcolumns)
                {
                    // Null cells match with "is null". String values are quoted, with embedded
                    // single quotes doubled so the expression still parses. Other types are
                    // inserted in their ToString form.
                    if (dr[distinctcolumn] == null || dr[distinctcolumn] == DBNull.Value)
                        expression += string.Format("and {0} is null", distinctcolumn);
                    else
                        if (dt.Columns[distinctcolumn].DataType == typeof(string))
                            expression += string.Format("and {0} = '{1}'", distinctcolumn, dr[distinctcolumn].ToString().Replace("'", "''"));
                        else
                            expression += string.Format("and {0} = {1}", distinctcolumn, dr[distinctcolumn]);
                }
                // Strips the "and " added before the first clause. At least one column is needed:
                // with none, the expression is empty and Substring throws.
                expression = expression.Substring("and ".Length);
                if (newdt.Select(expression).Length < 1)
                    newdt.ImportRow(dr);

            }
            return newdt;
        }
    }
}

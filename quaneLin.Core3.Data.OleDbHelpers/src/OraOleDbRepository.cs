using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using System.Data;
using quaneLin.Core3.Data.DbHelpers;

namespace quaneLin.Core3.Data.OleDbHelpers
{
    /// <summary>
    /// Database Repository for Oracle through OleDb
    /// </summary>
    public class OraOleDbRepository : DbRepository
    {
        /// <summary>
        /// Database Connection
        /// </summary>
        public OleDbConnection Connection { get; set; }

        /// <summary>
        /// Database Objects name prefix
        /// </summary>
        public string ParamPrefix = ":";

        /// <summary>
        /// Creates a new instance of the OraOleDbRepository
        /// </summary>
        /// <param name="conn">Database Connection</param>
        public OraOleDbRepository(OleDbConnection conn)
        {
            this.Connection = conn;
        }

        /// <summary>
        /// Returns the total number of pages given a certain sql command, the parameters and a page size
        /// </summary>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <param name="pagesize">page size</param>
        /// <returns>Number of pages</returns>
        protected int getTotalPages(string sqlcommand, List<OleDbParameter> sqlparams, int pagesize)
        {
            // The page size is formatted as "N.0" with the invariant culture so the division runs
            // as a decimal division rather than an integer one, and a comma decimal separator from
            // the current culture never reaches the SQL text. Example: 23 rows with page size 10
            // gives 2.3, which rounds up to 3 pages.
            string sqlcommandpages = string.Format("select count(*) / {1} from ({0})", sqlcommand, pagesize.ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture));
            // Math.Ceiling turns a partial last page into a whole page; an empty result gives 0
            // pages.
            return Convert.ToInt32(Math.Ceiling(Convert.ToDouble(OleDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommandpages,
                sqlparams).Tables[0].Rows[0][0])));
        }

        /// <summary>
        /// Returns the total number of records given a certain sql command and the respective parameters
        /// </summary>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <returns>Number of records</returns>
        protected int getTotalRecords(string sqlcommand, List<OleDbParameter> sqlparams)
        {
            string sqlcommandpages = string.Format("select count(*) from ({0})", sqlcommand);
            return Convert.ToInt32(OleDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommandpages,
                sqlparams).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// Applies paging by modifying the sql command statement
        /// </summary>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <param name="pagesize">page size</param>
        /// <param name="pagenumber">page number</param>
        /// <returns>modified sql command statement</returns>
        protected string applyPaging(string sqlcommand, List<OleDbParameter> sqlparams, int pagesize, int pagenumber)
        {
            if (string.IsNullOrEmpty(sqlcommand))
            {
                throw new Exception("sqlcommand can not be null or empty");
            }
            // A page number of 0 or less would put a negative lower bound on the window, so it is
            // rejected.
            if (pagenumber < 1)
            {
                throw new Exception("pagenumber has to be greater than 0");
            }
            // Oracle assigns rownum before the outer filter runs, so the window has to be nested.
            // The inner level keeps the first pagesize * pagenumber rows, and the outer level
            // drops the rows that belong to earlier pages. Example: page size 10 and page 3 gives
            // rownum <= 30 and rnum > 20, which returns rows 21 to 30.
            sqlcommand = string.Format(@"
                select * from (
                  select a.*, rownum rnum from (         
                        {0}
                    ) a where rownum <= {1}
                ) where rnum > {2}
            ", sqlcommand, pagesize * pagenumber, pagesize * (pagenumber - 1));
            return sqlcommand;
        }

        /// <summary>
        /// Applies filter to the Sql command statement
        /// </summary>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <param name="modeltype">type of model or object</param>
        /// <param name="filters">Filter</param>
        /// <returns>modified sql command statement</returns>
        protected string applyFilter(string sqlcommand, List<OleDbParameter> sqlparams, Type modeltype, DbModelFilter filters)
        {
            string where = string.Empty;
            foreach (string filterprop in filters.PropertiesFilters.Keys)
            {
                string columnname = getColumnName(modeltype, filterprop);
                Type filterpptype = getPropertyType(modeltype, filterprop);
                where += where.Length > 0 ? " AND " : "";
                int groupstart = where.Length;
                PropertyFilterList filter = filters.PropertiesFilters[filterprop];
                foreach (PropertyFilter f in filter)
                {
                    if (!string.IsNullOrEmpty(f.Value))
                    {
                        where += where.Length > 0 && !where.EndsWith(" AND ") ? " " + filter.BoolOperator + " " : "";
                        OleDbType paramtype = OleDbType.Empty;
                        object paramvalue;
                        if (filterpptype == typeof(string))
                        {
                            paramtype = OleDbType.VarWChar;
                            paramvalue = DbUtility.Convert.ToStringN(f.Value);
                        }
                        else if (filterpptype == typeof(decimal) || filterpptype == typeof(decimal?))
                        {
                            paramtype = OleDbType.VarNumeric;
                            paramvalue = DbUtility.Convert.ToDecimalN(f.Value);
                        }
                        else if (filterpptype == typeof(int) || filterpptype == typeof(int?))
                        {
                            paramtype = OleDbType.Integer;
                            paramvalue = DbUtility.Convert.ToInt32N(f.Value);
                        }
                        else if (filterpptype == typeof(DateTime) || filterpptype == typeof(DateTime?))
                        {
                            paramtype = OleDbType.Date;
                            paramvalue = DbUtility.Convert.ToDateTimeN(f.Value);

                        }
                        else if (filterpptype == typeof(bool))
                        {
                            paramtype = OleDbType.VarWChar;
                            bool? bvar = DbUtility.Convert.ToBoolN(f.Value);
                            if (bvar.HasValue && bvar.Value)
                            {
                                paramvalue = OleDbUtility.BoolStringValue;
                            }
                            else if (bvar.HasValue && !bvar.Value)
                            {
                                paramvalue = OleDbUtility.BoolStringValueFalse;
                            }
                            else
                            {
                                paramvalue = null;
                            }

                        }
                        else
                        {
                            throw new Exception("type " + filterpptype + " not supported.");
                        }

                        // For "like", the string is bound three times: as a prefix match, a suffix
                        // match and a contains match. The column name becomes the parameter suffix
                        // (1, 2, 3), so each filtered column produces distinct parameter names.
                        // The comparison is made case-insensitive by applying upper on both sides.
                        if (f.Operator == "like" && paramvalue.GetType() == typeof(string))
                        {

                            where += string.Format("(upper({0}) like upper({1}{0}1)", columnname, this.ParamPrefix);
                            where += string.Format(" or upper({0}) like upper({1}{0}2)", columnname, this.ParamPrefix);
                            where += string.Format(" or upper({0}) like upper({1}{0}3))", columnname, this.ParamPrefix);

                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname + "1", OleDbType.VarWChar, paramvalue + "%"));
                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname + "2", OleDbType.VarWChar, "%" + paramvalue));
                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname + "3", OleDbType.VarWChar, "%" + paramvalue + "%"));
                        }
                        else if (f.Operator == "=" && paramvalue.GetType() == typeof(string))
                        {
                            where += string.Format("(upper({0}) = upper({1}{0}))", columnname, this.ParamPrefix);
                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname, paramtype, paramvalue));
                        }
                        else if (f.Operator == "<>" && paramvalue.GetType() == typeof(string))
                        {
                            where += string.Format("(upper({0}) <> upper({1}{0}))", columnname, this.ParamPrefix);
                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname, paramtype, paramvalue));
                        }
                        else
                        {
                            // A date with no time part is widened to the whole day, from midnight
                            // up to but excluding the next midnight. That way "=" still matches
                            // rows whose timestamps fall later in that same day.
                            if (f.Operator == "=" && (paramvalue.GetType() == typeof(DateTime) || paramvalue.GetType() == typeof(DateTime?)))
                            {
                                DateTime? datevalue = (DateTime?)paramvalue;
                                if (datevalue.HasValue &&
                                    datevalue.Value.TimeOfDay.Ticks < 1)
                                {
                                    where += string.Format("({0} >= {1}{0}1 and {0} < {1}{0}2)", columnname, this.ParamPrefix);
                                    sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname + "1", paramtype, datevalue.Value));
                                    sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname + "2", paramtype, datevalue.Value.AddDays(1)));
                                    // The range parameters have already been added, so the loop
                                    // skips the general operator switch and its single parameter.
                                    continue;
                                }
                            }
                            switch (f.Operator)
                            {
                                case "=":
                                    where += string.Format("({0} = {1}{0})", columnname, this.ParamPrefix);
                                    break;
                                case ">":
                                    where += string.Format("({0} > {1}{0})", columnname, this.ParamPrefix);
                                    break;
                                case "<":
                                    where += string.Format("({0} < {1}{0})", columnname, this.ParamPrefix);
                                    break;
                                case "<>":
                                    where += string.Format("({0} <> {1}{0})", columnname, this.ParamPrefix);
                                    break;
                                default:
                                    throw new Exception("filteroperator " + f.Operator + " with type " + paramvalue.GetType() + " not supported.");
                            }
                            // The parameter name is derived only from the column name. Two filters
                            // on the same column would therefore add two parameters with the same
                            // name.
                            sqlparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + columnname, paramtype, paramvalue));
                        }
                    }
                }
                // A property's filters are bracketed, so its bool operator (OR) cannot bind across
                // the AND between properties.
                if (where.Length > groupstart)
                {
                    where = where.Insert(groupstart, "(") + ")";
                }
                // This strips a trailing " AND " that was left behind when every filter value for
                // this property was empty.
                if (where.Length > 0 && where.EndsWith(" AND "))
                {
                    where = where.Substring(0, where.Length - " AND ".Length);
                }
            }
            if (!string.IsNullOrEmpty(where))
            {
                // The filter wraps the base query as a subselect, so column names refer to the
                // query's output columns, not to its source tables.
                sqlcommand = string.Format("select * from ({0}) where {1}", sqlcommand, where);
            }
            return sqlcommand;
        }

        /// <summary>
        /// Applies sorting to the Sql command statement
        /// </summary>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="modeltype">type of model or object</param>
        /// <param name="sortprop">name of the property to sort</param>
        /// <param name="sortdir">sorting direction</param>
        /// <returns>modified sql command statement</returns>
        protected string applySorting(string sqlcommand, Type modeltype, string sortprop, SortDir sortdir)
        {
            if (string.IsNullOrEmpty(sqlcommand))
            {
                throw new Exception("sqlcommand can not be null or empty");
            }
            if (string.IsNullOrEmpty(sortprop))
            {
                throw new Exception("sortprop can not be null or empty");
            }
            string columnname = getColumnName(modeltype, sortprop);
            // The sort column and direction are inserted as text, not bound. The column comes from
            // the model mapping, and the direction comes from the SortDir enum.
            sqlcommand += string.Format(" order by {0} {1}", columnname, sortdir);
            return sqlcommand;
        }

        /// <summary>
        /// Fills a model instance list with database values
        /// </summary>
        /// <typeparam name="T">Type for the model instance list</typeparam>
        /// <param name="modellist">model instance list</param>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <param name="filters">namevalue list for filters</param>
        /// <param name="pagesize">page size</param>
        /// <param name="pagenumber">page number</param>
        /// <param name="sortprop">name of the property to sort</param>
        /// <param name="sortdir">sorting direction</param>
        protected void fillDbModelList<T>(IDbModelList<T> modellist, string sqlcommand,
            List<OleDbParameter> sqlparams,
            DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            Type modeltype = typeof(T);
            // Filter, sort, count and paging must all act on the same sqlparams list, because the
            // filter appends the parameters that the later SQL refers to.
            sqlcommand = applyAll(sqlcommand, sqlparams, modellist, filters, pagesize, pagenumber, sortprop, sortdir);
            DataSet ds = OleDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Each row is converted through createObject, so every column mapping for T
                    // has to be present in the result set.
                    modellist.Add((T)this.createObject(modeltype, row));
                }
            }
        }

        /// <summary>
        /// Fills a model using results from a query
        /// </summary>
        /// <typeparam name="T">Type of model or object</typeparam>
        /// <param name="model">destination to be filled</param>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        protected void fillDbModel<T>(T model, string sqlcommand, List<OleDbParameter> sqlparams)
        {
            DataSet ds = OleDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            // If there are no rows, the model is left as it was, and no exception is thrown.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // Only the first row is used; any further rows are ignored.
                DataRow row = ds.Tables[0].Rows[0];
                this.fillObject(model, row);
            }
        }

        /// <summary>
        /// Applies filter, sorting and paging to the Sql command statement
        /// </summary>
        /// <typeparam name="T">Type of model or object</typeparam>
        /// <param name="sqlcommand">sql command or query</param>
        /// <param name="sqlparams">sql parameters</param>
        /// <param name="modellist">model instance list</param>
        /// <param name="filters">namevalue list for filters</param>
        /// <param name="pagesize">page size</param>
        /// <param name="pagenumber">page number</param>
        /// <param name="sortprop">name of the property to sort</param>
        /// <param name="sortdir">sorting direction</param>
        /// <returns>modified sql command statement</returns>
        protected string applyAll<T>(string sqlcommand, List<OleDbParameter> sqlparams, IDbModelList<T> modellist,
            DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            Type modeltype = typeof(T);
            if (filters != null)
            {
                sqlcommand = this.applyFilter(sqlcommand, sqlparams, modeltype, filters);
            }
            // Sorting is applied only when both a property and a direction are given. The
            // direction text must match a SortDir name, or Enum.Parse will throw.
            if (!string.IsNullOrEmpty(sortprop) && !string.IsNullOrEmpty(sortdir))
            {
                sqlcommand = this.applySorting(sqlcommand, modeltype, sortprop, (SortDir)Enum.Parse(typeof(SortDir), sortdir));
            }
            // The record count is taken after filtering but before paging, so TotalRecords covers
            // every matching row and not just the current page.
            modellist.TotalRecords = getTotalRecords(sqlcommand, sqlparams);
            if (pagenumber.HasValue && pagesize.HasValue)
            {
                sqlcommand = this.applyPaging(sqlcommand, sqlparams, pagesize.Value, pagenumber.Value);
                // Example: 45 records with a page size of 20 gives 3 pages.
                modellist.TotalPages = (int)Math.Ceiling(Convert.ToDouble(modellist.TotalRecords) / pagesize.Value);
                modellist.CurrentPage = pagenumber ?? -1;
                modellist.PageSize = pagesize ?? -1;
            }
            return sqlcommand;
        }

        /// <summary>
        /// Execute a non Query statement with Input and Output Parameters. This is specific for stores procedures calls.
        /// </summary>
        /// <param name="query">sql command or query</param>
        /// <param name="queryparams">sql parameters</param>
        /// <returns>rows affected</returns>
        public int NonQuery(string query, List<OleDbParameter> queryparams)
        {
            // A null parameter list is replaced by an empty one before execution.
            queryparams = queryparams ?? new List<OleDbParameter>();
            return OleDbUtility.ExecuteSqlNonQuery(Connection, CommandTimeout, query, queryparams);
        }

        /// <summary>
        /// Execute a non Query statement with Input and Output Parameters. This is specific for stores procedures calls.
        /// </summary>
        /// <param name="query">sql command or query</param>
        /// <returns>rows affected</returns>
        public int NonQuery(string query)
        {
            return NonQuery(query, new List<OleDbParameter>());
        }

        /// <summary>
        /// SQL non query statement against the database with the column names on the datatable where casted in the string with format {column_name} and the row values casted into the parameters
        /// Parameters must be named like the column names on the datatable, enclosed in braces and prefixed with a colon. Example column name region_num has a parameter :{region_num}.
        /// </summary>
        /// <param name="query">sql command of the non query statement</param>
        /// <param name="dt">datatable to insert</param>
        /// <param name="queryparams">other input parameters</param>
        /// <returns>the number of rows affected</returns>
        public int[] NonQuery(string query, DataTable dt, List<OleDbParameter> queryparams = null)
        {
            // One statement is built for each DataTable row, and all of them run inside a single
            // transaction. The returned array holds one affected-row count for each row.
            List<KeyValuePair<string, OleDbParameter[]>> queries = getQueries(query, dt, queryparams);
            return OleDbUtility.ExecuteSqlNonQueryTransaction(Connection, CommandTimeout, queries);
        }

        /// <summary>
        /// Execute a query statement with Input and Output Parameters. Can contain multiple select statements
        /// </summary>
        /// <param name="query">sql command or query</param>
        /// <param name="queryparams">sql parameters</param>
        /// <returns>Dataset with results</returns>
        public DataSet Query(string query, List<OleDbParameter> queryparams)
        {
            queryparams = queryparams ?? new List<OleDbParameter>();
            return OleDbUtility.ExecuteSql(Connection, CommandTimeout, query, queryparams);
        }

        /// <summary>
        /// Execute a query statement with Input and Output Parameters. Can contain multiple select statements
        /// </summary>
        /// <param name="query">sql command or query</param>
        /// <returns>Dataset with results</returns>
        public DataSet Query(string query)
        {
            return Query(query, new List<OleDbParameter>());
        }

        /// <summary>
        /// SQL query statement against the database with the column names on the datatable where casted in the string with format {column_name} and the row values casted into the parameters
        /// Parameters must be named like the column names on the datatable, enclosed in braces and prefixed with a colon. Example column name region_num has a parameter :{region_num}.
        /// </summary>
        /// <param name="query">sql command of the query statement</param>
        /// <param name="dt">datatable with the parameter values</param>
        /// <param name="queryparams">other input parameters</param>
        /// <returns>the results of each query</returns>
        public DataTable[] Query(string query, DataTable dt, List<OleDbParameter> queryparams = null)
        {
            List<KeyValuePair<string, OleDbParameter[]>> queries = getQueries(query, dt, queryparams);
            return OleDbUtility.ExecuteSqlTransaction(Connection, CommandTimeout, queries);
        }

        private List<KeyValuePair<string, OleDbParameter[]>> getQueries(string query, DataTable dt, List<OleDbParameter> queryparams = null)
        {
            List<KeyValuePair<string, OleDbParameter[]>> queries = new List<KeyValuePair<string, OleDbParameter[]>>();
            if (dt != null && dt.Rows.Count > 0)
            {
                Dictionary<int, string> colsindexes = new Dictionary<int, string>();
                string sql = query;
                // Each column placeholder of the form :{column} is swapped for a generated
                // parameter name, made from the prefix plus the column name with underscores and
                // spaces turned into "A". Example: :{region_num} becomes :regionAnum. Only the
                // columns that actually appear in the query are bound.
                for (int i = 0; i < dt.Rows[0].Table.Columns.Count; i++)
                {
                    DataColumn dc = dt.Columns[i];
                    string pname = string.Format("{1}{0}", dc.ColumnName.Replace("_", "A").Replace(" ", "A"), this.ParamPrefix);
                    string psqlname = string.Format(":{{{0}}}", dc.ColumnName);
                    if (sql.IndexOf(psqlname) > -1)
                    {
                        sql = sql.Replace(psqlname, pname);
                        // This map remembers which column index feeds which parameter name, so
                        // that every row binds its values in the same order.
                        colsindexes.Add(i, pname);
                    }
                }

                foreach (DataRow row in dt.Rows)
                {
                    List<OleDbParameter> pars = new List<OleDbParameter>();
                    foreach (int i in colsindexes.Keys)
                    {
                        string pname = colsindexes[i];
                        // The OleDb type is inferred from each individual value, so a column can
                        // be bound with different types on different rows.
                        pars.Add(OleDbUtility.CreateInputParam(pname, OleDbUtility.GetDbType(row[i]), row[i]));
                    }
                    if (queryparams != null)
                    {
                        foreach (OleDbParameter p in queryparams)
                        {
                            // The extra parameters are copied for every row rather than shared,
                            // because a parameter instance can belong to only one parameter
                            // collection.
                            pars.Add(OleDbUtility.CreateInputParam(p.ParameterName, p.OleDbType, p.Value));
                        }
                    }
                    queries.Add(new KeyValuePair<string, OleDbParameter[]>(sql, pars.ToArray()));
                }
            }
            // A null or empty DataTable produces an empty list, which means no statements are
            // executed.
            return queries;
        }

        /// <summary>
        /// Builds and executes a create table command for the given datatable
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="tablename">Datatable name</param>
        public void CreateTable(DataTable dt, string tablename = null)
        {
            string cols = string.Empty;
            foreach (DataColumn dc in dt.Columns)
            {
                cols += getSqlColumnDefinition(dc.ColumnName, dc.DataType, dc.AllowDBNull) + ",";
            }
            // This removes the trailing comma. A table with no columns would make Substring throw.
            cols = cols.Substring(0, cols.Length - 1);
            // The table name is quoted, which makes it case-sensitive in Oracle. TableExists
            // compares against the name exactly as it was given.
            string ddl = string.Format("create table \"{0}\" ( {1} )", escapeIdentifier(tablename), cols);
            OleDbUtility.ExecuteSql(Connection, CommandTimeout, ddl);
        }

        /// <summary>
        /// Asks the database if the tablename exists
        /// </summary>
        /// <param name="tablename">Datatable name</param>
        /// <returns>true or false depending if the table exist</returns>
        public bool TableExists(string tablename)
        {
            // The tab view lists the tables owned by the current user. The name is bound as a
            // parameter and compared exactly, with no case folding.
            string qry = "select count(*) from tab where tname = " + this.ParamPrefix + "TABLENAME";
            List<OleDbParameter> queryparams = new List<OleDbParameter>();
            queryparams.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + "TABLENAME", System.Data.OleDb.OleDbType.VarWChar, tablename));
            return DbUtility.Convert.ToInt32(OleDbUtility.ExecuteSql(Connection, CommandTimeout, qry, queryparams).Tables[0].Rows[0][0]) > 0;
        }

        /// <summary>
        /// Deletes all the records on the datatable
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="tablename">Datatable name</param>
        public void DeleteFromTable(DataTable dt, string tablename = null)
        {
            // The DataTable argument is not used; every row in the named table is deleted.
            string ddl = string.Format("delete from \"{0}\"", escapeIdentifier(tablename));
            OleDbUtility.ExecuteSql(Connection, CommandTimeout, ddl);
        }

        /// <summary>
        /// Inserts the Datatable records into the database
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="tablename">Datatable name</param>
        public void AddToTable(DataTable dt, string tablename = null)
        {
            // An empty table, or a table with no columns, inserts nothing and opens no
            // transaction.
            if (dt != null && dt.Rows.Count > 0 && dt.Columns.Count > 0)
            {
                string columns = string.Empty;
                string values = string.Empty;
                foreach (DataColumn col in dt.Columns)
                {
                    columns += string.Format(",\"{0}\"", escapeIdentifier(col.ColumnName));
                    values += string.Format(",:{{{0}}}", col.ColumnName);
                }
                columns = columns.Substring(1);
                values = values.Substring(1);
                // The placeholders use the :{column} form, which getQueries then rewrites into
                // real parameter names. Every row is inserted within one transaction.
                string sql = string.Format("insert into \"{0}\" ({1}) values ({2})", escapeIdentifier(tablename), columns, values);
                List<KeyValuePair<string, OleDbParameter[]>> queries = getQueries(sql, dt);

                OleDbUtility.ExecuteSqlNonQueryTransaction(Connection, CommandTimeout, queries);
            }
        }

        /// <summary>
        /// Import a DataSet to the database
        /// </summary>
        /// <param name="ds">DataSet</param>
        public void Import(DataSet ds)
        {
            foreach (DataTable dt in ds.Tables)
            {
                this.Import(dt);
            }
        }

        /// <summary>
        /// Import a DataTable to the database
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="tablename">Datatable name</param>
        /// <param name="createTable">create the tablename if does not exist</param>
        /// <param name="deleteContent">delete the content of the tablename</param>
        public void Import(DataTable dt, string tablename = null, bool createTable = true, bool deleteContent = true)
        {
            // When no name is given, the DataTable's own name is used as the target table.
            tablename = tablename ?? dt.TableName;
            // The order matters: the table is created if it is missing, then cleared, then filled.
            // Clearing and inserting are separate executions, so a failed insert leaves the table
            // already emptied.
            if (createTable && !this.TableExists(tablename))
            {
                this.CreateTable(dt, tablename);
            }
            if (deleteContent)
            {
                this.DeleteFromTable(dt, tablename);
            }
            this.AddToTable(dt, tablename);
        }

        private string getSqlColumnDefinition(string name, Type type, bool allownulls = true)
        {
            string cdef = string.Empty;
            if (type == typeof(string))
            {
                // Every string becomes VARCHAR2(4000), regardless of the column's MaxLength.
                cdef = "VARCHAR2(4000)";
            }
            else if (type == typeof(char))
            {
                cdef = "CHAR(1)";
            }
            else if (type == typeof(Int32) || type == typeof(Int16))
            {
                cdef = "NUMBER(38)";
            }
            else if (type == typeof(Int64))
            {
                cdef = "NUMBER(38)";
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                cdef = "NUMBER";
            }
            else if (type == typeof(bool))
            {
                // Booleans are stored as a single character, which matches the string markers used
                // by the filters.
                cdef = "CHAR(1)";
            }
            else if (type == typeof(DateTime))
            {
                cdef = "TIMESTAMP WITH TIME ZONE";
            }
            else
            {
                // Any type not listed here is stored as BLOB.
                cdef = "BLOB";
            }
            // When nulls are not allowed, nothing is emitted, so the column keeps Oracle's default
            // nullability rather than getting NOT NULL.
            return string.Format("\"{0}\" {1} {2}", escapeIdentifier(name), cdef, allownulls ? "NULL" : string.Empty);
        }

        private static string escapeIdentifier(string name)
        {
            // Doubling embedded double quotes keeps the name inside its quoted identifier. A null
            // name stays null.
            return name == null ? null : name.Replace("\"", "\"\"");
        }

    }
}

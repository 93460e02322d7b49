/*
 * Reads and writes a SQLite database through one shared SQLiteConnection, mapping result rows into
 * model objects and lists. Every query or statement goes through SqliteDbUtility, which opens the
 * connection if it is closed and closes it again when the call ends. List queries can be sorted,
 * counted and paged by wrapping the caller's SQL as a subquery before it runs. A DataTable can
 * drive one parameterized statement per row inside a single transaction. Import uses that same
 * mechanism after optionally creating and emptying the target table.
 */
using quaneLin.Core3.Data.DbHelpers;
using System.Data.SQLite;
using System;
using System.Collections.Generic;

namespace quaneLin.Core3.Data.SqlDbHelpers
{
    /// <summary>
    /// Repository bound to one SQLite connection; CommandTimeout, getColumnName, createObject and
    /// fillObject used below are not declared in this class.
    /// </summary>
    public class SqliteDbRepository : DbRepository
    {
        /// <summary>
        /// Connection used by every call in this class; SqliteDbUtility opens it on demand and
        /// closes it after each execution, so it need not be open when assigned.
        /// </summary>
        public SQLiteConnection Connection
        {
            get;
            set;
        }

        /// <summary>
        /// Set only by the file-path constructor; stays null when a ready connection is passed in.
        /// </summary>
        protected string filepath;
        public string Filepath
        {
            get { return this.filepath; }
        }

        public SqliteDbRepository(SQLiteConnection connection)
        {
            this.Connection = connection;
        }

        public SqliteDbRepository(string filepath)
        {
            // Builds the connection string from the path alone and does not open the connection;
            // the first query opens it.
            this.Connection = new SQLiteConnection(string.Format("Data Source={0}", filepath));
            this.filepath = filepath;
        }

        #region SQL Generation
        protected int getTotalPages(string sqlcommand, List<SQLiteParameter> sqlparams, int pagesize)
        {
            // Formats pagesize with one decimal in the invariant culture, so SQLite divides as
            // real rather than integer: 25 rows with pagesize 10 give 2.5, which Math.Ceiling
            // turns into 3 pages.
            var q = string.Format("select count(*)/{1} from ({0})", sqlcommand, pagesize.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            return Convert.ToInt32(Math.Ceiling(Convert.ToDouble(SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, q, sqlparams).Tables[0].Rows[0][0])));
        }

        protected int getTotalRecords(string sqlcommand, List<SQLiteParameter> sqlparams)
        {
            // Counts the rows of the caller's query by using it as a subquery, so the count
            // respects any where clause or sorting already in it.
            var q = string.Format("select count(*) from ({0})", sqlcommand);
            return Convert.ToInt32(SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, q, sqlparams).Tables[0].Rows[0][0]);
        }

        protected string applyPaging(string sqlcommand, List<SQLiteParameter> sqlparams, int pagesize, int pagenumber)
        {
            if (string.IsNullOrEmpty(sqlcommand))
                throw new Exception("sqlcommand can not be null or empty");

            if (pagenumber < 1)
                throw new Exception("pagenumber has to be greater than 0");

            // Wraps the query instead of appending LIMIT so any existing order by stays inside;
            // pagesize 10 and pagenumber 3 give LIMIT 10 OFFSET 20, returning rows 21 to 30.
            sqlcommand = string.Format("select * from ({0}) LIMIT {1} OFFSET {2}", sqlcommand, pagesize, pagesize * (pagenumber - 1));
            return sqlcommand;
        }

        protected string applyFilter(string sqlcommand, List<SQLiteParameter> sqlparams, Type modeltype, DbModelFilter filters)
        {
            return sqlcommand;
        }

        /// <summary>
        /// Appends the order by to the end of the command, so the command must not already end in a
        /// clause that cannot be followed by order by.
        /// </summary>
        protected string applySorting(string sqlcommand, Type modeltype, string sortprop, SortDir sortdir)
        {
            if (string.IsNullOrEmpty(sqlcommand))
                throw new Exception("sqlcommand can not be null or empty");

            if (string.IsNullOrEmpty(sortprop))
                throw new Exception("sortprop can not be null or empty");

            // Translates the model property name into the column name that is written into the
            // SQL.
            var colname = getColumnName(modeltype, sortprop);
            // The SortDir value is written by its enum name directly after the column.
            sqlcommand = sqlcommand + string.Format(" order by {0} {1}", colname, sortdir);
            return sqlcommand;
        }

        /// <summary>
        /// Runs the query after applyAll has added sorting and paging, creating one T per returned
        /// row and setting the list's paging totals on the way.
        /// </summary>
        protected void fillDbModelList<T>(IDbModelList<T> modellist, string sqlcommand, List<SQLiteParameter> sqlparams, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            var type = typeof(T);

            sqlcommand = applyAll(sqlcommand, sqlparams, modellist, filters, pagesize, pagenumber, sortprop, sortdir);

            var ds = SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            // A result with no tables leaves the list unchanged; rows are appended, so existing
            // items in the list are kept.
            if (ds.Tables.Count > 0)
            {
                foreach (System.Data.DataRow r in ds.Tables[0].Rows)
                {
                    modellist.Add((T)createObject(type, r));
                }
            }
        }

        /// <summary>
        /// Only the first returned row is copied into the model; if the query returns no rows the
        /// model is left as it was.
        /// </summary>
        protected void fillDbModel<T>(T model, string sqlcommand, List<SQLiteParameter> sqlparams)
        {
            var ds = SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                var r = ds.Tables[0].Rows[0];
                fillObject(model, r);
            }
        }

        /// <summary>
        /// Order matters: sorting is applied first, then the total is counted on the sorted but
        /// unpaged query, and only then is paging added, so TotalRecords is the full count and not
        /// one page's count.
        /// </summary>
        protected string applyAll<T>(string sqlcommand, List<SQLiteParameter> sqlparams, IDbModelList<T> modellist, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            var type = typeof(T);

            // Sorting happens only when both the property and the direction are given; one without
            // the other is ignored.
            if (!string.IsNullOrEmpty(sortprop) && !string.IsNullOrEmpty(sortdir))
            {
                // Enum.Parse requires sortdir to match a SortDir member name, otherwise it throws
                // before any SQL runs.
                sqlcommand = applySorting(sqlcommand, type, sortprop, (SortDir)Enum.Parse(typeof(SortDir), sortdir));
            }

            // TotalRecords is set on every call, whether paging is requested or not.
            modellist.TotalRecords = getTotalRecords(sqlcommand, sqlparams);

            // Paging needs both pagesize and pagenumber; with only one of them the whole result is
            // returned.
            if (pagenumber.HasValue && pagesize.HasValue)
            {
                sqlcommand = applyPaging(sqlcommand, sqlparams, pagesize.Value, pagenumber.Value);

                // Computed in C# from TotalRecords rather than by a second query: 25 records with
                // pagesize 10 give ceiling(2.5) = 3.
                modellist.TotalPages = (int)Math.Ceiling((double)modellist.TotalRecords / pagesize.Value);
                modellist.CurrentPage = pagenumber ?? -1;
                modellist.PageSize = pagesize ?? -1;
            }

            return sqlcommand;
        }
        #endregion

        #region IDbProvider members
        /// <summary>
        /// Fills a model from sql in SqlDb
        /// </summary>
        /// <param name="model"></param>
        /// <param name="sqlcommand"></param>
        public void FillDbModel<T>(T model, string sqlcommand)
        {
            List<SQLiteParameter> sqlparams = new List<SQLiteParameter>();
            fillDbModel(model, sqlcommand, sqlparams);
        }

        /// <summary>
        /// Fills a list of models from sql in SqlDb
        /// </summary>
        /// <param name="modellist"></param>
        /// <param name="sqlcommand"></param>
        public void FillDbModel<T>(List<T> modellist, string sqlcommand)
        {
            List<SQLiteParameter> sqlparams = new List<SQLiteParameter>();

            // Uses the parameterized overload with an empty list; unlike fillDbModelList, no
            // sorting, paging or totals are applied here.
            FillDbModel(modellist, sqlcommand, sqlparams);
        }

        /// <summary>
        /// Fills a list of models from sql with parameters in SqlDb
        /// </summary>
        /// <param name="modellist"></param>
        /// <param name="sqlcommand"></param>
        /// <param name="sqlparams"></param>
        public void FillDbModel<T>(List<T> modellist, string sqlcommand, List<SQLiteParameter> sqlparams)
        {
            // Appends one object per row of the first result table; other tables in the result are
            // ignored.
            var type = typeof(T);
            var ds = SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            if (ds.Tables.Count > 0)
            {
                foreach (System.Data.DataRow r in ds.Tables[0].Rows)
                {
                    modellist.Add((T)createObject(type, r));
                }
            }
        }

        public int NonQuery(string query, List<SQLiteParameter> queryparams)
        {
            // A null parameter list is replaced by an empty one so the utility always receives a
            // list.
            queryparams = queryparams ?? new List<SQLiteParameter>();
            return SqliteDbUtility.ExecuteSqlNonQuery(this.Connection, this.CommandTimeout, query, queryparams);
        }

        public int NonQuery(string query)
        {
            return NonQuery(query, new List<SQLiteParameter>());
        }

        /// <summary>
        /// Runs the statement once per DataTable row in one transaction and returns the
        /// affected-row count of each execution in row order.
        /// </summary>
        public int[] NonQuery(string query, System.Data.DataTable dt, List<SQLiteParameter> queryparams = null)
        {
            var queries = this.getQueries(query, dt, queryparams);
            return SqliteDbUtility.ExecuteSqlNonQueryTransaction(this.Connection, this.CommandTimeout, queries);
        }

        /// <summary>
        /// Returns every result table of the query as a DataSet; the connection is closed again
        /// when it returns.
        /// </summary>
        public System.Data.DataSet Query(string query, List<SQLiteParameter> queryparams)
        {
            queryparams = queryparams ?? new List<SQLiteParameter>();
            return SqliteDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, query, queryparams);
        }

        public System.Data.DataSet Query(string query)
        {
            return Query(query, new List<SQLiteParameter>());
        }

        /// <summary>
        /// Runs the query once per DataTable row in one transaction, returning one result table per
        /// row.
        /// </summary>
        public System.Data.DataTable[] Query(string query, System.Data.DataTable dt, List<SQLiteParameter> queryparams = null)
        {
            var queries = this.getQueries(query, dt, queryparams);
            return SqliteDbUtility.ExecuteSqlTransaction(this.Connection, this.CommandTimeout, queries);
        }

        /// <summary>
        /// Turns a template with :{ColumnName} placeholders and a DataTable into one (sql,
        /// parameters) pair per row; a null or empty table yields an empty list, so nothing is
        /// executed.
        /// </summary>
        private List<KeyValuePair<string, SQLiteParameter[]>> getQueries(string query, System.Data.DataTable dt, List<SQLiteParameter> queryparams = null)
        {
            List<KeyValuePair<string, SQLiteParameter[]>> queries = new List<KeyValuePair<string, SQLiteParameter[]>>();
            if (dt != null && dt.Rows.Count > 0)
            {
                //determine which columns from datatable are used as queryparams
                Dictionary<int, string> columnused = new Dictionary<int, string>();
                string sqlcommand = query;
                // Each placeholder is replaced by a positional name: a column Name at index 1
                // turns :{Name} into @c1; columns not mentioned in the query are skipped.
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    System.Data.DataColumn column = dt.Columns[j];
                    //define parameter name for each row from datatable
                    string paramname = string.Format("@c{0}", j);
                    // The doubled braces in the format string produce literal braces, giving a
                    // pattern such as :{Name}.
                    string columnnamepattern = string.Format(":{{{0}}}", column.ColumnName);
                    if (sqlcommand.IndexOf(columnnamepattern) > -1)
                    {
                        // Replace changes every occurrence, so a column used several times in the
                        // template maps to one parameter.
                        sqlcommand = sqlcommand.Replace(columnnamepattern, paramname);
                        columnused.Add(j, paramname);
                    }
                }

                //create queries for all records in datatable
                string q = string.Empty;
                // The SQL text is the same for every row; only the parameter values differ.
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    q = sqlcommand;

                    //create command parameter for each column used
                    List<SQLiteParameter> commandparams = new List<SQLiteParameter>();
                    foreach (var colnum in columnused.Keys)
                    {
                        var paramname = columnused[colnum];
                        // The DbType is chosen from each cell's value, so the same column can get
                        // different types on different rows.
                        commandparams.Add(SqliteDbUtility.CreateInputParam(paramname, DbUtility.GetDbType(r[colnum]), r[colnum]));
                    }

                    if (queryparams != null)
                    {
                        foreach (var param in queryparams)
                        {
                            // Extra parameters are rebuilt as fresh objects for every row so no
                            // parameter instance is shared between commands.
                            commandparams.Add(SqliteDbUtility.CreateInputParam(param.ParameterName, param.DbType, param.Value));
                        }
                    }

                    queries.Add(new KeyValuePair<string, SQLiteParameter[]>(q, commandparams.ToArray()));
                }
            }

            return queries;
        }

        public DbHelpers.TableInfo GetTableInfo(string databasename, string schemaname, string tablename)
        {
            return null;
        }
        #endregion
        #region Import
        public void Import(System.Data.DataSet ds)
        {
            foreach (System.Data.DataTable dt in ds.Tables)
            {
                // Each table is imported under its own TableName, without an id column, creating
                // it if missing and deleting its existing rows.
                Import(dt, null, false, true, true);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: create table if requested, delete existing rows if
        /// requested, then insert all rows in one transaction.
        /// </summary>
        public void Import(System.Data.DataTable dt, string tablename = null, bool addIdColumn = false, bool deleteContent = true, bool createTable = true)
        {
            // A null tablename falls back to the DataTable's own name.
            tablename = tablename ?? dt.TableName;
            string q;

            if (createTable)
            {
                string sqlcolumndefs = string.Empty;
                if (addIdColumn)
                {
                    // The optional _id column comes first and is filled by SQLite, so it is not
                    // part of the insert below.
                    sqlcolumndefs = sqlcolumndefs + "_id INTEGER PRIMARY KEY AUTOINCREMENT,";
                }
                foreach (System.Data.DataColumn c in dt.Columns)
                {
                    sqlcolumndefs = sqlcolumndefs + this.getSqlColumnDefinition(c.ColumnName, c.DataType, c.AllowDBNull) + ",";
                }
                // Removes the trailing comma left after the last column definition.
                sqlcolumndefs = sqlcolumndefs.Substring(0, sqlcolumndefs.Length - 1);

                // Closing brackets in the name are doubled so the name stays inside the bracketed
                // identifier; if not exists leaves an existing table and its columns unchanged.
                q = string.Format("create table if not exists [{0}] ( {1} )", tablename.Replace("]", "]]"), sqlcolumndefs);
                SqliteDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, q);
            }

            if (deleteContent)
            {
                // Deletes all rows of the table before the insert, so the import replaces the
                // content rather than adding to it.
                q = string.Format("delete from [{0}]", tablename.Replace("]", "]]"));
                SqliteDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, q);
            }

            // With no rows or no columns only the create and delete steps take effect.
            if (dt != null && dt.Rows.Count > 0 && dt.Columns.Count > 0)
            {
                //insert rows

                //prepare command
                string sqlcolumns = string.Empty;
                string sqlvalues = string.Empty;
                foreach (System.Data.DataColumn column in dt.Columns)
                {
                    sqlcolumns = sqlcolumns + string.Format(",[{0}]", column.ColumnName.Replace("]", "]]"));
                    // Values use the same :{ColumnName} placeholders that getQueries replaces by
                    // @c parameters.
                    sqlvalues = sqlvalues + string.Format(",:{{{0}}}", column.ColumnName);
                }
                // Drops the leading comma added before the first entry.
                sqlcolumns = sqlcolumns.Substring(1);
                sqlvalues = sqlvalues.Substring(1);
                // For columns Id and Name into table T this builds insert into [T] ([Id],[Name])
                // values (:{Id},:{Name}).
                q = string.Format("insert into [{0}] ({1}) values ({2})", tablename.Replace("]", "]]"), sqlcolumns, sqlvalues);

                //prepare queries
                var queries = getQueries(q, dt);

                //execute insert
                SqliteDbUtility.ExecuteSqlNonQueryTransaction(this.Connection, this.CommandTimeout, queries);
            }
        }

        /// <summary>
        /// Maps a .NET column type to a SQLite type name for create table.
        /// </summary>
        private string getSqlColumnDefinition(string name, Type type, bool allownulls = true)
        {
            string t = string.Empty;
            // Only Int32 maps to INTEGER; other integer types fall to the final branch.
            if (type == typeof(Int32))
            {
                t = "INTEGER";
            }
            else if (type == typeof(string))
            {
                t = "TEXT";
            }
            else if (type == typeof(double) || type == typeof(float))
            {
                t = "REAL";
            }
            else if (type == typeof(decimal) || type == typeof(bool) || type == typeof(DateTime))
            {
                t = "NUMERIC";
            }
            else
            {
                // Any type not listed above, including Int64 and byte arrays, becomes BLOB.
                t = "BLOB";
            }

            // A nullable column gets NULL; a non-nullable one gets no null clause, so ("Price",
            // decimal, true) gives [Price] NUMERIC NULL.
            return string.Format("[{0}] {1} {2}", name.Replace("]", "]]"), t, allownulls ? "NULL" : string.Empty);
        }
        #endregion
        #region Extensions
        /// <summary>
        /// Loads the SpatiaLite library from the given folder into this repository's connection.
        /// </summary>
        public void LoadSpatialite(string dllFolderPath)
        {
            SqliteDbUtility.LoadSpatialite(this.Connection, dllFolderPath);
        }

        #endregion
    }
}

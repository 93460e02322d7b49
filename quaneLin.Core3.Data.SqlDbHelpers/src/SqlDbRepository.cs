using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using log4net;
using quaneLin.Core3.Data.DbHelpers;

namespace quaneLin.Core3.Data.SqlDbHelpers
{
    /// <summary>
    /// Abstract base over one SqlConnection. Every SqlDbUtility call used here closes that
    /// connection in its finally block, so each call opens it again on demand.
    /// </summary>
    public abstract class SqlDbRepository:DbRepository
    {
		public SqlConnection Connection
		{
            get;
            set;
		}

        public SqlDbRepository(SqlConnection conn):base(){
            Connection = conn;
        }

        protected int getTotalPages(string sqlcommand, List<SqlParameter> sqlparams, int pagesize){
            // The command is wrapped as a derived table, so it must be a single select that is
            // valid in that position. The ".0" forces decimal division. Example: 45 rows with
            // pagesize 20 gives 45/20.0 = 2.25, and ceiling makes that 3. Plain integer division
            // would give 2, and ceiling could not restore the lost page.
            string totalsql = string.Format("select cast(ceiling(cast((select count(*) from ({0}) as T1)/{1}.0 as float)) as integer) as TOTALCOUNT", sqlcommand, pagesize);
            return Convert.ToInt32(SqlDbUtility.ExecuteSql(Connection, CommandTimeout, totalsql, sqlparams).Tables[0].Rows[0][0]);
        }

        protected int getTotalRecords(string sqlcommand, List<SqlParameter> sqlparams){
            // The command is wrapped as the derived table T, and the same parameter list is bound
            // to the wrapped query.
            string totalsql = string.Format("select count(*) from ({0}) as T", sqlcommand);
            return Convert.ToInt32(SqlDbUtility.ExecuteSql(Connection, CommandTimeout, totalsql, sqlparams).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// Rejects an empty command and any page number below 1. The text returned is the command
        /// as passed in.
        /// </summary>
        protected string applyPaging(string sqlcommand, List<SqlParameter> sqlparams, int pagesize, int pagenumber){
        	if(string.IsNullOrEmpty(sqlcommand))
            {
                throw new Exception("sqlcommand can not be null or empty");
            }
            if(pagenumber < 1)
            {
                throw new Exception("pagenumber has to be greater than 0");
            }
            return sqlcommand;
        }

        /// <summary>
        /// Applies the filters.
        /// </summary>
        /// <param name="sqlcommand">The sqlcommand.</param>
        /// <param name="sqlparams">The sqlparams.</param>
        /// <param name="modeltype">Type of the model.</param>
        /// <param name="filters">The filters.</param>
        /// <returns></returns>
        protected string applyFilter(string sqlcommand, List<SqlParameter> sqlparams, Type modeltype, DbModelFilter filters){
        	return sqlcommand;
        }

        /// <summary>
        /// The column name comes from the model type's mapping for sortprop. The SortDir member
        /// name is written into the SQL as text, so those names must be valid sort keywords. The
        /// clause is appended to the end of the command.
        /// </summary>
        protected string applySorting(string sqlcommand, Type modeltype, string sortprop, SortDir sortdir){
        	if(string.IsNullOrEmpty(sqlcommand))
            {
                throw new Exception("sqlcommand can not be null or empty");
            }
            if(string.IsNullOrEmpty(sortprop))
            {
                throw new Exception("sortprop can not be null or empty");
            }
            string columnname = getColumnName(modeltype, sortprop);
            sqlcommand += string.Format(" order by {0} {1}", columnname, sortdir);
            return sqlcommand;
        }
        
        /// <summary>
        /// Fills the db model list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="modellist">The modellist.</param>
        /// <param name="sqlcommand">The sqlcommand.</param>
        /// <param name="sqlparams">The sqlparams.</param>
        /// <param name="filters">The filters.</param>
        /// <param name="pagesize">The pagesize.</param>
        /// <param name="pagenumber">The pagenumber.</param>
        /// <param name="sortprop">The sortprop.</param>
        /// <param name="sortdir">The sortdir.</param>
        protected void fillDbModelList<T>(IDbModelList<T> modellist, string sqlcommand, List<SqlParameter> sqlparams, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            Type modeltype = typeof(T);
            DataSet ds = SqlDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
        	// A result with no tables leaves the list untouched. The list is never cleared, so
        	// rows are appended after any existing items.
        	if(ds.Tables.Count > 0){
        		foreach(DataRow dr in ds.Tables[0].Rows){
        			modellist.Add((T)createObject(modeltype, dr));
        		}
        	}
        }

        protected void fillDbModel<T>(T model, string sqlcommand, List<SqlParameter> sqlparams)
        {
            DataSet ds = SqlDbUtility.ExecuteSql(Connection, CommandTimeout, sqlcommand, sqlparams);
            // Only the first row is used. With no rows, the model keeps its current values.
            if(ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0){
                DataRow dr = ds.Tables[0].Rows[0];
                fillObject(model, dr);
            }
        }
            
        /// <summary>
        /// Applies the filter, sorting, and paging. Also sets pagetotal and totalrecords properties - these two properites will have new values after executing this method
        /// </summary>
        /// <typeparam name="T">The model type.</typeparam>
        /// <param name="sqlcommand">The sqlcommand.</param>
        /// <param name="sqlparams">The sqlparams.</param>
        /// <param name="modellist">The modellist.</param>
        /// <param name="filters">The filters.</param>
        /// <param name="pagesize">The pagesize.</param>
        /// <param name="pagenumber">The pagenumber.</param>
        /// <param name="sortprop">The sortprop.</param>
        /// <param name="sortdir">The sortdir.</param>
        /// <returns></returns>
        protected string applyAll<T>(string sqlcommand, List<SqlParameter> sqlparams, IDbModelList<T> modellist, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            // Filtering runs before counting so that TotalRecords reflects the filters. Sorting and
            // paging run after counting so that the count covers all matching rows (SQL Server
            // takes no ORDER BY in the counted derived table).
            Type modeltype = typeof(T);

            if(filters != null){
				sqlcommand = applyFilter(sqlcommand, sqlparams, modeltype, filters);                
            }
            modellist.TotalRecords = getTotalRecords(sqlcommand, sqlparams);
			if(!string.IsNullOrEmpty(sortprop) && !string.IsNullOrEmpty(sortdir)){
				// Sorting only happens when both sortprop and sortdir are given. Enum.Parse is
				// case-sensitive and throws ArgumentException for a name that is not a SortDir
				// member.
				sqlcommand = applySorting(sqlcommand, modeltype, sortprop, (SortDir)Enum.Parse(typeof(SortDir), sortdir));
			}
            if(pagenumber != null && pagesize != null){
				sqlcommand = applyPaging(sqlcommand, sqlparams, pagesize.Value, pagenumber.Value);
                // The page count is computed on the client. Example: 45 records with pagesize 20
                // gives ceiling(2.25) = 3. A pagesize of 0 yields Infinity, and Convert.ToInt32
                // then throws OverflowException.
                modellist.TotalPages = Convert.ToInt32(Math.Ceiling(modellist.TotalRecords/(double)pagesize.Value));
                modellist.CurrentPage = pagenumber ?? -1;
                modellist.PageSize = pagesize ?? -1;
            }
            return sqlcommand;
        }  

        /// <summary>
        /// Executes a non-query command.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="queryparams">The queryparams.</param>
        /// <returns></returns>
        public int NonQuery(string query, List<SqlParameter> queryparams)
        {
            // A null parameter list is replaced with an empty one, so the utility always gets a
            // collection.
            queryparams = queryparams ?? new List<SqlParameter>();
            return SqlDbUtility.ExecuteSqlNonQuery(Connection, CommandTimeout, query, queryparams);
        }
        
        /// <summary>
        /// Executes a non-query command.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public int NonQuery(string query)
        {
            return NonQuery(query, new List<SqlParameter>());
        }
               
        /// <summary>
        /// Executes sql commands made up of the query and the data table rows.
        /// Each row in the data table applies it's columns to the query columns
        /// Means to send batch queries
        /// 
        /// For example:
        /// 
        /// query:
        ///		select :{DATEID}
        ///
        /// parameters section of data table:
        /// 	DATEID
        ///     1
        ///     2
        ///     3
        ///
        /// will produce three query commands:
        ///
        /// select '1'
        /// select '2'
        /// select '3'
        /// 
        /// query:
        /// select :{DATEID}, :{ASSET_GUID}
        /// 
        /// parameters section of data table:
        /// DATEID		ASSET_GUID
        /// 1			0b600d40-d607-4c33-8e64-4ad10dffae16
        /// 1			20a91769-9ae1-4c8b-871c-2cc6c31fde9e
        /// 1			d128513c-6203-4168-9132-1b3f48d1d9aa
        /// 2			379c6d24-6f64-4055-9cf1-9a44750dae5b
        /// 2			7f67808c-e21f-42d9-8956-a4f4437cf380
        /// 3			c9f2a9fa-7914-4a85-9130-208788d7f6b5
        /// 
        /// will produce six query commands:
        ///
        /// select '1','0b600d40-d607-4c33-8e64-4ad10dffae16'
        /// select '1','20a91769-9ae1-4c8b-871c-2cc6c31fde9e'
        /// select '1','d128513c-6203-4168-9132-1b3f48d1d9aa'
        /// select '2','379c6d24-6f64-4055-9cf1-9a44750dae5b'
        /// select '2','7f67808c-e21f-42d9-8956-a4f4437cf380'
        /// select '3','c9f2a9fa-7914-4a85-9130-208788d7f6b5'
        /// 
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="dt">The dt.</param>
        /// <param name="queryParams">The query params.</param>
        /// <returns></returns>
        public int[] NonQuery(string query, DataTable dt, List<SqlParameter> queryParams = null)
        {
            // All generated commands run in one transaction, so a failing row rolls back every
            // row. A null or empty table produces no commands.
            List<KeyValuePair<string, SqlParameter[]>> queries = getQueries(query, dt, queryParams);
            return SqlDbUtility.ExecuteSqlNonQueryTransaction(Connection, CommandTimeout, queries);
        }

        /// <summary>
        /// Queries the specified query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="queryparams">The queryparams.</param>
        /// <returns></returns>
        public DataSet Query(string query, List<SqlParameter> queryparams)
        {
            queryparams = queryparams ?? new List<SqlParameter>();
            return SqlDbUtility.ExecuteSql(Connection, CommandTimeout, query, queryparams);
        }
        
        /// <summary>
        /// Queries the specified query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public DataSet Query(string query)
        {
            return Query(query, new List<SqlParameter>());
        }
        
        /// <summary>
        /// Executes sql commands made up of the query and the data table rows.
        /// Each row in the data table applies it's columns to the query columns
        /// Means to send batch queries
        /// 
        /// For example:
        /// 
        /// query:
        ///		select :{DATEID}
        ///
        /// parameters section of data table:
        /// 	DATEID
        ///     1
        ///     2
        ///     3
        ///
        /// will produce three query commands:
        ///
        /// select '1'
        /// select '2'
        /// select '3'
        /// 
        /// query:
        /// select :{DATEID}, :{ASSET_GUID}
        /// 
        /// parameters section of data table:
        /// DATEID		ASSET_GUID
        /// 1			0b600d40-d607-4c33-8e64-4ad10dffae16
        /// 1			20a91769-9ae1-4c8b-871c-2cc6c31fde9e
        /// 1			d128513c-6203-4168-9132-1b3f48d1d9aa
        /// 2			379c6d24-6f64-4055-9cf1-9a44750dae5b
        /// 2			7f67808c-e21f-42d9-8956-a4f4437cf380
        /// 3			c9f2a9fa-7914-4a85-9130-208788d7f6b5
        /// 
        /// will produce six query commands:
        ///
        /// select '1','0b600d40-d607-4c33-8e64-4ad10dffae16'
        /// select '1','20a91769-9ae1-4c8b-871c-2cc6c31fde9e'
        /// select '1','d128513c-6203-4168-9132-1b3f48d1d9aa'
        /// select '2','379c6d24-6f64-4055-9cf1-9a44750dae5b'
        /// select '2','7f67808c-e21f-42d9-8956-a4f4437cf380'
        /// select '3','c9f2a9fa-7914-4a85-9130-208788d7f6b5'
        /// 
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="dt">The dt.</param>
        /// <param name="queryParams">The query params.</param>
        /// <returns></returns>
        public DataTable[] Query(string query, DataTable dt, List<SqlParameter> queryParams = null)
        {
            List<KeyValuePair<string, SqlParameter[]>> queries = getQueries(query, dt, queryParams);
            return SqlDbUtility.ExecuteSqlTransaction(Connection, CommandTimeout, queries);
        }

        private List<KeyValuePair<string, SqlParameter[]>> getQueries(string query, DataTable dt, List<SqlParameter> queryparams = null)
        {
            List<KeyValuePair<string, SqlParameter[]>> queries = new List<KeyValuePair<string, SqlParameter[]>>();
            if (dt != null && dt.Rows.Count > 0)
            {
                Dictionary<int, string> parameternames = new Dictionary<int, string>();
                // create query command
                string command = query;
                // A placeholder such as :{ASSET_GUID} becomes @c1, named by the column's
                // number. Columns whose placeholder is absent from the query are never bound.
                for (int i = 0; i < dt.Rows[0].Table.Columns.Count; i++)
                {
                    DataColumn column = dt.Columns[i];
                    // The parameter name is built from the column number, so any column name
                    // gives a valid and distinct SQL Server parameter name.
                    string newparameter = string.Format("@c{0}", i);
                    string oldparameter = string.Format(":{{{0}}}", column.ColumnName);
                    if (command.IndexOf(oldparameter) > -1)
                    {
                        command = command.Replace(oldparameter, newparameter);
                        parameternames.Add(i, newparameter);
                    }
                }
                foreach (DataRow dr in dt.Rows)
                {
                    List<SqlParameter> queryparam = new List<SqlParameter>();
                    foreach (int key in parameternames.Keys)
                    {
                        string parametername = parameternames[key];
                        // The SQL type is inferred from each row's own value, and DBNull maps to
                        // Int. New parameter objects are created for every row because one
                        // SqlParameter cannot belong to two commands.
                        queryparam.Add(SqlDbUtility.CreateInputParam(parametername, SqlDbUtility.GetDbType(dr[key], SqlDbType.Int), dr[key]));
                    }
                    if (queryparams != null)
                    {
                        foreach (SqlParameter param in queryparams)
                        {
                            // Shared parameters are rebuilt per row for the same reason. Only
                            // name, type and value are copied, so size, direction and precision
                            // are not.
                            queryparam.Add(SqlDbUtility.CreateInputParam(param.ParameterName, param.SqlDbType, param.Value));
                        }
                    }
                    queries.Add(new KeyValuePair<string, SqlParameter[]>(command, queryparam.ToArray()));
                }
            }
            return queries;
        }

        public TableInfo GetTableInfo(string databasename, string schemaname, string tablename)
        {
            TableInfo tableinfo = new TableInfo
            {
                TableName = tablename,
                DatabaseName = databasename
            };
            // get the column data
            List<SqlParameter> queryparams = new List<SqlParameter>();
            queryparams.Add(SqlDbUtility.CreateInputParam("@tablename", SqlDbType.VarChar, tablename));
            queryparams.Add(SqlDbUtility.CreateInputParam("@schemaname", SqlDbType.VarChar, schemaname));
            // A database name cannot be passed as a parameter, so it is bracket-quoted with "]"
            // doubled. Table and schema names stay parameters.
            string quoteddatabasename = string.IsNullOrEmpty(databasename) ? databasename : "[" + databasename.Replace("]", "]]") + "]";
            // The two halves differ only in the is_nullable filter, and each half turns it into
            // the string 'true' or 'false'. UNION also removes duplicate rows.
            string query = string.Format(@"
                select 
                    column_name 'ColumnName',
                    data_type 'DataType',
                    character_maximum_length 'MaximumLength',
                    'true' 'IsNullable'
                    from {0}.information_schema.columns
                    where table_name = @tablename and table_schema = @schemaname
                    and is_nullable = 'YES'
                union
                select 
                    column_name 'ColumnName',
                    data_type 'DataType',
                    character_maximum_length 'MaximumLength',
                    'false' 'IsNullable'
                    from {0}.information_schema.columns
                    where table_name = @tablename and table_schema = @schemaname
                    and is_nullable = 'NO'", quoteddatabasename);
            // TableInfo itself serves as the ColumnInfo list, so the columns are appended directly
            // to it.
            fillDbModelList<ColumnInfo>(tableinfo, query, queryparams);
            return tableinfo;
        }
    }
}

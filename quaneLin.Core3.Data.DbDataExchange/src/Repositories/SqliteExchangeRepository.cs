/*
 * Adapts the SQLite repository base class, which is opened from a file path, to the exchange
 * contract. Each public method maps the dictionary to SQLiteParameter objects and forwards them,
 * together with the command, to the inherited paging, page-count, query or non-query helper. Reads
 * return only the first table of the result.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using quaneLin.Core3.Data.SqlDbHelpers;
using quaneLin.Core3.Data.DbHelpers;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    public class SqliteExchangeRepository : SqliteDbRepository, IExchangeRepository
    {
        public SqliteExchangeRepository(string sqliteFilepath) : base(sqliteFilepath)
        { }
        /// <summary>
        /// Names each parameter "@" plus its key and takes the type from the shared
        /// DbUtility.GetDbType rather than a SQLite-specific mapper. A null dictionary produces an
        /// empty list, so the helpers always receive a list.
        /// </summary>
        private List<SQLiteParameter> queryParamsToSqlParams(Dictionary<string, object> queryParams)
        {
            List<SQLiteParameter> qp = new List<SQLiteParameter>();
            if (queryParams != null)
            {
                foreach (string parName in queryParams.Keys)
                {
                    qp.Add(SqliteDbUtility.CreateInputParam("@" + parName, DbUtility.GetDbType(queryParams[parName]), queryParams[parName]));
                }
            }
            return qp;
        }
        public DataTable GetData(string queryId, string sqlcommand, int pagesize, int pagenumber, Dictionary<string, object> queryParams = null)
        {
            // The list must exist before applyPaging, which receives it alongside the command;
            // Query then runs the paged text, and Tables[0] is returned.
            List<SQLiteParameter> qp = queryParamsToSqlParams(queryParams);
            //APPLY PAGINATION
            sqlcommand = applyPaging(sqlcommand, qp, pagesize, pagenumber);
            //EXECUTE
            return Query(sqlcommand, qp).Tables[0];
        }
        public int GetPageCount(string queryId, string sqlcommand, int pagesize, Dictionary<string, object> queryParams = null)
        {
            List<SQLiteParameter> qp = queryParamsToSqlParams(queryParams);
            return this.getTotalPages(sqlcommand, qp, pagesize);
        }
        public int NonQuery(string queryId, string query, Dictionary<string, object> queryParams = null)
        {
            List<SQLiteParameter> qp = queryParamsToSqlParams(queryParams);
            return this.NonQuery(query, qp);
        }
        /// <summary>
        /// The same parameters accompany every use of the DataTable in the inherited batch
        /// NonQuery, whose int array is returned as is.
        /// </summary>
        public int[] NonQuery(string queryId, string query, DataTable dt, Dictionary<string, object> queryParams = null)
        {
            List<SQLiteParameter> qp = queryParamsToSqlParams(queryParams);
            return this.NonQuery(query, dt, qp);
        }
        
    }
}

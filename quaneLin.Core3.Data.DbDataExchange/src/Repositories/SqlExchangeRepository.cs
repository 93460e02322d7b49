/*
 * Adapts the SQL Server repository base class to the exchange contract. Every public method
 * converts the dictionary into SqlParameter objects, then delegates to inherited helpers:
 * applyPaging followed by Query for reads, getTotalPages for counts, and the two NonQuery
 * overloads for writes. The only state involved is the connection given to the base constructor.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using quaneLin.Core3.Data.SqlDbHelpers;
using System.Data;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    public class SqlExchangeRepository : SqlDbRepository, IExchangeRepository
    {
        public SqlExchangeRepository(SqlConnection conn) : base(conn)
        { }
        private List<SqlParameter> queryParamsToSqlParams(Dictionary<string, object> queryParams)
        {
            List<SqlParameter> qp = new List<SqlParameter>();
            if (queryParams != null)
            {
                foreach (string parName in queryParams.Keys)
                {
                    qp.Add(SqlDbUtility.CreateInputParam("@" + parName, SqlDbUtility.GetDbType(queryParams[parName], SqlDbType.Udt), queryParams[parName]));
                }
            }
            return qp;
        }
        public DataTable GetData(string queryId, string sqlcommand, int pagesize, int pagenumber, Dictionary<string, object> queryParams = null)
        {
            // Parameters are created first because applyPaging takes both the command and the
            // list; the paged command then runs through Query, and only its first table is
            // returned.
            List<SqlParameter> qp = queryParamsToSqlParams(queryParams);

            //APPLY PAGINATION
            sqlcommand = applyPaging(sqlcommand, qp, pagesize, pagenumber);

            //EXECUTE
            return Query(sqlcommand, qp).Tables[0];
        }

        public int GetPageCount(string queryId, string sqlcommand, int pagesize, Dictionary<string, object> queryParams = null)
        {
            List<SqlParameter> qp = queryParamsToSqlParams(queryParams);
            return getTotalPages(sqlcommand, qp, pagesize);
        }

        public int NonQuery(string queryId, string query, Dictionary<string, object> queryParams = null)
        {
            List<SqlParameter> qp = queryParamsToSqlParams(queryParams);
            return NonQuery(query, qp);
        }

        /// <summary>
        /// The DataTable and the shared parameters go to the inherited batch NonQuery, and its int
        /// array comes back unchanged.
        /// </summary>
        public int[] NonQuery(string queryId, string query, DataTable dt, Dictionary<string, object> queryParams = null)
        {
            List<SqlParameter> qp = queryParamsToSqlParams(queryParams);
            return NonQuery(query, dt, qp);
        }
    }
}

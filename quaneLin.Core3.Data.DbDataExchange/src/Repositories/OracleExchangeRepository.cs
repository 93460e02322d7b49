/*
 * Adapts the OLE DB Oracle repository base class to the exchange contract. Each public method
 * first turns the name-to-value dictionary into OLE DB input parameters, then passes the command
 * text and that list to the inherited paging, query and non-query helpers. The class keeps no
 * state of its own beyond what the base constructor holds for the connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.OleDbHelpers;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    public class OracleExchangeRepository : OraOleDbRepository, IExchangeRepository
    {
        public OracleExchangeRepository(OleDbConnection oraConn) : base(oraConn)
        { }
        /// <summary>
        /// Builds one input parameter per dictionary entry, named with the base class ParamPrefix
        /// plus the key and typed by OleDbUtility.GetDbType from the value. A null dictionary
        /// yields an empty list rather than null, so every caller can pass the result straight on.
        /// </summary>
        private List<OleDbParameter> queryParamsToSqlParams(Dictionary<string, object> queryParams)
        {
            List<OleDbParameter> qp = new List<OleDbParameter>();
            if (queryParams != null)
            {
                foreach (string parName in queryParams.Keys)
                {
                    qp.Add(OleDbUtility.CreateInputParam(this.ParamPrefix + parName, OleDbUtility.GetDbType(queryParams[parName]), queryParams[parName]));
                }
            }
            return qp;
        }
        public DataTable GetData(string queryId, string sqlcommand, int pagesize, int pagenumber, Dictionary<string, object> queryParams = null)
        {
            // The list is built before paging because applyPaging receives it together with the
            // command text; Query then runs the rewritten command and only Tables[0] is returned,
            // so any further result sets are dropped.
            List<OleDbParameter> qp = queryParamsToSqlParams(queryParams);
            //APPLY PAGINATION
            sqlcommand = applyPaging(sqlcommand, qp, pagesize, pagenumber);
            //EXECUTE
            return Query(sqlcommand, qp).Tables[0];
        }
        public int GetPageCount(string queryId, string sqlcommand, int pagesize, Dictionary<string, object> queryParams = null)
        {
            List<OleDbParameter> qp = queryParamsToSqlParams(queryParams);
            return getTotalPages(sqlcommand, qp, pagesize);
        }
        public int NonQuery(string queryId, string query, Dictionary<string, object> queryParams = null)
        {
            List<OleDbParameter> qp = queryParamsToSqlParams(queryParams);
            return NonQuery(query, qp);
        }
        /// <summary>
        /// The same converted parameters accompany the DataTable into the inherited batch NonQuery,
        /// whose int array is returned unchanged.
        /// </summary>
        public int[] NonQuery(string queryId, string query, DataTable dt, Dictionary<string, object> queryParams = null)
        {
            List<OleDbParameter> qp = queryParamsToSqlParams(queryParams);
            return NonQuery(query, dt, qp);
        }
        
    }
}

/*
 * Declares the contract that both the database repositories and the HTTP API repository implement:
 * parameterized non-queries, a DataTable batch form, paged reads and page counts, with queryParams
 * keyed by bare parameter names and allowed to be null.
 */
using System.Collections.Generic;
using System.Data;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    public interface IExchangeRepository
    {
        int NonQuery(string queryId, string query, Dictionary<string, object> queryParams = null);
        int[] NonQuery(string queryId, string query, DataTable dt, Dictionary<string, object> queryParams = null);
        DataTable GetData(string queryId, string sqlcommand, int pagesize,int pagenumber, Dictionary<string, object> queryParams = null);
        int GetPageCount(string queryId, string sqlcommand, int pagesize, Dictionary<string, object> queryParams = null);
    }
}

using System;
using System.Data;
using System.IO;
using System.Linq;
using quaneLin.Core3.Data.DbDataExchange;
using quaneLin.Core3.Data.DbDataExchange.Repositories;
using quaneLin.Core3.Data.StreetappsApiHelpers;

namespace quaneLin.Examples.StreetappsExchange
{
    /// <summary>
    /// Example: exchanges rows between a local SQLite database and the Streetapps API as the API's exchange
    /// configuration says. Usage: StreetappsExchange.exe apiUrl user password localDb
    /// </summary>
    public static class Program
    {
        const int PageSize = 100;

        public static void Main(string[] args)
        {
            string apiUrl = args[0];
            string token = StreetappsApiUtility.Login(apiUrl, args[1], args[2]);

            string configPath = StreetappsApiUtility.DownloadExchangeConfig(apiUrl, token);
            ExchangeDbObject[] objects = ExchangeDbObject.FromConfig(configPath);
            File.Delete(configPath);

            var local = new SqliteExchangeRepository(args[3]);
            var remote = new StreetappsApiExchangeRepository(apiUrl, token) { UploadMaxSize = 64 * 1024, RequestTimeOut = 30000 };

            foreach (ExchangeDbObject obj in objects)
            {
                Console.WriteLine("{0}: {1} rows local -> API", obj.Name, transfer(local, obj.LocalExportSqls, remote, obj.RemoteImportSqls));
                Console.WriteLine("{0}: {1} rows API -> local", obj.Name, transfer(remote, obj.RemoteExportSqls, local, obj.LocalImportSqls));
            }
        }

        /// <summary>
        /// Runs the export statements on one side; the rows of the exportdata statement are read page by page and
        /// given to the everyrow imports of the other side, then its once imports run.
        /// </summary>
        static int transfer(IExchangeRepository from, ExchangeDbObject.SqlConfig[] exports, IExchangeRepository to, ExchangeDbObject.SqlConfig[] imports)
        {
            int rows = 0;
            foreach (var export in exports)
            {
                if (export.Result != ExchangeDbObject.SqlConfig.ResultType.Exportdata)
                {
                    from.NonQuery(export.Id, export.Text, export.QueryParams);
                    continue;
                }
                int pages = from.GetPageCount(export.Id, export.Text, PageSize, export.QueryParams);
                for (int page = 1; page <= pages; page++)
                {
                    DataTable dt = from.GetData(export.Id, export.Text, PageSize, page, export.QueryParams);
                    foreach (var import in imports.Where(i => i.Run == ExchangeDbObject.SqlConfig.RunType.Everyrow))
                    {
                        to.NonQuery(import.Id, import.Text, dt);
                    }
                    rows += dt.Rows.Count;
                }
            }
            foreach (var import in imports.Where(i => i.Run == ExchangeDbObject.SqlConfig.RunType.Once))
            {
                to.NonQuery(import.Id, import.Text, import.QueryParams);
            }
            return rows;
        }
    }
}

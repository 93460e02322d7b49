/*
 * Declares per-user storage for select sets: list, fetch, delete and add them by username, and
 * export one set to an SQLite or XLSX file. The set to export can be given by id or as a model,
 * and each export returns the written file as a FileInfo.
 */
using System.Collections.Generic;
using System.IO;

namespace quanelin.Core3.Web.bralevia.Extension.Basic.Selectset
{
    public interface ISelectsetRepository
    {
        List<SelectsetModel> GetAll(string username);
        SelectsetModel Get(string username, int id);
        void Delete(string username, int id);
        void Add(string username, SelectsetModel selset);

        FileInfo ExportToSqlite(string username, int id, string filepath = null);
        FileInfo ExportToSqlite(string username, SelectsetModel selset, string filepath = null);
        FileInfo ExportToXlsx(string username, int id, string filepath = null);
        FileInfo ExportToXlsx(string username, SelectsetModel selset, string filepath = null);
    }
}

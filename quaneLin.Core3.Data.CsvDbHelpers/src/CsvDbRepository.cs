/*
 * Reads model objects from one CSV file by passing query text to CsvDbUtility.ExecuteSql, always
 * with a header row and comma delimiter. A derived repository runs its query through applyAll to
 * set the list's record and page counts. It then hands the returned text to fillDbModelList or
 * fillDbModel, which turn result rows into objects with the inherited createObject and fillObject.
 */
using System;
using quaneLin.Core3.Data.DbHelpers;

namespace quaneLin.Core3.Data.CsvDbHelpers
{
    public abstract class CsvDbRepository : DbRepository
    {
        public string Filename { get; set; }

        /// <summary>
        /// Filename is read on every query, so changing it later points later queries at another
        /// file.
        /// </summary>
        public CsvDbRepository(string filename)
            : base()
        {
            this.Filename = filename;
        }

        protected int getTotalPages(string sqlcommand, int pagesize)
        {
            System.Data.DataSet ds = CsvDbUtility.ExecuteSql(Filename, sqlcommand, true, ',');
            // Counts every row the query returns and rounds up to whole pages, e.g. 25 rows with
            // pagesize 10 gives Math.Ceiling(2.5) = 3.
            if (ds.Tables.Count > 0)
                return (int)Math.Ceiling((double)ds.Tables[0].Rows.Count / pagesize);
            else
                return 0;
        }

        protected int getTotalRecords(string sqlcommand)
        {
            System.Data.DataSet ds = CsvDbUtility.ExecuteSql(Filename, sqlcommand, true, ',');
            if (ds.Tables.Count > 0)
                return ds.Tables[0].Rows.Count;
            else
                return 0;
        }

        protected string applyPaging(string sqlcommand, int pagesize, int pagenumber)
        {
            return sqlcommand;
        }

        protected string applyFilter(string sqlcommand, Type modeltype, DbModelFilter filters)
        {
            return sqlcommand;
        }

        protected string applySorting(string sqlcommand, Type modeltype, string sortprop, SortDir sortdir)
        {
            return sqlcommand;
        }

        protected void fillDbModelList<T>(IDbModelList<T> modellist, string sqlcommand, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            Type modeltype = typeof(T);
            System.Data.DataSet ds = CsvDbUtility.ExecuteSql(Filename, sqlcommand, true, ',');
            if (ds.Tables.Count > 0)
            {
                foreach (System.Data.DataRow row in ds.Tables[0].Rows)
                {
                    // Each row of the first table becomes a new T via createObject and is appended
                    // after whatever the list already holds.
                    modellist.Add((T)this.createObject(modeltype, row));
                }
            }
        }

        protected void fillDbModel<T>(T model, string sqlcommand)
        {
            System.Data.DataSet ds = CsvDbUtility.ExecuteSql(Filename, sqlcommand, true, ',');
            // Only the first row is copied into the given model; if nothing matches, the model is
            // left as it was.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                System.Data.DataRow row = ds.Tables[0].Rows[0];
                this.fillObject(model, row);
            }
        }


        protected string applyAll<T>(string sqlcommand, IDbModelList<T> modellist, DbModelFilter filters = null, int? pagesize = null, int? pagenumber = null, string sortprop = null, string sortdir = null)
        {
            Type modeltype = typeof(T);

            if (filters != null)
                sqlcommand = applyFilter(sqlcommand, modeltype, filters);

            if (!string.IsNullOrEmpty(sortprop) && !string.IsNullOrEmpty(sortdir))
                sqlcommand = this.applySorting(sqlcommand, modeltype, sortprop, (SortDir)Enum.Parse(typeof(SortDir), sortdir));

            // Counted before paging, so TotalRecords covers every matching row rather than one
            // page.
            modellist.TotalRecords = getTotalRecords(sqlcommand);

            if (pagenumber.HasValue && pagesize.HasValue)
            {
                sqlcommand = this.applyPaging(sqlcommand, pagesize.Value, pagenumber.Value);
                // For example, 25 records with pagesize 10 gives 3 pages; these page fields are
                // set only when both pagenumber and pagesize are given.
                modellist.TotalPages = (int)Math.Ceiling((double)modellist.TotalRecords / pagesize.Value);
                modellist.CurrentPage = pagenumber ?? -1;
                modellist.PageSize = pagesize ?? -1;
            }

            return sqlcommand;
        }
    }
}

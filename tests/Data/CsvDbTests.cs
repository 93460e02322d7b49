/*
 * Tests the CSV-backed data helpers against a temporary file that holds a header, 45 generated
 * records and one record holding only a name. The constructor writes the file and Dispose deletes
 * it. xUnit builds a new instance for each test, so each test reads its own fresh copy. The nested
 * repository reaches the protected paging members, and its Page method must call applyAll before
 * fillDbModelList, because the second call takes the query the first one returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using quaneLin.Core3.Data.CsvDbHelpers;
using quaneLin.Core3.Data.DbHelpers;
using Xunit;

namespace quaneLin.Tests.Data
{
    public class CsvDbTests : IDisposable
    {
        public class Row
        {
            public string Name { get; set; }
            public string City { get; set; }
        }

        class RowList : List<Row>, IDbModelList<Row>
        {
            public int TotalRecords { get; set; }
            public int CurrentPage { get; set; }
            public int TotalPages { get; set; }
            public int PageSize { get; set; }
        }

        class RowRepository : CsvDbRepository
        {
            public RowRepository(string filename) : base(filename) { }

            public int Pages(string query, int pagesize) { return getTotalPages(query, pagesize); }

            /// <summary>
            /// The totals and page data that the paging test reads are on the list only after both
            /// calls below have run.
            /// </summary>
            public RowList Page(string query, int pagesize, int pagenumber)
            {
                var list = new RowList();
                var q = applyAll(query, list, null, pagesize, pagenumber);
                fillDbModelList(list, q);
                return list;
            }
        }

        readonly string file = Path.Combine(Path.GetTempPath(), "csvtest_" + Guid.NewGuid().ToString("N") + ".csv");

        public CsvDbTests()
        {
            var lines = new List<string> { "Name,City,Zip" };
            // Cities alternate by parity: even numbers 2 to 44 give 22 records with one city, and
            // odd numbers give 23 with the other. Zip is 1000 plus the number.
            for (int i = 1; i <= 45; i++)
                lines.Add(string.Format("n{0},{1},{2}", i, i % 2 == 0 ? "Sofia" : "Plovdiv", 1000 + i));
            // This line has a single field, fewer than the header's three, which the first test
            // relies on.
            lines.Add("short");
            File.WriteAllLines(file, lines);
        }

        public void Dispose() { File.Delete(file); }

        [Fact]
        public void ExecuteSqlSelectsColumnsAndFilters()
        {
            // The 45 generated records plus the short one give 46 rows, and the Zip column makes
            // three columns.
            var all = CsvDbUtility.ExecuteSql(file).Tables[0];
            Assert.Equal(46, all.Rows.Count);
            Assert.Equal(3, all.Columns.Count);

            var t = CsvDbUtility.ExecuteSql(file, "select Name, Zip, City from data where City = 'Sofia'").Tables[0];
            // The first two columns come back in the order of the select list (Name, Zip), not in
            // the file's order.
            Assert.Equal(new[] { "Name", "Zip" }, new[] { t.Columns[0].ColumnName, t.Columns[1].ColumnName });
            Assert.Equal(22, t.Rows.Count);
            Assert.Equal("1002", t.Rows[0]["Zip"]);

            // A short record gets empty strings for its missing fields.
            var shortRow = CsvDbUtility.ExecuteSql(file, "select * from data where Name = 'short'").Tables[0].Rows[0];
            Assert.Equal("", shortRow["City"]);
        }

        [Fact]
        public void ExecuteSqlHidesErrorsBehindFilters()
        {
            var ex = Assert.Throws<Exception>(() => CsvDbUtility.ExecuteSql(file, "select Nope from data"));
            Assert.Equal("database access error", ex.Message);
        }

        [Fact]
        public void PagingRoundsUp()
        {
            var repo = new RowRepository(file);
            // The filter drops the short record because its City is empty, which leaves 45 rows;
            // at 10 per page that is 4.5, rounded up to 5.
            Assert.Equal(5, repo.Pages("select * from data where City <> ''", 10));
            var page = repo.Page("select * from data where City <> ''", 10, 1);
            Assert.Equal(45, page.TotalRecords);
            Assert.Equal(5, page.TotalPages);
            // Page 1 starts with record n1, whose odd number gives it the odd-numbered city.
            Assert.Equal("Plovdiv", page[0].City);
        }
    }
}

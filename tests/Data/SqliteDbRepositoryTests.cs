/*
 * Tests the SQLite repository and utility against a database file in a temporary folder, one
 * folder per test instance. The constructor creates an empty items table. Rows go in either
 * through named parameters or through a DataTable whose columns fill :{column} placeholders, once
 * per row. Dispose must close the repository's connection before deleting the folder, because the
 * database file is in use while it is open; a failed delete is ignored. The nested repository
 * wraps the protected paging method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.SqlDbHelpers;
using Xunit;

namespace quaneLin.Tests.Data
{
    public class SqliteDbRepositoryTests : IDisposable
    {
        public class Item
        {
            [Column("id")]
            public int Number { get; set; }
            public string Name { get; set; }
        }

        class ItemList : List<Item>, IDbModelList<Item>
        {
            public int TotalRecords { get; set; }
            public int CurrentPage { get; set; }
            public int TotalPages { get; set; }
            public int PageSize { get; set; }
        }

        // The repository's paging is protected: callers derive their own repositories from it.
        class ItemRepository : SqliteDbRepository
        {
            public ItemRepository(string path) : base(path) { }

            public ItemList GetPage(int pagesize, int pagenumber)
            {
                var list = new ItemList();
                // Passes an empty parameter list, no filter, the page size and number, and an
                // ascending sort on Number, the property that the Column attribute maps to id.
                fillDbModelList(list, "select id, name as Name from items", new List<SQLiteParameter>(), null, pagesize, pagenumber, "Number", "ASC");
                return list;
            }
        }

        readonly string folder = Path.Combine(Path.GetTempPath(), "sqlitetests_" + Guid.NewGuid().ToString("N"));
        readonly ItemRepository repo;

        public SqliteDbRepositoryTests()
        {
            Directory.CreateDirectory(folder);
            repo = new ItemRepository(Path.Combine(folder, "test.db"));
            repo.NonQuery("create table items (id INTEGER, name TEXT)");
        }

        public void Dispose()
        {
            repo.Connection.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Builds a table named items whose ids run from 1 to count and whose names are "n" plus
        /// the id, matching the columns of the items table.
        /// </summary>
        static DataTable itemsTable(int count)
        {
            var dt = new DataTable("items");
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            for (int i = 1; i <= count; i++)
                dt.Rows.Add(i, "n" + i);
            return dt;
        }

        [Fact]
        public void QueryAndNonQueryTakeParameters()
        {
            int n = repo.NonQuery("insert into items (id, name) values (@id, @name)", new List<SQLiteParameter>
            {
                SqliteDbUtility.CreateInputParam("@id", DbType.Int32, 7),
                SqliteDbUtility.CreateInputParam("@name", DbType.String, "seven")
            });
            // NonQuery returns the number of affected rows, here 1 for the single insert.
            Assert.Equal(1, n);

            var ds = repo.Query("select name from items where id = @id", new List<SQLiteParameter> { SqliteDbUtility.CreateInputParam("@id", DbType.Int32, 7) });
            Assert.Equal("seven", ds.Tables[0].Rows[0]["name"]);
        }

        [Fact]
        public void DataTableBatchRunsOneCommandPerRowInOneTransaction()
        {
            // Each of the three rows runs the insert once, which gives one count per row.
            int[] counts = repo.NonQuery("insert into items (id, name) values (:{id}, :{name})", itemsTable(3));
            Assert.Equal(new[] { 1, 1, 1 }, counts);
            // SQLite returns count(*) as a 64-bit integer, hence the long literal.
            Assert.Equal(3L, repo.Query("select count(*) from items").Tables[0].Rows[0][0]);

            // The second row breaks the statement: the first row is rolled back with it.
            var bad = itemsTable(2);
            // Only the second row gets a value in extra; the first row's extra stays null.
            bad.Columns.Add("extra", typeof(string));
            bad.Rows[1]["extra"] = "x";
            Assert.ThrowsAny<Exception>(() => repo.NonQuery("insert into items (id, name) select :{id}, :{name} where 1 / (case when :{extra} is null then 1 else zz end)", bad));
            // The count is still 3, so no row of the failing batch remains.
            Assert.Equal(3L, repo.Query("select count(*) from items").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void ImportCreatesEmptiesAndFillsTables()
        {
            var dt = itemsTable(2);
            dt.TableName = "imported";
            // Import creates the table from the DataTable's name and columns, and addIdColumn adds
            // the _id column queried below.
            repo.Import(dt, addIdColumn: true);
            repo.Import(dt, addIdColumn: true);
            // Two rows after two imports show that the second import emptied the table before
            // filling it instead of appending to it.
            var rows = repo.Query("select _id, id, name from imported order by id").Tables[0].Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal("n2", rows[1]["name"]);

            var ds = new DataSet();
            var other = itemsTable(4);
            other.TableName = "other";
            ds.Tables.Add(other);
            // A DataSet import creates each of its tables under its TableName, here "other".
            repo.Import(ds);
            Assert.Equal(4L, repo.Query("select count(*) from other").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void UtilityAnswersNonQueriesAndFunctions()
        {
            // With the last argument true, the result holds a rowsaffected column instead of query
            // rows, here 1 for one insert.
            var ds = SqliteDbUtility.ExecuteSql(repo.Connection, 30, "insert into items (id, name) values (1, 'one')", null, true);
            Assert.Equal(1, ds.Tables[0].Rows[0]["rowsaffected"]);

            // The function's result comes back as the Value of the returned parameter: "yes"
            // upper-cased.
            var p = SqliteDbUtility.ExecuteFunction(repo.Connection, 30, "select upper(@name)", DbType.String, new List<SQLiteParameter> { SqliteDbUtility.CreateInputParam("@name", DbType.String, "yes") });
            Assert.Equal("YES", p.Value);
            // The string "Yes" returned by the query is read as true.
            Assert.True(SqliteDbUtility.ExecuteBoolFunction(repo.Connection, 30, "select 'Yes'", null, DbType.String));
        }

        [Fact]
        public void ImportTakesColumnNamesWithHyphensAndDots()
        {
            var dt = new DataTable("people");
            dt.Columns.Add("first-name", typeof(string));
            dt.Columns.Add("first.name", typeof(string));
            dt.Rows.Add("Ann", "Bea");
            // Checks that column names holding a hyphen and a dot survive the import and can be
            // read back under the same names.
            repo.Import(dt);
            var row = repo.Query("select * from people").Tables[0].Rows[0];
            Assert.Equal("Ann", row["first-name"]);
            Assert.Equal("Bea", row["first.name"]);
        }

        [Fact]
        public void PagingUsesLimitOffsetAndCountsAllRows()
        {
            repo.NonQuery("insert into items (id, name) values (:{id}, :{name})", itemsTable(45));
            // With 45 rows at 10 per page, page 5 starts at offset 40 and holds ids 41 to 45, so
            // it has five rows. 45 divided by 10 rounds up to 5 pages.
            var page = repo.GetPage(10, 5);
            Assert.Equal(45, page.TotalRecords);
            Assert.Equal(5, page.TotalPages);
            Assert.Equal(5, page.Count);
            Assert.Equal(41, page[0].Number);
            Assert.Equal("n41", page[0].Name);
        }
    }
}

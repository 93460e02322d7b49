using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using quaneLin.Core3.Data.SqlDbHelpers;
using Xunit;

namespace quaneLin.Tests.Data
{
    public class SqliteDbRepositoryTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "sqlitetests_" + Guid.NewGuid().ToString("N"));
        readonly SqliteDbRepository repo;

        public SqliteDbRepositoryTests()
        {
            Directory.CreateDirectory(folder);
            repo = new SqliteDbRepository(Path.Combine(folder, "test.db"));
            repo.NonQuery("create table items (id INTEGER, name TEXT)");
        }

        public void Dispose()
        {
            repo.Connection.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void QueryAndNonQueryTakeParameters()
        {
            int n = repo.NonQuery("insert into items (id, name) values (@id, @name)", new List<System.Data.SQLite.SQLiteParameter>
            {
                SqliteDbUtility.CreateInputParam("@id", DbType.Int32, 7),
                SqliteDbUtility.CreateInputParam("@name", DbType.String, "seven")
            });
            Assert.Equal(1, n);

            var ds = repo.Query("select name from items where id = @id", new List<System.Data.SQLite.SQLiteParameter> { SqliteDbUtility.CreateInputParam("@id", DbType.Int32, 7) });
            Assert.Equal("seven", ds.Tables[0].Rows[0]["name"]);
        }
    }
}

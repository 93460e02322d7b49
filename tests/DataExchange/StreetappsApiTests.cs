/*
 * Runs the exchange API client against one live server shared by every test in the class through
 * an xUnit class fixture. Tests therefore see each other's changes, and each one works on its own
 * tables. The config defines three exchange objects; the unnamed third one becomes
 * exchangeobject_2, and statement ids combine the object, side, direction and the sql's index or
 * name. Tests reach the server through a repository that logs in with user and password, through
 * the utility with an explicit token, or by reading its database file directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using quaneLin.Core3.Data.DbDataExchange;
using quaneLin.Core3.Data.DbDataExchange.Repositories;
using quaneLin.Core3.Data.SqlDbHelpers;
using quaneLin.Core3.Data.StreetappsApiHelpers;
using Xunit;

namespace quaneLin.Tests.DataExchange
{
    public class StreetappsApiFixture : IDisposable
    {
        public const string Config = @"<exchange><exchangeobjects>
 <exchangeobject name=""items"">
  <local>
   <export><sql result=""exportdata"">select id, name from items order by id</sql></export>
   <import><sql run=""everyrow"">insert into items_back (id, name) values (:{id}, :{name})</sql></import>
  </local>
  <remote>
   <export><sql result=""exportdata"">select id, name from items order by id</sql></export>
   <import><sql run=""everyrow"">insert into items (id, name) values (:{id}, :{name})</sql></import>
  </remote>
 </exchangeobject>
 <exchangeobject name=""chunks"">
  <local><export><sql result=""exportdata"">select n, label from chunks</sql></export></local>
  <remote><import><sql run=""everyrow"">insert into chunks (n, label) values (:{n}, :{label})</sql></import></remote>
 </exchangeobject>
 <exchangeobject>
  <local><import><sql run=""everyrow"">insert into numbers (n, label) values (:{n}, :{label})</sql></import></local>
  <remote>
   <export><sql result=""exportdata"">select n, label from numbers order by n</sql></export>
   <import><sql name=""clear"">delete from params where id &gt; @minid</sql><sql name=""broken"">delete from nosuchtable</sql></import>
  </remote>
 </exchangeobject>
</exchangeobjects></exchange>";

        /// <summary>
        /// Creates the tables the config's statements use. numbers holds five rows, params holds
        /// three ids, and erfasser holds two value and label pairs inserted out of label order.
        /// </summary>
        const string Init = @"create table items (id INTEGER, name TEXT);
create table chunks (n INTEGER, label TEXT);
create table numbers (n INTEGER, label TEXT);
insert into numbers values (1, 'one'), (2, 'two'), (3, 'three'), (4, 'four'), (5, 'five');
create table params (id INTEGER);
insert into params values (1), (2), (3);
create table erfasser (value TEXT, label TEXT);
insert into erfasser values ('7', 'Meier'), ('3', 'Albers');";

        /// <summary>
        /// xUnit creates the fixture once for the test class, so this single server process serves
        /// every test and is stopped in Dispose.
        /// </summary>
        public StreetappsApiServer Server { get; } = new StreetappsApiServer(Config, Init);

        public void Dispose() => Server.Dispose();
    }

    public class StreetappsApiTests : IClassFixture<StreetappsApiFixture>
    {
        readonly StreetappsApiServer server;

        public StreetappsApiTests(StreetappsApiFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// Builds a client that logs in with user and password; uploadMaxSize lets a test force
        /// small uploads.
        /// </summary>
        StreetappsApiExchangeRepository api(long uploadMaxSize = 100000)
        {
            return new StreetappsApiExchangeRepository(server.Url, "admin", "secret") { RequestTimeOut = 10000, UploadMaxSize = uploadMaxSize };
        }

        /// <summary>
        /// Reads the server's database file directly, outside the API, to check what an API call
        /// changed.
        /// </summary>
        DataTable serverQuery(string sql)
        {
            var repo = new SqliteDbRepository(server.DbPath);
            try { return repo.Query(sql).Tables[0]; }
            finally { repo.Connection.Dispose(); }
        }

        [Fact]
        public void LoginAndAuthType()
        {
            // The default server is started with token auth, and GetAuthtype detects that from the
            // URL alone.
            Assert.Equal(StreetappsApiUtility.AuthType.StreetappsDbToken, StreetappsApiUtility.GetAuthtype(server.Url));
            Assert.False(string.IsNullOrEmpty(StreetappsApiUtility.Login(server.Url, "admin", "secret")));
            // A wrong password makes Login throw, with the server's Unauthorized status in the
            // message.
            var ex = Assert.Throws<StreetappsApiException>(() => StreetappsApiUtility.Login(server.Url, "admin", "wrong"));
            Assert.Contains("Unauthorized", ex.Message);

            // a server with Windows-integrated login challenges with "WWW-Authenticate: NTLM"
            using (var windows = new StreetappsApiServer(StreetappsApiFixture.Config, "select 1;", "windows-integrated"))
            {
                Assert.Equal(StreetappsApiUtility.AuthType.WindowsIntegrated, StreetappsApiUtility.GetAuthtype(windows.Url));
            }
        }

        [Fact]
        public void NonQueryWithParameters()
        {
            var repo = api();
            // The parameter is passed as minid, without the @. With minid 1, ids 2 and 3 are
            // deleted, so 2 rows are affected and one row remains.
            int n = repo.NonQuery("exchangeobject_2-remote-import-sql-clear", null, new Dictionary<string, object> { { "minid", 1 } });

            Assert.Equal(2, n);
            Assert.False(string.IsNullOrEmpty(repo.ApiToken)); // logged in by itself
            Assert.Equal(1L, serverQuery("select count(*) from params").Rows[0][0]);
        }

        [Fact]
        public void NonQueryWithDataTableSplitIntoChunks()
        {
            var dt = new DataTable();
            dt.Columns.Add("n", typeof(int));
            dt.Columns.Add("label", typeof(string));
            for (int i = 1; i <= 5; i++)
                dt.Rows.Add(i, "label " + i);

            // 110 bytes hold the header and two rows
            string[] chunks = StreetappsApiUtility.DataTableToJson(dt, 110);
            Assert.Equal(3, chunks.Length);
            Assert.All(chunks, c => Assert.True(c.Length <= 110));
            Assert.Equal(2, StreetappsApiUtility.JsonToDataTable(chunks[0]).Rows.Count);

            // The client is given the same 110 limit, and the returned counts still cover all five
            // rows, one count each.
            int[] counts = api(110).NonQuery("chunks-remote-import-sql-0", null, dt);

            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, counts);
            Assert.Equal(5L, serverQuery("select count(*) from chunks").Rows[0][0]);
            // A limit of 60 is rejected with an ArgumentException whose message mentions a minimum
            // ("at least").
            var ex = Assert.Throws<ArgumentException>(() => StreetappsApiUtility.DataTableToJson(dt, 60));
            Assert.Contains("at least", ex.Message);
        }

        [Fact]
        public void GetDataPagesAndPageCount()
        {
            var repo = api();

            // Five numbers rows at 2 per page give 3 pages. Page 2 holds n 3 and 4, and page 3
            // holds only n 5; SQLite integers come back as long.
            Assert.Equal(3, repo.GetPageCount("exchangeobject_2-remote-export-sql-0", null, 2));
            DataTable page = repo.GetData("exchangeobject_2-remote-export-sql-0", null, 2, 2);
            Assert.Equal(new long[] { 3, 4 }, page.Rows.Cast<DataRow>().Select(r => (long)r["n"]));
            Assert.Equal("four", page.Rows[1]["label"]);
            Assert.Single(repo.GetData("exchangeobject_2-remote-export-sql-0", null, 2, 3).Rows);
        }

        [Fact]
        public void ConfigDownloadedReadAndExchangedBothWays()
        {
            string token = StreetappsApiUtility.Login(server.Url, "admin", "secret");
            // The downloaded config is saved to a local file whose path is returned. It is read
            // like any other config and then deleted.
            string path = StreetappsApiUtility.DownloadExchangeConfig(server.Url, token);
            var items = ExchangeDbObject.FromConfig(path).Single(o => o.Name == "items");
            File.Delete(path);
            Assert.Equal("items-remote-import-sql-0", items.RemoteImportSqls[0].Id);

            string localDb = Path.Combine(server.Folder, "local.db");
            var local = new SqliteExchangeRepository(localDb);
            local.NonQuery(null, "create table items (id INTEGER, name TEXT)");
            local.NonQuery(null, "create table items_back (id INTEGER, name TEXT)");
            local.NonQuery(null, "insert into items values (1, 'a'), (2, 'b'), (3, 'c')");
            var remote = new StreetappsApiExchangeRepository(server.Url, token) { RequestTimeOut = 10000, UploadMaxSize = 100000 };

            // Copies the three local items to the server, then copies the server's items back into
            // the local items_back table, so the names return in id order.
            move(local, items.LocalExportSqls[0], remote, items.RemoteImportSqls[0]);
            move(remote, items.RemoteExportSqls[0], local, items.LocalImportSqls[0]);

            var back = local.GetData(null, "select id, name from items_back order by id", 10, 1);
            local.Connection.Dispose();
            Assert.Equal(new[] { "a", "b", "c" }, back.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        /// <summary>
        /// Moves data in pages of two. It counts the export's pages first, then for each page from
        /// 1 to that count reads the page and runs the import statement with it as a DataTable.
        /// Three items give two pages, one of two rows and one of a single row.
        /// </summary>
        static void move(IExchangeRepository from, ExchangeDbObject.SqlConfig export, IExchangeRepository to, ExchangeDbObject.SqlConfig import)
        {
            int pages = from.GetPageCount(export.Id, export.Text, 2);
            for (int p = 1; p <= pages; p++)
                to.NonQuery(import.Id, import.Text, from.GetData(export.Id, export.Text, 2, p));
        }

        [Fact]
        public void Erfasser()
        {
            var erfasser = StreetappsApiUtility.GetErfasser(server.Url, StreetappsApiUtility.Login(server.Url, "admin", "secret"));

            // The entries come back ordered by label, not by insert order. ToString gives the
            // label and Value gives the value column, so the second entry carries 7.
            Assert.Equal(new[] { "Albers", "Meier" }, erfasser.Select(e => e.ToString()));
            Assert.Equal("7", erfasser[1].Value);
        }

        [Fact]
        public void PhotoAndDirectoryUpload()
        {
            string token = StreetappsApiUtility.Login(server.Url, "admin", "secret");
            string dir = Path.Combine(server.Folder, "fotos");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "a.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "sub", "b.jpg"), new byte[] { 4, 5, 6, 7 });

            StreetappsApiUtility.UploadFoto(Path.Combine(dir, "a.jpg"), server.Url, token);
            // The file lands in the server's uploads folder under its own name, with its bytes
            // intact.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(server.Uploads, "a.jpg")));

            Assert.Equal(Tuple.Create(2, 1), StreetappsApiUtility.UploadFotoDirectory(dir, server.Url, token));
            // The file from the subfolder ends up directly in uploads, under its own name.
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(Path.Combine(server.Uploads, "b.jpg")));
            Assert.Throws<ArgumentException>(() => StreetappsApiUtility.UploadFotoDirectory(Path.Combine(dir, "sub"), server.Url, token, 3));
        }

        [Fact]
        public void ApiErrorReachesCallerWithServerMessage()
        {
            // The server's SQLite error text appears in the exception message.
            var ex = Assert.Throws<StreetappsApiException>(() => api().NonQuery("exchangeobject_2-remote-import-sql-broken", null));
            Assert.Contains("no such table: nosuchtable", ex.Message);

            // An unknown query id yields a NotFound status, with the server's reason in the
            // message.
            ex = Assert.Throws<StreetappsApiException>(() => api().GetData("nosuchquery", null, 2, 1));
            Assert.Contains("NotFound(unknown query id nosuchquery)", ex.Message);

            // The repository is built from a bad token instead of credentials, and the server
            // refuses its first call.
            ex = Assert.Throws<StreetappsApiException>(() => new StreetappsApiExchangeRepository(server.Url, "badtoken") { RequestTimeOut = 10000 }.GetPageCount("exchangeobject_2-remote-export-sql-0", null, 2));
            Assert.Contains("missing or invalid token", ex.Message);
        }
    }
}

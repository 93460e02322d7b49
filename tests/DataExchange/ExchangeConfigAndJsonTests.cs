/*
 * Tests reading exchange definitions from XML config files and converting DataTables to JSON and
 * back. Each config test writes a temporary file whose config root holds exchangeobjects, calls
 * ExchangeDbObject.FromConfig, and removes the file in a finally block. The theory expects a plain
 * Exception whose message contains the listed text.
 */
using System;
using System.Data;
using System.IO;
using quaneLin.Core3.Data.DbDataExchange;
using quaneLin.Core3.Data.StreetappsApiHelpers;
using Xunit;

namespace quaneLin.Tests.DataExchange
{
    public class ExchangeConfigAndJsonTests
    {
        /// <summary>
        /// The cases are a name containing a hyphen, a remote export with no local import, a local
        /// import with no remote export, and two exportdata statements on the same side.
        /// </summary>
        [Theory]
        [InlineData(@"<exchangeobject name=""bad-name""/>", "is invalid")]
        [InlineData(@"<exchangeobject><remote><export><sql result=""exportdata"">s</sql></export></remote></exchangeobject>", "no local import sql")]
        [InlineData(@"<exchangeobject><local><import><sql run=""everyrow"">s</sql></import></local></exchangeobject>", "no remote export sql")]
        [InlineData(@"<exchangeobject><local><export><sql result=""exportdata"">a</sql><sql result=""exportdata"">b</sql></export></local>
                      <remote><import><sql run=""everyrow"">c</sql></import></remote></exchangeobject>", "more than one sql")]
        public void FromConfigRejectsInvalidObjects(string exchangeobject, string message)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<config><exchangeobjects>" + exchangeobject + "</exchangeobjects></config>");
            try
            {
                var ex = Assert.Throws<Exception>(() => ExchangeDbObject.FromConfig(path));
                Assert.Contains(message, ex.Message);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void FromConfigReadsSourceFilesNamesAndAttributes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "exchangecfg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "export.sql"), " select * from t \n");
            // The first object is named, so the unnamed second one is given its index, 1, in its
            // generated name. The whitespace-only sql is dropped, the second sql takes its text
            // from export.sql in the config's folder, and attribute values match regardless of
            // case.
            File.WriteAllText(Path.Combine(folder, "cfg.xml"), @"<config><exchangeobjects>
  <exchangeobject name=""first""/>
  <exchangeobject><local><export><sql> </sql><sql source=""export.sql"" result=""ExportData""/></export></local>
    <remote><import><sql name=""ins"" run=""EveryRow"">insert</sql></import></remote></exchangeobject>
</exchangeobjects></config>");
            try
            {
                var objs = ExchangeDbObject.FromConfig(Path.Combine(folder, "cfg.xml"));
                var sql = objs[1].LocalExportSqls[0];
                Assert.Equal("exchangeobject_1", objs[1].Name);
                Assert.Single(objs[1].LocalExportSqls);
                // The spaces and trailing newline read from the file are trimmed.
                Assert.Equal("select * from t", sql.Text);
                // The suffix 1 is the statement's position among the export sql elements counted
                // from 0, with the dropped blank one at 0. A name attribute replaces the number,
                // as in sql-ins below.
                Assert.Equal("exchangeobject_1-local-export-sql-1", sql.Id);
                Assert.Equal(ExchangeDbObject.SqlConfig.ResultType.Exportdata, sql.Result);
                // With no run attribute, the run type stays at Once.
                Assert.Equal(ExchangeDbObject.SqlConfig.RunType.Once, sql.Run);
                Assert.Equal("exchangeobject_1-remote-import-sql-ins", objs[1].RemoteImportSqls[0].Id);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void FromConfigReadsNestedObjects()
        {
            string path = Path.GetTempFileName();
            // An exchangeobject inside an unrelated group element is still found, and it comes
            // after the top-level one in document order.
            File.WriteAllText(path, @"<config><exchangeobjects><exchangeobject name=""first""/><group><exchangeobject name=""nested""/></group></exchangeobjects></config>");
            try
            {
                var objs = ExchangeDbObject.FromConfig(path);
                Assert.Equal(new[] { "first", "nested" }, new[] { objs[0].Name, objs[1].Name });
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void DataTableJsonRoundTrip()
        {
            var dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("price", typeof(decimal));
            dt.Columns.Add("when", typeof(DateTime));
            dt.Columns.Add("ok", typeof(bool));
            // The row holds a string with embedded double quotes and a decimal with a fraction;
            // both must come back unchanged.
            dt.Rows.Add(1, "a \"quoted\" name", 2.5m, new DateTime(2020, 5, 17, 8, 30, 0), true);
            // The null name must come back as DBNull, and the date at midnight must keep its
            // value.
            dt.Rows.Add(2, null, 0m, new DateTime(2021, 1, 1), false);

            DataTable back = StreetappsApiUtility.JsonToDataTable(StreetappsApiUtility.DataTableToJson(dt));

            // The int and decimal column types survive the round trip along with the values.
            Assert.Equal(typeof(int), back.Columns["id"].DataType);
            Assert.Equal(typeof(decimal), back.Columns["price"].DataType);
            Assert.Equal(dt.Rows[0].ItemArray, back.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, back.Rows[1]["name"]);
            Assert.Equal(new DateTime(2021, 1, 1), back.Rows[1]["when"]);

            var unsupported = new DataTable();
            unsupported.Columns.Add("o", typeof(object));
            // A column of type object cannot be written to JSON and raises InvalidDataException.
            Assert.Throws<InvalidDataException>(() => StreetappsApiUtility.DataTableToJson(unsupported));
        }
    }
}

/*
 * Tests the shared database helpers without a database. It covers a property filter that
 * serialises to a text expression and parses back, type mapping and value conversion, C# model
 * generation from column metadata, and mapping a DataRow onto an object. The nested Repository
 * subclass exposes the protected createObject so the test can map a single row directly.
 */
using System;
using System.Data;
using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.SqlDbHelpers;
using Xunit;

namespace quaneLin.Tests.Data
{
    public class DbHelpersTests
    {
        [Fact]
        public void FilterExpressionRoundTripsAndClonesDeep()
        {
            var filter = new DbModelFilter();
            // The two Name filters are joined with OR. The single City filter added by AddFilter
            // ends up tagged AND in the expression.
            filter.AddFilters("Name", new PropertyFilterList("OR", new PropertyFilter("=", "O'Brien"), new PropertyFilter("like", "A%")));
            filter.AddFilter("City", ">", "x");
            string expression = filter.ToExpression();
            // The single quote in the value is doubled inside its quoted literal. Each property is
            // written as its name, the combiner in brackets, then its operator and value pairs in
            // parentheses.
            Assert.Equal("Name[OR](='O''Brien'like'A%')City[AND](>'x')", expression);

            var parsed = DbModelFilter.FromExpression(expression);
            Assert.Equal(new[] { "Name", "City" }, parsed.PropertyNames);
            Assert.Equal("O'Brien", parsed.PropertiesFilters["Name"][0].Value);
            Assert.Equal("like", parsed.PropertiesFilters["Name"][1].Operator);
            Assert.Equal(expression, parsed.ToExpression());

            // Changing the clone leaves the parsed filter at "x", so Clone copies the inner filter
            // objects and not only the outer dictionary.
            var clone = (DbModelFilter)parsed.Clone();
            clone.PropertiesFilters["City"][0].Value = "changed";
            Assert.Equal("x", parsed.PropertiesFilters["City"][0].Value);
            Assert.Empty(DbModelFilter.FromExpression((string)null).PropertyNames);

            // Empty parentheses still yield the property with an empty filter list, and the
            // property order follows the expression's order.
            var empty = DbModelFilter.FromExpression("City[AND](>'x')Name[OR]()");
            Assert.Equal(new[] { "City", "Name" }, empty.PropertyNames);
            Assert.Empty(empty.PropertiesFilters["Name"]);
        }

        [Fact]
        public void TypeMappingAndConverters()
        {
            // A float is widened to DbType.Double, while the SQL Server mapping gives
            // SqlDbType.Float for a double.
            Assert.Equal(DbType.Double, DbUtility.GetDbType(1.5f));
            Assert.Equal(SqlDbType.Float, SqlDbUtility.GetDbType(0.1234567891));
            Assert.Equal(DbType.Object, DbUtility.GetDbType((object)null));
            Assert.Equal(typeof(int), DbUtility.GetType("int32"));
            Assert.Equal(typeof(object), DbUtility.GetType(DbType.Xml));
            Assert.Null(DbUtility.Convert.ToInt32N(DBNull.Value));
            Assert.Equal("a", DbUtility.Convert.ToString(new[] { "a" }));
            // DBNull passes through To unchanged instead of becoming a default int.
            Assert.Equal(DBNull.Value, DbUtility.Convert.To(typeof(int), DBNull.Value));
            var g = Guid.NewGuid();
            Assert.Equal(g, DbUtility.Convert.To(typeof(Guid), g.ToString()));
            Assert.Throws<ArgumentException>(() => DbUtility.Convert.To(typeof(TimeSpan), "1"));

            var table = new TableInfo { new ColumnInfo { ColumnName = "LENGTH", DataType = "float", IsNullable = true } };
            // The upper-case column name becomes Length, SQL float becomes double, and IsNullable
            // adds the question mark.
            Assert.Contains("public double? Length { get; set; }", table.ToModelCSharp());
        }

        public class Model
        {
            [Column("THE_ID")]
            public int Id { get; set; }
            public decimal? Amount { get; set; }
            public double Length { get; set; }
            public double? Width { get; set; }
            /// <summary>
            /// This property is excluded from mapping, so the "ignored" cell in the row leaves the
            /// initial "kept" value in place.
            /// </summary>
            [NotMapped]
            public string Name { get; set; } = "kept";
        }

        class Repository : DbRepository
        {
            public Model Map(DataRow row) { return (Model)createObject(typeof(Model), row); }
        }

        [Fact]
        public void RowsMapToObjectsByColumnAttribute()
        {
            var dt = new DataTable();
            dt.Columns.Add("THE_ID", typeof(long));
            dt.Columns.Add("Amount", typeof(decimal));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Length", typeof(double));
            dt.Columns.Add("Width", typeof(double));
            // Id arrives as a long and is converted to int. The DBNull cells become null on the
            // nullable Amount and Width.
            dt.Rows.Add(5L, DBNull.Value, "ignored", 0.1234567891, DBNull.Value);
            var model = new Repository().Map(dt.Rows[0]);
            Assert.Equal(5, model.Id);
            Assert.Null(model.Amount);
            Assert.Equal(0.1234567891, model.Length);
            Assert.Null(model.Width);
            Assert.Equal("kept", model.Name);

            var repo = new Repository();
            // The model is serialised and deserialised through the same repository, and Id
            // survives the round trip.
            var back = (Model)repo.DeSerialize(repo.Serialize(model), typeof(Model));
            Assert.Equal(5, back.Id);
        }
    }
}

// Stand-in for ArcGIS Pro's ArcGIS.Core (Data, Geometry, CIM), which can't be had outside ArcGIS Pro.
// Plain in-memory tables: only the types and members quaneLin.ProApp_Common (021) calls, plus the
// public setup members a host (or a test) needs to fill them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGIS.Core.CIM;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// In-memory imitations of ArcGIS Pro's data, geometry and CIM types: a Table keeps its rows in
    /// a list, numbers them through its OID field and filters them with a small where-clause
    /// parser.
    /// </summary>
    public abstract class Geometry { }
}

namespace ArcGIS.Core.CIM
{
    public class CIMDataConnection { }
    public class CIMSqlQueryDataConnection : CIMDataConnection { }
}

namespace ArcGIS.Core.Data
{
    public enum FieldType { SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, GUID }
    public enum SpatialRelationship { Contains }
    public enum SearchOrder { Attribute, Spatial }

    public class Field
    {
        public Field(string name, FieldType fieldType) { Name = name; FieldType = fieldType; }
        public string Name { get; }
        public FieldType FieldType { get; }
    }

    public class TableDefinition
    {
        private readonly IReadOnlyList<Field> m_Fields;
        internal TableDefinition(IReadOnlyList<Field> fields) { m_Fields = fields; }
        public IReadOnlyList<Field> GetFields() => m_Fields;
        public int FindField(string name) => Table.IndexOf(m_Fields, name);
    }

    public class Connector { }

    public class Datastore
    {
        public Datastore(Uri path, string connectionString) { Path = path; ConnectionString = connectionString; }
        public Uri Path { get; }
        public string ConnectionString { get; }
        public Connector GetConnector() => new Connector();
        public Uri GetPath() => Path;
        public string GetConnectionString() => ConnectionString;
    }

    public class Join
    {
        private readonly Table m_Origin;
        public Join(Table origin) { m_Origin = origin; }
        public Table GetOriginTable() => m_Origin;
    }

    public class QueryFilter
    {
        public string WhereClause { get; set; }
        public string SubFields { get; set; }
        public string PrefixClause { get; set; }
        public string PostfixClause { get; set; }
    }

    public class SpatialQueryFilter : QueryFilter
    {
        public Geometry.Geometry FilterGeometry { get; set; }
        public SpatialRelationship SpatialRelationship { get; set; }
        public SearchOrder SearchOrder { get; set; }
    }

    public class Row : IDisposable
    {
        internal readonly object[] m_Values;
        private readonly IReadOnlyList<Field> m_Fields;
        internal Row(IReadOnlyList<Field> fields, object[] values) { m_Fields = fields; m_Values = values; }
        public object this[int index] => m_Values[index];
        public IReadOnlyList<Field> GetFields() => m_Fields;
        public int FindField(string name) => Table.IndexOf(m_Fields, name);
        /// <summary>
        /// Dispose does nothing here, whereas in ArcGIS Pro disposing a row releases its underlying
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class RowCursor : IDisposable
    {
        private readonly IEnumerator<Row> m_Rows;
        internal RowCursor(IEnumerable<Row> rows) { m_Rows = rows.GetEnumerator(); }
        public Row Current => m_Rows.Current;
        public bool MoveNext() => m_Rows.MoveNext();
        public void Dispose() => m_Rows.Dispose();
    }

    public class Selection : IDisposable
    {
        private readonly List<long> m_ObjectIDs;
        internal Selection(IEnumerable<long> objectIDs) { m_ObjectIDs = objectIDs.ToList(); }
        public long GetCount() => m_ObjectIDs.Count;
        public void Dispose() { }
    }

    /// <summary>
    /// A table holding its rows in memory. The first field of type OID numbers the rows. Search
    /// and selection understand where clauses of the form <c>FIELD op value</c> (op: = &lt;&gt; &lt;
    /// &gt; &lt;= &gt;=, value: a number or a quoted text with '' for a quote) and
    /// <c>FIELD IS [NOT] NULL</c>, joined by AND and OR; an empty clause matches every row.
    /// </summary>
    public class Table : IDisposable
    {
        private readonly string m_Name;
        private readonly List<Field> m_Fields;
        internal readonly List<Row> m_Rows = new List<Row>();
        private long m_NextObjectID = 1;

        public Table(string name, params Field[] fields) { m_Name = name; m_Fields = fields.ToList(); }

        public Datastore Datastore { get; set; } = new Datastore(null, "");
        public Join Join { get; set; }
        public CIMDataConnection DataConnection { get; set; } = new CIMDataConnection();

        public string GetName() => m_Name;
        public Datastore GetDatastore() => Datastore;
        public TableDefinition GetDefinition() => new TableDefinition(m_Fields);
        public bool IsJoinedTable() => Join != null;
        public Join GetJoin() => Join;
        public CIMDataConnection GetDataConnection() => DataConnection;

        internal int ObjectIDIndex => m_Fields.FindIndex(f => f.FieldType == FieldType.OID);

        /// <summary>Adds a row from field names and values; the OID field is numbered.</summary>
        public long AddRow(IDictionary<string, object> values)
        {
            object[] row = new object[m_Fields.Count];
            long objectID = m_NextObjectID++;
            if (ObjectIDIndex >= 0) row[ObjectIDIndex] = objectID;
            Row newRow = new Row(m_Fields, row);
            SetValues(newRow, values);
            m_Rows.Add(newRow);
            return objectID;
        }

        internal void SetValues(Row row, IDictionary<string, object> values)
        {
            foreach (var pair in values)
            {
                int ind = IndexOf(m_Fields, pair.Key);
                if (ind < 0) throw new ArgumentException($"Field <{pair.Key}> not found in {m_Name}!");
                row.m_Values[ind] = pair.Value;
            }
        }

        internal Row FindRow(long objectID) => m_Rows.FirstOrDefault(r => Convert.ToInt64(r[ObjectIDIndex]) == objectID);

        /// <summary>
        /// Unlike ArcGIS Pro, only the where clause is applied. A SpatialQueryFilter's geometry and
        /// relationship, the subfields, the prefix and postfix clauses and the recycling flag are
        /// all ignored.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor)
            => new RowCursor(Where(queryFilter?.WhereClause).ToList());

        internal IEnumerable<Row> Where(string whereClause) => m_Rows.Where(r => Matches(r, whereClause));

        internal static int IndexOf(IReadOnlyList<Field> fields, string name)
        {
            for (int i = 0; i < fields.Count; i++)
                if (string.Equals(fields[i].Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        internal bool Matches(Row row, string whereClause)
        {
            if (string.IsNullOrWhiteSpace(whereClause)) return true;
            List<string> tokens = Tokenize(whereClause);
            // OR of AND groups
            bool result = false, group = true;
            int i = 0;
            // Unlike the SQL that ArcGIS Pro hands to the data source, parentheses are not
            // understood. AND binds tighter than OR, and the clause is read from left to right.
            while (i < tokens.Count)
            {
                group &= Compare(row, tokens, ref i);
                string conj = i < tokens.Count ? tokens[i++].ToUpperInvariant() : "OR";
                if (conj == "OR") { result |= group; group = true; }
                else if (conj != "AND") throw new FormatException($"Where clause <{whereClause}> not understood!");
            }
            return result;
        }

        private bool Compare(Row row, List<string> tokens, ref int i)
        {
            int ind = IndexOf(m_Fields, tokens[i++]);
            if (ind < 0) throw new FormatException($"Field <{tokens[i - 1]}> not found in {m_Name}!");
            object value = row[ind];
            string op = tokens[i++].ToUpperInvariant();
            if (op == "IS")
            {
                bool not = tokens[i].ToUpperInvariant() == "NOT";
                if (not) i++;
                i++; // NULL
                return (value == null || value == DBNull.Value) != not;
            }
            string literal = tokens[i++];
            if (value == null || value == DBNull.Value) return false;
            int cmp = literal.StartsWith("'")
                ? string.CompareOrdinal(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Substring(1, literal.Length - 2).Replace("''", "'"))
                : Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(double.Parse(literal, CultureInfo.InvariantCulture));
            switch (op)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case "<": return cmp < 0;
                case ">": return cmp > 0;
                case "<=": return cmp <= 0;
                case ">=": return cmp >= 0;
            }
            throw new FormatException($"Operator <{op}> not understood!");
        }

        private static List<string> Tokenize(string s)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int start = i;
                if (c == '\'')
                {
                    i++;
                    while (i < s.Length && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\''))) i += s[i] == '\'' ? 2 : 1;
                    i++;
                }
                else if ("=<>".IndexOf(c) >= 0) { while (i < s.Length && "=<>".IndexOf(s[i]) >= 0) i++; }
                else { while (i < s.Length && !char.IsWhiteSpace(s[i]) && "=<>'".IndexOf(s[i]) < 0) i++; }
                tokens.Add(s.Substring(start, i - start));
            }
            return tokens;
        }

        public void Dispose() { }
    }
}

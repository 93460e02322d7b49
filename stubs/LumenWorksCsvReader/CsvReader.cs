// Stand-in for LumenWorks.Framework.IO.Csv (LumenWorksCsvReader), which is not served. It holds only what
// CsvDbUtility (002) calls, and hands the parsing on to CsvHelper's CsvParser.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public enum MissingFieldAction { ReplaceByEmpty }

    public class CsvReader : IDataReader
    {
        readonly CsvParser parser;
        readonly string[] headers;
        string[] record;
        string[] firstRecord;
        bool closed;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            // With BadDataFound set to null, malformed quoting is read through without complaint,
            // whereas LumenWorks by default throws a MalformedCsvException.
            parser = new CsvParser(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                HasHeaderRecord = hasHeaders,
                BadDataFound = null
            });
            if (!parser.Read())
            {
                headers = new string[0];
                return;
            }
            if (hasHeaders)
                headers = parser.Record;
            else
            {
                firstRecord = parser.Record;
                headers = new string[firstRecord.Length];
                for (int i = 0; i < headers.Length; i++)
                    headers[i] = "Column" + i;
            }
        }

        /// <summary>A record with fewer fields than the headers gets empty strings for the missing ones.</summary>
        public MissingFieldAction MissingFieldAction { get; set; }

        public int FieldCount { get { return headers.Length; } }

        public string[] GetFieldHeaders() { return (string[])headers.Clone(); }

        public bool ReadNextRecord()
        {
            string[] fields;
            if (firstRecord != null)
            {
                fields = firstRecord;
                firstRecord = null;
            }
            else if (closed || !parser.Read())
            {
                record = null;
                return false;
            }
            else
                fields = parser.Record;

            // Short records are padded with empty strings whatever MissingFieldAction holds, and
            // fields beyond the header count are dropped. LumenWorks pads only under
            // ReplaceByEmpty and by default throws on a missing field.
            record = new string[headers.Length];
            for (int i = 0; i < record.Length; i++)
                record[i] = i < fields.Length ? fields[i] : string.Empty;
            return true;
        }

        public string this[int field] { get { return record[field]; } }

        public string this[string field]
        {
            get
            {
                int i = GetOrdinal(field);
                if (i < 0)
                    throw new ArgumentException(string.Format("The CSV has no column {0}.", field), "field");
                return record[i];
            }
        }

        object IDataRecord.this[int i] { get { return GetValue(i); } }
        object IDataRecord.this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public bool Read() { return ReadNextRecord(); }
        public int GetOrdinal(string name) { return Array.IndexOf(headers, name); }
        public string GetName(int i) { return headers[i]; }
        public Type GetFieldType(int i) { return typeof(string); }
        public string GetDataTypeName(int i) { return typeof(string).Name; }
        public object GetValue(int i) { return record[i] ?? (object)DBNull.Value; }
        public bool IsDBNull(int i) { return record[i] == null; }
        public string GetString(int i) { return record[i]; }

        public int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            schema.Columns.Add("IsKey", typeof(bool));
            schema.Columns.Add("IsUnique", typeof(bool));
            schema.Columns.Add("IsReadOnly", typeof(bool));
            for (int i = 0; i < headers.Length; i++)
                schema.Rows.Add(headers[i], i, int.MaxValue, typeof(string), true, false, false, true);
            return schema;
        }

        public bool NextResult() { return false; }
        public int Depth { get { return 0; } }
        public bool IsClosed { get { return closed; } }
        public int RecordsAffected { get { return -1; } }
        public void Close() { closed = true; }
        public void Dispose() { Close(); parser.Dispose(); }

        public bool GetBoolean(int i) { return Convert.ToBoolean(record[i], CultureInfo.InvariantCulture); }
        public byte GetByte(int i) { return Convert.ToByte(record[i], CultureInfo.InvariantCulture); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public char GetChar(int i) { return record[i][0]; }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
        public DateTime GetDateTime(int i) { return Convert.ToDateTime(record[i], CultureInfo.InvariantCulture); }
        public decimal GetDecimal(int i) { return Convert.ToDecimal(record[i], CultureInfo.InvariantCulture); }
        public double GetDouble(int i) { return Convert.ToDouble(record[i], CultureInfo.InvariantCulture); }
        public float GetFloat(int i) { return Convert.ToSingle(record[i], CultureInfo.InvariantCulture); }
        public Guid GetGuid(int i) { return new Guid(record[i]); }
        public short GetInt16(int i) { return Convert.ToInt16(record[i], CultureInfo.InvariantCulture); }
        public int GetInt32(int i) { return Convert.ToInt32(record[i], CultureInfo.InvariantCulture); }
        public long GetInt64(int i) { return Convert.ToInt64(record[i], CultureInfo.InvariantCulture); }
    }
}

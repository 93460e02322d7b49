// Stand-in for Oracle's ODP.NET (Oracle.DataAccess.Client), which is not served and needs an Oracle
// client and server that can't be had here. It holds only the members that OraDbUtility (006) and
// OraDbAuacUtility (019) call. Parameters and commands keep their values; opening a connection fails
// with an OracleException, as the real provider does when no server can be reached.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType { Varchar2, Int32, Clob }

    public class OracleException : DbException
    {
        public OracleException(string message) : base(message) { }
    }

    public class OracleParameter : DbParameter
    {
        public OracleParameter(string parameterName, OracleDbType type)
        {
            ParameterName = parameterName;
            OracleDbType = type;
        }

        public OracleParameter(string parameterName, OracleDbType oraType, int size, ParameterDirection direction, bool isNullable,
            byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, object obj)
            : this(parameterName, oraType)
        {
            Size = size;
            Direction = direction;
            IsNullable = isNullable;
            SourceColumn = srcColumn;
            SourceVersion = srcVersion;
            Value = obj;
        }

        public OracleDbType OracleDbType { get; set; }
        /// <summary>
        /// This DbType is a plain property kept apart from OracleDbType, so it stays at its default
        /// unless set. In ODP.NET the two are linked, and setting one changes the other.
        /// </summary>
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }

    public class OracleParameterCollection : DbParameterCollection
    {
        readonly List<OracleParameter> items = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter value) { items.Add(value); return value; }
        public override int Add(object value) { items.Add((OracleParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((OracleParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((System.Collections.ICollection)items).CopyTo(array, index); }
        public override int Count { get { return items.Count; } }
        public override System.Collections.IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf((OracleParameter)value); }
        public override int IndexOf(string parameterName) { return items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { items.Insert(index, (OracleParameter)value); }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }
        public override void Remove(object value) { items.Remove((OracleParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        public override object SyncRoot { get { return items; } }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = (OracleParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = (OracleParameter)value; }
    }

    public class OracleConnection : DbConnection
    {
        ConnectionState state = ConnectionState.Closed;

        public OracleConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get; set; }
        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return string.Empty; } }
        public override string ServerVersion { get { return string.Empty; } }
        public override ConnectionState State { get { return state; } }
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { state = ConnectionState.Closed; }
        public override void Open()
        {
            throw new OracleException("ORA-12541: no Oracle server can be reached from this stand-in");
        }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new OracleException("not connected"); }
        protected override DbCommand CreateDbCommand() { return new OracleCommand(null, this); }
    }

    public class OracleCommand : DbCommand
    {
        readonly OracleParameterCollection parameters = new OracleParameterCollection();

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            DbConnection = connection;
        }

        public new OracleParameterCollection Parameters { get { return parameters; } }
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// Left unset, CommandType here is 0, which is no member of CommandType, while ODP.NET's
        /// OracleCommand starts with CommandType.Text.
        /// </summary>
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new OracleParameter(null, OracleDbType.Varchar2); }
        public override int ExecuteNonQuery() { ensureOpen(); return 0; }
        public override object ExecuteScalar() { ensureOpen(); return null; }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { ensureOpen(); return null; }

        void ensureOpen()
        {
            // With an OracleConnection, whose state never becomes Open here, every Execute call
            // throws. Even on an open connection it would give 0 or null without sending the
            // command text anywhere.
            if (DbConnection == null || DbConnection.State != ConnectionState.Open)
                throw new OracleException("ORA-03114: not connected to Oracle");
        }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
    }
}

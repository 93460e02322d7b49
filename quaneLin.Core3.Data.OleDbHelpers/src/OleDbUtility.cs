#region Using_Directives
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Reflection;
using System.Text.RegularExpressions;
using ILog       = log4net.ILog;
using LogManager = log4net.LogManager;

#endregion

namespace quaneLin.Core3.Data.OleDbHelpers
{
    public static class OleDbUtility
    {
        #region Preperation routines
        public static OleDbParameter CreateInputParam(string paramName, OleDbType dbType, object objValue)
        {
            // A non-null value is stored unchanged. Only null is mapped to DBNull and marks the
            // parameter as nullable.
            OleDbParameter param = new OleDbParameter(paramName, dbType);
            if (objValue != null)
            {
                param.Value = objValue;
                return param;
            }
            // An explicit DBNull.Value is passed through by the branch above without setting
            // IsNullable.
            param.IsNullable = true;
            param.Value = DBNull.Value;
            return param;
        }
        public static OleDbParameter CreateOutputParam(string paramName, OleDbType dbType)
        {
            OleDbParameter param = new OleDbParameter(paramName, dbType);
            param.Direction = ParameterDirection.Output;
            return param;
        }
        #endregion

        #region Cleanup routines

        public static void CleanUpConnection(OleDbConnection conn)
        {
            // Close on an already closed connection does nothing. A null connection throws
            // NullReferenceException.
            conn.Close();
        }

        public static void CleanUpConnection(DbDataReader reader)
        {
            if (reader != null && !reader.IsClosed)
            {
                reader.Close();
            }
        }

        #endregion
        #region Logging
        /// <summary>
        /// A pattern is used only when it matches the start of the message. Text after "ORA-20000:"
        /// becomes the user-facing message.
        /// </summary>
        public static string[] ExceptionFilters = new string[] { @"^ORA-20000:(?<messageforuser>.*)?"};
        /// <summary>
        /// When false, database errors are rethrown with their stack trace intact and
        /// ParseException is not called.
        /// </summary>
        public static bool EnableExceptionFilters = true;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public static int Loglevel = 0;
        public static string BoolStringValue = "true";
        public static string BoolStringValueFalse = "false";
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Executes a query against the passed connection
        /// </summary>
        /// <param name="connection">The database connection</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="query"></param>
        /// <param name="functionparams">List of parameters needed for the query</param>
        /// <returns>a data reader over the query results</returns>
        public static DbDataReader ExecuteSqlReader(OleDbConnection connection, int timeout, string query, List<OleDbParameter> functionparams)
        {
            functionparams = (functionparams ?? new List<OleDbParameter>());
            OleDbCommand command = new OleDbCommand(query, connection);
            command.CommandTimeout = timeout;
            command.CommandType = CommandType.Text;
            foreach (OleDbParameter param in functionparams)
            {
                command.Parameters.Add(param);
            }
            Log.DebugFormat("executing sql: {0}", Command2string(command));
            try
            {
                // Opens the connection only when it is Closed. Any other state, such as Broken, is
                // passed through to the command as is.
                ensureConnection(connection);
                return command.ExecuteReader();
            }
            catch (OleDbException ex)
            {
                Log.Error(string.Format("error executing sql: {0}", Command2string(command)), ex);
                if (EnableExceptionFilters)
                    throw ParseException(ex);
                throw;
            }
            finally
            {
                // Parameters are detached before the caller reads the returned reader, so output
                // parameter values cannot be read through this path. Clearing them lets the
                // caller's OleDbParameter objects be added to another command, since a parameter
                // can belong to only one collection at a time. The command is not disposed and the
                // connection is left open. Both belong to the caller until the reader is closed.
                command.Parameters.Clear();
            }
        }

        /// <summary>
        /// Executes a query against the passed connection
        /// </summary>
        /// <param name="connection">The database connection</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="query"></param>
        /// <param name="functionparams">List of parameters needed for the query</param>
        /// <returns>query results as a dataset</returns>
        public static DataSet ExecuteSql(OleDbConnection connection, int timeout, string query, List<OleDbParameter> functionparams = null)
        {
            functionparams = (functionparams ?? new List<OleDbParameter>());
            try
            {
                OleDbCommand command = new OleDbCommand(query, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;
                foreach (OleDbParameter param in functionparams)
                {
                    command.Parameters.Add(param);

                }
                Log.DebugFormat("executing sql: {0}", Command2string(command));
                try
                {
                    ensureConnection(connection);
                    DataSet dataSet = new DataSet();
                    OleDbDataAdapter adapter = new OleDbDataAdapter(command);
                    adapter.Fill(dataSet);
                    return dataSet;
                }
                catch (OleDbException ex)
                { 
                    Log.Error(string.Format("error executing sql: {0}", Command2string(command)), ex);
                    if (EnableExceptionFilters)
                        throw ParseException(ex);
                    throw;
                }
                finally
                {
                    command.Parameters.Clear();
                    command.Dispose();
                }
            }
            finally
            {
                // Closes the connection even when the caller passed it in open. Each call leaves
                // the connection closed, whether it succeeded or failed.
                CleanUpConnection(connection);
            }
        }

        /// <summary>
        /// Executes a non query (Insert, update, delete or something else ) on the connection
        /// </summary>
        /// <param name="connection">The database connectioon</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="query"></param>
        /// <param name="functionparams">List of parameters needed for the query</param>
        /// <returns>number of rows Inserted, updated or deleted </returns>
        public static int ExecuteSqlNonQuery(OleDbConnection connection, int timeout, string query, List<OleDbParameter> functionparams = null)
        {
            functionparams = (functionparams ?? new List<OleDbParameter>());
            try
            {
                OleDbCommand command = new OleDbCommand(query, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;
                foreach (OleDbParameter param in functionparams)
                {
                    command.Parameters.Add(param);

                }
                Log.DebugFormat("executing sql: {0}", Command2string(command));
                try
                {
                    ensureConnection(connection);

                    int result = command.ExecuteNonQuery();
                    Log.DebugFormat("sql completed with {0} rows affected", result);
                    return result;
                }
                catch (OleDbException ex)
                {
                    Log.Error(string.Format("error executing sql: {0}", Command2string(command)), ex);
                    if (EnableExceptionFilters)
                        throw ParseException(ex);
                    throw;
                }
                finally
                {
                    command.Parameters.Clear();
                    command.Dispose();
                 
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }
        }

        /// <summary>
        /// Executes a function on the database
        /// </summary>
        /// <param name="connection">The database connectioon</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="functionname">Name of the procedure</param>
        /// <param name="returnValueType">OleDbType of the procedure return value</param>
        /// <param name="functionparams">List of parameters needed to be given to the procedure</param>
        /// <returns></returns>
        public static OleDbParameter ExecuteFunction(OleDbConnection connection, int timeout, string functionname, OleDbType returnValueType, List<OleDbParameter> functionparams)
        {
            functionparams = (functionparams ?? new List<OleDbParameter>());

            OleDbParameter retVal = new OleDbParameter("retVal", returnValueType);
            retVal.Direction = ParameterDirection.ReturnValue;
            if (retVal.OleDbType == OleDbType.VarChar)
            {
                // Without a size, a VarChar return value has no buffer length. A result longer
                // than 255 characters is cut to fit.
                retVal.Size = 255;
            }
            try
            {
                OleDbCommand command = new OleDbCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(retVal);
                foreach (OleDbParameter param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                Log.DebugFormat("executing sql function: {0}", Command2string(command));

                try
                {
                    ensureConnection(connection);

                    // The scalar result is discarded. The function result arrives only through the
                    // ReturnValue parameter, which is added first so that it takes the leading
                    // position in the call.
                    command.ExecuteScalar();
                }
                catch (OleDbException ex)
                {
                    Log.Error(string.Format("error executing sql function: {0}", Command2string(command)), ex);
                    if (EnableExceptionFilters)
                        throw ParseException(ex);
                    throw;
                }
                finally
                {
                    // Clearing does not reset retVal's Value, so the return value can still be
                    // read after the command is gone. The other parameters in functionparams keep
                    // any output values the provider wrote.
                    command.Parameters.Clear();
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }

            Log.DebugFormat("sql function returned: {0}", retVal.Value);
            return retVal;
        }

        

        /// <summary>
        /// Executes a function which returns message output and needs to
        /// be converted into a bool for the business class.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="timeout"></param>
        /// <param name="functionname"></param>
        /// <param name="functionparams"></param>
        /// <param name="retValueType"></param>
        /// <returns></returns>
        public static bool ExecuteBoolFunction(OleDbConnection connection, int timeout, string functionname, List<OleDbParameter> functionparams, OleDbType retValueType)
        {
            functionparams = (functionparams ?? new List<OleDbParameter>());
            OleDbParameter retVal;
            if (retValueType == OleDbType.VarChar)
            {
                // A 200-character buffer. Only VarChar is accepted here, so a Boolean return value
                // never reaches returnMessageParamToBool.
                retVal = new OleDbParameter("retVal", OleDbType.VarChar, 200, ParameterDirection.ReturnValue, false, 0, 0, "retVal", DataRowVersion.Current, null);
            }
            else
            {
                throw new Exception("Type " + retValueType.ToString() + " not supported by this function.");
            }

            try
            {
                OleDbCommand command = new OleDbCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(retVal);
                foreach (OleDbParameter param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                Log.DebugFormat("executing sql function: {0}", Command2string(command));

                try
                {
                    ensureConnection(connection);

                    command.ExecuteScalar();
                }
                catch (OleDbException ex)
                {
                    Log.Error(string.Format("error executing sql function: {0}", Command2string(command)), ex);
                    if (EnableExceptionFilters)
                        throw ParseException(ex);
                    throw;
                }
                finally
                {
                    command.Parameters.Clear();
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }

            Log.DebugFormat("sql function returned: {0}", retVal.Value);
            return returnMessageParamToBool(retVal);
        }

        /// <summary>
        /// Runs all queries in queries as a transaction on the the passed connection (queries run in the order they are in the queries list param).
        /// Queries are only persisted to the database if they all succeed, otherwise an exception is thrown and
        /// the transaction is rolled back.
        /// </summary>
        /// <param name="queries">The queries and their corresponding parameters (a key in the KeyValuePair list reperesents the query and the value
        /// reperesents a list of parameters)</param>
        /// <returns>Array of data tables, one data table is returned for each database query in the queries parameter</returns>
        public static DataTable[] ExecuteSqlTransaction(OleDbConnection connection, int timeout, List<KeyValuePair<string, OleDbParameter[]>> queries)
        {
            Log.DebugFormat("executing sql transaction");
            List<DataTable> dataTables = new List<DataTable>();
            // The connection is opened before the transaction starts. It is always closed in the
            // finally block, even when the caller opened it, so one connection cannot run two of
            // these calls inside one outer transaction.
            ensureConnection(connection);
            OleDbTransaction trx = connection.BeginTransaction();
            OleDbCommand lastCommand = null;
            try
            {
                foreach (KeyValuePair<string, OleDbParameter[]> query in queries)
                {
                    OleDbDataAdapter adapter = new OleDbDataAdapter(query.Key, connection);
                    adapter.SelectCommand.Transaction = trx;
                    adapter.SelectCommand.CommandTimeout = timeout;
                    adapter.SelectCommand.CommandType = CommandType.Text;
                    lastCommand = adapter.SelectCommand;
                    // A null parameter array counts as no parameters. The parameters are never
                    // cleared, so the same OleDbParameter objects cannot be reused in another
                    // command within this batch.
                    foreach (OleDbParameter param in (query.Value ?? new OleDbParameter[0]))
                    {
                        adapter.SelectCommand.Parameters.Add(param);
                    }
                    Log.DebugFormat("executing sql: {0}", Command2string(adapter.SelectCommand));
                    DataTable dataTable = new DataTable();
                    // Each query fills its own table, so the result array lines up with the
                    // queries list index by index. A query that returns no rows still adds an
                    // empty table.
                    adapter.Fill(dataTable);
                    dataTables.Add(dataTable);
                }
                trx.Commit();
                Log.DebugFormat("sql transaction completed");
                return dataTables.ToArray();
            }
            catch (Exception ex)
            {
                // Rolls back for any exception, including non-database ones. If Rollback itself
                // throws, that exception replaces the original one and the filtering below is
                // skipped.
                trx.Rollback();
                // lastCommand is null when BeginTransaction succeeded but the first adapter failed
                // before assignment. Command2string then logs "Command is null".
                Log.Error(string.Format("error executing transaction in query command: {0}", Command2string(lastCommand)), ex);
                if (EnableExceptionFilters)
                    throw ParseException(ex);
                throw;
            }
            finally
            {
                CleanUpConnection(connection);
            }
        }

        /// <summary>
        /// Runs all queries in queries as a transaction on the the passed connection (queries run in the order they are in the queries list param).
        /// Queries are only persisted to the database if they all succeed, otherwise an exception is thrown and
        /// the transaction is rolled back.
        /// </summary>
        /// <param name="queries">The queries and their corresponding parameters (a key in the KeyValuePair list reperesents the query and the value
        /// reperesents a list of parameters)</param>
        /// <returns>List of ints representing the result of each query</returns>
        public static int[] ExecuteSqlNonQueryTransaction(OleDbConnection connection, int timeout, List<KeyValuePair<string, OleDbParameter[]>> queries)
        {
            Log.DebugFormat("executing sql transaction");
            List<int> result = new List<int>();
            ensureConnection(connection);
            OleDbTransaction trx = connection.BeginTransaction();
            OleDbCommand lastCommand = null;
            try
            {
                foreach (KeyValuePair<string, OleDbParameter[]> query in queries)
                {
                    OleDbCommand command = new OleDbCommand(query.Key, connection);
                    command.Transaction = trx;
                    command.CommandTimeout = timeout;
                    command.CommandType = CommandType.Text;
                    foreach (OleDbParameter param in (query.Value ?? new OleDbParameter[0]))
                    {
                        command.Parameters.Add(param);
                    }
                    lastCommand = command;
                    Log.DebugFormat("executing sql: {0}", Command2string(command));
                    // Results line up with the queries list. The command is disposed only on
                    // success. After a failure, it is left to the rollback path.
                    result.Add(command.ExecuteNonQuery());
                    // Parameters stay attached after disposal, so reusing a parameter object in a
                    // later query of the same batch fails when it is added again.
                    command.Dispose();
                }

                trx.Commit();
                Log.DebugFormat("sql transaction completed");
                return result.ToArray();
            }

            catch (Exception ex)
            {
                trx.Rollback();
                Log.Error(string.Format("error executing transaction in query command: {0}", Command2string(lastCommand)), ex);
                if (EnableExceptionFilters)
                    throw ParseException(ex);
                throw;
            }
            finally
            {
                CleanUpConnection(connection);
            }
        }

        #region Shorthand functions, for functions that don't need parameters

        /// <summary>
        /// Shorthand method used to run queries without parameters and return their results
        /// </summary>
        /// <param name="connection">The database connectioon</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="query">The query</param>
        /// <returns></returns>
        public static DataSet ExecuteSql(OleDbConnection connection, int timeout, string query)
        {
            // Calls the overload with a list argument because the optional-parameter overload
            // would be ambiguous with this one without it.
            return ExecuteSql(connection, timeout, query, new List<OleDbParameter>());
        }

        /// <summary>
        /// Executes a function on the database
        /// </summary>
        /// <param name="connection">The database connectioon</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="functionname">Name of the procedure</param>
        /// <param name="returnValueType">OleDbType of the procedure return value</param>
        /// <returns></returns>
        public static OleDbParameter ExecuteFunction(OleDbConnection connection, int timeout, string functionname, OleDbType returnValueType)
        {
            // An empty list gives a command that holds only the return value parameter.
            return ExecuteFunction(connection, timeout, functionname, returnValueType, new List<OleDbParameter>(0));
        }

        #endregion

        /// <summary>
        /// Executes a query on a table valued function (a function that returns a table ) on the database to get back the result set
        /// </summary>
        /// <param name="connection">The database connectioon</param>
        /// <param name="timeout">The timeout of the command</param>
        /// <param name="query">Query to run (max size 3999 because of SQL server varchar max size)</param>
        /// <param name="functionparams">Parameters needed to run the function</param>
        /// <returns></returns>
        public static DataSet ExecuteTableValuedFunction(OleDbConnection connection, int timeout, string query, List<OleDbParameter> functionparams)
        {
            // Runs as plain command text, so the query must itself select from the function, for
            // example "SELECT * FROM fn(?)".
            return ExecuteSql(connection, timeout, query, functionparams);
        }

        /// <summary>
        /// Gets a OleDbType given an object
        /// </summary>
        /// <param name="obj">the object to convert</param>
        /// <returns></returns>
        public static OleDbType GetDbType(object obj)
        {
            // Null, DBNull and any unlisted type, such as byte[], all map to IUnknown.
            if (obj == null)
            {
                return OleDbType.IUnknown;
            }
            var type = obj.GetType();

            // An exact type check, so derived or nullable wrappers are never matched. A boxed int?
            // arrives as int and is matched.
            if (type == typeof(String))
            {
                return OleDbType.VarWChar;
            }

            if (type == typeof(bool))
            {
                return OleDbType.Boolean;
            }
            if (type == typeof(short))
            {
                return OleDbType.SmallInt;
            }
            if (type == typeof(int))
            {
                return OleDbType.Integer;
            }
            if (type == typeof(long))
            {
                return OleDbType.BigInt;
            }
            // float is mapped to Decimal rather than Single.
            if (type == typeof(decimal) || type == typeof(float))
            {
                return OleDbType.Decimal;
            }
            if (type == typeof(double))
            {
                return OleDbType.Double;
            }
            if (type == typeof(char))
            {
                return OleDbType.Char;
            }
            // A single byte maps to Binary, not UnsignedTinyInt.
            if (type == typeof(byte))
            {
                return OleDbType.Binary;
            }
            if (type == typeof(DateTime))
            {
                return OleDbType.Date;
            }
            if (type == typeof(Guid))
            {
                return OleDbType.Guid;
            }

            if (type == typeof(DBNull))
            {
                return OleDbType.IUnknown;
            }

            return OleDbType.IUnknown;
        }

        /// <summary>
        /// Converts a return message object into a bool
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private static bool returnMessageParamToBool(OleDbParameter param)
        {
            switch (param.OleDbType)
            {
                case OleDbType.Boolean:
                    // Convert.ToBoolean throws InvalidCastException on DBNull.
                    return System.Convert.ToBoolean(param.Value);
                case OleDbType.VarChar:
                    // Compared with BoolStringValue, ignoring case. Any other text, including
                    // BoolStringValueFalse, yields false. A null Value (DBNull) gives an empty
                    // string and so false. A plain null would throw.
                    return param.Value.ToString().Equals(BoolStringValue, StringComparison.InvariantCultureIgnoreCase);
            }

            throw new Exception("Type " + param.OleDbType.ToString() + " not supported as boolean return type.");
        }

        public static Exception ParseException(Exception ex)
        {
            if (ex is OleDbException)
            {
                foreach (var filter in ExceptionFilters)
                {
                    // Filters are tried in array order and the first match wins. Each pattern is
                    // compiled on every call, and an invalid pattern throws ArgumentException out
                    // of this method.
                    var regex = new Regex(filter);
                    var match = regex.Match(ex.Message);
                    if (match.Success)
                    {
                        // A filter without a "messageforuser" group sends back the original
                        // exception unchanged. With the group, the captured text becomes the new
                        // message and the database exception is kept as the inner exception. The
                        // default pattern makes the group optional, so a bare "ORA-20000:" gives
                        // an empty message.
                        if (regex.GroupNumberFromName("messageforuser") > -1)
                            return new Exception(match.Groups["messageforuser"].Value, ex);
                        else return ex;
                    }
                }
            }
            // Reached for any non-OleDbException, and for an OleDbException that no filter
            // matches. It replaces the cause with a generic message and no inner exception.
            // Callers write "throw ParseException(ex)", but this line throws by itself, so the
            // original error survives only in the log entry made before the call.
            throw new Exception("database access error");

        }

        /// <summary>
        /// Opens a closed connection. An already open connection is used as is.
        /// </summary>
        private static void ensureConnection(OleDbConnection conn)
        {
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        private static string parameters2string(OleDbParameterCollection parameters)
        {
            string parameterString = string.Empty;
            foreach (OleDbParameter p in parameters)
            {
                // Values are written into the log as they are, so parameter contents appear in
                // debug and error logs. DBNull and null both show as empty.
                parameterString += String.Format("{0}={1};", p.ParameterName, p.Value);
            }
            return parameterString;
        }

        public static string Command2string(OleDbCommand command)
        {
            var logString = string.Empty;
            if (command != null)
            {
                logString += "CommandText=" + command.CommandText + ";"
                    + parameters2string(command.Parameters);
            }
            else
            {
                logString += "Command is null";
            }

            return logString;
        }

        #region Conversion routines

        public static class Convert
        {
            public static List<OleDbParameter> ToOleDbParameters(List<DbParameter> sqlparams)
            {
                // Throws ArgumentNullException when the list is null.
                return sqlparams.ConvertAll(ToOleDbParameter);
            }

            public static OleDbParameter ToOleDbParameter(DbParameter sqlparam)
            {
                // Returns null for any DbParameter that is not an OleDbParameter, without
                // throwing. ConvertAll then keeps those nulls in the list.
                return sqlparam as OleDbParameter;
            }

            public static List<DbParameter> ToDbParameters(List<OleDbParameter> sqlparams)
            {
                return sqlparams.ConvertAll(ToDbParameter);
            }

            public static DbParameter ToDbParameter(OleDbParameter sqlparam)
            {
                // An implicit upcast that always succeeds. A null input gives null.
                return sqlparam;
            }
        }

        #endregion

    }
}

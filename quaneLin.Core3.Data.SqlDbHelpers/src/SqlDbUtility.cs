/*
 * Runs SQL Server commands for the repository layer and for direct callers. Most Execute methods
 * build a SqlCommand from text or a stored procedure name plus parameters, log it through
 * command2string, open the connection through ensureConnection, run it, and close the connection
 * in a finally block. Results come back as DataSets, DataTables, row counts or the return-value
 * parameter. The two transaction methods run a list of (command text, parameters) pairs under one
 * SqlTransaction. Failures go through parseException, which turns messages matched by
 * ExceptionFilters into exceptions carrying only the text meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace quaneLin.Core3.Data.SqlDbHelpers
{
    /// <summary>
    /// Every Execute method here closes the passed connection in finally, even if the caller opened
    /// it. The exception is ExecuteSqlReader, which leaves the connection open for the reader until
    /// the reader is closed.
    /// </summary>
    public static class SqlDbUtility
    {
        /// <summary>
        /// The logger is named after SqlDbUtility. Every command is written at debug level and
        /// every failure at error level.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Inside SqlDbUtility the name Convert resolves to this nested class, not to
        /// System.Convert.
        /// </summary>
        public static class Convert
        {
            public static List<SqlParameter> ToSqlParameters(List<DbParameter> sqlparams)
            {
                // Converts each element through ToSqlParameter, so the returned list has the same
                // length and order as the input.
                return sqlparams.ConvertAll(ToSqlParameter);
            }

            public static SqlParameter ToSqlParameter(DbParameter sqlparam)
            {
                // The 'as' cast yields null for a DbParameter that is not a SqlParameter, so the
                // list can hold null entries instead of throwing.
                return sqlparam as SqlParameter;
            }

            public static List<DbParameter> ToDbParameters(List<SqlParameter> sqlparams)
            {
                return sqlparams.ConvertAll(ToDbParameter);
            }

            public static DbParameter ToDbParameter(SqlParameter sqlparam)
            {
                // This is an implicit upcast; the same object is returned.
                return sqlparam;
            }
        }

        /// <summary>
        /// The first pattern that matches a SqlException message wins. With this pattern, a message
        /// "USERMSG:Name taken" produces an exception whose message is "Name taken". Because the
        /// array is public and static, patterns added here apply to every later call in the
        /// process.
        /// </summary>
        public static string[] ExceptionFilters = new string[]{
			@"^USERMSG:(?<messageforuser>.*)?"
		};

        public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
        {
            SqlParameter param = new SqlParameter(paramName, dbType);
            // A parameter whose Value is null counts as not supplied in ADO.NET. Storing
            // DBNull.Value instead makes the server receive SQL NULL.
            if (objValue == null)
            {
                param.IsNullable = true;
                param.Value = DBNull.Value;
            }
            else
            {
                param.Value = objValue;
            }
            return param;
        }

        public static SqlParameter CreateOutputParam(string paramName, SqlDbType dbType, int size = 0)
        {
            // Variable-length types such as varchar need a non-zero size for the output value to
            // come back. The default of 0 only suits fixed-size types.
            return new SqlParameter(paramName, dbType, size) { Direction = ParameterDirection.Output };
        }

        public static void CleanUpConnection(SqlConnection conn)
        {
            // Closing a connection that is already closed does nothing, so this is safe to call
            // from every finally block.
            conn.Close();
        }

        public static void CleanUpConnection(DbDataReader reader)
        {
            // For a reader returned by ExecuteSqlReader, closing the reader also closes its
            // connection, because of CommandBehavior.CloseConnection.
            if (reader != null && !reader.IsClosed)
                reader.Close();
        }

        /// <summary>
        /// The connection is deliberately left open because the returned reader still needs it. The
        /// caller must close the reader, for example with CleanUpConnection(reader), which closes
        /// the connection too; a failed query closes it here.
        /// </summary>
        public static DbDataReader ExecuteSqlReader(SqlConnection connection, int timeout, string query, IEnumerable<SqlParameter> functionparams)
        {
            functionparams = functionparams ?? new List<SqlParameter>();
            SqlCommand command = new SqlCommand(query, connection) { CommandTimeout = timeout, CommandType = CommandType.Text };
            foreach (SqlParameter param in functionparams)
            {
                command.Parameters.Add(param);
            }
            // The log line has the form "CommandText=...;name=value(type);" for each parameter, as
            // produced by command2string.
            log.DebugFormat("executing sql: {0}", command2string(command));
            try
            {
                ensureConnection(connection);
                // CloseConnection ties the connection's lifetime to the reader, since the
                // finally-style cleanup used by the other methods would cut the reader off.
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException ex)
            {
                log.Error("error executing sql", ex);
                CleanUpConnection(connection);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
        }

        /// <summary>
        /// When false, the original SqlException is rethrown without going through parseException.
        /// </summary>
        public static bool EnableExceptionFilters = true;

        /// <summary>
        /// Executes the SQL
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="query">The query.</param>
        /// <param name="functionparams">The functionparams.</param>
        /// <param name="nonquery">if set to <c>true</c> [nonquery].</param>
        /// <param name="scalar">if set to <c>true</c> [scalar].</param>
        /// <returns></returns>
        public static DataSet ExecuteSql(SqlConnection connection, int timeout, string query, IEnumerable<SqlParameter> functionparams, bool nonquery = false, bool scalar = false)
        {
            functionparams = functionparams ?? new List<SqlParameter>();

            try
            {
                SqlCommand command = new SqlCommand(query, connection) { CommandTimeout = timeout, CommandType = CommandType.Text };
                foreach (SqlParameter param in functionparams)
                {
                    command.Parameters.Add(param);
                }
                log.DebugFormat("executing sql: {0}", command2string(command));

                try
                {
                    // ensureConnection leaves an already open connection as it is. The finally
                    // block below still closes it.
                    ensureConnection(connection);
                    DataSet result = new DataSet();
                    if (nonquery)
                    {
                        // The nonquery result is a one-row, one-column table named rowsaffected,
                        // so callers always read Tables[0].Rows[0][0].
                        result.Tables.Add();
                        result.Tables[0].Columns.Add("rowsaffected", typeof(int));
                        DataRow row = result.Tables[0].NewRow();
                        row["rowsaffected"] = command.ExecuteNonQuery();
                        result.Tables[0].Rows.Add(row);
                    }
                    else
                    {
                        if (scalar)
                        {
                            result.Tables.Add();
                            result.Tables[0].Columns.Add("returnvalue", typeof(int));
                            DataRow row = result.Tables[0].NewRow();
                            // ExecuteScalar returns null when the query yields no rows. A DataRow
                            // cannot store null, so DBNull.Value fills the cell instead.
                            row["returnvalue"] = command.ExecuteScalar() ?? DBNull.Value;
                            result.Tables[0].Rows.Add(row);
                        }
                        else
                        {
                            SqlDataAdapter adapter = new SqlDataAdapter(command);
                            // Fill leaves the connection in the state it found it. Because
                            // ensureConnection already opened it, the connection stays open until
                            // the finally block closes it.
                            adapter.Fill(result);
                        }
                    }

                    return result;
                }
                catch (SqlException ex)
                {
                    log.Error("error executing sql", ex);
                    throw EnableExceptionFilters ? parseException(ex) : ex;
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }
        }

        public static int ExecuteSqlNonQuery(SqlConnection connection, int timeout, string query, IEnumerable<SqlParameter> functionparams = null)
        {
            functionparams = functionparams ?? new List<SqlParameter>();

            try
            {
                SqlCommand command = new SqlCommand(query, connection) { CommandTimeout = timeout, CommandType = CommandType.Text };
                foreach (SqlParameter param in functionparams)
                {
                    command.Parameters.Add(param);
                }
                log.DebugFormat("executing sql: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);
                    // The returned value is the driver's affected-row count for the statement.
                    return command.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    log.Error("error executing sql", ex);
                    throw EnableExceptionFilters ? parseException(ex) : ex;
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }
        }

        public static SqlParameter ExecuteFunction(SqlConnection connection, int timeout, string functionname, SqlDbType returnValueType, IEnumerable<SqlParameter> functionparams)
        {
            functionparams = functionparams ?? new List<SqlParameter>();
            // The ReturnValue parameter is added first and is read back after execution; the
            // method returns the parameter itself, so callers take its Value.
            SqlParameter returnValueParam = new SqlParameter("retVal", returnValueType);
            returnValueParam.Direction = ParameterDirection.ReturnValue;
            if (returnValueType == SqlDbType.VarChar)
            {
                // A varchar return value needs an explicit size; 255 is used for it. The size is
                // left unset for every other type.
                returnValueParam.Size = 255;
            }

            try{

	            SqlCommand command = new SqlCommand(functionname, connection) { CommandTimeout = timeout, CommandType = CommandType.StoredProcedure };
	            command.Parameters.Add(returnValueParam);
	            foreach (SqlParameter param in functionparams)
	            {
	                command.Parameters.Add(param);
	            }
	            log.DebugFormat("executing sql function: {0}", command2string(command));
	            try
	            {
	                ensureConnection(connection);
	                // ExecuteScalar is used only to run the procedure; its result is ignored and
	                // the value is taken from returnValueParam.
	                command.ExecuteScalar();
	            }
	            catch (SqlException ex)
	            {
	                log.Error("error executing sql function", ex);
	                throw EnableExceptionFilters ? parseException(ex) : ex;
	            }
            }
            finally
            {
                CleanUpConnection(connection);
            }
            

            // Return and output parameter values are stored on the parameter object, so they
            // remain readable after the finally block has closed the connection.
            log.DebugFormat("sql function returned: {0}", returnValueParam.Value);

            return returnValueParam;
        }
        
        /// <summary>
        /// Executes the function
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="functionname">The functionname.</param>
        /// <param name="functionparams">The functionparams.</param>
        /// <returns></returns>
        public static DataSet ExecuteFunction(SqlConnection connection, int timeout, string functionname, IEnumerable<SqlParameter> functionparams)
        {
            functionparams = functionparams ?? new List<SqlParameter>();
            DataSet result = new DataSet();
            try
            {
	            SqlCommand command = new SqlCommand(functionname, connection) { CommandTimeout = timeout, CommandType = CommandType.StoredProcedure };
	            foreach (SqlParameter param in functionparams)
	            {
	                command.Parameters.Add(param);
	            }
	            log.DebugFormat("executing sql function: {0}", command2string(command));
	            try
	            {
	                ensureConnection(connection);
	                // The first result set is copied into a DataTable before the finally block
	                // closes the connection. Only that table is added to the returned DataSet.
	                SqlDataReader reader = command.ExecuteReader();
	                DataTable table = new DataTable();
	                table.Load(reader);
	                result.Tables.Add(table);
	            }
	            catch (SqlException ex)
	            {
	                log.Error("error executing sql function", ex);
	                throw EnableExceptionFilters ? parseException(ex) : ex;
	            }
        	}
            finally{
                CleanUpConnection(connection);
            }
            
            return result;
        }
                
        /// <summary>
        /// Executes the boolean function.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="functionname">The functionname.</param>
        /// <param name="functionparams">The functionparams.</param>
        /// <param name="retValueType">associated function must return an int or varchar(200)</param>
        /// <returns></returns>        
        public static bool ExecuteBoolFunction(SqlConnection connection, int timeout, string functionname, IEnumerable<SqlParameter> functionparams, SqlDbType retValueType)
        {
            functionparams = functionparams ?? new List<SqlParameter>();
            SqlParameter returnValueParam;
            if (retValueType == SqlDbType.VarChar)
            {
                returnValueParam = new SqlParameter("retVal", SqlDbType.VarChar, 200, ParameterDirection.ReturnValue, false, 0, 0, "retVal", DataRowVersion.Current, null);
            }
            else if (retValueType == SqlDbType.Int)
            {
                returnValueParam = new SqlParameter("retVal", SqlDbType.Int, 10, ParameterDirection.ReturnValue, false, 0, 0, "retVal", DataRowVersion.Current, null);
            }
            else
            {
                // An unsupported type is rejected before any command is built, so the connection
                // is not touched on this path.
                throw new Exception("Type " + retValueType.ToString() + " not supported by this function.");
            }

            try
            {
	            SqlCommand command = new SqlCommand(functionname, connection) { CommandTimeout = timeout, CommandType = CommandType.StoredProcedure };
	            command.Parameters.Add(returnValueParam);
	            foreach (SqlParameter param in functionparams)
	            {
	                command.Parameters.Add(param);
	            }
	            log.DebugFormat("executing sql function: {0}", command2string(command));

	            try
	            {
	                ensureConnection(connection);
	                command.ExecuteScalar();
	            }
	            catch (SqlException ex)
	            {
	                log.Error("error executing sql function", ex);
	                throw EnableExceptionFilters ? parseException(ex) : ex;
	            }
	        }
            finally
            {
                CleanUpConnection(connection);
            }
            
            log.DebugFormat("sql function returned: {0}", returnValueParam.Value);

            // The boolean comes from comparing the return value with BoolIntValues or
            // BoolStringValues.
            return returnMessageParamToBool(returnValueParam);
        }

        /// <summary>
        /// Executes the SQL query transaction
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="queries">The queries.</param>
        /// <returns></returns>
        public static DataTable[] ExecuteSqlTransaction(SqlConnection connection, int timeout, List<KeyValuePair<string, SqlParameter[]>> queries, bool nonquery = false)
        {
            log.DebugFormat("executing sql transaction");
            List<DataTable> results = new List<DataTable>();
            // The connection must be open before BeginTransaction. Every command in the loop joins
            // this one transaction.
            ensureConnection(connection);

            SqlTransaction transaction = connection.BeginTransaction();
            // Declared outside the loop so that the catch block can log the command that failed.
            SqlCommand command = null;
            try
            {
                foreach (KeyValuePair<string, SqlParameter[]> query in queries)
                {
                    command = new SqlCommand(query.Key, connection) { Transaction = transaction, CommandTimeout = timeout, CommandType = CommandType.Text };
                    // A null parameter array is treated as empty.
                    foreach (SqlParameter param in query.Value ?? new SqlParameter[] { })
                    {
                        command.Parameters.Add(param);
                    }
                    log.DebugFormat("executing sql: {0}", command2string(command));
                    DataSet result = new DataSet();
                    if (nonquery)
                    {
                        result.Tables.Add();
                        result.Tables[0].Columns.Add("rowsaffected", typeof(int));
                        DataRow row = result.Tables[0].NewRow();
                        row["rowsaffected"] = command.ExecuteNonQuery();
                        result.Tables[0].Rows.Add(row);
                    }
                    else
                    {
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(result);
                    }
                    // One table is added per query, in the same order as the queries. Three
                    // queries therefore give an array of three tables.
                    results.Add(result.Tables[0]);
                }
                // Commit happens only after every query has succeeded. On a SqlException the
                // rollback undoes every statement already run in the loop.
                transaction.Commit();
            }
            catch (SqlException ex)
            {
                transaction.Rollback();
                log.Error(string.Format("error executing transaction in query command: {0}", command2string(command)), ex);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql transaction completed");
            return results.ToArray();
        }

        public static int[] ExecuteSqlNonQueryTransaction(SqlConnection connection, int timeout, IEnumerable<KeyValuePair<string, SqlParameter[]>> queries)
        {
            log.DebugFormat("executing sql transaction");
            List<int> results = new List<int>();
            ensureConnection(connection);

            SqlTransaction transaction = connection.BeginTransaction();
            SqlCommand command = null;
            try
            {
                foreach (KeyValuePair<string, SqlParameter[]> query in queries)
                {
                    SqlCommand cmd = new SqlCommand(query.Key, connection) { Transaction = transaction, CommandTimeout = timeout, CommandType = CommandType.Text };
                    foreach (SqlParameter param in query.Value ?? new SqlParameter[] { })
                    {
                        cmd.Parameters.Add(param);
                    }
                    // Set before execution so that, if this command throws, the catch block logs
                    // it rather than the previous one.
                    command = cmd;
                    log.DebugFormat("executing sql: {0}", command2string(cmd));
                    // The counts come back in query order. For example, two updates touching 1 and
                    // 3 rows return [1, 3].
                    results.Add(cmd.ExecuteNonQuery());
                    cmd.Dispose();
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // This catch takes any exception, not just SqlException, so any failure rolls back
                // the whole batch.
                transaction.Rollback();
                log.Error(string.Format("error executing transaction in query command: {0}", command2string(command)), ex);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql transaction completed");
            return results.ToArray();
        }

        public static DataSet ExecuteSql(SqlConnection connection, int timeout, string query)
        {
            return ExecuteSql(connection, timeout, query, new List<SqlParameter>(), false, false);
        }

        public static SqlParameter ExecuteFunction(SqlConnection connection, int timeout, string functionname, SqlDbType returnValueType)
        {
            return ExecuteFunction(connection, timeout, functionname, returnValueType, new List<SqlParameter>(0));
        }

        public static DataSet ExecuteTableValuedFunction(SqlConnection connection, int timeout, string query, List<SqlParameter> functionparams)
        {
            // The query runs as a text command through the DataSet fill path of ExecuteSql. The
            // caller's text must therefore select from the function itself.
            return ExecuteSql(connection, timeout, query, functionparams, false, false);
        }

        public static int Loglevel = 0;

        /// <summary>
        /// Maps a CLR value's runtime type to a SqlDbType. Values wrapped as DBNull get nullType,
        /// which lets a caller choose the type used for nulls. For example, getQueries passes
        /// SqlDbType.Int, so a DBNull cell is bound as Int.
        /// </summary>
        public static SqlDbType GetDbType(object obj, SqlDbType nullType = SqlDbType.Udt)
        {
            if (obj == null)
            {
                // A null reference gets Udt whatever nullType is; only DBNull takes nullType.
                return SqlDbType.Udt;
            }
            else
            {
                System.Type type = obj.GetType();
                SqlDbType returntype;
                if (type == typeof(string))
                {
                    returntype = SqlDbType.NVarChar;
                }
                else if (type == typeof(bool))
                {
                    returntype = SqlDbType.Bit;
                }
                else if (type == typeof(System.Int16))
                {
                    returntype = SqlDbType.SmallInt;
                }
                else if (type == typeof(System.Int32))
                {
                    returntype = SqlDbType.Int;
                }
                else if (type == typeof(System.Int64))
                {
                    returntype = SqlDbType.BigInt;
                }
                else if (type == typeof(decimal))
                {
                    returntype = SqlDbType.Decimal;
                }
                else if (type == typeof(float))
                {
                    // Both float and double map to SQL float.
                    returntype = SqlDbType.Float;
                }
                else if (type == typeof(double))
                {
                    returntype = SqlDbType.Float;
                }
                else if (type == typeof(char))
                {
                    returntype = SqlDbType.Char;
                }
                else if (type == typeof(byte))
                {
                    returntype = SqlDbType.Binary;
                }
                else if (type == typeof(DateTime))
                {
                    returntype = SqlDbType.DateTime;
                }
                else if (type == typeof(System.Guid))
                {
                    returntype = SqlDbType.UniqueIdentifier;
                }
                else if (type == typeof(DBNull))
                {
                    returntype = nullType;
                }
                else
                {
                    // Any type not listed above, such as byte[] or TimeSpan, falls back to Udt.
                    returntype = SqlDbType.Udt;
                }
                return returntype;
            }

        }

        private static bool returnMessageParamToBool(SqlParameter param)
        {
            switch (param.SqlDbType)
            {
                case SqlDbType.Int:
                    // The value is parsed from its string form and checked against BoolIntValues.
                    // With the default list { 1 }, a return of 1 gives true and 0 or 2 give false.
                    return BoolIntValues.Contains(int.Parse(param.Value.ToString()));
                case SqlDbType.VarChar:
                    // The comparison lowercases with the invariant culture, so "YES" and "True"
                    // both match the default list.
                    return BoolStringValues.Contains(param.Value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
            throw new Exception("Type " + param.SqlDbType.ToString() + " not supported as boolean return type.");
        }

        /// <summary>
        /// These lists are public and static, so adding a value changes the result of every later
        /// ExecuteBoolFunction call.
        /// </summary>
        public static List<string> BoolStringValues = new List<string> { "true", "yes" };
        public static List<int> BoolIntValues = new List<int> { 1 };

        private static Exception parseException(Exception ex)
        {
            if (ex is SqlException)
            {
                foreach (string exceptionfilter in ExceptionFilters)
                {
                    // A new Regex is built for each filter on each call, so patterns added to
                    // ExceptionFilters at run time are honoured.
                    Regex regex = new Regex(exceptionfilter);
                    Match match = regex.Match(ex.Message);
                    if (match.Success)
                    {
                        // A matching pattern with a messageforuser group yields a new exception
                        // carrying only the captured text, with the SqlException as inner
                        // exception. A matching pattern without that group returns the original
                        // exception.
                        if (regex.GroupNumberFromName("messageforuser") > -1)
                        {
                            return new Exception(match.Groups["messageforuser"].Value, ex);
                        }

                        return ex;
                    }
                }
            }

            // When no filter matches, or the exception is not a SqlException, this method throws
            // the "database access error" wrapper itself, so the caller's throw statement is not
            // reached on this path.
            throw new Exception("database access error", ex);
        }

        private static void ensureConnection(SqlConnection conn)
        {
            // Only the Closed state triggers Open. An already open connection is reused as it is.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        private static string parameters2string(SqlParameterCollection parameters)
        {
            string parameterstext = string.Empty;
            foreach (SqlParameter param in parameters)
            {
                // Each parameter is written as name=value(DbType); for example, an Int parameter
                // @c0 holding 1 becomes "@c0=1(Int32);".
                parameterstext += string.Format("{0}={1}({2});", param.ParameterName, param.Value, param.DbType);
            }
            return parameterstext;
        }

        private static string command2string(SqlCommand command)
        {
            string commandtext = string.Empty;
            // The output for "select @c0" with one Int parameter is "CommandText=select
            // @c0;@c0=1(Int32);".
            commandtext += "CommandText=" + command.CommandText + ";";
            commandtext += parameters2string(command.Parameters);
            return commandtext;
        }
    }
}

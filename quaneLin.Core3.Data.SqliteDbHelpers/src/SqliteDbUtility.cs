/*
 * Runs SQLite commands for callers that pass in a connection, a timeout, SQL text and parameters.
 * Each execution builds a text command, logs its text and parameter values, opens the connection
 * if closed, runs it and closes the connection in a finally block; the reader and
 * extension-loading paths leave it open. A SQLiteException is logged and rethrown either as is or
 * through regex filters that can swap it for a message meant for users. Transaction helpers run a
 * list of (sql, parameters) pairs on one transaction, committing after the last one and rolling
 * back on any failure. Conversion helpers move parameter lists between SQLiteParameter and
 * DbParameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Data.Common;

namespace quaneLin.Core3.Data.SqlDbHelpers
{
    /// <summary>
    /// Stateless apart from the public static settings below, which apply to every caller in the
    /// process.
    /// </summary>
    public static class SqliteDbUtility
    {
        #region Command parameter creation
        /// <summary>
        /// A C# null value becomes DBNull.Value so the parameter is sent as SQL NULL.
        /// </summary>
        public static SQLiteParameter CreateInputParam(string paramName, DbType dbType, object objValue)
        {
            SQLiteParameter retval = new SQLiteParameter(paramName, dbType);

            if (objValue == null)
            {
                retval.IsNullable = true;
                retval.Value = System.DBNull.Value;
                return retval;
            }
            retval.Value = objValue;
            return retval;
        }
        /// <summary>
        /// Creates a parameter marked as output with no value set.
        /// </summary>
        public static SQLiteParameter CreateOutputParam(string paramName, DbType dbType)
        {
            SQLiteParameter retval = new SQLiteParameter(paramName, dbType);
            retval.Direction = ParameterDirection.Output;

            return retval;
        }
        #endregion
        #region Helpers for exeptions
        /// <summary>
        /// Regex patterns tried in order against the message of each SQLiteException; empty by
        /// default.
        /// </summary>
        public static string[] ExceptionFilters = new string[] { };
        /// <summary>
        /// When false, exceptions are rethrown as caught; when true they pass through
        /// parseException.
        /// </summary>
        public static bool EnableExceptionFilters = true;

        public static int Loglevel = 0;
        /// <summary>
        /// Lowercase words that ExecuteBoolFunction treats as true; every other string means false.
        /// </summary>
        public static List<String> BoolStringValues = new List<string>(new string[] { "true", "yes" });

        #endregion
        #region Connection cleanup
        /// <summary>
        /// Closes the connection; called in finally blocks so each execution leaves the connection
        /// closed.
        /// </summary>
        public static void CleanUpConnection(SQLiteConnection conn)
        {
            conn.Close();
        }


        /// <summary>
        /// Closes a reader only if it is still open, so calling it twice is harmless.
        /// </summary>
        public static void CleanUpConnection(DbDataReader reader)
        {
            if (reader != null && !reader.IsClosed) reader.Close();
        }

        #endregion

        #region ExecuteSqlReader
        /// <summary>
        /// Returns an open reader, so the connection is not closed here; the caller must close the
        /// reader and then the connection.
        /// </summary>
        public static DbDataReader ExecuteSqlReader(SQLiteConnection connection, int timeout, string query, List<SQLiteParameter> functionparams)
        {
            functionparams = functionparams ?? new List<SQLiteParameter>();
            SQLiteCommand command = null;
            try
            {
                command = new SQLiteCommand(query, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                // The logged text includes every parameter value, not just the SQL.
                log.DebugFormat("executing sql: {0}", command2string(command));

                ensureConnection(connection);
                return command.ExecuteReader();
            }
            catch (SQLiteException ex)
            {
                log.Error("error executing sql", ex);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
        }
        #endregion
        #region Execute sql and table valued functions
        /// <summary>
        /// With nonquery false the command is filled into a DataSet with one table per result set;
        /// with nonquery true the DataSet has one table, one row and an Int32 column rowsaffected.
        /// </summary>
        public static System.Data.DataSet ExecuteSql(SQLiteConnection connection, int timeout, string query, List<SQLiteParameter> functionparams = null, bool nonquery = false)
        {
            functionparams = functionparams ?? new List<SQLiteParameter>();
            try
            {
                // The caller's parameter objects are added directly to this command.
                var command = new SQLiteCommand(query, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql: {0}", command2string(command));
                try
                {
                    // Opens the connection only if it is closed; the outer finally closes it
                    // whether the command succeeds or fails.
                    ensureConnection(connection);
                    var retval = new System.Data.DataSet();

                    if (nonquery)
                    {
                        retval.Tables.Add();
                        retval.Tables[0].Columns.Add("rowsaffected", typeof(Int32));
                        var r = retval.Tables[0].NewRow();
                        r["rowsaffected"] = command.ExecuteNonQuery();
                        retval.Tables[0].Rows.Add(r);
                    }
                    else
                    {
                        var adapter = new SQLiteDataAdapter(command);
                        adapter.Fill(retval);
                    }

                    return retval;
                }
                catch (SQLiteException ex)
                {
                    log.Error("error executing sql", ex);
                    throw EnableExceptionFilters ? parseException(ex) : ex;
                }
            }
            finally
            {
                // Runs on success and failure alike, so the connection is closed after every call.
                CleanUpConnection(connection);
            }
        }
        /// <summary>
        /// Returns the number of rows changed by the statement and closes the connection
        /// afterwards.
        /// </summary>
        public static int ExecuteSqlNonQuery(SQLiteConnection connection, int timeout, string query, List<SQLiteParameter> functionparams = null)
        {
            functionparams = functionparams ?? new List<SQLiteParameter>();

            try
            {
                var command = new SQLiteCommand(query, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);
                    int rowsaffected = command.ExecuteNonQuery();
                    log.DebugFormat("sql completed with {0} rows affected", rowsaffected);

                    return rowsaffected;
                }
                catch (SQLiteException ex)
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

        /// <summary>
        /// The retVal parameter goes into the returned object; its Value is the first column of the
        /// first row of the command's result.
        /// </summary>
        public static SQLiteParameter ExecuteFunction(SQLiteConnection connection, int timeout
            , string functionname, DbType returnValueType, List<SQLiteParameter> functionparams)
        {
            functionparams = functionparams ?? new List<SQLiteParameter>();

            //parameter for function return value
            SQLiteParameter retvalparameter = new SQLiteParameter("retVal", returnValueType);
            // Strings get a size of 255 on the returned parameter.
            if (returnValueType == DbType.String)
            {
                retvalparameter.Size = 255;
            }

            try
            {
                // SQLite runs text commands only: functionname is the select that calls the
                // function, and its first value is the return value.
                var command = new SQLiteCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;

                command.Parameters.Add(retvalparameter);

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql function: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);
                    // ExecuteScalar returns only the first column of the first row; any other
                    // result rows are ignored.
                    retvalparameter.Value = command.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error("error executing sql function", ex);
                    throw EnableExceptionFilters ? parseException(ex) : ex;
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql function returned: {0}", retvalparameter.Value);
            return retvalparameter;
        }

        /// <summary>
        /// Only a string-typed return is accepted; any other DbType throws before the command is
        /// built.
        /// </summary>
        public static bool ExecuteBoolFunction(SQLiteConnection connection, int timeout
            , string functionname, List<SQLiteParameter> functionparams, DbType retValueType)
        {
            functionparams = functionparams ?? new List<SQLiteParameter>();

            SQLiteParameter retval;
            if (retValueType == DbType.String)
            {
                retval = new SQLiteParameter("retVal", DbType.String, 200, ParameterDirection.Input, false, 0, 0, "retVal", DataRowVersion.Current, null);
            }
            else
            {
                throw new Exception("Type " + retValueType.ToString() + " not supported by this function.");
            }

            try
            {
                var command = new SQLiteCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.Text;

                command.Parameters.Add(retval);

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql function: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);
                    // The scalar result is stored in the parameter and then read as a boolean by
                    // returnMessageParamToBool.
                    retval.Value = command.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    log.Error("error executing sql function", ex);
                    throw EnableExceptionFilters ? parseException(ex) : ex;
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql function returned: {0}", retval.Value);
            return returnMessageParamToBool(retval);
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Lowercases the value in the invariant culture and looks it up in BoolStringValues, so
        /// YES gives true and 1 gives false.
        /// </summary>
        private static bool returnMessageParamToBool(SQLiteParameter param)
        {
            if (param.DbType == DbType.String)
            {
                return BoolStringValues.Contains(param.Value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
            else
            {
                throw new Exception("Type " + param.DbType.ToString() + " not supported as boolean return type.");
            }
        }

        /// <summary>
        /// Returns the exception to throw when a filter matches and otherwise throws a generic one
        /// itself, so a call site written as throw parseException(ex) still throws in every case.
        /// </summary>
        private static Exception parseException(Exception ex)
        {
            //try to apply filters
            if (ex is SQLiteException)
            {
                // The first matching pattern decides; later patterns are not tried.
                foreach (var filter in ExceptionFilters)
                {
                    var re = new System.Text.RegularExpressions.Regex(filter);
                    var m = re.Match(ex.Message);
                    if (m.Success)
                    {
                        // A pattern with a group named messageforuser replaces the message with
                        // that group's text and keeps the original as inner exception; a match
                        // without that group returns the original exception.
                        if (re.GroupNumberFromName("messageforuser") > -1)
                            return new Exception(m.Groups["messageforuser"].Value, ex);
                        else
                            return ex;
                    }
                }
            }

            //throw generic db access exception 
            throw new Exception("database access error", ex);
        }

        /// <summary>
        /// Only a Closed connection is opened; a connection in any other state is left as it is.
        /// </summary>
        private static void ensureConnection(SQLiteConnection conn)
        {
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        /// <summary>
        /// Writes each parameter as name=value; with a semicolon after each pair.
        /// </summary>
        private static string parameters2string(SQLiteParameterCollection parameters)
        {
            string retval = string.Empty;
            foreach (SQLiteParameter p in parameters)
            {
                retval += string.Format("{0}={1};", p.ParameterName, p.Value);
            }

            return retval;
        }

        private static string command2string(SQLiteCommand command)
        {
            string retval = string.Empty;
            if (command != null)
            {
                retval += "CommandText=" + command.CommandText + ";"
                    + parameters2string(command.Parameters);
            }
            else
            {
                retval += "Command is null";
            }

            return retval;
        }


        #endregion

        #region Transactions
        /// <summary>
        /// All queries share one transaction on the same connection and run in list order; each
        /// query's result becomes one DataTable in the returned array.
        /// </summary>
        public static System.Data.DataTable[] ExecuteSqlTransaction(SQLiteConnection connection, int timeout, List<KeyValuePair<string, SQLiteParameter[]>> queries)
        {
            log.DebugFormat("executing sql transaction");

            List<System.Data.DataTable> retval = new List<System.Data.DataTable>();
            // The connection must be open before BeginTransaction can start.
            ensureConnection(connection);
            var transaction = connection.BeginTransaction();
            SQLiteCommand command = null;
            try
            {
                foreach (var query in queries)
                {
                    var c = new SQLiteCommand(query.Key, connection);
                    c.CommandTimeout = timeout;
                    c.CommandType = CommandType.Text;
                    // Remembers the current command so the error log can show which query failed.
                    command = c;

                    // A null parameter array is treated as no parameters.
                    foreach (var param in query.Value ?? new SQLiteParameter[] { })
                    {
                        c.Parameters.Add(param);
                    }
                    log.DebugFormat("executing sql: {0}", command2string(c));
                    var dt = new System.Data.DataTable();
                    var adapter = new SQLiteDataAdapter(c);
                    adapter.Fill(dt);
                    retval.Add(dt);
                }
                // Commit happens only after every query has run, so either all changes are kept or
                // none.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any exception, not only SQLiteException, rolls back everything done so far in
                // this transaction.
                transaction.Rollback();
                log.Error(string.Format("error executing transaction in query command: {0}", command2string(command)), ex);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
            finally
            {
                // The connection is closed after commit or rollback.
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql transaction completed");

            return retval.ToArray();
        }

        /// <summary>
        /// Same flow as ExecuteSqlTransaction but returns the affected-row count of each statement
        /// in order; an empty query list commits nothing and returns an empty array.
        /// </summary>
        public static int[] ExecuteSqlNonQueryTransaction(SQLiteConnection connection, int timeout, List<KeyValuePair<string, SQLiteParameter[]>> queries)
        {
            log.DebugFormat("executing sql transaction");

            List<int> retval = new List<int>();
            ensureConnection(connection);
            var transaction = connection.BeginTransaction();
            SQLiteCommand cmd = null;
            try
            {
                foreach (var query in queries)
                {
                    var command = new SQLiteCommand(query.Key, connection);
                    command.CommandTimeout = timeout;
                    command.CommandType = CommandType.Text;

                    foreach (var param in query.Value ?? new SQLiteParameter[] { })
                    {
                        command.Parameters.Add(param);
                    }

                    // Assigned after the parameters are added, so the error log refers to the last
                    // command that had its parameters set.
                    cmd = command;
                    log.DebugFormat("executing sql: {0}", command2string(command));
                    retval.Add(command.ExecuteNonQuery());
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                log.Error(string.Format("error executing transaction in query command: {0}", command2string(cmd)), ex);
                throw EnableExceptionFilters ? parseException(ex) : ex;
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql transaction completed");

            return retval.ToArray();
        }
        #endregion

        #region Convert SqlServer tablevalued functions to SQLite alternatives
        /// <summary>
        /// Shortcut that runs a query with no parameters and returns its result tables.
        /// </summary>
        public static System.Data.DataSet ExecuteSql(SQLiteConnection connection, int timeout, string query)
        {
            return ExecuteSql(connection, timeout, query, new List<SQLiteParameter>(), false);
        }

        public static SQLiteParameter ExecuteFunction(SQLiteConnection connection, int timeout
            , string functionname, DbType returnValueType)
        {
            return ExecuteFunction(connection, timeout, functionname, returnValueType, new List<SQLiteParameter>(0));
        }

        /// <summary>
        /// Table-valued functions are run as plain SQL text, the same as ExecuteSql.
        /// </summary>
        public static System.Data.DataSet ExecuteTableValuedFunction(SQLiteConnection connection, int timeout, string query, List<SQLiteParameter> functionparams)
        {
            return ExecuteSql(connection, timeout, query, functionparams, false);
        }
        #endregion

        #region Extensions

        /// <summary>
        /// Loads each library path through load_extension with the path bound as a parameter; the
        /// connection is left open on success and closed on failure.
        /// </summary>
        public static void LoadExtensions(SQLiteConnection connection, params string[] dllsPath)
        {
            try
            {
                ensureConnection(connection);
                using (var cmd = connection.CreateCommand())
                {
                    // One command is reused, with its parameters cleared before each path.
                    foreach (var dllpath in dllsPath)
                    {
                        cmd.CommandText = "select load_extension(@dllpath)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@dllpath", dllpath);
                        cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                // Closes the connection before rethrowing so a failed load does not leave it open.
                CleanUpConnection(connection);
                throw ex;
            }
        }

        public static void LoadSpatialite(SQLiteConnection connection, string dllFolder)
        {
            // Combines the folder with a fixed library file name.
            var dlls = new string[] { System.IO.Path.Combine(dllFolder, "libspatialite-2.dll") };
            LoadExtensions(connection, dlls);
        }

        #endregion

        #region Conversion methods
        /// <summary>
        /// Inside SqliteDbUtility the name Convert refers to this nested class, not System.Convert.
        /// </summary>
        public static class Convert
        {
            public static List<SQLiteParameter> ToSqliteParameters(List<DbParameter> sqlparams)
            {
                // Converts each element by cast; the list keeps its length and order.
                return sqlparams.ConvertAll(new Converter<DbParameter, SQLiteParameter>(ToSqliteParameters));
            }
            public static SQLiteParameter ToSqliteParameters(DbParameter sqlparam)
            {
                // A DbParameter that is not a SQLiteParameter becomes null rather than throwing.
                return sqlparam as SQLiteParameter;
            }

            public static List<DbParameter> ToDbParameters(List<SQLiteParameter> sqlparams)
            {
                return sqlparams.ConvertAll(new Converter<SQLiteParameter, DbParameter>(ToDbParameter));
            }
            public static DbParameter ToDbParameter(SQLiteParameter sqlparam)
            {
                // SQLiteParameter derives from DbParameter, so the same object is returned as its
                // base type.
                return sqlparam;
            }
        }
        #endregion

        #region Logging
        /// <summary>
        /// One log4net logger named after this class is used by every method here.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}

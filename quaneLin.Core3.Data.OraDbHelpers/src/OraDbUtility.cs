using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Oracle.DataAccess.Client;
using log4net;

namespace quaneLin.Core3.Data.OraDbHelpers
{
    /// <summary>
    /// A static class containing various utility methods for running Oracle procedures and querys.
    /// </summary>
    public static class OraDbUtility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Error message filters, each must specify a named matching group called messageforuser - if this group is present in a match, 
        /// the exception consists of the ora-error and the value of the messageforuser matching group.
        /// Default filter is intended for raise_application_error usage - normally with constant error designations such as -20000
        /// e.g. -20000:"This is the error message for the user";
        /// Users should feel free to add additional filters for error messages of choice.
        /// </summary>
        public static string[] ExceptionFilters = new string[] { @"^ORA-20000:(?<messageforuser>.*)?" };

        /// <summary>
        /// To turn off error message parsing entirely, and just throw the oracle exception for the unhandled database access exception
        /// handling mechanism set this to false.
        /// </summary>
        public static bool EnableExceptionFilters = true;

        /// <summary>
        /// DEPRECATED
        /// </summary>
        public static int Loglevel = 0;

        /// <summary>
        /// Used to determine whether functions returning boolean values are considered true or false - compared case insensitve to this value
        /// default is "true".
        /// </summary>
        public static string BoolStringValue = "true";

        /// <summary>
        /// Utility class to create an input parameter
        /// </summary>
        /// <param name="paramName">Parameter name to use</param>
        /// <param name="dbType">Database type</param>
        /// <param name="objValue">Value to use</param>
        /// <returns>Constructed OracleParameter with input direction</returns>
        public static OracleParameter CreateInputParam(string paramName, OracleDbType dbType, object objValue)
        {
            OracleParameter param = new OracleParameter(paramName, dbType);
            if (objValue == null)
            {
                // Null is mapped to DBNull because a parameter whose Value is null is not sent as
                // SQL NULL.
                param.IsNullable = true;
                param.Value = System.DBNull.Value;
            }
            else
            {
                param.Value = objValue;
            }
            return param;
        }

        /// <summary>
        /// Utility to create an output parameter
        /// </summary>
        /// <param name="paramName">Parameter name to use</param>
        /// <param name="dbType">Database type</param>
        /// <returns>Constructed OracleParameter with output direction</returns>
        public static OracleParameter CreateOutputParam(string paramName, OracleDbType dbType)
        {
            OracleParameter param = new OracleParameter(paramName, dbType);
            // No Size is set, so a variable-length output type such as Varchar2 needs its Size set
            // by the caller before execution.
            param.Direction = ParameterDirection.Output;
            return param;
        }

        /// <summary>
        /// Utility to clean up connections.       
        /// </summary>
        /// <param name="conn"></param>
        public static void CleanUpConnection(OracleConnection conn)
        {
            conn.Close();
        }

        /// <summary>
        /// Utility to clean up readers.       
        /// </summary>
        /// <param name="reader"></param>
        public static void CleanUpConnection(DbDataReader reader)
        {
            // The null and IsClosed checks make calling this more than once harmless. The
            // connection overload above has no null check.
            if (reader != null && !reader.IsClosed)
            {
                reader.Close();
            }
        }

        /// <summary>
        /// actual execution function for sql queries, generalizes logic for use by other methods in this class.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="timeout"></param>
        /// <param name="query"></param>
        /// <param name="functionparams"></param>
        /// <returns></returns>
        public static DbDataReader ExecuteSqlReader(OracleConnection connection, int timeout, string query, List<OracleParameter> functionparams)
        {
            OracleCommand sqlcommand = new OracleCommand(query, connection);
            sqlcommand.CommandTimeout = timeout;
            sqlcommand.CommandType = CommandType.Text;

            // The parameters are added to the command, and an OracleParameter can belong to only
            // one command, so the same list cannot be reused while this command still holds them.
            foreach (var param in functionparams)
            {
                sqlcommand.Parameters.Add(param);
            }

            log.DebugFormat("executing sql: {0}", command2string(sqlcommand));

            try
            {
                ensureConnection(connection);
                // The connection is not closed here, unlike the DataSet and function helpers,
                // because the returned reader still needs it open. The caller owns both the reader
                // and the connection.
                return sqlcommand.ExecuteReader();
            }
            catch (OracleException oraEx)
            {
                log.Error("error executing sql", oraEx);
                // "throw" with a conditional expression raises either the filtered exception or
                // the original one. When no filter matches, parseException throws its own
                // exception before this throw is reached.
                throw EnableExceptionFilters ? parseException(oraEx) : oraEx;
            }
        }

        /// <summary>
        /// actual execution function for sql queries, generalizes logic for use by other methods in this class.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="timeout"></param>
        /// <param name="query"></param>
        /// <param name="functionparams"></param>
        /// <returns></returns>
        public static DataSet ExecuteSql(OracleConnection connection, int timeout, string query, List<OracleParameter> functionparams)
        {
            try
            {
                OracleCommand sqlcommand = new OracleCommand(query, connection);
                sqlcommand.CommandTimeout = timeout;
                sqlcommand.CommandType = CommandType.Text;

                foreach (var param in functionparams)
                {
                    sqlcommand.Parameters.Add(param);
                }

                log.DebugFormat("executing sql: {0}", command2string(sqlcommand));

                try
                {
                    ensureConnection(connection);

                    DataSet ds = new DataSet();
                    OracleDataAdapter adapter = new OracleDataAdapter(sqlcommand);
                    adapter.Fill(ds);

                    return ds;
                }
                catch (OracleException oraEx)
                {
                    log.Error("error executing sql", oraEx);
                    throw EnableExceptionFilters ? parseException(oraEx) : oraEx;
                }
            }
            finally
            {
                // This closes the connection even when the caller opened it beforehand, so a
                // connection shared across several calls has to be reopened, which
                // ensureConnection does on the next call.
                CleanUpConnection(connection);
            }
        }

        /// <summary>
        /// actual execution function for database functions, generalizes logic for use by other methods in this class.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="timeout"></param>
        /// <param name="functionname"></param>
        /// <param name="returnValueType"></param>
        /// <param name="functionparams"></param>
        /// <returns></returns>
        public static OracleParameter ExecuteFunction(OracleConnection connection, int timeout, string functionname, OracleDbType returnValueType, List<OracleParameter> functionparams)
        {
            OracleParameter RetValParameter = new OracleParameter("retVal", returnValueType);
            RetValParameter.Direction = ParameterDirection.ReturnValue;

            // A Varchar2 return value is capped at 255 characters. A function returning a longer
            // string fails at execution time instead of being truncated silently.
            if (returnValueType == OracleDbType.Varchar2)
            {
                // Other types keep the provider's default size, which covers fixed-size types such
                // as numbers and dates.
                RetValParameter.Size = 255;
            }

            try
            {
                OracleCommand command = new OracleCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.StoredProcedure;
                // The return value parameter is added before any inputs because ODP.NET binds by
                // position by default, and a function's return value has to come first.
                command.Parameters.Add(RetValParameter);

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql function: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);

                    command.ExecuteScalar();
                }
                catch (OracleException oraEx)
                {
                    log.Error("error executing sql function", oraEx);
                    throw EnableExceptionFilters ? parseException(oraEx) : oraEx;
                }
            }
            finally
            {
                // The return parameter is read after the close. This works because its value is
                // copied into the parameter during ExecuteScalar.
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql function returned: {0}", RetValParameter.Value);

            return RetValParameter;
        }

        /// <summary>
        /// actual execution function for database functions, generalizes logic for use by other methods in this class.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="timeout"></param>
        /// <param name="functionname"></param>
        /// <param name="functionparams"></param>
        /// <param name="retValueType"></param>
        /// <returns></returns>
        public static bool ExecuteBoolFunction(OracleConnection connection, int timeout, string functionname, List<OracleParameter> functionparams, OracleDbType retValueType)
        {
            OracleParameter RetValParameter;

            if (retValueType == OracleDbType.Varchar2)
            {
                // Only Varchar2 is accepted, and its size is 200, not the 255 used by
                // ExecuteFunction. The other arguments make this a non-nullable ReturnValue with
                // no precision or scale.
                RetValParameter = new OracleParameter("retVal", OracleDbType.Varchar2, 200, ParameterDirection.ReturnValue, false, 0, 0, "retVal",
                    DataRowVersion.Current, null);
            }
            else
            {
                // The type check runs before any command is built, so an unsupported type never
                // opens or closes the connection.
                throw new Exception(string.Format("Type {0} not supported by this function.", retValueType.ToString()));
            }

            try
            {
                OracleCommand command = new OracleCommand(functionname, connection);
                command.CommandTimeout = timeout;
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(RetValParameter);

                foreach (var param in functionparams)
                {
                    command.Parameters.Add(param);
                }

                log.DebugFormat("executing sql function: {0}", command2string(command));

                try
                {
                    ensureConnection(connection);

                    command.ExecuteScalar();
                }
                catch (OracleException oraEx)
                {
                    log.Error("error executing sql function", oraEx);
                    throw EnableExceptionFilters ? parseException(oraEx) : oraEx;
                }
            }
            finally
            {
                CleanUpConnection(connection);
            }

            log.DebugFormat("sql function returned: {0}", RetValParameter.Value);

            return returnMessageParamToBool(RetValParameter);
        }

        #region "very basic functions, use at own risk"

        /// <summary>
        /// Executes an SQL statement.
        /// </summary>
        /// <param name="connection">Database connection object.</param>
        /// <param name="timeout">Database command timeout</param>
        /// <param name="query">SQL String</param>
        /// <returns>Database Dataset</returns>
        public static DataSet ExecuteSql(OracleConnection connection, int timeout, string query)
        {
            return ExecuteSql(connection, timeout, query, new List<OracleParameter>());
        }

        /// <summary>
        /// Executes a Oracle function
        /// </summary>
        /// <param name="connection">Database connection object.</param>
        /// <param name="timeout">Database command timeout</param>
        /// <returns></returns>
        public static OracleParameter ExecuteFunction(OracleConnection connection, int timeout, string functionname, OracleDbType returnValueType)
        {
            return ExecuteFunction(connection, timeout, functionname, returnValueType, new List<OracleParameter>(0));
        }

        #endregion

        #region "table valued function helpers"

        /// <summary>
        /// Executes a Table Valued SQL function
        /// </summary>
        /// <param name="connection">Database connection object.</param>
        /// <param name="timeout">Database command timeout</param>
        /// <param name="query">SQL String selecting from the table valued function.</param>
        /// <param name="functionparams">Parameters to pass to the function.</param>
        /// <returns>Output dataset.</returns>
        public static DataSet ExecuteTableValuedFunction(OracleConnection connection, int timeout, string query, List<OracleParameter> functionparams)
        {
            return ExecuteSql(connection, timeout, query, functionparams);
        }

        #endregion

        #region "private helper functions"

        private static bool returnMessageParamToBool(OracleParameter param)
        {
            if (param.OracleDbType == OracleDbType.Varchar2)
            {
                // A database null reaches here as DBNull, whose ToString is empty, so it counts as
                // false unless BoolStringValue is itself set to match it.
                return param.Value.ToString().Equals(BoolStringValue, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                throw new Exception(string.Format("Type {0} not supported as boolean return type.", param.OracleDbType.ToString()));
            }
        }

        private static Exception parseException(OracleException ex)
        {

            // Filters are tried in array order and the first match wins, so a broad pattern placed
            // early hides the more specific ones after it.
            foreach (string filter in ExceptionFilters)
            {
                // Each call compiles every filter again, so a malformed pattern in
                // ExceptionFilters raises ArgumentException here, in place of the database error.
                Regex r = new Regex(filter);
                Match m = r.Match(ex.Message);
                if (m.Success)
                {
                    // GroupNumberFromName returns -1 for a name the pattern does not define, so
                    // this checks the pattern itself, not whether the group captured anything in
                    // this match.
                    if (r.GroupNumberFromName("messageforuser") > -1)
                    {
                        // With the default filter, "ORA-20000: Customer not found" gives "
                        // Customer not found", including the leading space. An empty capture gives
                        // an empty message.
                        return new Exception(m.Groups["messageforuser"].Value, ex);
                    }
                    else
                    {
                        // A filter that matches but has no messageforuser group hands back the
                        // original OracleException unchanged, so the caller rethrows it as is.
                        return ex;
                    }
                }
            }

            // When no filter matches, this line throws rather than returns, so the calling "throw
            // parseException(...)" never runs and the original OracleException is kept only as the
            // inner exception of "database access error".
            throw new Exception("database access error", ex);
        }

        private static void ensureConnection(OracleConnection conn)
        {
            // Only Closed triggers Open. A Broken connection is passed on unchanged, and the
            // command then fails with an OracleException.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        private static string parameters2string(OracleParameterCollection parameters)
        {
            string outputsql = string.Empty;

            foreach (OracleParameter param in parameters)
            {
                // Parameter values are written in plain text into the debug log, so anything
                // passed as a parameter appears in the log whenever debug logging is on.
                outputsql += string.Format("{0}={1};", param.ParameterName, param.Value);
            }

            return outputsql;
        }

        private static string command2string(OracleCommand command)
        {
            string outputsql = string.Empty;

            // The format is "CommandText=<text>;name=value;..." so for "pkg.f" with id=5 the log
            // line reads "CommandText=pkg.f;retVal=;id=5;", where the return value is still empty
            // before the call runs.
            outputsql += "CommandText=" + command.CommandText + ";" + parameters2string(command.Parameters);

            return outputsql;
        }

        #endregion
    }
}

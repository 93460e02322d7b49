/*
 * Answers the two read-only role queries that ASP.NET role management asks of a provider, against
 * a SQL Server database of users, groups and memberships. Initialize validates the provider
 * configuration and stores the connection string, command timeout and application name. It then
 * registers two T-SQL texts under fixed keys, so it must run before GetRolesForUser or
 * IsUserInRole. Each query method looks up its text, builds a SqlCommand on a fresh connection and
 * binds named parameters. It closes the reader and connection in finally blocks.
 */
namespace quanelin.Core3.Web.Providers {
    using System;
    using System.Configuration.Provider;
    using System.Data;
    using System.Web.Security;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.Configuration;
    using System.Security.Permissions;
    using System.Text;
    using System.Security.Principal;
    using quaneLin.Core3.Data.SqlDbHelpers;

    public class SqlWcmdRoleProvider : RoleProvider
    {
        private string _AppName;
        private int _CommandTimeout;
        /// <summary>
        /// Filled only by Initialize, keyed "getRolesForUser" and "isUserInRole"; before that the
        /// indexer returns null for either key.
        /// </summary>
        private NameValueCollection sqlCommandTexts = new NameValueCollection();

        private string _sqlConnectionString;

        /// <summary>
        /// A new SqlConnection for every call, as the one provider instance serves concurrent
        /// requests. Every query closes it in its finally block, so pooling can reclaim it.
        /// </summary>
        private SqlConnection connection
        {
            get
            {
                return new SqlConnection(_sqlConnectionString);
            }
        }

        private int CommandTimeout => _CommandTimeout;

        public override string ApplicationName
        {
            [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
            get
            {
                return _AppName;
            }
            set
            {
                _AppName = value;
                if ((_AppName.Length > 256))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
                }
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if ((config == null))
            {
                throw new ArgumentNullException("config");
            }

            if (String.IsNullOrEmpty(name))
            {
                name = "SqlWcmdRoleProvider";
            }

            // Remove comes before Add because NameValueCollection.Add appends to an existing key
            // rather than replacing it, so an empty description would otherwise hold two values.
            if ((String.IsNullOrEmpty(config["description"])))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("SqlWcmdRoleProvider_description"));
            }

            // The base provider takes its name and description here, before this class reads its
            // own keys.
            base.Initialize(name, config);

            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);
            _AppName = config["applicationName"];

            if ((String.IsNullOrEmpty(_AppName)))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }

            // The limit is 256 characters, so a 257-character name from config or from the default
            // throws.
            if ((_AppName.Length > 256))
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }

            // Every key this provider understands is removed, so any entry still present after
            // this point is unrecognised.
            config.Remove("connectionString");
            config.Remove("connectionStringName");
            config.Remove("applicationName");
            config.Remove("commandTimeout");

            // Only the first leftover key is reported, and a leftover entry whose key is null or
            // empty passes silently.
            if ((config.Count > 0))
            {
                string _key = config.GetKey(0);

                if ((!String.IsNullOrEmpty(_key)))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { _key }));
                }
            }
            // Unlike the OLE DB variant, this matches only USER_NAME, not DOMAINUSER. It uses
            // plain equality, so whether case matters depends on the column's collation.
            // Parameters bind by name, so @UserName must match the name given in GetRolesForUser.
            sqlCommandTexts.Add("getRolesForUser", @"
                SELECT GRP_NAME FROM TBLUSERGROUP,TBLUSER,TBLUSERGROUP_USER
                    WHERE USER_NAME = @UserName 
                    AND TBLUSER.USER_ID = TBLUSERGROUP_USER.USER_ID
                    AND TBLUSERGROUP_USER.GRP_ID = TBLUSERGROUP.GRP_ID
            ");

            // count(*) always returns a single row, and both @UserName and @RoleName are bound by
            // name, so the order of the Adds does not matter.
            sqlCommandTexts.Add("isUserInRole", @"
                SELECT count(*) FROM TBLUSERGROUP,TBLUSER,TBLUSERGROUP_USER
                    WHERE USER_NAME = @UserName AND GRP_NAME = @RoleName
                    AND TBLUSER.USER_ID = TBLUSERGROUP_USER.USER_ID
                    AND TBLUSERGROUP_USER.GRP_ID = TBLUSERGROUP.GRP_ID
            ");
        }

        public override string[] GetRolesForUser(string username)
        {
            // An empty username returns an empty array without opening a connection, while a null
            // username throws on .Length.
            if ((username.Length < 1))
            {
                return new string[0];
            }

            SqlCommand _dbCommand;
            SqlDataReader _reader;
            SqlConnection _dbConnection = connection;

            try
            {
                _dbCommand = new SqlCommand(sqlCommandTexts["getRolesForUser"], _dbConnection);
                _dbCommand.CommandTimeout = CommandTimeout;
                _reader = null;

                var sc = new StringCollection();

                // The parameter name must match the @UserName marker in the command text, since
                // SqlClient binds by name.
                _dbCommand.Parameters.Add(SqlDbUtility.CreateInputParam("@UserName", System.Data.SqlDbType.NVarChar, username));

                try
                {
                    _dbConnection.Open();

                    // SequentialAccess requires columns to be read in order, which holds because
                    // only column 0 is read.
                    _reader = _dbCommand.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);

                    while (((_reader.Read() == true)))
                    {
                        // There is no DISTINCT in the query, so duplicate membership rows produce
                        // duplicate entries. GetString throws if GRP_NAME is null.
                        sc.Add(_reader.GetString(0));
                    }

                }
                catch
                {
                    throw;
                }

                finally
                {
                    // The reader is closed first, then the outer finally closes the connection it
                    // was reading from.
                    if ((_reader != null))
                    {
                        _reader.Close();
                    }
                }

                // With no rows, control falls through to the final empty array, so callers never
                // get null.
                if ((sc.Count > 0))
                {
                    string[] _tmpstrarray = new string[sc.Count];
                    sc.CopyTo(_tmpstrarray, 0);
                    return _tmpstrarray;
                }
            }

            catch
            {
                throw;
            }

            finally
            {
                // This runs on every path, including exceptions. The getter always returns a new
                // object, so the null check never fails.
                if ((_dbConnection != null))
                {
                    _dbConnection.Close();
                }
            }

            return new string[0];
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            if ((username.Length < 1))
            {
                return false;
            }

            SqlCommand _dbCommand;
            // The connection is never opened here: SqlDataAdapter.Fill opens a closed connection
            // and closes it again when it finishes.
            SqlConnection _dbConnection = connection;

            try
            {

                _dbCommand = new SqlCommand(sqlCommandTexts["isUserInRole"], _dbConnection);
                _dbCommand.CommandTimeout = CommandTimeout;

                _dbCommand.Parameters.Add(SqlDbUtility.CreateInputParam("@UserName", System.Data.SqlDbType.NVarChar, username));
                _dbCommand.Parameters.Add(SqlDbUtility.CreateInputParam("@RoleName", System.Data.SqlDbType.NVarChar, roleName));

                System.Data.DataTable _dt = new DataTable();
                var _adapter = new System.Data.SqlClient.SqlDataAdapter(_dbCommand);
                _adapter.Fill(_dt);

                // For example, one matching membership gives a count of 1, so the result is true,
                // and no match gives 0, so false. Convert.ToInt32 turns the returned count into an
                // int for the comparison.
                return (((_dt != null) 
                            && (_dt.Rows.Count > 0)
                            && (Convert.ToInt32(_dt.Rows[0][0]) > 0)));
            }
            catch
            {
                throw;
            }
            finally
            {
                if ((_dbConnection != null))
                {
                    _dbConnection.Close();
                }
            }
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override void CreateRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotImplementedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotImplementedException();
        }

        public override string[] GetAllRoles()
        {
            throw new NotImplementedException();
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotImplementedException();
        }
    }
}

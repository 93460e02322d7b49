/*
 * Answers the two read-only role queries that ASP.NET role management asks of a provider, using an
 * OLE DB database of users, groups and memberships. Initialize validates the provider
 * configuration and stores the connection string, command timeout and application name. It then
 * registers two SQL texts under fixed keys, so it must run before GetRolesForUser or IsUserInRole.
 * Each query method fetches its text by key and opens a fresh connection from the `connection`
 * getter. It binds the username as positional parameters and closes everything in finally blocks.
 */
namespace quanelin.Core3.Web.Providers {
    using System;
    using System.Configuration.Provider;
    using System.Data;
    using System.Data.OleDb;
    using System.Web.Security;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.Configuration;
    using System.Security.Permissions;
    using System.Text;
    using System.Security.Principal;
    using quaneLin.Core3.Data.OleDbHelpers;

	public class OleDbWcmdRoleProvider : RoleProvider {

        private string _AppName;
        private int _CommandTimeout;
        /// <summary>
        /// Filled only by Initialize, keyed "getRolesForUser" and "isUserInRole"; before that the
        /// indexer returns null for either key and no query can run.
        /// </summary>
        private NameValueCollection oledbCommandTexts = new NameValueCollection();
        private string _oledbConnectionString;

        /// <summary>
        /// A new connection for every call, as the one provider instance serves concurrent requests.
        /// Each query method takes one, opens it and closes it again in its finally block.
        /// </summary>
        private System.Data.OleDb.OleDbConnection connection {
            get {
                return new System.Data.OleDb.OleDbConnection(_oledbConnectionString);
            }
        }

        private int CommandTimeout => _CommandTimeout;

	    public override string ApplicationName {
            [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
            get {
                return _AppName;
            }
            set {
                _AppName = value;
                if ((_AppName.Length > 256)) {
                    throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
                }
            }
        }

	    public override void Initialize(string name, NameValueCollection config) 
		{
            if ((config == null)) {
                throw new ArgumentNullException("config");
            }

            if (String.IsNullOrEmpty(name)) {
                name = "OleDbWcmdRoleProvider";
            }

            // Remove comes before Add because NameValueCollection.Add appends to an existing key
            // instead of replacing it, so an empty description would otherwise become a two-value
            // entry.
            if ((String.IsNullOrEmpty(config["description"]))) {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OleDbWcmdRoleProvider_description"));
            }
			
            // The base provider takes its name and description from here, before this class reads
            // its own keys.
            base.Initialize(name, config);
			
            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            _oledbConnectionString = ConfigUtility.GetConnectionString(config, true);
            _AppName = config["applicationName"];
			
            if ((String.IsNullOrEmpty(_AppName))) {
                _AppName = ConfigUtility.GetDefaultAppName();
            }
			
            // The limit is 256 characters, so a 257-character name from config or from the default
            // throws.
            if ((_AppName.Length > 256)) {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }
			
            // Every key this provider understands is removed, so anything still in config after
            // this point is one it does not recognise.
            config.Remove("connectionString");
            config.Remove("connectionStringName");
            config.Remove("applicationName");
            config.Remove("commandTimeout");

            // Only the first leftover key is reported, and a leftover entry whose key is null or
            // empty does not throw.
            if ((config.Count > 0)) {
                string _key = config.GetKey(0);
				
                if ((!String.IsNullOrEmpty(_key))) {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { _key }));
                }
            }

            // OLE DB binds `?` markers by position and ignores parameter names, so the username is
            // supplied twice, once for USER_NAME and once for DOMAINUSER. Wrapping both sides in
            // upper() makes both matches case-insensitive. The two join conditions walk from user,
            // through membership, to group.
            oledbCommandTexts.Add("getRolesForUser", @"
                SELECT GRP_NAME FROM TBLUSERGROUP,TBLUSER,TBLUSERGROUP_USER
                    WHERE (upper(USER_NAME) = upper(?) or upper(DOMAINUSER) = upper(?))
                    AND TBLUSER.USER_ID = TBLUSERGROUP_USER.USER_ID
                    AND TBLUSERGROUP_USER.GRP_ID = TBLUSERGROUP.GRP_ID
            ");

            // count(*) always returns exactly one row. The markers are, in order, user name,
            // domain user and role, and GRP_NAME is compared as is, without upper().
            oledbCommandTexts.Add("isUserInRole", @"
                SELECT count(*) FROM TBLUSERGROUP,TBLUSER,TBLUSERGROUP_USER
                    WHERE (upper(USER_NAME) = upper(?) or upper(DOMAINUSER) = upper(?)) AND GRP_NAME = ?
                    AND TBLUSER.USER_ID = TBLUSERGROUP_USER.USER_ID
                    AND TBLUSERGROUP_USER.GRP_ID = TBLUSERGROUP.GRP_ID
            ");
        }

        public override string[] GetRolesForUser(string username) 
		{
            // An empty username returns an empty array without touching the database, while a null
            // username throws on .Length.
            if ((username.Length < 1)) {
                return new string[0];
            }
			
			OleDbCommand _dbCommand;
			OleDbDataReader _reader;
			OleDbConnection _dbConnection = connection;

            try {
                _dbCommand = new OleDbCommand(oledbCommandTexts["getRolesForUser"], _dbConnection);
                _dbCommand.CommandTimeout = CommandTimeout;
                _reader = null;

				StringCollection sc = new StringCollection();

				// These two Adds must stay in this order and match the two `?` markers in the
				// text, because the names are not used for binding.
				_dbCommand.Parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
				_dbCommand.Parameters.Add(OleDbUtility.CreateInputParam("@DomainUser", OleDbType.VarChar, username));

				try {
                    _dbConnection.Open();

                    // SequentialAccess requires columns to be read in order, which holds here
                    // because only column 0 is read.
                    _reader = _dbCommand.ExecuteReader(CommandBehavior.SequentialAccess);

                    while (_reader.Read()) {
                        // There is no DISTINCT, so a group reached through two matching user rows,
                        // one by USER_NAME and one by DOMAINUSER, is added twice. GetString throws
                        // on a null GRP_NAME.
                        sc.Add(_reader.GetString(0));
                    }

                }
                catch {
                    throw;
                }

                finally {
                    // The reader is closed here, before the outer finally closes its connection.
                    if (_reader != null)
                    {
                        _reader.Close();
                    }
                }

                // With no rows, control falls through to the empty array at the end, so callers
                // get an empty array rather than null.
                if ((sc.Count > 0)) {
                    string[] _tmpstrarray = new string[sc.Count];
                    sc.CopyTo(_tmpstrarray, 0);
                    return _tmpstrarray;
                }
            }

            catch {
                throw;
            }

            finally {
                // This runs on success and on exceptions alike. The getter always returns a new
                // object, so the null check never fails.
                if ((_dbConnection != null)) {
                    _dbConnection.Close();
                }
            }

            return new string[0];
        }

        public override bool IsUserInRole(string username, string roleName) {
            if ((username.Length < 1)) {
                return false;
            }
			
			OleDbCommand _dbCommand;
			// This is a fresh connection that is never opened here: OleDbDataAdapter.Fill opens a
			// closed connection itself and closes it again afterwards.
			OleDbConnection _dbConnection = connection;

            try {
				
                _dbCommand = new OleDbCommand(oledbCommandTexts["isUserInRole"], _dbConnection);
                _dbCommand.CommandTimeout = CommandTimeout;

				_dbCommand.Parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
				_dbCommand.Parameters.Add(OleDbUtility.CreateInputParam("@DomainUser", OleDbType.VarChar, username));
				// This is the third positional value, matching the `?` on GRP_NAME.
				_dbCommand.Parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));

				DataTable _dt = new DataTable();
                var _adapter = new OleDbDataAdapter(_dbCommand);
                _adapter.Fill(_dt);

                // For example, a user with one matching membership gives a count of 1, so the
                // result is true, and a count of 0 gives false. Convert.ToInt32 accepts whatever
                // numeric type the provider returns for count(*).
                return (((_dt != null) 
                            && (_dt.Rows.Count > 0)
                            && (Convert.ToInt32(_dt.Rows[0][0]) > 0)));
            }
            catch {
                throw;
            }
            finally {
                if ((_dbConnection != null)) {
                    _dbConnection.Close();
                }
            }
        }

		public override void AddUsersToRoles(string[] usernames, string[] roleNames) {
            throw new NotImplementedException();
        }

        public override void CreateRole(string roleName) {
            throw new NotImplementedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) {
            throw new NotImplementedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch) {
            throw new NotImplementedException();
        }

        public override string[] GetAllRoles() {
            throw new NotImplementedException();
        }

        public override string[] GetUsersInRole(string roleName) {
            throw new NotImplementedException();
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) {
            throw new NotImplementedException();
        }

        public override bool RoleExists(string roleName) {
            throw new NotImplementedException();
        }
    }
}

/*
 * Implements the ASP.NET RoleProvider contract over an OLE DB database in which roles are stored
 * as groups. Initialize must run first, because it sets the connection string, command timeout and
 * application name that the role operations read. Each role operation gets a fresh connection from
 * the connection property and packs its arguments into a list of OleDbParameter objects. It then
 * hands them, with the name of a database function, to OleDbAuacUtility or OleDbUtility. Yes/no
 * operations go through ExecuteBoolFunction, and list operations select from a table-valued
 * function and turn the returned DataSet into a string array.
 */
namespace quanelin.Core3.Web.Providers
{
    using System;
    using System.Configuration.Provider;
    using System.Runtime;
    using System.Web.Security;
    using System.Web;
    using System.Web.Caching;
    using System.Collections.Specialized;
    using System.Web.Handlers;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using quaneLin.Core3.Data.OleDbHelpers;

    public class OleDbAuacRoleProvider : RoleProvider
    {
        /// <summary>
        /// Set in Initialize and again by the ApplicationName setter; capped at 256 characters in
        /// both places.
        /// </summary>
        private string _AppName;
        /// <summary>
        /// Filled from the commandTimeout attribute in Initialize and passed with every database
        /// call.
        /// </summary>
        private int _CommandTimeout;
        /// <summary>
        /// Filled from configuration in Initialize; each new connection is built from it.
        /// </summary>
        private string _sqlConnectionString;
        
        private OleDbConnection connection
        {
            get
            {
                // A new connection for every call: the one provider instance serves concurrent
                // requests.
                return new OleDbConnection(_sqlConnectionString);
            }
        }

        private int CommandTimeout
        {
            get { return _CommandTimeout; }
        }

        public override string ApplicationName
        {
            [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
            get
            {
                return _AppName;
            }
            set
            {
                _AppName = value;
                if (_AppName.Length > 256)
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
                }
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            if (string.IsNullOrEmpty(name))
            {
                name = "OleDbAuacRoleProvider";
            }
            // NameValueCollection.Add appends to an existing entry instead of replacing it, so an
            // empty description is removed first and then replaced with the default text.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OleDbAuacRoleProvider_description"));
            }
            base.Initialize(name, config);
            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);
            _AppName = config["applicationName"];
            if (string.IsNullOrEmpty(_AppName))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }
            // The same 256-character limit is enforced here and in the ApplicationName
            // setter, so a name read from configuration cannot bypass it.
            if (_AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }
            // Each attribute this provider understands is removed here, so anything left is
            // unknown. Only the first remaining key is named in the exception, for example a
            // misspelled commandTimout attribute.
            config.Remove("connectionString");
            config.Remove("connectionStringName");
            config.Remove("applicationName");
            config.Remove("commandTimeout");
            if (config.Count > 0)
            {
                string key = config.GetKey(0);
                if (!string.IsNullOrEmpty(key))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { key }));
                }
            }
        }

        public override void CreateRole(string roleName)
        {
            // The Trim check also rejects names made only of whitespace, such as three spaces; a
            // name like " Admin " passes and is sent untrimmed.
            if (string.IsNullOrEmpty(roleName) || string.IsNullOrEmpty(roleName.Trim()))
            {
                throw new ProviderException("rolename cannot be empty.");
            }
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
            // The Boolean result of the function is discarded, so CreateRole reports nothing
            // beyond exceptions.
            OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_CREATE", parameters);
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_DELETE", parameters);
        }

        /// <summary>
        /// One FN_GROUP_ADDUSER call is made per user and role pair, with roles in the outer loop,
        /// so 2 users and 3 roles give 6 calls, each on its own new connection. An empty array in
        /// either argument means no calls, while a null array makes the foreach throw
        /// NullReferenceException.
        /// </summary>
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            foreach (string roleName in roleNames)
            {
                foreach (string userName in usernames)
                {
                    List<OleDbParameter> parameters = new List<OleDbParameter>();
                    parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, userName));
                    parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
                    OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_ADDUSER", parameters);
                }
            }
        }

        /// <summary>
        /// Mirrors AddUsersToRoles with FN_GROUP_REMOVEUSER, one call per user and role pair, and
        /// each call's result is discarded.
        /// </summary>
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            foreach (string roleName in roleNames)
            {
                foreach (string userName in usernames)
                {
                    List<OleDbParameter> parameters = new List<OleDbParameter>();
                    parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, userName));
                    parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
                    OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_REMOVEUSER", parameters);
                }
            }
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
            parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
            // The Boolean from FN_GROUP_ISUSERINGROUP is returned as is.
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_ISUSERINGROUP", parameters);
        }

        public override bool RoleExists(string roleName)
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_EXISTS", parameters);
        }

        /// <summary>
        /// FN_GROUP_GETALL takes no arguments, so the parameter list stays empty.
        /// </summary>
        public override string[] GetAllRoles()
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            DataSet result = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select GROUP_ID, NAME, DESCRIPTION from table(FN_GROUP_GETALL())", parameters);
            if (result != null)
            {
                return OleDbAuacUtility.ToRoleNamesArray(result);
            }
            // A null DataSet gives null rather than an empty array, so callers of any of the three
            // list methods must handle null.
            return null;
        }

        public override string[] GetRolesForUser(string username)
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
            // The OLE DB provider binds ? placeholders by position, not by the @ names, so
            // parameters must be added in the same order as the placeholders.
            DataSet result = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select GROUP_ID, NAME, DESCRIPTION from table(FN_GROUP_GETFORUSER(?))", parameters);
            if (result != null)
            {
                return OleDbAuacUtility.ToRoleNamesArray(result);
            }
            return null;
        }

        public override string[] GetUsersInRole(string roleName)
        {
            List<OleDbParameter> parameters = new List<OleDbParameter>();
            parameters.Add(OleDbUtility.CreateInputParam("@RoleName", OleDbType.VarChar, roleName));
            // The rows describe users, not groups, so ToUserNamesArray is used instead of
            // ToRoleNamesArray.
            DataSet result = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_GROUP_GETUSERS(?))", parameters);
            if (result != null)
            {
                return OleDbAuacUtility.ToUserNamesArray(result);
            }
            return null;
        }

        /// <summary>
        /// Matching users by name pattern is not offered; any call throws NotSupportedException.
        /// </summary>
        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException();
        }
    }
}

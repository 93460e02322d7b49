/*
 * Maps the ASP.NET RoleProvider contract onto Oracle group functions. Each operation builds a list
 * of Varchar2 input parameters and hands it, together with a fresh connection and the configured
 * timeout, to OraDbAuacUtility or OraDbUtility. Yes/no operations call boolean functions such as
 * FN_GROUP_EXISTS, while list operations select from table functions and turn the resulting
 * DataSet into an array of names. Initialize must run first, because it sets the connection
 * string, timeout and application name that every later call reads.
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
    using Oracle.DataAccess.Client;
    using quaneLin.Core3.Data.OraDbHelpers;

    /// <summary>
    /// Role provider over the AUAC group functions in Oracle (ODP.NET); the counterpart of OleDbAuacRoleProvider.
    /// </summary>
    public class OraDbAuacRoleProvider : RoleProvider
    {
        /// <summary>
        /// These three values are set in Initialize and only read afterwards, except that the
        /// application name can also be replaced through ApplicationName.
        /// </summary>
        private string _AppName;
        private int _CommandTimeout;
        private string _sqlConnectionString;
        
        // A new connection for every call: the one provider instance serves concurrent requests.
        private OracleConnection connection
        {
            get
            {
                return new OracleConnection(_sqlConnectionString);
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
                // 256 characters is the same limit that Initialize applies to the configured name.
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
                name = "OraDbAuacRoleProvider";
            }
            // A missing or empty description is replaced by a localized default before
            // base.Initialize stores it, so the base class sees the final value.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OraDbAuacRoleProvider_description"));
            }
            base.Initialize(name, config);
            // commandTimeout is parsed by ConfigUtility, and the result is passed to every
            // database call this provider makes.
            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);
            _AppName = config["applicationName"];
            if (string.IsNullOrEmpty(_AppName))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }
            if (_AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }
            // Known attributes are removed so that whatever remains is something this provider
            // does not accept; only the first leftover key is reported, so a stray cacheTimeout
            // attribute fails with that name.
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
            // The Trim check also rejects names made only of whitespace: "   " fails here, while "
            // Admin " passes with its spaces kept.
            if (string.IsNullOrEmpty(roleName) || string.IsNullOrEmpty(roleName.Trim()))
            {
                throw new ProviderException("rolename cannot be empty.");
            }
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
            OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_CREATE", parameters);
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_DELETE", parameters);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            // One function call is made per role-user pair, with roles in the outer loop: 2 roles
            // and 3 users make 6 calls, in the order R1/U1, R1/U2, R1/U3, R2/U1 and so on. Each
            // call gets a new connection, nothing here groups the calls into one transaction, and
            // each call's boolean result is discarded.
            foreach (string roleName in roleNames)
            {
                foreach (string userName in usernames)
                {
                    List<OracleParameter> parameters = new List<OracleParameter>();
                    parameters.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, userName));
                    parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
                    OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_ADDUSER", parameters);
                }
            }
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            // Works the same way as AddUsersToRoles but with FN_GROUP_REMOVEUSER: one call per
            // pair, with the results discarded.
            foreach (string roleName in roleNames)
            {
                foreach (string userName in usernames)
                {
                    List<OracleParameter> parameters = new List<OracleParameter>();
                    parameters.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, userName));
                    parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
                    OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_REMOVEUSER", parameters);
                }
            }
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // UserName comes before RoleName, the same order the add and remove functions receive.
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_ISUSERINGROUP", parameters);
        }

        public override bool RoleExists(string roleName)
        {
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_GROUP_EXISTS", parameters);
        }

        /// <summary>
        /// FN_GROUP_GETALL takes no arguments, so the parameter list stays empty.
        /// </summary>
        public override string[] GetAllRoles()
        {
            List<OracleParameter> parameters = new List<OracleParameter>();
            DataSet result = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select GROUP_ID, NAME, DESCRIPTION from table(FN_GROUP_GETALL())", parameters);
            // A null DataSet gives null rather than an empty array, so callers must handle both.
            if (result != null)
            {
                return OraDbAuacUtility.ToRoleNamesArray(result);
            }
            return null;
        }

        public override string[] GetRolesForUser(string username)
        {
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            // :1 is the bind placeholder that the single UserName parameter fills.
            DataSet result = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select GROUP_ID, NAME, DESCRIPTION from table(FN_GROUP_GETFORUSER(:1))", parameters);
            if (result != null)
            {
                return OraDbAuacUtility.ToRoleNamesArray(result);
            }
            return null;
        }

        public override string[] GetUsersInRole(string roleName)
        {
            List<OracleParameter> parameters = new List<OracleParameter>();
            parameters.Add(OraDbUtility.CreateInputParam("RoleName", OracleDbType.Varchar2, roleName));
            // The user rows carry five columns, and ToUserNamesArray turns them into the returned
            // array.
            DataSet result = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, @"select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_GROUP_GETUSERS(:1))", parameters);
            if (result != null)
            {
                return OraDbAuacUtility.ToUserNamesArray(result);
            }
            return null;
        }

        /// <summary>
        /// Every call throws NotSupportedException; callers need GetUsersInRole plus their own
        /// filtering.
        /// </summary>
        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException();
        }
    }
}

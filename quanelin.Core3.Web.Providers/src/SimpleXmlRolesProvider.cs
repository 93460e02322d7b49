/*
 * Keeps roles in the same XML file that the membership users live in, reading and writing it
 * through XPathStore. Every public method opens a fresh XPathStore on _filePath, so each call
 * reloads the file, and changes take effect only when SaveSettings writes them back. Initialize
 * must run first to set that path. Queries go through select, which inserts each argument as an
 * XPath string literal built by xpathLiteral and returns the distinct values of the matched
 * attribute nodes.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.IO;
using System.Web.Security;
using System.Xml;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// Role provider over the XML file of SimpleXmlMembershipProvider: its users are the membership
    /// users (//metadata/users/add[@username]), its roles are kept as
    /// //metadata/roles/role[@name]/user[@name].
    /// </summary>
    public class SimpleXmlRolesProvider : RoleProvider
    {
        #region Properties

        /// <summary>
        /// Set in Initialize; every method builds its XPathStore from its FullName.
        /// </summary>
        private string _AppName;
        private FileInfo _filePath;

        public override string ApplicationName { get { return _AppName; } set { _AppName = value; } }

        #endregion

        #region RoleProvider methods

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            if (String.IsNullOrEmpty(name))
                name = "SimpleXmlRolesProvider";

            if (String.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("SimpleXmlRolesProvider_description"));
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Initialize appName.
            _AppName = config["applicationName"];

            if (String.IsNullOrEmpty(_AppName))
                _AppName = ConfigUtility.GetDefaultAppName();

            if (_AppName.Length > 256)
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));

            _filePath = ConfigUtility.GetFileInfo(config["filepath"], true, true);

            // Throw an exception if unrecognized attributes remain.
            ConfigUtility.ClearAndCheckConfig(config, new[] { "applicationName", "name", "filepath" });
        } // [Initialize]

        /// <summary>
        /// XPath 1.0 string literals have no escape syntax, so the quote character is chosen to
        /// suit the value. abc becomes "abc", and a"b becomes 'a"b'. A value containing both quote
        /// kinds, such as x"'y, becomes concat("x",'"',"'y"). Null yields the empty literal.
        /// </summary>
        static string xpathLiteral(string value)
        {
            if (value == null)
                return "\"\"";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            if (!value.Contains("'"))
                return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\",'\"',\"") + "\")";
        }

        /// <summary>
        /// Keeps the first-seen order and drops repeats, so a role is listed once even if the same
        /// user element appears in it twice.
        /// </summary>
        static string[] values(XmlNodeList nodes)
        {
            List<string> result = new List<string>();
            foreach (XmlNode node in nodes)
                if (!result.Contains(node.Value))
                    result.Add(node.Value);
            return result.ToArray();
        }

        /// <summary>
        /// The placeholders {0} and {1} are filled with the quoted args in order, so callers never
        /// write quotes themselves.
        /// </summary>
        string[] select(string xpath, params string[] args)
        {
            XPathStore xStore = new XPathStore(_filePath.FullName);
            return values(xStore.QuerySelectNode(String.Format(xpath, Array.ConvertAll(args, xpathLiteral))));
        }

        public override void CreateRole(string roleName)
        {
            if (RoleExists(roleName))
                throw new ProviderException(ErrorMessages.GetString("Provider_role_already_exists", roleName));

            XPathStore xStore = new XPathStore(_filePath.FullName);
            // QueryCreatNode creates any missing metadata, roles and role elements along the path
            // and takes the name attribute from the predicate, so an empty file gains the whole
            // structure.
            xStore.QueryCreatNode(String.Format(@"//metadata/roles/role[@name={0}]", xpathLiteral(roleName)));
            xStore.SaveSettings();
        } // [CreateRole]

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            if (!RoleExists(roleName))
                return false;
            // GetUsersInRole runs only when throwOnPopulatedRole is set; deleting the role element
            // also removes its user children.
            if (throwOnPopulatedRole && GetUsersInRole(roleName).Length > 0)
                throw new ProviderException(ErrorMessages.GetString("Role_is_not_empty", roleName));

            XPathStore xStore = new XPathStore(_filePath.FullName);
            xStore.QueryDeleteNode(String.Format(@"//metadata/roles/role[@name={0}]", xpathLiteral(roleName)));
            xStore.SaveSettings();
            return true;
        } // [DeleteRole]

        public override bool RoleExists(string roleName)
        {
            return select(@"//metadata/roles/role[@name={0}]/@name", roleName).Length > 0;
        }

        public override string[] GetAllRoles()
        {
            return select(@"//metadata/roles/role/@name");
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            XPathStore xStore = new XPathStore(_filePath.FullName);
            // All users are checked against the membership entries before any role is touched, so
            // an unknown user throws with nothing changed.
            foreach (string username in usernames)
                if (xStore.QuerySelectNode(String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(username))).Count == 0)
                    throw new ProviderException(ErrorMessages.GetString("Provider_user_not_found", username));
            // The role checks and additions share one in-memory document that is saved only at the
            // end, so a missing role, even the last one, throws before anything reaches the file.
            foreach (string roleName in roleNames)
            {
                if (xStore.QuerySelectNode(String.Format(@"//metadata/roles/role[@name={0}]", xpathLiteral(roleName))).Count == 0)
                    throw new ProviderException(ErrorMessages.GetString("Provider_role_not_found", roleName));
                // QueryCreatNode returns an existing user element instead of adding another, so
                // adding a member twice leaves a single entry.
                foreach (string username in usernames)
                    xStore.QueryCreatNode(String.Format(@"//metadata/roles/role[@name={0}]/user[@name={1}]", xpathLiteral(roleName), xpathLiteral(username)));
            }
            xStore.SaveSettings();
        } // [AddUsersToRoles]

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            XPathStore xStore = new XPathStore(_filePath.FullName);
            // No existence checks are made: a pair with no matching user element selects nothing
            // and is skipped.
            foreach (string roleName in roleNames)
                foreach (string username in usernames)
                    xStore.QueryDeleteNode(String.Format(@"//metadata/roles/role[@name={0}]/user[@name={1}]", xpathLiteral(roleName), xpathLiteral(username)));
            xStore.SaveSettings();
        } // [RemoveUsersFromRoles]

        public override bool IsUserInRole(string username, string roleName)
        {
            // {1} is the role and {0} the user, matching the argument order username, roleName.
            return select(@"//metadata/roles/role[@name={1}]/user[@name={0}]/@name", username, roleName).Length > 0;
        }

        public override string[] GetRolesForUser(string username)
        {
            return select(@"//metadata/roles/role[user/@name={0}]/@name", username);
        }

        public override string[] GetUsersInRole(string roleName)
        {
            return select(@"//metadata/roles/role[@name={0}]/user/@name", roleName);
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            // XPath contains() is a case-sensitive substring match with no wildcards, so "an"
            // finds "anna" and "joan". A null or empty usernameToMatch becomes the empty literal,
            // which every name contains, so all members of the role are returned.
            return select(@"//metadata/roles/role[@name={0}]/user[contains(@name,{1})]/@name", roleName, usernameToMatch);
        }

        #endregion
    }
}

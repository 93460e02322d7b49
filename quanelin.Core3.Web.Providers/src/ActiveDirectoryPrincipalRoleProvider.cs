using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Security;
using log4net;

namespace quanelin.Core3.Web.Providers
{
    public class ActiveDirectoryPrincipalRoleProvider : RoleProvider
    {
        private string ConnectionDomain { get; set; }
        private string ConnectionUsername { get; set; }
        private string ConnectionPassword { get; set; }
        private string RoleFormat { get; set; }
        private string UserFormat { get; set; }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private PrincipalContext RootContext { get; set; }

        private ConcurrentDictionary<string, string[]> RolesCache { get; set; }

        #region Initialization and private methods

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            ConnectionDomain = config["connectionDomain"];
            ConnectionUsername = config["connectionUsername"];
            ConnectionPassword = config["connectionPassword"];
            RoleFormat = config["roleFormat"];
            UserFormat = config["userFormat"];

            // Without a configured pattern, group names map to role names unchanged.
            if (string.IsNullOrEmpty(RoleFormat))
            {
                RoleFormat = "{adRoleName}";
            }

            // Without a configured pattern, user names are used as SAM account names unchanged.
            if (string.IsNullOrEmpty(UserFormat))
            {
                UserFormat = "{adUserName}";
            }

            // All directory lookups go through this single context, built with the configured
            // domain and credentials.
            RootContext = new PrincipalContext(ContextType.Domain, ConnectionDomain, ConnectionUsername, ConnectionPassword);

            RolesCache = new ConcurrentDictionary<string, string[]>();

            base.Initialize(name, config);
        }

        /// <summary>
        /// Geht von dem mitgegebenen <paramref name="username"/> aus, ruft über den Principalcontext das zugehörige <see cref="UserPrincipal" />
        /// und retourniert alle enthaltenen <see cref="Principal"/>s des <see cref="UserPrincipal"/>.
        /// </summary>
        /// <param name="context">
        /// <see cref="PrincipalContext"/> mit der Active Directory Informationen geholt werden sollen.
        /// </param>
        /// <param name="username">
        /// Benutzername des Benutzerkontos im gegebenen <see cref="PrincipalContext"/> (SAMAccountName).
        /// </param>
        /// <returns>
        /// Alle <see cref="System.DirectoryServices.AccountManagement.Principal"/>s die am <see cref="UserPrincipal"/>
        /// des mitgegebenen Benutzernamens <paramref name="username"/> im <see cref="PrincipalContext"/> mit dem Kontext
        /// <paramref name="context"/> in den Autorisierungsgruppen enthalten sind.
        /// </returns>
        private static IEnumerable<Principal> getAuthorizationGroups(PrincipalContext context, string username)
        {
            List<Principal> groups = new List<Principal>();

            UserPrincipal usr = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
            // An unknown user yields an empty list, so the caller caches and returns an empty role
            // array instead of failing.
            if (usr == null)
            {
                log.DebugFormat("user principal for username {0} could not be found.", username);
                return groups;
            }
            log.DebugFormat("user principal for username {0} could be found.", username);

            // The enumerator is stepped by hand so that reading Current can sit inside the try
            // block. A group that cannot be resolved is then skipped and the remaining groups are
            // still read.
            using (IEnumerator<Principal> gr = usr.GetAuthorizationGroups().GetEnumerator())
            {
                while (gr.MoveNext())
                {
                    try
                    {
                        Principal g = gr.Current;
                        groups.Add(g);
                    }
                    catch (NoMatchingPrincipalException)
                    {
                        // principals that cannot be resolved are skipped
                    }
                }
            }

            log.DebugFormat("found {1} authorization groups for username {0}.", username, groups.Count);

            return groups;
        }

        /// <summary>
        /// Wandelt einen Active Directory Principalnamen <paramref name="principalName"/> in einen ASP.NET Rollennamen
        /// mithilfe des in <see cref="RoleFormat"/> angegebenen Musters.
        /// </summary>
        /// <param name="principalName">
        /// Name des Principals (=Active Directory Gruppen- oder Benutzername) der in einen ASP.NET Rollename konvertiert werden soll.
        /// </param>
        /// <returns>
        /// <paramref name="principalName"/> als ASP.NET RoleProvider Rollenname konvertiert.
        /// </returns>
        private string principalNameToRoleName(string principalName)
        {
            // Every occurrence of the placeholder is replaced. For example, RoleFormat
            // "App_{adRoleName}" maps group "Admins" to "App_Admins", which GetRolesForUser then
            // lower-cases.
            string roleName = RoleFormat.Replace("{adRoleName}", principalName);
            return roleName;
        }

        private string userNameToSamAccountName(string userName)
        {
            // The user pattern becomes an anchored regex whose "{adUserName}" placeholder captures
            // the account name. Backslashes are doubled afterwards so that a domain prefix matches
            // literally; for example "CORP\{adUserName}" turns into "^CORP\\(.*)$", and
            // "CORP\jdoe" yields "jdoe".
            Regex rx = new Regex("^" + UserFormat.Replace("{adUserName}", "(.*)").Replace(@"\", @"\\") + "$");
            Match m = rx.Match(userName);
            if (m.Success && m.Groups.Count > 1)
            {
                return m.Groups[1].Value;
            }

            // A name that does not fit the pattern is passed on unchanged as the SAM account name.
            return userName;
        }

        #endregion

        #region Overridden methods

        /// <summary>
        /// Prüft, ob der Benutzer mit dem Benutzernamen <paramref name="username"/> Mitglied der Rolle
        /// <paramref name="roleName"/> im aktuellen <see cref="RoleProvider"/> ist.
        /// </summary>
        /// <param name="username">
        /// Benutzername des Benutzers.
        /// </param>
        /// <param name="roleName">
        /// Name der zu prüfenden Rolle.
        /// </param>
        /// <returns>
        /// <b>true</b>, wenn der Benutzer mit dem Benutzername <paramref name="username"/> Mitglied der Rolle
        /// <paramref name="roleName"/> ist, <b>false</b> wenn nicht.
        /// </returns>
        public override bool IsUserInRole(string username, string roleName)
        {
            // An empty string is rejected just like null, with the same exception type.
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            if (string.IsNullOrEmpty(roleName))
            {
                throw new ArgumentNullException("roleName");
            }

            // The role name is lower-cased to match the lower-cased names stored by
            // GetRolesForUser.
            bool result = GetRolesForUser(username).Contains(roleName.ToLowerInvariant());

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("is user {0} in role {1}? {2}", username, roleName, result);
            }

            return result;
        }

        public override string[] GetRolesForUser(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            username = userNameToSamAccountName(username);

            // Cache keys and cached role names are both lower-cased, so lookups and role checks
            // ignore case.
            string cacheKey = username.ToLowerInvariant();

            // Entries are only ever added and never refreshed, so a membership change is not seen
            // until the provider instance is recreated.
            if (!RolesCache.ContainsKey(cacheKey))
            {
                var roles = getAuthorizationGroups(RootContext, username);

                List<string> results = new List<string>();
                foreach (var r in roles)
                {
                    // Groups without a name are left out, since they cannot be mapped to a role.
                    if (!string.IsNullOrEmpty(r.Name))
                    {
                        results.Add(principalNameToRoleName(r.Name).ToLowerInvariant());
                    }
                }

                RolesCache[cacheKey] = results.ToArray();

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat(
                        "added {1} roles for {0} to roles cache: {2}",
                        cacheKey,
                        results.Count,
                        string.Join(",", results));
                }
            }

            return RolesCache[cacheKey];
        }

        #endregion

        #region Not implemented overrides of RoleProvider

        /// <summary>
        /// The provider is read-only, so the members in this region always throw.
        /// </summary>
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override string ApplicationName
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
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

        #endregion
    }
}

// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks; no directory service can be
// had here. It holds only what ActiveDirectoryPrincipalRoleProvider (019) calls. Instead of a domain, a
// PrincipalContext reads a small users-and-groups file, named by the context's name (the domain), with
// one line per user: "samaccountname: group1, group2". Lines starting with # are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain }

    public enum IdentityType { SamAccountName }

    public class NoMatchingPrincipalException : Exception
    {
        public NoMatchingPrincipalException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly Dictionary<string, string[]> Users = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// userName and password go unused here, while the library's context binds to the domain
        /// with them.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            ContextType = contextType;
            Name = name;
            foreach (string line in File.ReadAllLines(name))
            {
                int colon = line.IndexOf(':');
                if (line.TrimStart().StartsWith("#") || colon < 0)
                    continue;
                Users[line.Substring(0, colon).Trim()] = Array.ConvertAll(
                    line.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), g => g.Trim());
            }
        }

        public ContextType ContextType { get; private set; }
        public string Name { get; private set; }
        public void Dispose() { }
    }

    public class Principal
    {
        public PrincipalContext Context { get; internal set; }
        public string Name { get; internal set; }
        public string SamAccountName { get; internal set; }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> items;
        internal PrincipalSearchResult(List<T> items) { this.items = items; }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            string[] groups;
            if (identityValue == null || !context.Users.TryGetValue(identityValue, out groups))
                return null;
            return new UserPrincipal { Context = context, Name = identityValue, SamAccountName = identityValue };
        }

        /// <summary>
        /// Only the group names listed for the user in the file are returned, not the nested groups
        /// that the library's method also resolves.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var result = new List<Principal>();
            foreach (string g in Context.Users[SamAccountName])
                result.Add(new Principal { Context = Context, Name = g, SamAccountName = g });
            return new PrincipalSearchResult<Principal>(result);
        }
    }
}

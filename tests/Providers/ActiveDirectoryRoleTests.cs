/*
 * Tests the Active Directory role provider against a text file of users and groups. The
 * constructor writes the file and Dispose deletes it. The provider helper passes the file as
 * connectionDomain, adds roleFormat and userFormat only when they are given, and returns a newly
 * initialized provider. Each test therefore works on its own provider instance.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quanelin.Core3.Web.Providers;
using Xunit;

namespace quaneLin.Tests.Providers
{
    public class ActiveDirectoryRoleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test method, so each test gets its
        /// own file.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "directory_" + Guid.NewGuid().ToString("N") + ".txt");

        public ActiveDirectoryRoleTests()
        {
            // The file holds one comment line and one user line that maps jdoe to two groups. The
            // tests expect these group names lowercased in the results.
            File.WriteAllText(file, "# samaccountname: groups\njdoe: Admins, GIS Editors\n");
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        ActiveDirectoryPrincipalRoleProvider provider(string roleFormat, string userFormat)
        {
            var p = new ActiveDirectoryPrincipalRoleProvider();
            var config = new NameValueCollection { { "connectionDomain", file } };
            if (roleFormat != null) config.Add("roleFormat", roleFormat);
            if (userFormat != null) config.Add("userFormat", userFormat);
            p.Initialize("ad", config);
            return p;
        }

        [Fact]
        public void RolesForAUserThroughRoleAndUserFormat()
        {
            // With these formats, "CORP\JDoe" is matched as jdoe, and each group becomes a
            // lowercased role with the prefix. For example, "GIS Editors" becomes "app_gis
            // editors".
            var p = provider("App_{adRoleName}", @"CORP\{adUserName}");
            Assert.Equal(new[] { "app_admins", "app_gis editors" }, p.GetRolesForUser(@"CORP\JDoe"));
            Assert.True(p.IsUserInRole(@"CORP\jdoe", "APP_Admins"));
            // Once a roleFormat is set, the bare group name no longer counts as a role.
            Assert.False(p.IsUserInRole(@"CORP\jdoe", "Admins"));
        }

        [Fact]
        public void DefaultFormatsAndUnknownUsers()
        {
            var p = provider(null, null);
            Assert.Equal(new[] { "admins", "gis editors" }, p.GetRolesForUser("jdoe"));
            Assert.Empty(p.GetRolesForUser("stranger"));
            // An empty role name throws ArgumentNullException rather than simply not matching.
            Assert.Throws<ArgumentNullException>(() => p.IsUserInRole("jdoe", ""));
        }

        [Fact]
        public void ConcurrentRequestsForAnUncachedUser()
        {
            // Each of the fifty rounds builds a new provider, so jdoe has not yet been looked up
            // when eight threads ask for him at once.
            for (int round = 0; round < 50; round++)
            {
                var p = provider(null, null);
                // The barrier releases all eight tasks together. LongRunning gives each task its
                // own thread, so all eight can reach the barrier without waiting for pool threads.
                var start = new Barrier(8);
                var lookups = Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(() => { start.SignalAndWait(); return p.GetRolesForUser("jdoe"); }, TaskCreationOptions.LongRunning)).ToArray();
                foreach (var lookup in lookups)
                    Assert.Equal(new[] { "admins", "gis editors" }, lookup.Result);
            }
        }
    }
}

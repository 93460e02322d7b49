/*
 * Tests the XML roles provider on the metadata.xml that the XML membership provider also uses. The
 * constructor creates users anna and bob through the membership helpers before it initializes the
 * roles provider on the same file. Roles can only be given to users that already exist in that
 * file. The first test ends by checking that role changes leave the membership data readable.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.IO;
using quanelin.Core3.Web.Providers;
using Xunit;

namespace quaneLin.Tests.Providers
{
    public class XmlRolesTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "xmlroles_" + Guid.NewGuid().ToString("N"));
        readonly string file;
        readonly SimpleXmlMembershipProvider members;
        /// <summary>
        /// Initialized in the constructor only after the users have been written to the file.
        /// </summary>
        readonly SimpleXmlRolesProvider roles = new SimpleXmlRolesProvider();

        public XmlRolesTests()
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "metadata.xml");
            File.WriteAllText(file, "");
            members = XmlMembershipTests.Provider(file);
            XmlMembershipTests.Create(members, "anna", "pw", "anna@example.org");
            XmlMembershipTests.Create(members, "bob", "pw", "bob@example.org");
            roles.Initialize("roles", new NameValueCollection { { "filepath", file } });
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void RolesAndTheirUsers()
        {
            roles.CreateRole("admins");
            roles.CreateRole("editors");
            Assert.True(roles.RoleExists("admins"));
            Assert.Equal(new[] { "admins", "editors" }, roles.GetAllRoles());

            roles.AddUsersToRoles(new[] { "anna", "bob" }, new[] { "editors" });
            // anna is already in editors. GetUsersInRole below still lists her once, so adding her
            // again does not duplicate her.
            roles.AddUsersToRoles(new[] { "anna" }, new[] { "admins", "editors" });
            Assert.True(roles.IsUserInRole("anna", "admins"));
            Assert.False(roles.IsUserInRole("bob", "admins"));
            Assert.Equal(new[] { "admins", "editors" }, roles.GetRolesForUser("anna"));
            Assert.Equal(new[] { "anna", "bob" }, roles.GetUsersInRole("editors"));
            // "ob" is part of bob's name but not of anna's, so only bob is found.
            Assert.Equal(new[] { "bob" }, roles.FindUsersInRole("editors", "ob"));

            roles.RemoveUsersFromRoles(new[] { "anna" }, new[] { "editors" });
            Assert.Equal(new[] { "bob" }, roles.GetUsersInRole("editors"));

            // With throwOnPopulatedRole set, the delete fails while anna is still in admins.
            // Without it, the role is deleted, and bob's remaining role is unaffected.
            Assert.Throws<ProviderException>(() => roles.DeleteRole("admins", true));
            Assert.True(roles.DeleteRole("admins", false));
            Assert.False(roles.RoleExists("admins"));
            Assert.Equal(new[] { "editors" }, roles.GetRolesForUser("bob"));

            // the membership provider still reads its users from the shared file
            Assert.True(members.ValidateUser("bob", "pw"));
        }

        [Fact]
        public void OnlyMembershipUsersAndKnownRolesAreAdded()
        {
            roles.CreateRole("admins");
            Assert.Throws<ProviderException>(() => roles.CreateRole("admins"));
            // carl is not a membership user and guests is not a role, so both calls throw. The
            // failed calls leave admins with no users.
            Assert.Throws<ProviderException>(() => roles.AddUsersToRoles(new[] { "carl" }, new[] { "admins" }));
            Assert.Throws<ProviderException>(() => roles.AddUsersToRoles(new[] { "anna" }, new[] { "guests" }));
            Assert.Empty(roles.GetUsersInRole("admins"));
            // Deleting an unknown role returns false instead of throwing.
            Assert.False(roles.DeleteRole("guests", true));
        }
    }
}

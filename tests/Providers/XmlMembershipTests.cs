/*
 * Tests the XML membership provider against a metadata.xml in a per-test temporary folder,
 * starting from an empty file. Provider and Create are internal static so that the roles tests can
 * create users in the same kind of file. Create also asserts that the creation succeeded. Most
 * checks go through the provider's public members. Some read or rewrite the XML directly to see
 * what is stored.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.IO;
using System.Linq;
using System.Web.Security;
using quanelin.Core3.Web.Providers;
using Xunit;

namespace quaneLin.Tests.Providers
{
    public class XmlMembershipTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so every test gets its own folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "xmlmembership_" + Guid.NewGuid().ToString("N"));
        readonly string file;

        public XmlMembershipTests()
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "metadata.xml");
            // The file exists but is empty, and Initialize must accept it as a store with no
            // users. A file that does not exist is refused, as InitializeRejectsBadSettings shows.
            File.WriteAllText(file, "");
        }

        public void Dispose()
        {
            // An IOException during cleanup is ignored, so a locked file cannot fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        internal static SimpleXmlMembershipProvider Provider(string file, string passwordFormat = null)
        {
            var p = new SimpleXmlMembershipProvider();
            // passwordFormat is added only when given; otherwise the provider's default format
            // applies.
            var config = new NameValueCollection { { "filepath", file }, { "applicationName", "gis" } };
            if (passwordFormat != null)
                config.Add("passwordFormat", passwordFormat);
            p.Initialize("xml", config);
            return p;
        }

        internal static void Create(SimpleXmlMembershipProvider p, string username, string password, string email)
        {
            MembershipCreateStatus status;
            p.CreateUser(username, password, email, null, null, true, null, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
        }

        [Fact]
        public void CreateValidateChangeAndResetPassword()
        {
            var p = Provider(file);
            Assert.Equal("gis", p.ApplicationName);
            MembershipCreateStatus status;
            var user = p.CreateUser("anna", "secret", "anna@example.org", null, null, true, null, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            Assert.Equal("anna@example.org", user.Email);
            Assert.True(user.IsApproved);
            // The clear-text password must not appear anywhere in the stored file.
            Assert.DoesNotContain("secret", File.ReadAllText(file));

            Assert.True(p.ValidateUser("anna", "secret"));
            Assert.False(p.ValidateUser("anna", "wrong"));

            Assert.False(p.ChangePassword("anna", "wrong", "other"));
            Assert.True(p.ChangePassword("anna", "secret", "other"));
            Assert.True(p.ValidateUser("anna", "other"));

            string reset = p.ResetPassword("anna", null);
            // A reset password is between 8 and 13 characters long, and it replaces the previous
            // password.
            Assert.InRange(reset.Length, 8, 13);
            Assert.True(p.ValidateUser("anna", reset));
            Assert.False(p.ValidateUser("anna", "other"));
            // Resetting the password of an unknown user throws rather than returning null.
            Assert.Throws<ProviderException>(() => p.ResetPassword("nobody", null));
        }

        [Fact]
        public void ExistingUsersStayAsTheyAre()
        {
            var p = Provider(file);
            Create(p, "anna", "secret", "anna@example.org");
            MembershipCreateStatus status;
            // A second CreateUser under the same name fails and leaves the first user's password
            // and email unchanged.
            Assert.Null(p.CreateUser("anna", "taken", "other@example.org", null, null, true, null, out status));
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
            Assert.True(p.ValidateUser("anna", "secret"));
            Assert.False(p.ValidateUser("anna", "taken"));
            Assert.Equal("anna@example.org", p.GetUser("anna", false).Email);

            // another user whose name differs in case only does not log on as anna
            Create(p, "ANNA", "taken", "other@example.org");
            Assert.False(p.ValidateUser("anna", "taken"));
        }

        [Fact]
        public void InactiveUsersDoNotLogOn()
        {
            var p = Provider(file);
            Create(p, "anna", "secret", "anna@example.org");
            var user = p.GetUser("anna", false);
            // UpdateUser writes IsApproved back to the file. ValidateUser refuses an unapproved
            // user even with the right password and accepts the user again once approved.
            user.IsApproved = false;
            p.UpdateUser(user);
            Assert.False(p.ValidateUser("anna", "secret"));
            user.IsApproved = true;
            p.UpdateUser(user);
            Assert.True(p.ValidateUser("anna", "secret"));
        }

        [Fact]
        public void PasswordsAreStoredSaltedAndEarlierHashesStillVerify()
        {
            var p = Provider(file);
            Create(p, "anna", "secret", "anna@example.org");
            Create(p, "bob", "secret", "bob@example.org");
            // Reads the stored password attribute of each add element in file order, anna first
            // and then bob.
            var hashes = System.Xml.Linq.XDocument.Load(file).Descendants("add").Select(a => (string)a.Attribute("password")).ToList();
            // Both users have the same password but different stored values, so the hash is salted
            // per user.
            Assert.NotEqual(hashes[0], hashes[1]);
            // The plain unsalted MD5 of the password is not stored either.
            Assert.DoesNotContain(ConfigUtility.GetMD5("secret"), File.ReadAllText(file));

            // a file of an earlier version keeps unsalted MD5 hashes
            File.WriteAllText(file, File.ReadAllText(file).Replace(hashes[0], ConfigUtility.GetMD5("old")));
            // The same provider instance accepts the unsalted MD5 written into the file behind its
            // back. The user can then change the password and log on with the new one.
            Assert.True(p.ValidateUser("anna", "old"));
            Assert.True(p.ChangePassword("anna", "old", "new"));
            Assert.True(p.ValidateUser("anna", "new"));
        }

        [Fact]
        public void UsersCreatedUnderClearFormatCanLogOn()
        {
            // Under the Clear format the comparison is case-sensitive, so "PW1" does not validate.
            var p = Provider(file, "Clear");
            Create(p, "bob", "pw1", "bob@example.org");
            Assert.True(p.ValidateUser("bob", "pw1"));
            Assert.False(p.ValidateUser("bob", "PW1"));
            Assert.True(p.ChangePassword("bob", "pw1", "pw2"));
            Assert.True(p.ValidateUser("bob", "pw2"));
            // The password returned by ResetPassword also logs on under the Clear format.
            Assert.True(p.ValidateUser("bob", p.ResetPassword("bob", null)));
        }

        [Fact]
        public void GetAndFindUsersByPage()
        {
            var p = Provider(file);
            foreach (var name in new[] { "u1", "u2", "u3", "u4", "u5" })
                Create(p, name, "pw", name == "u5" ? "shared@example.org" : name + "@example.org");

            int total;
            // Page indexes start at zero, so page 1 of size 2 holds the third and fourth users, u3
            // and u4. Page 2 holds only u5. total counts all five users whichever page is asked
            // for.
            var page = p.GetAllUsers(1, 2, out total);
            Assert.Equal(5, total);
            Assert.Equal(new[] { "u3", "u4" }, page.Cast<MembershipUser>().Select(u => u.UserName));
            Assert.Equal("u5", p.GetAllUsers(2, 2, out total).Cast<MembershipUser>().Single().UserName);

            Assert.Equal("u2", p.FindUsersByName("u2", 0, 10, out total).Cast<MembershipUser>().Single().UserName);
            Assert.Equal(1, total);
            // Page 1 of size 10 lies past the single match, so the page is empty while total still
            // reports 1.
            Assert.Empty(p.FindUsersByEmail("shared@example.org", 1, 10, out total));
            Assert.Equal(1, total);
            Assert.Equal("u5", p.GetUserNameByEmail("shared@example.org"));
            Assert.Null(p.GetUser("nobody", false));
        }

        [Fact]
        public void UpdateAndDeleteUser()
        {
            var p = Provider(file);
            // A name with an apostrophe and double quotes must survive being written to the XML
            // and matched again.
            Create(p, "o'neil \"x\"", "pw", "old@example.org");
            var user = p.GetUser("o'neil \"x\"", false);
            user.Email = "new@example.org";
            user.Comment = "moved";
            user.IsApproved = false;
            p.UpdateUser(user);

            // A new provider over the same file reads the changed values, so UpdateUser wrote them
            // to disk.
            user = Provider(file).GetUser("o'neil \"x\"", false);
            Assert.Equal("new@example.org", user.Email);
            Assert.Equal("moved", user.Comment);
            Assert.False(user.IsApproved);

            Assert.True(p.DeleteUser("o'neil \"x\"", true));
            Assert.Null(p.GetUser("o'neil \"x\"", false));
        }

        [Fact]
        public void InitializeRejectsBadSettings()
        {
            // An unknown passwordFormat, a missing file and an unrecognized attribute each throw
            // ProviderException. The message for the last one names the attribute.
            Assert.Throws<ProviderException>(() => Provider(file, "Plain"));
            Assert.Throws<ProviderException>(() => Provider(Path.Combine(folder, "missing.xml")));
            var p = new SimpleXmlMembershipProvider();
            var e = Assert.Throws<ProviderException>(() => p.Initialize("xml", new NameValueCollection { { "filepath", file }, { "colour", "red" } }));
            Assert.Contains("colour", e.Message);
        }
    }
}

/*
 * Checks how the database providers and ConfigUtility.GetConnectionString read their settings. The
 * providers are only initialized and never connect. GetConnectionString is called directly with
 * collections that name no usable connection string.
 */
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web.Security;
using quanelin.Core3.Web.Providers;
using Xunit;

namespace quaneLin.Tests.Providers
{
    // The database providers can't reach a database here; their configuration is read without one.
    public class ProviderConfigTests
    {
        static NameValueCollection config()
        {
            // The connection string points at a loopback address. Initialize only has to accept
            // it, not connect to it.
            return new NameValueCollection { { "connectionString", "Provider=OraOLEDB.Oracle;Data Source=127.0.0.1" }, { "commandTimeout", "60" }, { "applicationName", "gis" } };
        }

        [Fact]
        public void DatabaseProviderRefusesAnUnknownAttribute()
        {
            var withUnknown = config();
            withUnknown.Add("colour", "red");
            // The exception message must name the attribute that was refused.
            Assert.Contains("colour", Assert.Throws<ProviderException>(() => new OleDbAuacRoleProvider().Initialize("r", withUnknown)).Message);
        }

        [Fact]
        public void ConnectionStringIsOptionalOnlyWhenNotRequired()
        {
            // When the connection string is not required, a missing setting and a named entry that
            // does not exist both give null. When it is required, both throw ProviderException.
            Assert.Null(ConfigUtility.GetConnectionString(new NameValueCollection(), false));
            Assert.Null(ConfigUtility.GetConnectionString(new NameValueCollection { { "connectionStringName", "absent" } }, false));
            // This overload reads the connection string name from a key the caller chooses, here
            // dbName.
            Assert.Null(ConfigUtility.GetConnectionString(new NameValueCollection { { "dbName", "absent" } }, "db", "dbName", false));
            Assert.Throws<ProviderException>(() => ConfigUtility.GetConnectionString(new NameValueCollection(), true));
            Assert.Throws<ProviderException>(() => ConfigUtility.GetConnectionString(new NameValueCollection { { "connectionStringName", "absent" } }, true));
        }

        [Fact]
        public void DatabaseMembershipRaisesValidatingPassword()
        {
            foreach (MembershipProvider p in new MembershipProvider[] { new OleDbAuacMembershipProvider(), new OraDbAuacMembershipProvider() })
            {
                p.Initialize("m", config());
                // The handler cancels any password shorter than eight characters. "short" has
                // five, so for both membership providers CreateUser returns null with the status
                // InvalidPassword.
                p.ValidatingPassword += (sender, e) => e.Cancel = e.Password.Length < 8;
                MembershipCreateStatus status;
                Assert.Null(p.CreateUser("anna", "short", "anna@example.org", null, null, true, null, out status));
                Assert.Equal(MembershipCreateStatus.InvalidPassword, status);
            }
        }
    }
}

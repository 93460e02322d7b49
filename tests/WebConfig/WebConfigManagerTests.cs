/*
 * Tests WebConfigManager and WebConfigManagerAGS against real web.config files written into a
 * fresh temporary folder for each test. Mono reads web.config only in a hosted AppDomain, so the
 * constructor sets the hosted flag, the site's virtual path and its physical folder as AppDomain
 * data, and Dispose clears them and deletes the folder. Each test writes a configuration, opens it
 * by file path or, for the AGS manager, by virtual path, changes values, saves, and then reopens
 * or reads the file to check what was written. The collection defined at the end keeps these tests
 * from running in parallel.
 */
using System;
using System.IO;
using System.Web.Configuration;
using quaneLin.Core3.web;
using Xunit;

namespace quaneLin.Tests.WebConfig
{
    /// <summary>
    /// Mono's web configuration reads web.config files only in a hosted AppDomain: the tests set the
    /// domain data that Mono's ApplicationHost sets (hosted flag, the site virtual path mapped to the test folder).
    /// </summary>
    [Collection("HostedAppDomain")]
    public class WebConfigManagerTests : IDisposable
    {
        /// <summary>
        /// Domain data key of the hosted flag: the constructor sets it and Dispose sets it back to
        /// null.
        /// </summary>
        const string HostedKey = ".:!MonoAspNetHostedApp!:.";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "webconfigtests_" + Guid.NewGuid().ToString("N"));
        readonly string webConfig;
        // Mono caches opened web configurations by virtual path: every test has its own site
        readonly string appVirtualPath = "/site" + Guid.NewGuid().ToString("N");

        public WebConfigManagerTests()
        {
            Directory.CreateDirectory(folder);
            webConfig = Path.Combine(folder, "web.config");
            // Together with the two entries below, this maps the site's virtual path to the test
            // folder, so opening by appVirtualPath finds this test's web.config.
            AppDomain.CurrentDomain.SetData(HostedKey, "yes");
            AppDomain.CurrentDomain.SetData(".appVPath", appVirtualPath);
            AppDomain.CurrentDomain.SetData(".appPath", folder + "/");
        }

        public void Dispose()
        {
            // Cleared before the folder is deleted, so no other test reads a site whose folder is
            // gone.
            AppDomain.CurrentDomain.SetData(HostedKey, null);
            AppDomain.CurrentDomain.SetData(".appVPath", null);
            AppDomain.CurrentDomain.SetData(".appPath", null);
            // A failed deletion is ignored, so cleanup cannot fail a test that passed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        void WriteWebConfig(string content)
        {
            // The given sections are inserted as is between an XML declaration and the
            // configuration root.
            File.WriteAllText(webConfig, "<?xml version=\"1.0\"?>\n<configuration>\n" + content + "\n</configuration>");
        }

        /// <summary>
        /// Shared sections used by several tests: an app setting, a connection string with user and
        /// password, SMTP settings and a culture.
        /// </summary>
        const string Settings = @"
  <appSettings><add key=""title"" value=""Map"" /></appSettings>
  <connectionStrings><add name=""db"" connectionString=""Data Source=127.0.0.1;User ID=gis;Password=secret"" providerName=""System.Data.SqlClient"" /></connectionStrings>
  <system.net><mailSettings><smtp from=""map@example.org""><network host=""127.0.0.1"" port=""25"" /></smtp></mailSettings></system.net>
  <system.web><globalization culture=""de-AT"" uiCulture=""de-AT"" /></system.web>";

        [Fact]
        public void OpensReadsChangesAndSavesWebConfigFile()
        {
            WriteWebConfig(Settings);
            var manager = new WebConfigManager(WebConfigManager.OpenWebConfigFile(webConfig));

            Assert.Equal(webConfig, manager.FilePath);
            Assert.Equal("Map", manager.AppSettings.Settings["title"].Value);
            string connString = manager.ConnectionStrings.ConnectionStrings["db"].ConnectionString;
            // The manager parses user and password out of the connection string text.
            Assert.Equal("gis", manager.ConnectionStringUser(connString));
            Assert.Equal("secret", manager.ConnectionStringPasswd(connString));
            // A connection string without a Password key gives null, not an empty string.
            Assert.Null(manager.ConnectionStringPasswd("Data Source=127.0.0.1"));
            // Spaces around the key and the equals sign are accepted, and the password keeps
            // everything after its first equals sign: Password=a=b gives a=b.
            Assert.Equal("gis", manager.ConnectionStringUser("Data Source=127.0.0.1; User ID = gis; Password=a=b"));
            Assert.Equal("a=b", manager.ConnectionStringPasswd("Data Source=127.0.0.1; User ID = gis; Password=a=b"));
            // no log4net section: no log file
            Assert.Equal("", manager.LogFile());
            Assert.Equal("127.0.0.1", manager.MailSettings.Smtp.Network.Host);
            Assert.Equal("de-AT", manager.Globalization.Culture);

            // Changes go to the opened configuration objects and reach the file only on Save, as
            // the reopened manager shows.
            manager.AppSettings.Settings["title"].Value = "Atlas";
            manager.ConnectionStrings.ConnectionStrings["db"].ConnectionString = "Data Source=127.0.0.1;User ID=gis;Password=new";
            manager.MailSettings.Smtp.From = "atlas@example.org";
            manager.Globalization.Culture = "en-US";
            manager.Save();

            var reopened = new WebConfigManager(WebConfigManager.OpenWebConfigFile(webConfig));
            Assert.Equal("Atlas", reopened.AppSettings.Settings["title"].Value);
            Assert.Equal("new", reopened.ConnectionStringPasswd(reopened.ConnectionStrings.ConnectionStrings["db"].ConnectionString));
            Assert.Equal("atlas@example.org", reopened.MailSettings.Smtp.From);
            Assert.Equal("en-US", reopened.Globalization.Culture);
        }

        [Fact]
        public void SaveWritesADisabledProviderSection()
        {
            WriteWebConfig(@"
  <system.web>
    <membership defaultProvider=""xml"">
      <providers><clear /><add name=""xml"" type=""quanelin.Core3.Web.Providers.SimpleXmlMembershipProvider, quanelin.Core3.Web.Providers"" filepath=""~/App_Data/users.xml"" /></providers>
    </membership>
  </system.web>");
            var config = WebConfigManager.OpenWebConfigFile(webConfig);
            var membership = (MembershipSection)config.GetSection("system.web/membership");
            // as ConfigManager disables the membership provider
            membership.DefaultProvider = null;
            // With the providers also cleared, Save writes a membership section without the entry,
            // and reopening finds no providers.
            membership.Providers.Clear();
            new WebConfigManager(config).Save();

            string saved = File.ReadAllText(webConfig);
            Assert.DoesNotContain("defaultProvider", saved);
            Assert.DoesNotContain("<add name=\"xml\"", saved);
            Assert.Empty(((MembershipSection)WebConfigManager.OpenWebConfigFile(webConfig).GetSection("system.web/membership")).Providers);
        }

        [Fact]
        public void SaveProtectsListedSectionsWithTheConfiguredProvider()
        {
            // Mono's DPAPI provider throws: the web.config names an RSA provider "DataProtectionConfigurationProvider"
            WriteWebConfig(@"
  <configProtectedData>
    <providers>
      <remove name=""DataProtectionConfigurationProvider"" />
      <add name=""DataProtectionConfigurationProvider"" type=""System.Configuration.RsaProtectedConfigurationProvider, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"" keyContainerName=""quaneLinTests"" useMachineContainer=""false"" />
    </providers>
  </configProtectedData>" + Settings);
            var manager = new WebConfigManager(WebConfigManager.OpenWebConfigFile(webConfig));
            // A fresh file has no protected section.
            Assert.False(manager.IsSectionProtected("connectionStrings"));

            // appSettings is protected and then unprotected before saving, so only
            // connectionStrings stays protected.
            manager.ProtectSection("connectionStrings");
            manager.ProtectSection("appSettings");
            manager.UnProtectSection("appSettings");
            Assert.True(manager.IsSectionProtected("connectionStrings"));
            Assert.False(manager.IsSectionProtected("appSettings"));
            // Values changed after protection are written encrypted on Save, so the new password
            // text must not appear in the file.
            manager.ConnectionStrings.ConnectionStrings["db"].ConnectionString = "Data Source=127.0.0.1;User ID=gis;Password=hidden";
            manager.AppSettings.Settings["title"].Value = "Atlas";
            manager.Save();

            string saved = File.ReadAllText(webConfig);
            // The saved section names the configured provider and carries EncryptedData, while the
            // unprotected appSettings value stays readable.
            Assert.Contains("configProtectionProvider=\"DataProtectionConfigurationProvider\"", saved);
            Assert.Contains("EncryptedData", saved);
            Assert.DoesNotContain("hidden", saved);
            Assert.Contains("Atlas", saved);
        }

        [Fact]
        public void LogFileIsTheFileOfTheFirstFileAppender()
        {
            // under Mono a log4net section's configSource is not read (DefaultSection), so the section is inline
            WriteWebConfig(@"
  <configSections><section name=""log4net"" type=""log4net.Config.Log4NetConfigurationSectionHandler, log4net"" /></configSections>
  <log4net>
    <appender name=""rolling"" type=""log4net.Appender.RollingFileAppender""><file value=""/var/log/quaneLin/rolling.log"" /></appender>
    <appender name=""file"" type=""log4net.Appender.FileAppender""><file value=""/var/log/quaneLin/web.log"" /></appender>
  </log4net>");
            // The RollingFileAppender listed first is passed over, and the file of the
            // FileAppender is returned.
            Assert.Equal("/var/log/quaneLin/web.log", new WebConfigManager(WebConfigManager.OpenWebConfigFile(webConfig)).LogFile());
        }

        [Fact]
        public void AgsServicesFileIsReadWithDefaultsAndSavedBesideWebConfig()
        {
            WriteWebConfig(Settings);
            // The AGS services file lives in a config folder beside web.config.
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            string agsFile = Path.Combine(folder, "config", "arcgisservices.config");
            File.WriteAllText(agsFile, @"<arcgisservices>
  <mapservice><name>base</name><url>http://127.0.0.1/arcgis/rest/services/base/MapServer</url></mapservice>
  <mapservice><name>roads</name><url>http://127.0.0.1/arcgis/rest/services/roads/MapServer</url><imgDPI>150</imgDPI></mapservice>
</arcgisservices>");

            // Opened by the virtual path set in the constructor, which maps to the test folder, so
            // FilePath is the web.config written above.
            var manager = new WebConfigManagerAGS(appVirtualPath);
            Assert.Equal(webConfig, manager.FilePath);
            // The file has no gpservice elements, so GPServiceConfig is null.
            Assert.Null(manager.GPServiceConfig);
            var services = manager.MapServiceConfig;
            // Missing columns are filled with defaults: dataframe (default), imgDPI 96, imgFormat
            // JPG. The second row keeps its own imgDPI of 150.
            Assert.Equal("(default)", services.Rows[0]["dataframe"]);
            Assert.Equal("96", services.Rows[0]["imgDPI"]);
            Assert.Equal("150", services.Rows[1]["imgDPI"]);
            Assert.Equal("JPG", services.Rows[1]["imgFormat"]);

            // Editing the DataTable row and saving rewrites the services file, and a new manager
            // reads the change back.
            services.Rows[1]["imgFormat"] = "PNG";
            manager.Save();

            Assert.Contains("<imgFormat>PNG</imgFormat>", File.ReadAllText(agsFile));
            Assert.Equal("PNG", new WebConfigManagerAGS(appVirtualPath).MapServiceConfig.Rows[1]["imgFormat"]);

            // a file of geoprocessing services only
            File.WriteAllText(agsFile, @"<arcgisservices>
  <gpservice><name>buffer</name><url>http://127.0.0.1/arcgis/rest/services/buffer/GPServer</url></gpservice>
</arcgisservices>");
            // With only a gpservice in the file, MapServiceConfig is null and the geoprocessing
            // rows load.
            var gpOnly = new WebConfigManagerAGS(appVirtualPath);
            Assert.Null(gpOnly.MapServiceConfig);
            Assert.Equal("buffer", gpOnly.GPServiceConfig.Rows[0]["name"]);
        }
    }

    /// <summary>
    /// Runs alone: while its AppDomain data is set, Mono's configuration in any other test reads its web.config.
    /// </summary>
    [CollectionDefinition("HostedAppDomain", DisableParallelization = true)]
    public class HostedAppDomainCollection
    {
    }
}

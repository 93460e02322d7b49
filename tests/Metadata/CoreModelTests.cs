using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Providers;
using quanelin.Core3.Web.MapResources;
using System.Web.Configuration;
using Xunit;

namespace quaneLin.Tests.Metadata
{
    /// <summary>
    /// Application's merge of its own and its repositories' map resources, the configured
    /// extensions, and bug reports by mail.
    /// </summary>
    public class CoreModelTests
    {
        [Fact]
        public void DirectResourcesWinOverRepositoryResourcesOfTheSameName()
        {
            var app = new Application("a", "A");
            var direct = new BraleviaMapResourceWMS("topo", "Direct", "http://127.0.0.1/wms", null);
            var render = new BraleviaMapResourceXYZ("topo", "From repository", "http://127.0.0.1/{z}/{x}/{y}", null);
            var query = new BraleviaMapResourceAGS("topo_q", "Query", "http://127.0.0.1/ags", null, MapTypeAGS.Image, 100) { IsPrivate = true };
            query.AddRoleName("editors");
            app.AddMapResources(direct);
            app.AddMapRepositories(new BraleviaMapRepository(render, query, null, "topo"));

            Assert.Same(direct, app.GetMapResources()["topo"]);
            Assert.Equal(new[] { "topo", "topo_q" }, app.GetMapResources().Keys);
            Assert.Equal(new[] { "topo" }, app.GetMapResources(false).Keys);
            Assert.Equal(new[] { "topo" }, app.GetMapResources(new[] { "viewers" }).Keys);
            Assert.Equal(new[] { "topo", "topo_q" }, app.GetMapResources(new[] { "viewers", "editors" }).Keys);

            Assert.Equal("http://127.0.0.1/ags", new MapResourceIndexModelItem(query).Url);
            Assert.Null(new MapResourceIndexModelItem(query).TypeOptions["FeatureServerUrl"]);
            Assert.Empty(new MapResourceIndexModelItem(render).TypeOptions);
        }

        [Fact]
        public void ExtensionsAreReadFromTheirSection()
        {
            WebDomain.Run(ReadExtensions);
        }

        static void ReadExtensions()
        {
            var section = (ExtensionSection)WebConfigurationManager.GetSection("system.web/bralevia.extensions");
            List<ExtensionsProvider> extensions = ExtensionsProvider.GetExtensionsProvider(section);
            Assert.Equal(new[] { "list", "builder" }, extensions.Select(e => e.Name));
            Assert.False(extensions[0].Enabled);
            Assert.Equal("red", extensions[0].Parameters["color"]);
            Assert.True(extensions[1].Enabled);
            Assert.IsType<System.Text.StringBuilder>(extensions[1].CreateInstance());
        }

        /// <summary>
        /// The mail goes to the SMTP stand-in (stubs/SmtpPickup), which writes it into a folder.
        /// </summary>
        [Fact]
        public void BugReportIsMailed()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mails_" + Guid.NewGuid().ToString("N"));
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "SmtpPickup", "smtp_pickup.py");
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" 0 \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                int port = int.Parse(server.StandardOutput.ReadLine().Split(':').Last());
                WebDomain.Run(MailBug, smtpPort: port);

                string mail = File.ReadAllText(Directory.GetFiles(folder).Single());
                Assert.Contains("X-Receiver: <developer.one@company.example>", mail);
                Assert.Contains("X-Receiver: <developer.two@company.example>", mail);
                Assert.Contains("Subject: Bug report", mail);
                Assert.Contains("Bug von Ann (ann@example.org)", mail);
                Assert.Contains("layer 3 failed", mail);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        static void MailBug()
        {
            // Setting the name first loads the providers too.
            BugsService.ApplicationName = "city maps";
            Assert.Equal("city maps", BugsService.ApplicationName);
            Assert.True(BugsService.Enabled);

            var bug = new BugModel { Description = "map is empty", SenderName = "Ann", SenderEmail = "ann@example.org", AppName = "city" };
            bug.Exception.Errors.Add(new ErrorModel { Message = "layer 3 failed" });
            Assert.True(BugsService.AddBug(bug));
        }

        [Fact]
        public void EmailProviderKeepsItsConfiguredApplicationName()
        {
            var provider = new EmailBugsProvider();
            provider.Initialize("mail", new System.Collections.Specialized.NameValueCollection { { "applicationName", "city" } });
            Assert.Equal("city", provider.ApplicationName);
        }
    }
}

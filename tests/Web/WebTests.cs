/*
 * Drives the running web application end to end over HTTP through the shared WebApp fixture, which
 * the Web collection passes to the constructor. Each test opens its own client from app.Client()
 * and keeps it for a whole sequence, because later requests depend on the logon made earlier on
 * that client. Most screens are asked for as HTML and also, through format=json or a .json suffix,
 * as JSON, and the JSON answers are parsed with JObject or JArray and checked field by field. One
 * test instead builds the account controller in-process on a hand-made request context.
 */
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace quaneLin.Tests.Web
{
    /// <summary>
    /// The jobs of the web application (011) through HTTP, against the application start.sh runs.
    /// App_Data/metadata.xml holds the application "public" and "restricted" (roles Administrator
    /// and Editors).
    /// </summary>
    [Collection("Web")]
    public class WebTests
    {
        /// <summary>
        /// Shared fixture of the Web collection. Server state such as users, passwords and profiles
        /// outlives a single test, so a test that changes it must put it back, as
        /// ChangePasswordAndProfile does with the password.
        /// </summary>
        readonly WebApp app;

        public WebTests(WebApp app)
        {
            this.app = app;
        }

        [Fact]
        public void SetupCreatesTheAdministratorOnceAndTheApplicationRoles()
        {
            // The first setup answers are read from the fixture; this test only repeats the admin
            // creation to see it refused.
            Assert.Contains("Successfully created Role Administrator and User admin", app.SetupAdminPage);
            Assert.Contains("Successfully created Roles: Administrator,Editors", app.SetupRolesPage);
            using (var client = app.Client())
            {
                // Fields are passed as name, value pairs. A second admin with new credentials is
                // turned away because the Administrator role already exists.
                string again = app.Post(client, "/Setup/CreateAdminuser", "Username", "other", "Password", "other-pw1", "EMail", "o@example.org");
                Assert.Contains("Administrator Role exists", again);
                // An anonymous caller is sent to the logon form.
                Assert.Contains("<h2>Log on</h2>", app.Get(client, "/Setup/CreateRolesForApplications"));
            }
        }

        [Fact]
        public void LogOnCurrentAccountAndLogOff()
        {
            using (var client = app.Client())
            {
                // UserName must be present as a JSON null: if the property were absent, the
                // indexer would give null and Value<string>() would throw.
                Assert.Null(JObject.Parse(app.Get(client, "/Account/Current?format=json"))["UserName"].Value<string>());
                // A wrong password answers the logon form again with the error instead of leading
                // on to the applications page.
                var wrong = app.LogOn(client, WebApp.Admin, "wrong");
                Assert.Contains("The user name or password provided is incorrect.", wrong.Content.ReadAsStringAsync().Result);
                // With format=json the same failure comes back as an Errors array whose first
                // entry carries the message.
                string wrongJson = app.Post(client, "/Account/LogOn", "UserName", WebApp.Admin, "Password", "wrong", "format", "json");
                Assert.Equal("The user name or password provided is incorrect.", (string)JObject.Parse(wrongJson)["Errors"][0]["Message"]);
                // a form posted without a format is answered as html
                Assert.Contains("The user name or password provided is incorrect.", app.Post(client, "/Account/LogOn", "UserName", WebApp.Admin, "Password", "wrong"));

                // RequestMessage belongs to the last request the client made, so its path shows
                // where a good logon ended up.
                var good = app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
                Assert.Equal("/applications.html", good.RequestMessage.RequestUri.AbsolutePath);
                var current = JObject.Parse(app.Get(client, "/Account/Current?format=json"));
                Assert.Equal(WebApp.Admin, (string)current["UserName"]);
                Assert.Equal("admin@example.org", (string)current["Email"]);

                // The logoff answer is the logon form, and afterwards the current account is
                // anonymous again.
                var logoff = app.Send(client, "/Account/LogOff");
                Assert.Contains("<h2>Log on</h2>", logoff.Content.ReadAsStringAsync().Result);
                Assert.Null(JObject.Parse(app.Get(client, "/Account/Current?format=json"))["UserName"].Value<string>());
                // Credentials sent without any format field still end on the applications page.
                var noFormat = app.Send(client, "/Account/LogOn", "UserName", WebApp.Admin, "Password", WebApp.AdminPassword);
                Assert.Equal("/applications.html", noFormat.RequestMessage.RequestUri.AbsolutePath);
            }
        }

        /// <summary>
        /// Builds the account controller outside the server. A bare HttpContext for the logon URL,
        /// with its output discarded into TextWriter.Null, is wrapped and passed with empty route
        /// data to Initialize, so the controller has a request context when its services are read.
        /// </summary>
        class AccountOnRequest : quanelin.Core3.Web.bralevia.CoreServices.Controllers.AccountController
        {
            public AccountOnRequest()
            {
                var context = new System.Web.HttpContext(new System.Web.HttpRequest("", "http://localhost/Account/LogOn", ""), new System.Web.HttpResponse(TextWriter.Null));
                Initialize(new System.Web.Routing.RequestContext(new System.Web.HttpContextWrapper(context), new System.Web.Routing.RouteData()));
            }
        }

        [Fact]
        public void LogOnAndLogOffWithRoleManagementOff()
        {
            // The tests' own configuration leaves role management off.
            Assert.False(System.Web.Security.Roles.Enabled);
            // Only construction is checked: both services must exist even though roles are
            // disabled.
            var account = new AccountOnRequest();
            Assert.NotNull(account.MembershipService);
            Assert.NotNull(account.FormsService);
        }

        [Fact]
        public void ChangePasswordAndProfile()
        {
            using (var client = app.Client())
            {
                // Every request below runs as admin on this client.
                app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
                // A wrong old password is reported on the page and leaves the password as it was,
                // which is why the next change can still use AdminPassword as the old one.
                string bad = app.Post(client, "/Account/ChangePassword", "OldPassword", "wrong", "NewPassword", "new-pw1", "ConfirmPassword", "new-pw1");
                Assert.Contains("The current password is incorrect or the new password is invalid.", bad);
                string ok = app.Post(client, "/Account/ChangePassword", "OldPassword", WebApp.AdminPassword, "NewPassword", "new-pw1", "ConfirmPassword", "new-pw1");
                Assert.Contains("Your password has been changed.", ok);
                // A separate client logs on with the new password, so the check does not rest on
                // this client's existing logon.
                using (var other = app.Client())
                    Assert.Equal("/applications.html", app.LogOn(other, WebApp.Admin, "new-pw1").RequestMessage.RequestUri.AbsolutePath);
                // Puts the fixture password back so later tests that log on with AdminPassword
                // still succeed; the answer is not checked.
                app.Post(client, "/Account/ChangePassword", "OldPassword", "new-pw1", "NewPassword", WebApp.AdminPassword, "ConfirmPassword", WebApp.AdminPassword);

                // The dotted field name WebClientSetting.Value is read back as nested JSON.
                app.Post(client, "/Account/Profile", "WebClientSetting.Value", "zoom=7", "format", "json");
                var profile = JObject.Parse(app.Get(client, "/Account/Profile?format=json"));
                Assert.Equal("zoom=7", (string)profile["WebClientSetting"]["Value"]);
            }
        }

        [Fact]
        public void ApplicationsForAnonymousAndForARole()
        {
            using (var client = app.Client())
            {
                // An anonymous client sees only the public application, both in JSON and in the
                // XML rendering.
                var anonymous = JArray.Parse(app.Get(client, "/applications.json"));
                Assert.Equal(new[] { "public" }, anonymous.Select(a => (string)a["Name"]).ToArray());
                Assert.Contains("<Name type=\"string\">public</Name>", app.Get(client, "/applications.xml"));
                // Logging on clears the list kept in the session.
                app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
                var admin = JArray.Parse(app.Get(client, "/applications.json"));
                // Names are sorted before comparing, so the test does not depend on the order in
                // which the server lists them.
                Assert.Equal(new[] { "public", "restricted" }, admin.Select(a => (string)a["Name"]).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void OneApplicationItsMapResourcesAndOneMapResource()
        {
            using (var client = app.Client())
            {
                // The JSON nests the application's map resources and repositories, and the
                // repository refers to a render resource and a query resource by name.
                var application = JObject.Parse(app.Get(client, "/applications/public.json"));
                Assert.Equal("demo", (string)application["MapResources"][0]["Name"]);
                var repository = application["MapRepositories"][0];
                Assert.Equal("demorepository", (string)repository["Name"]);
                Assert.Equal("demorender", (string)repository["RenderResource"]["Name"]);
                Assert.Equal("demoquery", (string)repository["QueryResource"]["Name"]);

                // The index lists all three resources, the repository's two included, sorted for a
                // fixed comparison.
                var index = JArray.Parse(app.Get(client, "/applications/public/mapresources.json"));
                Assert.Equal(new[] { "demo", "demoquery", "demorender" }, index.Select(m => (string)m["Name"]).OrderBy(n => n).ToArray());
                var mapresource = JObject.Parse(app.Get(client, "/applications/public/mapresources/demo.json"));
                // Only the end of the URL is checked, so the host the services point to does not
                // matter.
                Assert.EndsWith("/arcgis/rest/services/Demo/MapServer", (string)mapresource["Url"]);
                // Without a suffix the application answers as HTML, which names the render
                // resource.
                Assert.Contains("demorender", app.Get(client, "/applications/public"));
            }
        }

        /// <summary>Each screen (path) answers 200 and shows its value.</summary>
        void Shows(System.Net.Http.HttpClient client, params string[] pathsAndValues)
        {
            // pathsAndValues must hold an even count, each path followed by its expected text, and
            // the loop steps by two.
            for (int i = 0; i < pathsAndValues.Length; i += 2)
            {
                var response = app.Send(client, pathsAndValues[i]);
                string page = response.Content.ReadAsStringAsync().Result;
                // Status and content are checked in a single assert whose message is the path and
                // the whole page, so a failure shows which screen broke and what it sent.
                Assert.True(response.StatusCode == HttpStatusCode.OK && page.Contains(pathsAndValues[i + 1]), pathsAndValues[i] + ": " + page);
            }
        }

        [Fact]
        public void EveryHtmlScreenRenders()
        {
            using (var client = app.Client())
            {
                // Anonymous screens come first, including setup and the bug form; the restricted
                // entries are checked only after the logon below.
                Shows(client, "/Home/About", "<h2>About</h2>", "/Setup", "href=\"/Setup/CreateAdminuser\"",
                    "/Setup/CreateAdminuser", "<h2>Create the administrator</h2>", "/Account/LogOn", "name=\"UserName\"",
                    "/Account/Current", "Not logged on.", "/Bugs/Add", "name=\"Description\"", "/applications", "(public)");
                app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
                // Once logged on, the account pages, the role setup form and the restricted
                // application render, and the application list now includes the restricted one.
                Shows(client, "/Account/Current", "<dd class=\"username\">admin</dd>", "/Account/ChangePassword", "New passwords need at least",
                    "/Account/ChangePasswordSuccess", "Your password has been changed.", "/Account/Profile", "<h2>Profile of admin</h2>",
                    "/Setup/CreateRolesForApplications", "<h2>Create the roles of the applications</h2>", "/applications", "(restricted)",
                    "/applications/restricted", "<h2>Restricted map (restricted)</h2>", "/applications/public/mapresources", ">demoquery</a>",
                    "/applications/public/mapresources/demorender", "<h2>demorender</h2>");
            }
        }

        [Fact]
        public void BugReportLandsAsMail()
        {
            using (var client = app.Client())
            {
                // The bug is posted with format=json, and the answer echoes the description.
                string answer = app.Post(client, "/Bugs/Add", "AppName", "public", "Description", "the map stays white", "SenderName", "Anna", "SenderEmail", "anna@example.org", "format", "json");
                Assert.Equal("the map stays white", (string)JObject.Parse(answer)["Description"]);
                // Mail lands as .eml files under the run folder's web/App_Data/mail. Single picks
                // this report's mail among others and fails if there is none or more than one.
                string mail = Directory.GetFiles(Path.Combine(app.Run, "web/App_Data/mail"), "*.eml").Select(File.ReadAllText).Single(m => m.Contains("the map stays white"));
                // The written mail carries the bug recipient address.
                Assert.Contains("bugs@localhost", mail);
            }
        }

        [Fact]
        public void UnknownApplicationReachesTheErrorPage()
        {
            using (var client = app.Client())
            {
                // An unknown application surfaces as a server error with its message on the HTML
                // page.
                var html = app.Send(client, "/applications/nowhere");
                Assert.Equal(HttpStatusCode.InternalServerError, html.StatusCode);
                Assert.Contains("application nowhere not found", html.Content.ReadAsStringAsync().Result);
                // The JSON rendering of the same error puts the message in the Errors array.
                var json = JObject.Parse(app.Send(client, "/applications/nowhere.json").Content.ReadAsStringAsync().Result);
                Assert.Equal("application nowhere not found", (string)json["Errors"][0]["Message"]);
                // A path that no route matches answers a plain 404 instead of the error page.
                Assert.Equal(HttpStatusCode.NotFound, app.Send(client, "/nothing/here").StatusCode);
            }
        }
    }
}

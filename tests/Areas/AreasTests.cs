/*
 * Runs the ConfigManager and MetadataManager areas end to end. Each test takes a client from the
 * shared WebApp fixture, logs on and posts forms as alternating field names and values. It then
 * checks both the HTML that comes back and the Web.config file that the saves rewrite. All tests
 * of the Areas collection share one application instance and run one at a time, so whatever a test
 * saves stays for the tests after it: connection strings, provider settings and the viewer user
 * added to users.xml. Delete buttons are pressed by pulling a form's action and anti-forgery token
 * out of a list page with a regular expression.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using quaneLin.Tests.Web;
using Xunit;

namespace quaneLin.Tests.Areas
{
    /// <summary>
    /// xUnit creates one WebApp for every test class marked [Collection("Areas")], runs their tests
    /// one after another rather than in parallel, and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("Areas")]
    public class AreasCollection : ICollectionFixture<WebApp>
    {
    }

    /// <summary>
    /// The ConfigManager and MetadataManager areas (011) through HTTP on an application of their own
    /// (their saves rewrite its web.config, and Mono restarts it), logged on as the administrator.
    /// </summary>
    [Collection("Areas")]
    public class AreasTests
    {
        readonly WebApp app;
        readonly string webConfig;

        public AreasTests(WebApp app)
        {
            this.app = app;
            // The saves write this file directly, so tests read it to check what was stored, not
            // only what the pages show.
            webConfig = Path.Combine(app.Run, "web", "Web.config");
        }

        System.Net.Http.HttpClient Admin()
        {
            // Each call gives a new client with its own logon as WebApp.Admin, and the caller
            // disposes it.
            var client = app.Client();
            app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
            return client;
        }

        /// <summary>Posts the Delete form (with its anti-forgery token) of the list row whose action ends in =name.</summary>
        System.Net.Http.HttpResponseMessage Delete(System.Net.Http.HttpClient client, string list, string name)
        {
            // Group 1 is the form action, for example /ConfigManager/ConnSettings/Delete?name=cs1
            // when name is cs1, and group 2 is the token. The match holds only when the hidden
            // token input follows the form tag at once, with the attributes in this order.
            var form = Regex.Match(list, "action=\"([^\"]*/Delete\\?\\w+=" + name + ")\" method=\"post\"><input name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"");
            // The token goes back under the field name the form itself uses, because the Delete
            // action is posted rather than fetched.
            return app.Send(client, form.Groups[1].Value, "__RequestVerificationToken", form.Groups[2].Value);
        }

        [Fact]
        public void SmtpSettingsAreSavedAndTheOtherSectionsKept()
        {
            using (var client = Admin())
            {
                // "kept" is created first so that the general-settings save below can be shown to
                // leave the connection strings intact.
                app.Post(client, "/ConfigManager/ConnSettings/Create", "Name", "kept", "Provider", "System.Data.SqlClient", "ConnectionString", "Data Source=127.0.0.1");
                string saved = app.Post(client, "/ConfigManager/GeneralSettings", "Smtp.From", "maps@example.org", "Smtp.Host", "127.0.0.1", "Smtp.Port", "2626", "Globalization.Culture", "de-AT");
                Assert.Contains("value=\"maps@example.org\"", saved);

                string page = app.Get(client, "/ConfigManager/GeneralSettings");
                Assert.Contains("value=\"2626\"", page);
                // The culture list has to come back with the saved de-AT preselected, not only the
                // text fields.
                Assert.Contains("<option selected=\"selected\" value=\"de-AT\">", page);
                // Mono's Save alone drops the sections and elements it read but did not change
                string config = File.ReadAllText(webConfig);
                // Each assertion looks for an entry that the general-settings save did not touch:
                // the connection string made above, a log4net appender, a ConfigManager key, the
                // SMTP pickup directory and the users file of a hashed-password provider.
                Assert.Contains("name=\"kept\"", config);
                Assert.Contains("<appender name=\"File\" type=\"log4net.Appender.FileAppender\">", config);
                Assert.Contains("key=\"ConfigManager.AdministratorRolenames\"", config);
                Assert.Contains("<specifiedPickupDirectory", config);
                Assert.Contains("filepath=\"~/App_Data/users.xml\" passwordFormat=\"Hashed\"", config);
            }
        }

        [Fact]
        public void ConnectionStringsCreateEditDelete()
        {
            using (var client = Admin())
            {
                // each save is listed at once (a second-long output cache listed the page as it was before)
                Assert.Contains("<td>cs1</td><td>System.Data.SqlClient</td><td>Data Source=127.0.0.1;Initial Catalog=one</td>",
                    app.Post(client, "/ConfigManager/ConnSettings/Create", "Name", "cs1", "Provider", "System.Data.SqlClient", "ConnectionString", "Data Source=127.0.0.1;Initial Catalog=one"));
                // A second entry with another provider lets the list be checked for both rows, and
                // later lets cs1 be deleted while cs2 stays.
                string list = app.Post(client, "/ConfigManager/ConnSettings/Create", "Name", "cs2", "Provider", "OraOLEDB.Oracle", "ConnectionString", "Data Source=orcl");
                Assert.Contains("<td>cs1</td>", list);
                Assert.Contains("<td>cs2</td><td>OraOLEDB.Oracle</td><td>Data Source=orcl</td>", list);

                // The Edit form preselects the stored provider, here OraOLEDB.Oracle.
                Assert.Contains("<option selected=\"selected\" value=\"OraOLEDB.Oracle\">", app.Get(client, "/ConfigManager/ConnSettings/Edit?name=cs2"));
                // Both provider and connection string of cs2 change, and the list returned by the
                // post shows the new values.
                Assert.Contains("<td>cs2</td><td>System.Data.SqlClient</td><td>Data Source=127.0.0.1;Initial Catalog=two</td>",
                    app.Post(client, "/ConfigManager/ConnSettings/Edit?name=cs2", "Name", "cs2", "Provider", "System.Data.SqlClient", "ConnectionString", "Data Source=127.0.0.1;Initial Catalog=two"));

                // a plain GET (a link followed) deletes nothing; the list's Delete button posts its form
                app.Get(client, "/ConfigManager/ConnSettings/Delete?name=cs1");
                // The list is loaded again both to show cs1 survived the GET and to take a fresh
                // Delete form from it.
                list = app.Get(client, "/ConfigManager/ConnSettings");
                Assert.Contains("<td>cs1</td>", list);
                // The response body is read synchronously through Result and is the list after the
                // deletion.
                list = Delete(client, list, "cs1").Content.ReadAsStringAsync().Result;
                Assert.DoesNotContain("<td>cs1</td>", list);
                Assert.Contains("<td>cs2</td>", list);
                string config = File.ReadAllText(webConfig);
                Assert.DoesNotContain("name=\"cs1\"", config);
                // The exact add element shows that the edit of cs2 was written to the file, not
                // only listed.
                Assert.Contains("<add name=\"cs2\" providerName=\"System.Data.SqlClient\" connectionString=\"Data Source=127.0.0.1;Initial Catalog=two\" />", config);
            }
        }

        [Fact]
        public void ExtensionDisabledAndEnabledAgain()
        {
            // dataexport: no test of this application instance calls it (routes change only at the next start anyway)
            using (var client = Admin())
            {
                // {0} is the enabled value written to the file. In the box below it is either
                // checked="checked" plus a space or nothing, so string.Format(box, "") gives the
                // unchecked input.
                const string extension = "<add name=\"dataexport\" type=\"quanelin.Core3.Web.bralevia.Extension.DataExport.DataExportController, quanelin.Core3.Web.bralevia.Extension\" enabled=\"{0}\" />";
                const string box = "<td><input {0}name=\"[2].Enabled\" type=\"checkbox\" value=\"true\" />";
                string page = app.Get(client, "/ConfigManager/ExtensionsSettings");
                Assert.Contains("<input name=\"[2].Name\" type=\"hidden\" value=\"dataexport\" />dataexport</td>", page);
                Assert.Contains("<td>DataExportController</td>", page);
                Assert.Contains(string.Format(box, "checked=\"checked\" "), page);
                // the disabled QuerySimpleSearch is listed unchecked
                Assert.Contains("<td><input name=\"[9].Enabled\" type=\"checkbox\" value=\"true\" />", page);

                // dataexport is first seen checked, so going false then true leaves it enabled, as
                // it was found.
                foreach (bool enabled in new[] { false, true })
                {
                    // Only one row is posted, so it takes index [0] here, not the [2] it has on
                    // the page.
                    app.Post(client, "/ConfigManager/ExtensionsSettings", "[0].Name", "dataexport", "[0].Enabled", enabled ? "true" : "false");
                    Assert.Contains(string.Format(extension, enabled ? "true" : "false"), File.ReadAllText(webConfig));
                    Assert.Contains(string.Format(box, enabled ? "checked=\"checked\" " : ""), app.Get(client, "/ConfigManager/ExtensionsSettings"));
                }
            }
        }

        [Fact]
        public void LogFileDownload()
        {
            using (var client = Admin())
            {
                var response = app.Send(client, "/ConfigManager/GeneralSettings/LogFile");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Trim('"') strips the quotes a Content-Disposition file name may carry before the
                // name is matched against logfile-, eight digits, a dash, six digits and .txt.
                Assert.Matches(@"^logfile-\d{8}-\d{6}\.txt$", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            }
        }

        [Fact]
        public void ProviderSettingsSwitchedAndEdited()
        {
            using (var client = Admin())
            {
                // the templates offer the providers this project has
                string edit = app.Get(client, "/ConfigManager/MembershipProviderSettings/Edit");
                // The template offers the Oracle provider of this project and the default path of
                // the XML users file.
                Assert.Contains("OraDbAuacMembershipProvider", edit);
                Assert.Contains("value=\"~/App_Data/users.xml\"", edit);

                // Disabling the bugs section removes the only checked box from the page and leaves
                // no bralevia.bugs element with enabled="true" in the file.
                string page = app.Post(client, "/ConfigManager/BugsProviderSettings", "Enabled", "false", "DefaultProvider", "EmailBugsProvider");
                Assert.DoesNotContain("checked=\"checked\"", page);
                Assert.DoesNotMatch("<bralevia.bugs [^>]*enabled=\"true\"", File.ReadAllText(webConfig));

                // Re-enabled with one provider that has a single mailto parameter.
                app.Post(client, "/ConfigManager/BugsProviderSettings/Edit", "Enabled", "true", "DefaultProvider", "EmailBugsProvider",
                    "Providers[0].Name", "EmailBugsProvider", "Providers[0].Type", "quanelin.Core3.Web.bralevia.Providers.EmailBugsProvider, quanelin.Core3.Web.bralevia.Providers",
                    "Providers[0].Parameters[0].Key", "mailto", "Providers[0].Parameters[0].Value", "admins@localhost");
                page = app.Get(client, "/ConfigManager/BugsProviderSettings");
                Assert.Contains("checked=\"checked\"", page);
                // The list joins parameters as key=value pairs separated by a comma and a space,
                // and applicationName=/ appears although the form did not post it.
                Assert.Contains("mailto=admins@localhost, applicationName=/", page);

                // a saved profile provider keeps its parameters on the next save
                app.Post(client, "/ConfigManager/ProfileProviderSettings/Edit", "Enabled", "true", "DefaultProvider", "SimpleXmlProfileProvider",
                    "Providers[0].Name", "SimpleXmlProfileProvider", "Providers[0].Parameters[0].Key", "description", "Providers[0].Parameters[0].Value", "xml files");
                // This second save posts no Providers fields, yet the description parameter saved
                // before is still listed.
                Assert.Contains("description=xml files", app.Post(client, "/ConfigManager/ProfileProviderSettings", "Enabled", "true", "DefaultProvider", "SimpleXmlProfileProvider"));

                // membership switched off (no default provider, no providers) and on again from the template
                page = app.Post(client, "/ConfigManager/MembershipProviderSettings", "Enabled", "false", "DefaultProvider", "SimpleXmlMembershipProvider");
                // The providers table ends right after its header row, so membership has no
                // providers left.
                Assert.Matches("<th>Parameters</th></tr>\\s*</table>", page);
                // An Edit post without any Providers fields brings the provider back from the
                // template, which the next line confirms.
                app.Post(client, "/ConfigManager/MembershipProviderSettings/Edit", "Enabled", "true", "DefaultProvider", "SimpleXmlMembershipProvider");
                Assert.Contains("<td>SimpleXmlMembershipProvider</td>", app.Get(client, "/ConfigManager/MembershipProviderSettings"));
            }
        }

        [Fact]
        public void ApplicationCreateEditListDelete()
        {
            using (var client = Admin())
            {
                var created = app.Send(client, "/MetadataManager/Applications/Create", "Name", "cityplan", "Titel", "City plan");
                // The path of the response's request is the page the create ended on, the area's
                // start page.
                Assert.EndsWith("/MetadataManager", created.RequestMessage.RequestUri.AbsolutePath);
                Assert.Contains("Application updated", app.Post(client, "/MetadataManager/Applications/Edit?appname=cityplan", "Name", "cityplan", "Titel", "City map"));

                Assert.Contains("<td>cityplan</td><td>City map</td>", app.Get(client, "/MetadataManager/Applications/List"));
                Assert.Contains("<h2>Security of cityplan</h2>", app.Get(client, "/MetadataManager/cityplan/Security"));
                // A second administrator client with its own session also finds the new
                // application among the Name values of /applications.json.
                using (var other = Admin())
                    Assert.Contains("cityplan", JArray.Parse(app.Get(other, "/applications.json")).Select(a => (string)a["Name"]));

                // As with connection strings, a GET to Delete removes nothing, so the list still
                // shows cityplan.
                app.Get(client, "/MetadataManager/Applications/Delete?appname=cityplan");
                string list = app.Get(client, "/MetadataManager/Applications/List");
                Assert.Contains("<td>cityplan</td>", list);
                // The pattern's \w+= matches appname=, so the row's form is found by the
                // application name.
                Delete(client, list, "cityplan");
                Assert.DoesNotContain("cityplan", app.Get(client, "/MetadataManager/Applications/List"));
                // the error path of a missing application: the action's view with the message
                Assert.Contains("<ul class=\"usermessages error\" ><li>", app.Get(client, "/MetadataManager/Applications/Edit?appname=cityplan"));
            }
        }

        [Fact]
        public void UserWithoutTheAdministratorRoleIsRefused()
        {
            string users = Path.Combine(app.Run, "web", "App_Data", "users.xml");
            // The password is stored as the lowercase hex MD5 of its UTF-8 bytes, without dashes,
            // which is the form this test expects the hashed users file to hold.
            string hash = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("viewer-pw1"))).Replace("-", "").ToLowerInvariant();
            // The viewer user is inserted right after the literal <users> tag and stays in the
            // file for the rest of the shared application's run.
            File.WriteAllText(users, File.ReadAllText(users).Replace("<users>", "<users><add username=\"viewer\" password=\"" + hash + "\" email=\"v@example.org\" active=\"true\" />"));
            using (var client = app.Client())
            {
                // Logging on succeeds and ends on an /applications path, so the refusals below
                // come from the missing role, not a failed logon.
                Assert.Contains("/applications", app.LogOn(client, "viewer", "viewer-pw1").RequestMessage.RequestUri.AbsolutePath);
                // Each administration page answers the viewer with the logon page instead of its
                // content.
                foreach (string path in new[] { "/ConfigManager/GeneralSettings", "/ConfigManager/ConnSettings", "/MetadataManager/Applications/List" })
                    Assert.Contains("<h2>Log on</h2>", app.Get(client, path));
            }
        }
    }
}

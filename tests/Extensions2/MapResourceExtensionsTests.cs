/*
 * Exercises the map-resource extensions Layers, Feature and MapProxy over HTTP through the shared
 * WebApp fixture, in the applications "public" and "restricted". Paths are built from the Public
 * and Restricted constants; XlsxText reads a downloaded workbook back to text for Contains checks.
 * Export tests fetch the file by the DownloadUrl of the JSON answer, and download routes are
 * checked with the DownloadOfTempFile probe of ExtensionsTests. The Basic-credentials test changes
 * the admin's password and restores it in a finally block, so later tests of the collection can
 * still log on with WebApp.AdminPassword.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using quaneLin.Tests.Web;
using Xunit;

namespace quaneLin.Tests.Extensions2
{
    /// <summary>
    /// The map-resource extensions (014: Layers, Feature, MapProxy) through HTTP, on the
    /// application start.sh runs with the stand-in map server. In its App_Data/metadata.xml the application
    /// "public" holds demo (AGS, useproxy="false"), demorender (WMS, cachetime 60) and demoquery (AGS, links
    /// and the link attribute WIKI on its layer Cities); "restricted" holds demo (AGS, proxied).
    /// </summary>
    [Collection("Web")]
    public class MapResourceExtensionsTests
    {
        /// <summary>
        /// Map resources of the application "public"; the tests append a resource name and its
        /// extension route.
        /// </summary>
        const string Public = "/applications/public/mapresources";
        /// <summary>
        /// The same resource path in "restricted", used to check that access is refused there.
        /// </summary>
        const string Restricted = "/applications/restricted/mapresources";
        readonly WebApp app;

        public MapResourceExtensionsTests(WebApp app)
        {
            this.app = app;
        }

        /// <summary>
        /// Joins the first worksheet's text with the shared string table's text, because a cell's
        /// string can be stored in either; a workbook without shared strings has no such part.
        /// </summary>
        static string XlsxText(byte[] bytes)
        {
            using (var doc = SpreadsheetDocument.Open(new MemoryStream(bytes), false))
            {
                return doc.WorkbookPart.WorksheetParts.First().Worksheet.InnerText
                    + (doc.WorkbookPart.SharedStringTablePart == null ? "" : doc.WorkbookPart.SharedStringTablePart.SharedStringTable.InnerText);
            }
        }

        [Fact]
        public void LayersGetFeaturesAsJson()
        {
            using (var client = app.Client())
            {
                // The where clause is escaped so its quotes and '=' survive the query string;
                // COUNTRY='DE' must yield exactly three cities.
                var results = app.Json(client, Public + "/demo/extensions/layers/0/getfeatures.json?where=" + Uri.EscapeDataString("COUNTRY='DE'"));
                Assert.Equal("demo", (string)results[0]["MapResourceName"]);
                // The exact sequence is compared, so the names must come back in this order.
                Assert.Equal(new[] { "Berlin", "Hamburg", "Munich" }, results[0]["Results"].Select(f => (string)f["Attributes"]["NAME"]));
                // A where clause the server refuses is an error.
                Assert.Equal(HttpStatusCode.InternalServerError, app.Send(client, Public + "/demo/extensions/layers/0/getfeatures.json?where=NOPE%3D1").StatusCode);
            }
        }

        [Fact]
        public void LayersGetFeaturesAsXlsxWithLinksAndDownload()
        {
            using (var client = app.Client())
            {
                // outtype=xlsx makes the route answer with a file description instead of features;
                // idNames names the id field used in each row's link, and clientUrl brings its own
                // query "x=1".
                string query = "?outtype=xlsx&idNames=OBJECTID&clientUrl=" + Uri.EscapeDataString("http://client/map?x=1") + "&where=" + Uri.EscapeDataString("NAME='Berlin'");
                var file = app.Json(client, Public + "/demo/extensions/layers/0/getfeatures.json" + query);
                string url = (string)file["DownloadUrl"];
                Assert.Equal(Public + "/demo/extensions/layers/download/" + file["FileName"], url);
                string text = XlsxText(client.GetByteArrayAsync(app.Url + url).Result);
                // The workbook gets a LINK column besides the feature's fields.
                Assert.Contains("LINK", text);
                // The link takes the client's address without its query and the layer's name from the server.
                Assert.Contains("http://client/map?defqueryres=" + Uri.EscapeDataString("[{\"Scale\":0,\"MapResourceName\":\"demo\",\"LayerName\": \"Cities\",\"DefinitionQuery\":\"OBJECTID='1'\"}]"), text);

                // The .xlsx form of the same route returns the workbook itself with the
                // spreadsheet media type, instead of a download description.
                var direct = app.Send(client, Public + "/demo/extensions/layers/0/getfeatures.xlsx" + query);
                Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", direct.Content.Headers.ContentType.MediaType);
                Assert.Contains("Berlin", XlsxText(direct.Content.ReadAsByteArrayAsync().Result));

                // Only the exports are downloaded, and only through a map resource the caller may see.
                Assert.NotEqual(HttpStatusCode.OK, Extensions.ExtensionsTests.DownloadOfTempFile(app, client, Public + "/demo/extensions/layers/download/"));
                // The same file name requested through the restricted application by an anonymous
                // client is 404.
                Assert.Equal(HttpStatusCode.NotFound, app.Send(client, Restricted + "/demo/extensions/layers/download/" + file["FileName"]).StatusCode);
            }
        }

        // Two cities of the layer Cities, which has links, and a river of Rivers, which has none.
        static readonly string[] Features = {
            "Tables[0].Name", "Cities", "Tables[0].Columns[0]", "NAME", "Tables[0].Columns[1]", "COUNTRY",
            "Tables[0].Rows[0][0]", "Vienna", "Tables[0].Rows[0][1]", "AT", "Tables[0].Rows[1][0]", "Berlin", "Tables[0].Rows[1][1]", "DE",
            "Tables[1].Name", "Rivers", "Tables[1].Columns[0]", "NAME", "Tables[1].Rows[0][0]", "Elbe" };

        [Fact]
        public void FeatureLinkList()
        {
            using (var client = app.Client())
            {
                var links = JArray.Parse(app.Post(client, Public + "/demoquery/extensions/feature/linklist.json", Features));
                // Ordered by header (the tree's links have none), then text.
                Assert.Equal(new[] { "Cities of AT", "Cities of DE", "Berlin (DE)", "Vienna (AT)" }, links.Select(l => (string)l["Text"]));
                // With the ordering above, index 2 is Berlin's link, built from the WIKI link
                // attribute of Cities and headed "Wiki".
                Assert.Equal("Wiki", (string)links[2]["Header"]);
                Assert.EndsWith("/wiki/Berlin", (string)links[2]["Url"]);
                // Index 0 is a tree link, one per country, whose URL carries the country as a
                // query value.
                Assert.EndsWith("/cities?country=AT", (string)links[0]["Url"]);
            }
        }

        [Fact]
        public void FeatureLinkTree()
        {
            using (var client = app.Client())
            {
                var nodes = JArray.Parse(app.Post(client, Public + "/demoquery/extensions/feature/linktree.json", Features));
                // One node per country of the posted cities, AT before DE; the river Elbe yields
                // no node.
                Assert.Equal(new[] { "Country AT", "Country DE" }, nodes.Select(n => (string)n["Text"]));
                Assert.Equal("Cities of AT", (string)nodes[0]["SubUrls"][0]["Text"]);
                // Only the trees named.
                Assert.Empty(JArray.Parse(app.Post(client, Public + "/demoquery/extensions/feature/linktree.json?treenames=other", Features)));
            }
        }

        [Fact]
        public void MapProxyRewritesAgsJsonAndStreamsImages()
        {
            using (var client = app.Client())
            {
                string proxy = Public + "/demoquery/extensions/mapproxy";
                // The query goes to the proxy of demoquery, not to the server, so the answer shown
                // is the one the proxy rewrote.
                var result = app.Json(client, proxy + "/0/query?f=json&outFields=*&where=" + Uri.EscapeDataString("COUNTRY='AT'"));
                var feature = result["features"].Single();
                var attributes = (JObject)feature["attributes"];
                Assert.Equal("Vienna", (string)attributes["NAME"]);
                // OBJECTID was requested with outFields=* but is absent from the rewritten
                // attributes.
                Assert.Null(attributes["OBJECTID"]);
                // The WIKI value becomes an anchor whose text is the city name; the port is
                // matched with \d+ because it changes from run to run.
                Assert.Matches("^<a href=\"http://127.0.0.1:\\d+/wiki/Vienna\">Vienna</a>$", (string)attributes["WIKI"]);
                // Only the length of the added featureGuid is checked, 32 characters.
                Assert.Equal(32, ((string)feature["extendeddata"]["featureGuid"]).Length);
                // The proxy adds an extendeddata member at the top level of the answer as well as
                // on each feature.
                Assert.Equal(1000, (int)result["extendeddata"]["maxReturnRecords"]);

                var image = app.Send(client, proxy + "/export?bbox=0,0,10,10&size=20,10&f=image");
                Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
                // Images are passed on as bytes: the first four must be the PNG signature,
                // matching the image/png media type.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Content.ReadAsByteArrayAsync().Result.Take(4));
            }
        }

        [Fact]
        public void MapProxyPutsItsUrlInWmsCapabilities()
        {
            using (var client = app.Client())
            {
                string proxy = Public + "/demorender/extensions/mapproxy";
                var response = app.Send(client, proxy + "?service=WMS&request=GetCapabilities");
                string xml = response.Content.ReadAsStringAsync().Result;
                // The capabilities' OnlineResource is rewritten to the absolute proxy URL, app.Url
                // plus the proxy path.
                Assert.Contains("<OnlineResource xlink:href=\"" + app.Url + proxy + "\"/>", xml);
                // No href to the server's own /wms endpoint may remain in the document.
                Assert.DoesNotContain("/wms\"/>", xml);
                Assert.Contains("<Name>Cities</Name>", xml);
                // cachetime 60 of demorender becomes a public Cache-Control with max-age 60
                // seconds.
                Assert.Equal(TimeSpan.FromSeconds(60), response.Headers.CacheControl.MaxAge);
                Assert.True(response.Headers.CacheControl.Public);
                // The server's error answer is passed on.
                Assert.Contains("OperationNotSupported", app.Get(client, proxy + "?service=WMS&request=GetMap"));
            }
        }

        [Fact]
        public void MapProxyDigestRouteChecksBasicCredentials()
        {
            // The digest route of the proxied demo of "restricted", checked with Basic credentials
            // instead of a session.
            string digest = Restricted + "/demo/extensions/mapproxy/digest/layers?f=json";
            using (var client = app.Client())
            {
                var none = app.Send(client, digest);
                // Without an Authorization header the answer is 401, carrying the Basic challenge
                // for the realm "mapproxy".
                Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
                Assert.Equal("Basic realm=\"mapproxy\"", none.Headers.WwwAuthenticate.ToString());
                // The right user name with a wrong password is refused too.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(WebApp.Admin + ":wrong")));
                Assert.Equal(HttpStatusCode.Unauthorized, app.Send(client, digest).StatusCode);
                // Another scheme, or Basic credentials without a password, are challenged too.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "token");
                Assert.Equal(HttpStatusCode.Unauthorized, app.Send(client, digest).StatusCode);
                // Only the user name is encoded, with no ':' at all.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(WebApp.Admin)));
                Assert.Equal(HttpStatusCode.Unauthorized, app.Send(client, digest).StatusCode);
                // Without the digest route an anonymous caller may not reach the restricted application.
                client.DefaultRequestHeaders.Authorization = null;
                // The non-digest route of the same resource gives 403, not a 401 challenge.
                Assert.Equal(HttpStatusCode.Forbidden, app.Send(client, Restricted + "/demo/extensions/mapproxy/layers?f=json").StatusCode);
            }
            // A password may hold ':'.
            const string password = "pw:with:colons1";
            using (var admin = app.Client())
            {
                app.LogOn(admin, WebApp.Admin, WebApp.AdminPassword);
                // The password is changed through the account form on the logged-on admin client.
                Assert.Contains("Your password has been changed.", app.Post(admin, "/Account/ChangePassword", "OldPassword", WebApp.AdminPassword, "NewPassword", password, "ConfirmPassword", password));
                try
                {
                    using (var client = app.Client())
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(WebApp.Admin + ":" + password)));
                        Assert.Equal("Cities", (string)app.Json(client, digest)["layers"][0]["name"]);
                    }
                }
                finally
                {
                    // Restores the admin's password even when the check fails, so the other tests
                    // of the shared fixture can still log on; the answer of this restore is not
                    // checked.
                    app.Post(admin, "/Account/ChangePassword", "OldPassword", password, "NewPassword", WebApp.AdminPassword, "ConfirmPassword", WebApp.AdminPassword);
                }
            }
        }

        [Fact]
        public void ApplicationAndMapResourceScreensShowProxiedUrls()
        {
            using (var client = app.Client())
            {
                var application = app.Json(client, "/applications/public.json");
                // demo is not proxied (useproxy="false"), the repository's resources are.
                Assert.EndsWith("/arcgis/rest/services/Demo/MapServer", (string)application["MapResources"][0]["Url"]);
                // The repository's render and query resources are given the proxy routes as their
                // URLs.
                Assert.Equal(Public + "/demorender/extensions/mapproxy", (string)application["MapRepositories"][0]["RenderResource"]["Url"]);
                Assert.Equal(Public + "/demoquery/extensions/mapproxy", (string)application["MapRepositories"][0]["QueryResource"]["Url"]);
                var index = app.Json(client, Public + ".json");
                Assert.Equal(Public + "/demoquery/extensions/mapproxy", (string)index.Single(m => (string)m["Name"] == "demoquery")["Url"]);
                var mapresource = app.Json(client, Public + "/demorender.json");
                Assert.Equal(Public + "/demorender/extensions/mapproxy", (string)mapresource["Url"]);
                // The extensions of a map resource are listed in this order, and the whole
                // sequence is compared.
                Assert.Equal(new[] { "layers", "feature", "mapproxy" }, mapresource["Extensions"].Select(e => (string)e["Name"]));
            }
        }
    }
}

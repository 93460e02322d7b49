/*
 * Exercises the application-level extensions over HTTP through the shared WebApp fixture:
 * workflows and their trees, geoprocesses, data and spatial export, saved select sets, the URL
 * proxy and which extensions are enabled. Each test opens its own client from app.Client() and
 * checks status codes and JSON, XML or file contents. Exports take two steps: an export.json call
 * answers with FileName and DownloadUrl, then that URL is fetched and the file parsed.
 * DownloadOfTempFile is also called by the map-resource tests, to check that a download route
 * refuses temp files no export made. The select set test logs on as admin and ends by reading the
 * SQLite store under app.Run directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using quaneLin.Tests.Web;
using Xunit;

namespace quaneLin.Tests.Extensions
{
    /// <summary>
    /// The application-level extensions (014) through HTTP, on the application start.sh runs with the
    /// extensions of its Web.config and the workflows, trees, geoprocesses and proxy settings of its
    /// App_Data/metadata.xml.
    /// </summary>
    [Collection("Web")]
    public class ExtensionsTests
    {
        /// <summary>
        /// Base of every extension route of the application "public"; each request path here is
        /// built by appending to it.
        /// </summary>
        const string Ext = "/applications/public/extensions";
        /// <summary>
        /// Injected by xUnit through the "Web" collection, so all test classes of that collection
        /// share one running application and its Url, Run and request helpers.
        /// </summary>
        readonly WebApp app;

        public ExtensionsTests(WebApp app)
        {
            this.app = app;
        }

        /// <summary>The status of a download (a path ending in "/download/") of a file of the temp folder that is no export.</summary>
        public static HttpStatusCode DownloadOfTempFile(WebApp app, HttpClient client, string download)
        {
            // A fresh GUID name ("N" format) in the system temp folder, so the route is asked for
            // a file that really exists there but was never produced by an export, and no real
            // export can have that name.
            string other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(other, "no export");
            try
            {
                // Only the bare file name is appended to the download route; the body is not read,
                // only the status is returned.
                return app.Send(client, download + Path.GetFileName(other)).StatusCode;
            }
            finally
            {
                // Runs even when Send throws, so no probe file is left in the temp folder.
                File.Delete(other);
            }
        }

        /// <summary>
        /// Sends a raw JSON body, for nested payloads such as select sets and spatial results that
        /// the form-pair app.Post helper cannot express; .Result blocks until the answer arrives.
        /// </summary>
        HttpResponseMessage PostJson(HttpClient client, string path, string json)
        {
            return client.PostAsync(app.Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void WorkflowsIndexOneWorkflowTreesAndOneTree()
        {
            using (var client = app.Client())
            {
                // The index is a JSON array; only its first entry's Name is checked, so adding a
                // workflow before "cities" would break this line.
                Assert.Equal("cities", (string)app.Json(client, Ext + "/workflows.json")[0]["Name"]);
                // xml holds the json answer's values, of internal models too
                Assert.Equal("cities", XElement.Parse(app.Get(client, Ext + "/workflows.xml")).Element("item").Element("Name").Value);
                var workflow = app.Json(client, Ext + "/workflows/cities.json");
                Assert.Equal("Edit cities", (string)workflow["Title"]);
                // Layers is an array of arrays: [0][0] is the first layer of the first group, and
                // LayerNames is itself a list.
                Assert.Equal("Cities", (string)workflow["Map"]["Layers"][0][0]["LayerNames"][0]);
                Assert.Equal("delete", (string)workflow["Tools"][0]["ToolType"]);
                // The tree restricted to Editors is not given to an anonymous caller.
                Assert.Equal(new[] { "main" }, app.Json(client, Ext + "/workflows/trees.json").Select(t => (string)t["Name"]));
                Assert.Equal("cities", (string)app.Json(client, Ext + "/workflows/trees/main.json")["Nodes"][0]["Nodes"][0]["Name"]);
                // Asking for the restricted tree by name gives 500, not 403 or 404, so changing
                // how that refusal is reported means changing this assertion.
                Assert.Equal(HttpStatusCode.InternalServerError, app.Send(client, Ext + "/workflows/trees/editors.json").StatusCode);
            }
        }

        [Fact]
        public void WorkflowAsHtmlShowsTheValuesOfItsJson()
        {
            using (var client = app.Client())
            {
                // The JSON is read first so the HTML page is checked against the same values
                // instead of repeated literals.
                var workflow = app.Json(client, Ext + "/workflows/cities.json");
                var response = app.Send(client, Ext + "/workflows/cities");
                string page = response.Content.ReadAsStringAsync().Result;
                // The page is the assertion message, so a failure shows the server's error page.
                Assert.True(response.StatusCode == HttpStatusCode.OK, page);
                // Concatenation calls JValue.ToString, which gives the bare text, so this expects
                // "<dd>Edit cities</dd>" without JSON quotes.
                Assert.Contains("<dd>" + workflow["Title"] + "</dd>", page);
                Assert.Contains("<dd>" + workflow["Map"]["Layers"][0][0]["LayerNames"][0] + "</dd>", page);
            }
        }

        [Fact]
        public void GeoProcessesIndexAndOneProcess()
        {
            using (var client = app.Client())
            {
                Assert.Equal("citycount", (string)app.Json(client, Ext + "/geoprocesses.json")[0]["Name"]);
                var gp = app.Json(client, Ext + "/geoprocesses/citycount.json");
                Assert.Equal("Count the cities of a country", (string)gp["Description"]);
                // Only the type of the first input parameter is checked, not its name or count.
                Assert.Equal("string", (string)gp["InputParams"][0]["ParamType"]);
            }
        }

        [Fact]
        public void DataExportToXlsxAndDownload()
        {
            using (var client = app.Client())
            {
                // The arguments after the path alternate field names and values in indexed form
                // (Tables[0].Columns[0] and so on), describing one table "cities" with columns
                // NAME and COUNTRY and a single row Vienna, AT.
                var file = JToken.Parse(app.Post(client, Ext + "/dataexport/export.json?filetype=xlsx",
                    "Tables[0].Name", "cities", "Tables[0].Columns[0]", "NAME", "Tables[0].Columns[1]", "COUNTRY",
                    "Tables[0].Rows[0][0]", "Vienna", "Tables[0].Rows[0][1]", "AT"));
                string url = (string)file["DownloadUrl"];
                // The download URL is server-relative and ends with the FileName of the same
                // answer.
                Assert.Equal("/applications/public/extensions/dataexport/download/" + file["FileName"], url);
                var bytes = client.GetByteArrayAsync(app.Url + url).Result;
                using (var doc = SpreadsheetDocument.Open(new MemoryStream(bytes), false))
                {
                    // A cell's text may be stored inline or in the shared string table, so both
                    // texts are joined; the shared string part is null when the workbook has no
                    // shared strings.
                    string text = doc.WorkbookPart.WorksheetParts.First().Worksheet.InnerText
                        + (doc.WorkbookPart.SharedStringTablePart == null ? "" : doc.WorkbookPart.SharedStringTablePart.SharedStringTable.InnerText);
                    Assert.Contains("Vienna", text);
                    Assert.Contains("COUNTRY", text);
                }
                // An unsupported file type is answered with 500.
                Assert.Equal(HttpStatusCode.InternalServerError, app.Send(client, Ext + "/dataexport/export.json?filetype=csv", "Name", "x").StatusCode);
                // Only the exports are downloaded, no other file of the temp folder.
                Assert.NotEqual(HttpStatusCode.OK, DownloadOfTempFile(app, client, Ext + "/dataexport/download/"));
            }
        }

        [Fact]
        public void DataExportFeaturesToZippedShapefiles()
        {
            using (var client = app.Client())
            {
                // No SrsDefinition: the shapefile is written without a .prj.
                var response = PostJson(client, Ext + "/dataexport/exportspatial.json?filetype=shapefile",
                    "{\"data\":[{\"MapResourceName\":\"demo\",\"LayerName\":\"Cities\",\"SrsDefinition\":null,\"Results\":[" +
                    "{\"Geometry\":\"POINT (16.37 48.21)\",\"Attributes\":{\"NAME\":\"Vienna\"},\"IDs\":{\"OBJECTID\":4},\"FGuid\":\"f4\"}]}]}");
                var file = JToken.Parse(response.Content.ReadAsStringAsync().Result);
                Assert.EndsWith(".zip", (string)file["FileName"]);
                // The zip is decoded as ASCII only to search it: "PK" begins every zip header, and
                // entry names are stored uncompressed in the headers, so names can be found
                // without unpacking.
                string zip = Encoding.ASCII.GetString(client.GetByteArrayAsync(app.Url + (string)file["DownloadUrl"]).Result);
                Assert.StartsWith("PK", zip);
                Assert.Contains("Cities.shp", zip);
                Assert.Contains("Cities.dbf", zip);
                // Follows from the null SrsDefinition of the posted layer.
                Assert.DoesNotContain("Cities.prj", zip);
            }
        }

        [Fact]
        public void SelectsetSaveListDetailsExportDownloadDelete()
        {
            using (var client = app.Client())
            {
                // Select sets belong to a logged-on user, so every call below needs the admin's
                // session on this client.
                app.LogOn(client, WebApp.Admin, WebApp.AdminPassword);
                // Kept in a constant so the geometry read back can be compared to the exact text
                // saved.
                const string wkt = "LINESTRING (16 48, 17 49, 18 50)";
                // Two layers: Rivers with attributes, IDs and an SRS, and Cities with only a
                // geometry and FGuid, so a layer with the fewest fields is saved too.
                var saved = PostJson(client, Ext + "/selectsets/save.json",
                    "{\"selectset\":{\"Id\":-1,\"Name\":\"rivers\",\"Description\":\"two\",\"Data\":[{\"MapResourceName\":\"demo\",\"LayerName\":\"Rivers\",\"SrsDefinition\":\"EPSG:4326\",\"Results\":[" +
                    "{\"Geometry\":\"" + wkt + "\",\"Attributes\":{\"NAME\":\"Danube\"},\"IDs\":{\"OBJECTID\":1},\"FGuid\":\"g1\"}]}," +
                    "{\"MapResourceName\":\"demo\",\"LayerName\":\"Cities\",\"Results\":[{\"Geometry\":\"POINT (16.37 48.21)\",\"FGuid\":\"g2\"}]}]}}");
                Assert.Equal("Save successfull", (string)JToken.Parse(saved.Content.ReadAsStringAsync().Result)["Message"]);

                // Single throws if more than one set is named "rivers", so the delete at the end
                // of this test is needed for a later run to pass.
                var set = app.Json(client, Ext + "/selectsets.json").Single(s => (string)s["Name"] == "rivers");
                int id = (int)set["Id"];
                var details = app.Json(client, Ext + "/selectsets/details.json?id=" + id);
                // Data[0].Results[0] is the Danube feature, so this also relies on layers and
                // features keeping the order they were saved in.
                var feature = details["Data"][0]["Results"][0];
                Assert.Equal(wkt, (string)feature["Geometry"]);
                Assert.Equal("Danube", (string)feature["Attributes"]["NAME"]);
                // Only exports are downloaded; an id of no set of the user is not found.
                Assert.NotEqual(HttpStatusCode.OK, DownloadOfTempFile(app, client, Ext + "/selectsets/download/"));
                // id + 1000 is taken as an id of no set of this user; the expected answer is 404.
                Assert.Equal(HttpStatusCode.NotFound, app.Send(client, Ext + "/selectsets/details.json?id=" + (id + 1000)).StatusCode);

                // A save that fails partway (a feature without geometry) stores nothing and keeps the set it replaces.
                var failed = PostJson(client, Ext + "/selectsets/save.json",
                    "{\"selectset\":{\"Id\":" + id + ",\"Name\":\"rivers2\",\"Description\":\"two\",\"Data\":[{\"MapResourceName\":\"demo\",\"LayerName\":\"Rivers\",\"Results\":[" +
                    "{\"Geometry\":\"" + wkt + "\",\"FGuid\":\"g1\"}]},{\"MapResourceName\":\"demo\",\"LayerName\":\"Cities\",\"Results\":[{\"Geometry\":null,\"FGuid\":\"g2\"}]}]}}");
                // The feature with a null geometry makes the whole save fail with 500.
                Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
                var sets = app.Json(client, Ext + "/selectsets.json");
                // The old set is still listed under its id, and the new name "rivers2" was never
                // stored.
                Assert.Contains(sets, s => (int)s["Id"] == id);
                Assert.DoesNotContain(sets, s => (string)s["Name"] == "rivers2");

                // Each export format is checked the same way: URL shape, media type and refusal to
                // another session.
                foreach (var filetype in new[] { "xlsx", "sqlite" })
                {
                    var file = app.Json(client, Ext + "/selectsets/export.json?filetype=" + filetype + "&id=" + id);
                    string url = (string)file["DownloadUrl"];
                    Assert.Equal("/applications/public/extensions/selectsets/download/" + file["FileName"], url);
                    var download = app.Send(client, url);
                    Assert.Equal(HttpStatusCode.OK, download.StatusCode);
                    Assert.Equal(filetype == "xlsx" ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/x-sqlite3",
                        download.Content.Headers.ContentType.MediaType);
                    // Another user does not get the export.
                    using (var other = app.Client())
                        Assert.NotEqual(HttpStatusCode.OK, app.Send(other, url).StatusCode);
                }

                Assert.Equal("Delete successfull", (string)app.Json(client, Ext + "/selectsets/delete.json?id=" + id)["Message"]);
                Assert.DoesNotContain(app.Json(client, Ext + "/selectsets.json"), s => (int)s["Id"] == id);
                // The set's layers and features (of every layer) are deleted with it.
                using (var db = new SQLiteConnection("Data Source=" + Path.Combine(app.Run, "web/App_Data/selectset.db")))
                {
                    db.Open();
                    // Both counts are summed into one scalar, so 0 means both tables are empty as
                    // a whole; a set stored by any other test would also make this fail.
                    var cmd = new SQLiteCommand("select (select count(*) from selectset_layer) + (select count(*) from selectset_features)", db);
                    // SQLite gives count(*) as a 64-bit integer, hence the comparison with 0L.
                    Assert.Equal(0L, Convert.ToInt64(cmd.ExecuteScalar()));
                }
            }
        }

        [Fact]
        public void ProxyForwardsAllowedUrlsOnly()
        {
            using (var client = app.Client())
            {
                // demo is not proxied, so its Url is the map server's own address, which the proxy
                // is asked to forward to.
                string mapserver = JToken.Parse(app.Get(client, "/applications/public/mapresources/demo.json"))["Url"].ToString();
                // The target URL is fully escaped so it arrives as one url parameter; f=json is a
                // separate parameter that the proxy forwards along.
                var layers = app.Json(client, Ext + "/proxy.json?url=" + Uri.EscapeDataString(mapserver + "/layers") + "&f=json");
                Assert.Equal("Cities", (string)layers["layers"][0]["name"]);

                // The relative "/wms" replaces the whole path, keeping only scheme, host and port,
                // so the URL leaves the allowed service path and is answered with 403.
                var forbidden = app.Send(client, Ext + "/proxy.json?url=" + Uri.EscapeDataString(new Uri(new Uri(mapserver), "/wms").ToString()));
                Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
                // A call without any url parameter is 400, not 403.
                Assert.Equal(HttpStatusCode.BadRequest, app.Send(client, Ext + "/proxy.json").StatusCode);

                // The forwarded parameters keep their values ('&' in a where clause).
                var query = app.Json(client, Ext + "/proxy.json?url=" + Uri.EscapeDataString(mapserver + "/0/query") + "&f=json&outFields=NAME&where=" + Uri.EscapeDataString("NAME='Vienna' OR NAME='A&B'"));
                Assert.Equal("Vienna", (string)query["features"].Single()["attributes"]["NAME"]);
            }
        }

        [Fact]
        public void EnabledExtensionsAreRoutedAndListedADisabledOneIsNot()
        {
            using (var client = app.Client())
            {
                // The application's JSON lists its enabled extensions, so both names must be
                // present.
                var names = app.Json(client, "/applications/public.json")["Extensions"].Select(e => (string)e["Name"]).ToList();
                Assert.Contains("selectsets", names);
                Assert.Contains("profiles", names);
                // Profiles is routed to its controller, which finds no SQL Server here.
                var profiles = app.Send(client, Ext + "/profiles.json");
                Assert.Equal(HttpStatusCode.InternalServerError, profiles.StatusCode);
                // The error body is JSON carrying an "Errors" member.
                Assert.Contains("\"Errors\"", profiles.Content.ReadAsStringAsync().Result);

                // The disabled extension has no route, hence 404, and is missing from the map
                // resource's list of extensions.
                Assert.Equal(HttpStatusCode.NotFound, app.Send(client, "/applications/public/mapresources/demo/extensions/querysimplesearch.json").StatusCode);
                Assert.DoesNotContain("querysimplesearch", app.Json(client, "/applications/public/mapresources/demo.json")["Extensions"].Select(e => (string)e["Name"]));
            }
        }
    }
}

/*
 * Runs a Python script as a local HTTP map server and checks MapResourceAGS and MapResourceWMS
 * against it. MapServerFixture copies the script's JSON data to a temp file with maxRecordCount
 * set to 2, starts the script on port 0 and reads the port it chose from the script's first line
 * of output. xUnit creates one fixture for the MapServerTests class and disposes it after the
 * class's last test. The server process and data file are shared, but each test builds its own
 * resource against BaseUrl. The deleted-ids test starts a second script on the same data file and
 * stops that script itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using quanelin.Core3.Web.MapResources;
using quaneLin.Tests.Web;
using Xunit;

namespace quaneLin.Tests.MapResources
{
    /// <summary>Starts the stand-in map server (stubs/MapServer) on a free port for the class's tests.</summary>
    public sealed class MapServerFixture : IDisposable
    {
        /// <summary>
        /// Owned by the fixture, which kills and disposes it in Dispose.
        /// </summary>
        private readonly Process server;
        /// <summary>
        /// Internal so that a test can start a second server script on the same modified data.
        /// </summary>
        internal readonly string dataFile;
        public string BaseUrl { get; private set; }

        public MapServerFixture()
        {
            string dir = WebApp.Root;
            // A maxRecordCount below the 3 German cities: MapResourceAGS pages through what the server answers.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(dir, "stubs", "MapServer", "data.json")));
            data["maxRecordCount"] = 2;
            // The change goes to a temp copy, so the data.json next to the script stays as it is;
            // Dispose deletes the copy.
            dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToString());
            string baseUrl;
            server = Start(Path.Combine(dir, "stubs", "MapServer", "mapserver.py"), dataFile, out baseUrl);
            BaseUrl = baseUrl;
        }

        /// <summary>Runs a map server script on a free port with the data file; answers its base URL.</summary>
        internal static Process Start(string script, string dataFile, out string baseUrl)
        {
            // Port argument 0 leaves the choice of a free port to the script. Quoting keeps paths
            // with spaces as one argument each.
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" 0 \"" + dataFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var server = Process.Start(psi);
            string line = server.StandardOutput.ReadLine();
            baseUrl = "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1).Trim();
            return server;
        }

        public void Dispose()
        {
            // The script serves until it is stopped, so it is killed before WaitForExit; waiting
            // alone would not return.
            server.Kill();
            server.WaitForExit();
            server.Dispose();
            // Deleted only after the process has exited, once the server no longer reads it.
            File.Delete(dataFile);
        }
    }

    public class MapServerTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture srv;

        public MapServerTests(MapServerFixture srv)
        {
            this.srv = srv;
        }

        private MapResourceAGS Ags()
        {
            return new MapResourceAGS("demo", "Demo", srv.BaseUrl + "/arcgis/rest/services/Demo/MapServer");
        }

        [Fact]
        public void AgsLayersAndLayerTree()
        {
            var ags = Ags();
            // The resource's own name comes first, followed by each layer id as a string.
            Assert.Equal(new[] { "demo", "0", "1", "2", "3" }, ags.GetLayers());
            var infos = ags.GetLayersInfo();
            Assert.Equal("demo", infos[0].Name);
            Assert.Equal("Rivers", ags.GetLayerName(2));
            // Top-level layers hang below the resource, sub layers below their group.
            Assert.Equal("demo", infos.Single(l => l.Name == "0").ParentName);
            Assert.Equal("1", infos.Single(l => l.Name == "3").ParentName);
            // An empty filter gives an empty list, not every layer.
            Assert.Empty(ags.GetLayersInfo(new string[0]));
            // Assert.Throws needs the exact type, so an unknown id raises a plain Exception and
            // not a subclass.
            Assert.Throws<Exception>(() => ags.GetLayerId("9"));
        }

        [Fact]
        public void AgsLegendIsTheFirstImageOfTheLayer()
        {
            var ags = Ags();
            byte[] png = ags.RenderLegend("0");
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            // Layer 1 is the group above layer 3 and has no legend image, so the result is null
            // rather than an empty array.
            Assert.Null(ags.RenderLegend("1"));
        }

        [Fact]
        public void AgsGetFeaturesByWhereAndBounds()
        {
            var ags = Ags();
            // more matches than the server's maxRecordCount: each feature once
            var res = ags.GetFeatures(new[] { "0" }, "COUNTRY = 'DE'");
            Assert.Equal(new[] { "Berlin", "Hamburg", "Munich" }, res[0].Results.Select(f => (string)f.Attributes["NAME"]).OrderBy(n => n));
            Assert.Equal("POINT(13.4 52.52)", res[0].Results.Single(f => (string)f.Attributes["NAME"] == "Berlin").Geometry);
            Assert.Equal("4326", res[0].SrsDefinition);

            // The box from (13, 52) to (14, 53) holds only Berlin at 13.4 52.52.
            var inbounds = ags.GetFeatures(new[] { "0" }, new MapBounds(13, 52, 14, 53, "4326"));
            Assert.Equal("Berlin", inbounds[0].Results.Single().Attributes["NAME"]);

            // No match: no feature request is sent and the result is empty.
            Assert.Empty(ags.GetFeatures(new[] { "0" }, "COUNTRY = 'FR'")[0].Results);
        }

        [Fact]
        public void AgsGetFeaturesInBatchesAndUpToTheLimit()
        {
            var ags = Ags();
            // With batches of 2, the 5 features need three requests (2 + 2 + 1); a count of 5
            // shows that all the batches are joined.
            ags.ServiceMaxReturnFeatures = 2;
            Assert.Equal(5, ags.GetFeatures(new[] { "0" })[0].Results.Count);
            // A limit of 3 caps the total below the 5 available features.
            ags.GetFeatureLimit = 3;
            Assert.Equal(3, ags.GetFeatures(new[] { "0" })[0].Results.Count);
        }

        [Fact]
        public void AgsGetFeaturesPassesOverIdsDeletedMeanwhile()
        {
            // The stand-in's id queries answer the id 99 too, as if its feature had been deleted
            // between the id query and the feature batches.
            string url;
            // Uses the shared data file, so the same five cities are served, plus the extra id.
            var deleting = MapServerFixture.Start(Path.Combine(WebApp.Root, "tests", "MapResources", "deletedids.py"), srv.dataFile, out url);
            try
            {
                var ags = new MapResourceAGS("demo", "Demo", url + "/arcgis/rest/services/Demo/MapServer") { ServiceMaxReturnFeatures = 2 };
                // All five names arrive in order, and nothing is added for id 99.
                Assert.Equal(new[] { "Berlin", "Hamburg", "Munich", "Vienna", "Zurich" }, ags.GetFeatures(new[] { "0" })[0].Results.Select(f => (string)f.Attributes["NAME"]));
            }
            finally
            {
                // This server is not owned by the fixture, so the test stops it in every case.
                deleting.Kill();
                deleting.WaitForExit();
                deleting.Dispose();
            }
        }

        /// <summary>
        /// Bytes 16 to 23 of a PNG are the IHDR width and height as big-endian 32-bit integers, so
        /// 40 and 30 read as 0,0,0,40 and 0,0,0,30.
        /// </summary>
        [Fact]
        public void AgsRenderMapReadsTheImage()
        {
            // the stand-in streams the image without a Content-Length
            byte[] img = Ags().RenderMap(new MapBounds(8, 47, 19, 54), 40, 30);
            // the PNG's IHDR: width and height as requested
            Assert.Equal(new byte[] { 0, 0, 0, 40, 0, 0, 0, 30 }, img.Skip(16).Take(8).ToArray());
        }

        [Fact]
        public void WmsLayersFromCapabilities()
        {
            var wms = new MapResourceWMS("wms", "WMS", srv.BaseUrl + "/wms");
            // The resource name comes first, then each layer of the capabilities document in the
            // order shown.
            Assert.Equal(new[] { "wms", "Demo", "Cities", "Nature", "Rivers", "Parks" }, wms.GetLayers());
            var picked = wms.GetLayersInfo(new[] { "Parks", "Cities", "none" });
            // The result follows the layer order and not the requested order, and the unknown name
            // "none" is dropped.
            Assert.Equal(new[] { "Cities", "Parks" }, picked.Select(l => l.Name));
            Assert.Equal("Parks as polygons", ((LayerInfo)picked[1]).Description);
        }
    }
}

/*
 * Tests the map-resource model without a server. The tests cover layer selector expressions over a
 * small layer tree, attaching LayerResource settings to the layers they match, link templates
 * filled from feature attributes, ExtEsriJson rewriting feature and identify attributes, GpProcess
 * binding inputs through format strings, workflow tool cloning, and the WKT and GeoJSON
 * serializers. Tree() builds a new list on each call, and F() builds a feature from alternating
 * name and value arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NetTopologySuite.Geometries;
using quanelin.Core3.Web.MapResources;
using quanelin.Core3.Web.MapResources.Formats;
using Xunit;
using LayerInfo = quanelin.Core3.Web.MapResources.LayerInfo;

namespace quaneLin.Tests.MapResources
{
    public class ModelTests
    {
        /// <summary>
        /// A chain mr &gt; g &gt; a &gt; b in which each ParentName names the entry above it. The
        /// MapInfo is the root.
        /// </summary>
        private static List<ILayerInfo> Tree()
        {
            return new List<ILayerInfo>
            {
                new MapInfo() { Name = "mr", Title = "Map" },
                new LayerInfo() { Name = "g", Title = "Group", ParentName = "mr" },
                new LayerInfo() { Name = "a", Title = "Roads", ParentName = "g" },
                new LayerInfo() { Name = "b", Title = "Rivers", ParentName = "a" }
            };
        }

        [Fact]
        public void LayerSelectorExpressions()
        {
            var layers = Tree();
            // Parses the expression and returns the names of the matching layers in tree order.
            Func<string, string[]> names = e => LayerSelector.FromExpression(e).Matches(layers).Select(l => l.Name).ToArray();
            // "l" matches the three LayerInfo entries but not the MapInfo root.
            Assert.Equal(new[] { "g", "a", "b" }, names("l"));
            Assert.Equal(new[] { "mr" }, names("mr"));
            // The quoted class is compared with the title regardless of case, so 'roads' finds the
            // layer titled Roads.
            Assert.Equal(new[] { "a" }, names("l.'roads'"));
            // A space means descendant, so both a and b lie below g. In the next line, ">" keeps
            // only direct children, so b (a child of a) drops out.
            Assert.Equal(new[] { "a", "b" }, names("l#g l"));
            Assert.Equal(new[] { "a" }, names("l#g > l"));
            Assert.Equal(new[] { "g" }, names("mr > #g"));
            // a relation written right after a value, or right before the next element
            Assert.Equal(new[] { "a" }, names("l#g>l"));
            Assert.Equal(new[] { "a" }, names("l#g >l"));
            // Writing the selector back to an expression and parsing it again gives the same
            // match.
            Assert.Equal(new[] { "a" }, names(LayerSelector.FromExpression("l#g > l").ToExpression()));
            // MatchAll keeps only the layers that every selector matches: "l" and "#a" together
            // leave a.
            Assert.Equal(new[] { "a" }, new[] { LayerSelector.FromExpression("l"), LayerSelector.FromExpression("#a") }.MatchAll(layers).Select(l => l.Name));
            // An unterminated quote fails to parse, and so does "+", which is not a known
            // relation.
            Assert.Throws<InvalidOperationException>(() => LayerSelector.FromExpression("l#'a"));
            Assert.Throws<InvalidOperationException>(() => LayerSelector.FromExpression("l#a + l"));
        }

        [Fact]
        public void AttachToMatchesKeepsOnlySelectedLayers()
        {
            // Both resources target layer a, the first by its name and the second through the
            // selector for children of g.
            var resources = new[]
            {
                new LayerResource() { Name = "a", Title = "Streets", Displayintoc = true },
                new LayerResource() { Selector = "l#g > l", Title = "", Defaultvisible = true }
            };
            var res = resources.AttachToMatches(Tree()).ToList();
            Assert.Single(res);
            // The later resource replaces the earlier one's layer; an empty title keeps the layer's.
            Assert.Equal("Roads", res[0].Title);
            Assert.True(res[0].Defaultvisible);
            Assert.Equal("Roads", Tree()[2].Title);
            // AttachToLayers yields one entry per layer of the tree, matched or not: 4 here.
            Assert.Equal(4, resources.AttachToLayers(Tree()).Count());
        }

        private static MapFeature F(params object[] kv)
        {
            var f = new MapFeature();
            // Reads the arguments in pairs, so an odd count makes kv[i + 1] run past the end and
            // throw.
            for (int i = 0; i < kv.Length; i += 2)
                f.Attributes.Add((string)kv[i], kv[i + 1]);
            return f;
        }

        [Fact]
        public void LinkUrlsFromAttributes()
        {
            // Placeholders are replaced by attribute values. The backslash becomes a slash and
            // query values are URL-encoded, so "a b" becomes a+b.
            var get = new LinkGet() { Path = "http://h/#DIR#\\doc?id=#ID#&n=#NAME#", Caption = "Doc #ID#", Type = LinkType.Get.ToString() };
            var u = get.GetUrls(F("ID", 7, "NAME", "a b", "DIR", "d")).Single();
            Assert.Equal("http://h/d/doc?id=7&n=a+b", u.Url);
            Assert.Equal("Doc 7", u.Text);
            // With two features, each placeholder joins both values with "+". In the path the join
            // stays plain (d+e); in the query the "+" is encoded as %2b (7%2b8) so it is not read
            // as a space.
            Assert.Equal("http://h/d+e/doc?id=7%2b8&n=a+b%2bc", get.GetUrls(F("ID", 7, "NAME", "a b", "DIR", "d"), F("ID", 8, "NAME", "c", "DIR", "e")).Single().Url);
            // An attribute holding the string "null" produces no URL at all.
            Assert.Empty(get.GetUrls(F("ID", "null", "NAME", "x", "DIR", "d")));
            // a later feature without an attribute adds nothing for it
            Assert.Equal("http://h/d+e/doc?id=7%2b8&n=a", get.GetUrls(F("ID", 7, "NAME", "a", "DIR", "d"), F("ID", 8, "DIR", "e")).Single().Url);
            // a query value ending in "+" is filled per feature
            Assert.Equal("http://h/?id=x7%2bx8", new LinkGet() { Path = "http://h/?id=x#ID#+", Type = LinkType.Get.ToString() }.GetUrls(F("ID", 7), F("ID", 8)).Single().Url);

            var list = new LinkGetList("DOCS") { Path = "http://h/?doc=#DOCS#", Caption = "Docs" };
            // The DOCS value is split on commas and the empty entry is skipped, giving one URL per
            // document: "1,,2" gives two.
            Assert.Equal(new[] { "http://h/?doc=1", "http://h/?doc=2" }, list.GetUrls(F("DOCS", "1,,2")).Select(l => l.Url));

            // The tree's caption is filled from the feature. The empty sub-tree adds no node, so
            // only the Get link remains below it.
            var tree = new LinkTree("t") { Caption = "Links #ID#" };
            tree.AddLinks(get, new LinkTree("empty"));
            var nodes = tree.GetUrlsTree(F("ID", 7, "NAME", "a", "DIR", "d"));
            Assert.Equal("Links 7", nodes.Single().Text);
            Assert.Single(nodes[0].SubUrls);
            // With AddLinksToList off, the flat GetUrls list gets nothing from this tree.
            tree.AddLinksToList = false;
            Assert.Empty(tree.GetUrls(F("ID", 7, "NAME", "a", "DIR", "d")));
        }

        /// <summary>
        /// Two point features. The first holds HTML, a web address, a mail address and a Windows
        /// path; the second holds values that are not links.
        /// </summary>
        private const string FeatureJson = "{\"displayFieldName\":\"NAME\",\"fields\":[{\"name\":\"OBJECTID\",\"type\":\"esriFieldTypeOID\"},{\"name\":\"NAME\",\"type\":\"esriFieldTypeString\"}]," +
            "\"spatialReference\":{\"wkid\":4326},\"features\":[" +
            "{\"attributes\":{\"OBJECTID\":1,\"NAME\":\"<b>x</b>\",\"WEB\":\"http://a.b/c\",\"MAIL\":\"a@b.de\",\"PATH\":\"C:\\\\d\\\\e.txt\",\"ID\":5},\"geometry\":{\"x\":1.5,\"y\":2}}," +
            "{\"attributes\":{\"OBJECTID\":2,\"NAME\":\"y\",\"WEB\":\"no url\",\"MAIL\":\"\",\"PATH\":\"\",\"ID\":6},\"geometry\":{\"x\":3,\"y\":4}}]}";

        [Fact]
        public void ExtEsriJsonRewritesFeatures()
        {
            var layer = new LayerResource() { Name = "l", Attributes = new List<LayerAttribute>
            {
                new LayerAttribute() { Name = "LINK", Value = new LinkCollection() { new LinkGet() { Path = "http://h/?id=#ID#", Caption = "go" } } }
            } };
            // MaxReturnRecords of 2 equals the number of features. ID is removed from the output
            // after the link template has used it.
            var ext = new ExtEsriJson("map", 0) { AddGuids = true, MaxReturnRecords = 2, AttributesToRemove = new[] { "ID" }, LayersConfig = new List<LayerResource> { layer } };
            var fs = ext.Read(FeatureJson, typeof(FeatureSet)) as FeatureSet;
            var a = fs.features[0].attributes;
            Assert.Equal("&lt;b&gt;x&lt;/b&gt;", a["NAME"]);
            Assert.Equal("<a href=\"http://a.b/c\" target=\"_blank\">http://a.b/c</a>", a["WEB"]);
            Assert.Equal("<a href=\"mailto:a@b.de\">a@b.de</a>", a["MAIL"]);
            Assert.Equal("<a href=\"file://localhost/C:/d/e.txt\">C:\\d\\e.txt</a>", a["PATH"]);
            Assert.Equal("<a href=\"http://h/?id=5\">go</a>", a["LINK"]);
            Assert.False(a.ContainsKey("ID"));
            Assert.Equal("no url", fs.features[1].attributes["WEB"]);
            // The guid is the MD5 of the text made from the constructor's "map" and 0 and the
            // feature's OBJECTID 1.
            Assert.Equal(MapResourceFormat.StringToMD5("map,0,1"), ((ExtFeatureObjectData)fs.features[0].extendeddata).featureGuid);
            // Reaching MaxReturnRecords (2 of 2) sets hasMoreRecords.
            Assert.True(((ExtFeatureSetData)fs.extendeddata).hasMoreRecords);

            // The plain EsriJson reader turns x/y geometry into WKT.
            var dr = new EsriJson().Read<FeatureSet>(FeatureJson).ToDataResult();
            Assert.Equal("POINT(1.5 2)", dr.Results[0].Geometry);
            Assert.NotNull(WktSerializer.Deserialize(dr.Results[0].Geometry));
            // A response without features reads as null, not as an empty set.
            Assert.Null(new EsriJson().Read("{\"features\":[],\"fields\":[]}", typeof(FeatureSet)));
            // a query without geometry and spatial reference
            var bare = new EsriJson().Read<FeatureSet>("{\"fields\":[{\"name\":\"NAME\",\"type\":\"esriFieldTypeString\"}],\"features\":[{\"attributes\":{\"NAME\":\"x\"}}]}").ToDataResult();
            Assert.Null(bare.SrsDefinition);
            Assert.Null(bare.Results[0].Geometry);

            // identify results get the links of their own layer only
            Func<string, string, LayerResource> linked = (name, attribute) => new LayerResource() { Name = name, Attributes = new List<LayerAttribute>
            {
                new LayerAttribute() { Name = attribute, Value = new LinkCollection() { new LinkGet() { Path = "http://h/?id=#ID#", Caption = "go" } } }
            } };
            var bySelector = linked(null, "WATER");
            bySelector.Selector = "l.Rivers";
            // Settings apply by layer name ("Cities"), by layer id as text ("1") or by a selector
            // on the layer ("l.Rivers"). The Rivers result gets both RIVER and WATER, and each
            // result gets only its own layer's links.
            var identify = new ExtEsriJson() { LayersConfig = new List<LayerResource> { linked("Cities", "CITY"), linked("1", "RIVER"), bySelector } };
            var results = ((ExtIdentifyResultList)identify.Read("{\"results\":[{\"layerId\":0,\"layerName\":\"Cities\",\"attributes\":{\"ID\":1}},{\"layerId\":1,\"layerName\":\"Rivers\",\"attributes\":{\"ID\":2}}]}", typeof(IdentifyResultList))).results;
            Assert.Equal(new[] { "ID", "CITY" }, results[0].attributes.Keys);
            Assert.Equal(new[] { "ID", "RIVER", "WATER" }, results[1].attributes.Keys);
        }

        /// <summary>
        /// Collects the value of every process parameter it receives and returns a fixed table, so
        /// the test can inspect the bound values.
        /// </summary>
        private class RecordingGpResource : IGpResource
        {
            public List<object> Values = new List<object>();
            public DataTable Result = new DataTable();

            public object Process(IEnumerable<GpProcessParam> processparams, Type returntype)
            {
                Values.AddRange(processparams.Select(p => p.GetValue()));
                return Result;
            }
        }

        [Fact]
        public void GpBindsInputsThroughFormatStrings()
        {
            var res = new RecordingGpResource();
            var gp = new GpProcess(res, typeof(DataTable));
            gp.InputParams.Add(new GpGeometryInputParam("g", "Geometry", GpGeometryInputType.Point));
            gp.InputParams.Add(new GpStringInputParam("s"));
            gp.InputParams.Add(new GpIntegerInputParam("i"));
            // "{g:X}" reads the point's X as a float. "wkt({g})" gives its WKT text, and a bare
            // "{g}" passes the geometry object itself.
            gp.ProcessParams.Add(new GpProcessParam("x", "{g:X}", GpProcessParamType.Float));
            gp.ProcessParams.Add(new GpProcessParam("w", "wkt({g})", GpProcessParamType.String));
            gp.ProcessParams.Add(new GpProcessParam("s", "{s}", GpProcessParamType.String));
            gp.ProcessParams.Add(new GpProcessParam("i", "{i}", GpProcessParamType.Integer));
            gp.ProcessParams.Add(new GpProcessParam("geom", "{g}", GpProcessParamType.Geometry));
            var inputs = new Dictionary<string, object> { { "g", new Point(1.5, 2) }, { "s", "abc" }, { "i", 4 } };

            Assert.Same(res.Result, gp.Process(inputs));
            Assert.Equal(new object[] { 1.5, "POINT (1.5 2)", "abc", 4 }, res.Values.Take(4));
            Assert.IsType<Point>(res.Values[4]);

            // For a DefinitionQuery result, the process reads the mr, layername and def columns of
            // the returned row and takes def as the Query.
            res.Result.Columns.Add("mr"); res.Result.Columns.Add("layername"); res.Result.Columns.Add("def");
            res.Result.Rows.Add("m", "l", "a=1");
            Assert.Equal("a=1", ((DefinitionQuery)gp.Process(typeof(DefinitionQuery), inputs)).Query);

            // A line for a point input, an input name that is not declared, and a return type the
            // process cannot build each throw.
            Assert.Throws<ArgumentException>(() => gp.Process(new Dictionary<string, object> { { "g", new LineString(new[] { new Coordinate(0, 0), new Coordinate(1, 1) }) } }));
            Assert.Throws<ArgumentException>(() => gp.Process(new Dictionary<string, object> { { "nope", 1 } }));
            Assert.Throws<InvalidOperationException>(() => gp.Process(typeof(string), inputs));
            // The SQL resource converts every parameter before it would reach the server.
            var sql = new SqlGpResource("Server=127.0.0.1;Database=x") { SqlText = "p", SqlType = "other" };
            var sgp = new GpProcess(sql, typeof(DataTable));
            sgp.InputParams.Add(new GpIntegerInputParam("i"));
            sgp.ProcessParams.Add(new GpProcessParam("i", "{i}", GpProcessParamType.Integer));
            Assert.Throws<InvalidOperationException>(() => sgp.Process(new Dictionary<string, object> { { "i", 1 } }));

            // a quoted argument followed by another one
            var list = new GpFeatureListInputParam("f", null);
            list.Bind(new[] { F("ID", 1), F("ID", 2) });
            // Each bound feature's ID is formatted into the quoted template, and the results are
            // joined by the second argument: 1 and 2 give "1;2".
            Assert.Equal("1;2", list.GetValue("join('{f:ID}',';')"));
        }

        [Fact]
        public void WorkflowToolCloneKeepsTypeAndSettings()
        {
            var print = new PrintWorkflowTool() { Name = "p" };
            print.DefQuery = "a=1";
            // Clone keeps the runtime type PrintWorkflowTool along with DefQuery and Name.
            var clone = Assert.IsType<PrintWorkflowTool>(print.Clone());
            Assert.Equal("a=1", clone.DefQuery);
            Assert.Equal("p", clone.Name);
        }

        [Fact]
        public void WktAndGeoJsonSerializers()
        {
            var line = WktSerializer.Deserialize<LineString>("LINESTRING(0 0, 1 1)");
            Assert.Equal(2, line.NumPoints);
            // A typed read of another geometry type gives null, as does malformed WKT such as a
            // comma between coordinates.
            Assert.Null(WktSerializer.Deserialize<Point>("LINESTRING(0 0, 1 1)"));
            Assert.Null(WktSerializer.Deserialize("POINT(1,2)"));
            // Written WKT has a space after the type name, unlike the input.
            Assert.Equal("LINESTRING (0 0, 1 1)", WktSerializer.Serialize(line));

            string json = GeoJsonSerializer.Serialize(line);
            Assert.Contains("\"LineString\"", json);
            Assert.IsType<LineString>(GeoJsonSerializer.Deserialize(json));
            Assert.IsType<Polygon>(GeoJsonSerializer.Deserialize(GeoJsonSerializer.Serialize(WktSerializer.Deserialize("POLYGON((0 0, 0 1, 1 1, 0 0))"))));
            // Text that is not valid JSON reads as null instead of throwing.
            Assert.Null(GeoJsonSerializer.Deserialize("{}x"));
        }
    }
}

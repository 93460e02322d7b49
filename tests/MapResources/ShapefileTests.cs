using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using quanelin.Core3.Web.MapResources;
using quaneLin.Core3.NTS.Helper;
using Xunit;

namespace quaneLin.Tests.MapResources
{
    /// <summary>
    /// Runs alone: ShapeFileUtility moves the process's current directory into the test's folder, which
    /// processes that other tests start would inherit and find deleted.
    /// </summary>
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }

    [Collection("CurrentDirectory")]
    public class ShapefileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "shp_" + Guid.NewGuid().ToString("N"));
        private readonly string cwd = Environment.CurrentDirectory;

        public ShapefileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }

        private static MapFeature Feature(string wkt, string name, int pop, double area)
        {
            var f = new MapFeature() { Geometry = wkt };
            f.Attributes.Add("NAME", name);
            f.Attributes.Add("pop-count", pop);
            f.Attributes.Add("AREA", area);
            return f;
        }

        [Fact]
        public void WrittenFromMapFeaturesAndReadBack()
        {
            string path = Path.Combine(dir, "parks.shp");
            new MapResourceShapefile(path, new List<MapFeature>
            {
                Feature("POLYGON((0 0, 0 1, 1 1, 1 0, 0 0))", "a", 10, 1.5),
                Feature("POLYGON((2 2, 2 3, 3 3, 3 2, 2 2))", "b", 20, 2.25)
            });

            var shp = new MapResourceShapefile(path);
            Assert.Equal(new[] { "parks" }, shp.GetLayers());
            var res = shp.GetFeatures(new[] { "parks" })[0];
            Assert.Equal("parks", res.LayerName);
            // The column name is cleaned ("pop-count" -> "popcount").
            Assert.Equal(new[] { "NAME", "popcount", "AREA" }, res.Fields.Select(f => f.Name));
            Assert.Equal(20, res.Results[1].Attributes["popcount"]);
            Assert.Equal(2.25, res.Results[1].Attributes["AREA"]);
            Assert.Equal("POLYGON ((0 0, 0 1, 1 1, 1 0, 0 0))", res.Results[0].Geometry);

            // AddFeatures appends and gives back the geometry read from the file.
            var added = shp.AddFeatures(Feature("POLYGON((5 5, 5 6, 6 6, 5 5))", "c", 30, 0.5));
            Assert.Equal("POLYGON ((5 5, 5 6, 6 6, 5 5))", added[0].Geometry);
            Assert.Equal(3, shp.GetFeatures(new[] { "parks" })[0].Results.Count);
            Assert.Throws<ArgumentException>(() => shp.AddFeatures(Feature("POINT(1 1)", "p", 1, 1)));
        }

        [Fact]
        public void ColumnOfElevenCharactersWrittenAndReadBack()
        {
            // an ArcGIS field of 12 characters, as DataExport writes it: its column keeps 11
            string path = Path.Combine(dir, "rivers.shp");
            var river = new MapFeature() { Geometry = "LINESTRING(0 0, 3 4)" };
            river.Attributes.Add("Shape_Length", 5.0);
            new MapResourceShapefile(path, new List<MapFeature> { river });

            var res = new MapResourceShapefile(path).GetFeatures(new[] { "rivers" })[0];
            Assert.Equal("Shape_Lengt", res.Fields.Single().Name);
            Assert.Equal(5.0, res.Results[0].Attributes["Shape_Lengt"]);
        }

        [Fact]
        public void InsertUpdateDeleteSelect()
        {
            string path = Path.Combine(dir, "pts.shp");
            var sfu = new ShapeFileUtility(path, FileMode.CreateNew);
            var types = new Dictionary<string, Type> { { "NAME", typeof(string) }, { "N", typeof(int) } };
            var feature = new NetTopologySuite.Features.Feature(new NetTopologySuite.Geometries.Point(1, 1),
                new NetTopologySuite.Features.AttributesTable { { "NAME", "one" }, { "N", 1 } });
            Assert.True(sfu.CreateNewShapeFile(path, new List<NetTopologySuite.Features.Feature> { feature }, types));

            Assert.Equal(new List<int> { 1 }, sfu.Insert("POINT(2 2)", new Dictionary<string, object> { { "NAME", "two" }, { "N", 2 } }));
            // Without attributes the new record's columns stay empty.
            Assert.Equal(new List<int> { 2 }, sfu.Insert("POINT(3 3)"));
            Assert.Throws<ArgumentException>(() => sfu.Insert("LINESTRING(0 0, 1 1)"));

            sfu.Update(1, "POINT(9 9)", new Dictionary<string, object> { { "NAME", "nine" } });
            Assert.Equal("POINT (9 9)", sfu.Select(1));
            var all = sfu.ReadAllFeatures();
            Assert.Equal("nine", all[1].Attributes["NAME"]);
            Assert.Equal(2, all[1].Attributes["N"]);
            Assert.Null(all[2].Attributes["NAME"]);

            sfu.Delete(0);
            Assert.Equal(new List<int> { 0, 1 }, sfu.GetAllIds());
            Assert.Equal("POINT (9 9)", sfu.Select(0));
            Assert.Null(sfu.Select(5));

            // Deleting every record leaves an empty shapefile that keeps its columns.
            sfu.Delete(new System.Collections.ArrayList { 0, 1 });
            Assert.Empty(sfu.GetAllIds());
            Assert.Equal(new[] { "NAME", "N" }, sfu.GetFields().Select(f => f.Name));
            Assert.Equal(new List<int> { 0 }, sfu.Insert("POINT(4 4)"));
        }

        [Fact]
        public void ColumnNamesAreCleanedAndMadeUnique()
        {
            var sfu = new ShapeFileUtility(Path.Combine(dir, "x.shp"), FileMode.CreateNew);
            var cols = sfu.GetApplicableDataTypes(new Dictionary<string, Type>
            {
                { "road-name-long", typeof(string) }, { "roadnamelongest", typeof(int) }, { "#", typeof(bool) }
            });
            Assert.Equal(new[] { "roadnamelon", "roadnamelo0", "0" }, cols.Keys);
            Assert.Throws<ArgumentException>(() => sfu.WriteDbfhFromDict(new Dictionary<string, Type> { { "B", typeof(byte) } }));
        }
    }
}

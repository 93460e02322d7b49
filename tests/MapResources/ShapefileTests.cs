/*
 * Tests writing and reading shapefiles through MapResourceShapefile and ShapeFileUtility. Each
 * test instance works in a new temp folder that the constructor creates and Dispose deletes with
 * its contents. The tests cover column names cleaned and cut to 11 characters, appending features,
 * record ids renumbering after deletes, and each utility keeping to its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using quanelin.Core3.Web.MapResources;
using quaneLin.Core3.NTS.Helper;
using Xunit;

namespace quaneLin.Tests.MapResources
{
    public class ShapefileTests : IDisposable
    {
        /// <summary>
        /// "N" formats the Guid as 32 hex digits without dashes, which gives each test instance its
        /// own folder name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "shp_" + Guid.NewGuid().ToString("N"));

        public ShapefileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// "pop-count" carries a hyphen, which the column cleaning removes.
        /// </summary>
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
            // This constructor, given features, writes the shapefile to path.
            new MapResourceShapefile(path, new List<MapFeature>
            {
                Feature("POLYGON((0 0, 0 1, 1 1, 1 0, 0 0))", "a", 10, 1.5),
                Feature("POLYGON((2 2, 2 3, 3 3, 3 2, 2 2))", "b", 20, 2.25)
            });

            var shp = new MapResourceShapefile(path);
            // The layer name is the file name without its extension.
            Assert.Equal(new[] { "parks" }, shp.GetLayers());
            var res = shp.GetFeatures(new[] { "parks" })[0];
            Assert.Equal("parks", res.LayerName);
            // The column name is cleaned ("pop-count" -> "popcount").
            Assert.Equal(new[] { "NAME", "popcount", "AREA" }, res.Fields.Select(f => f.Name));
            // Values keep their types when read back: an int 20 and a double 2.25.
            Assert.Equal(20, res.Results[1].Attributes["popcount"]);
            Assert.Equal(2.25, res.Results[1].Attributes["AREA"]);
            Assert.Equal("POLYGON ((0 0, 0 1, 1 1, 1 0, 0 0))", res.Results[0].Geometry);

            // AddFeatures appends and gives back the geometry read from the file.
            var added = shp.AddFeatures(Feature("POLYGON((5 5, 5 6, 6 6, 5 5))", "c", 30, 0.5));
            Assert.Equal("POLYGON ((5 5, 5 6, 6 6, 5 5))", added[0].Geometry);
            Assert.Equal(3, shp.GetFeatures(new[] { "parks" })[0].Results.Count);
            // A point cannot be added to a polygon file.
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
            // "Shape_Length" has 12 characters and is cut to its first 11.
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
            // The types dictionary decides the column types, and the call returns true once the
            // file is written.
            Assert.True(sfu.CreateNewShapeFile(path, new List<NetTopologySuite.Features.Feature> { feature }, types));

            // Insert returns the ids of the new records. The file already holds id 0, so the first
            // insert gets 1.
            Assert.Equal(new List<int> { 1 }, sfu.Insert("POINT(2 2)", new Dictionary<string, object> { { "NAME", "two" }, { "N", 2 } }));
            // Without attributes the new record's columns stay empty.
            Assert.Equal(new List<int> { 2 }, sfu.Insert("POINT(3 3)"));
            // A line is rejected by this point file.
            Assert.Throws<ArgumentException>(() => sfu.Insert("LINESTRING(0 0, 1 1)"));

            // Only NAME is given, so N keeps its value of 2, as the assertions below show.
            sfu.Update(1, "POINT(9 9)", new Dictionary<string, object> { { "NAME", "nine" } });
            Assert.Equal("POINT (9 9)", sfu.Select(1));
            var all = sfu.ReadAllFeatures();
            Assert.Equal("nine", all[1].Attributes["NAME"]);
            Assert.Equal(2, all[1].Attributes["N"]);
            Assert.Null(all[2].Attributes["NAME"]);

            // Ids are renumbered after a delete: the former records 1 and 2 become 0 and 1, so
            // Select(0) now returns the updated point. An id past the end gives null.
            sfu.Delete(0);
            Assert.Equal(new List<int> { 0, 1 }, sfu.GetAllIds());
            Assert.Equal("POINT (9 9)", sfu.Select(0));
            Assert.Null(sfu.Select(5));

            // Deleting every record leaves an empty shapefile that keeps its columns.
            sfu.Delete(new System.Collections.ArrayList { 0, 1 });
            Assert.Empty(sfu.GetAllIds());
            Assert.Equal(new[] { "NAME", "N" }, sfu.GetFields().Select(f => f.Name));
            // Ids start again at 0 in the emptied file.
            Assert.Equal(new List<int> { 0 }, sfu.Insert("POINT(4 4)"));
        }

        /// <summary>
        /// Creates a file with a single point and a NAME column holding name, and returns the
        /// utility bound to it.
        /// </summary>
        private static ShapeFileUtility PointFile(string path, string name)
        {
            var sfu = new ShapeFileUtility(path, FileMode.CreateNew);
            sfu.CreateNewShapeFile(path, new List<NetTopologySuite.Features.Feature> { new NetTopologySuite.Features.Feature(
                new NetTopologySuite.Geometries.Point(1, 1), new NetTopologySuite.Features.AttributesTable { { "NAME", name } }) },
                new Dictionary<string, Type> { { "NAME", typeof(string) } });
            return sfu;
        }

        [Fact]
        public void EachUtilityKeepsToItsOwnFolder()
        {
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            Directory.CreateDirectory(Path.Combine(dir, "b"));
            var a = PointFile(Path.Combine(dir, "a", "pts.shp"), "a");
            PointFile(Path.Combine(dir, "b", "pts.shp"), "b");
            // Both files are named pts.shp, yet a reads only its own file in folder a.
            Assert.Equal("a", a.ReadAllFeatures().Single().Attributes["NAME"]);

            // a plain file name lies in the base directory
            string name = "pts_" + Guid.NewGuid().ToString("N");
            try
            {
                // A path without a folder is resolved against the AppDomain base directory, not
                // against the current directory.
                PointFile(name + ".shp", "c");
                Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dbf")));
            }
            finally
            {
                // Removes the four files written next to one another, whether the assertion passed
                // or not.
                foreach (string ext in new[] { ".shp", ".shx", ".dbf", ".cpg" })
                    File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ext));
            }
        }

        [Fact]
        public void InsertAndUpdateTakeSomeColumnsUnderTheirCreationNames()
        {
            string path = Path.Combine(dir, "roads.shp");
            var sfu = new ShapeFileUtility(path, FileMode.CreateNew);
            var types = new Dictionary<string, Type> { { "Shape_Length", typeof(double) }, { "NAME", typeof(string) } };
            var road = new NetTopologySuite.Features.Feature(new NetTopologySuite.Geometries.LineString(new[] {
                new NetTopologySuite.Geometries.Coordinate(0, 0), new NetTopologySuite.Geometries.Coordinate(3, 4) }),
                new NetTopologySuite.Features.AttributesTable { { "Shape_Length", 5.0 }, { "NAME", "main" } });
            sfu.CreateNewShapeFile(path, new List<NetTopologySuite.Features.Feature> { road }, types);

            // only some of the columns, one under the name the column was created from
            Assert.Equal(new List<int> { 1 }, sfu.Insert("LINESTRING(0 0, 0 2)", new Dictionary<string, object> { { "Shape_Length", 2.0 } }));
            // Update also takes the creation name Shape_Length, here with an empty WKT string.
            sfu.Update(0, "", new Dictionary<string, object> { { "Shape_Length", 7.5 } });
            var all = sfu.ReadAllFeatures();
            // Both values are read under the cut name Shape_Lengt: 7.5 from the update and 2.0
            // from the insert.
            Assert.Equal(new[] { 7.5, 2.0 }, all.Select(f => (double)f.Attributes["Shape_Lengt"]));
            Assert.Equal("main", all[0].Attributes["NAME"]);
            // NAME, which the insert did not give, stays null.
            Assert.Null(all[1].Attributes["NAME"]);
        }

        [Fact]
        public void ColumnNamesAreCleanedAndMadeUnique()
        {
            var sfu = new ShapeFileUtility(Path.Combine(dir, "x.shp"), FileMode.CreateNew);
            var cols = sfu.GetApplicableDataTypes(new Dictionary<string, Type>
            {
                { "road-name-long", typeof(string) }, { "roadnamelongest", typeof(int) }, { "#", typeof(bool) }
            });
            // Going by the expected keys, "road-name-long" loses its hyphen and is cut to
            // "roadnamelon". "roadnamelongest" would clash with it and gets the digit 0 in place
            // of its last character. "#" keeps no valid character and becomes "0".
            Assert.Equal(new[] { "roadnamelon", "roadnamelo0", "0" }, cols.Keys);
            // A byte has no matching column type, so the column cannot be written.
            Assert.Throws<ArgumentException>(() => sfu.WriteDbfhFromDict(new Dictionary<string, Type> { { "B", typeof(byte) } }));
        }
    }
}

/*
 * Drives the row-editing, editing-template, geoprocessing-metadata and version-info helpers
 * against a ProHost project. The constructor sets Project.Current to a project whose home folder
 * is a fresh temp folder with a gp subfolder, so the tests that read files or project info see a
 * known path. Because Project.Current and FrameworkApplication are static, the class joins the
 * ArcGISPro collection, which xUnit runs one test at a time. Names reads back the OWNER column to
 * check the edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Editing.Templates;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.GeoProcessing;
using ArcGIS.Desktop.Mapping;
using quaneLin.ProApp_Common;
using Xunit;

namespace quaneLin.Tests.ProAppCommon
{
    [Collection("ArcGISPro")]
    public class AddInTests : IDisposable
    {
        readonly ProHost host = new ProHost();
        readonly string folder = Path.Combine(Path.GetTempPath(), "proapp_" + Guid.NewGuid().ToString("N"));

        public AddInTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "gp"));
            Project.Current = new Project { Name = "Test.aprx", HomeFolderPath = folder };
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// The last argument false keeps duplicate values; .Result blocks on the async read, so the
        /// list reflects every edit awaited before.
        /// </summary>
        List<string> Names() => new Helper_Search(host.Messages).GetTableFieldValuesAsync(host.Owners, "OWNER", "OWNER", "", "", "", false).Result.Cast<string>().ToList();

        [Fact]
        public async Task RowsAreInsertedUpdatedAndDeleted()
        {
            var op = new Helper_Op(host.Global, host.Messages, host.Framework);
            // Owners starts as Meier, "", null, Huber with ids 1 to 4; the insert appends Gruber,
            // id 1 becomes Maier, and ids 2 and 3 (the empty and the null owner) are removed.
            Assert.True(await op.InsertRowAsync(host.Owners, new Dictionary<string, object> { { "OWNER", "Gruber" } }, false));
            Assert.True(await op.UpdateRowAsync(host.Owners, 1, new Dictionary<string, object> { { "OWNER", "Maier" } }));
            Assert.True(await op.RemoveRowsAsync(host.Owners, new List<long> { 2, 3 }));
            Assert.Equal(new[] { "Maier", "Huber", "Gruber" }, Names());
            // empty attributes or ids and failing edits give false and change nothing
            Assert.False(await op.InsertRowAsync(host.Owners, new Dictionary<string, object>(), false));
            Assert.False(await op.RemoveRowsAsync(host.Owners, new List<long>()));
            // Updating a field the table lacks fails; id 99 does not exist, so that removal fails
            // too.
            Assert.False(await op.UpdateRowAsync(host.Owners, 1, new Dictionary<string, object> { { "MISSING", 1 } }));
            Assert.False(await op.RemoveRowsAsync(host.Owners, new List<long> { 99 }));
            Assert.Equal(3, Names().Count);
        }

        [Fact]
        public async Task TemplatesEventRunsPerTemplateOfListedLayers()
        {
            var templates = new Helper_LyrTemplate(host.Messages);
            host.Parcels.Templates.Add(new EditingTemplate("Parcel"));
            host.Parcels.Templates.Add(new EditingTemplate("Parcel small"));
            var seen = new List<string>();
            // The handler records one entry per template with the value passed in, so the list
            // shows which templates were visited and with which value.
            templates.Event_AdoptLayerTemplateAttributesDoAsync += (module, layer, template, value) => { seen.Add(template.Name + "=" + value); return Task.CompletedTask; };
            await templates.AdoptLayerTemplatesAttributesAsync("test", true, new List<string> { "Parcels" }, host.Parcels, 7);
            Assert.Equal(new[] { "Parcel=7", "Parcel small=7" }, seen);
            // Both calls add nothing: the lower-case layer name does not match "Parcels", and
            // false as the second argument runs no handler.
            await templates.AdoptLayerTemplatesAttributesAsync("test", true, new List<string> { "parcels" }, host.Parcels, 8);
            await templates.AdoptLayerTemplatesAttributesAsync("test", false, new List<string> { "Parcels" }, host.Parcels, 9);
            Assert.Equal(2, seen.Count);
        }

        [Fact]
        public async Task GeoprocessingToolsAreFoundByTag()
        {
            var metadata = new Helper_Metadata(host.Global, host.Messages, host.Framework);
            Item Tool(string name, string tags) => new Item { Name = name, Metadata = "<metadata/>", Tags = tags };
            var box = new GeoprocessingProjectItem { Name = "Tools.pyt", Metadata = "<metadata/>", Tags = "quaneLin, toolbox" };
            // Tool "Other" has null tags, which must not break the tag search.
            box.Items.AddRange(new[] { Tool("Export", "export"), Tool("Import", "import"), Tool("ImportAll", "importAll"), Tool("Other", null) });
            Project.Current.Items.Add(box);
            // The untagged toolbox must be passed over when searching for a toolbox by tag.
            Project.Current.Items.Add(new GeoprocessingProjectItem { Name = "Untagged.pyt", Metadata = "<metadata/>" });

            Item found = await metadata.GetToolBoxByTagAsync("quaneLin", true);
            Assert.Same(box, found);
            Assert.Equal("Export", (await metadata.GetToolByTagAsync(found, "export", true)).Name);
            // tags match as substrings, so a tag in two tools is ambiguous
            Assert.Null(await metadata.GetToolByTagAsync(found, "import", false));
            Assert.Null(await metadata.GetToolBoxByTagAsync("missing", false));

            File.WriteAllText(Path.Combine(folder, "gp", "Tools.pyt"), "");
            File.WriteAllText(Path.Combine(folder, "gp", "readme.txt"), "");
            // The gp folder under the project home holds a .pyt and a .txt; only the toolbox file
            // comes back, keyed by its name without extension.
            var files = await metadata.GetToolsAsFilesAsync();
            Assert.Equal("Tools", Assert.Single(files).Key);
        }

        [Fact]
        public async Task VersionsAreRegisteredAndReportedInTheProjectInfo()
        {
            // The add-in is matched by assembly name, and its version comes from the matching
            // AddInInfo (1.2.3), not from the assembly's own 1.2.
            host.Global.AssemblyName = new AssemblyName("MyAddIn") { Version = new Version(1, 2) };
            FrameworkApplication.AddInInfos.Add(new AddInInfo { Name = "Other", Version = "9" });
            FrameworkApplication.AddInInfos.Add(new AddInInfo { Name = "MyAddIn", Version = "1.2.3" });
            await host.General.SetAddInInfoAsync("4.0");
            Assert.Equal("1.2.3", host.Global.GetAddInVersion);
            await host.General.SetPluginInfoAsync("PlugA", "1.0", "4.0");
            await host.General.SetPluginInfoAsync("PlugB", "2.0", "4.0");
            // the same plugin twice is refused
            await host.General.SetPluginInfoAsync("PlugA", "1.0", "4.0");

            string info = await host.General.GetProjectInfoAsync();
            // Lines come in a fixed order: project, folder, add-in, framework, an empty subtitle,
            // the DAML version, the common version passed in, one line per plugin in registration
            // order, and the map of the active view.
            Assert.Equal(new[] { "Project: Test.aprx", "Folder: " + folder, "AddIn: MyAddIn", "Framework: ArcGIS Pro", "Sub-Title: ",
                "Version DAML: 1.2.3", "Version Common: 4.0", "PlugA 1.0", "PlugB 2.0", "Map: Main" }, info.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }
    }
}

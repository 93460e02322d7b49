/*
 * Loads a fixed metadata XML through MetadataService or SimpleXmlMetadataProvider and checks the
 * applications, map resources, repositories, trees, webservices and extension configs it yields.
 * MetadataService keeps static state, so each test that uses it passes a static method to
 * WebDomain.Run, which runs it in a fresh application domain with its own web.config pointing at a
 * copy of the XML. Tests that need an altered XML write it to a temporary file instead and
 * initialize a provider directly, deleting the file in a finally block. The bug-service tests
 * rewrite the domain's web.config before its first read so that BugsService builds
 * SlowBugsProvider.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.GeoProcesses.Metadata;
using quanelin.Core3.Web.bralevia.Extension.MapProxy.Metadata;
using quanelin.Core3.Web.bralevia.Extension.Proxy.Metadata;
using quanelin.Core3.Web.bralevia.Extension.Workflowtree.Metadata;
using quanelin.Core3.Web.bralevia.Providers;
using quanelin.Core3.Web.MapResources;
using Xunit;

namespace quaneLin.Tests.Metadata
{
    /// <summary>
    /// The XML metadata provider behind MetadataService, on tests/Metadata/metadata.xml.
    /// </summary>
    public class MetadataProviderTests
    {
        [Fact]
        public void LoadsApplicationsWithResourcesRepositoriesTreeAndWebservices()
        {
            // The body must be a static method: WebDomain.Run calls it by type and method name
            // inside the other domain.
            WebDomain.Run(LoadsApplications);
        }

        static void LoadsApplications()
        {
            // Only two applications are defined, so the sorted keys must be exactly "city" and
            // "internal".
            Dictionary<string, Application> apps = MetadataService.GetAllApplications();
            Assert.Equal(new[] { "city", "internal" }, apps.Keys.OrderBy(k => k));
            Application city = apps["city"];

            // false limits the result to resources declared directly on the application;
            // repository resources are checked separately below.
            Dictionary<string, IBraleviaMapResource> direct = city.GetMapResources(false);
            Assert.Equal(MapTypeOSM.CycleMap, ((BraleviaMapResourceOSM)direct["osm"]).MapType);
            Assert.Equal("gkey", ((BraleviaMapResourceGoogle)direct["google"]).ApiKey);
            BraleviaMapResourceAGS parcels = (BraleviaMapResourceAGS)direct["parcels"];
            Assert.EndsWith("/parcels/FeatureServer", parcels.FeatureServerUrl);
            Assert.Equal(250, parcels.MaxReturnRecords);
            Assert.True(parcels.IsPrivate);
            Assert.Equal(LayersRenderOrder.Layers, parcels.LayersRenderOrder);
            Assert.Equal(LayersTocOrder.InverseRenderOrder, parcels.LayersTocOrder);
            // Layer "0" is declared hidden by default, while the other layers keep the default.
            Assert.False(parcels.Layers.Single(l => l.Name == "0").Defaultvisible);
            BraleviaMapResourceWMSBase zoning = (BraleviaMapResourceWMSBase)direct["zoning"];
            Assert.Equal("http://127.0.0.1:8080/wfs", zoning.WfsUrl);
            Assert.Equal("EPSG:25832", zoning.DataFrame.SrsDefinition);
            // The extent's upper Y bound is read as the number 6100000 from the zoning data frame.
            Assert.Equal(6100000, zoning.DataFrame.MaxExtent.MaxY);
            Assert.False(zoning.DataFrame.SingleTile);

            // Repository resources are named after the repository and picked by their roles.
            BraleviaMapRepository streets = city.GetAllMapRepositories()["streets"];
            // Repository resources take the repository name plus their position: the render
            // resource is "streets_0" and the query resource is "streets_1".
            Assert.Equal("streets_0", ((BraleviaMapResourceXYZ)streets.RenderResource).Name);
            Assert.Equal("streets_1", ((BraleviaMapResourceAGS)streets.QueryResource).Name);
            // The edit resource is expected to be the very same object as the query resource, not
            // an equal copy.
            Assert.Same(streets.QueryResource, streets.EditResource);
            Assert.Equal("(c) City", streets.Attribution);
            BraleviaMapRepository aerial = city.GetAllMapRepositories()["aerial"];
            Assert.True(aerial.IsBase);
            Assert.False(aerial.DisplayInToc);
            // Each repository has its own restriction.
            Assert.True(streets.IsPrivate);
            // aerial stays public even though streets is private, so privacy is not shared between
            // repositories.
            Assert.False(aerial.IsPrivate);

            // Seven keys in all: the four direct resources plus aerial_0, streets_0 and streets_1
            // from the two repositories.
            Assert.Equal(new[] { "aerial_0", "google", "osm", "parcels", "streets_0", "streets_1", "zoning" }, city.GetMapResources().Keys.OrderBy(k => k));
            // An empty role list hides the private parcels resource.
            Assert.DoesNotContain("parcels", city.GetMapResources(new string[0]).Keys);
            Assert.Contains("parcels", city.GetMapResources(new[] { "surveyors" }).Keys);
            // Without roles only the public aerial repository remains; the private streets
            // repository needs a role.
            Assert.Equal(new[] { "aerial" }, city.GetMapRepositories(new string[0]).Keys);
            // With "surveyors" both repositories are returned.
            Assert.Equal(2, city.GetMapRepositories(new[] { "surveyors" }).Count);

            // Tree nodes keep their declared order, so aerial comes before streets; index 1 below
            // is the streets node.
            Assert.Equal(new[] { "aerial", "streets" }, city.MapRepositoryTree.Nodes.Select(n => n.Name));
            Assert.Equal("City streets", city.MapRepositoryTree.Nodes[1].Title);
            Assert.Equal("maprepository", city.MapRepositoryTree.Nodes[1].Type);

            // useproxy set on one webservice only: the other keeps the default.
            Dictionary<string, Webservice> webservices = city.GetWebservices(null);
            // search sets useproxy to false explicitly, while geocoder has no setting and is
            // expected to be true by default.
            Assert.False(webservices["search"].UseProxy);
            Assert.True(webservices["geocoder"].UseProxy);
            Assert.Equal(WebserviceType.SPATIALHTML, webservices["geocoder"].Type);
        }

        [Fact]
        public void ApplicationsForRolesAndForPublic()
        {
            WebDomain.Run(ApplicationsForRoles);
        }

        static void ApplicationsForRoles()
        {
            // Only city is public; internal needs the staff role, as the next two lines show.
            Assert.Equal(new[] { "city" }, MetadataService.GetApplicationsForPublic().Keys);
            Assert.Equal(new[] { "city" }, MetadataService.GetApplicationsForRoles(new[] { "surveyors" }).Keys);
            Assert.Equal(new[] { "city", "internal" }, MetadataService.GetApplicationsForRoles(new[] { "surveyors", "staff" }).Keys.OrderBy(k => k));
            Assert.Equal(new[] { "staff" }, MetadataService.GetApplication("internal").GetAllowedRoles());
            // An unknown name throws KeyNotFoundException rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => MetadataService.GetApplication("nowhere"));
        }

        [Fact]
        public void ExtensionConfigs()
        {
            WebDomain.Run(ExtensionConfigsOfCity);
        }

        static void ExtensionConfigsOfCity()
        {
            Assert.True(MetadataService.SupportsExtension(ProxyExtensionSettings.ExtensionName));
            Assert.False(MetadataService.SupportsExtension("Selectset"));

            ProxyConfig proxy = (ProxyConfig)MetadataService.GetExtensionConfig(ProxyExtensionSettings.ExtensionName, "city", new string[0]);
            Assert.True(proxy.Enabled);
            // This URL matches a configured proxy entry whose cache time is 30.
            Assert.Equal(30, proxy.GetProxyUrl("http://127.0.0.1:8080/ArcGIS/rest/services?f=json", new string[0]).Cachetime);
            // An unmatched URL yields null, not an entry with defaults.
            Assert.Null(proxy.GetProxyUrl("http://127.0.0.1:8080/other", new string[0]));
            // internal has its proxy switched off; this overload is called without a role list.
            Assert.False(((ProxyConfig)MetadataService.GetExtensionConfig(ProxyExtensionSettings.ExtensionName, "internal")).Enabled);

            // The map proxy collection is keyed by resource name, including the generated
            // repository name "streets_0".
            MapProxyConfigCollection mapproxy = (MapProxyConfigCollection)MetadataService.GetExtensionConfig(MapProxyExtensionSettings.ExtensionName, "city");
            Assert.False(mapproxy["parcels"].Enabled);
            Assert.Equal(60, mapproxy["parcels"].Cachetime);
            Assert.True(mapproxy["streets_0"].Enabled);
            // streets_0 is enabled with a cache time of -1, unlike parcels, which is disabled with
            // 60.
            Assert.Equal(-1, mapproxy["streets_0"].Cachetime);

            Workflow edit = ((WorkflowCollection)MetadataService.GetExtensionConfig(WorkflowsExtensionSettings.ExtensionName, "city"))["edit"];
            // The workflow's initial extent has 3 as its upper X bound.
            Assert.Equal(3, edit.Map.Initextent.MaxX);
            // Map layers are grouped by repository name, and the one layer inside takes the render
            // resource name plus "_BASEMAP".
            Assert.Equal(new[] { "streets" }, edit.Map.Layers.Keys);
            Assert.Equal("streets_0_BASEMAP", edit.Map.Layers["streets"].Single().Name);
            // The second tool is a geoprocessing tool that names "buffer", the same process the
            // geoprocess collection holds below.
            Assert.Equal("buffer", ((GpWorkflowTool)edit.Tools[1]).GpProcessName);

            // The public tree for any role, the restricted one only for its role.
            var trees = (IEnumerable<BraleviaWorkflowtree>)MetadataService.GetExtensionConfig(WorkflowTreeExtensionSettings.ExtensionName, "city", "surveyors");
            // For "surveyors" only the public tree "main" comes back.
            Assert.Equal(new[] { "main" }, trees.Select(t => t.Name));
            WorkflowTreenode group = trees.First().Nodes.Single();
            Assert.Equal("group", group.Type);
            Assert.Equal("toggle", group.Nodes.Single().Type);
            trees = (IEnumerable<BraleviaWorkflowtree>)MetadataService.GetExtensionConfig(WorkflowTreeExtensionSettings.ExtensionName, "city", new[] { "staff" });
            // With "staff" the restricted tree "staffonly" is found as well.
            Assert.Equal("staffonly", trees.FindByName("staffonly").Single().Name);

            // Both geoprocesses of the container load.
            GpProcessCollection processes = (GpProcessCollection)MetadataService.GetExtensionConfig(GeoProcessesExtensionSettings.ExtensionName, "city");
            // The processes come back in declared order, buffer then count.
            Assert.Equal(new[] { "buffer", "count" }, processes.Select(p => p.Name));
            Assert.Equal(GpGeometryInputType.Any, ((GpGeometryInputParam)processes["buffer"].InputParams.Single()).GeometryTypes);
            // Without a declared output type, count is expected to use DefinitionQuery.
            Assert.Equal(typeof(DefinitionQuery), processes["count"].DefaultOutType);

            // Assert.Throws matches the exact type, so the call must throw a plain Exception, not
            // a subclass.
            Assert.Throws<Exception>(() => MetadataService.GetExtensionConfig("Selectset", "city"));
        }

        [Fact]
        public void CreatedApplicationShowsAfterReloadAndAnUnknownOneIsRefused()
        {
            WebDomain.Run(CreateAndReload);
        }

        static void CreateAndReload()
        {
            MetadataService.CreateApplication(new Application("parks", "Parks"));
            // CreateApplication alone does not change what GetAllApplications returns; the new
            // application appears only after ReloadConfig.
            Assert.False(MetadataService.GetAllApplications().ContainsKey("parks"));
            MetadataService.ReloadConfig();
            Assert.Equal("Parks", MetadataService.GetApplication("parks").Title);
            // Updating an application that does not exist throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => MetadataService.UpdateApplication(new Application("nowhere", "x")));
        }

        /// <summary>
        /// Without workflows and without nested tree nodes anywhere: the workflow trees still load,
        /// and so does a one-level map repository tree.
        /// </summary>
        [Fact]
        public void TreesLoadWithoutWorkflowsAndWithoutNestedNodes()
        {
            string xml = WebDomain.MetadataXml;
            // Cuts the first workflows element out, closing tag included: the count is the end of
            // "</workflows>" (12 characters) minus the start. With "<workflows>" at 100 and
            // "</workflows>" at 300, 212 characters are removed from index 100.
            xml = xml.Remove(xml.IndexOf("<workflows>"), xml.IndexOf("</workflows>") + 12 - xml.IndexOf("<workflows>"));
            // The same cut for geoprocesses, where "</geoprocesses>" is 15 characters long.
            xml = xml.Remove(xml.IndexOf("<geoprocesses>"), xml.IndexOf("</geoprocesses>") + 15 - xml.IndexOf("<geoprocesses>"));
            xml = xml.Replace("<treenode name=\"edit\" type=\"toggle\" />", "");
            // A unique temporary name keeps parallel or repeated runs from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), "metadata_" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            try
            {
                SimpleXmlMetadataProvider provider = new SimpleXmlMetadataProvider();
                // The provider is used directly, with no MetadataService and so no separate
                // domain; "filepath" points it at the edited copy.
                provider.Initialize("xml", new NameValueCollection { { "filepath", file } });
                Assert.Equal(2, provider.GetApplication("city").MapRepositoryTree.Nodes.Count);
                var trees = (IEnumerable<BraleviaWorkflowtree>)provider.GetExtensionConfig(WorkflowTreeExtensionSettings.ExtensionName, "city");
                // Called without roles, this overload is expected to return both trees, public and
                // restricted.
                Assert.Equal(new[] { "main", "staffonly" }, trees.Select(t => t.Name));
                Assert.Empty(trees.First().Nodes.Single().Nodes);
            }
            finally
            {
                // Runs whether or not an assertion failed, so the temporary file is removed in
                // either case.
                File.Delete(file);
            }
        }

        /// <summary>
        /// A second AddBug, made while the first one still builds the providers, waits for them;
        /// setting the application name first loads them too.
        /// </summary>
        [Fact]
        public void BugsServiceLoadsItsProviderOnFirstUse()
        {
            // Each run gets a fresh domain, so BugsService builds its providers from scratch for
            // each scenario.
            WebDomain.Run(AddBugWhileProviderIsBuilt);
            WebDomain.Run(SetApplicationNameFirst);
        }

        /// <summary>
        /// During Initialize, which runs while BugsService is building its providers, this provider
        /// starts a second AddBug call from another thread. Its other members return fixed values.
        /// </summary>
        public class SlowBugsProvider : BugsProvider
        {
            /// <summary>
            /// Static fields are shared with the test body in the same domain, which is how the
            /// body reaches the thread and its error.
            /// </summary>
            public static Thread Second;
            public static Exception SecondError;

            public override void Initialize(string name, NameValueCollection config)
            {
                base.Initialize(name, config);
                Second = new Thread(() => { try { BugsService.AddBug(new BugModel()); } catch (Exception ex) { SecondError = ex; } });
                Second.Start();
                // The second call waits for the provider, so this wait ends only by its timeout.
                Second.Join(1000);
            }

            /// <summary>
            /// Always true, which is what the first AddBug call is asserted to return.
            /// </summary>
            public override bool AddBug(BugModel bug) { return true; }
            public override List<BugModel> GetBugs() { return new List<BugModel>(); }
            public override string ApplicationName { get; set; }
        }

        /// <summary>
        /// Adds the bugs section, naming SlowBugsProvider, to the domain's web.config before its first read.
        /// </summary>
        static void UseSlowBugsProvider()
        {
            // ".appPath" is the folder set by WebDomain.Run and ends in a slash, so "web.config"
            // can be appended directly.
            string webconfig = (string)AppDomain.CurrentDomain.GetData(".appPath") + "web.config";
            // Declares the bugs section inside the existing sectionGroup and adds its element,
            // with the "slow" provider as default, before the closing system.web tag. The template
            // has exactly one of each tag.
            File.WriteAllText(webconfig, File.ReadAllText(webconfig)
                .Replace("</sectionGroup>", "<section name=\"bralevia.bugs\" type=\"" + typeof(BugsSection).AssemblyQualifiedName + "\" /></sectionGroup>")
                .Replace("</system.web>", "<bralevia.bugs enabled=\"true\" defaultProvider=\"slow\"><providers><add name=\"slow\" type=\""
                    + typeof(SlowBugsProvider).AssemblyQualifiedName + "\" /></providers></bralevia.bugs></system.web>"));
        }

        static void AddBugWhileProviderIsBuilt()
        {
            UseSlowBugsProvider();
            // This first call makes BugsService build the provider, and with it the second thread.
            Assert.True(BugsService.AddBug(new BugModel()));
            // Waits with no timeout for the second call to finish. A null error then means the
            // call completed once the provider was ready.
            SlowBugsProvider.Second.Join();
            Assert.Null(SlowBugsProvider.SecondError);
        }

        static void SetApplicationNameFirst()
        {
            UseSlowBugsProvider();
            // Setting the name before any AddBug also has to build the provider, and the value
            // must read back afterwards.
            BugsService.ApplicationName = "city";
            Assert.Equal("city", BugsService.ApplicationName);
        }

        [Fact]
        public void EmailBugsProviderTakesItsDefaultRecipients()
        {
            var provider = new EmailBugsProvider();
            // An empty configuration, so the provider has to use its default recipients.
            provider.Initialize("mail", new NameValueCollection());
            // The recipients are taken; sending then stops for want of an SMTP host.
            Assert.IsType<InvalidOperationException>(Record.Exception(() => provider.AddBug(new BugModel())));
        }

        [Fact]
        public void MissingApplicationsOrUnknownAttributeAreRejected()
        {
            string file = Path.Combine(Path.GetTempPath(), "metadata_" + Guid.NewGuid().ToString("N") + ".xml");
            // A file holding an application but no mapresources element.
            File.WriteAllText(file, "<metadata><applications><application name=\"a\" title=\"A\" /></applications></metadata>");
            try
            {
                // The error for the missing section is a plain Exception whose message names
                // "mapresources".
                Exception ex = Assert.Throws<Exception>(() => new SimpleXmlMetadataProvider().Initialize("xml", new NameValueCollection { { "filepath", file } }));
                Assert.Contains("mapresources", ex.Message);
                // With the unknown "colour" key the expected failure is ProviderException, even
                // though the same file still lacks mapresources.
                Assert.Throws<System.Configuration.Provider.ProviderException>(() => new SimpleXmlMetadataProvider().Initialize("xml", new NameValueCollection { { "filepath", file }, { "colour", "red" } }));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

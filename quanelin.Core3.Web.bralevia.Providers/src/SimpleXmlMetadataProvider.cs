/*
 * Loads a metadata XML file into a DataSet with ReadXml and turns its rows into in-memory
 * applications, map resources, map repositories, proxy settings, workflows, workflow trees and
 * geoprocesses, which the MetadataProvider overrides then hand out. ReadXml turns nested XML
 * elements into tables linked by generated <parent>_Id columns, and almost every helper selects
 * child rows by such a column, usually keeping only the first match. Initialize must run first,
 * and it fills applications before workflows and geoprocesses, because those resolve their layers
 * through getAllLayers, which asks each application's map repositories and caches the result. The
 * write methods edit the file through XPathStore and leave the loaded objects untouched.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Collections.Specialized;
using System.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.Extension.MapProxy.Metadata;
using quanelin.Core3.Web.MapResources;
using quanelin.Core3.Web.bralevia.Extension.Proxy.Metadata;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using quanelin.Core3.Web.Providers;
using quanelin.Core3.Web.MapResources.Adapters;
using quanelin.Core3.Web.bralevia.Extension.Workflowtree.Metadata;
using quanelin.Core3.Web.bralevia.Extension.GeoProcesses.Metadata;

namespace quanelin.Core3.Web.bralevia.Providers
{
    /// <summary>
    /// Metadata provider that reads its configuration from a simple XML file.
    /// </summary>
    public class SimpleXmlMetadataProvider : MetadataProvider
    {
        #region variables

        /// <summary>
        /// Name set by Initialize from the "applicationName" entry, or from ConfigUtility's default
        /// when that entry is empty; Initialize rejects names over 256 characters.
        /// </summary>
        private string _AppName = null;

        /// <summary>
        /// Metadata file resolved once in Initialize; CreateApplication, DeleteApplication and
        /// UpdateApplication open it again by its full path on every call.
        /// </summary>
        private FileInfo _filePath = null;

        /// <summary>
        /// Every named application under the first &lt;applications&gt; element, keyed by name;
        /// GetAllApplications returns this same dictionary, not a copy.
        /// </summary>
        private Dictionary<String, Application> applications = new Dictionary<String, Application>();

        /// <summary>
        /// Applications whose restriction is not enabled. They are the same Application instances
        /// that are stored in applications, keyed the same way.
        /// </summary>
        private Dictionary<String, Application> publicapplications = new Dictionary<string, Application>();

        /// <summary>
        /// Per-application proxy settings for map resources, keyed by application name. While map
        /// resources and repository members are read, each one adds an entry keyed by its resource
        /// name.
        /// </summary>
        private Dictionary<String, MapProxyConfigCollection> mapproxyconfig = new Dictionary<string, MapProxyConfigCollection>();

        /// <summary>
        /// Only applications with a &lt;proxy&gt; element get an entry; GetExtensionConfig answers
        /// ProxyConfig.Default for the rest.
        /// </summary>
        private Dictionary<String, ProxyConfig> proxyconfig = new Dictionary<string, ProxyConfig>();

        /// <summary>
        /// Workflows are global: every application and every role receives this same collection
        /// from GetExtensionConfig.
        /// </summary>
        private WorkflowCollection workflows = new WorkflowCollection();

        /// <summary>
        /// Workflow trees in the order they were read; the role-aware GetExtensionConfig overloads
        /// filter them with FindByRoleNames.
        /// </summary>
        private List<BraleviaWorkflowtree> workflowtrees = new List<BraleviaWorkflowtree>();

        /// <summary>
        /// Geoprocesses are global like workflows and are returned unfiltered for any application.
        /// </summary>
        private GpProcessCollection geoprocesses = new GpProcessCollection();

        /// <summary>
        /// Cache of layer infos keyed by map repository name; null until getAllLayers first runs,
        /// then reused without refresh.
        /// </summary>
        private Dictionary<String, ILayerInfo[]> _alllayers = null;

        #endregion

        #region properties

        /// <summary>
        /// Gets or sets the name of the application to store and retrieve metadata for.
        /// </summary>
        /// <value></value>
        /// <returns>The name of the application to store and retrieve metadata for.</returns>
        public override string ApplicationName
        {
            set
            {
                this._AppName = value;
                // Applies the same 256-character limit that Initialize checks, raising
                // ProviderException with a localized message.
                if (_AppName.Length > 256)
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
                }
            }
            [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
            get { return this._AppName; }

        }

        #endregion

        #region public methods

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="name">The friendly name of the provider.</param>
        /// <param name="config">A collection of the name/value pairs representing the provider-specific attributes specified in the configuration for this provider.</param>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null) { throw new ArgumentNullException("config"); }
            // A provider declared without a name falls back to the fixed name
            // "SimpleXmlRolesProvider".
            if (string.IsNullOrEmpty(name)) { name = "SimpleXmlRolesProvider"; }
            // An empty description is replaced by a localized one. Remove runs first because
            // NameValueCollection.Add appends a value to an existing key instead of replacing it.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("SimpleXmlRolesProvider_description"));
            }

            // ProviderBase.Initialize stores the name and description and refuses a second
            // initialization, so the rest of this method runs at most once per instance.
            base.Initialize(name, config);

            // "applicationName" is optional; an empty value takes ConfigUtility's default before
            // the length check below.
            this._AppName = config["applicationName"];
            if (string.IsNullOrEmpty(this._AppName))
            {
                this._AppName = ConfigUtility.GetDefaultAppName();
            }
            if (this._AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }

            // The "filepath" entry names the metadata file; it is resolved here and kept for both
            // reading and the write methods.
            this._filePath = ConfigUtility.GetFileInfo(config["filepath"], true, true);

            // Recognised keys are removed so that anything left over counts as an unknown
            // attribute.
            config.Remove("applicationName");
            config.Remove("name");
            config.Remove("filepath");

            // Only the first leftover key is reported; the provider fails to start rather than
            // ignore a misspelled attribute.
            if (config.Count > 0)
            {
                string key = config.GetKey(0);
                if (!string.IsNullOrEmpty(key))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { key }));
                }
            }

            //read the data from the given file
            DataSet metadata = new DataSet();
            // With no schema given, ReadXml infers one: each element name becomes a table and
            // nested elements get an auto-numbered <parent>_Id column starting at 0. Every Select
            // in this class relies on those generated columns.
            metadata.ReadXml(_filePath.FullName);

            // Hands over to the protected overload so that a subclass can fill the provider from
            // its own DataSet.
            Initialize(_filePath.FullName, metadata);
        }

        /// <summary>
        /// Order matters: applications come first because getAllLayers reads their map
        /// repositories, and getAllLayers is only called once workflows or geoprocesses actually
        /// exist. Proxy settings and workflow trees do not depend on layers.
        /// </summary>
        protected virtual void Initialize(String configfilepath, DataSet metadata)
        {


            this.fillApplications(metadata);
            this.fillProxyConfig(metadata);

            //workflows
            if (metadata.Tables.Contains("workflows") && metadata.Tables["workflows"].Rows.Count > 0)
            {
                // Layers are fetched only when there is at least one workflow row. A second call
                // from the geoprocess branch gets the cached dictionary back.
                var layers = getAllLayers();
                this.fillWorkflows(metadata, layers);
            }
            // Workflow trees carry no layers, so they are read whether or not layers were loaded.
            this.fillWorkflowtrees(metadata);
            //geoprocess
            if (metadata.Tables.Contains("geoprocesses") && metadata.Tables["geoprocesses"].Rows.Count > 0)
            {
                var layers = getAllLayers();
                this.fillGeoProcesses(metadata, layers);
            }
        }

        /// <summary>
        /// Builds a map from repository name to the layer infos of that repository's render
        /// resource, across all applications, and caches it. Each GetLayersInfo call happens inside
        /// the try, so any failure, including a repository name that appears in two applications
        /// and makes Add throw, surfaces as a configuration error naming the repository.
        /// </summary>
        protected Dictionary<String,ILayerInfo[]> getAllLayers()
        {
            // The cached result is returned as is; nothing clears it, so later file edits are not
            // reflected.
            if (_alllayers != null) return _alllayers;

            var layers = new Dictionary<String, ILayerInfo[]>();
            foreach (Application app in applications.Values)
            {
                foreach (MapRepository rep in app.GetAllMapRepositories().Values)
                {
                    try
                    {
                        layers.Add(rep.Name, rep.RenderResource.GetLayersInfo());
                    }
                    catch (Exception ex) {
                        // The original exception is kept as InnerException so the real cause stays
                        // visible.
                        throw new Exception("Configuration error, could not get layers for '"+rep.Name+"'",ex);
                    }
                }
            }
            this._alllayers = layers;
            return layers;
        }

        /// <summary>
        /// Gets an application by its name.
        /// </summary>
        /// <param name="appname">The name of the application</param>
        /// <returns>The application</returns>
        public override Application GetApplication(string appname)
        {
            // An unknown name raises KeyNotFoundException rather than returning null.
            if (!applications.ContainsKey(appname))
                throw new KeyNotFoundException("application not found");

            return applications[appname];
        }

        /// <summary>
        /// Gets all applications.
        /// </summary>
        /// <returns>A collection of applications</returns>
        public override Dictionary<String, Application> GetAllApplications()
        {
            // Returns the live internal dictionary, so changes made by a caller show up in later
            // lookups.
            return applications;
        }

        /// <summary>
        /// Gets the public applications and the applications allowed for the given roles.
        /// </summary>
        /// <param name="rolenames">A collecion of role names</param>
        /// <returns>A collection of applications</returns>
        public override Dictionary<String, Application> GetApplicationsForRoles(string[] rolenames)
        {
            // Starts from a fresh copy of the public applications and adds each application that
            // allows at least one of the given roles. The inner break stops after the first
            // allowed role, and the ContainsKey test skips public ones already present. Example:
            // roles {"a","b"} with a private application allowing only "b" adds it once; an empty
            // role array yields only the public applications.
            Dictionary<String, Application> apps = GetApplicationsForPublic();
            foreach (Application app in applications.Values)
            {
                foreach (string rolename in rolenames)
                {
                    if (app.IsRoleAllowed(rolename) && !apps.ContainsKey(app.Name))
                    {
                        apps.Add(app.Name, app);
                        break;
                    }
                }
            }

            return apps;
        }

        /// <summary>
        /// Get all public visible applications
        /// </summary>
        /// <returns>Return a list of public visible applciations</returns>
        public override Dictionary<String, Application> GetApplicationsForPublic()
        {
            // A new dictionary is built on every call so that GetApplicationsForRoles can add to
            // it without touching publicapplications.
            Dictionary<string, Application> apps = new Dictionary<string, Application>();
            foreach (Application app in publicapplications.Values)
            {
                if (!apps.ContainsKey(app.Name))
                {
                    apps.Add(app.Name, app);
                }
            }

            return apps;
        }

        /// <summary>
        /// Gets the extensions supported by this provider.
        /// </summary>
        /// <returns>All supported extensions by this provider</returns>
        public override List<String> SupportedExtensions
        {
            get
            {
                // A new list on every call, always holding these five extension names in this
                // order; GetExtensionConfig accepts exactly these names.
                List<String> extensions = new List<string>();
                extensions.Add(MapProxyExtensionSettings.ExtensionName);
                extensions.Add(ProxyExtensionSettings.ExtensionName);
                extensions.Add(WorkflowsExtensionSettings.ExtensionName);
                extensions.Add(WorkflowTreeExtensionSettings.ExtensionName);
                extensions.Add(GeoProcessesExtensionSettings.ExtensionName);
                return extensions;
            }
        }

        /// <summary>
        /// Gets a new extension config by extension name and application name
        /// </summary>
        /// <param name="extensionname">The name of the extension</param>
        /// <param name="applicationname">The name of the application</param>
        /// <returns>The config object of the extension</returns>
        public override object GetExtensionConfig(string extensionname, string applicationname, string rolename)
        {
            // Names are compared with ==, which is ordinal and case-sensitive. Map proxy settings
            // fall back to an empty new collection for an unknown application, and plain proxy
            // settings to ProxyConfig.Default. Workflows and geoprocesses ignore the application
            // and role, while workflow trees are filtered by the single role name.
            if (extensionname == MapProxyExtensionSettings.ExtensionName)
            {
                return mapproxyconfig.ContainsKey(applicationname) ? mapproxyconfig[applicationname] : new MapProxyConfigCollection();
            }
            else if (extensionname == ProxyExtensionSettings.ExtensionName)
            {
                return proxyconfig.ContainsKey(applicationname) ? proxyconfig[applicationname] : ProxyConfig.Default;
            }
            else if (extensionname == WorkflowsExtensionSettings.ExtensionName)
            {
                return this.workflows;
            }
            else if (extensionname == WorkflowTreeExtensionSettings.ExtensionName)
            {
                return BraleviaWorkflowtreeExtensions.FindByRoleNames(workflowtrees, rolename);
            }
            else if (extensionname == GeoProcessesExtensionSettings.ExtensionName)
            {
                return this.geoprocesses;
            }
            else throw new Exception("Extension " + extensionname + " not supported");
        }

        /// <summary>
        /// Gets a new extension config by extension name and application name
        /// </summary>
        /// <param name="extensionname">The name of the extension</param>
        /// <param name="applicationname">The name of the application</param>
        /// <returns>The config object of the extension</returns>
        public override object GetExtensionConfig(string extensionname, string applicationname, String[] rolenames)
        {
            // Same dispatch as the single-role overload, except that workflow trees are filtered
            // by the whole role array.
            if (extensionname == MapProxyExtensionSettings.ExtensionName)
            {
                return mapproxyconfig.ContainsKey(applicationname) ? mapproxyconfig[applicationname] : new MapProxyConfigCollection();
            }
            else if (extensionname == ProxyExtensionSettings.ExtensionName)
            {
                return proxyconfig.ContainsKey(applicationname) ? proxyconfig[applicationname] : ProxyConfig.Default;
            }
            else if (extensionname == WorkflowsExtensionSettings.ExtensionName)
            {
                return this.workflows;
            }
            else if (extensionname == WorkflowTreeExtensionSettings.ExtensionName)
            {
                return BraleviaWorkflowtreeExtensions.FindByRoleNames(workflowtrees,rolenames);
            }
            else if (extensionname == GeoProcessesExtensionSettings.ExtensionName)
            {
                return this.geoprocesses;
            }
            else throw new Exception("Extension " + extensionname + " not supported");
        }

        /// <summary>
        /// Gets a new extension config by extension name and application name
        /// </summary>
        /// <param name="extensionname">The name of the extension</param>
        /// <param name="applicationname">The name of the application</param>
        /// <returns>The config object of the extension</returns>
        public override object GetExtensionConfig(string extensionname, string applicationname)
        {
            // Without roles, the workflow tree branch returns the full internal list unfiltered;
            // the other branches behave as in the role-aware overloads.
            if (extensionname == MapProxyExtensionSettings.ExtensionName)
            {
                return mapproxyconfig.ContainsKey(applicationname) ? mapproxyconfig[applicationname] : new MapProxyConfigCollection();
            }
            else if (extensionname == ProxyExtensionSettings.ExtensionName)
            {
                return proxyconfig.ContainsKey(applicationname) ? proxyconfig[applicationname] : ProxyConfig.Default;
            }
            else if (extensionname == WorkflowsExtensionSettings.ExtensionName)
            {
                return this.workflows;
            }
            else if (extensionname == WorkflowTreeExtensionSettings.ExtensionName)
            {
                return this.workflowtrees;
            }
            else if (extensionname == GeoProcessesExtensionSettings.ExtensionName)
            {
                return this.geoprocesses;
            }
            else throw new Exception("Extension " + extensionname + " not supported");
        }

        /// <summary>
        /// Creates a new application with its title in the metadata file
        /// </summary>
        /// <param name="app">The application for creating</param>
        public override void CreateApplication(Application app)
        {
            // The application name goes into an XPath predicate inside double quotes. The node
            // returned for the title attribute path gets the title as its value before the file is
            // saved. The in-memory dictionaries are not updated, so the new application appears
            // only after the provider is initialized again.
            XPathStore store = new XPathStore(_filePath.FullName);
            store.QueryCreatNode(String.Format("metadata/applications/application[@name=\"{0}\"]", app.Name));
            XmlNode nd = store.QueryCreatNode(String.Format("metadata/applications/application[@name=\"{0}\"]/@title", app.Name));
            nd.Value = app.Title;
            store.SaveSettings();
        }

        /// <summary>
        /// Deletes an application if it exists
        /// </summary>
        /// <param name="appname">The name of the application fr deleting</param>
        /// <returns>True if the application was deleted</returns>
        public override bool DeleteApplication(string appname)
        {
            // Returns true whatever the query matched; like the other write methods, it changes
            // only the file.
            XPathStore store = new XPathStore(_filePath.FullName);
            store.QueryDeleteNode(String.Format("metadata/applications/application[@name=\"{0}\"]", appname));
            store.SaveSettings();

            return true;
        }

        /// <summary>
        /// Updates an application if it exists
        /// </summary>
        /// <param name="app">The application for updating</param>
        public override void UpdateApplication(Application app)
        {
            XPathStore store = new XPathStore(_filePath.FullName);
            // The existence check comes first, so a missing application raises
            // KeyNotFoundException before any title node is written.
            XmlNodeList nodes = store.QuerySelectNode(String.Format("metadata/applications/application[@name=\"{0}\"]", app.Name));
            if (nodes.Count < 1) { throw new KeyNotFoundException("application " + app.Name + " not found"); }

            // Only the title attribute is written; other attributes and children of the
            // application element stay as they are in the file.
            XmlNode nd = store.QueryCreatNode(String.Format("metadata/applications/application[@name=\"{0}\"]/@title", app.Name));
            nd.Value = app.Title;
            store.SaveSettings();
        }

        /// <summary>
        /// Adds rolenames to the given applications
        /// </summary>
        /// <param name="rolenames">A list of rolenames</param>
        /// <param name="appnames">A list of application names</param>
        public override void AddRolesToApplications(string[] rolenames, string[] appnames)
        {
            throw new ProviderException("Not implemented");

        }

        /// <summary>
        /// Remove rolenames to the given applications
        /// </summary>
        /// <param name="rolenames">A list of rolenames</param>
        /// <param name="appnames">A list of application names</param>
        public override void RemoveRolesFromApplications(string[] rolenames, string[] appnames)
        {
            throw new ProviderException("Not implemented");
        }

        /// <summary>
        /// Adds a map resource to a application
        /// </summary>
        /// <param name="appname">The name of an application</param>
        /// <param name="mapres">The new map resources</param>
        public override void AddMapResourcesToApplication(string appname, IBraleviaMapResource mapres)
        {
            throw new ProviderException("Not implemented");
        }

        /// <summary>
        /// Removes a map resource from a application
        /// </summary>
        /// <param name="appname">The name of an application</param>
        /// <param name="mapres">A map resource</param>
        public override void RemoveMapResourcesFromApplication(string appname, IBraleviaMapResource mapres)
        {
            throw new ProviderException("Not implemented");
        }


        #endregion

        #region very simple extensions

        /// <summary>
        /// Checks every listed column and collects all missing ones, so one error lists them
        /// together. A column counts as missing when it does not exist, holds null, or renders as
        /// an empty string; DBNull renders as empty. Example: for {"minx","maxx"} with only maxx
        /// absent, it throws "mandantory parameters maxx are not set", or returns true when throwex
        /// is false.
        /// </summary>
        protected bool fieldIsNullOrEmpty(DataRow mapresRow, String[] paramnames, bool throwex = true)
        {
            List<string> fields = new List<string>();
            foreach (var paramname in paramnames)
            {
                if (!mapresRow.Table.Columns.Contains(paramname)
                    || mapresRow[paramname] == null
                    || string.IsNullOrEmpty(mapresRow[paramname].ToString()))
                {
                    fields.Add(paramname);
                }
            }
            if (throwex && fields.Count > 0)
                throw new Exception("mandantory parameters " + String.Join(",", fields) + " are not set");
            return fields.Count > 0;
        }

        /// <summary>
        /// Single-column variant whose throwex defaults to false, so most callers use it as an "is
        /// this value present" test before parsing an optional value.
        /// </summary>
        protected bool fieldIsNullOrEmpty(DataRow mapresRow, String param, bool throwex = false)
        {
            if (!mapresRow.Table.Columns.Contains(param)
                    || mapresRow[param] == null
                    || string.IsNullOrEmpty(mapresRow[param].ToString()))
            {
                if (throwex) throw new Exception("mandantory parameter " + param + " is not set");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the table is absent or lacks any listed column, and true when the
        /// table exists and no columns are listed. Callers use it before Select because filtering
        /// on an unknown column makes DataTable.Select throw.
        /// </summary>
        protected bool hasTableColumn(DataSet metadata,string tablename, params string[] columnnames)
        {
            if (metadata.Tables.Contains(tablename))
            {
                var table = metadata.Tables[tablename];
                foreach(var cname in columnnames)
                {
                    if (!table.Columns.Contains(cname)) return false;
                }
                return true;
            }
            return false;
        }

        #endregion

        #region first level

        /// <summary>
        /// Fills the applications
        /// </summary>
        /// <param name="metadata">The configuration XML dataset</param>
        private void fillApplications(DataSet metadata)
        {
            // The document must have <applications> and <application>, plus at least one of
            // <mapresources> or <maprepositories>, and each of those needs its child element too.
            // Because && binds tighter than ||, each middle condition reads "container present but
            // child table missing".
            if (!metadata.Tables.Contains("applications") || !metadata.Tables.Contains("application")
                || metadata.Tables.Contains("mapresources") && !metadata.Tables.Contains("mapresource")
                || metadata.Tables.Contains("maprepositories") && !metadata.Tables.Contains("maprepository")
                || !metadata.Tables.Contains("mapresources") && !metadata.Tables.Contains("maprepositories"))
            {
                throw new Exception("error in metadata: one of the follwing tags missing: applications, application, mapresources, mapresource, maprepositories, maprepository");
            }
            // applications_Id=0 keeps applications under the first <applications> element, since
            // generated ids start at 0; rows without a name are skipped.
            DataRow[] appRows = metadata.Tables["application"].Select("applications_Id=0 AND name is not null");
            foreach (var applicationRow in appRows)
            {
                //create new application
                Application application = new Application((String)applicationRow["name"], (String)applicationRow["title"]);
                // One proxy collection per application. getMapResources and getMapRepositories
                // both add to it through this shared reference before it is stored under the
                // application name.
                MapProxyConfigCollection proxyApp = new MapProxyConfigCollection();

                //list of map resources
                List<IBraleviaMapResource> mapreslist = getMapResources(metadata, applicationRow["application_Id"], proxyApp);
                foreach (var mapres in mapreslist)
                {
                    application.AddMapResources(mapres);
                }

                //maprepositories
                var maprepositoryList = getMapRepositories(metadata, applicationRow["application_Id"], proxyApp);
                foreach (var maprepository in maprepositoryList)
                {
                    application.AddMapRepositories(maprepository);
                }

                // restriction & roles
                RestrictionSettings restriction = getRestriction(metadata, "application_Id", applicationRow["application_Id"]);
                application.AddRoleName(restriction.Rolenames);

                //maprepositoryTree
                application.MapRepositoryTree = getMaprepositoryTree(metadata, applicationRow["application_Id"]);

                //save public applications
                if (!restriction.IsPrivate)
                {
                    // The public dictionary is written before the main one. A duplicate
                    // application name therefore throws from whichever Add first sees the key,
                    // which stops the whole load.
                    publicapplications.Add(application.Name, application);
                }

                //webservices
                appWebservices(application, applicationRow, metadata);

                // The application is stored only after all its parts were built; an exception
                // earlier leaves it out of both dictionaries.
                this.mapproxyconfig.Add(application.Name, proxyApp);
                applications.Add(application.Name, application);
            }
        }


        #endregion

        #region maps

        /// <summary>
        /// Reads the first &lt;dataframe&gt; under the given map resource. A null id, no dataframe
        /// table or no matching row returns a DataFrame with only its constructor defaults. Each
        /// optional value is set only when present, and parsing failures throw.
        /// </summary>
        private DataFrame getDataFrame(DataSet metadata, Object mapresourceId)
        {
            DataFrame dataframe = new DataFrame();
            if (mapresourceId != null && metadata.Tables.Contains("dataframe"))
            {
                var dataframedatas = metadata.Tables["dataframe"].Select(string.Format("mapresource_Id={0}", mapresourceId));
                if (dataframedatas.Length > 0)
                {
                    DataRow dataframedata = dataframedatas[0];
                    if (!fieldIsNullOrEmpty(dataframedata, "srsdefinition", false))
                    {
                        dataframe.SrsDefinition = dataframedata["srsdefinition"].ToString();
                    }
                    if (!fieldIsNullOrEmpty(dataframedata, "maxresolution", false))
                    {
                        // Parsed with the invariant culture, so "0.5" works on any server culture.
                        dataframe.MaxResolution = double.Parse(dataframedata["maxresolution"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (!fieldIsNullOrEmpty(dataframedata, "units", false))
                    {
                        // Enum.Parse here is case-sensitive; the value is stored back as the
                        // enum's own name, so only exact MapUnits names are accepted.
                        dataframe.Units = Enum.Parse(typeof(MapUnits), dataframedata["units"].ToString()).ToString();
                    }
                    if (!fieldIsNullOrEmpty(dataframedata, "tilesizeX", false))
                    {
                        dataframe.TileSizeX = int.Parse(dataframedata["tilesizeX"].ToString());
                    }
                    if (!fieldIsNullOrEmpty(dataframedata, "tilesizeY", false))
                    {
                        dataframe.TileSizeY = int.Parse(dataframedata["tilesizeY"].ToString());
                    }
                    // A missing singletile becomes true, but only when a dataframe element exists
                    // at all.
                    if (!fieldIsNullOrEmpty(dataframedata, "singletile", false))
                    {
                        dataframe.SingleTile = bool.Parse(dataframedata["singletile"].ToString());
                    }
                    else
                    {
                        dataframe.SingleTile = true;
                    }

                    if (metadata.Tables.Contains("maxextent"))
                    {
                        // The extent belongs to the dataframe row, so it is looked up by
                        // dataframe_Id rather than by the map resource.
                        var maxextentdatas = metadata.Tables["maxextent"].Select(string.Format("dataframe_Id={0}", dataframedata["dataframe_Id"]));
                        if (maxextentdatas.Length > 0)
                        {
                            dataframe.MaxExtent = getExtent(maxextentdatas[0]);
                        }
                    }
                }
            }
            return dataframe;
        }

        /// <summary>
        /// All four bounds are mandatory, and a missing one throws before any parsing. Values use
        /// the invariant culture, so "7.25" parses the same everywhere.
        /// </summary>
        protected MapBounds getExtent(DataRow extentrow)
        {
            fieldIsNullOrEmpty(extentrow, new String[] { "minx", "miny", "maxx", "maxy" });

            double minx = double.Parse(extentrow["minx"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
            double miny = double.Parse(extentrow["miny"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
            double maxx = double.Parse(extentrow["maxx"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
            double maxy = double.Parse(extentrow["maxy"].ToString(), System.Globalization.CultureInfo.InvariantCulture);


            return new MapBounds(minx, miny, maxx, maxy,null);
        }

        /// <summary>
        /// Reads the &lt;layer&gt; rows whose parentIdName column equals parentIdValue. That column
        /// is, for example, layers_Id from getLayers, map_Id for workflow maps or tool_Id for
        /// tools. Each layer needs a name or a selector. defaultvisible and displayintoc default to
        /// true, and defquery to null.
        /// </summary>
        protected List<LayerResource> getLayer(DataSet metadata, string parentIdName, object parentIdValue)
        {
            List<LayerResource> layerlist = new List<LayerResource>();
            if (parentIdValue != null && metadata.Tables.Contains("layer") 
                && hasTableColumn(metadata,"layer",parentIdName))
            {
                // The column name is concatenated into the format string, giving for example
                // "map_Id=3".
                DataRow[] layerRows = metadata.Tables["layer"].Select(string.Format(parentIdName+"={0}", parentIdValue));
                foreach (var layerRow in layerRows)
                {
                    String selector = null;
                    String name = null;
                    if (!fieldIsNullOrEmpty(layerRow, "name", false))
                    {
                        name = layerRow["name"].ToString();
                    }
                    if (!fieldIsNullOrEmpty(layerRow, "selector", false))
                    {
                        selector = layerRow["selector"].ToString();
                    }
                    if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(selector))
                    {
                        throw new Exception("configuration error: layer name is not set and layer selector is not set. Please set one of them.");
                    }

                    LayerResource layerres = new LayerResource
                    {
                        Name = name,
                        Defaultvisible = fieldIsNullOrEmpty(layerRow, "defaultvisible", false) ? true : bool.Parse(layerRow["defaultvisible"].ToString()),
                        Displayintoc = fieldIsNullOrEmpty(layerRow, "displayintoc", false) ? true : bool.Parse(layerRow["displayintoc"].ToString()),
                        Selector = selector,
                        DefQuery = fieldIsNullOrEmpty(layerRow, "defquery", false) ? null : layerRow["defquery"].ToString()
                    };
                    // ReadXml adds layer_Id only when some <layer> has nested elements, so without
                    // it there are no links or attributes to read.
                    if (hasTableColumn(metadata,"layer", "layer_Id"))
                    {
                        var layer_Id = layerRow["layer_Id"].ToString();
                        var links_Id = "-1";
                        if (metadata.Tables.Contains("links") && metadata.Tables["links"].Columns.Contains("links_Id"))
                        {
                            var linkRows = metadata.Tables["links"].Select(String.Format("layer_Id={0}", layer_Id));
                            // "-1" is used when the layer has no <links> element; generated ids
                            // are never negative, so getLinkCollection then returns an empty
                            // collection.
                            links_Id = linkRows.Length > 0 ? linkRows[0]["links_Id"].ToString() : "-1";
                        }

                        layerres.Attributes = getLayerAttributes(metadata, layer_Id);
                        layerres.Links = getLinkCollection(metadata, "links_Id", links_Id);
                    }

                    layerlist.Add(layerres);
                }
            }
            return layerlist;
        }

        /// <summary>
        /// Finds the first &lt;layers&gt; container under the parent and returns its &lt;layer&gt;
        /// children; any missing table, column or row gives an empty list.
        /// </summary>
        protected List<LayerResource> getLayers(DataSet metadata, string parentIdName, object parentIdValue)
        {
            if (parentIdValue != null && metadata.Tables.Contains("layers") 
                && hasTableColumn(metadata,"layers", parentIdName))
            {
                DataRow[] layersTabRows = metadata.Tables["layers"].Select(string.Format(parentIdName + "={0}", parentIdValue));
                if (layersTabRows.Length > 0 && !fieldIsNullOrEmpty(layersTabRows[0],"layers_Id",false))
                {
                    String layers_Id = layersTabRows[0]["layers_Id"].ToString();

                    return getLayer(metadata, "layers_Id", layers_Id);
                }
            }
            return new List<LayerResource>();
        }

        /// <summary>
        /// Needs &lt;attributes&gt;, &lt;attribute&gt; and &lt;value&gt; tables. Each attribute
        /// requires a name, and only its first &lt;value&gt; is read; attributes without a value
        /// element are left out. The type is parsed case-sensitively, and only LinkCollection
        /// values get content, so other types produce an attribute whose Value is null.
        /// </summary>
        private List<LayerAttribute> getLayerAttributes(DataSet metadata, Object layerId)
        {
            var layerattributes = new List<LayerAttribute>();

            if (metadata.Tables.Contains("attributes") && metadata.Tables.Contains("attribute") && metadata.Tables.Contains("value"))
            {
                var attributesParents = metadata.Tables["attributes"].Select(string.Format("layer_Id={0}", layerId));
                // "-1" matches no generated id, so a layer without <attributes> yields an empty
                // list.
                var attributesId = attributesParents.Length > 0 ? attributesParents[0]["attributes_Id"].ToString() : "-1";

                var attributerows = metadata.Tables["attribute"].Select(string.Format("attributes_Id={0}", attributesId));
                foreach (var attributerow in attributerows)
                {
                    fieldIsNullOrEmpty(attributerow, "name", true);
                    var attributeId = attributerow["attribute_Id"].ToString();

                    var valueparents = metadata.Tables["value"].Select(string.Format("attribute_Id={0}", attributeId));
                    if (valueparents.Length > 0)
                    {
                        ILayerAttributeValue value = null;
                        var valuerow = valueparents[0];
                        fieldIsNullOrEmpty(valuerow, "type", true);
                        LayerAttributeValueType type = (LayerAttributeValueType)Enum.Parse(typeof(LayerAttributeValueType), valuerow["type"].ToString());

                        if (type == LayerAttributeValueType.LinkCollection)
                        {
                            value = getLinkCollection(metadata, "value_Id", valuerow["value_Id"]);
                        }

                        var layerattribute = new LayerAttribute
                        {
                            Name = attributerow["name"].ToString(),
                            Value = value
                        };
                        layerattributes.Add(layerattribute);

                    }
                }
            }
            return layerattributes;
        }

        /// <summary>
        /// Returns an empty collection when the &lt;link&gt; table is missing or lacks the parent
        /// column. For example, link_Id_0 exists only when some tree link nests other links.
        /// </summary>
        protected LinkCollection getLinkCollection(DataSet metadata, string parentIdName, object parentIdValue)
        {
            if (metadata.Tables.Contains("link") && metadata.Tables["link"].Columns.Contains(parentIdName))
            {
                // The format arguments are reversed on purpose: {1} is the id value and {0} the
                // column name, giving e.g. "4=link_Id_0", the same filter as "link_Id_0=4".
                DataRow[] linkElems = metadata.Tables["link"].Select(String.Format("{1}={0}", parentIdName, parentIdValue));
                return getLinkCollection(metadata, linkElems);
            }
            return new LinkCollection();
        }


        /// <summary>
        /// caption, path and type are mandatory for every link, even tree links, which do not use
        /// the path. type is parsed case-insensitively; an unknown type returns null, and
        /// getLinkCollection drops it. Subclasses can override this method to add link kinds.
        /// </summary>
        protected virtual ILink getLink(DataSet metadata, DataRow linkRow)
        {
            fieldIsNullOrEmpty(linkRow, new String[] { "caption", "path", "type" }, true);

            ILink link = null;
            LinkType type;
            if (Enum.TryParse<LinkType>(linkRow["type"].ToString(), true, out type))
            {
                String caption = linkRow["caption"].ToString();
                String path = linkRow["path"].ToString();

                if (type == LinkType.Get)
                {
                    // Get links open in a new window unless opennewwindow says otherwise;
                    // groupname stays null when absent.
                    bool openNewWindow = true;
                    if (!fieldIsNullOrEmpty(linkRow, "opennewwindow",false))
                    {
                        openNewWindow = bool.Parse(linkRow["opennewwindow"].ToString());
                    }
                    String groupname = null;
                    if (!fieldIsNullOrEmpty(linkRow, "groupname",false))
                    {
                        groupname = linkRow["groupname"].ToString();
                    }

                    link = new LinkGet { Caption = caption, Path = path, Type = type.ToString(), OpenNewWindow = openNewWindow,Groupname=groupname };
                }
                else if (type == LinkType.GetList)
                {
                    // List links also need the attribute holding the list and the separator
                    // between its entries.
                    fieldIsNullOrEmpty(linkRow, new String[] { "listattributename",  "linkseperator" }, true);

                    String listAttributeName = linkRow["listattributename"].ToString();
                    String linkSerperator = linkRow["linkseperator"].ToString();

                    bool openNewWindow = true;
                    if (!fieldIsNullOrEmpty(linkRow, "opennewwindow",false))
                    {
                        openNewWindow = bool.Parse(linkRow["opennewwindow"].ToString());
                    }

                    link = new LinkGetList(listAttributeName) { Caption = caption, Path = path, Type = type.ToString(), OpenNewWindow = openNewWindow, Linkseperator = linkSerperator };
                }
                else if (type == LinkType.Tree)
                {
                    fieldIsNullOrEmpty(linkRow, new String[] { "name" }, true);
                    String name = linkRow["name"].ToString();

                    // Tree defaults: links are added to the list, empty trees are skipped, the
                    // root node is shown, and the tree starts closed.
                    bool addLinksToList = true;
                    if (!fieldIsNullOrEmpty(linkRow, "addlinkstolist",false))
                    {
                        addLinksToList = bool.Parse(linkRow["addlinkstolist"].ToString());
                    }
                    bool addIfEmpty = false;
                    if (!fieldIsNullOrEmpty(linkRow, "addifempty",false))
                    {
                        addIfEmpty = bool.Parse(linkRow["addifempty"].ToString());
                    }
                    bool includeRootNode = true;
                    if (!fieldIsNullOrEmpty(linkRow, "includerootnode",false))
                    {
                        includeRootNode = bool.Parse(linkRow["includerootnode"].ToString());
                    }
                    bool defaultOpen = false;
                    if (!fieldIsNullOrEmpty(linkRow, "defaultopen",false)) 
                    {
                        defaultOpen = bool.Parse(linkRow["defaultopen"].ToString());
                    }

                    // ReadXml names the column that links a nested <link> to its parent <link>
                    // "link_Id_0", so this recursion follows the XML nesting to any depth.
                    var childs = getLinkCollection(metadata, "link_Id_0", linkRow["link_Id"]);

                    link = new LinkTree(name,childs) { Caption=caption,Type=type.ToString(), AddLinksToList=addLinksToList, AddIfEmpty = addIfEmpty, IncludeRootNode=includeRootNode, DefaultOpen=defaultOpen};

                }
            }


            return link;
        }

        /// <summary>
        /// Get a link collection
        /// </summary>
        /// <param name="metadata">the metadatadataset</param>
        /// <param name="linksElems">the link rows</param>
        /// <returns>a link collection</returns>
        protected virtual LinkCollection getLinkCollection(DataSet metadata, DataRow[] linksElems)
        {
            // A null row array gives an empty collection; rows for which getLink returns null are
            // skipped and do not stop the others.
            LinkCollection linklist = new LinkCollection();
            if (linksElems != null)
            {
                foreach (var linkRow in linksElems)
                {
                    ILink link = this.getLink(metadata, linkRow);
                    if (link != null)
                        linklist.Add(link);
                }
            }
            return linklist;
        }

        /// <summary>
        /// Only the first &lt;mapresources&gt; element under the application is used, and only
        /// named &lt;mapresource&gt; rows. type and isbase are mandatory here, and no default
        /// values apply.
        /// </summary>
        private List<IBraleviaMapResource> getMapResources(DataSet metadata, Object appId, MapProxyConfigCollection proxyApp)
        {
            if (!hasTableColumn(metadata, "mapresources", "application_Id") || !hasTableColumn(metadata, "mapresource", "mapresources_Id"))
            {
                return new List<IBraleviaMapResource>();
            }
            var mapresourcesRows = metadata.Tables["mapresources"].Select(string.Format("application_Id={0}", appId));
            if (mapresourcesRows.Length > 0)
            {
                var mrboptions = mapresourcesRows[0];


                var mapresRows = metadata.Tables["mapresource"].Select(
                    string.Format("mapresources_Id={0} AND name is not null", mrboptions["mapresources_Id"]));


                //No defaultvalues for resources
                return getMapResources(metadata, mapresRows, proxyApp, new string[] { "type", "isbase" });
            }


            return new List<IBraleviaMapResource>();
        }


        /// <summary>
        /// Builds one map resource per row. Values come from defaultValues first and are then
        /// overridden by the row, and the type chooses the concrete class. It also fills
        /// restrictions, layers and one proxy entry per resource name.
        /// </summary>
        private List<IBraleviaMapResource> getMapResources(DataSet metadata, DataRow[] mapresElems, MapProxyConfigCollection proxyApp, String[] mandantoryParams, Dictionary<String, object> defaultValues = null)
        {
            //mapresources did not have a maprepository parent
            defaultValues = defaultValues ?? new Dictionary<String, object>(0);
            List<IBraleviaMapResource> mapreslist = new List<IBraleviaMapResource>();

            // The index i feeds the default name template, so unnamed members of repository "base"
            // become "base_0", "base_1" and so on.
            for (int i = 0; i < mapresElems.Length; i++)
            {
                var mapresRow = mapresElems[i];

                //test if allways set 
                fieldIsNullOrEmpty(mapresRow, mandantoryParams);

                bool isbase = defaultValues.ContainsKey("isbase") ? (bool)defaultValues["isbase"] : false;
                // A row without a type defaults to WMS; a given type is parsed case-insensitively,
                // and an unknown one throws.
                MapResourceType maptyp = MapResourceType.WMS;
                String name = defaultValues.ContainsKey("name") ? String.Format((String)defaultValues["name"], i) : String.Empty;
                String title = defaultValues.ContainsKey("title") ? String.Format((String)defaultValues["title"], i) : String.Empty;
                if (!fieldIsNullOrEmpty(mapresRow, "type", false))
                {
                    maptyp = (MapResourceType)Enum.Parse(typeof(MapResourceType), (string)mapresRow["type"], true);

                }
                if (!fieldIsNullOrEmpty(mapresRow, "isbase", false))
                {
                    isbase = bool.Parse(mapresRow["isbase"].ToString());
                }
                if (!fieldIsNullOrEmpty(mapresRow, "name", false))
                {
                    name = (string)mapresRow["name"];
                }
                if (!fieldIsNullOrEmpty(mapresRow, "title", false))
                {
                    title = (string)mapresRow["title"];
                }

                // An empty title falls back to the final name, which may itself come from the
                // default template.
                if (string.IsNullOrEmpty(title))
                {
                    title = name;
                }

                // Nullable values mean "not configured": the resource keeps its own defaults, and
                // the proxy entry uses true and MapProxyConfig.Default.Cachetime.
                bool? useproxy = defaultValues.ContainsKey("useproxy") ? (bool?)defaultValues["useproxy"] : null;
                int? cachetime = defaultValues.ContainsKey("cachetime") ? (int?)defaultValues["cachetime"] : null;
                bool? displayintoc = defaultValues.ContainsKey("displayintoc") ? (bool?)defaultValues["displayintoc"] : null;
                bool? defaultvisible = defaultValues.ContainsKey("defaultvisible") ? (bool?)defaultValues["defaultvisible"] : null;
                // Without a roles value a resource has no map roles; repository members are
                // required to list them in getMapRepositoryMapResources.
                MapResourceRole[] mapresroles = defaultValues.ContainsKey("mapresroles") ? (MapResourceRole[])defaultValues["mapresroles"] : new MapResourceRole[0];
                LayersRenderOrder layerRenderOrder = defaultValues.ContainsKey("layersRenderOrder") ? (LayersRenderOrder)defaultValues["layersRenderOrder"] : LayersRenderOrder.OrderedInConfig;
                LayersTocOrder layerTocOrder = defaultValues.ContainsKey("layersTocOrder") ? (LayersTocOrder)defaultValues["layersTocOrder"] : LayersTocOrder.InverseRenderOrder;

                //optional parameter
                if (!fieldIsNullOrEmpty(mapresRow, "useproxy", false))
                {
                    useproxy = bool.Parse(mapresRow["useproxy"].ToString());
                }
                if (!fieldIsNullOrEmpty(mapresRow, "cachetime", false))
                {
                    cachetime = int.Parse(mapresRow["cachetime"].ToString());
                }
                if (!fieldIsNullOrEmpty(mapresRow, "displayintoc", false))
                {
                    displayintoc = bool.Parse(mapresRow["displayintoc"].ToString());
                }
                if (!fieldIsNullOrEmpty(mapresRow, "defaultvisible", false))
                {
                    defaultvisible = bool.Parse(mapresRow["defaultvisible"].ToString());
                }

                if (!fieldIsNullOrEmpty(mapresRow, "roles", false))
                {
                    // roles is a comma-separated list of MapResourceRole names parsed
                    // case-insensitively, for example "render,query" gives two roles.
                    String[] smapresroles = mapresRow["roles"].ToString().Split(',');
                    mapresroles = new MapResourceRole[smapresroles.Length];
                    for (int j = 0; j < smapresroles.Length; j++)
                    {
                        mapresroles[j] = (MapResourceRole)Enum.Parse(typeof(MapResourceRole), smapresroles[j], true);
                    }
                }

                if (!fieldIsNullOrEmpty(mapresRow, "layersRenderOrder", false))
                {
                    layerRenderOrder = (LayersRenderOrder)Enum.Parse(typeof(LayersRenderOrder), mapresRow["layersRenderOrder"].ToString(), true);
                }
                if (!fieldIsNullOrEmpty(mapresRow, "layersTocOrder", false))
                {
                    layerTocOrder = (LayersTocOrder)Enum.Parse(typeof(LayersTocOrder), mapresRow["layersTocOrder"].ToString(), true);
                }

                //add special parameter
                DataFrame dataframe = getDataFrame(metadata, mapresRow.Table.Columns.Contains("mapresource_Id") ? mapresRow["mapresource_Id"] : null);



                //create MapResource
                IBraleviaMapResource mapres;
                if (maptyp == MapResourceType.OSM)
                {
                    MapTypeOSM osmmaptyp = default(MapTypeOSM);
                    if (!fieldIsNullOrEmpty(mapresRow, "maptype", false))
                    {
                        // An optional maptype is parsed with TryParse, so an unparsable value does
                        // not throw.
                        Enum.TryParse((string)mapresRow["maptype"], out osmmaptyp);
                    }
                    mapres = new BraleviaMapResourceOSM(name, title, osmmaptyp, dataframe.MaxExtent);

                }
                else if (maptyp == MapResourceType.XYZ)
                {
                    // XYZ and WMTS need a url; the value is cast straight to string.
                    fieldIsNullOrEmpty(mapresRow, "url", true);
                    mapres = new BraleviaMapResourceXYZ(name, title, (string)mapresRow["url"], dataframe.MaxExtent);
                }
                else if (maptyp == MapResourceType.WMTS)
                {
                    fieldIsNullOrEmpty(mapresRow, "url", true);
                    mapres = new BraleviaMapResourceWMTS(name, title, (string)mapresRow["url"], dataframe.MaxExtent);
                }
                else if (maptyp == MapResourceType.Google)
                {
                    MapTypeGoogle googlemaptype = MapTypeGoogle.Hybrid;
                    if (!fieldIsNullOrEmpty(mapresRow, "maptype", false))
                    {
                        Enum.TryParse<MapTypeGoogle>((string)mapresRow["maptype"], out googlemaptype);
                    }
                    var r = new BraleviaMapResourceGoogle(name, title, googlemaptype, dataframe.MaxExtent);
                    // apikey stays null when absent.
                    r.ApiKey = !fieldIsNullOrEmpty(mapresRow, "apikey", false) ? (string)mapresRow["apikey"] : null;
                    mapres = r;

                }
                else if (maptyp == MapResourceType.Bing)
                {
                    MapTypeBing bingmaptype = MapTypeBing.Aerial;
                    if (!fieldIsNullOrEmpty(mapresRow, "maptype", false))
                    {
                        Enum.TryParse<MapTypeBing>((string)mapresRow["maptype"], out bingmaptype);
                    }
                    var r = new BraleviaMapResourceBing(name, title, bingmaptype, dataframe.MaxExtent);
                    r.ApiKey = !fieldIsNullOrEmpty(mapresRow, "apikey", false) ? (string)mapresRow["apikey"] : null;
                    mapres = r;
                }
                else if (maptyp == MapResourceType.AGS || maptyp == MapResourceType.AGSFeatures || maptyp== MapResourceType.VectorTile)
                {
                    fieldIsNullOrEmpty(mapresRow, "url", true);

                    string featureserverurl = null;
                    if (!fieldIsNullOrEmpty(mapresRow, "featureserverurl", false))
                        featureserverurl = (string)mapresRow["featureserverurl"];

                    // At most 1000 records unless maxReturnRecords is set; that value is parsed as
                    // a plain integer.
                    int maxReturnRecords = 1000;
                    if(!fieldIsNullOrEmpty(mapresRow,"maxReturnRecords",false)) {
                        maxReturnRecords = int.Parse((String)mapresRow["maxReturnRecords"]);
                    }

                    // An explicit maptype wins. Without one, AGSFeatures maps to Features and
                    // VectorTile to VectorTile, and plain AGS stays Image.
                    MapTypeAGS agsmaptype = MapTypeAGS.Image;
                    if (!fieldIsNullOrEmpty(mapresRow, "maptype", false))
                    {
                        Enum.TryParse<MapTypeAGS>((string)mapresRow["maptype"], out agsmaptype);
                    }
                    else if (maptyp==MapResourceType.AGSFeatures)
                    {
                        agsmaptype = MapTypeAGS.Features;
                    }

                    else if (maptyp == MapResourceType.VectorTile)
                    {
                        agsmaptype = MapTypeAGS.VectorTile;
                    }


                    // Base resources get the full dataframe and the record limit; non-base ones
                    // carry no dataframe.
                    if (isbase)
                        mapres = new BraleviaMapResourceAGSBase(name, title, (string)mapresRow["url"], featureserverurl, dataframe, agsmaptype,maxReturnRecords);
                    else
                        mapres = new BraleviaMapResourceAGS(name, title, (string)mapresRow["url"], featureserverurl, agsmaptype,maxReturnRecords);
                }
                else if (maptyp == MapResourceType.WMS)
                {
                    fieldIsNullOrEmpty(mapresRow, "url", true);

                    string wfsurl = null;
                    if (!fieldIsNullOrEmpty(mapresRow, "wfsurl", false))
                        wfsurl = (string)mapresRow["wfsurl"];

                    // wfsurl is optional and stays null when absent; isbase again decides whether
                    // the dataframe is passed along.
                    if (isbase)
                        mapres = new BraleviaMapResourceWMSBase(name, title, (string)mapresRow["url"], wfsurl, dataframe);
                    else
                        mapres = new BraleviaMapResourceWMS(name, title, (string)mapresRow["url"], wfsurl);
                }
                else if (maptyp == MapResourceType.WFS)
                {
                    fieldIsNullOrEmpty(mapresRow, "url", true);
                    if (isbase)
                        mapres = new BraleviaMapResourceWFSBase(name, title, (string)mapresRow["url"], dataframe);
                    else
                        mapres = new BraleviaMapResourceWFS(name, title, (string)mapresRow["url"]);
                }
                else
                {
                    // Any other resource type uses the generic classes and keeps the parsed type.
                    fieldIsNullOrEmpty(mapresRow, "url", true);
                    if (isbase)
                        mapres = new BraleviaMapResourceBase(name, title, (string)mapresRow["url"], maptyp, dataframe);
                    else
                        mapres = new BraleviaMapResource(name, title, (string)mapresRow["url"], maptyp);
                }

                // Only configured values override what the constructor set.
                if (defaultvisible.HasValue)
                    mapres.DefaultVisible = defaultvisible.Value;

                if (displayintoc.HasValue)
                    mapres.DisplayInToc = displayintoc.Value;


                mapres.MapRoles = mapresroles;
                mapres.LayersRenderOrder = layerRenderOrder;
                mapres.LayersTocOrder = layerTocOrder;

                // restriction / roles
                RestrictionSettings restriction = getRestriction(metadata, "mapresource_Id", mapresRow.Table.Columns.Contains("mapresource_Id") ? mapresRow["mapresource_Id"] : null);
                mapres.AddRoleName(restriction.Rolenames);
                mapres.IsPrivate = restriction.IsPrivate;

                //proxy-config
                if (!proxyApp.ContainsKey(mapres.Name))
                {
                    proxyApp.Add(mapres.Name, new MapProxyConfig(useproxy ?? true, cachetime ?? MapProxyConfig.Default.Cachetime));
                }

                //maps layers
                mapres.Layers = getLayers(metadata, "mapresource_Id", mapresRow.Table.Columns.Contains("mapresource_Id") ? mapresRow["mapresource_Id"] : null);

                mapreslist.Add(mapres);
            }

            return mapreslist;
        }

        /// <summary>
        /// Reads every &lt;mapresource&gt; belonging to one repository. type and roles are
        /// mandatory here, because roles decide which member renders, queries or edits. The
        /// repository's values act as defaults for each member.
        /// </summary>
        private List<IBraleviaMapResource> getMapRepositoryMapResources(Dictionary<String, object> defaultValues, DataSet metadata, Object maprepId, MapProxyConfigCollection proxyApp)
        {
            if (!hasTableColumn(metadata,"mapresource","maprepository_Id"))
            {
                return new List<IBraleviaMapResource>();
            }
            var mapresRows = metadata.Tables["mapresource"].Select(string.Format("maprepository_Id={0}", maprepId));
            return this.getMapResources(metadata, mapresRows, proxyApp, new string[] { "type", "roles" }, defaultValues);
        }

        /// <summary>
        /// Reads the named &lt;maprepository&gt; rows under the application's first
        /// &lt;maprepositories&gt; element. Each one becomes a BraleviaMapRepository built from its
        /// member map resources, along with its restriction.
        /// </summary>
        private List<BraleviaMapRepository> getMapRepositories(DataSet metadata, Object appId, MapProxyConfigCollection proxyApp)
        {
            List<BraleviaMapRepository> maprepositories = new List<BraleviaMapRepository>();

            if (!hasTableColumn(metadata,"maprepositories", "application_Id")|| !hasTableColumn(metadata,"maprepository", "maprepositories_Id"))
            {
                return maprepositories;
            }
            var maprepositoriesRows = metadata.Tables["maprepositories"].Select(string.Format("application_Id={0}", appId));

            if (maprepositoriesRows.Length > 0)
            {
                DataRow maprepositoriesRow = maprepositoriesRows[0];
                DataRow[] maprepositoryRows = metadata.Tables["maprepository"].Select(string.Format("maprepositories_Id={0} AND name is not null", maprepositoriesRow["maprepositories_Id"]));
                foreach (var maprepRow in maprepositoryRows)
                {
                    // name, title and isbase are mandatory on every repository; the parsing below
                    // throws on a non-boolean isbase.
                    fieldIsNullOrEmpty(maprepRow, new String[] { "name", "title", "isbase" });
                    bool isbase = bool.Parse(maprepRow["isbase"].ToString());
                    string name = (string)maprepRow["name"];
                    string title = (string)maprepRow["title"];
                    if (string.IsNullOrEmpty(title))
                    {
                        title = name;
                    }


                    // displayintoc and defaultvisible default to true; attribution stays null when
                    // absent.
                    bool displayintoc = true;
                    bool defaultvisible = true;
                    String attribution = null;

                    if (!fieldIsNullOrEmpty(maprepRow, "displayintoc", false))
                    {
                        displayintoc = bool.Parse(maprepRow["displayintoc"].ToString());
                    }
                    if (!fieldIsNullOrEmpty(maprepRow, "defaultvisible", false))
                    {
                        defaultvisible = bool.Parse(maprepRow["defaultvisible"].ToString());
                    }

                    if(!fieldIsNullOrEmpty(maprepRow,"attribution",false))
                    {
                        attribution = maprepRow["attribution"].ToString();
                    }

                    //collect other default parameters
                    Dictionary<String, object> defaultValues = new Dictionary<string, object>();
                    // Unnamed members get "<repository name>_<index>" through the {0} placeholder,
                    // and they inherit title, isbase, visibility and TOC display.
                    defaultValues.Add("name", name + "_{0}");
                    defaultValues.Add("title", title);
                    defaultValues.Add("isbase", isbase);
                    defaultValues.Add("defaultvisible", defaultvisible);
                    defaultValues.Add("displayintoc", displayintoc);


                    List<IBraleviaMapResource> mapreslist = getMapRepositoryMapResources(defaultValues, metadata, maprepRow["maprepository_Id"], proxyApp);


                    // Each slot takes the first member holding that role; one member can fill
                    // several slots. Example: members with roles "render,query" and "edit" give
                    // render and query from the first and edit from the second. Only a missing
                    // renderer is an error; query and edit may stay null.
                    IRenderResource renderres = mapreslist.Find(t => Array.IndexOf(t.MapRoles, MapResourceRole.Render) > -1) as IRenderResource;
                    IQueryResource queryres = mapreslist.Find(t => Array.IndexOf(t.MapRoles, MapResourceRole.Query) > -1) as IQueryResource;
                    IEditResource editres = mapreslist.Find(t => Array.IndexOf(t.MapRoles, MapResourceRole.Edit) > -1) as IEditResource;
                    if (renderres == null)
                    {
                        throw new Exception("Config error: no renderer defined for maprepository " + name);
                    }

                    //create maprepository
                    var maprepository = new BraleviaMapRepository(renderres, queryres, editres, name) { DefaultVisible = defaultvisible, DisplayInToc = displayintoc, IsBase = isbase, Attribution=attribution };
                    //restriction / roles
                    RestrictionSettings restriction = getRestriction(metadata, "maprepository_Id", maprepRow["maprepository_Id"]);
                    maprepository.AddRoleName(restriction.Rolenames);
                    maprepository.IsPrivate = restriction.IsPrivate;

                    maprepositories.Add(maprepository);
                }


            }
            return maprepositories;
        }

        /// <summary>
        /// name and type are mandatory, and type is parsed case-insensitively. title is optional
        /// and becomes null for a missing value.
        /// </summary>
        private MapRepositoryTreenode getMaprepositoryTreenode(DataRow row)
        {
            fieldIsNullOrEmpty(row, "name", true);
            fieldIsNullOrEmpty(row, "type", true);

            string name = row["name"] as string;
            MapRepositoryTeenodeType type = (MapRepositoryTeenodeType)Enum.Parse(typeof(MapRepositoryTeenodeType), row["type"] as string, true);
            string title = null;
            if (row.Table.Columns.Contains("title"))
            {
                title = row["title"] as string;
            }
            return new MapRepositoryTreenode(name, type, title);

        }

        private MapRepositoryTreenode getMaprepositoryTreenode(DataSet metadata, DataRow treenoderow)
        {
            MapRepositoryTreenode node = getMaprepositoryTreenode(treenoderow);
            // Without nested treenodes anywhere the id columns do not exist: no children.
            if (!hasTableColumn(metadata, "treenode", "treenode_Id", "treenode_Id_0")) return node;

            //get childs
            object treenode_Id = treenoderow["treenode_Id"];
            // Children are the treenode rows whose treenode_Id_0 points at this row, read
            // recursively to the nesting depth of the XML.
            DataRow[] childs = metadata.Tables["treenode"].Select(String.Format("treenode_Id_0={0}", treenode_Id));
            foreach (var child in childs)
            {
                node.Nodes.Add(getMaprepositoryTreenode(metadata, child));
            }


            return node;
        }

        /// <summary>
        /// Every application gets a tree with a "root" node, even without configuration. Only the
        /// first &lt;maprepositorytree&gt; of the application is read, and its top-level nodes are
        /// those carrying its maprepositorytree_Id.
        /// </summary>
        private MapRepositoryTree getMaprepositoryTree(DataSet metadata, object appId)
        {
            MapRepositoryTree tree = new MapRepositoryTree("root");
            if (metadata.Tables.Contains("maprepositorytree") && metadata.Tables.Contains("treenode"))
            {
                var parents = metadata.Tables["maprepositorytree"].Select(String.Format("application_Id={0}", appId));
                if (parents.Length > 0)
                {
                    object treeId = parents[0]["maprepositorytree_Id"];
                    var childs = metadata.Tables["treenode"].Select(String.Format("maprepositorytree_Id={0}", treeId));
                    foreach (var child in childs)
                    {
                        tree.Nodes.Add(getMaprepositoryTreenode(metadata, child));
                    }
                }
            }
            return tree;
        }

        /// <summary>
        /// Reads the named &lt;webservice&gt; rows under the application's first
        /// &lt;webservices&gt; element. name, url and type are mandatory, and useproxy defaults to
        /// true when absent. useproxy and type use TryParse, so malformed values do not throw.
        /// </summary>
        private void appWebservices(Application app, DataRow applicationRow, DataSet metadata)
        {
            if (metadata.Tables.Contains("webservices") && metadata.Tables.Contains("webservice"))
            {
                var websrow = metadata.Tables["webservices"].Select(string.Format("application_Id={0}", applicationRow["application_Id"]));
                if (websrow.Length > 0)
                {
                    //there is only one item -> [0], restricted by xml schema
                    var websitem = websrow[0];
                    var webservicedatarows = metadata.Tables["webservice"].Select(string.Format("webservices_Id={0} AND name is not null", websitem["webservices_Id"]));

                    foreach (var webservicedatarow in webservicedatarows)
                    {
                        fieldIsNullOrEmpty(webservicedatarow, new String[] { "name", "url", "type" }, true);

                        var name = (string)webservicedatarow["name"];
                        string url = (string)webservicedatarow["url"];
                        bool useproxy = true;
                        if (!fieldIsNullOrEmpty(webservicedatarow, "useproxy", false))
                        {
                            bool.TryParse((string)webservicedatarow["useproxy"], out useproxy);
                        }

                        WebserviceType type = WebserviceType.SPATIALHTML;
                        Enum.TryParse<WebserviceType>((string)webservicedatarow["type"], out type);

                        app.AddWebservice(new Webservice(name, url, type) { UseProxy = useproxy });

                    }
                }

            }
        }


        #region proxy


        /// <summary>
        /// Needs &lt;applications&gt;, &lt;application&gt;, &lt;proxy&gt; and &lt;add&gt;. ReadXml
        /// merges every &lt;add&gt; element into one table, so proxy URLs and restriction role
        /// names share it and are told apart by their proxy_Id or restriction_Id column.
        /// </summary>
        private void fillProxyConfig(DataSet metadata)
        {
            // proxy
            if (!(metadata.Tables.Contains("applications") && metadata.Tables.Contains("application") && metadata.Tables.Contains("proxy")) || !metadata.Tables.Contains("add"))
            {
                return;
            }

            // Uses the same filter as fillApplications, so proxy settings exist only for
            // applications that were loaded.
            DataRow[] appdatas = metadata.Tables["application"].Select("applications_Id=0 AND name is not null");
            foreach (DataRow row in appdatas)
            {
                String appname = fieldIsNullOrEmpty(row, "name", true) ? String.Empty : row["name"] as string;
                // Applications without a <proxy> are skipped and later get ProxyConfig.Default.
                DataRow[] proxydatas = metadata.Tables["proxy"].Select(String.Format("application_Id={0}", row["application_Id"]));
                if (proxydatas.Length < 1)
                {
                    continue;
                }

                DataRow proxydata = proxydatas[0];
                DataRow[] urldatas = metadata.Tables["add"].Select(String.Format("proxy_Id={0}", proxydata["proxy_Id"]));

                List<ProxyUrl> proxyurls = new List<ProxyUrl>();
                foreach (DataRow urldata in urldatas)
                {
                    // Rows without a baseurl are ignored, such as role entries of restrictions.
                    if (urldata.Table.Columns.Contains("baseurl") && !string.IsNullOrEmpty(urldata["baseurl"] as string))
                    {
                        string url = urldata["baseurl"] as string;
                        // -1 stays when the add rows have no cachetime column.
                        int cachetime = -1;
                        if (urldata.Table.Columns.Contains("cachetime"))
                        {
                            int.TryParse(urldata["cachetime"] as string, out cachetime);
                        }

                        proxyurls.Add(new ProxyUrl { Url = url, Cachetime = cachetime });
                    }
                }

                // A repeated application name makes Add throw and stops the load.
                proxyconfig.Add(appname, new ProxyConfig(true, proxyurls));
            }

        }
        #endregion
        #endregion


        #region workflows
        #region workflowmap

        /// <summary>
        /// Reads the first &lt;map&gt; of the workflow: its optional initial extent and its
        /// configured layers. The layers are matched against every repository's layer infos with
        /// AttachToMatches. Repositories with no matching layer are left out of the dictionary, and
        /// with no configured layers Layers is not assigned at all.
        /// </summary>
        private WorkflowMap getWorkflowMap(DataSet metadata, Object wfId,Dictionary<String,ILayerInfo[]> alllayers)
        {
            WorkflowMap workflowmap = new WorkflowMap();
            if (wfId != null && hasTableColumn(metadata,"map", "workflow_Id"))
            {
                DataRow[] maps = metadata.Tables["map"].Select(string.Format("workflow_Id={0}", wfId));
                if (maps.Length > 0 && !fieldIsNullOrEmpty(maps[0],"map_Id",false))
                {
                    object mapId = maps[0]["map_Id"];

                    //initextent
                    if (hasTableColumn(metadata,"initextent","map_Id"))
                    {
                        DataRow[] inits = metadata.Tables["initextent"].Select(string.Format("map_Id={0}", mapId));
                        // An initextent element without a matching row gives a null extent; a
                        // missing initextent table leaves the property untouched.
                        workflowmap.Initextent = inits.Length > 0 ? getExtent(inits[0]) : null;
                    }

                    //layer                   
                    List<LayerResource> layers = getLayer(metadata, "map_Id", mapId);
                    if (layers.Count > 0)
                    {
                        workflowmap.Layers = new Dictionary<String,ILayerInfo[]>();
                        foreach(var rep in alllayers.Keys)
                        {
                            ILayerInfo[] layerinfos = layers.AttachToMatches(alllayers[rep]).ToArray();
                            if(layerinfos.Length>0) workflowmap.Layers.Add(rep, layerinfos);
                        }
                    }
                }
            }
            return workflowmap;
        }
        #endregion
        #region tool

        /// <summary>
        /// Unlike the workflow map, every repository gets an entry here, even when no layer
        /// matches, in which case its array is empty.
        /// </summary>
        private SimpleWorkflowTool getSimpleWorkflowTool(String name, String title, String tooltype, DataSet metadata, Object toolId,Dictionary<String,ILayerInfo[]> alllayers)
        {
            SimpleWorkflowTool tool = new SimpleWorkflowTool() { Name = name, Title = title, ToolType = tooltype };
            tool.Layers = new Dictionary<String, ILayerInfo[]>();

            //load all layers
            List<LayerResource> layers = getLayer(metadata, "tool_Id", toolId);
            foreach (var rep in alllayers.Keys)
            {
                tool.Layers.Add(rep, layers.AttachToMatches(alllayers[rep]).ToArray());
            }

            return tool;
        }

        /// <summary>
        /// Layers are handled like those of a simple tool; in addition, defquery is mandatory for
        /// print tools.
        /// </summary>
        private PrintWorkflowTool getPrintWorkflowTool(String name, String title, String tooltype, DataSet metadata, DataRow toolRow, Object toolId, Dictionary<String, ILayerInfo[]> alllayers)
        {
            PrintWorkflowTool tool = new PrintWorkflowTool() { Name = name, Title = title, ToolType = tooltype };
            tool.Layers = new Dictionary<String, ILayerInfo[]>();

            //load all layers
            List<LayerResource> layers = getLayer(metadata, "tool_Id", toolId);
            foreach (var rep in alllayers.Keys)
            {
                tool.Layers.Add(rep, layers.AttachToMatches(alllayers[rep]).ToArray());
            }

            fieldIsNullOrEmpty(toolRow, "defquery", true);
            tool.DefQuery = toolRow["defquery"].ToString();

            return tool;
        }

        /// <summary>
        /// Geoprocessing tools carry no layers, only the name of the process to run, which is
        /// mandatory.
        /// </summary>
        private GpWorkflowTool getGpWorkflowTool(String name, String title, String tooltype, DataRow toolRow)
        {
            fieldIsNullOrEmpty(toolRow, "processname", true);
            String procName = toolRow["processname"].ToString();
            return new GpWorkflowTool()
            {
                Name = name,
                Title = title,
                ToolType = tooltype,
                GpProcessName = procName
            };
        }

        /// <summary>
        /// tool_Id and type are mandatory. name falls back to the id's text, for example "3", and
        /// title falls back to name. The switch on type is exact and case-sensitive, and an unknown
        /// type throws.
        /// </summary>
        private IWorkflowTool getWorkflowTool(DataSet metadata, DataRow toolRow, Dictionary<String, ILayerInfo[]> alllayers)
        {
            fieldIsNullOrEmpty(toolRow, new String[] { "tool_Id", "type" }, true);
            Object toolId = toolRow["tool_Id"];
            String tooltype = toolRow["type"].ToString();
            String name = fieldIsNullOrEmpty(toolRow, "name", false) ? toolId.ToString() : toolRow["name"].ToString();
            String title = fieldIsNullOrEmpty(toolRow, "title", false) ? name : toolRow["title"].ToString();

            IWorkflowTool tool = null;
            switch (tooltype)
            {
                case "delete":
                case "copy":
                case "merge":
                case "split":
                case "splitbyintersect":
                case "editor":
                case "attributeeditor":
                case "explode":
                case "selector":
                    tool = getSimpleWorkflowTool(name, title, tooltype, metadata, toolId,alllayers);
                    break;
                case "print":
                    tool = getPrintWorkflowTool(name, title, tooltype, metadata, toolRow, toolId, alllayers);
                    break;
                case "geoprocessing":
                    tool = getGpWorkflowTool(name, title, tooltype, toolRow);
                    break;
                default:
                    throw new Exception("config error: workflow tool type '" + tooltype + "' not supported.");
            }


            return tool;
        }
        #endregion
        #region tools

        /// <summary>
        /// Tools keep document order; a null workflow id or a missing workflow_Id column gives an
        /// empty collection.
        /// </summary>
        private WorkflowToolCollection getWorkflowTools(DataSet metadata, Object wfId, Dictionary<String, ILayerInfo[]> alllayers)
        {
            WorkflowToolCollection tools = new WorkflowToolCollection();
            if (wfId != null && hasTableColumn(metadata,"tool","workflow_Id"))
            {
                DataRow[] toolrows = metadata.Tables["tool"].Select(string.Format("workflow_Id={0}", wfId));
                foreach (DataRow toolrow in toolrows)
                {
                    tools.Add(getWorkflowTool(metadata, toolrow,alllayers));
                }
            }
            return tools;
        }
        #endregion
        #region workflow

        /// <summary>
        /// name is mandatory and title defaults to it. Map and tools are looked up by the
        /// workflow's generated id.
        /// </summary>
        private Workflow getWorkflow(DataSet metadata, DataRow wfdata, Dictionary<String, ILayerInfo[]> alllayers)
        {
            fieldIsNullOrEmpty(wfdata, "name", true);
            string name = wfdata["name"] as string;
            string title = name;
            if (!fieldIsNullOrEmpty(wfdata, "title", false))
            {
                title = wfdata["title"] as string;
            }

            // Without a workflow_Id column no workflow has children, so map and tools come back
            // empty.
            Object wfId = hasTableColumn(metadata,"workflow", "workflow_Id") ? wfdata["workflow_Id"] : null;


            //build up workflow
            Workflow workflow = new Workflow(name, title);
            workflow.Map = getWorkflowMap(metadata, wfId, alllayers);
            workflow.Tools = getWorkflowTools(metadata, wfId, alllayers);


            return workflow;
        }
        #endregion

        #region once workflow

        /// <summary>
        /// Only the first &lt;workflows&gt; element is read. With a src value the workflows come
        /// from that separate file, which is read with its own tables and ids, and every named
        /// workflow in it is taken. Otherwise only the workflows under that element are taken.
        /// Layers always come from the main file's repositories.
        /// </summary>
        private void fillWorkflows(DataSet metadata, Dictionary<String, ILayerInfo[]> alllayers)
        {
            if (!metadata.Tables.Contains("workflows") || metadata.Tables["workflows"].Rows.Count < 1) return;

            DataSet wfmetadata;
            DataRow wfsrow = metadata.Tables["workflows"].Rows[0];
            DataRow[] wfrows;
            if (metadata.Tables["workflows"].Columns.Contains("src") && !string.IsNullOrEmpty(wfsrow["src"] as string))
            {
                wfmetadata = new DataSet();
                wfmetadata.ReadXml(ConfigUtility.GetFileInfo(wfsrow["src"] as string, true, true).FullName);
                wfrows = wfmetadata.Tables["workflow"].Select("name is not null");
            }
            else
            {
                wfmetadata = metadata;
                wfrows = wfmetadata.Tables["workflow"].Select("workflows_Id=" + wfsrow["workflows_Id"]?.ToString() + " AND name is not null");
            }

            foreach (DataRow wfrow in wfrows)
            {
                workflows.Add(this.getWorkflow(wfmetadata, wfrow,alllayers));
            }
        }

        /// <summary>
        /// Works like fillWorkflows but without the name filter, because unnamed trees get the
        /// default name "wftree_&lt;index&gt;" from their position among the selected rows.
        /// </summary>
        private void fillWorkflowtrees(DataSet metadata)
        {
            if (!metadata.Tables.Contains("workflowtrees") || metadata.Tables["workflowtrees"].Rows.Count < 1) return;

            DataSet wftmetadata;
            DataRow wftsrow = metadata.Tables["workflowtrees"].Rows[0];
            DataRow[] wftrows;
            if (metadata.Tables["workflowtrees"].Columns.Contains("src") && !string.IsNullOrEmpty(wftsrow["src"] as string))
            {
                wftmetadata = new DataSet();
                wftmetadata.ReadXml(ConfigUtility.GetFileInfo(wftsrow["src"] as string, true, true).FullName);
                wftrows = wftmetadata.Tables["workflowtree"].Select();
            }
            else
            {
                wftmetadata = metadata;
                wftrows = wftmetadata.Tables["workflowtree"].Select("workflowtrees_Id=" + wftsrow["workflowtrees_Id"]?.ToString());
            }

            for(int i=0; i< wftrows.Length; i++)
            {
                DataRow wftrow = wftrows[i];
                workflowtrees.Add(this.getWorkflowtree(wftmetadata, wftrow, "wftree_" + i));
            }
        }

        #endregion

        #region workflowtree

        /// <summary>
        /// type is mandatory, and name is too unless a default name was given. Unnamed children are
        /// named "&lt;parent name&gt;_&lt;index&gt;". Example: unnamed nodes under tree "wftree_0"
        /// become "wftree_0_0", "wftree_0_1", and the first child of the second becomes
        /// "wftree_0_1_0".
        /// </summary>
        private WorkflowTreenode getWorkflowtreeNode(DataSet metadata, DataRow row, string defaultname = null)
        {
            fieldIsNullOrEmpty(row, "type", true);

            string name = defaultname;
            if (!fieldIsNullOrEmpty(row, "name", string.IsNullOrEmpty(name)))
            {
                name = row["name"] as string;
            }
            // Node types are parsed case-insensitively; an unknown type throws.
            WorkflowTreenode.WorkflowTreenodeType type = (WorkflowTreenode.WorkflowTreenodeType)Enum.Parse(typeof(WorkflowTreenode.WorkflowTreenodeType), row["type"] as string, true);
            String title = null;
            if (row.Table.Columns.Contains("title"))
            {
                title = row["title"] as string;
            }
            WorkflowTreenode node = new WorkflowTreenode(name, type, title);


            //get childs
            if (this.hasTableColumn(metadata,"treenode","treenode_Id")&& hasTableColumn(metadata,"treenode","treenode_Id_0"))
            {
                // Child lookup uses ReadXml's self-reference column treenode_Id_0, so nodes nest
                // to any depth.
                var workflowTeenodeid = row["treenode_Id"];
                DataRow[] childs = metadata.Tables["treenode"].Select(String.Format("treenode_Id_0={0}", workflowTeenodeid));
                for(int i =0;i< childs.Length; i++)
                {
                    DataRow child = childs[i];
                    node.Nodes.Add(getWorkflowtreeNode(metadata, child, name+"_"+i));
                }
            }
            
            return node;
        }

        private BraleviaWorkflowtree getWorkflowtree(DataSet metadata, DataRow row, string defaultname = null)
        {
            // Without a workflowtree_Id column there are no nested nodes or restrictions to
            // follow, and null is returned.
            if(!row.Table.Columns.Contains("workflowtree_Id"))
            {
                return null;
            }

            var workflowtreeid = row["workflowtree_Id"];

            // As with nodes, name is mandatory only when no default name was supplied.
            string name = defaultname;
            if (!fieldIsNullOrEmpty(row, "name", string.IsNullOrEmpty(name)))
            {
                name = row["name"] as string;
            }

            string title = name;
            if (!fieldIsNullOrEmpty(row, "title", false))
            {
                title = row["title"] as string;
            }
            BraleviaWorkflowtree tree = new BraleviaWorkflowtree(name, title);


            //get childs
            if (hasTableColumn(metadata, "treenode", "workflowtree_Id"))
            {
                // Top-level nodes are the treenode rows carrying this tree's id; deeper nodes are
                // found through treenode_Id_0 in getWorkflowtreeNode.
                DataRow[] childs = metadata.Tables["treenode"].Select(String.Format("workflowtree_Id={0}", workflowtreeid));
                for (int i = 0; i < childs.Length; i++)
                {
                    DataRow child = childs[i];
                    tree.Nodes.Add(getWorkflowtreeNode(metadata, child, name + "_" + i));
                }
            }

            //restriction / roles
            RestrictionSettings restriction =  getRestriction(metadata, "workflowtree_Id", workflowtreeid);
            tree.IsPrivate = restriction.IsPrivate;
            tree.AddRoleName(restriction.Rolenames);

            return tree;
        }

        #endregion

        #endregion

        #region gp

        /// <summary>
        /// Reads the first &lt;process&gt; under the parent, and only type "sql" is accepted.
        /// connectionstringName must name an entry in the application's connectionStrings section,
        /// and the first &lt;sql&gt; child of the process must hold non-empty text. Any gap throws
        /// a configuration error.
        /// </summary>
        private IGpResource getGpResource(DataSet metadata, String parentIdName, Object parentIdValue)
        {
            if (!hasTableColumn(metadata, "process", parentIdName))
            {
                throw new Exception("Configuration error: missing <process>.");
            }
            // Format arguments are reversed: {0} is the column name and {1} the value.
            DataRow[] procrows = metadata.Tables["process"].Select(String.Format("{1}={0}", parentIdName, parentIdValue));
            if (procrows.Length < 1)
            {
                throw new Exception("Configuration error: missing <process>.");
            }
            DataRow procrow = procrows[0];
            Object process_Id = procrow["process_Id"];

            //get gp resource
            fieldIsNullOrEmpty(procrow, "type", true);
            String gpresourcetype = procrow["type"].ToString();

            if (gpresourcetype != "sql")
            {
                throw new Exception("Configuration error: gpprocesstype '" + gpresourcetype + "' is not supported.");
            }

            //connection string name
            fieldIsNullOrEmpty(procrow, "connectionstringName", true);
            String connectionstringName = procrow["connectionstringName"].ToString();
            // Looked up through ConfigurationManager, so the connection string comes from the web
            // or application config, not from the metadata file.
            ConnectionStringSettings connectionstring = ConfigurationManager.ConnectionStrings[connectionstringName];
            if (connectionstring == null)
            {
                throw new Exception("Configuration error: connectionstring '" + connectionstringName + "' does not exist.");
            }

            //sql
            if (!hasTableColumn(metadata, "sql", "process_Id"))
            {
                throw new Exception("Configuration error: missing sql tag for sqlgpprocess.");
            }
            DataRow[] sqlrows = metadata.Tables["sql"].Select(String.Format("process_Id={0}", process_Id));
            if (sqlrows.Length < 1)
            {
                throw new Exception("Configuration error: missing sql tag for sqlgpprocess.");
            }
            fieldIsNullOrEmpty(sqlrows[0], "text", true);

            String sqltext = sqlrows[0]["text"].ToString();


            SqlGpResource resource = new SqlGpResource(connectionstring.ConnectionString);
            resource.SqlText = sqltext;

            return resource;
        }

        /// <summary>
        /// type, name and value are all mandatory; type is parsed case-insensitively.
        /// </summary>
        private GpProcessParam getGpProcessParam(DataRow processParamRow)
        {
            fieldIsNullOrEmpty(processParamRow, new String[] { "type", "name", "value" }, true);

            String name = processParamRow["name"].ToString();
            String value = processParamRow["value"].ToString();

            GpProcessParamType type = (GpProcessParamType)Enum.Parse(typeof(GpProcessParamType), processParamRow["type"].ToString(), true);


            return new GpProcessParam(name, value, type);
        }


        private List<GpProcessParam> getGpProcessParams(DataSet metadata, String parentIdName, Object parentIdValue)
        {
            if (!hasTableColumn(metadata, "processparam", parentIdName))
            {
                throw new Exception("Configuration error: missing <processparam>.");
            }
            // This format gives, for example, "process_Id=4"; a process with no param rows yields
            // an empty list.
            DataRow[] procrows = metadata.Tables["processparam"].Select(String.Format("{1}={0}", parentIdValue, parentIdName));

            List<GpProcessParam> procparams = new List<GpProcessParam>();
            foreach (var procrow in procrows)
            {
                procparams.Add(getGpProcessParam(procrow));
            }
            return procparams;
        }

        /// <summary>
        /// name and type are mandatory, and title defaults to name. The type string is matched
        /// exactly. geometrytypes is optional and defaults to Any. feature and featuretable parse
        /// the layer value as a selector expression and keep the matching layers of every
        /// repository, each possibly an empty array.
        /// </summary>
        private GpInputParam getGpInputParam(DataRow inputParamRow, Dictionary<String, ILayerInfo[]> alllayers)
        {
            fieldIsNullOrEmpty(inputParamRow, new String[] { "type", "name" }, true);
            String name = inputParamRow["name"].ToString();
            String type = inputParamRow["type"].ToString();
            String title = name;


            if (!fieldIsNullOrEmpty(inputParamRow, "title", false))
            {
                title = inputParamRow["title"].ToString();
            }

            GpInputParam inputparam;
            switch (type)
            {
                case "string":
                    inputparam = new GpStringInputParam(name, title);
                    break;
                case "integer":
                    inputparam = new GpIntegerInputParam(name, title);
                    break;
                case "user":
                    inputparam = new GpUserInputParam(name, title);
                    break;
                case "geometry":
                    if (!fieldIsNullOrEmpty(inputParamRow, "geometrytypes", false))
                    {
                        GpGeometryInputType geometrytype = (GpGeometryInputType)Enum.Parse(typeof(GpGeometryInputType), inputParamRow["geometrytypes"].ToString(),true);
                        inputparam = new GpGeometryInputParam(name, title, geometrytype);
                    }
                    else
                    {
                        inputparam = new GpGeometryInputParam(name, title, GpGeometryInputType.Any);
                    }

                    break;
                case "feature":
                case "featuretable":
                    fieldIsNullOrEmpty(inputParamRow, "layer", false);
                    var selector = LayerSelector.FromExpression(inputParamRow["layer"].ToString());

                    var alllayers_filtered = new Dictionary<string, ILayerInfo[]>();
                    foreach(var rep in alllayers.Keys) {
                        alllayers_filtered.Add(rep, selector.Matches(alllayers[rep]).ToArray());
                    }
                    if (type=="feature") 
                    { 
                        inputparam = new GpFeatureInputParam(name, title, alllayers_filtered);
                    }
                    else
                    {
                        inputparam = new GpFeatureListInputParam(name, title, alllayers_filtered);
                    }
                    break;
                default:
                    throw new Exception("Configuration error: <inputparam> type '" + type + "' is not supported.");
            }

            return inputparam;
        }

        private List<GpInputParam> getGpInputParams(DataSet metadata, String parentIdName, Object parentIdValue, Dictionary<String, ILayerInfo[]> alllayers)
        {
            if (!hasTableColumn(metadata, "inputparam", parentIdName))
            {
                throw new Exception("Configuration error: missing <inputparam>.");
            }
            // Same "column=value" filter as for process params; the input list keeps document
            // order.
            DataRow[] inputrows = metadata.Tables["inputparam"].Select(String.Format("{1}={0}", parentIdValue, parentIdName));

            List<GpInputParam> inputparams = new List<GpInputParam>();
            foreach (var inputrow in inputrows)
            {
                inputparams.Add(getGpInputParam(inputrow, alllayers));
            }
            return inputparams;
        }

        /// <summary>
        /// Builds one geoprocess from its row. It collects the SQL resource, the params of the
        /// first &lt;process&gt;, the params of the first &lt;input&gt;, the return type and the
        /// first &lt;output&gt;. Each of these children is required, and a missing one throws a
        /// configuration error. The process row is looked up here again, and this lookup returns
        /// the same first row getGpResource used.
        /// </summary>
        private GpProcess getGpProcess(DataSet metadata, DataRow geoprocessRow, Dictionary<String, ILayerInfo[]> alllayers)
        {
            Object geoprocess_Id = geoprocessRow["geoprocess_Id"];

            //get gpresource
            IGpResource gpresource = this.getGpResource(metadata, "geoprocess_Id", geoprocess_Id);


            //get process - just one process allowed
            if (!hasTableColumn(metadata, "process", "geoprocess_Id"))
            {
                throw new Exception("Configuration error: missing <process>.");
            }
            DataRow[] procrows = metadata.Tables["process"].Select(String.Format("{1}={0}", geoprocess_Id, "geoprocess_Id"));
            if (procrows.Length < 1)
            {
                throw new Exception("Configuration error: missing <process>.");
            }
            DataRow procrow = procrows[0];

            //get process params
            Object process_Id = procrow["process_Id"];
            List<GpProcessParam> procparams = getGpProcessParams(metadata, "process_Id", process_Id);

            //inputparams- just one input allowed
            if (!hasTableColumn(metadata, "input", "geoprocess_Id"))
            {
                throw new Exception("Configuration error: missing <input>.");
            }
            DataRow[] inputrows = metadata.Tables["input"].Select(String.Format("geoprocess_Id={0}", geoprocess_Id));
            if (inputrows.Length < 1)
            {
                throw new Exception("Configuration error: missing <input>.");
            }
            DataRow inputrow = inputrows[0];

            Object input_Id = inputrow["input_Id"];
            List<GpInputParam> inputparams = getGpInputParams(metadata, "input_Id", input_Id, alllayers);


            //return input
            Type returntype = null;
            // returntype is mandatory, but only "table" sets a type; any other value leaves it
            // null.
            fieldIsNullOrEmpty(procrow, "returntype", true);
            if (procrow["returntype"].ToString() == "table")
            {
                returntype = typeof(DataTable);
            }

            //create gp process
            fieldIsNullOrEmpty(geoprocessRow, "name", true);
            String name = geoprocessRow["name"].ToString();
            String description = String.Empty;
            if (!fieldIsNullOrEmpty(geoprocessRow, "description", false))
            {
                // description is trimmed so indented multi-line XML text does not keep leading or
                // trailing whitespace.
                description = geoprocessRow["description"].ToString().Trim();
            }

            if (!hasTableColumn(metadata, "output", "geoprocess_Id"))
            {
                throw new Exception("Configuration error: missing <output>.");
            }
            DataRow[] outputrows = metadata.Tables["output"].Select(String.Format("geoprocess_Id={0}", geoprocess_Id));
            if (outputrows.Length < 1)
            {
                throw new Exception("Configuration error: missing <output>.");
            }
            DataRow outputrow = outputrows[0]; //default output must be defined

            //outputtype
            if (!hasTableColumn(metadata,"output","type")|| string.IsNullOrEmpty(outputrow["type"] as string)) {
                throw new Exception("Configuration error: missing type in <output>.");
            }
            Type outputtype;
            // Only "table" and "defquery" are accepted as the default output type; anything else
            // throws.
            if (outputrow["type"] as string == "table") {
                outputtype = typeof(DataTable);
            }
            else if(outputrow["type"] as string == "defquery") {
                outputtype = typeof(DefinitionQuery);
            }
            else
            {
                throw new Exception("Configuration error: type "+ outputrow["type"]?.ToString()+ " not supported in <output>.");
            }


            // Params are added in document order, first process params and then input params.
            GpProcess process = new GpProcess(gpresource, returntype) { Name = name, Description = description, DefaultOutType = outputtype};
            foreach (var procparam in procparams)
            {
                process.ProcessParams.Add(procparam);
            }

            foreach (var inputparam in inputparams)
            {
                process.InputParams.Add(inputparam);
            }


            return process;
        }


        /// <summary>
        /// Only the first &lt;geoprocesses&gt; element is read. With a src value the processes come
        /// from that separate file and every named geoprocess there is taken; layers always come
        /// from the main file.
        /// </summary>
        private void fillGeoProcesses(DataSet metadata, Dictionary<String, ILayerInfo[]> alllayers)
        {
            if (!metadata.Tables.Contains("geoprocesses") || metadata.Tables["geoprocesses"].Rows.Count < 1) return;

            DataSet gpmetadata;
            DataRow gpsrow = metadata.Tables["geoprocesses"].Rows[0];
            DataRow[] gprows;
            if (metadata.Tables["geoprocesses"].Columns.Contains("src") && !string.IsNullOrEmpty(gpsrow["src"] as string))
            {
                gpmetadata = new DataSet();
                gpmetadata.ReadXml(ConfigUtility.GetFileInfo(gpsrow["src"] as string, true, true).FullName);
                gprows = gpmetadata.Tables["geoprocess"].Select("name is not null");
            }
            else
            {
                gpmetadata = metadata;
                // Without src only geoprocesses under the first geoprocesses element are read,
                // and unnamed rows skipped.
                gprows = gpmetadata.Tables["geoprocess"].Select("geoprocesses_Id=" + gpsrow["geoprocesses_Id"]?.ToString() + " AND name is not null");
            }

            foreach (DataRow gprow in gprows)
            {
                geoprocesses.Add(this.getGpProcess(gpmetadata, gprow, alllayers));
            }
        }

        #endregion

        #region restrictions

        /// <summary>
        /// Result of getRestriction: IsPrivate mirrors the restriction's enabled flag, and
        /// Rolenames holds its role names.
        /// </summary>
        protected class RestrictionSettings
        {
            public bool IsPrivate;
            public String[] Rolenames;
        }

        /// <summary>
        /// Reads the first &lt;restriction&gt; of the given parent. enabled goes through
        /// Convert.ToBoolean, so "true" or "false" in any case. Role names are read only when it is
        /// enabled. Example: enabled="true" with two rolename entries gives IsPrivate true and two
        /// roles; enabled="false" or no restriction gives a public item with no roles.
        /// </summary>
        protected RestrictionSettings getRestriction(DataSet metadata, String parentIdName, object parentId)
        {
            bool enabled = false;
            List<String> rolenames = new List<string>();

            if (hasTableColumn(metadata,"restriction", parentIdName))
            {
                // The filter is "column=id", for example "maprepository_Id=2".
                DataRow[] mapresRestrictions = metadata.Tables["restriction"].Select(string.Format("{0}={1}", parentIdName, parentId));
                if (mapresRestrictions.Length > 0)
                {
                    DataRow mapresRestriction = mapresRestrictions[0];

                    enabled = Convert.ToBoolean(mapresRestriction["enabled"]);


                    //get all roles
                    if (enabled && hasTableColumn(metadata,"add","restriction_Id") && hasTableColumn(metadata,"add","rolename"))
                    {
                        // Only <add> rows under this restriction that carry a rolename are used;
                        // proxy URL rows in the same table have no restriction_Id match.
                        DataRow[] addRows = metadata.Tables["add"].Select(string.Format("restriction_Id={0} AND rolename is not null", mapresRestriction["restriction_Id"]));
                        foreach (DataRow addRow in addRows)
                        {
                            rolenames.Add((string)addRow["rolename"]);
                        }
                    }

                }
            }

            return new RestrictionSettings { IsPrivate = enabled, Rolenames = rolenames.ToArray() };
        }

        #endregion

    }
}

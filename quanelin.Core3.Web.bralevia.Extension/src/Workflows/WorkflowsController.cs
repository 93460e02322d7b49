/*
 * Serves an application's workflows and workflow trees as view models. It fetches their
 * configuration from MetadataService and, when role management is on, narrows it by the signed-in
 * user's roles. For a single workflow, it groups the configured map layers per map resource by two
 * flags, table-of-contents display and default visibility. It also turns tool settings that hold
 * layer dictionaries into lists of layer-name models. The routes map index, tree, workflow and
 * tool-action URLs onto the actions, each with an optional format suffix that defaults to html.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using quanelin.Core3.Web.bralevia.CoreServices;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.Extension.Workflowtree.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.Extension.Workflows
{
    public class WorkflowsController : ApplicationExtensionController
    {
        /// <summary>
        /// Extension name returned by Name; it stays "workflows" unless Initialize supplies another
        /// one.
        /// </summary>
        private static string name = "workflows";
        public static void Initialize(string name, NameValueCollection config)
        {
            WorkflowsController.name = name;
        }

        protected override void fillRoutes()
        {
            // Route defaults use the class name minus Controller, here Workflows.
            string ctrlname = GetType().Name.Replace("Controller", "");

            // Index
            routes.Add(new ExtensionRoute(".{format}", new { controller = ctrlname, action = "WorkflowsIndex" }));
            routes.Add(new ExtensionRoute("", new { controller = ctrlname, action = "WorkflowsIndex", format = "html" }));

            // trees
            routes.Add(new ExtensionRoute("/trees.{format}", new { controller = ctrlname, action = "WorkflowtreesIndex" }));
            routes.Add(new ExtensionRoute("/trees", new { controller = ctrlname, action = "WorkflowtreesIndex", format = "html" }));

            routes.Add(new ExtensionRoute("/trees/{treename}.{format}", new { controller = ctrlname, action = "Workflowtree" }));
            routes.Add(new ExtensionRoute("/trees/{treename}", new { controller = ctrlname, action = "Workflowtree", format = "html" }));

            // Workflows
            routes.Add(new ExtensionRoute("/{workflowname}.{format}", new { controller = ctrlname, action = "Workflow" }));
            routes.Add(new ExtensionRoute("/{workflowname}", new { controller = ctrlname, action = "Workflow", format = "html" }));

            // Actions
            routes.Add(new ExtensionRoute("/{workflowname}/{toolname}/{toolaction}.{format}", new { controller = ctrlname, action = "ToolAction" }));
            routes.Add(new ExtensionRoute("/{workflowname}/{toolname}/{toolaction}", new { controller = ctrlname, action = "ToolAction", format = "html" }));
        }

        public override string Name
        {
            get { return name; }
        }

        /// <summary>
        /// With role management enabled, the configuration lookup gets the user's roles; otherwise
        /// the lookup without roles is used. The result is cast with as, so an object of another
        /// type arrives as null.
        /// </summary>
        private WorkflowCollection getWorkflows(string applicationname)
        {
            if (System.Web.Security.Roles.Enabled)
            {
                string[] roles = Roles.GetRolesForUser(HttpContext.User.Identity.Name);
                return MetadataService.GetExtensionConfig(WorkflowsExtensionSettings.ExtensionName, applicationname, roles) as WorkflowCollection;
            }
            else
            {
                return MetadataService.GetExtensionConfig(WorkflowsExtensionSettings.ExtensionName, applicationname) as WorkflowCollection;
            }
        }

        private WorkflowLayerInfoModel getWorkflowLayerInfoModel(string mrname, IEnumerable<ILayerInfo> alllayers, bool displayintoc, bool defaultvisible)
        {
            // A layer is kept only if both flags match. For layers A (in TOC, visible) and B (in
            // TOC, hidden), displayintoc true with defaultvisible false yields LayerNames [B].
            IEnumerable<ILayerInfo> qlayers = alllayers.Where(l => l.Defaultvisible == defaultvisible && l.Displayintoc == displayintoc);
            List<string> layernames = new List<string>(qlayers.Count());
            foreach (ILayerInfo l in qlayers)
            {
                layernames.Add(l.Name);
            }

            return new WorkflowLayerInfoModel()
            {
                Defaultvisible = defaultvisible,
                Displayintoc = displayintoc,
                LayerNames = layernames.ToArray(),
                MapResourceName = mrname
            };
        }

        private void addWorkflowLayerInfoModel(List<WorkflowLayerInfoModel> layers, string mrname, IEnumerable<ILayerInfo> alllayers, bool displayintoc, bool defaultvisible)
        {
            WorkflowLayerInfoModel lmodel = getWorkflowLayerInfoModel(mrname, alllayers, displayintoc, defaultvisible);
            // Groups with no layer names are dropped, so a map resource contributes between zero
            // and four groups.
            if (lmodel.LayerNames.Count() > 0)
            {
                layers.Add(lmodel);
            }
        }

        /// <summary>
        /// Builds one inner array per map resource, in the dictionary's key order. A resource whose
        /// layers match no group still adds an empty inner array, so the outer array has exactly
        /// one entry per key.
        /// </summary>
        private WorkflowLayerInfoModel[][] getWorkflowLayers(Dictionary<string, ILayerInfo[]> alllayers)
        {
            List<WorkflowLayerInfoModel[]> w = new List<WorkflowLayerInfoModel[]>();
            foreach (string mr in alllayers.Keys)
            {
                List<WorkflowLayerInfoModel> l = new List<WorkflowLayerInfoModel>();

                // 1: not in TOC, not visible
                // 2: in TOC, not visible
                // 3: not in TOC, visible
                // 4: in TOC, visible
                addWorkflowLayerInfoModel(l, mr, alllayers[mr], false, false);
                addWorkflowLayerInfoModel(l, mr, alllayers[mr], true, false);
                addWorkflowLayerInfoModel(l, mr, alllayers[mr], false, true);
                addWorkflowLayerInfoModel(l, mr, alllayers[mr], true, true);

                w.Add(l.ToArray());
            }

            return w.ToArray();
        }

        /// <summary>
        /// Builds a new collection from clones of the tools. In each clone, every setting whose
        /// value is a Dictionary&lt;string, ILayerInfo[]&gt; is replaced by a list of layer models,
        /// and settings of any other type are left as the clone has them.
        /// </summary>
        private WorkflowToolCollection convertTools(WorkflowToolCollection toolsin)
        {
            WorkflowToolCollection tools = new WorkflowToolCollection();
            foreach (IWorkflowTool t in toolsin)
            {
                IWorkflowTool convtool = t.Clone() as IWorkflowTool;

                // Keys are read from the original tool's settings, while values are read and
                // replaced in the clone's settings.
                foreach (string key in t.Settings.Keys)
                {
                    Dictionary<string, ILayerInfo[]> d = convtool.Settings[key] as Dictionary<string, ILayerInfo[]>;
                    if (d != null)
                    {
                        List<WorkflowLayerInfoModel> w = new List<WorkflowLayerInfoModel>();
                        foreach (string mrname in d.Keys)
                        {
                            // Only layers shown in the table of contents and visible by default
                            // are kept. A map resource with none of those is left out, so a
                            // resource holding only hidden layers does not appear in the list.
                            WorkflowLayerInfoModel l = getWorkflowLayerInfoModel(mrname, d[mrname], true, true);
                            if (l.LayerNames.Length > 0)
                            {
                                w.Add(l);
                            }
                        }
                        convtool.Settings[key] = w;
                    }
                }

                tools.Add(convtool);
            }
            return tools;
        }

        /// <summary>
        /// Lists just the name and title of each workflow in the collection returned for this user.
        /// </summary>
        public ActionResult WorkflowsIndex(string applicationname, string format)
        {
            WorkflowCollection workflows = getWorkflows(applicationname);
            List<WorkflowIndexModel> wim = new List<WorkflowIndexModel>();
            foreach (Workflow w in workflows)
            {
                wim.Add(new WorkflowIndexModel()
                {
                    Name = w.Name,
                    Title = w.Title
                });
            }
            return ModelToView(format, wim);
        }

        public ActionResult Workflow(string applicationname, string workflowname, string format)
        {
            WorkflowCollection workflows = getWorkflows(applicationname);
            // Workflows are looked up in the role-filtered collection, so one the user may not see
            // is reported as not existing.
            if (!workflows.Contains(workflowname))
            {
                throw new ArgumentException("Workflow '" + workflowname + "' does not exist.", "workflowname");
            }
            Workflow workflow = workflows[workflowname];
            // Tools and map layers are converted here, so the model carries layer-name groups
            // instead of ILayerInfo objects.
            WorkflowModel m = new WorkflowModel()
            {
                Name = workflow.Name,
                Title = workflow.Title,
                Tools = convertTools(workflow.Tools),
                Map = new WorkflowMapModel()
                {
                    Layers = getWorkflowLayers(workflow.Map.Layers)
                }
            };
            return ModelToView(format, m);
        }

        /// <summary>
        /// Mirrors getWorkflows, but asks for the workflow tree configuration and casts it to a
        /// sequence of BraleviaWorkflowtree.
        /// </summary>
        private IEnumerable<BraleviaWorkflowtree> getWorkflowtrees(string applicationname)
        {
            if (Roles.Enabled)
            {
                string[] roles = Roles.GetRolesForUser(HttpContext.User.Identity.Name);
                return MetadataService.GetExtensionConfig(WorkflowTreeExtensionSettings.ExtensionName, applicationname, roles) as IEnumerable<BraleviaWorkflowtree>;
            }
            else
            {
                return MetadataService.GetExtensionConfig(WorkflowTreeExtensionSettings.ExtensionName, applicationname) as IEnumerable<BraleviaWorkflowtree>;
            }
        }

        public ActionResult WorkflowtreesIndex(string applicationname, string format)
        {
            IEnumerable<BraleviaWorkflowtree> workflowtrees = getWorkflowtrees(applicationname);
            // The trees go to the view as the configuration returns them, with no conversion.
            return ModelToView(format, workflowtrees);
        }

        public ActionResult Workflowtree(string applicationname, string treename, string format)
        {
            // If FindByName yields several trees, the first is used; if it yields none, the
            // exception below is thrown, and its message covers both a missing tree and a tree
            // hidden by roles.
            BraleviaWorkflowtree workflowtree = getWorkflowtrees(applicationname).FindByName(treename).FirstOrDefault();
            if (workflowtree == null)
            {
                throw new ArgumentException("Workflowtree '" + treename + "' does not exist or you don't have permissions.", "treename");
            }
            return ModelToView(format, workflowtree);
        }
    }

    /// <summary>
    /// Value types that only carry data to ModelToView.
    /// </summary>
    internal struct WorkflowIndexModel
    {
        public string Name { get; set; }
        public string Title { get; set; }
    }

    internal struct WorkflowModel
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public WorkflowMapModel Map { get; set; }
        public WorkflowToolCollection Tools { get; set; }
    }

    internal struct WorkflowMapModel
    {
        /// <summary>
        /// The outer index is the map resource and the inner index a flag group in
        /// getWorkflowLayers' order. Empty groups are absent, so read Defaultvisible and
        /// Displayintoc rather than relying on the position.
        /// </summary>
        public WorkflowLayerInfoModel[][] Layers { get; set; }
    }

    internal struct WorkflowLayerInfoModel
    {
        public string MapResourceName { get; set; }
        /// <summary>
        /// Only the names, taken from ILayerInfo.Name, are carried.
        /// </summary>
        public string[] LayerNames { get; set; }
        public bool Defaultvisible { get; set; }
        public bool Displayintoc { get; set; }
    }
}

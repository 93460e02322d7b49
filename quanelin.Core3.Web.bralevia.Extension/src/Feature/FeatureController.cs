/*
 * Builds link lists and link trees from the rows a client posts as a data set, using the map
 * resource's layers. Each table in the posted set is paired with the layer of the same name, and
 * that layer's links turn each row into URLs or tree nodes. The result goes to ModelToView in the
 * requested format. Every action has a route with a format suffix and a bare route that defaults
 * to html. Index only answers 503, and the map resource hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.Extension.Feature
{
    public class FeatureController : MapResourceExtensionController
    {
        override public string Name
        {
            get
            {
                return "Feature";
            }
        }
        #region Initialize
        public static void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
        }
        #endregion
        #region Routes
        protected override void fillRoutes()
        {
            // Removing "Controller" from the type name gives "Feature", the controller value that
            // every route below uses.
            var name = GetType().Name.Replace("Controller", "");

            // Index
            routes.Add(new ExtensionRoute(".{format}", new { controller = name, action = "Index" })); //format = xml|json
            // The bare path fixes format to html, and the ".{format}" route above takes it from
            // the URL.
            routes.Add(new ExtensionRoute(@"", new { controller = name, action = "Index", format = "html" }));

            // LinkList
            routes.Add(new ExtensionRoute(@"/linklist.{format}", new { controller = name, action = "LinkList" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"/linklist", new { controller = name, action = "LinkList", format = "html" }));

            // LinkTree
            routes.Add(new ExtensionRoute(@"/linktree.{format}", new { controller = name, action = "LinkTree" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"/linktree", new { controller = name, action = "LinkTree", format = "html" }));
        }
        #endregion

        #region OnMapResource
        public override void OnMapResourceIndex(HttpContextBase context, Application app, MapResourceIndexModel model)
        {
        }
        public override void OnMapResource(HttpContextBase context, Application app, bralevia.CoreServices.Metadata.IBraleviaMapResource mapres, MapResourceModel model)
        {
        }
        #endregion

        #region Actions
        /// <summary>
        /// Writes a 503 status and a short text straight to the response, ends the response and
        /// returns null, so MVC renders no view.
        /// </summary>
        public ActionResult Index(string applicationname, string format)
        {
            var response = Response;
            response.StatusCode = 503;
            response.StatusDescription = "Service Unavailable";
            response.Write("not implemented");
            response.End();

            return null;
        }
        public ActionResult LinkList(DataSetModel datasetmodel, string applicationname, string mapresourcename, string format)
        {
            var urlmodels = new List<LinkUrl>();

            // If either the posted data set or the map resource is null, nothing is collected and
            // an empty list is rendered.
            var mapres = this.getMapResource(applicationname, mapresourcename);
            if (datasetmodel != null && mapres != null)
            {
                foreach (DataTable datatable in datasetmodel.ToDataSet().Tables)
                {
                    var layername = datatable.TableName;
                    // The table name must equal the layer name exactly, with the same case. Find
                    // returns the first match, and tables without a matching layer are skipped.
                    var layer = mapres.Layers.Find(l => l.Name == layername);
                    if (layer != null)
                    {
                        foreach (DataRow row in datatable.Rows)
                        {
                            foreach (ILink link in layer.Links)
                            {
                                // Each row goes to each link separately, so one table of 3 rows on
                                // a layer with 2 links makes 6 GetUrls calls, and all of their
                                // URLs are added.
                                urlmodels.AddRange(link.GetUrls(new DataRow[] { row }));
                            }
                        }
                    }
                }
                // Sorts by Header and then by Text, so links from different layers and rows with
                // the same header appear together.
                urlmodels = urlmodels.OrderBy(l => l.Header).ThenBy(l => l.Text).ToList();
            }

            return ModelToView(format, urlmodels);
        }
        public ActionResult LinkTree(DataSetModel datasetmodel, string applicationname, string mapresourcename, string format, string treenames)
        {
            var nodes = new List<LinkUrlNode>();

            // Splits on commas with no trimming, so "a,b" gives ["a","b"] but "a, b" gives ["a","
            // b"]. A null or empty value gives an empty array, and the check below then lets every
            // tree through.
            var names = string.IsNullOrEmpty(treenames) ? new string[] { } : treenames.Split(",".ToCharArray());

            var mapres = this.getMapResource(applicationname, mapresourcename);
            if (datasetmodel != null && mapres != null)
            {
                foreach (DataTable datatable in datasetmodel.ToDataSet().Tables)
                {
                    var layername = datatable.TableName;
                    var layer = mapres.Layers.Find(l => l.Name == layername);
                    if (layer != null)
                    {
                        foreach (DataRow row in datatable.Rows)
                        {
                            foreach (ILink link in layer.Links)
                            {
                                // Only LinkTree links can produce nodes, so other link kinds on
                                // the layer are skipped here.
                                if (link is LinkTree)
                                {
                                    var tree = link as LinkTree;
                                    // Names are compared exactly and with case, so a tree is used
                                    // only if its Name is one of the requested names or no names
                                    // were given.
                                    if (names.Length < 1 || names.Contains(tree.Name))
                                    {
                                        nodes.AddRange(tree.GetUrlsTree(new DataRow[] { row }));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Unlike LinkList, the nodes keep the order of tables, rows and links and are not
            // sorted.
            return ModelToView(format, nodes);
        }
        #endregion
    }
}

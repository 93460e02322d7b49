/*
 * Serves features of one map resource layer, selected by a where clause, either as a model in the
 * requested format or as an XLSX workbook. For XLSX output, a LINK column can be added to every
 * feature, pointing a client URL at a definition query that selects that feature by its id fields.
 * The workbook is written to a temp folder and either sent at once or announced by a download URL
 * that the Download action serves from the same folder. Index only answers 503, and the map
 * resource hooks do nothing.
 */
using quaneLin.Core3.OpenXmlFormat;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.DataExport;
using quanelin.Core3.Web.MapResources;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.Extension.Layers
{
    public class LayersController : MapResourceExtensionController
    {
        override public string Name
        {
            get
            {
                return "Layers";
            }
        }
        #region Initialize
        public static void Initialize(string name, global::System.Collections.Specialized.NameValueCollection config)
        {
        }
        #endregion
        #region Routes
        protected override void fillRoutes()
        {
            // Removing "Controller" from the type name gives "Layers" as the controller value.
            // {layername} and {filename} are path segments that reach GetFeatures and Download.
            var name = GetType().Name.Replace("Controller", "");

            // Index
            routes.Add(new ExtensionRoute(".{format}", new { controller = name, action = "Index" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"", new { controller = name, action = "Index", format = "html" }));

            //GetFeatures
            routes.Add(new ExtensionRoute("/{layername}/getfeatures.{format}", new { controller = name, action = "GetFeatures" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"/{layername}/getfeatures", new { controller = name, action = "GetFeatures", format = "html" }));

            //Download
            routes.Add(new ExtensionRoute(@"/download/{filename}", new { controller = name, action = "Download" }));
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
        /// <summary>
        /// Returns null when the map resource is missing or cannot be queried. GetFeatureLimit is
        /// set to 0 before the query, and one layer is queried with the where clause.
        /// </summary>
        public ActionResult GetFeatures(string applicationname, string mapresourcename, string format
            , string layername, string where, string outtype, string clientUrl, string idNames)
        {
            var mapres = this.getMapResource(applicationname, mapresourcename);
            if (mapres != null && mapres is IQueryResource)
            {
                (mapres as IQueryResource).GetFeatureLimit = 0;
                var results = (mapres as IQueryResource).GetFeatures(new string[] { layername }, where);
                if (outtype == "xlsx")
                {
                    // Adds a LINK column only if both a client URL and id field names are given.
                    // Any query string on the client URL is removed first.
                    if (!string.IsNullOrEmpty(clientUrl) && !string.IsNullOrEmpty(idNames))
                    {
                        clientUrl = clientUrl.Split("?".ToCharArray())[0];
                        var ids = idNames.Split(",".ToCharArray());
                        foreach (DataResult result in results)
                        {
                            string layerName = "";
                            if (mapres is MapResourceAGS)
                            {
                                // On an AGS resource, the result's LayerName holds a numeric id
                                // that is parsed and turned into a layer name. On other resources
                                // the name stays empty.
                                layerName = (mapres as MapResourceAGS).GetLayerName(int.Parse(result.LayerName));
                            }
                            foreach (MapFeature feature in result.Results)
                            {
                                var idconditions = new List<string>();
                                foreach (var id in ids)
                                {
                                    // Builds one condition per id field, in the form
                                    // field='value'. A missing or null attribute gives field=''.
                                    // For example, with ids "ID,NR" and values 5 and 7 the query
                                    // is "ID='5' AND NR='7'".
                                    idconditions.Add(id + "='" + feature.Attributes[id]?.ToString() + "'");
                                }
                                // The LINK value is the client URL plus defqueryres set to a
                                // URL-escaped one-element JSON array holding Scale 0, the map
                                // resource name, the layer name and the definition query.
                                feature.Attributes["LINK"] = clientUrl + "?defqueryres=" + (Uri.EscapeDataString("[{\"Scale\":0,\"MapResourceName\":\"" + result.MapResourceName + "\",\"LayerName\": \"" + layerName +
                                    "\",\"DefinitionQuery\":\"" + string.Join(" AND ", idconditions) + "\"}]"));
                            }
                        }
                    }

                    var file = ExportToXlsx(results, format);
                    // A format of xlsx returns the workbook itself. Any other format returns a
                    // FileModel whose URL points at the Download route of this resource. For
                    // example, ApplicationPath "/app/" gives
                    // "/app/applications/{app}/mapresources/{res}/extensions/layers/download/{file}".
                    if (format == "xlsx")
                    {
                        return File(file.FullName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                    }
                    else
                    {
                        var downloadUri = HttpContext.Request.ApplicationPath.TrimEnd("/".ToCharArray()) + "/applications/" +
                            applicationname + "/mapresources/" + mapresourcename + "/extensions/layers/download/" + file.Name;
                        return ModelToView(format, new FileModel() { FileName = file.Name, DownloadUrl = downloadUri });
                    }
                }
                else
                {
                    // Without outtype xlsx, the query results are rendered directly and no file is
                    // written.
                    return ModelToView(format, results);
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Answers 404 unless the map resource exists. Path.GetFileName removes any directory part
        /// of the name, so only files directly in folderpath can be returned. Files ending in .xlsx
        /// get the spreadsheet content type, and all others are sent as octet-stream.
        /// </summary>
        public ActionResult Download(string applicationname, string mapresourcename, string filename)
        {
            if (this.getMapResource(applicationname, mapresourcename) == null)
            {
                throw new HttpException(404, "file not found");
            }
            var file = new FileInfo(Path.Combine(folderpath, Path.GetFileName(filename)));
            if (Path.GetExtension(filename).Equals(".xlsx", StringComparison.InvariantCultureIgnoreCase))
            {
                return File(file.FullName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            }
            else
            {
                return File(file.FullName, "application/octet-stream");
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Each result becomes one DataTable in the workbook. A random file name keeps concurrent
        /// exports from overwriting each other's files.
        /// </summary>
        private FileInfo ExportToXlsx(DataResult[] res, string format)
        {
            var tables = new List<DataTable>();
            foreach (DataResult r in res)
            {
                tables.Add(r.ToDataTable());
            }
            var file = new FileInfo(Path.Combine(folderpath,
                Path.GetRandomFileName() + ".xlsx"));

            // settings add defalut percision
            var formatstrings = new Dictionary<TypeCode, string>();
            // Single and Decimal columns are shown with eight decimal places and thousands
            // separators. No format string is set here for other numeric types.
            formatstrings.Add(TypeCode.Single, "#,##0.00000000");
            formatstrings.Add(TypeCode.Decimal, "#,##0.00000000");
            var xlsx_option = XlsxExportOptions.Default;

            xlsx_option.Stylesheet = new XlsxStylesheetDefault(formatstrings);
            quaneLin.Core3.OpenXmlFormat.Export.ToXlsx(tables, file.FullName, true, xlsx_option);

            return file;
        }
        // the exports' own folder below the temp path: only files in it are downloaded
        private string folderpath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bralevia_layers")).FullName;
        #endregion
    }
}

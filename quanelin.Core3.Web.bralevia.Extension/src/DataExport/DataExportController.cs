/*
 * Exports posted data to files in a folder under the system temp path and serves them back for
 * download. Export turns a DataSetModel into an .xlsx file, and ExportSpatial turns per-layer
 * feature results into shapefiles packed into one .zip. Both answer with a FileModel whose URL
 * points at the Download route. Download only serves files that sit directly in that same folder.
 * The folder path is a field set when each controller instance is created, so the export and
 * download actions always use the same location.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Web.Mvc;
using log4net;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension ;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

using quaneLin.Core3.OpenXmlFormat;
using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.MapResources;
using System.Linq;

namespace quanelin.Core3.Web.bralevia.Extension.DataExport
{
    /// <summary>
    /// controller to provide excel xlsx export for data results
    /// </summary>
    public class DataExportController : ApplicationExtensionController 
    {
        #region ExtensionController

        /// <summary>
        /// Name of this extenions controller instance. Used building path
        /// </summary>
        public override string Name
        {
            // The download URLs built in Export and ExportSpatial spell this segment in lower case
            // as "dataexport".
            get { return "DataExport"; }
        }
        
        /// <summary>
        /// nothing done here
        /// </summary>
        public static void Initialize(string name, NameValueCollection config)
        {
        }

        /// <summary>
        /// fills the routes this controller is listening to
        /// </summary>
        protected override void fillRoutes()
        {
            // The controller name comes from the type name, so "DataExportController" becomes
            // "DataExport".
            String controllername = this.GetType().Name.Replace("Controller", "");
            // Routes with a ".{format}" suffix take the format from the URL. The routes without a
            // suffix fix the format to "html".
            this.routes.Add(new ExtensionRoute(".{format}", new { controller = controllername, action = "Index"}));
            this.routes.Add(new ExtensionRoute("", new { controller = controllername, action = "Index", format="html"}));
            this.routes.Add(new ExtensionRoute("/export.{format}", new { controller = controllername, action = "Export"}));
            this.routes.Add(new ExtensionRoute("/export", new { controller = controllername, action = "Export", format="html"}));
            this.routes.Add(new ExtensionRoute("/exportspatial.{format}", new { controller = controllername, action = "ExportSpatial"}));
            this.routes.Add(new ExtensionRoute("/exportspatial", new { controller = controllername, action = "ExportSpatial", format="html"}));
            // The {filename} segment is the bare name returned in FileModel.FileName, for example
            // a random name ending in .xlsx or .zip.
            this.routes.Add(new ExtensionRoute("/download/{filename}", new { controller = controllername, action = "Download"}));
        }
        #endregion

        #region Controller Actions for Application

        /// <summary>
        /// nothing supposed to do here
        /// </summary>
        /// <param name="applicationname">applicationname</param>
        /// <param name="format">output format</param>
        /// <returns>empty action result</returns>
        public ActionResult Index(String applicationname, String format)
        {
            HttpResponseBase response = this.Response;
            // Every request to the extension root is answered with 503 and the text "not
            // implemented". The response is ended here and no view is rendered.
            response.StatusCode = 503;
            response.StatusDescription = "Service Unavailable";
            response.Write("not implemented");
            response.End();
            return null;
        }

        /// <summary>
        /// exports the data within datasetmodel to file
        /// </summary>
        /// <param name="datasetmodel">the data to get exported</param>
        /// <param name="applicationname">name of the application</param>
        /// <param name="format">output formst</param>
        /// <returns>download url</returns>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult Export(DataSetModel datasetmodel, String applicationname, String format)
        {
            HttpContextBase context = this.HttpContext;
            HttpResponseBase response = this.Response;

            // The file type comes from the query string, not the route. The route's {format} only
            // selects how the FileModel answer is rendered.
            String filetype = context.Request.QueryString["filetype"];

            if (String.IsNullOrEmpty(filetype))
            {
                // The status is set to 400 before throwing, and the exception then propagates out
                // of the action.
                response.StatusCode = 400;
                response.StatusDescription = "Bad Request";

                throw new Exception("filetype paramater missing");
            }

            // "xlsx" is the only file type this action accepts, and the match is case-sensitive,
            // so "XLSX" is rejected with 400.
            if (filetype == "xlsx")
            {
                DataSet ds = datasetmodel.ToDataSet();

                // write to xlsx file
                FileInfo fi = ExportToXlsx(ds);
                // With ApplicationPath "/" the trimmed prefix is empty, giving
                // "/applications/{app}/extensions/dataexport/download/{name}", which maps to the
                // Download route.
                String downloadurl = context.Request.ApplicationPath.TrimEnd('/') + "/applications/" + applicationname + "/extensions/dataexport/download/" + fi.Name;

                return ModelToView(format, new FileModel{ FileName = fi.Name, DownloadUrl = downloadurl });
            }
            else
            {
                response.StatusCode = 400;
                response.StatusDescription = "Bad Request";

                throw new Exception(String.Format("filetype {0} not supported", filetype));
            }
        }


        /// <summary>
        /// exports the spatial data results to file
        /// </summary>
        /// <param name="applicationname">name of the application</param>
        /// <param name="format">output formst</param>
        /// <param name="data">the data results to get exported</param>
        /// <returns>download url</returns>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult ExportSpatial(String applicationname, String format,
            [ModelBinder(typeof(TypedModelBinder))] List<DataResultModel> data)
        {
            HttpContextBase context = this.HttpContext;
            HttpResponseBase response = this.Response;

            String filetype = context.Request.QueryString["filetype"];

            if (String.IsNullOrEmpty(filetype))
            {
                response.StatusCode = 400;
                response.StatusDescription = "Bad Request";

                throw new Exception("filetype paramater missing");
            }
            
            // "shapefile" is the only type this action accepts. The result is a .zip holding one
            // folder per layer.
            if (filetype == "shapefile")
            {
                
                // write to Shapefile file
                FileInfo fi = ExportToShapefile(data);
                String downloadurl = context.Request.ApplicationPath.TrimEnd('/') + "/applications/" + applicationname + "/extensions/dataexport/download/" + fi.Name;

                return ModelToView(format, new FileModel { FileName = fi.Name, DownloadUrl = downloadurl });
            }
            else
            {
                response.StatusCode = 400;
                response.StatusDescription = "Bad Request";

                throw new Exception(String.Format("filetype {0} not supported", filetype));
            }
        }

        /// <summary>
        /// provides download of formerly exported data files
        /// </summary>
        /// <param name="applicationname">name of application</param>
        /// <param name="filename">name of file</param>
        /// <returns>the file</returns>
        public ActionResult Download(String applicationname, String filename)
        {
            // Both paths are made absolute so the comparison below works on resolved names, with
            // any ".." segments already applied.
            String basepath = Path.GetFullPath(folderpath);
            String fullpath = Path.GetFullPath(Path.Combine(basepath, filename));
            String baseprefix = basepath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The file must sit directly in the export folder. For example, with base
            // "C:\Temp\bralevia_dataexport\", the name "a.zip" passes. "..\x.txt" fails the prefix
            // test, and "sub\a.zip" fails the parent-directory test; both get 404.
            if (!fullpath.StartsWith(baseprefix, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(Path.GetDirectoryName(fullpath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, baseprefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(404, "file not found");
            }

            FileInfo fi = new FileInfo(fullpath);

            // The choice goes by extension: .xlsx files get the spreadsheet MIME type, and
            // anything else, such as the shapefile zips, is sent as a generic binary stream.
            if (Path.GetExtension(filename).Equals(".xlsx", StringComparison.InvariantCultureIgnoreCase))
            {
                // send as excel file
                return this.File(fi.FullName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            }
            else
            {
                return this.File(fi.FullName, "application/octet-stream");
            }
        }
        #endregion

        #region utility members
        /// <summary>
        /// the exports' own folder below the temp path: only files in it are downloaded
        /// </summary>
        private String folderpath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bralevia_dataexport")).FullName;

        /// <summary>
        /// holds prj wkt for esri shapefiles
        /// </summary>
        public static Dictionary<String, String> PrjEsriWkt = new Dictionary<String, String>() { 
            { "EPSG:4326", "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]]" },
            { "EPSG:31259", "PROJCS[\"MGI / Austria GK M34\",GEOGCS[\"MGI\",DATUM[\"D_MGI\",SPHEROID[\"Bessel_1841\",6377397.155,299.1528128]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",16.33333333333333],PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",750000],PARAMETER[\"false_northing\",-5000000],UNIT[\"Meter\",1]]" },
            { "EPSG:3857", "PROJCS[\"WGS_1984_Web_Mercator_Auxiliary_Sphere\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Mercator_Auxiliary_Sphere\"],PARAMETER[\"False_Easting\",0.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",0.0],PARAMETER[\"Standard_Parallel_1\",0.0],PARAMETER[\"Auxiliary_Sphere_Type\",0.0],UNIT[\"Meter\",1.0]]"}
        };

        /// <summary>
        /// exports datasets to xlsx file
        /// </summary>
        /// <param name="ds">dataset</param>
        /// <returns>path to excel file</returns>
        private FileInfo ExportToXlsx(DataSet ds)
        {
            // A random base name keeps concurrent exports from overwriting each other. The name
            // returned later is only this last path segment.
            FileInfo fi = new FileInfo(Path.Combine(folderpath, Path.GetRandomFileName() + ".xlsx"));

            // Only Single and Decimal columns get the format with eight decimals and a thousands
            // separator; other types keep the stylesheet's defaults.
            Dictionary<TypeCode, String> formatstrings = new Dictionary<TypeCode,string>();
            formatstrings.Add(TypeCode.Single, "#,##0.00000000");
            formatstrings.Add(TypeCode.Decimal, "#,##0.00000000");
            
            // The export options start from the library defaults, and only the stylesheet is
            // swapped for one built from the format table above.
            XlsxExportOptions options = XlsxExportOptions.Default;
            options.Stylesheet = new XlsxStylesheetDefault(formatstrings);

            quaneLin.Core3.OpenXmlFormat.Export.ToXlsx(ds.Tables, fi.FullName, true, options);

            return fi;
        }

        /// <summary>
        /// exports dataresults to shapefiles
        /// </summary>
        /// <param name="data">data result models</param>
        /// <returns>zip file</returns>
        private FileInfo ExportToShapefile(List<DataResultModel> data)
        {
            // The layer folders are staged in a random folder under the system temp path. Only the
            // final zip is placed in the export folder, where Download can reach it.
            String tmpfoldername = Path.GetRandomFileName();
            String tmpfolderpath = Path.Combine(Path.GetTempPath(), tmpfoldername);
            Directory.CreateDirectory(tmpfolderpath);
            foreach (DataResultModel drm in data)
            {
                // Layer names are made file-safe because they become both folder and file names.
                String layername = safeFileName(drm.LayerName);

                // create dir
                String path = Path.Combine(tmpfolderpath, layername);
                // Two layers whose names sanitize to the same text would collide. The second one
                // gets "_" plus a GUID appended, so both its folder and its .shp/.prj names
                // differ.
                if (Directory.Exists(path))
                {
                    layername = layername + "_" + safeFileName(Guid.NewGuid().ToString());
                    path = Path.Combine(tmpfolderpath, layername);
                }
                Directory.CreateDirectory(path);

                // shapefile
                String filename = Path.Combine(path, layername + ".shp");

                // write prj
                if (drm.SrsDefinition != null && PrjEsriWkt.ContainsKey(drm.SrsDefinition))
                {
                    // The folder was created just above, so this creates a new .prj holding the
                    // WKT for the layer's SRS.
                    System.IO.File.AppendAllText(Path.Combine(path, layername + ".prj"), PrjEsriWkt[drm.SrsDefinition]);
                }

                // Each MapFeatureModel in the layer's results is converted to a MapFeature before
                // the shapefile is built.
                var features = new List<MapFeature>();
                foreach (MapFeatureModel mf in drm.Results)
                {
                    features.Add(mf.ToMapFeature());
                    
                }

                // The instance is not kept; the constructor is called with the target .shp path
                // and the converted features.
                new MapResourceShapefile(filename, features);
                
            }

            // The zip is named after the random staging folder, so its name is also random, for
            // example "abcd1234.xyz.zip".
            String tmpfilename = Path.Combine(folderpath, tmpfoldername + ".zip");

            // compress files
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(tmpfilename))
            {
                // The staging folder's contents go into the archive, with each layer's subfolder
                // holding its shapefile parts.
                zip.AddDirectory(tmpfolderpath);
                zip.Save();
            }

            return new FileInfo(tmpfilename);
        }

        private String safeFileName(String filename)
        {
            // Each character the platform forbids in file names becomes '_', so "Roads/Main" turns
            // into "Roads_Main".
            foreach (Char invalid in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(invalid, '_');
            }
            return filename;
        }


        #endregion
    }

    /// <summary>
    /// fileModel for download and response
    /// </summary>
    public class FileModel
    {
        /// <summary>
        /// download url
        /// </summary>
        public String DownloadUrl { get; set; }

        /// <summary>
        /// filename
        /// </summary>
        public String FileName { get; set; }
    }
}

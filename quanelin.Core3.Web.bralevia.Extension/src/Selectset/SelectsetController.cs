/*
 * Serves a user's saved selection sets over extension routes: it lists, shows, saves and deletes
 * them, exports them to xlsx or SQLite files and downloads those files. Initialize stores the
 * configuration in static fields that every controller instance reads, so it has to run before any
 * request uses Dbrep. Each action passes the signed-in user's name to the repository. Export and
 * Download meet in a per-user folder under the temp path: Export writes a randomly named file
 * there and returns a URL, and Download resolves that URL's file name back into the same folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.Basic.Selectset;
using quanelin.Core3.Web.bralevia.Extension.DataExport;
using quanelin.Core3.Web.Providers;

namespace quanelin.Core3.Web.bralevia.Extension.Selectset
{
    public class SelectsetController : ApplicationExtensionController
    {
        /// <summary>
        /// Configuration shared by every instance. These fields are set only by Initialize and keep
        /// their language defaults (null, 0, false and the enum's default) until it runs.
        /// </summary>
        private static string configName;
        private static string configConnectionString;
        private static int configConnectionTimeout;
        private static string configDbpath;
        private static bool configEnabled;
        private static SelectsetProvider provider;
        // the exports' own folder below the temp path; each user's exports are kept in a folder of their own below it
        private string tempPath = Path.Combine(Path.GetTempPath(), "bralevia_selectsets");

        #region setup

        /// <summary>
        /// Created on the first read of Dbrep and then reused for the rest of this controller
        /// instance's life.
        /// </summary>
        private ISelectsetRepository _dbrep;

        public override string Name
        {
            get { return configName; }
        }

        public string ConnectionString
        {
            get { return configConnectionString; }
        }

        public int ConnectionTimeout
        {
            get { return configConnectionTimeout; }
        }

        public bool Enabled
        {
            get { return configEnabled; }
        }

        public string Dbpath
        {
            get { return configDbpath; }
        }

        public ISelectsetRepository Dbrep
        {
            get
            {
                // The provider chosen in Initialize picks the store: Sqlite opens the file at
                // Dbpath and Sqlserver uses ConnectionString, so only one of the two settings is
                // used.
                if (this._dbrep == null)
                {
                    switch (provider)
                    {
                        case SelectsetProvider.Sqlite:
                            this._dbrep = new SqliteSelectsetRepository(Dbpath);
                            break;
                        case SelectsetProvider.Sqlserver:
                            this._dbrep = new SqlSelectsetRepository(ConnectionString);
                            break;
                    }
                }
                return this._dbrep;
            }
        }

        /// <summary>
        /// Reads the extension's settings into the static fields. dbpath is resolved to a full path
        /// through FileInfo and becomes an empty string when no file info comes back.
        /// </summary>
        public static void Initialize(string name, NameValueCollection config)
        {
            configName = name;
            configConnectionString = ConfigUtility.GetConnectionString(config, false);
            configConnectionTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            configEnabled = ConfigUtility.GetBooleanValue(config, "enabled", false);
            provider = ConfigUtility.GetEnumValue<SelectsetProvider>(config, "provider", SelectsetProvider.Sqlite);
            FileInfo fid = ConfigUtility.GetFileInfo(config["dbpath"], false, false);
            configDbpath = fid == null ? string.Empty : fid.FullName;
            ConfigUtility.ClearAndCheckConfig(config, new[] { "commandTimeout", "connectionString", "connectionStringName", "dbpath", "enabled", "provider" });
            // Start-up fails only when neither store is given. A configuration with both passes,
            // and the provider setting alone then decides which one Dbrep uses.
            if (string.IsNullOrEmpty(configConnectionString) && string.IsNullOrEmpty(configDbpath))
            {
                throw new Exception("no database configured. Specify either dbpath or connectionString or connectionStringName");
            }
        }
        #endregion

        protected override void fillRoutes()
        {
            // Route defaults use the class name without the Controller suffix, here Selectset.
            string ctrlname = GetType().Name.Replace("Controller", "");

            // Index
            routes.Add(new ExtensionRoute(".{format}", new { controller = ctrlname, action = "List" }));
            routes.Add(new ExtensionRoute("", new { controller = ctrlname, action = "List", format = "html" }));

            routes.Add(new ExtensionRoute("/{action}.{format}", new { controller = ctrlname }));
            routes.Add(new ExtensionRoute("/{action}", new { controller = ctrlname, format = "html" }));


            // URLs built by getDownloadUrl end in /download/{filename}, and this route hands that
            // last segment to Download as filename.
            routes.Add(new ExtensionRoute("/download/{filename}", new { controller = ctrlname, action = "Download", format = "html" }));
           
        }

        #region data

        /// <summary>
        /// Only the sets stored under the signed-in user's name are requested.
        /// </summary>
        public ActionResult List(string applicationname, string format)
        {
            return ModelToView(format, Dbrep.GetAll(this.User.Identity.Name));
        }

        public ActionResult Delete(string applicationname, string format)
        {
            // The id comes from the query string, not from a route value. int.Parse throws when it
            // is missing or not a whole number, so the repository is not called then.
            int id = int.Parse(Request.QueryString["id"]);

            Dbrep.Delete(this.User.Identity.Name, id);

            MessageModel model = new MessageModel() {Message = "Delete successfull", Type = MessageType.Info};
            return ModelToView(format, model);
        }

        public ActionResult Details(string applicationname, string format)
        {
            int id = int.Parse(Request.QueryString["id"]);

            return ModelToView(format, Dbrep.Get(this.User.Identity.Name, id));
        }


        /// <summary>
        /// A set whose Id is -1 or lower counts as new; any other Id names the stored set that this
        /// save replaces.
        /// </summary>
        public ActionResult Save(string applicationname, string format, [ModelBinder(typeof(TypedModelBinder))] SelectsetModel selectset)
        {
            // When TypedModelBinder yields null, the action returns an error message model instead
            // of throwing.
            if (selectset == null)
            {
                MessageModel msg = new MessageModel() {Message = "selectset is null", Type = MessageType.Error};
                return ModelToView(format, msg);
            }

            // The new rows are added before the old set is deleted, so a failed save keeps the old set.
            Dbrep.Add(this.User.Identity.Name, selectset);

            // Example: with Id 7 the set is added and then set 7 is deleted; with Id -1 the delete
            // is skipped and only the added set remains.
            if (selectset.Id > -1)
                Dbrep.Delete(this.User.Identity.Name, selectset.Id);

            MessageModel model = new MessageModel() {Message = "Save successfull", Type = MessageType.Info};
            return ModelToView(format, model);
        }

        /// <summary>
        /// Exports either a stored set (when id is given) or the set bound from the request. The
        /// file goes into the user's export folder, and the returned model carries the file name
        /// and the URL Download serves it from.
        /// </summary>
        public ActionResult Export(string applicationname, string format, string filetype, int? id,
                                   SelectsetModel selectset)
        {
            HttpResponseBase response = this.Response;
            // The 400 status and description are set on the response before the exception is
            // thrown, so they are already in place when the exception leaves the action.
            if (String.IsNullOrEmpty(filetype))
            {
                response.StatusCode = 400;
                response.StatusDescription = "Bad Request";
                throw new Exception("filetype paramater missing");
            }


            FileInfo fi;

            // Path.GetRandomFileName already returns a name with a three-character extension, so
            // an xlsx export is named like k2h4q0ab.3zf.xlsx; Download looks only at the last
            // extension.
            string filename = Path.Combine(userTempPath(), Path.GetRandomFileName());
            switch (filetype)
            {
                case "xlsx":
                    filename += ".xlsx"; 
                    // A value for id takes precedence, and the bound selectset is used only when
                    // id is absent.
                    if (id.HasValue)
                        fi = Dbrep.ExportToXlsx(this.User.Identity.Name, id.Value, filename);
                    else
                    {
                        fi = Dbrep.ExportToXlsx(this.User.Identity.Name, selectset, filename);
                    }
                    break;
                case "sqlite":
                    filename += ".db"; 
                    if (id.HasValue)
                        fi = Dbrep.ExportToSqlite(this.User.Identity.Name, id.Value, filename);
                    else
                    {
                        fi = Dbrep.ExportToSqlite(this.User.Identity.Name, selectset, filename);
                    }
                    break;
                // Only xlsx and sqlite are accepted; any other filetype gets the same 400 handling
                // as a missing one.
                default:
                    response.StatusCode = 400;
                    response.StatusDescription = "Bad Request";
                    throw new Exception("filetype " + filetype + " not supported");
            }

            // fi.Name holds only the file name, without its folder, so Download finds the folder
            // again from the signed-in user.
            return ModelToView(format, new FileModel() {FileName = fi.Name, DownloadUrl = getDownloadUrl(applicationname, fi.Name)});
        }

        /// <summary>
        /// Serves a file from the signed-in user's export folder. The name is cleaned first, and
        /// the resolved file's folder must then equal that folder exactly.
        /// </summary>
        public ActionResult Download(string applicationname, string filename)
        {
            // Characters that are invalid in file names, which include the path separators, become
            // underscores. On Windows, for example, ..\x.db turns into .._x.db and stays inside
            // the folder.
            filename = safeFileName(filename);
            string userPath = userTempPath();
            FileInfo fiTarget = new FileInfo(Path.Combine(userPath, filename));
            // Both sides are trimmed of trailing separators and compared case-insensitively. A
            // name of .. resolves to the user folder's parent, so its DirectoryName differs and
            // the request is refused with the same message as a missing file.
            string baseDir = Path.GetFullPath(userPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string targetDir = fiTarget.DirectoryName == null ? string.Empty : fiTarget.DirectoryName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(baseDir, targetDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File '" + filename + "' does not exist.", "filename");
            }
            string extension = Path.GetExtension(filename)
                ;
            // The content type follows the extension Export added: .xlsx and .db get their own
            // types, and any other name is sent as application/octet-stream.
            if (extension.Equals(".xlsx", StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fiTarget.FullName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            }
            else if(extension.Equals(".db", StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fiTarget.FullName, "application/x-sqlite3");
            }

           return File(fiTarget.FullName, "application/octet-stream");
        }

        

        private string safeFileName(string filename)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c, '_');
            }
            return filename;
        }

        /// <summary>
        /// the current user's export folder (created if missing): a download is looked up there only
        /// </summary>
        private string userTempPath()
        {
            // UrlTokenEncode turns the UTF-8 bytes of the user name into letters, digits, '-' and
            // '_' plus a trailing padding digit. Any user name, even one with slashes or
            // backslashes, thus becomes a single folder name, and distinct names give distinct
            // folders.
            return Directory.CreateDirectory(Path.Combine(tempPath, HttpServerUtility.UrlTokenEncode(Encoding.UTF8.GetBytes(User.Identity.Name)))).FullName;
        }

        private string getDownloadUrl(string applicationname, string filename)
        {
            return HttpContext.Request.ApplicationPath.TrimEnd('/') + "/applications/" + applicationname + "/extensions/" + Name + "/download/" + filename;
        }

        private SelectsetModel createTestSelectset()
        {
            DataResultModel dr = new DataResultModel()
                                     {
                                         LayerName = "layern",
                                         MapResourceName = "mapresname",
                                         SrsDefinition = "mysrs"

                                     };
            Dictionary<string, object> attr = new Dictionary<string, object>();
            attr.Add("myattr1", "attr1");
            attr.Add("myattr2", "attr2");
            attr.Add("myattr3", "attr3");
            Dictionary<string, object> ids = new Dictionary<string, object>();
            ids.Add("myid1", "id1");
            ids.Add("myid2", "id2");
            dr.Results.Add(new MapFeatureModel()
                               {
                                   Attributes = attr,
                                   IDs = ids,
                                   Geometry = "LINESTRING(16.0 48.0, 17.0 49.0, 18.0 50.0)",
                                   FGuid =  "sdjidji7222u",
                                   
                               });
            SelectsetModel selectset = new SelectsetModel("setname", "setdesc") { Data = { dr } };
            return selectset;
        }
        #endregion
    }
}

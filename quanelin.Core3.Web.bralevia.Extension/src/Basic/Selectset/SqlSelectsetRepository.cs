using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.SqlDbHelpers;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.Extension.Basic.Selectset
{
    /// <summary>
    /// SqlServer repository
    /// </summary>
    public class SqlSelectsetRepository : SqlDbRepository, ISelectsetRepository
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionstring"></param>
        public SqlSelectsetRepository(string connectionstring)
            : base(new SqlConnection(connectionstring))
        {
        }

        /// <summary>
        /// Retrieves all selectsets populated with data.
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public List<SelectsetModel> GetAll(string username)
        {
            return this.getSelectsets(username);
        }
        
        /// <summary>
        /// Gets the selectset for the given identifier with its contents.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public SelectsetModel Get(string username, int id)
        {
            return this.getSelectset(username, id);
        }

        /// <summary>
        /// Deletes the selectset with the given identifier.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="id"></param>
        public void Delete(string username, int id)
        {
            // Only a row owned by this user is removed; a wrong id or user deletes nothing and
            // raises no error. Layer and feature rows go with it through the ON DELETE CASCADE
            // keys set up in CreateDb.
            string sql = "delete from selectset where username = @username and id = @id";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@id", SqlDbType.Int, id));
            SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, sql, parameters, true, false);
        }
        
        /// <summary>
        /// Adds a new selectset. The entire selectset with all contents will be inserted.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="selset"></param>
        public void Add(string username, SelectsetModel selset)
        {
            // Rows are written parent first, because each layer needs the new selectset id and
            // each feature needs the new layer id. Every insert runs on its own, so a failure
            // partway deletes the selectset again, and with it the rows written so far.
            int selsetid = this.insertSelectset(username, selset);
            try
            {
                foreach (DataResultModel resultmodel in selset.Data)
                {
                    int layerid = this.insertLayer(username, selsetid, resultmodel);
                    // The SRID is worked out per layer from its SrsDefinition, so an unsupported
                    // definition throws only after the selectset row and that layer's row have been
                    // inserted.
                    this.insertFeatures(username, layerid, resultmodel.Results, this.getSrid(resultmodel.SrsDefinition));
                }
            }
            catch
            {
                this.Delete(username, selsetid);
                throw;
            }
        }

        /// <summary>
        /// Creates the selectset database.
        /// </summary>
        public void CreateDb()
        {
            // The tables are listed parent first: selectset_layer refers to selectset and
            // selectset_features refers to selectset_layer, so the CREATE statements must run in
            // this order.
            List<string> sqlCreateTables = new List<string>();
            sqlCreateTables.Add(@"CREATE TABLE [selectset] (
                    [id] INTEGER IDENTITY(1,1) PRIMARY KEY CLUSTERED,
                    [username] NVarChar(255)  NOT NULL,
                    [name] NVarChar(255)  NOT NULL,
                    [description] NVarChar(255)  NULL
                    )");

            sqlCreateTables.Add(@"CREATE TABLE [selectset_layer] (
                    [id] INTEGER IDENTITY(1,1) PRIMARY KEY CLUSTERED,
                    [mapresourcename] NVarChar(255)  NOT NULL,
                    [layername] NVarChar(255)  NOT NULL,
                    [srsdefinition] NVarChar(255)  NULL, 
                    [selectset_id] INTEGER NOT NULL,
                    FOREIGN KEY(selectset_id) REFERENCES selectset(id) ON DELETE CASCADE
                    )");

            sqlCreateTables.Add(@"CREATE TABLE [selectset_features] (
                    [id] INTEGER IDENTITY(1,1) PRIMARY KEY CLUSTERED,
                    [geometry] geometry NOT NULL,                    
                    [attributes] TEXT NULL,
                    [ids] TEXT NULL,
                    [fguid] NVarChar(255) NOT NULL,
                    [selectset_layer_id] INTEGER NOT NULL,
                    FOREIGN KEY(selectset_layer_id) REFERENCES selectset_layer(id) ON DELETE CASCADE
                    )");
            
            // Each CREATE is paired with an empty parameter array to fit the transaction helper,
            // which runs all three in one transaction.
            List<KeyValuePair<string, SqlParameter[]>> sqlStatements = new List<KeyValuePair<string, SqlParameter[]>>();
            foreach (string sqlCreate in sqlCreateTables)
            {
                List<SqlParameter> parameters = new List<SqlParameter>();
                sqlStatements.Add(new KeyValuePair<string,SqlParameter[]>(sqlCreate, parameters.ToArray()));
            }
            SqlDbUtility.ExecuteSqlTransaction(this.Connection, this.CommandTimeout, sqlStatements, true);
        }

        /// <summary>
        /// Exports the selectset to a Sqlite database. This will take the entire selectset and ignore its name and description.
        /// Layers will be inserted under their original tablenames, with attributes added. Geometry will be attached as 
        /// text in field "geom", srid will be appended in field "srid".
        /// </summary>
        /// <param name="username"></param>
        /// <param name="id"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public FileInfo ExportToSqlite(string username, int id, string filepath = null)
        {
            // Path.GetTempFileName creates an empty file and returns its name; the ".db" suffix
            // makes a second, different path, and that empty temp file is left behind.
            filepath = filepath == null ? Path.GetTempFileName() + ".db" : filepath;
            // Get reads the first selectset row directly, so an id that does not belong to this
            // user fails here before any file is written.
            SelectsetModel selset = this.Get(username, id);
            return this.ExportToSqlite(username, selset, filepath);
        }

        /// <summary>
        /// Exports the selectset to a Sqlite database. Layers will be inserted under their original tablenames, 
        /// with attributes added. Geometry will be attached as text in field "geom", srid will be appended in field "srid".
        /// </summary>
        /// <param name="username"></param>
        /// <param name="selset">The selectset to export</param>
        /// <param name="filepath">Optional output file path. If not given will be created in temp path. Temp file will not be deleted, please 
        /// delete as needed.</param>
        /// <returns></returns>
        public FileInfo ExportToSqlite(string username, SelectsetModel selset, string filepath = null)
        {
            filepath = filepath == null ? Path.GetTempFileName() + ".db" : filepath;
            FileInfo fout = new FileInfo(filepath);

            // Export reuses the Sqlite repository's Add, so the output file holds the same
            // selectset, layer and feature structure that is inserted there.
            SqliteSelectsetRepository sqliteRepos = new SqliteSelectsetRepository(filepath);
            sqliteRepos.Add(username, selset);

            // The FileInfo is built before the file is written, so its cached properties can be
            // stale; call Refresh before reading Length or Exists.
            return fout;
        }

        /// <summary>
        /// Exports the selectset to an Xlsx file. This will take the entire selectset and ignore its name and description.
        /// Each layer will appear as a worksheet with the layers name as sheetname. If sheetnames contain invalid characters
        /// they will be changed. Sheetnames must not be empty and must be unique.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="id"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public FileInfo ExportToXlsx(string username, int id, string filepath = null)
        {
            filepath = filepath == null ? Path.GetTempFileName() + ".xlsx" : filepath;
            SelectsetModel selset = this.Get(username, id);
            return this.ExportToXlsx(username, selset, filepath);
        }

        /// <summary>
        /// Exports the selectset to an Xlsx file. Each layer will appear as a worksheet with the layers name as 
        /// sheetname. If sheetnames contain invalid characters they will be changed. Sheetnames must not be empty and must be unique.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="selset"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public FileInfo ExportToXlsx(string username, SelectsetModel selset, string filepath = null)
        {
            filepath = filepath == null ? Path.GetTempFileName() + ".xlsx" : filepath;
            FileInfo fout = new FileInfo(filepath);
            // Each layer's DataTable becomes one worksheet. The name and description of the
            // selectset are not exported.
            quaneLin.Core3.OpenXmlFormat.Export.ToXlsx(selset.ToDataSet().Tables, fout.FullName, true, quaneLin.Core3.OpenXmlFormat.XlsxExportOptions.Default);
            return fout;
        }

        /// <summary>
        /// Returns 0 when no definition is given. Otherwise only the "EPSG:&lt;number&gt;" form is
        /// accepted, matched without regard to case: "epsg:4326" gives 4326.
        /// </summary>
        private int getSrid(string srsdefinition)
        {
            if (string.IsNullOrEmpty(srsdefinition))
            {
                return 0;
            }
            if (!srsdefinition.ToUpper().StartsWith("EPSG:"))
            {
                throw new Exception("Invalid SrsDefinition, only EPSG authority supported.");
            }
            int srid = -1;
            // Only the text after the first colon is parsed. "EPSG:" with nothing after it fails
            // the parse and throws; any parts after a second colon are ignored.
            if (!int.TryParse(srsdefinition.Split(new char[] { ':' })[1], out srid))
            {
                throw new Exception("Invalid SrsDefinition, only EPSG authority supported.");
            }
            return srid;
        }

        private int insertSelectset(string username, SelectsetModel selset)
        {
            // The OUTPUT clause returns the new identity in the result set, which is read back as
            // the first cell of the first table.
            string sql = "insert into selectset (username,name,description) output INSERTED.id as selectset_id values (@username,@name,@description)";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@name", SqlDbType.NVarChar, selset.Name));
            parameters.Add(SqlDbUtility.CreateInputParam("@description", SqlDbType.NVarChar, selset.Description));

            return DbUtility.Convert.ToInt32(SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, sql, parameters, false, false).Tables[0].Rows[0][0]);
        }

        private int insertLayer(string username, int selectsetId, DataResultModel resultmodel)
        {
            // The alias selectset_id on the returned layer id is only a column name; the first
            // cell holds the new selectset_layer id.
            string sql = "insert into selectset_layer (mapresourcename,layername,srsdefinition,selectset_id) output INSERTED.id as selectset_id values (@mapresourcename,@layername,@srsdefinition,@selectset_id)";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@mapresourcename", SqlDbType.NVarChar, resultmodel.MapResourceName));
            parameters.Add(SqlDbUtility.CreateInputParam("@layername", SqlDbType.NVarChar, resultmodel.LayerName));
            parameters.Add(SqlDbUtility.CreateInputParam("@srsdefinition", SqlDbType.NVarChar, resultmodel.SrsDefinition));
            parameters.Add(SqlDbUtility.CreateInputParam("@selectset_id", SqlDbType.Int, selectsetId));

            return DbUtility.Convert.ToInt32(SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, sql, parameters, false, false).Tables[0].Rows[0][0]);
        }

        private List<KeyValuePair<string, SqlParameter[]>> getInsertFeaturesSql(
            string username, 
            int selectset_layer_id, 
            List<MapFeatureModel> features,
            int srid)
        {
            List<KeyValuePair<string, SqlParameter[]>> sqlStatements = new List<KeyValuePair<string, SqlParameter[]>>();
            foreach (MapFeatureModel feature in features)
            {
                // The geometry is sent as well-known text and turned into a SQL Server geometry
                // with the layer's SRID. Text that is not valid WKT makes the insert fail.
                string sql = "insert into selectset_features (geometry,attributes,ids,fguid,selectset_layer_id) values (Geometry::STGeomFromText(@geometry,@srid),@attributes,@ids,@fguid,@selectset_layer_id)";
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(SqlDbUtility.CreateInputParam("@geometry", SqlDbType.NVarChar, feature.Geometry));
                parameters.Add(SqlDbUtility.CreateInputParam("@srid", SqlDbType.Int, srid));
                // Attributes and ids are stored as serialized text; getSelectset reads them back
                // as Dictionary<string, object>.
                parameters.Add(SqlDbUtility.CreateInputParam("@attributes", SqlDbType.NVarChar, this.Serialize(feature.Attributes)));
                parameters.Add(SqlDbUtility.CreateInputParam("@ids", SqlDbType.NVarChar, this.Serialize(feature.IDs)));
                parameters.Add(SqlDbUtility.CreateInputParam("@fguid", SqlDbType.NVarChar, feature.FGuid));
                parameters.Add(SqlDbUtility.CreateInputParam("@selectset_layer_id", SqlDbType.Int, selectset_layer_id));
                sqlStatements.Add(new KeyValuePair<string, SqlParameter[]>(sql, parameters.ToArray()));
            }
            return sqlStatements;
        }

        private void insertFeatures(
            string username, 
            int selectset_layer_id, 
            List<MapFeatureModel> features,
            int srid)
        {
            List<KeyValuePair<string, SqlParameter[]>> sqlStatements = new List<KeyValuePair<string, SqlParameter[]>>();
            sqlStatements.AddRange(this.getInsertFeaturesSql(username, selectset_layer_id, features, srid));

            // One round trip per feature with no transaction, so a failure partway keeps the
            // features already inserted.
            foreach (KeyValuePair<string, SqlParameter[]> kvp in sqlStatements)
            {
                SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, kvp.Key, kvp.Value, false, false);
            }
        }

        private List<SelectsetModel> getSelectsets(string username)
        {
            string sql = "select * from selectset where username = @username order by id";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", SqlDbType.NVarChar, username));
            DataSet ds = SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, sql, parameters, false, false);
            List<SelectsetModel> result = new List<SelectsetModel>();
            // When no table comes back, an empty list is returned rather than null.
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    SelectsetModel selset = new SelectsetModel();
                    fillObject(selset, dr);
                    result.Add(selset);
                }
            }
            return result;
        }

        private SelectsetModel getSelectset(string username, int id)
        {
            // Only the first query filters on username. The layer and feature queries filter on
            // the selectset id alone, so ownership rests on the first query returning a row.
            List<KeyValuePair<string, SqlParameter[]>> sqlStatements = new List<KeyValuePair<string, SqlParameter[]>>();
            sqlStatements.Add(this.getSelectSelectsetSql(username, id));
            sqlStatements.Add(this.getSelectLayerSql(id));
            sqlStatements.Add(this.getSelectFeaturesSql(id));

            List<DataTable> datatables = new List<DataTable>();
            foreach (KeyValuePair<string, SqlParameter[]> kvp in sqlStatements)
            {
                datatables.Add(SqlDbUtility.ExecuteSql(this.Connection, this.CommandTimeout, kvp.Key, kvp.Value, false, false).Tables[0]);
            }

            SelectsetModel result = new SelectsetModel();
            // An id the user does not own gives no row: not found.
            if (datatables[0].Rows.Count == 0) throw new System.Web.HttpException(404, "selectset not found");
            fillObject(result, datatables[0].Rows[0]);
            foreach (DataRow drlayer in datatables[1].Rows)
            {
                DataResultModel resultmodel = new DataResultModel();
                fillObject(resultmodel, drlayer);
                result.Data.Add(resultmodel);

                // All features for the selectset are fetched in one query and split in memory by
                // layer id. This avoids one query per layer.
                foreach (DataRow drfeature in datatables[2].Select("selectset_layer_id = " + drlayer["id"]?.ToString()))
                {
                    MapFeatureModel feature = new MapFeatureModel
                    {
                        Attributes = this.DeSerialize(drfeature["attributes"] as string, typeof(Dictionary<string, object>)) as Dictionary<string, object>,
                        IDs = this.DeSerialize(drfeature["ids"] as string, typeof(Dictionary<string, object>)) as Dictionary<string, object>,
                        Geometry = DbUtility.Convert.ToString(drfeature["geometry"]),
                        FGuid = DbUtility.Convert.ToString(drfeature["fguid"])
                    };
                    resultmodel.Results.Add(feature);
                }
            }
            return result;
        }

        private KeyValuePair<string, SqlParameter[]> getSelectSelectsetSql(string username, int id)
        {
            string sql = "select * from selectset where username = @username and id = @id";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@id", SqlDbType.Int, id));
            return new KeyValuePair<string, SqlParameter[]>(sql, parameters.ToArray());
        }

        private KeyValuePair<string, SqlParameter[]> getSelectLayerSql(int selectsetId)
        {
            string sql = "select * from selectset_layer where selectset_id = @selectset_id";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@selectset_id", SqlDbType.Int, selectsetId));
            return new KeyValuePair<string, SqlParameter[]>(sql, parameters.ToArray());
        }

        private KeyValuePair<string, SqlParameter[]> getSelectFeaturesSql(int selectset_id)
        {
            // STAsText turns the stored geometry back into WKT to match what insertFeatures
            // writes. The SRID is not returned; it follows from the layer's srsdefinition.
            string sql = "select F.attributes, F.ids, F.fguid, F.selectset_layer_id, F.Geometry.STAsText() as geometry from selectset_features as F, selectset_layer as L where F.selectset_layer_id = L.id and L.selectset_id = @selectset_id";
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@selectset_id", SqlDbType.Int, selectset_id));
            return new KeyValuePair<string, SqlParameter[]>(sql, parameters.ToArray());
        }
    }
}

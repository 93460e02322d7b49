/*
 * Stores named selection sets per user in a SQLite file: each set owns layers, and each layer owns
 * features whose geometry, attributes and ids are kept as text. Writes go through Add. Add inserts
 * the set, then each layer and its features, each step in its own transaction, and deletes the set
 * again if a later step fails. Reads rebuild the model tree from three queries run together,
 * matching features to layers by layer id. The constructor creates the schema when the file does
 * not exist yet. The export methods write a set either into a new SQLite file through a second
 * repository instance or into an xlsx workbook.
 */
using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.SqlDbHelpers;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quaneLin.Core3.OpenXmlFormat;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace quanelin.Core3.Web.bralevia.Extension.Basic.Selectset
{
    /// <summary>
    /// Every public read and delete filters on username. Layer and feature rows reach a caller only
    /// through the set row that owns them.
    /// </summary>
    public class SqliteSelectsetRepository : SqliteDbRepository, ISelectsetRepository
    {
        /// <summary>
        /// Switches geometry storage between a plain TEXT column and a SpatiaLite geometry column.
        /// The schema, the insert SQL and the feature query each branch on this flag, so a file
        /// created under one setting only fits the SQL of that same setting.
        /// </summary>
        bool useSpatialite = false;

        public SqliteSelectsetRepository(String filepath)
            : base(filepath)
        {
            // This is set on the static utility class, so it applies to every caller of
            // SqliteDbUtility in the process, not only this repository.
            SqliteDbUtility.EnableExceptionFilters = false;
            // Foreign keys are switched on per connection, outside a transaction: so the deletes cascade.
            this.Connection.ConnectionString += ";Foreign Keys=True";

            // Only a missing file triggers schema creation. An existing file, even an empty one,
            // is opened as it is, with no schema check.
            if (!new FileInfo(this.filepath).Exists)
            {
                // The extension is loaded before CreateDb because CreateDb calls
                // InitSpatialMetaData and AddGeometryColumn when the flag is set.
                if (useSpatialite)
                {
                    LoadSpatialite(String.Empty);
                }
                this.CreateDb();
            }
            else if(useSpatialite)
            {
                LoadSpatialite(String.Empty);
            }



        }

        public List<SelectsetModel> GetAll(String username)
        {
            return getSelectsets(username);
        }

        public SelectsetModel Get(String username, int id)
        {
            return getSelectset(username,id);
        }

        /// <summary>
        /// Removing the set row is enough: its layers and features go with it through ON DELETE
        /// CASCADE and the on_delete_selectset trigger. A username that does not own the id matches
        /// no row, so nothing is deleted and no error is raised.
        /// </summary>
        public void Delete(String username,int id)
        {
            var cmds = new List<KeyValuePair<String, SQLiteParameter[]>>();
            var sql = "delete from selectset where username = @username and id = @id";
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@username", DbType.String, username));
            parameters.Add(SqliteDbUtility.CreateInputParam("@id", DbType.Int32, id));
            cmds.Add(new KeyValuePair<string, SQLiteParameter[]>(sql, parameters.ToArray()));
            SqliteDbUtility.ExecuteSqlTransaction(this.Connection, CommandTimeout, cmds);
        }

        /// <summary>
        /// Each insert runs in its own transaction, so a failure partway deletes the set again, with
        /// the layers and features stored so far.
        /// </summary>
        public void Add(String username, SelectsetModel selset)
        {
            //insert selectset item
            var selectset_id = insertSelectset(username, selset);

            // The set row exists from here on, so any failure below must remove it. A failure
            // inside insertSelectset happens before this point and leaves nothing to undo.
            try
            {
                foreach (var dr in selset.Data)
                {
                    //insert layer item
                    var selectset_layer_id = insertLayer(username, selectset_id, dr);

                    //insert features
                    insertFeatures(username, selectset_layer_id, dr.Results);
                }
            }
            catch
            {
                // Deleting by the new id removes the set and, through the cascade and the trigger,
                // every layer and feature stored before the failure. The bare throw then rethrows
                // the original exception with its stack trace.
                Delete(username, selectset_id);
                throw;
            }
        }

        /// <summary>
        /// Builds the whole schema in one transaction: selectset, selectset_layer pointing to it,
        /// selectset_features pointing to the layer, and a trigger that deletes a set's features
        /// and layers after the set row is removed.
        /// </summary>
        public void CreateDb()
        {
            if (useSpatialite)
            {
                SqliteDbUtility.ExecuteSql(Connection, CommandTimeout, "SELECT InitSpatialMetaData()", (List<SQLiteParameter>)null, true);
            }

            // With the flag off, geometry is a NOT NULL TEXT column inside CREATE TABLE. With the
            // flag on, the column is left out here and added by AddGeometryColumn after the table
            // exists.
            var cmds = new List<string>()
            {
                @"CREATE TABLE [selectset] (
                    [id] INTEGER  PRIMARY KEY NOT NULL,
                    [username] TEXT  NOT NULL,
                    [name] TEXT  NOT NULL,
                    [description] TEXT  NULL
                    )",
                    @"CREATE TABLE [selectset_layer] (
                    [id] INTEGER  PRIMARY KEY NOT NULL,
                    [mapresourcename] TEXT  NOT NULL,
                    [layername] TEXT  NOT NULL,
                    [srsdefinition] TEXT  NULL, 
                    [selectset_id] INTEGER NOT NULL,
                    FOREIGN KEY(selectset_id) REFERENCES selectset(id) ON DELETE CASCADE
                    )",
                    @"CREATE TABLE [selectset_features] (
                    " +
                    (useSpatialite ? "" : "[geometry] TEXT NOT NULL,") +
                    @"                    
                    [attributes] TEXT NULL,
                    [ids] TEXT NULL,
                    [fguid] TEXT NOT NULL,
                    [selectset_layer_id] INTEGER NOT NULL,
                    FOREIGN KEY(selectset_layer_id) REFERENCES selectset_layer(id) ON DELETE CASCADE
                    )",
                    @"CREATE TRIGGER on_delete_selectset AFTER DELETE ON selectset BEGIN
                      delete from selectset_features WHERE selectset_layer_id IN (select id from selectset_layer where selectset_id = old.id);
                      delete from selectset_layer WHERE selectset_id = old.id;
                    END"
            };

            // AddGeometryColumn is appended last so that it runs after selectset_features has been
            // created.
            if (useSpatialite)
            {
                cmds.Add("SELECT AddGeometryColumn('selectset_features', 'geometry', -1, 'GEOMETRY', 'XY', 1)");
            }

            // Each DDL statement is paired with an empty parameter array to fit the batch format
            // that ExecuteSqlTransaction takes.
            var batch = new List<KeyValuePair<string, SQLiteParameter[]>>();
            foreach (var cmd in cmds)
            {
                var parameters = new List<SQLiteParameter>();
                batch.Add(new KeyValuePair<string, SQLiteParameter[]>(cmd, parameters.ToArray()));
            }
            SqliteDbUtility.ExecuteSqlTransaction(this.Connection, CommandTimeout, batch);
        }

        /// <summary>
        /// Deletes only the database file. FileInfo.Delete does nothing when the file is already
        /// gone.
        /// </summary>
        public void DeleteDb()
        {
            var fi = new FileInfo(filepath);
            fi.Delete();
        }

        public FileInfo ExportToSqlite(String username, int id, String filepath = null)
        {
            // GetTempFileName creates an empty temp file and returns its name. Appending .db gives
            // a different path that does not exist yet, for example X.tmp becomes X.tmp.db, so the
            // repository opened on it creates a new schema.
            filepath = filepath ?? Path.GetTempFileName() + ".db";
            // Get throws the 404 HttpException for an unknown id or a foreign username, so no
            // database is written in that case.
            var selset = Get(username,id);
            return ExportToSqlite(username, selset, filepath);
        }

        public FileInfo ExportToSqlite(String username, SelectsetModel selset, String filepath = null)
        {
            filepath = filepath ?? Path.GetTempFileName() + ".db";
            var fi = new FileInfo(filepath);
            // A second repository on the target path creates the schema there if the file is
            // missing, and Add copies the set under the given username. The target assigns its own
            // ids, so in a new file the copied set gets id 1 whatever its source id was.
            var selsetrep = new SqliteSelectsetRepository(filepath);
            selsetrep.Add(username, selset);

            return fi;
        }

        public FileInfo ExportToXlsx(String username, int id, String filepath = null)
        {
            filepath = filepath ?? Path.GetTempFileName() + ".xlsx";

            var selset = Get(username,id);
            return ExportToXlsx(username, selset, filepath);


        }

        public FileInfo ExportToXlsx(String username, SelectsetModel selset, String filepath = null)
        {
            filepath = filepath ?? Path.GetTempFileName() + ".xlsx";
            var fi = new FileInfo(filepath);
            Export.ToXlsx(selset.ToDataSet().Tables, fi.FullName, true, XlsxExportOptions.Default);
            return fi;
        }


        #region private
        /// <summary>
        /// last_insert_rowid() reports the rowid of the most recent insert on the same connection,
        /// so it only gives the new id when it runs right after the insert in the same batch.
        /// </summary>
        private KeyValuePair<String, SQLiteParameter[]> getLastInsertedIdSql()
        {
            var sql = @"select last_insert_rowid() as last_insert_rowid";
            var parameters = new List<SQLiteParameter>();
            return new KeyValuePair<string,SQLiteParameter[]>(sql,parameters.ToArray());
        }

        private KeyValuePair<String, SQLiteParameter[]> getInsertSelectsetSql(String username, SelectsetModel selset)
        {
            var sql = @"insert into selectset (username,name,description) values (@username,@name,@description)";
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@username", DbType.String, username));
            parameters.Add(SqliteDbUtility.CreateInputParam("@name", DbType.String, selset.Name));
            parameters.Add(SqliteDbUtility.CreateInputParam("@description", DbType.String, selset.Description));
            return new KeyValuePair<string, SQLiteParameter[]>(sql,parameters.ToArray());
        }

        /// <summary>
        /// The insert and the rowid query run as one transaction so the rowid query directly
        /// follows the insert. tables[1] is the result of the second command, and its single cell
        /// is the new set id.
        /// </summary>
        private int insertSelectset(String username, SelectsetModel selset)
        {
            var tasks = new List<KeyValuePair<string, SQLiteParameter[]>>();
            tasks.Add(getInsertSelectsetSql(username, selset));
            tasks.Add(getLastInsertedIdSql());
            var tables = SqliteDbUtility.ExecuteSqlTransaction(this.Connection, CommandTimeout, tasks);

            return DbUtility.Convert.ToInt32(tables[1].Rows[0][0]); //insert_selectset & last_inserted_id
        }

        private KeyValuePair<String, SQLiteParameter[]> getInsertLayerSql(String username, int selectsetId, DataResultModel data)
        {
            var sql = @"insert into selectset_layer (mapresourcename,layername,srsdefinition,selectset_id) values (@mapresourcename,@layername,@srsdefinition,@selectset_id)";
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@mapresourcename", DbType.String, data.MapResourceName));
            parameters.Add(SqliteDbUtility.CreateInputParam("@layername", DbType.String, data.LayerName));
            parameters.Add(SqliteDbUtility.CreateInputParam("@srsdefinition", DbType.String, data.SrsDefinition));
            parameters.Add(SqliteDbUtility.CreateInputParam("@selectset_id", DbType.Int32, selectsetId));
            return new KeyValuePair<string, SQLiteParameter[]>(sql,parameters.ToArray());
        }

        /// <summary>
        /// Follows the same two-command pattern as insertSelectset and returns the new
        /// selectset_layer id, which insertFeatures needs as the foreign key.
        /// </summary>
        private int insertLayer(String username, int selectsetId, DataResultModel resultmodel)
        {
            var tasks = new List<KeyValuePair<string, SQLiteParameter[]>>();
            tasks.Add(getInsertLayerSql(username, selectsetId, resultmodel));
            tasks.Add(getLastInsertedIdSql());
            var tables = SqliteDbUtility.ExecuteSqlTransaction(this.Connection, CommandTimeout, tasks);

            return DbUtility.Convert.ToInt32(tables[1].Rows[0][0]); //insert_layer & last_inserted_id
        }

        /// <summary>
        /// Builds one parameterized insert per feature. The attributes and ids dictionaries are
        /// stored as text through Serialize. Geometry goes in as given, or through GeomFromText
        /// when the flag is set. An empty feature list yields an empty batch.
        /// </summary>
        private List<KeyValuePair<String, SQLiteParameter[]>> getInsertFeaturesSql(String username, int selectset_layer_id, List<MapFeatureModel> features)
        {
            var tasks = new List<KeyValuePair<String, SQLiteParameter[]>>();

            foreach (var feature in features)
            {
                var sql = String.Empty;
                if (useSpatialite)
                {
                    sql = @"insert into selectset_features (geometry,attributes,ids,fguid,selectset_layer_id) values (GeomFromText(@geometry),@attributes,@ids,@fguid,@selectset_layer_id)";
                }
                else
                {
                    sql = @"insert into selectset_features (geometry,attributes,ids,fguid,selectset_layer_id) values (@geometry,@attributes,@ids,@fguid,@selectset_layer_id)";
                }
                var parameters = new List<SQLiteParameter>();
                parameters.Add(SqliteDbUtility.CreateInputParam("@geometry", DbType.String, feature.Geometry));
                parameters.Add(SqliteDbUtility.CreateInputParam("@attributes", DbType.String, Serialize(feature.Attributes)));
                parameters.Add(SqliteDbUtility.CreateInputParam("@ids", DbType.String, Serialize(feature.IDs)));
                parameters.Add(SqliteDbUtility.CreateInputParam("@fguid", DbType.String, feature.FGuid));
                parameters.Add(SqliteDbUtility.CreateInputParam("@selectset_layer_id", DbType.Int32, selectset_layer_id));
                tasks.Add(new KeyValuePair<string, SQLiteParameter[]>(sql,parameters.ToArray()));
            }

            return tasks;
        }

        /// <summary>
        /// All features of one layer are written in a single transaction, so a failure stores none
        /// of that layer's features before Add deletes the set.
        /// </summary>
        private void insertFeatures(String username, int selectset_layer_id, List<MapFeatureModel> features)
        {
            var tasks = new List<KeyValuePair<string, SQLiteParameter[]>>();
            tasks.AddRange(getInsertFeaturesSql(username, selectset_layer_id, features));
            SqliteDbUtility.ExecuteSqlTransaction(this.Connection, CommandTimeout, tasks);

        }


        /// <summary>
        /// Returns only the set rows, without layers or features; Data stays as a new
        /// SelectsetModel leaves it. An unknown username yields an empty list.
        /// </summary>
        private List<SelectsetModel> getSelectsets(String username)
        {
            var sql = @"select * from selectset where username = @username order by id";

            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@username", DbType.String, username));
            var ds = SqliteDbUtility.ExecuteSql(this.Connection, CommandTimeout, sql, parameters, false);
            var selsets = new List<SelectsetModel>();
            // The table-count guard returns the empty list if ExecuteSql brings back no table at
            // all.
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    var selset = new SelectsetModel();
                    fillObject(selset, dr);
                    selsets.Add(selset);
                }
            }
            return selsets;
        }

        /// <summary>
        /// Runs the set, layer and feature queries together, then nests the rows. Each layer row
        /// becomes a DataResultModel and receives the feature rows whose selectset_layer_id equals
        /// its id.
        /// </summary>
        private SelectsetModel getSelectset(String username, int id)
        {
            var cmds = new List<KeyValuePair<string, SQLiteParameter[]>>();
            cmds.Add(getSelectSelectsetSql(username,id));
            cmds.Add(getSelectLayerSql(id));
            cmds.Add(getSelectFeaturesSql(id));
            // Only the set query checks username; the layer and feature queries filter by set id
            // alone. If the set belongs to someone else, the 404 below stops the method before
            // those rows are used.
            var tables = SqliteDbUtility.ExecuteSqlTransaction(Connection, CommandTimeout, cmds);

            var selset = new SelectsetModel();
            // No set matches the username and id: not found.
            if (tables[0].Rows.Count == 0) throw new System.Web.HttpException(404, "selectset not found");
            fillObject(selset, tables[0].Rows[0]);
            foreach (DataRow drLayer in tables[1].Rows)
            {
                var layer = new DataResultModel();
                fillObject(layer, drLayer);
                selset.Data.Add(layer);
                // DataTable.Select filters the feature table already loaded in memory. The layer
                // id is concatenated into the filter expression, so id 7 gives selectset_layer_id
                // = 7.
                foreach (DataRow drFeature in tables[2].Select("selectset_layer_id = " + drLayer["id"]))
                {
                    // Every ',)' in the geometry text is replaced by ')', so 'POINT(1 2,)' becomes
                    // 'POINT(1 2)'. Attributes and ids are turned back into string-keyed
                    // dictionaries through DeSerialize.
                    var feature = new MapFeatureModel()
                    {
                        Attributes = DeSerialize(drFeature["attributes"] as String, typeof(Dictionary<string,object>)) as Dictionary<String,object>,
                        IDs = DeSerialize(drFeature["ids"] as String, typeof(Dictionary<string,object>)) as Dictionary<String,object>,
                        Geometry = DbUtility.Convert.ToString(drFeature["geometry"]).Replace(",)", ")"),
                        FGuid = DbUtility.Convert.ToString(drFeature["fguid"])
                    };
                    layer.Results.Add(feature);
                }
            }
            return selset;
        }

        private KeyValuePair<String, SQLiteParameter[]> getSelectSelectsetSql(String username, int id)
        {
            var sql = @"select * from selectset where username = @username and id = @id";
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@username", DbType.String, username));
            parameters.Add(SqliteDbUtility.CreateInputParam("@id", DbType.Int32, id));

            return new KeyValuePair<string, SQLiteParameter[]>(sql, parameters.ToArray());
        }

        private KeyValuePair<String, SQLiteParameter[]> getSelectLayerSql(int selectsetId)
        {
            var sql = @"select * from selectset_layer where selectset_id = @selectset_id";
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@selectset_id", DbType.Int32, selectsetId));

            return new KeyValuePair<string, SQLiteParameter[]>(sql, parameters.ToArray());
        }

        /// <summary>
        /// Joins features to layers so one query returns the features of every layer in the set.
        /// Both branches alias the geometry as geometry, using AsText when the flag is set, so
        /// getSelectset reads the same column name either way.
        /// </summary>
        private KeyValuePair<String, SQLiteParameter[]> getSelectFeaturesSql(int selectset_id)
        {
            var sql = String.Empty;
            if (useSpatialite)
            {
                sql = @"select F.attributes, F.ids, F.fguid, F.selectset_layer_id, AsText(F.Geometry) as geometry from selectset_features as F, selectset_layer as L where F.selectset_layer_id = L.id and L.selectset_id = @selectset_id";
            }
            else
            {
                sql = @"select F.attributes, F.ids, F.fguid, F.selectset_layer_id, F.Geometry as geometry from selectset_features as F, selectset_layer as L where F.selectset_layer_id = L.id and L.selectset_id = @selectset_id";
            }
            var parameters = new List<SQLiteParameter>();
            parameters.Add(SqliteDbUtility.CreateInputParam("@selectset_id", DbType.Int32, selectset_id));


            return new KeyValuePair<string, SQLiteParameter[]>(sql,parameters.ToArray());
        }
        #endregion private
    }
}

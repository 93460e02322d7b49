/*
 * Serves a simple thematic search over an OLE DB source. The Query action passes the thema,
 * kategorie and suchbegriff request values to the database function FN_SS_SEARCH and returns
 * either a layer name with a definition query or a message. The Suggestion action lists THEMA or
 * KATEGORIE values from the V_SS_SEARCH view. Connection string, name and timeout live in static
 * fields that Initialize sets and that every controller instance shares. Each action creates its
 * own OleDbConnection, and the suggestion path closes it through createSuggestionModel.
 */
using quaneLin.Core3.Data.OleDbHelpers;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.QueryBase.Models;
using quanelin.Core3.Web.Providers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.Extension.QuerySimpleSearch
{
    using QueryBase.Utilities;
    public class QuerySimpleSearchController : MapResourceExtensionController
    {
        /// <summary>
        /// These static config fields stay null or zero until Initialize runs. After that they hold
        /// the same values for every instance.
        /// </summary>
        private static String configName;
        public override String Name
        {
            get { return configName; }
        }

        private static String configConnectionString;
        public String ConnectionString
        {
            get { return configConnectionString; }
        }

        private static int configConnectionTimeout;
        public int ConnectionTimeout
        {
            get { return configConnectionTimeout; }
        }

        /// <summary>
        /// Needs to run before any request, since the properties only return what it stores. The
        /// timeout is read from commandTimeout with 30 as the default, and the connection string
        /// comes from the same config collection.
        /// </summary>
        public static void Initialize(String name, NameValueCollection config)
        {
            configName = name;
            configConnectionString = ConfigUtility.GetConnectionString(config);
            configConnectionTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
            ConfigUtility.ClearAndCheckConfig(config, new String[] { "commandTimeout", "connectionString", "connectionStringName", "enabled" });
        }

        protected override void fillRoutes()
        {
            // The name is the runtime type name with "Controller" removed, for example
            // QuerySimpleSearch here, so a subclass routes under its own name.
            String controllerName = this.GetType().Name.Replace("Controller", "");

            // The four routes map ".json" to Query with format json and the empty path to Query as
            // html. They map "/THEMEN.json" to Suggestion with fieldname THEMEN, and "/THEMEN" to
            // Suggestion as html.
            this.routes.Add(new ExtensionRoute(".{format}", new { controller = controllerName, action = "Query" }));
            this.routes.Add(new ExtensionRoute("", new { controller = controllerName, action = "Query", format = "html" }));
            this.routes.Add(new ExtensionRoute("/{fieldname}.{format}", new { controller = controllerName, action = "Suggestion" }));
            this.routes.Add(new ExtensionRoute("/{fieldname}", new { controller = controllerName, action = "Suggestion", format = "html" }));

        }

        /// <summary>
        /// Request.Params merges query string, form, cookie and server variables, so the search
        /// values can arrive through any of them.
        /// </summary>
        public virtual ActionResult Query(String applicationname, String mapresourcename, String format)
        {
            return getQuery(this.Request.Params, format);
        }

        public virtual ActionResult Suggestion(String applicationname, String mapresourcename, String fieldname, String format)
        {
            return this.ModelToView(format, getSuggestion(fieldname, this.Request.Params));
        }





        protected SuggestionModel getSuggestion(String fieldname, NameValueCollection parameters)
        {
            BraleviaController.log.DebugFormat("get suggestion: fieldname:{0},parameters:{1}", fieldname, parameters2string(parameters));
            // Field names match case-sensitively. Only THEMEN and KATEGORIEN are known, and
            // anything else throws a plain Exception. KATEGORIEN also reads the thema parameter.
            switch (fieldname)
            {
                case "THEMEN":
                    return getSuggestionTHEMEN(parameters["mapresourcenames"]);
                case "KATEGORIEN":
                    return getSuggestionKATEGORIEN(parameters["mapresourcenames"], parameters["thema"]);
                default:
                    throw new Exception("Field not found");
            }
        }

        private SuggestionModel getSuggestionTHEMEN(String mapresourcenames)
        {

            var connection = new OleDbConnection(ConnectionString);

            try
            {
                // The LIKE pattern becomes '%name;%', so the name a matches a MAPRESOURCENAMES
                // value such as 'x;a;b;'. distinct drops repeated themes.
                var cmd = @"select distinct THEMA from V_SS_SEARCH where MAPRESOURCENAMES like '%' || ? || ';%'";
                var parameters = new List<OleDbParameter>();
                parameters.Add(OleDbUtility.CreateInputParam(@"Mapresourcenames", System.Data.OleDb.OleDbType.VarWChar, mapresourcenames));
                return createSuggestionModel(connection, cmd, parameters);
            }
            catch
            {
                throw;
            }
        }

        private SuggestionModel getSuggestionKATEGORIEN(String mapresourcenames, String thema)
        {
            var connection = new OleDbConnection(ConnectionString);

            try
            {
                // OLE DB binds ? markers by position, so Thema must be added before
                // Mapresourcenames to match the order in the SQL.
                var cmd = @"select KATEGORIE from  V_SS_SEARCH where  THEMA = ? and MAPRESOURCENAMES like '%' || ? || ';%'";
                var parameters = new List<OleDbParameter>();
                parameters.Add(OleDbUtility.CreateInputParam(@"Thema", System.Data.OleDb.OleDbType.VarWChar, thema));
                parameters.Add(OleDbUtility.CreateInputParam(@"Mapresourcenames", System.Data.OleDb.OleDbType.VarWChar, mapresourcenames));
                return createSuggestionModel(connection, cmd, parameters);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// FN_SS_SEARCH returns one string that is split on ';'. The first part is a layer name and
        /// the second its definition query, unless the first part is MESSAGE, in which case the
        /// second part is message text. For example 'MESSAGE;text' gives a MessageModel and
        /// 'L1;ID=5' gives a DefinitionQueryModel.
        /// </summary>
        protected ActionResult getQuery(NameValueCollection parameters, string format)
        {
            String thema = parameters["thema"];
            String kategorie = parameters["kategorie"];
            String suchbegriff = parameters["suchbegriff"];

            var connection = new OleDbConnection(ConnectionString);

            try
            {                
                var cmd = @"
                    select 
                        FN_SS_SEARCH(?, ?, ?) 
                    from DUAL
                ";
                var param = new List<OleDbParameter>();
                // These three values are bound as VarChar, in the order of the three ? markers in
                // the SQL.
                param.Add(OleDbUtility.CreateInputParam(@"Thema", OleDbType.VarChar, thema));
                param.Add(OleDbUtility.CreateInputParam(@"Kategorie", OleDbType.VarChar, kategorie));
                param.Add(OleDbUtility.CreateInputParam(@"Suchbegriff", OleDbType.VarChar, suchbegriff));

                var result = (((OleDbUtility.ExecuteSql(connection, ConnectionTimeout, cmd, param)).Tables[0].Rows[0][0] as String).Split(new Char[] { ';' }));
                var layername = result[0];
                var definitionquery = result[1];

                if (layername == "MESSAGE")
                {
                    return this.ModelToView(format, new MessageModel() { Message = definitionquery });
                }
                return this.ModelToView(format, new DefinitionQueryModel() { DefinitionQuery = definitionquery, LayerName = layername });

            }
            catch
            {
                throw;
            }
        }

      

        /// <summary>
        /// Turns each row into one suggestion: column 0 is the display value, and every further
        /// column goes into a dictionary under its column name. Nested finally blocks close the
        /// reader first and then the connection, whether or not the read throws.
        /// </summary>
        protected SuggestionModel createSuggestionModel(System.Data.Common.DbConnection connection, System.Data.Common.DbCommand cmd)
        {
            var m = new SuggestionModel();
            try
            {
                try
                {
                    System.Data.Common.DbDataReader dbreader = null;
                    try
                    {
                        connection.Open();
                        dbreader = cmd.ExecuteReader();
                        while (dbreader.Read())
                        {

                            Dictionary<string, object> ids = new Dictionary<string, object>();
                            for (int i = 1; i < dbreader.FieldCount; i++)
                            {
                                ids.Add(dbreader.GetName(i), dbreader[i]);
                            }

                            var displayvalue = dbreader[0];

                            m.Add(new SuggestionModelItem(displayvalue, ids));
                        }
                    }

                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        if (dbreader != null)
                        {
                            dbreader.Close();
                        }
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            catch
            {
                throw;
            }
            return m;
        }

        /// <summary>
        /// Maps rows the same way as the overload above. Here OleDbUtility.ExecuteSqlReader runs
        /// the query with the configured timeout, and the finally block cleans up the reader and
        /// then the connection.
        /// </summary>
        protected SuggestionModel createSuggestionModel(OleDbConnection connection, String query, List<OleDbParameter> parameters)
        {
            var m = new SuggestionModel();

            DbDataReader dbreader = null;
            try
            {

                dbreader = OleDbUtility.ExecuteSqlReader(connection, ConnectionTimeout, query, parameters);
                while (dbreader.Read())
                {

                    Dictionary<string, object> ids = new Dictionary<string, object>();
                    // Starting at index 1 keeps column 0 out of the dictionary. A single-column
                    // query, like the THEMEN one, gives each item an empty dictionary. Two columns
                    // with the same name make Dictionary.Add throw.
                    for (int i = 1; i < dbreader.FieldCount; i++)
                    {
                        ids.Add(dbreader.GetName(i), dbreader[i]);
                    }

                    var displayvalue = dbreader[0];

                    m.Add(new SuggestionModelItem(displayvalue, ids));
                }

                return m;
            }
            finally
            {
                OleDbUtility.CleanUpConnection(dbreader);
                OleDbUtility.CleanUpConnection(connection);
            }
        }

        /// <summary>
        /// Builds a "key=value;" string for the debug log. For example, thema=A and kategorie=B
        /// give "thema=A;kategorie=B;", and a collection with no keys gives an empty string.
        /// </summary>
        private String parameters2string(NameValueCollection parameters)
        {
            String result = String.Empty;
            foreach (String k in parameters.AllKeys)
            {
                result += String.Format("{0}={1};", k, parameters[k]);
            }
            return result;
        }


    }
}

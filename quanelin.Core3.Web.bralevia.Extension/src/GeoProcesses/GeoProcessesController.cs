/*
 * Lists the geoprocesses configured for an application, shows one of them, and runs one with
 * values posted in a form. The process collection is read from the extension configuration each
 * time, filtered by the user's roles when role management is on. To run a process, its declared
 * input parameters are turned into typed values from the form, the process is called, and a
 * DataTable or DefinitionQuery result is wrapped in a model for ModelToView. The internal Gp*Model
 * classes at the end are the shapes sent back to describe a process and its parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.GeoProcesses.Metadata;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.Extension.GeoProcesses
{
    public class GeoProcessesController : ApplicationExtensionController
    {
        #region Initialize
        /// <summary>
        /// Static, so it is shared by all controller instances. Initialize overwrites it and Name
        /// returns it, which means the last Initialize call decides the extension name.
        /// </summary>
        private static string name = "geoprocesses";
        public static void Initialize(string name, NameValueCollection config)
        {
            GeoProcessesController.name = name;
        }
        #endregion
        #region Routes
        /// <summary>
        /// Removing "Controller" from the type name gives "GeoProcesses" as the controller value.
        /// The {gpname} segment supplies the process name to GeoProcess and GeoProcessDoProcess.
        /// </summary>
        protected override void fillRoutes()
        {
            var classname = GetType().Name.Replace("Controller", "");

            // Index
            routes.Add(new ExtensionRoute(".{format}", new { controller = classname, action = "GeoProcessesIndex" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"", new { controller = classname, action = "GeoProcessesIndex", format = "html" }));

            // GeoProcess
            routes.Add(new ExtensionRoute(@"/{gpname}.{format}", new { controller = classname, action = "GeoProcess" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"/{gpname}", new { controller = classname, action = "GeoProcess", format = "html" }));

            // GeoProcess DoProcess
            routes.Add(new ExtensionRoute(@"/{gpname}/process.{format}", new { controller = classname, action = "GeoProcessDoProcess" })); //format = xml|json
            routes.Add(new ExtensionRoute(@"/{gpname}/process", new { controller = classname, action = "GeoProcessDoProcess", format = "html" }));
        }
        #endregion

        #region override
        public override string Name
        {
            get
            {
                return name;
            }
        }
        #endregion

        #region private
        /// <summary>
        /// When role management is on, the current user's roles are passed so the configuration
        /// lookup can filter by them. Otherwise the lookup is made without roles. The result is
        /// cast to GpProcessCollection with "as".
        /// </summary>
        private GpProcessCollection getGeoProcesses(string applicationname)
        {
            if (Roles.Enabled)
            {
                var roles = Roles.GetRolesForUser(HttpContext.User.Identity.Name);
                return MetadataService.GetExtensionConfig(GeoProcessesExtensionSettings.ExtensionName, applicationname, roles) as GpProcessCollection;
            }
            else
            {
                return MetadataService.GetExtensionConfig(GeoProcessesExtensionSettings.ExtensionName, applicationname) as GpProcessCollection;
            }
        }
        #endregion

        #region Actions
        public ActionResult GeoProcessesIndex(string applicationname, string format)
        {
            var gps = getGeoProcesses(applicationname);

            // Turns each configured process into a GpProcessModel, so the index lists names,
            // descriptions and parameter descriptions but not the process objects.
            return ModelToView(format, gps.Select(GpProcessModel.FromGpProcess).ToList());
        }
        public ActionResult GeoProcess(string applicationname, string gpname, string format)
        {
            var gps = getGeoProcesses(applicationname);

            // An unknown name throws ArgumentException, and the process is not looked up.
            if (!gps.Contains(gpname))
            {
                throw new ArgumentException("GP Process '" + gpname + "' does not exist.", "gpname");
            }
            var gp = gps[gpname];

            return ModelToView(format, GpProcessModel.FromGpProcess(gp));
        }
        /// <summary>
        /// Only POST reaches this action. ValidateInput(false) turns off ASP.NET request validation
        /// here, so form fields carrying JSON or WKT text are not rejected for markup-like
        /// characters.
        /// </summary>
        [HttpPost, ValidateInput(false)]
        public ActionResult GeoProcessDoProcess(string applicationname, string gpname, string format)
        {
            var gps = getGeoProcesses(applicationname);

            if (!gps.Contains(gpname))
            {
                throw new ArgumentException("GP Process '" + gpname + "' does not exist.", "gpname");
            }
            var gp = gps[gpname];

            // Parameters must be read and typed before Process is called. A missing or badly
            // formed field throws at this step, so the process never runs with partial input.
            var param = GetInputParams(gp, Request.Form);
            var result = gp.Process(param);

            object model;
            // A DataTable result is wrapped with its geometry cells turned into text. A
            // DefinitionQuery becomes a one-item list of DefinitionQueryModel. Any other result
            // type throws.
            if (result is DataTable)
            {
                model = new DataTableModel(result as DataTable);
                GeometryTypeToWkt(model as DataTableModel);
            }
            else if (result is DefinitionQuery)
            {
                var def = result as DefinitionQuery;
                model = new List<DefinitionQueryModel>() { new DefinitionQueryModel() {
                    MapResourceName=def.MapResourceName,
                    LayerName=def.LayerName,
                    DefinitionQuery=def.Query
                    }
                };
            }
            else
            {
                throw new Exception("GpProccess Resulttype " + result.GetType()?.ToString() + " is not supported.");
            }

            return ModelToView(format, model);
        }
        /// <summary>
        /// Goes through the process's declared parameters in order and builds a dictionary keyed by
        /// parameter name. Form fields that are not declared are ignored. If two parameters share a
        /// name, Dictionary.Add throws.
        /// </summary>
        private Dictionary<string, object> GetInputParams(GpProcess gp, NameValueCollection rawvalues)
        {
            var param = new Dictionary<string, object>();

            foreach (var gparam in gp.InputParams)
            {
                // A "user" parameter gets the current identity and is never read from the form, so
                // a client cannot supply it.
                if (gparam.ParamType == "user")
                {
                    param.Add(gparam.Name, User.Identity);
                    continue;
                }
                // AllKeys.Contains compares exactly and with case, so the form field name must
                // match the parameter name character for character.
                if (!rawvalues.AllKeys.Contains(gparam.Name))
                {
                    throw new Exception("Missing input parameter '" + gparam.Name + "'.");
                }
                var value = rawvalues[gparam.Name];

                if (gparam.ParamType == "string")
                {
                    // Trim removes all leading and trailing double quotes, so "\"abc\"" becomes
                    // abc and "\"\"x\"" becomes x.
                    value = value.Trim("\"".ToCharArray());
                    param.Add(gparam.Name, value);
                }
                else if (gparam.ParamType == "integer")
                {
                    value = value.Trim("\"".ToCharArray());
                    // int.Parse uses the current culture and throws on text that is not a number
                    // or lies outside the Int32 range, for example "3000000000".
                    param.Add(gparam.Name, int.Parse(value));
                }
                else if (gparam.ParamType == "feature")
                {
                    var feature = JsonSerializer.DeserializeFeature(value);
                    // A single feature is wrapped in a one-element MapFeature array before it goes
                    // to the process.
                    param.Add(gparam.Name, new MapFeature[] { feature });
                }
                else if (gparam.ParamType == "featurelist")
                {
                    var features = JsonSerializer.DeserializeFeatureList(value);
                    param.Add(gparam.Name, features);
                }
                else if (gparam.ParamType == "geometry")
                {
                    // Quotes around the WKT are removed first, so "\"POINT (1 2)\"" is parsed as
                    // POINT (1 2).
                    var geometry = WktSerializer.Deserialize(value.Trim("\"".ToCharArray()));
                    param.Add(gparam.Name, geometry);
                }
                else
                {
                    // Any parameter type not handled above stops the whole request.
                    throw new Exception("Parameter Type '" + gparam.ParamType + "' is not supported.");
                }
            }

            return param;
        }
        /// <summary>
        /// Replaces each NetTopologySuite geometry cell with its ToString value, which is WKT, so
        /// the serializers get plain strings. Other values, including nulls, are left as they are.
        /// </summary>
        private void GeometryTypeToWkt(DataTableModel model)
        {
            // transform geometry values to wkt strings
            foreach (DataRowModel row in model.Rows)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    if (row[i] != null &&
                        row[i] is NetTopologySuite.Geometries.Geometry)
                    {
                        row[i] = row[i].ToString();
                    }
                }
            }
        }
        #endregion
    }

    #region internal gpmodel
    /// <summary>
    /// Describes a process for clients: its name, its description and one entry per input
    /// parameter.
    /// </summary>
    class GpProcessModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public System.Collections.Generic.List<GpInputParamModel> InputParams { get; set; }
        public static GpProcessModel FromGpProcess(GpProcess gp)
        {
            var gpmodel = new GpProcessModel()
            {
                Name = gp.Name,
                Description = gp.Description,
                InputParams = new System.Collections.Generic.List<GpInputParamModel>()
            };
            foreach (var param in gp.InputParams)
            {
                // Geometry parameters add their allowed geometry types as a string. Feature-list
                // parameters add their layers, grouped by map resource. All other parameters keep
                // only name, title and type.
                if (param is GpGeometryInputParam)
                {
                    var g = ((GpGeometryInputParam)param);
                    gpmodel.InputParams.Add(new GpGeometryInputParamModel()
                    {
                        Name = param.Name,
                        Title = param.Title,
                        ParamType = param.ParamType,
                        GeometryTypes = g.GeometryTypes.ToString()
                    });
                }
                else if (param is GpFeatureListInputParam)
                {
                    var fl = ((GpFeatureListInputParam)param);
                    gpmodel.InputParams.Add(new GpFeaturelistInputParamModel()
                    {
                        Name = param.Name,
                        Title = param.Title,
                        ParamType = param.ParamType,
                        Layers = getLayerInfoModel(fl.Layers)
                    });
                }
                else
                {
                    gpmodel.InputParams.Add(new GpInputParamModel()
                    {
                        Name = param.Name,
                        Title = param.Title,
                        ParamType = param.ParamType
                    });
                }
            }
            return gpmodel;
        }

        /// <summary>
        /// Builds one entry per map resource key. Resources whose layer array is empty are left
        /// out, so {"a": [], "b": [L1]} yields only b.
        /// </summary>
        private static System.Collections.Generic.List<GpLayerInfoModel> getLayerInfoModel(System.Collections.Generic.Dictionary<string, ILayerInfo[]> layers)
        {
            var models = new System.Collections.Generic.List<GpLayerInfoModel>();
            foreach (var mapresname in layers.Keys)
            {
                var model = getLayerInfoModel(mapresname, layers[mapresname]);
                if (model.LayerNames.Length > 0)
                {
                    models.Add(model);
                }
            }

            return models;
        }
        private static GpLayerInfoModel getLayerInfoModel(string mrname, System.Collections.Generic.IEnumerable<ILayerInfo> layers)
        {
            // The list is sized to the number of layers up front and then filled with each layer's
            // name, in the input order.
            var list = new System.Collections.Generic.List<string>(layers.Count());
            foreach (var layer in layers)
            {
                list.Add(layer.Name);
            }
            return new GpLayerInfoModel() { MapResourceName = mrname, LayerNames = list.ToArray() };
        }
    }
    class GpInputParamModel
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string ParamType { get; set; }
    }
    class GpGeometryInputParamModel : GpInputParamModel
    {
        public string GeometryTypes { get; set; }
    }
    class GpFeaturelistInputParamModel : GpInputParamModel
    {
        public System.Collections.Generic.List<GpLayerInfoModel> Layers { get; set; }
    }
    /// <summary>
    /// A struct, so each copy in a Layers list holds its own map resource name and its own
    /// reference to the layer name array.
    /// </summary>
    struct GpLayerInfoModel
    {
        public string MapResourceName { get; set; }

        public string[] LayerNames { get; set; }
    }
    #endregion
}

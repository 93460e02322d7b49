using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Class storing the necessary information to run a Geoprocessing
    /// Service
    /// </summary>
    public class GpProcess
    {
        private IGpResource GpResource;
        private Type GpResourceReturnType;

        public string Name { get; set; }
        public string Description { get; set; }
        public Type DefaultOutType { get; set; }

        public List<GpInputParam> InputParams { get; private set; }
        public List<GpProcessParam> ProcessParams { get; private set; }

        /// <summary>
        /// Intializes a new instance of GpProcess.
        /// </summary>
        /// <param name="gpresource">A resource identifier.</param>
        /// <param name="gpResourceReturnType">The Type the GP result should be return with.</param>
        public GpProcess(IGpResource gpresource, Type gpResourceReturnType)
        {
            if (gpresource == null)
            {
                throw new ArgumentNullException("gpresource");
            }
            if (gpResourceReturnType == null)
            {
                throw new ArgumentNullException("gpResourceReturnType");
            }

            GpResource = gpresource;
            GpResourceReturnType = gpResourceReturnType;
            ProcessParams = new List<GpProcessParam>();
            InputParams = new List<GpInputParam>();
            DefaultOutType = typeof(System.Data.DataTable);
        }

        /// <summary>
        /// Run the GP with the given input values and return the specified
        /// Type.
        /// </summary>
        /// <param name="outtype">The Type the GP should be returned with.</param>
        /// <param name="inputvalues">The input values bound to the GP.</param>
        /// <returns>Result of specified Type.</returns>
        public object Process(Type outtype, Dictionary<string, object> inputvalues)
        {
            if (GpResource == null)
            {
                throw new InvalidOperationException(
                    @"GpResource is null");
            }
            if (GpResourceReturnType == null)
            {
                throw new InvalidOperationException(
                    @"GpResourceReturnType is null");
            }

            //Clone the InputParams and bind values to them
            var inputparams = new List<GpInputParam>();
            // Only parameters given in inputvalues are cloned and bound; a process parameter whose
            // input is missing throws in Bind below.
            foreach (var inputparamname in inputvalues.Keys)
            {
                var p = this.InputParams.Where(
                    delegate(GpInputParam param)
                    {
                        return param.Name == inputparamname;
                    }).FirstOrDefault();

                if (p == null)
                {
                    throw new ArgumentException(
                        @"Inputparam with Name '" + inputparamname + @"' is invalid.");
                }

                // Cloning keeps the configured InputParams unbound, so concurrent or repeated
                // calls do not share bound values.
                var c = (GpInputParam) p.Clone();
                c.Bind(inputvalues[inputparamname]);

                inputparams.Add(c);
            }

            // Clone the ProcessParams and bind InputParams to them
            var processParams = new List<GpProcessParam>();
            foreach (var processparam in ProcessParams)
            {
                // Process parameters are cloned too, so binding them never changes the stored
                // definitions.
                var p = (GpProcessParam) processparam.Clone();
                p.Bind(inputparams);
                processParams.Add(p);
            }

            var res = GpResource.Process(processParams, GpResourceReturnType);
            return this.ConvertResult(res, outtype);
        }

        /// <summary>
        /// Run the GP with the expected input values and return the specified
        /// Type.
        /// </summary>
        /// <param name="outtype">The Type the GP should be returned with.</param>
        /// <returns>Result of specified Type.</returns>
        public object Process(Type outtype)
        {
            if (GpResource == null)
            {
                throw new InvalidOperationException(
                    @"GpResource is null");
            }
            if (GpResourceReturnType == null)
            {
                throw new InvalidOperationException(
                    @"GpResourceReturnType is null");
            }

            //Clone the InputParams
            var inputparams = new List<GpInputParam>();
            // No values are bound here; the clones keep whatever values the configured parameters
            // already hold.
            foreach (var inputparam in InputParams)
            {
                var p = (GpInputParam)inputparam.Clone();
                inputparams.Add(p);
            }

            // Clone the ProcessParams and bind InputParams to them
            var processParams = new List<GpProcessParam>();
            foreach (var processparam in ProcessParams)
            {
                var p = (GpProcessParam)processparam.Clone();
                p.Bind(inputparams);
                processParams.Add(p);
            }

            var res = GpResource.Process(processParams, GpResourceReturnType);
            return this.ConvertResult(res, outtype);
        }

        public object Process(Dictionary<string, object> inputvalues)
        {
            return Process(DefaultOutType, inputvalues);
        }

        public object Process()
        {
            return Process(DefaultOutType);
        }

        private object ConvertResult(object result, Type outtype)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // The result must be exactly a DataTable; a subclass of DataTable is not converted.
            if (outtype == typeof(System.Data.DataTable) 
                && result.GetType() == typeof(System.Data.DataTable))
            {
                return result;
            }
            else if (outtype == typeof(DefinitionQuery)
                && result.GetType() == typeof(System.Data.DataTable))
            {
                var table = result as System.Data.DataTable;

                // The first row supplies the columns "mr", "layername" and "def"; a non-string
                // cell becomes null. An empty table gives an empty DefinitionQuery.
                if (table.Rows.Count > 0)
                {
                    var definitionQuery = new DefinitionQuery();
                    definitionQuery.MapResourceName = table.Rows[0]["mr"] as string;
                    definitionQuery.LayerName = table.Rows[0]["layername"] as string;
                    definitionQuery.Query = table.Rows[0]["def"] as string;

                    return definitionQuery;
                }
                return new DefinitionQuery();
            }

            throw new InvalidOperationException(
                @"Cannot convert '" + result.GetType() + @"' to '" + outtype.ToString() + @"'.");
        }

    }
}

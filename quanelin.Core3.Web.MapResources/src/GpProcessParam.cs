using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using System.Text.RegularExpressions;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    ///  A Parameter for an 'IGpResource'
    /// </summary>
    public class GpProcessParam:ICloneable
    {
        private GpInputParam inputparam;
        private string name;

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// The Formatstring to generate a value from the bound GpInputParam.
        /// </summary>
        public string Formatstring { get; private set; }

        /// <summary>
        /// The Type the generated value should have.
        /// </summary>
        public GpProcessParamType ParamType { get; private set; }
        
        public GpProcessParam(string name, string formatstring, GpProcessParamType type)
        {
            this.name = name;
            this.ParamType = type;
            this.Formatstring = formatstring;
        }

        /// <summary>
        /// Bind a GpInputParam to this GpProcessParam.
        /// </summary>
        /// <param name="inputparam">The GpInputParam to bind.</param>
        public void Bind(GpInputParam inputparam)
        {
            if (inputparam == null)
            {
                throw new ArgumentNullException("inputparam");
            }

            this.inputparam = inputparam;
        }

        /// <summary>
        /// Bind a GpInputParam from a list of GpInputParams to this GpProcessParam.
        /// </summary>
        /// <param name="inputparams">The GpInputParams to choose from.</param>
        public void Bind(IEnumerable<GpInputParam> inputparams)
        {
            string paramname = GetInputParamNameInFormatstring(this.Formatstring);
            if (String.IsNullOrEmpty(paramname))
            {
                throw new InvalidOperationException(
                    @"No InputParamName found in formatstring.");
            }

            var ip = inputparams.Where(
                delegate(GpInputParam p)
                {
                    return p.Name == paramname;
                }).FirstOrDefault();

            if (ip == null)
            {
                throw new InvalidOperationException(
                    @"Parameter named '" + paramname + "' not found in inputparams.");
            }
            Bind(ip);
        }

        private String GetInputParamNameInFormatstring(String formatstring)
        {
            // The greedy groups take everything up to the last colon, so "{g:X}" gives "g". A
            // formatstring without a colon falls to the second pattern.
            Regex regExWithTitle = new Regex(@"{(.*):.*}");
            Match paramWithTitle = regExWithTitle.Match(formatstring);
            if (paramWithTitle.Success && paramWithTitle.Groups.Count > 0)
            {
                return paramWithTitle.Groups[1].Value;
            }

            // Matches the whole braced text, so "wkt({g})" gives "g".
            Regex regExWithoutTitle = new Regex(@"{(.*)}");
            paramWithTitle = regExWithoutTitle.Match(formatstring);
            if (paramWithTitle.Success && paramWithTitle.Groups.Count > 0)
            {
                return paramWithTitle.Groups[1].Value;
            }
            return null;
        }

        private object GetValue(GpInputParam inputparam)
        {
            object value = inputparam.GetValue(this.Formatstring);
            value = ConvertValue(value);
            return value;
        }

        /// <summary>
        /// Gets a value generated as object from a bound GpInputParam using the
        /// Formatstring.
        /// </summary>
        /// <returns>Generated value of ParamType.</returns>
        public object GetValue()
        {
            if (inputparam == null)
            {
                throw new InvalidOperationException("No GpInputParam bound!");
            }

            return GetValue(this.inputparam);
        }

        /// <summary>
        /// The value from the input parameter is converted to ParamType; Convert may throw on
        /// values it cannot convert, e.g. non-numeric text for Integer.
        /// </summary>
        private object ConvertValue(object value)
        {
            if (ParamType == GpProcessParamType.Integer)
            {
                return Convert.ToInt32(value);
            }
            else if (ParamType == GpProcessParamType.Float)
            {
                return Convert.ToDouble(value);
            }
            else if (ParamType == GpProcessParamType.String)
            {
                return Convert.ToString(value);
            }
            else if (ParamType == GpProcessParamType.Geometry)
            {
                if (!(value is Geometry))
                {
                    throw new InvalidOperationException(
                        @"Only a value of Type Geometry is supported for ParamType GpProcessParamType.Geometry.");
                }

                return value;
            }

            throw new InvalidOperationException(
                    @"ParamType '" + ParamType.ToString() + @"' is not supported.");
        }

        public object Clone()
        {
            var pp = new GpProcessParam(name, this.Formatstring, this.ParamType);
            // The clone keeps the same input parameter reference; Process rebinds it afterwards.
            if (this.inputparam != null)
            {
                pp.Bind(inputparam);
            }
            return pp;
        }
    }
}

/*
 * Turns a bound sequence of MapFeature objects into values for a geoprocessing call, one attribute
 * per feature, steered by a format string. The overridden GetValue(object, string) is the entry
 * point. GetFunction then picks one of two forms: a plain "{name:attribute}" yields a List<object>
 * with one entry per feature, and a "join(...)" call yields a single delimited string. Both forms
 * end in the per-feature GetValue. It uses GetAttributeName to check the parameter name and
 * extract the attribute, and hands braced names such as {Geometry} to GetSpecialValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using quanelin.Core3.Web.Security;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A class implementing IGpInputParam with the type IEnumerable&lt;MapFeature&gt;
    /// </summary>
    public class GpFeatureListInputParam : GpInputParam<IEnumerable<MapFeature>>
    {
        /// <summary>
        /// Chosen by GetFunction: None means one value per feature, Join means all values
        /// concatenated into one string.
        /// </summary>
        protected enum Function
        {
            None = 0,
            Join
        }

        /// <summary>
        /// Stored as given by the constructor, exposed through Layers and passed on unchanged to
        /// clones.
        /// </summary>
        private Dictionary<string, ILayerInfo[]> layers;

        /// <summary>
        /// Gets one or more layers which are allowed for this GpInputParam.
        /// </summary>
        public Dictionary<string, ILayerInfo[]> Layers
        {
            get { return layers; }
        }

        /// <summary>
        /// Intializes a new instance of GpFeatureListInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="layers">One ore more layers which are allowed for this GpInputParam.</param>
        public GpFeatureListInputParam(string name, Dictionary<string, ILayerInfo[]> layers)
            : base(name)
        {
            this.layers = layers;
        }

        /// <summary>
        /// Intializes a new instance of GpFeatureListInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        /// <param name="layers">One ore more layers which are allowed for this GpInputParam.</param>
        public GpFeatureListInputParam(string name, string title, Dictionary<string, ILayerInfo[]> layers)
            : base(name, title)
        {
            this.layers = layers;
        }

        /// <summary>
        /// Gets the ParamType for this IGpInputParam.
        /// </summary>
        public override string ParamType
        {
            get { return "featurelist"; }
        }

        /// <summary>
        /// Only a trimmed string that starts with "join(" and ends with ")" selects Join; anything
        /// else, including a bare "{name:attr}", gives None. Null or empty throws instead of
        /// falling back to None.
        /// </summary>
        protected Function GetFunction(string formatstring)
        {
            var function = Function.None;

            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"formatstring cannot be null or empty.", "formatstring");
            }

            formatstring = formatstring.Trim();

            if (formatstring.StartsWith(@"join(") && formatstring.EndsWith(")"))
            {
                function = Function.Join;
            }

            return function;
        }

        /// <summary>
        /// Expects "{name:attribute}" after trimming; e.g. "{parcels:OWNER}" with Name "parcels"
        /// gives "OWNER". Five characters is the shortest string holding both braces, a colon and
        /// one character on each side.
        /// </summary>
        protected string GetAttributeName(string formatstring)
        {
            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"formatstring cannot be null or empty.", "formatstring");
            }

            formatstring = formatstring.Trim();

            if (formatstring.Length < 5)
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            if (formatstring[0] != '{' || formatstring[formatstring.Length - 1] != '}')
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            formatstring = formatstring.Substring(1, formatstring.Length - 2);

            // Exactly one colon is allowed, so an attribute name containing ':' is rejected, and
            // so is "{parcels}" without a colon.
            string[] strings = formatstring.Split(':');
            if (strings.Length != 2)
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }
            // The part before the colon must equal this parameter's Name, so a format string
            // cannot read another parameter's value.
            if (strings[0] != this.Name)
            {
                throw new ArgumentException(
                    @"Invalid formatstring, parameter name is wrong.", "formatstring");
            }

            return strings[1];
        }

        /// <summary>
        /// Only "Geometry" is recognised; any other braced name throws a plain Exception.
        /// </summary>
        protected object GetSpecialValue(MapFeature feature, string attributename)
        {
            if (attributename == @"Geometry")
            {
                return feature.Geometry;
            }

            throw new Exception(String.Concat(@"Special value '", attributename, @"' is not supported."));
        }

        /// <summary>
        /// For Join the argument list must hold the inner format string and a non-empty separator;
        /// e.g. "join({parcels:OWNER},', ')" gives "{parcels:OWNER}" and ", ".
        /// </summary>
        protected object GetValue(IEnumerable<MapFeature> features, string formatstring, Function function)
        {
            if (function == Function.Join)
            {
                string[] args = GpHelpers.GetFunctionArguments(formatstring);
                if (args.Length != 2)
                {
                    throw new ArgumentException(
                        @"Invalid formatstring, function join needs 2 parameters.",
                        "formatstring");
                }

                if (String.IsNullOrEmpty(args[1]))
                {
                    throw new ArgumentException(
                        @"Invalid formatstring, 2nd parameter for function join is not valid.",
                        "formatstring");

                }

                // Each non-null value is appended followed by the separator, so "A", null, "B"
                // build "A, B, ", and the trailing separator is cut off to give "A, B". No
                // features, or only null values, give an empty string. A missing attribute throws
                // from the per-feature GetValue.
                string retstr = string.Empty;
                foreach (var feature in features)
                {
                    var value = this.GetValue(feature, args[0]);
                    if (value != null)
                    {
                        retstr = retstr + value.ToString() + args[1];
                    }
                }
                if (retstr.Length > 0)
                {
                    retstr = retstr.Substring(0, retstr.Length - args[1].Length);
                }
                return retstr;
            }

            throw new InvalidOperationException(
                String.Concat(@"function '",
                function.ToString(),
                @"' not supported."));
        }

        /// <summary>
        /// Rejects null and values that are not a feature sequence. It then either maps each
        /// feature to its value in sequence order, where an empty sequence gives an empty list, or
        /// hands the whole sequence to the function handler.
        /// </summary>
        protected override object GetValue(object value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (!(value is IEnumerable<MapFeature>))
            {
                throw new ArgumentException("Value has to be an IEnumerable<MapFeature>.", "value");
            }

            var v = value as IEnumerable<MapFeature>;
            var function = GetFunction(formatstring);
            if (function == Function.None)
            {
                var lst = new List<Object>();
                foreach (var feature in v)
                {
                    lst.Add(this.GetValue(feature, formatstring));
                }
                return lst;
            }

            return this.GetValue(v, formatstring, function);
        }

        /// <summary>
        /// When the extracted name is itself braced, as in "{parcels:{Geometry}}", the inner name
        /// goes to GetSpecialValue. Otherwise Attributes must contain the exact key or an
        /// ArgumentException is thrown. A present key holding null returns null.
        /// </summary>
        protected object GetValue(MapFeature value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            string attname = this.GetAttributeName(formatstring);

            if (attname.Length > 2 && attname[0] == '{' && attname[attname.Length - 1] == '}')
            {
                return this.GetSpecialValue(value, attname.Substring(1, attname.Length - 2));
            }
            else if (!value.Attributes.ContainsKey(attname))
            {
                throw new ArgumentException(
                    String.Concat(@"Feature does not have an attribute called '",
                    attname, @"'")); 
            }

            return value.Attributes[attname];
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            // The clone gets the same Layers dictionary and the same bound sequence reference, not
            // copies.
            return new GpFeatureListInputParam(this.Name, this.Title, this.Layers) 
                { value = this.value };
        }
    }
}

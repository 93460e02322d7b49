/*
 * Exposes a bound IIdentity to geoprocessing through a format string of the form
 * "{name:Username}", which resolves to the identity's Name. Clone gives a new parameter sharing
 * the same identity object.
 */
using System;
using System.Security.Principal;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A class implementing IGpInputParam with the type IIdentity.
    /// </summary>
    public class GpUserInputParam : GpInputParam<IIdentity>
    {
        /// <summary>
        /// Intializes a new instance of GpUserInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        public GpUserInputParam(string name, string title = null)
            : base(name, title)
        {}

        /// <summary>
        /// Gets the ParamType for this IGpInputParam.
        /// </summary>
        public override string ParamType
        {
            get { return "user"; }
        }

        /// <summary>
        /// Parses "{name:property}": trimmed, at least five characters, enclosed in braces, exactly
        /// one colon, and the part before it equal to this parameter's Name. For a parameter named
        /// "user", "{user:Username}" gives "Username", while "{user}" or "{other:Username}" throws.
        /// </summary>
        protected string GetPropertyName(string formatstring)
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

            string[] strings = formatstring.Split(':');
            if (strings.Length != 2)
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }
            if (strings[0] != this.Name)
            {
                throw new ArgumentException(
                    @"Invalid formatstring, parameter name is wrong.", "formatstring");
            }

            return strings[1];
        }

        /// <summary>
        /// Rejects null and any value that is not an IIdentity before the typed overload does the
        /// lookup.
        /// </summary>
        protected override object GetValue(object value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (!(value is IIdentity))
            {
                throw new ArgumentException("Value has to be an IIdentity.", "value");
            }

            var v = value as IIdentity;
            return this.GetValue(v, formatstring);
        }

        protected object GetValue(IIdentity value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Only the case-sensitive property "Username" is known, and it returns IIdentity.Name
            // as is; any other property throws ArgumentException.
            string propertyname = GetPropertyName(formatstring);
            if (propertyname == @"Username")
            {
                return value.Name;
            }

            throw new ArgumentException(
                @"Property '" + propertyname + @"' is not valid for user.", "formatstring");
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            // Name and Title carry over, and the bound identity reference is shared rather than
            // copied.
            return new GpUserInputParam(this.Name, this.Title) 
                { value = this.value };
        }
    }
}

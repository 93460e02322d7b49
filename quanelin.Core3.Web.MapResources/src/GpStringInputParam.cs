using System;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A GpInputParam class of Type string.
    /// </summary>
    public class GpStringInputParam : GpInputParam<string>
    {
        /// <summary>
        /// Intializes a new instance of GpStringInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        public GpStringInputParam(string name, string title = null)
            : base(name, title)
        {}

        public override string ParamType
        {
            get { return "string"; }
        }

        protected override object GetValue(object value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (!(value is string))
            {
                throw new ArgumentException("Value has to be a string.", "value");
            }
            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            formatstring = formatstring.Trim();
            if (formatstring != String.Format(@"{{{0}}}", this.Name))
            {
                throw new ArgumentException(@"Invalid formatstring.", "formatstring");
            }
            string valuestring = (string)value;
            // An empty string is rejected only when read, not when bound.
            if (String.IsNullOrEmpty(valuestring))
            {
                throw new ArgumentException(
                    @"value cannot be null or empty.", "value");
            }
            return value;
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            return new GpStringInputParam(this.Name, this.Title) { value = this.value };
        }
    }
}

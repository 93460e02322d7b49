using System;
using System.Security.Principal;
using NetTopologySuite.Geometries;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Class serves as base type for all Geoprocessing Params given to a GP.
    /// </summary>
    public abstract class GpInputParam : ICloneable
    {
        private string name;
        private string title;
        /// <summary>
        /// Holds the bound value; clones and subclasses assign it directly.
        /// </summary>
        protected object value;

        /// <summary>
        /// Gets the ParamType for this IGpInputParam.
        /// </summary>
        public abstract string ParamType { get; }

        protected abstract object GetValue(object value, string formatstring);
        public abstract object Clone();

        /// <summary>
        /// Gets the name for this IGpInputParam.
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Gets the title for this IGpInputParam.
        /// </summary>
        public string Title
        {
           get { return this.title; }
        }
        
        /// <summary>
        /// Intializes a new instance of AbstractGpInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        public GpInputParam(string name, string title=null)
        {
            this.name = name;
            // An empty or null title falls back to the name, so Title is never empty when the name
            // is not.
            if (!String.IsNullOrEmpty(title))
            {
                this.title = title;
            }
            else
            {
                this.title = name;
            }
        }

        /// <summary>
        /// Gets a value of the GpInputParam bound as object to a certain
        /// property of the underling value.
        /// </summary>
        /// <param name="formatstring">String defining the property.</param>
        /// <returns>The value of the property.</returns>
        public object GetValue(string formatstring)
        {
            // Binding must come before reading; an unbound parameter fails here rather than in the
            // subclass.
            if (value == null)
            {
                throw new InvalidOperationException(@"No value bound!");
            }

            return GetValue(value, formatstring);
        }

        /// <summary>
        /// Binds the value as object to this GpInputParam.
        /// </summary>
        /// <param name="value">The value to bind.</param>
        public virtual void Bind(object value)
        {
            this.value = value;
        }
    }

    /// <summary>
    /// A GpInputParam class of Type int
    /// </summary>
    public class GpIntegerInputParam : GpInputParam<int>
    {
        /// <summary>
        /// Intializes a new instance of GpIntegerInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        public GpIntegerInputParam(string name, string title = null)
            : base(name, title)
        {}

        public override string ParamType
        {
            get { return "integer"; }
        }

        protected override object GetValue(object value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (!(value is int))
            {
                throw new ArgumentException("Value has to be an int.", "value");
            }
            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            formatstring = formatstring.Trim();
            // Only the exact "{Name}" form is accepted for integers, after trimming.
            if (formatstring != String.Format(@"{{{0}}}", this.Name))
            {
                throw new ArgumentException(@"Invalid formatstring.", "formatstring");
            }
            return value;
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            return new GpIntegerInputParam(this.Name, this.Title) { value = this.value };
        }
    }
}

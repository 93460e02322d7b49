using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using quanelin.Core3.Web.Security;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A class implementing IGpInputParam with the type MapFeature.
    /// </summary>
    public class GpFeatureInputParam : GpFeatureListInputParam
    {
        /// <summary>
        /// Intializes a new instance of GpFeatureInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="layers">One ore more layers which are allowed for this GpInputParam.</param>
        public GpFeatureInputParam(string name, Dictionary<string, ILayerInfo[]> layers)
            : base(name, layers)
        {}

        /// <summary>
        /// Intializes a new instance of GpFeatureInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        /// <param name="layers">One ore more layers which are allowed for this GpInputParam.</param>
        public GpFeatureInputParam(string name, string title, Dictionary<string, ILayerInfo[]> layers)
            : base(name, title, layers)
        {}

        /// <summary>
        /// Gets the ParamType for this IGpInputParam.
        /// </summary>
        public override string ParamType
        {
            get { return "feature"; }
        }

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
            // Only the first feature is used; the rest of the bound list is ignored.
            if (v.FirstOrDefault() == null)
            {
                throw new ArgumentException("Featurelist is empty", "value");
            }

            return this.GetValue(v.FirstOrDefault(), formatstring);
        }

        /// <summary>
        /// Binds a value to this IGpInputParam.
        /// </summary>
        /// <param name="value">The value to bind.</param>
        public void Bind(MapFeature value)
        {
            // A single feature is wrapped in a one-element array so the list base class can handle
            // it.
            base.Bind(new MapFeature[]{ value });
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            // The clone shares the same feature list reference.
            return new GpFeatureInputParam(this.Name, this.Title, this.Layers) 
                { value = this.value };
        }


    }
}

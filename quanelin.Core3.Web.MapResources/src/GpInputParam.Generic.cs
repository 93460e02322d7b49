/*
 * Gives GpInputParam a typed Bind that stores a value of one type, and leaves cloning to each
 * concrete subclass.
 */
using System;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;

namespace quanelin.Core3.Web.MapResources
{
    public abstract class GpInputParam<ValueType> : GpInputParam
    {
        public GpInputParam(string name, string title = null) : base(name, title) { }

        /// <summary>
        /// Declared abstract again, so every non-abstract subclass must supply its own Clone.
        /// </summary>
        public abstract override object Clone();

        public virtual void Bind(ValueType value)
        {
            this.value = value;
        }
    }
}

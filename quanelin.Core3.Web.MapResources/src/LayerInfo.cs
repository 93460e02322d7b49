/*
 * Describes one map layer by name, title, visibility flags, description, scale range and parent
 * name, and finds its children in a flat layer list by matching their ParentName to its own Name.
 * Clone and Equals treat all eight properties as part of the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class LayerInfo : ILayerInfo, IEquatable<ILayerInfo>, ICloneable
    {
        public String Name { get; set; }
        public String Title { get; set; }
        public Boolean Defaultvisible { get; set; }
        public Boolean Displayintoc { get; set; }
        public String Description { get; set; }
        public Int32 MinScale { get; set; }
        public Int32 MaxScale { get; set; }
        public String ParentName { get; set; }

        /// <summary>
        /// True as soon as any layer in the list names this layer as parent; an empty list gives
        /// false.
        /// </summary>
        public Boolean HasChilds(IEnumerable<ILayerInfo> layers)
        {
            foreach (var layer in layers)
            {
                if (layer.ParentName == this.Name)
                    return true;
                
            }
            return false;
        }

        /// <summary>
        /// Collects every layer whose ParentName equals this Name, in list order; the layers
        /// themselves are not copied.
        /// </summary>
        public ILayerInfo[] GetChilds(IEnumerable<ILayerInfo> layers)
        {
            var layerList = new List<ILayerInfo>();
            foreach (var layer in layers)
            {
                if (layer.ParentName == this.Name)
                    layerList.Add(layer);
            }
            return layerList.ToArray();
        }

        /// <summary>
        /// Returns a new LayerInfo with the same eight property values, so changing the copy leaves
        /// this one untouched.
        /// </summary>
        public object Clone()
        {
            return new LayerInfo()
            {
                Name = this.Name,
                Title = this.Title,
                Defaultvisible = this.Defaultvisible,
                Displayintoc = this.Displayintoc,
                Description = this.Description,
                MaxScale = this.MaxScale,
                MinScale = this.MinScale,
                ParentName = this.ParentName
            };
        }


        /// <summary>
        /// The same reference is equal at once; otherwise other must be exactly LayerInfo at run
        /// time, so instances of derived types never compare equal, and all eight properties must
        /// match with ordinal string comparison.
        /// </summary>
        public bool Equals(ILayerInfo other)
        {

            // If parameter is null, return false.
            if (other == this) return true;
            if (other == null) return false;

            // If run-time types are not exactly the same, return false.
            if (other.GetType() != typeof(LayerInfo))
                return false;


            // Return true if the fields match:
            if (String.Equals(this.Name, other.Name))
                if (String.Equals(this.Title, other.Title))
                    if (Boolean.Equals(this.Defaultvisible, other.Defaultvisible))
                        if (Boolean.Equals(this.Displayintoc, other.Displayintoc))
                            if (this.Description == other.Description)
                                if (Int32.Equals(this.MinScale, other.MinScale))
                                    if (Int32.Equals(this.MaxScale, other.MaxScale))
                                        if (String.Equals(this.ParentName, other.ParentName))
                                            return true;

            return false;
        }
    }
}

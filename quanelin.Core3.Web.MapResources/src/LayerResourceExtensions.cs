/*
 * Applies LayerResource settings to layers chosen by selector expressions: each resource picks
 * layers through LayerSelector, gets copies carrying its visibility, table-of-contents and title
 * values, and these copies are merged by layer name into a result list. AttachToMatches returns
 * only layers some resource matched, while AttachToLayers returns the whole input list with
 * matched entries swapped for their copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public static class LayerResourceExtensions
    {
       /// <summary>
       /// Works on clones, so the layers passed in keep their values whenever Clone returns a new
       /// object, as LayerInfo's does. Defaultvisible and Displayintoc are always overwritten; the
       /// title only when the resource has a non-empty one.
       /// </summary>
       private static IEnumerable<ILayerInfo> AttachToLayerInfo(this LayerResource lr, IEnumerable<ILayerInfo> layers)
        {
            List<ILayerInfo> retLayers = new List<ILayerInfo>(layers.Count());
            foreach (var l in layers)
            {
                var layer = l.Clone() as ILayerInfo;
                layer.Defaultvisible = lr.Defaultvisible;
                layer.Displayintoc = lr.Displayintoc;
                layer.Title = string.IsNullOrEmpty(lr.Title) ? layer.Title : lr.Title;
                retLayers.Add(layer);
            }
            return retLayers;
        }



        public static IEnumerable<ILayerInfo> AttachToMatches(this IEnumerable<LayerResource> resources, IEnumerable<ILayerInfo> layers)
        {
            List<ILayerInfo> ret = new List<ILayerInfo>();
            foreach (var resource in resources)
            {
                var resourceselector = resource.Selector;
                // A resource without a selector but with a name selects that layer by name: Name
                // roads becomes the expression l#roads. A resource with neither is skipped.
                if (string.IsNullOrEmpty(resourceselector) && !string.IsNullOrEmpty(resource.Name))
                    resourceselector = LayerSelectorElement.Layer + LayerSelectorSelector.ByNameId + resource.Name;
                if (!string.IsNullOrEmpty(resourceselector))
                {
                    var selector = LayerSelector.FromExpression(resourceselector);
                    var filteredLayers = selector.Matches(layers);

                    filteredLayers = resource.AttachToLayerInfo(filteredLayers);

                    // A later resource's copy replaces an earlier one with the same name in its
                    // existing slot, so order follows first appearance.
                    foreach (var l in filteredLayers)
                    {
                        var item = ret.FirstOrDefault(a => a.Name == l.Name);
                        if (item != null)
                            ret[ret.IndexOf(item)] = l;
                        else
                            ret.Add(l);
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Abgleich pro Resource auf allgemeine Layer und aggregieren in einer Rückgabeliste mit Layern. Wobei der letzte Treffer den anderen überschreibt
        /// </summary>
        public static IEnumerable<ILayerInfo> AttachToLayers(this IEnumerable<LayerResource> resources, IEnumerable<ILayerInfo> layers)
        {
            List<ILayerInfo> ret = new List<ILayerInfo>(layers);

            foreach (var resource in resources)
            {
                var resourceselector = resource.Selector;
                if (string.IsNullOrEmpty(resourceselector) && !string.IsNullOrEmpty(resource.Name))
                    resourceselector = LayerSelectorElement.Layer + LayerSelectorSelector.ByNameId + resource.Name;
                if (!string.IsNullOrEmpty(resourceselector))
                {
                    var selector = LayerSelector.FromExpression(resourceselector);
                    // Matching runs on the original layers, not on ret, so settings do not
                    // accumulate: if one resource sets title X on roads and a later one without a
                    // title also matches roads, the final roads carries its original title.
                    var filteredLayers = selector.Matches(layers);

                    filteredLayers = resource.AttachToLayerInfo(filteredLayers);

                    foreach (var l in filteredLayers)
                    {
                        var sameName = ret.Where(a => a.Name == l.Name);
                        // Throws when the input list holds more than one layer with the matched
                        // name.
                        if (sameName.Count() > 1)
                            throw new Exception("there are more than one layer with the same name");
                        var item = sameName.FirstOrDefault();
                        if (item != null)
                            ret[ret.IndexOf(item)] = l;
                    }
                }
            }
            
            

            return ret;

        }

    }
}

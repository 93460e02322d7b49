/*
 * Combines several LayerSelector results over one layer list: MatchAll keeps the layers every
 * selector matches, MatchAny keeps those any selector matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public static class LayerSelectorExtensions
    {
        public static IEnumerable<ILayerInfo> MatchAll(this IEnumerable<LayerSelector> selectors, IEnumerable<ILayerInfo> layers)
        {
            // A null or empty selector set gives an empty array, not all layers.
            if (selectors != null && selectors.Count() > 0)
            {
                LayerSelector firstselector = selectors.ElementAt(0);
                List<ILayerInfo> ret = new List<ILayerInfo>(firstselector.Matches(layers));
                foreach (var selector in selectors)
                {
                    if (ret.Count < 1)
                        break;
                    // The first selector's matches are the starting set, so it is skipped here;
                    // the break above ends the loop once nothing is left.
                    if (selector == firstselector)
                        continue;
                    var matches = selector.Matches(layers);
                    // Walks backwards so RemoveAt does not shift entries not yet checked; the
                    // result keeps the first selector's order.
                    for (int i = ret.Count - 1; i > -1; i--)
                    {
                        var r = ret[i];
                        if (!matches.Contains(r))
                            ret.RemoveAt(i);
                    }
                }
                return ret;
            }
            return new ILayerInfo[0];
        }

        public static IEnumerable<ILayerInfo> MatchAny(this IEnumerable<LayerSelector> selectors, IEnumerable<ILayerInfo> layers)
        {
            List<ILayerInfo> ret = new List<ILayerInfo>();
            // Keeps first-seen order and adds no layer twice, checked with Contains on the growing
            // list.
            foreach (var selector in selectors)
            {
                foreach (var match in selector.Matches(layers))
                {
                    if (!ret.Contains(match))
                        ret.Add(match);
                }
            }
            return ret;
        }
    }
}

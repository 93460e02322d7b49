/*
 * Queries flat ILayerInfo lists in which the hierarchy exists only through each layer's ParentName
 * naming another layer's Name; all lookups compare strings exactly and keep input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public static class ILayerInfoExtensions
    {
        /// <summary>
        /// Rekursive Ermittlung aller Child-Layer des Layers mit dem angegebenen Namen.
        /// </summary>
        public static IEnumerable<ILayerInfo> FindChildren(this IEnumerable<ILayerInfo> layers, string parentname, bool recursive = true)
        {
            // A null parentname matches layers whose ParentName is null, so FindChildren(null,
            // false) returns the top level.
            var findings = layers.Where(l => l.ParentName == parentname);
            var retlayers = new List<ILayerInfo>(findings);
            if (recursive)
            {
                // All direct children come first, then each child's descendants in turn: with A
                // over B and C and B over D, FindChildren for A yields B, C, D. Recursion stops
                // only at a level with no children, so ParentName links must not form a cycle.
                foreach (var child in findings)
                {
                    retlayers.AddRange(layers.FindChildren(child.Name, recursive));
                }
            }
            return retlayers;
        }

        public static IEnumerable<ILayerInfo> FindByName(this IEnumerable<ILayerInfo> layers, string name)
        {
            var findings = layers.Where(l => l.Name == name);
            return findings;
        }

        public static IEnumerable<ILayerInfo> FindByTitle(this IEnumerable<ILayerInfo> layers, string title)
        {
            var findings = layers.Where(l => l.Title == title);
            return findings;
        }

        public static IEnumerable<string> GetLayerNames(this IEnumerable<ILayerInfo> layers)
        {
            var names = new List<string>(layers.Count());
            foreach (var l in layers)
                names.Add(l.Name);
            return names;
        }
    }
}

/*
 * Describes a layer for display, including title, visibility, table-of-contents flag, description
 * and scale range, with equality and cloning.
 */
using System;
using System.Collections.Generic;

namespace quanelin.Core3.Web.MapResources
{
    public interface ILayerInfo : ILayerIdentifier, IEquatable<ILayerInfo>, ICloneable
    {
        string Title { get; set; }
        bool Defaultvisible { get; set; }
        bool Displayintoc { get; set; }

        string Description { get; set; }
        int MinScale { get; }
        int MaxScale { get; }

        /// <summary>
        /// Takes the whole layer collection because the interface exposes no child list of its own.
        /// </summary>
        bool HasChilds(IEnumerable<ILayerInfo> layers);

        ILayerInfo[] GetChilds(IEnumerable<ILayerInfo> layers);
    }
}

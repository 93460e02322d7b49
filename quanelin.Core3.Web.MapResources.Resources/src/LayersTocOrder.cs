/*
 * Lists the layer orders for the TOC, InverseRenderOrder among them, each with a Description equal
 * to its name.
 */
using System.ComponentModel;

namespace quanelin.Core3.Web.MapResources
{
    public enum LayersTocOrder
    {
        [Description("Service")]
        Service,
        [Description("Layers")]
        Layers,
        [Description("InverseRenderOrder")]
        InverseRenderOrder
    }
}

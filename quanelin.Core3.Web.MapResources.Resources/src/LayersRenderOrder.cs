/*
 * Lists the ways layers can be ordered for rendering, each with a Description equal to its name.
 */
using System.ComponentModel;

namespace quanelin.Core3.Web.MapResources
{
    public enum LayersRenderOrder
    {
        [Description("Service")]
        Service,
        [Description("Layers")]
        Layers,
        [Description("OrderedInConfig")]
        OrderedInConfig
    }
}

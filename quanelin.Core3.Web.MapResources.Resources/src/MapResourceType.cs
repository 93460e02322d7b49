/*
 * Lists the kinds of map resource, each with a Description equal to its name, with None as the
 * default value. AGSRestDynamic and AGSRestTiled are marked Obsolete in favour of AGS combined
 * with a MapTypeAGS value.
 */
using System;
using System.ComponentModel;

namespace quanelin.Core3.Web.MapResources
{
    public enum MapResourceType
    {
        [Description("None")]
        None,
        [Description("WMS")]
        WMS,
        [Description("WFS")]
        WFS,
        [Description("AGS")]
        AGS,
        [Description("OSM")]
        OSM,
        [Description("Bing")]
        Bing,
        [Description("Google")]
        Google,
        [Description("XYZ")]
        XYZ,
        [Description("WMTS")]
        WMTS,
        [Description("AGSRestDynamic")]
        [Obsolete("use MapResourceType.AGS and MapTypeAGS.Dynamic")]
        AGSRestDynamic,
        [Description("AGSRestTiled")]
        [Obsolete("use MapResourceType.AGS and MapTypeAGS.Tiled")]
        AGSRestTiled,
        [Description("AGSFeatures")]
        AGSFeatures,
        [Description("VectorTile")]
        VectorTile
    }
}

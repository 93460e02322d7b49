using System;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Tiled and Dynamic are obsolete. New code should use the last three members.
    /// </summary>
    public enum MapTypeAGS
    {
        [Obsolete]
        Tiled,
        [Obsolete]
        Dynamic,
        TiledDirect,
        MapServerDynamic,
        FeatureServerDynamic
    }
}

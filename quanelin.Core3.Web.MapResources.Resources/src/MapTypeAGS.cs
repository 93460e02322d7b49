using System;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Tiled and Dynamic are obsolete. New code should use the members after them.
    /// </summary>
    public enum MapTypeAGS
    {
        [Obsolete]
        Tiled,
        [Obsolete]
        Dynamic,
        TiledDirect,
        MapServerDynamic,
        FeatureServerDynamic,
        Image,
        Features,
        VectorTile
    }
}

/*
 * Bit flags for accepted geometry inputs, where Any combines all three flags to 7.
 */
using System;

namespace quanelin.Core3.Web.MapResources
{
    [Flags]
    public enum GpGeometryInputType
    {
        Point = 1,
        Line = 1 << 1,
        Polygon = 1 << 2,
        Any = Point | Line | Polygon
    }
}

/*
 * Units a map can be measured in, given as m or degrees.
 */
namespace quanelin.Core3.Web.MapResources
{
    public enum MapUnits
    {
        m,
        degrees
    }
}

/*
 * Lists the OSM map types, whose names MapResourceOSM appends to its layer name.
 */
namespace quanelin.Core3.Web.MapResources
{
    public enum MapTypeOSM { Mapnik, CycleMap }
}

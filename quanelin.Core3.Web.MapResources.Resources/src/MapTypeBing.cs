/*
 * Lists the Bing map types a resource can use: AerialWithLabels, Aerial and Road.
 */
namespace quanelin.Core3.Web.MapResources
{
    public enum MapTypeBing { AerialWithLabels, Aerial, Road}
}

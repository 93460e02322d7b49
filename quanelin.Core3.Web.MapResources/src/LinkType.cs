/*
 * Names three link kinds: Get, GetList and Tree.
 */
namespace quanelin.Core3.Web.MapResources
{
    public enum LinkType
    {
        Get,
        GetList,
        Tree
    }
}

/*
 * Identifies a layer by its own name and its parent's name.
 */
namespace quanelin.Core3.Web.MapResources
{
    public interface ILayerIdentifier
    {
        string Name { get; }
        string ParentName { get; }
    }
}

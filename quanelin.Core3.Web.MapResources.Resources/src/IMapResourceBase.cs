/*
 * Lets a map resource expose its DataFrame, read-only.
 */
namespace quanelin.Core3.Web.MapResources
{
    public interface IMapResourceBase
    {
        DataFrame DataFrame { get; }
    }
}

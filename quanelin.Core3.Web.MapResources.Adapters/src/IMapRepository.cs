/*
 * Describes a named, titled map source that exposes optional render, query and edit resources,
 * each with a flag saying whether it is available.
 */
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.MapResources.Adapters
{
    public interface IMapRepository
    {
        string Name { get; }
        string Title { get; }
        bool SupportsQuery { get; }
        bool SupportsEdit { get; }
        bool SupportsRender { get; }
        IRenderResource RenderResource { get; }
        IQueryResource QueryResource { get; }
        IEditResource EditResource { get; }
    }
}

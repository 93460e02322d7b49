using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// Groups an application's map repositories for display; the root itself is not shown.
    /// </summary>
    public class MapRepositoryTree : Treenode<MapRepositoryTreenode>
    {
        public MapRepositoryTree(string name, string title = null)
            : base(name, title)
        {
        }
    }

    /// <summary>
    /// A group holds nodes, a toggle group shows one of its nodes at a time, and a maprepository
    /// node names a map repository of the application.
    /// </summary>
    public enum MapRepositoryTeenodeType { group, toggle, maprepository }

    /// <summary>
    /// None is what an unknown type parses to.
    /// </summary>
    public enum WebserviceType { None, SPATIALHTML }
}

using System.Collections.Generic;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// The applications open to the current user.
    /// </summary>
    public class ApplicationIndexModel : List<ApplicationIndexModelItem>
    {
    }

    public class ApplicationIndexModelItem
    {
        public ApplicationIndexModelItem()
        {
        }

        public ApplicationIndexModelItem(Application app)
        {
            Name = app.Name;
            Title = app.Title;
        }

        public string Name { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// One application with the map resources and repositories the given roles may see, and the
    /// installed application extensions.
    /// </summary>
    public class ApplicationModel : ApplicationIndexModelItem
    {
        public ApplicationModel()
        {
        }

        /// <summary>
        /// MapResources holds the application's own resources; those of the repositories are in
        /// MapRepositories.
        /// </summary>
        public ApplicationModel(Application app, string[] roles, List<ExtensionsProvider> extensions)
            : base(app)
        {
            MapResources = new MapResourceIndexModel();
            foreach (IBraleviaMapResource mapres in app.GetMapResources(roles, false).Values)
            {
                MapResources.Add(new MapResourceIndexModelItem(mapres));
            }
            MapRepositories = new List<MapRepositoryIndexModelItem>();
            foreach (BraleviaMapRepository maprepository in app.GetMapRepositories(roles).Values)
            {
                MapRepositories.Add(new MapRepositoryIndexModelItem(maprepository));
            }
            Extensions = new List<ExtensionsProviderModel>();
            foreach (ExtensionsProvider ext in extensions)
            {
                Extensions.Add(new ExtensionsProviderModel(ext));
            }
        }

        public MapResourceIndexModel MapResources { get; set; }
        public List<MapRepositoryIndexModelItem> MapRepositories { get; set; }
        public List<ExtensionsProviderModel> Extensions { get; set; }
    }

    /// <summary>
    /// A map repository with its render, query and edit resources (null where it has none).
    /// </summary>
    public class MapRepositoryIndexModelItem
    {
        public MapRepositoryIndexModelItem()
        {
        }

        public MapRepositoryIndexModelItem(BraleviaMapRepository maprepository)
        {
            Name = maprepository.Name;
            Title = maprepository.Title;
            RenderResource = item(maprepository.RenderResource as IBraleviaMapResource);
            QueryResource = item(maprepository.QueryResource as IBraleviaMapResource);
            EditResource = item(maprepository.EditResource as IBraleviaMapResource);
        }

        private static MapResourceIndexModelItem item(IBraleviaMapResource mapres)
        {
            return mapres == null ? null : new MapResourceIndexModelItem(mapres);
        }

        public string Name { get; set; }
        public string Title { get; set; }
        public MapResourceIndexModelItem RenderResource { get; set; }
        public MapResourceIndexModelItem QueryResource { get; set; }
        public MapResourceIndexModelItem EditResource { get; set; }
    }

    /// <summary>
    /// The map resources of an application the given roles may see, those of its repositories
    /// included.
    /// </summary>
    public class MapResourceIndexModel : List<MapResourceIndexModelItem>
    {
        public MapResourceIndexModel()
        {
        }

        /// <summary>
        /// A null application gives an empty index.
        /// </summary>
        public MapResourceIndexModel(Application app, string[] roles)
        {
            if (app == null) return;
            foreach (IBraleviaMapResource mapres in app.GetMapResources(roles, true).Values)
            {
                Add(new MapResourceIndexModelItem(mapres));
            }
        }
    }
}

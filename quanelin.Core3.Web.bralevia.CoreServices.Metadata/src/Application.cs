/*
 * Holds one application's metadata and answers role-filtered queries over it. That metadata is its
 * name and title, a list of allowed roles, webservices, map resources added directly, and map
 * repositories. Webservices have no roles of their own: an empty role list leaves them open, and
 * otherwise a caller needs one listed role. GetMapResources merges the direct resources with each
 * repository's render, edit and query resources by name, and the first entry under a name wins.
 * The overload that takes roles, like GetMapRepositories, keeps public entries and keeps private
 * ones only if a given role passes their own check.
 */
using quanelin.Core3.Web.MapResources.Formats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Web.Configuration;
using System.Web.Security;
namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata{
    public class Application
    {

        /// <summary>
        /// Keyed by each resource's Name; Dictionary.Add throws on a repeated or null name.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, IBraleviaMapResource> mapResources = new Dictionary<string, IBraleviaMapResource>();

        private List<string> allowAccessByRole = new List<string>();

        private Dictionary<string, Webservice> webservices = new Dictionary<string, Webservice>();

        private Dictionary<string, BraleviaMapRepository> mapRepositories = new Dictionary<string, BraleviaMapRepository>();

        /// <summary>
        /// Starts as a single node named "root"; the setter can replace it, and no query here reads
        /// it.
        /// </summary>
        private MapRepositoryTree mapRepositoryTree = new MapRepositoryTree("root");

        private string name;

        private string title;

        public string Name
        {
            get { return name; }
        }

        public string Title
        {
            get { return title; }
        }

        public MapRepositoryTree MapRepositoryTree
        {
            get { return mapRepositoryTree; }
            set { mapRepositoryTree = value; }
        }


        public Application(string name, string title)
        {
            this.title = title;
            this.name = name;

            // Title is checked first, so when both are empty the message names the title.
            if (string.IsNullOrEmpty(title)) throw new Exception("title is null or empty");
            if (string.IsNullOrEmpty(name)) throw new Exception("name is null or empty");
        }

        /// <summary>
        /// Returns true at the first listed role, matched case-sensitively; with no arguments it
        /// returns false, which is why GetWebservices checks the count first.
        /// </summary>
        public bool IsRoleAllowed(params string[] rolenames)
        {
            foreach (string rolename in rolenames)
                if (allowAccessByRole.Contains(rolename)) return true;
            return false;
        }

        public void AddRoleName(params string[] rolenames)
        {
            // Duplicates are kept, and appending only widens access.
            allowAccessByRole.AddRange(rolenames);
        }

        public string[] GetAllowedRoles()
        {
            return allowAccessByRole.ToArray();
        }

        /// <summary>
        /// Webservices have no restriction of their own and follow the application's: with roles
        /// added, one of the given roles must be allowed, else none are returned.
        /// </summary>
        public Dictionary<string, Webservice> GetWebservices(string[] rolenames)
        {
            // For example, with roles {"admin"} a caller passing {"guest"} gets an empty
            // dictionary, while with no roles added any caller gets every webservice. When roles
            // are set, a null rolenames array throws in IsRoleAllowed's loop.
            if (allowAccessByRole.Count > 0 && !IsRoleAllowed(rolenames)) return new Dictionary<string, Webservice>();
            // This is the internal dictionary itself, so a caller's changes alter the application.
            return webservices;
        }

        public void AddWebservice(Webservice service)
        {
            webservices.Add(service.Name, service);
        }

        /// <summary>
        /// Unfiltered: private resources are included too.
        /// </summary>
        public Dictionary<string, IBraleviaMapResource> GetMapResources(bool addFromMaprepositories = true)
        {
            Dictionary<string, IBraleviaMapResource> ret_mapres = new Dictionary<string, IBraleviaMapResource>();
            
            // Direct resources go in first, so on a name clash with a repository's resource the
            // direct one is kept.
            foreach (string name in mapResources.Keys)
            {
                addMapResource(mapResources[name], ret_mapres);
            }

            if (addFromMaprepositories)
            {
                foreach (string mapreposname in mapRepositories.Keys)
                {
                    BraleviaMapRepository maprepository = mapRepositories[mapreposname];
                    // The as-cast yields null for a resource that is not an IBraleviaMapResource,
                    // and addMapResource skips null.
                    addMapResource(maprepository.RenderResource as IBraleviaMapResource, ret_mapres);
                    addMapResource(maprepository.EditResource as IBraleviaMapResource, ret_mapres);
                    addMapResource(maprepository.QueryResource as IBraleviaMapResource, ret_mapres);
                }
            }
            return ret_mapres;
        }

        private void addMapResource(IBraleviaMapResource mapres, Dictionary<string, IBraleviaMapResource> toMapres)
        {
            if (mapres == null) return;
            // A later resource with an existing name is silently dropped, not replaced.
            if (!toMapres.ContainsKey(mapres.Name))
                toMapres.Add(mapres.Name, mapres);
        }

        /// <summary>
        /// Repository resources are tried in render, query, edit order here, not render, edit,
        /// query as in the other overload, so a name clash between a repository's query and edit
        /// resources keeps a different one.
        /// </summary>
        public Dictionary<string, IBraleviaMapResource> GetMapResources(string[] rolenames, bool addFromMaprepositories = true)
        {
            Dictionary<string, IBraleviaMapResource> allowedMapres = new Dictionary<string, IBraleviaMapResource>();
            foreach (string name in mapResources.Keys)
            {
                IBraleviaMapResource mapres = mapResources[name];
                addMapResourceAllowed(mapres, allowedMapres, rolenames);
            }

            if (addFromMaprepositories)
            {
                foreach (string mapreposname in mapRepositories.Keys)
                {
                    BraleviaMapRepository maprepository = mapRepositories[mapreposname];
                    addMapResourceAllowed(maprepository.RenderResource as IBraleviaMapResource, allowedMapres, rolenames);
                    addMapResourceAllowed(maprepository.QueryResource as IBraleviaMapResource, allowedMapres, rolenames);
                    addMapResourceAllowed(maprepository.EditResource as IBraleviaMapResource, allowedMapres, rolenames);
                }
            }

            return allowedMapres;
        }

        private void addMapResourceAllowed(IBraleviaMapResource mapres, Dictionary<string, IBraleviaMapResource > allowedMapres, string[] rolenames)
        {
            if (mapres == null) return;
            // Public resources pass whatever roles are given, even none.
            if (!mapres.IsPrivate)
            {
                if (!allowedMapres.ContainsKey(mapres.Name))
                    allowedMapres.Add(mapres.Name, mapres);
            }
            else
            {
                // A private resource enters on the first role its own check accepts; with an empty
                // rolenames it is left out.
                foreach (string rolename in rolenames)
                {
                    if (mapres.IsRoleAllowed(rolename))
                        if (!allowedMapres.ContainsKey(mapres.Name))
                        {
                            allowedMapres.Add(mapres.Name, mapres);
                            break;
                        }
                }
            }
        }

        public void AddMapResources(params IBraleviaMapResource[] mapres)
        {
            foreach (IBraleviaMapResource res in mapres)
            {
                // A repeated name throws, leaving the resources added earlier in the same call in
                // place.
                mapResources.Add(res.Name, res);
            }
        }

        /// <summary>
        /// Returns the internal dictionary unfiltered, private repositories included.
        /// </summary>
        public Dictionary<String, BraleviaMapRepository> GetAllMapRepositories()
        {
            return mapRepositories;
        }

        public Dictionary<String, BraleviaMapRepository> GetMapRepositories(string[] rolenames)
        {
            Dictionary<string, BraleviaMapRepository> allowedMapreps = new Dictionary<string, BraleviaMapRepository>();
            foreach (string name in mapRepositories.Keys)
            {
                BraleviaMapRepository maprepository = mapRepositories[name];
                // Same rule as addMapResourceAllowed: public repositories always pass, and private
                // ones need a role the repository accepts.
                if (!maprepository.IsPrivate)
                {
                    if (!allowedMapreps.ContainsKey(name))
                        allowedMapreps.Add(name, maprepository);
                }
                else
                {
                    foreach (string rolename in rolenames)
                    {
                        if (maprepository.IsRoleAllowed(rolename))
                            if (!allowedMapreps.ContainsKey(name))
                            {
                                allowedMapreps.Add(name, maprepository);
                                break;
                            }
                    }
                }
            }
            return allowedMapreps;

        }

        public void AddMapRepositories(params BraleviaMapRepository[] mapreps)
        {
            foreach (BraleviaMapRepository repos in mapreps)
            {
                // Keyed by repos.Name, so keys match the names GetMapRepositories reports; a
                // repeated name throws.
                mapRepositories.Add(repos.Name, repos);
            }
        }
    }
}

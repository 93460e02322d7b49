using System.Collections.Generic;
using System.Linq;
using quanelin.Core3.Web.MapResources;
using quanelin.Core3.Web.MapResources.Adapters;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// A map repository as an application configures it: its resources, how it is shown, and the
    /// roles that may see it when private.
    /// </summary>
    public class BraleviaMapRepository : MapRepository
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public bool DefaultVisible { get; set; }
        public bool DisplayInToc { get; set; }
        public bool IsBase { get; set; }
        public string Attribution { get; set; }

        public BraleviaMapRepository(IRenderResource renderres, IQueryResource queryres, IEditResource editres, string name)
            : base(renderres, queryres, editres, name)
        {
            DefaultVisible = true;
            DisplayInToc = true;
        }
    }
}

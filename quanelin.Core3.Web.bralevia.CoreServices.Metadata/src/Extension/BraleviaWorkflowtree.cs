using System.Collections.Generic;
using System.Linq;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.Extension.Workflowtree.Metadata
{
    public static class WorkflowsExtensionSettings
    {
        public const string ExtensionName = "Workflows";
    }

    public static class WorkflowTreeExtensionSettings
    {
        public const string ExtensionName = "WorkflowTree";
    }

    /// <summary>
    /// A tree of workflows; a private tree is only given to the roles added with AddRoleName.
    /// </summary>
    public class BraleviaWorkflowtree : Treenode<WorkflowTreenode>
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaWorkflowtree(string name, string title = null)
            : base(name, title)
        {
        }
    }

    public static class BraleviaWorkflowtreeExtensions
    {
        /// <summary>
        /// The public trees and the private ones that allow any of the roles, in their order.
        /// </summary>
        public static IEnumerable<BraleviaWorkflowtree> FindByRoleNames(this IEnumerable<BraleviaWorkflowtree> trees, params string[] rolenames)
        {
            return trees.Where(t => !t.IsPrivate || t.IsRoleAllowed(rolenames)).ToList();
        }

        public static IEnumerable<BraleviaWorkflowtree> FindByName(this IEnumerable<BraleviaWorkflowtree> trees, string name)
        {
            return trees.Where(t => t.Name == name);
        }
    }
}

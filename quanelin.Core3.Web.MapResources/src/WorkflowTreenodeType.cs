/*
 * Workflow tree node kinds, each with a Description attribute that repeats its member name.
 */
using System.ComponentModel;

namespace quanelin.Core3.Web.MapResources
{
    public enum WorkflowTreenodeType{
        
        [Description("Group")]
        Group,
        
        [Description("Workflow")]
        Workflow
    }

}

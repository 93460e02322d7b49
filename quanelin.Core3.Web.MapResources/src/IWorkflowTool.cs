/*
 * Describes a cloneable workflow tool by type, name and title, with free-form settings keyed by
 * name.
 */
using System;
using System.Collections.Generic;

namespace quanelin.Core3.Web.MapResources
{
    public interface IWorkflowTool : ICloneable
    {
        string ToolType { get; }
        string Name { get; }
        string Title { get; }
        Dictionary<string, object> Settings { get; }
    }
}

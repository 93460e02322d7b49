/*
 * Lists the roles a map resource can have (Render, Query and Edit), each described by its name.
 */
using System.ComponentModel;

namespace quanelin.Core3.Web.MapResources
{
    public enum MapResourceRole
    {
        [Description("Render")]
        Render,
        [Description("Query")]
        Query,
        [Description("Edit")]
        Edit
    }
}

using System.Collections.Generic;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// A map resource as an application configures it: the resource itself plus the roles that may
    /// see it when it is private.
    /// </summary>
    public interface IBraleviaMapResource
    {
        string Name { get; }
        string Url { get; }
        bool DefaultVisible { get; set; }
        bool DisplayInToc { get; set; }
        List<LayerResource> Layers { get; set; }
        MapResourceRole[] MapRoles { get; set; }
        LayersRenderOrder LayersRenderOrder { get; set; }
        LayersTocOrder LayersTocOrder { get; set; }

        /// <summary>
        /// A private resource is only shown to the roles added with AddRoleName.
        /// </summary>
        bool IsPrivate { get; set; }
        void AddRoleName(params string[] rolenames);
        bool IsRoleAllowed(params string[] rolenames);
    }
}

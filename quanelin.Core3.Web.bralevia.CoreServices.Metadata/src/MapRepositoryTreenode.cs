/*
 * Tree node for a map repository that stores its kind as text, keeping the enum member's name
 * rather than its numeric value.
 */
using System;
using quanelin.Core3.Web.MapResources;
using System.Web;
using quanelin.Core3.Web.MapResources.Formats;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    public class MapRepositoryTreenode : Treenode<MapRepositoryTreenode>
    {
        private string type;
        public string Type
        {
            get
            {
                return type;
            }
        }

        public MapRepositoryTreenode(string name, MapRepositoryTeenodeType type, string title = null)
            : base(name, title)
        {
            // Enum.GetName returns null when the value matches no defined member, so Type can be
            // null.
            this.type = Enum.GetName(typeof(MapRepositoryTeenodeType), type);
        }
    }
}

using quanelin.Core3.Web.bralevia.CoreServices.Extension;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// Names an extension installed on a map resource.
    /// </summary>
    public class ExtensionsProviderModel
    {
        public string Name { get; set; }

        public ExtensionsProviderModel()
        {
        }

        public ExtensionsProviderModel(ExtensionsProvider ext)
        {
            Name = ext.Name;
        }
    }
}

using System.Web;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    /// <summary>
    /// Base of the extensions of an application; the hooks let an extension add to the
    /// applications index and to one application's model.
    /// </summary>
    public abstract class ApplicationExtensionController : BraleviaController
    {
        public virtual void OnApplicationIndex(HttpContextBase context, ApplicationIndexModel model)
        {
        }

        public virtual void OnApplication(HttpContextBase context, Application app, ApplicationModel model)
        {
        }
    }

    /// <summary>
    /// Base of the extensions of a map resource; the hooks let an extension change a map resource
    /// index and one map resource's model.
    /// </summary>
    public abstract class MapResourceExtensionController : BraleviaController
    {
        public virtual void OnMapResourceIndex(HttpContextBase context, Application app, MapResourceIndexModel model)
        {
        }

        public virtual void OnMapResource(HttpContextBase context, Application app, IBraleviaMapResource mapres, MapResourceModel model)
        {
        }
    }

    /// <summary>
    /// A route of an extension: its url below the extension's own and its defaults.
    /// </summary>
    public class ExtensionRoute
    {
        public ExtensionRoute(string url, object defaults)
        {
            Url = url;
            Defaults = defaults;
        }

        public string Url { get; private set; }
        public object Defaults { get; private set; }
    }
}

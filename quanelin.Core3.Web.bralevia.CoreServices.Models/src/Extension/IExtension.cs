/*
 * Declares the members every extension shares: a name, an enabled flag and an initialization hook.
 */
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Extension
{
    public interface IExtension
    {
        string Name { get; }
        bool Enabled { get; }
        void OnInitialize();
    }
}

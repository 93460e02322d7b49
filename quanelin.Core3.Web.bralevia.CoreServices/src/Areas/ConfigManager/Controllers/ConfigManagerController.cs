/*
 * Base class for every config manager controller. Each subclass inherits a role-manager
 * authorization check tied to the ConfigManager.AdministratorRolenames app setting, and output
 * caching with zero duration and no store.
 */
using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    [AuthorizeRoleManager(OnlyIfRoleManagerEnabled = true,RolesAppSettingsKey="ConfigManager.AdministratorRolenames")]
    [OutputCache(Duration = 0, NoStore = true)]
    public class ConfigManagerController : Controller
    {
        
    }
}

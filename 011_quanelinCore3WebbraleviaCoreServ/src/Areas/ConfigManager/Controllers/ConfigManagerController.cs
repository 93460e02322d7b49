using System.Web.Mvc;
using System.Web.Security;
using quaneLin.Core3.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Controllers
{
    [AuthorizeRoleManager(OnlyIfRoleManagerEnabled = true,RolesAppSettingsKey="ConfigManager.AdministratorRolenames")]
    [OutputCache(Duration = 1)]
    public class ConfigManagerController : Controller
    {
        
    }
}

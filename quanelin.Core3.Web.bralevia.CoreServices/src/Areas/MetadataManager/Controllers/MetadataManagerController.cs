/*
 * Base for MetadataManager controllers; subclasses inherit the AuthorizeRoleManager check, keyed
 * to the MetadataManager.AdministratorRolenames app setting.
 */
using quaneLin.Core3.Mvc;
using quaneLin.Core3.Mvc.Controllers;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Controllers
{
    [AuthorizeRoleManager(OnlyIfRoleManagerEnabled = true, RolesAppSettingsKey = "MetadataManager.AdministratorRolenames")]
    public class MetadataManagerController : MsController
    {
    }
}

/*
 * Serves the MetadataManager security page; Index renders the default view, with appname supplied
 * by the route.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Controllers
{
    public class SecurityController : MetadataManagerController
    {
        // GET: /MetadataManager/Security/

        public ActionResult Index(string appname)
        {
            return View();
        }

    }
}

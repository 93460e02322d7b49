/*
 * Base MVC controller that turns an unhandled action exception into a view result carrying an
 * error message, and picks a partial or full view depending on how the request arrived. Error and
 * info messages collect in TempData under "UserMessages" as one UserMessageList, so the next view
 * can show them. OnException marks the exception handled, records its message, then renders the
 * view named after the failed action, or "_ErrorGeneral" when no such view exists.
 */
using System.Web.Mvc;

namespace quaneLin.Core3.Mvc.Controllers
{
	public class MsController : Controller
	{
		protected override void OnException(ExceptionContext excontext)
		{
			// Returning early leaves an exception already handled elsewhere untouched.
			if (excontext == null || excontext.ExceptionHandled)
				return;
			// A placeholder exception keeps a message going to the user even when none was
			// supplied.
			var exception = excontext.Exception ?? new System.Exception("No further information exists.");
			excontext.ExceptionHandled = true;
			addExceptionMessage(exception);
			// The failed action's name doubles as the view name, so a failure in "Edit" renders
			// the "Edit" view when one exists.
			var viewname = excontext.RequestContext.RouteData.Values["action"].ToString();
			if (!viewExists(viewname))
			{
				viewname = "_ErrorGeneral";
			}
			// Reusing the controller's ViewData and TempData carries the model state and the
			// message just added into the error view.
			excontext.Result = new ViewResult { ViewName = viewname, ViewData = excontext.Controller.ViewData, TempData = excontext.Controller.TempData };
		}

		protected bool viewExists(string name)
		{
			// Asks every registered view engine, with no master name, and reports whether any of
			// them found the view.
			return (ViewEngines.Engines.FindView(ControllerContext, name, null).View != null);
		}

		protected void addExceptionMessage(string text)
		{
			// The list is created on first use, and later calls append to that same list.
			TempData["UserMessages"] = TempData["UserMessages"] ?? new UserMessageList();
			(TempData["UserMessages"] as UserMessageList).Add(new UserMessage { Text = text, Type = UserMessageType.Error });
		}

		protected void addExceptionMessage(System.Exception ex)
		{
			addExceptionMessage(ex.Message);
		}

		protected void addInfoMessage(string text)
		{
			TempData["UserMessages"] = TempData["UserMessages"] ?? new UserMessageList();
			(TempData["UserMessages"] as UserMessageList).Add(new UserMessage { Text = text, Type = UserMessageType.Info });
		}

		/// <summary>
		/// Creates a Partial BaseView or Standard View
		/// </summary>
		/// <param name="viewName"></param>
		/// <param name="model"></param>
		/// <returns></returns>
		protected internal ActionResult ViewOrPartialView(string viewName, object model)
		{
			// Child actions and AJAX requests get a partial view without a layout, and other
			// requests get the full view.
			if (ControllerContext.IsChildAction || Request.IsAjaxRequest())
				return PartialView(viewName, model);
			return View(viewName, model);
		}

		/// <summary>
		/// Creates a Partial BaseView or Standard View
		/// </summary>
		/// <param name="viewName"></param>
		/// <returns></returns>
		protected internal ActionResult ViewOrPartialView(string viewName)
		{
			if (ControllerContext.IsChildAction || Request.IsAjaxRequest())
				return PartialView(viewName);
			return View(viewName);
		}

		/// <summary>
		/// Creates a Partial BaseView or Standard View
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		protected internal ActionResult ViewOrPartialView(object model)
		{
			if (ControllerContext.IsChildAction || Request.IsAjaxRequest())
				return PartialView(model);
			return View(model);
		}

		/// <summary>
		/// Creates a Partial BaseView or Standard View
		/// </summary>
		/// <returns></returns>
		protected internal ActionResult ViewOrPartialView()
		{
			if (ControllerContext.IsChildAction || Request.IsAjaxRequest())
				return PartialView();
			return View();
		}
	}
}

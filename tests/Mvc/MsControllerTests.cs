/*
 * Runs MsController actions through the MVC action invoker with a registered view engine, then
 * checks the rendered text and the messages left in TempData. The static constructor swaps the
 * process-wide engine list once. Invoke builds a new controller and context for each call and
 * hands the controller back, so a test can read its TempData after the action ran. The last test
 * uses UserMessageList on its own, without a controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using quaneLin.Core3.Mvc.Controllers;
using Xunit;

namespace quaneLin.Tests.Mvc
{
    public class MsControllerTests
    {
        /// <summary>
        /// Save and Delete both throw, but only Save has a view in TestViewEngine; that difference
        /// is what lets the first test tell the two error paths apart.
        /// </summary>
        public class TestController : MsController
        {
            public ActionResult Save() { throw new InvalidOperationException("Name is missing"); }
            public ActionResult Delete() { throw new InvalidOperationException("Not allowed"); }
            public ActionResult List() { return ViewOrPartialView("List", new[] { 1, 2 }); }
        }

        /// <summary>Knows the views "Save", "List" and "_ErrorGeneral"; a view writes its kind and name.</summary>
        class TestViewEngine : IViewEngine
        {
            static readonly HashSet<string> names = new HashSet<string> { "Save", "List", "_ErrorGeneral" };
            class TestView : IView
            {
                public string Text;
                public void Render(ViewContext viewContext, TextWriter writer) { writer.Write(Text); }
            }
            /// <summary>
            /// A known name gives a view that writes "kind:name", so the response text shows both
            /// which view was chosen and whether it came through FindView or FindPartialView; an
            /// unknown name gives a not-found result that lists the searched name.
            /// </summary>
            ViewEngineResult find(string name, string kind)
            {
                return names.Contains(name) ? new ViewEngineResult(new TestView { Text = kind + ":" + name }, this) : new ViewEngineResult(new string[] { name });
            }
            public ViewEngineResult FindView(ControllerContext c, string viewName, string masterName, bool useCache) { return find(viewName, "view"); }
            public ViewEngineResult FindPartialView(ControllerContext c, string partialViewName, bool useCache) { return find(partialViewName, "partial"); }
            public void ReleaseView(ControllerContext c, IView view) { }
        }

        static MsControllerTests()
        {
            // ViewEngines.Engines is static, so after the clear the test engine is the only one
            // any controller in the process can resolve views from.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new TestViewEngine());
        }

        static string Invoke(string action, FakeHttpContext http, out TestController controller)
        {
            controller = new TestController();
            var context = http.ControllerContext(controller, action);
            // InvokeAction returns false when no action matches the name, so this assert stops a
            // misspelled action from passing as empty output.
            Assert.True(controller.ActionInvoker.InvokeAction(context, action));
            return http.Response.Output.ToString();
        }

        [Fact]
        public void ActionExceptionShowsTheActionsViewOrErrorViewWithTheMessage()
        {
            TestController controller;
            // Save threw, yet the response is its own view: the exception is turned into a
            // rendered view and not a failed request.
            Assert.Equal("view:Save", Invoke("Save", new FakeHttpContext(new FakeRequest()), out controller));
            var messages = (UserMessageList)controller.TempData["UserMessages"];
            Assert.Equal("Name is missing", Assert.Single(messages.Errors).Text);

            // No "Delete" view exists, so the thrown exception ends in the shared _ErrorGeneral
            // view.
            Assert.Equal("view:_ErrorGeneral", Invoke("Delete", new FakeHttpContext(new FakeRequest()), out controller));
        }

        [Fact]
        public void ViewOrPartialViewGivesPartialViewsToAjaxRequests()
        {
            TestController controller;
            Assert.Equal("view:List", Invoke("List", new FakeHttpContext(new FakeRequest()), out controller));
            // Only the ajax flag differs between the two calls, and it moves the same action from
            // FindView to FindPartialView.
            Assert.Equal("partial:List", Invoke("List", new FakeHttpContext(new FakeRequest(ajax: true)), out controller));
        }

        [Fact]
        public void UserMessageListSortsByTypeAndAddsInnerExceptions()
        {
            var list = new UserMessageList();
            list.AddError(new Exception("outer", new Exception("inner")));
            list.AddWarning("careful");
            list.AddInfo("saved");
            Assert.Equal(new[] { "outer", "inner" }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(list.Errors, m => m.Text)));
            Assert.True(list.ContainsWarnings && list.ContainsInfos);
            // 4 = two errors (outer and its inner exception) + one warning + one info.
            Assert.Equal(4, list.Count);
        }
    }
}

/*
 * Checks the view helpers through their output: JavaScript string escaping, select list building,
 * the grid pager footer and a read-only text box for a nested property. The helpers are called
 * without a real view, and the text box test builds its HtmlHelper on FakeHttpContext.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using Xunit;

namespace quaneLin.Tests.Mvc
{
    public class HelpersTests
    {
        [Fact]
        public void ViewHelpersEscapeSelectAndPage()
        {
            // Single quotes get a backslash, and both CRLF and a lone LF become the two characters
            // backslash n.
            Assert.Equal("it\\'s\\nnew\\n", JavaScriptString.Create("it's\r\nnew\n").ToString());
            // Backslashes are doubled and "</" becomes "<\/".
            Assert.Equal("C:\\\\maps\\\\it\\'s <b>bold<\\/b>", JavaScriptString.Create("C:\\maps\\it's <b>bold</b>").ToString());

            // The selected value "3" is not among the keys, yet it appears first and selected,
            // ahead of the dictionary's entries.
            var items = HtmlExtensions.KeyValueListToSelectList(new Dictionary<string, string> { { "1", "one" }, { "2", "two" } }, "3");
            Assert.Equal(new[] { "3", "1", "2" }, items.Select(i => i.Value).ToArray());
            Assert.True(items[0].Selected);
            // With showPleaseSelect, b is expected at index 2, one place later than without the
            // extra entry.
            Assert.True(HtmlExtensions.ListToSelectList(new List<string> { "a", "b" }, "b", showPleaseSelect: true)[2].Selected);
            // Integer items show their values as text.
            Assert.Equal(new[] { "10", "20" }, HtmlExtensions.ListToSelectList(new List<int> { 10, 20 }, 20).Select(i => i.Text).ToArray());

            // Page 2 of 3 links all three pages, marks page 2 with the "selected" class and
            // reports 10 of 30 records.
            string footer = MsGridHelper.MsGridFooter<object>(null, totalrecords: 30, recordscount: 10, currentpage: 2, totalpages: 3).ToString();
            Assert.Contains("<a href=\"?page=1\" >1</a>|<a href=\"?page=2\" class=\"selected\">2</a>|<a href=\"?page=3\" >3</a></span>", footer);
            Assert.Contains("Records 10/30", footer);
            // With a single page, the pager still shows one link, marked as selected.
            Assert.Contains("<span class=\"pager\"><a href=\"?page=1\" class=\"selected\">1</a></span>", MsGridHelper.MsGridFooter<object>(null, 5, 5, 1, 1).ToString());
        }

        public class Parcel
        {
            public Owner Owner { get; set; }
        }

        public class Owner
        {
            public string Name { get; set; }
        }

        [Fact]
        public void ReadOnlyTextBoxOfANestedPropertyKeepsItsFullName()
        {
            var viewData = new ViewDataDictionary<Parcel>(new Parcel { Owner = new Owner { Name = "Ann" } });
            var html = new HtmlHelper<Parcel>(new ViewContext { HttpContext = new FakeHttpContext(new FakeRequest()), ViewData = viewData, Writer = new StringWriter() }, new ViewPage { ViewData = viewData });
            // The extra argument makes the box read-only; the name must keep the full path
            // "Owner.Name", not just "Name".
            string box = html.TextBoxFor(m => m.Owner.Name, true).ToString();
            Assert.Contains("name=\"Owner.Name\"", box);
            Assert.Contains("readonly=\"readonly\"", box);
            Assert.Contains("value=\"Ann\"", box);
        }
    }
}

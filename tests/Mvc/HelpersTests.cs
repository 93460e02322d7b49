using System.Collections.Generic;
using System.Linq;
using quaneLin.Core3.Mvc;
using Xunit;

namespace quaneLin.Tests.Mvc
{
    public class HelpersTests
    {
        [Fact]
        public void ViewHelpersEscapeSelectAndPage()
        {
            Assert.Equal("it\\'s\\nnew\\n", JavaScriptString.Create("it's\r\nnew\n").ToString());

            var items = HtmlExtensions.KeyValueListToSelectList(new Dictionary<string, string> { { "1", "one" }, { "2", "two" } }, "3");
            Assert.Equal(new[] { "3", "1", "2" }, items.Select(i => i.Value).ToArray());
            Assert.True(items[0].Selected);
            Assert.True(HtmlExtensions.ListToSelectList(new List<string> { "a", "b" }, "b", showPleaseSelect: true)[2].Selected);

            string footer = MsGridHelper.MsGridFooter<object>(null, totalrecords: 30, recordscount: 10, currentpage: 2, totalpages: 3).ToString();
            Assert.Contains("<a href=\"?page=1\" >1</a>|<a href=\"?page=2\" class=\"selected\">2</a></span>", footer);
            Assert.Contains("Records 10/30", footer);
        }
    }
}

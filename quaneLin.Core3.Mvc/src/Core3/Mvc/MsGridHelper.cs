/*
 * HTML helper extensions that return raw HTML strings: header cells with sort links, and a footer
 * with page links and a record summary.
 */
using System.Web.Mvc;

namespace quaneLin.Core3.Mvc
{
	public static class MsGridHelper
	{
		public static MvcHtmlString MsGridRow<TModel>(this HtmlHelper<TModel> htmlHelper, params string[] columnNames)
		{
			// Row rendering returns null, so it produces no markup.
			return null;
		}

		public static MvcHtmlString MsGridHeader<TModel>(this HtmlHelper<TModel> htmlHelper, params string[] columnNames)
		{
			var helperResult = string.Empty;
			foreach (var item in columnNames)
			{
				// Each header links to ascending sort on its column, so "Name" gives
				// "?sort=Name&sortdir=ASC".
				var sort = string.Format("?sort={0}&sortdir={1}", item, "ASC");
				var arrowUp = "<span class=\"ui-icon-triangle-1-s ui-icon\"></span>";
				// The triangle icon sits before the link inside each header cell.
				helperResult += string.Format("<th class=\"ui-widget-header\">{2}<a href=\"{1}\">{0}</a></th>", item, sort, arrowUp);
			}
			return MvcHtmlString.Create(helperResult);
		}

		public static MvcHtmlString MsGridFooter<TModel>(this HtmlHelper<TModel> htmlHelper, int totalrecords = -1, int recordscount = -1, int currentpage = -1, int totalpages = -1)
		{
			var helperResult = string.Empty;
			var pagerlinks = string.Empty;

			// Pages run from 1 to totalpages, so with totalpages 3 links 1, 2 and 3 appear; the
			// default -1 gives no links.
			for (int i = 1; i <= totalpages; i++)
			{
				// Only the link matching the current page gets the "selected" class.
				var selected = (i == currentpage) ? "class=\"selected\"" : "";
				var page = "?page=" + i;
				pagerlinks += string.Format("<a href=\"{2}\" {1}>{0}</a>|", i, selected, page);
			}
			// Drops the trailing separator, so "1|2|3|" becomes "1|2|3".
			pagerlinks = (string.IsNullOrEmpty(pagerlinks)) ? pagerlinks : pagerlinks.Substring(0, pagerlinks.Length - 1);
			helperResult += string.Format("<span class=\"pager\">{0}</span>", pagerlinks);
			// When counts are not passed, the defaults show as "Records -1/-1".
			helperResult += string.Format("<span class=\"recordsum\" >Records {0}/{1}</span>", recordscount, totalrecords);

			return MvcHtmlString.Create(helperResult);
		}
	}
}

/*
 * Escapes text for a single-quoted JavaScript literal: backslashes come first so later escapes are
 * not doubled, then quotes and "</", and each CRLF, LF or CR becomes \n.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace quaneLin.Core3.Mvc {
    public class JavaScriptString {
        public static MvcHtmlString Create(string value) {
            return MvcHtmlString.Create(replaceNewlines(value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("</", "<\\/"), "\\n"));
        }

        private static string replaceNewlines(string blockOfText, string replaceWith) {
            return blockOfText.Replace("\r\n", replaceWith).Replace("\n", replaceWith).Replace("\r", replaceWith);
        }

    }
}

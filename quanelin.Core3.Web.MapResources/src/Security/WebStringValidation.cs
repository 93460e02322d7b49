using System;
using System.Text.RegularExpressions;

namespace quanelin.Core3.Web.Security
{
    /// <summary>
    /// Tells which kind of text an attribute value holds, so it can be shown as a link.
    /// </summary>
    public static class WebStringValidation
    {
        private static readonly Regex windowsPath = new Regex(@"^([a-zA-Z]:\\|\\\\[^\\/:*?""<>|]+\\[^\\/:*?""<>|]+)[^/:*?""<>|]*$");
        private static readonly Regex email = new Regex(@"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");

        /// <summary>
        /// A drive path (C:\...) or a UNC path (\\server\share...).
        /// </summary>
        public static bool IsWindowsPath(string value)
        {
            return !string.IsNullOrEmpty(value) && windowsPath.IsMatch(value);
        }

        /// <summary>
        /// An absolute http, https or ftp address.
        /// </summary>
        public static bool IsUrl(string value)
        {
            Uri uri;
            return !string.IsNullOrEmpty(value) && Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
        }

        public static bool IsEmail(string value)
        {
            return !string.IsNullOrEmpty(value) && email.IsMatch(value);
        }
    }
}

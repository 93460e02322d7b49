/*
 * Sends HTTP requests through HttpWebRequest and returns the raw WebResponse, which the caller is
 * responsible for closing. Request does the sending. Get passes it an empty body, and both Post
 * overloads turn form data into a UTF-8 application/x-www-form-urlencoded body before calling it.
 * ParseQueryString goes the other way, turning a query string into a NameValueCollection.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

namespace quanelin.Core3.Web.MapResources
{
    internal static class HttpUtility
    {
        public static WebResponse Request(string url, string httpmethod, string contentType, byte[] postdata)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = httpmethod;
            // Without this, a request with a body would first send an Expect: 100-continue header
            // and wait for the server's interim reply.
            request.ServicePoint.Expect100Continue = false;
            WebResponse response = null;
            // An empty body means no Content-Type and no request stream, so a GET carries no
            // payload.
            if (postdata.Length > 0)
            {
                request.ContentType = contentType;
                using (var requeststream = request.GetRequestStream())
                {
                    requeststream.Write(postdata, 0, postdata.Length);
                }
                response = request.GetResponse();
            }
            else
            {
                response = request.GetResponse();
            }
            return response;
        }
        public static WebResponse Post(string url, NameValueCollection formparams)
        {
            string formquerystring = string.Empty;
            // Pairs are joined with '&' and both sides are escaped, so {name: "a b"} becomes
            // "name=a%20b". A key with several values yields them comma-joined by the indexer.
            foreach (var key in formparams.Keys)
            {
                var name = (string)key;
                var value = formparams[name];
                if (formquerystring.Length > 0)
                {
                    formquerystring += "&";
                }
                formquerystring += String.Format("{0}={1}", Uri.EscapeDataString(name), Uri.EscapeDataString(value));
            }
            if (formquerystring.Length>0 && formquerystring[0] == '?')
            {
                formquerystring = formquerystring.Substring(1);
            }
            byte[] postdata = Encoding.UTF8.GetBytes(formquerystring);
            return Request(url, "POST", "application/x-www-form-urlencoded; charset=utf-8", postdata);
        }
        public static WebResponse Post(string urlstring, string formquerystring = null)
        {
            if (formquerystring == null)
            {
                var url = new Uri(urlstring);
                formquerystring = url.Query;
                urlstring = url.OriginalString.Remove(url.OriginalString.Length - url.Query.Length);
            }
            // Uri.Query keeps its leading '?', which must not reach the body.
            if (formquerystring.Length > 0 && formquerystring[0] == '?')
            {
                formquerystring = formquerystring.Substring(1);
            }
            byte[] postdata = Encoding.UTF8.GetBytes(formquerystring);
            return Request(urlstring, "POST", "application/x-www-form-urlencoded; charset=utf-8", postdata);
        }
        public static WebResponse Get(string url)
        {
            return Request(url, "GET", string.Empty, new byte[] { });
        }
        static NameValueCollection ParseQueryString(string querystring)
        {
            NameValueCollection outputqueryparams = new NameValueCollection();
            // Null or empty input returns an empty collection; otherwise "?a=1&b=2" gives a=1 and
            // b=2, unescaped.
            if (!string.IsNullOrEmpty(querystring))
            {
                if (querystring[0] == '?')
                {
                    querystring = querystring.Substring(1);
                }
                var queryParams = querystring.Split("&".ToCharArray());
                foreach (var p in queryParams)
                {
                    var ps = p.Split("=".ToCharArray());
                    outputqueryparams.Add(Uri.UnescapeDataString(ps[0]), Uri.UnescapeDataString(ps[1]));
                }
            }
            return outputqueryparams;
        }
    }
}

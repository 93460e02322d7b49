/*
 * Implements the exchange contract over HTTP instead of a database connection. Every operation
 * builds a URL from ApiUrl, a fixed path and queryId, serializes queryParams (or DataTable
 * batches) to JSON, and sends it through httpPost. Before each request, httpPost attaches a bearer
 * token, logging in lazily from the stored credentials when no token is set yet. Responses are
 * parsed per operation, and parse failures are rethrown as StreetappsApiException. The command
 * text arguments are not sent; the server selects the statement by queryId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using quaneLin.Core3.Data.DbHelpers;
using quaneLin.Core3.Data.StreetappsApiHelpers;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    public class StreetappsApiExchangeRepository : IExchangeRepository
    {
        private string apiUrl;

        /// <summary>
        /// The base URL is concatenated directly with paths such as "/diep/nonquery/" + queryId, so
        /// it should carry no trailing slash, or a double slash results. Null is rejected with
        /// ArgumentNullException and blank text with ArgumentException.
        /// </summary>
        public string ApiUrl // https://server/api
        {
            get { return apiUrl; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("ApiUrl");
                }
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("cannot be empty", "ApiUrl");
                }
                this.apiUrl = value;
            }
        }
        /// <summary>
        /// When this is empty and ApiUsername is set, the first request logs in and stores the
        /// returned token here, and later requests reuse it.
        /// </summary>
        public string ApiToken { get; set; } // either set this to login or let the class do it for you
        public string ApiUsername { get; set; }
        public string ApiPassword { get; set; }

        /// <summary>
        /// Passed to StreetappsApiUtility.DataTableToJson when a DataTable is split into request
        /// bodies.
        /// </summary>
        public long UploadMaxSize { get; set; }

        /// <summary>
        /// Handed to each new WebDownload created by httpPost.
        /// </summary>
        public int RequestTimeOut { get; set; }

        /// <summary>
        /// All constructors assign through the ApiUrl setter, so an invalid URL fails at
        /// construction.
        /// </summary>
        public StreetappsApiExchangeRepository(string apiUrl)
        {
            this.ApiUrl = apiUrl;
        }

        public StreetappsApiExchangeRepository(string apiUrl, string apiToken)
        {
            this.ApiUrl = apiUrl;
            this.ApiToken = apiToken;
        }

        public StreetappsApiExchangeRepository(string apiUrl, string apiUsername, string apiPassword)
        {
            this.ApiUrl = apiUrl;
            this.ApiUsername = apiUsername;
            this.ApiPassword = apiPassword;
        }

        /// <summary>
        /// Login runs only when no token exists and a username is set; with neither, the request
        /// goes out without an Authorization header. A stored token is never refreshed here, so an
        /// expired token keeps being sent until ApiToken is cleared or replaced.
        /// </summary>
        private void authorizeRequest(WebClient webc)
        {
            if (string.IsNullOrEmpty(this.ApiToken) && !string.IsNullOrEmpty(this.ApiUsername))
            {
                this.ApiToken = StreetappsApiUtility.Login(this.ApiUrl, ApiUsername, ApiPassword);
            }
            if (!string.IsNullOrEmpty(this.ApiToken))
            {
                webc.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.ApiToken;
            }
        }
        /// <summary>
        /// Posts the body and returns the non-empty response text; every failure surfaces as an
        /// exception, never as a null return.
        /// </summary>
        private string httpPost(string url, string json = null)
        {
            WebDownload webc = new WebDownload(this.RequestTimeOut);
            webc.Encoding = System.Text.Encoding.UTF8;
            authorizeRequest(webc);
            if(!string.IsNullOrWhiteSpace(json))
            {
                webc.Headers[HttpRequestHeader.ContentType] = "application/json";
            }
            string resp = null;
            try
            {
                // A null body is sent as an empty string, and in that case no JSON content type is
                // set.
                resp = webc.UploadString(url, "POST", (json == null ? string.Empty : json));
                if(string.IsNullOrEmpty(resp))
                {
                    throw new StreetappsApiException("Empty response");
                }
                return resp;
            }
            catch (WebException ex)
            {
                // No response object means the request never got an HTTP reply. This plain
                // Exception is thrown from inside a catch clause, so the general handler below
                // does not rewrap it.
                if (ex.Response == null)
                {
                    throw new Exception("Connection error", ex);
                }
                else
                {
                    HttpWebResponse httpResp = (HttpWebResponse)ex.Response;
                    // Reads the error body from the failed response; any read failure just leaves
                    // resp null, so the status line is still reported.
                    if (string.IsNullOrWhiteSpace(resp))
                    {
                        try
                        {
                            using (StreamReader reader = new StreamReader(httpResp.GetResponseStream()))
                            {
                                resp = reader.ReadToEnd();
                            }
                        }
                        catch
                        {
                            resp = null;
                        }
                    }
                    string message = null;
                    if(!string.IsNullOrWhiteSpace(resp))
                    {
                        try
                        {
                            // Expects a body shaped like {"error":{"name":...,"message":...}}; any
                            // other shape leaves message null, and the thrown text then ends after
                            // the status description.
                            dynamic parsed = JsonConvert.DeserializeObject(resp);
                            message = parsed.error.name + "(" + parsed.error.message + ")";
                        }
                        catch
                        {
                            message = null;
                        }
                    }
                    throw new StreetappsApiException($"Response was {httpResp.StatusCode} ({httpResp.StatusDescription}): " + message, ex);
                }
            }
            catch (Exception ex)
            {
                // Wraps any other failure from the try block, including the empty-response
                // exception raised above, and adds the URL to the message.
                throw new StreetappsApiException("HTTP POST failed: " + url, ex);
            }
        }

        public int NonQuery(string queryId, string query, Dictionary<string, object> queryParams = null)
        {
            // Null queryParams serializes as null, giving {"queryParams":null}. The reply must be
            // a JSON array, and only its first element's rowsAffected is read.
            string nqurl = apiUrl + "/diep/nonquery/" + queryId;
            string postjs = "{\"queryParams\":" + JsonConvert.SerializeObject(queryParams) + "}";
            string resp = httpPost(nqurl, postjs);
            try
            {
                dynamic parsed = JsonConvert.DeserializeObject(resp);
                int rowsAffected = parsed[0].rowsAffected;
                return rowsAffected;
            }
            catch (Exception ex)
            {
                throw new StreetappsApiException("Error parsing HTTP response", ex);
            }
        }

        /// <summary>
        /// Json.NET maps each array element's rowsAffected value onto this field.
        /// </summary>
        private class nonQueryResult
        {
            public int rowsAffected;
        }
        public int[] NonQuery(string queryId, string query, DataTable dt, Dictionary<string, object> queryParams = null)
        {
            string nqurl = apiUrl + "/diep/nonquery/" + queryId;

            // The table may be split into several JSON bodies, and they are posted one after
            // another to the same URL. Counts from all replies are appended in order. A failure
            // partway throws after the earlier bodies have already been sent, and an empty list
            // returns an empty array.
            string[] jsList = StreetappsApiUtility.DataTableToJson(dt, this.UploadMaxSize, queryParams);

            List<int> rowsAffectedList = new List<int>();
            foreach(string json in jsList)
            {
                string resp = httpPost(nqurl, json);
                try
                {
                    var parsed = (List<nonQueryResult>)JsonConvert.DeserializeObject(resp, typeof(List<nonQueryResult>));
                    foreach (var item in parsed)
                    {
                        rowsAffectedList.Add(item.rowsAffected);
                    }
                }
                catch (Exception ex)
                {
                    throw new StreetappsApiException("Error parsing HTTP response", ex);
                }
            }
            return rowsAffectedList.ToArray();
        }

        public DataTable GetData(string queryId, string sqlcommand, int pagesize, int pagenumber, Dictionary<string, object> queryParams = null)
        {
            // Paging travels in the query string, while the parameters go in the JSON body. For
            // example, pagesize 50 and pagenumber 2 yield "?pageSize=50&pagenumber=2".
            string qurl = apiUrl + "/diep/getdata/" + queryId + "?pageSize=" + pagesize.ToString() + "&pagenumber=" + pagenumber.ToString();
            string postjs = "{\"queryParams\":" + JsonConvert.SerializeObject(queryParams) + "}";
            string resp = httpPost(qurl, postjs);
            try
            {
                // The reply may describe several tables, but only the first is returned; a missing
                // table also ends up in the parse-error exception.
                DataTable dt = StreetappsApiUtility.JsonToDataTableArray(resp)[0];
                return dt;
            }
            catch (Exception ex)
            {
                throw new StreetappsApiException("Error parsing HTTP response", ex);
            }
        }

        public int GetPageCount(string queryId, string sqlcommand, int pagesize, Dictionary<string, object> queryParams = null)
        {
            // Same body as GetData, but posted to the "/pagecount" subpath with pageSize only; the
            // reply must carry a top-level pageCount number.
            string qurl = apiUrl + "/diep/getdata/" + queryId + "/pagecount?pageSize=" + pagesize.ToString();
            string postjs = "{\"queryParams\":" + JsonConvert.SerializeObject(queryParams) + "}";
            string resp = httpPost(qurl, postjs);
            try
            {
                dynamic parsed = JsonConvert.DeserializeObject(resp);
                int pageCount = parsed.pageCount;
                return pageCount;
            }
            catch (Exception ex)
            {
                throw new StreetappsApiException("Error parsing HTTP response", ex);
            }
        }
    }
}

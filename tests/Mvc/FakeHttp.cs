/*
 * Supplies just the HttpContextBase members the MVC tests touch; FakeHttpContext ties a
 * FakeRequest and a FakeResponse together. Its ControllerContext method builds route data and
 * attaches the context to a controller, giving binders, attributes and helpers a complete
 * controller context.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace quaneLin.Tests.Mvc
{
    /// <summary>
    /// Test doubles of the HTTP context an MVC 3 controller runs in (request with a body and headers,
    /// response writing into a string, no cache).
    /// </summary>
    class FakeRequest : HttpRequestBase
    {
        readonly NameValueCollection headers = new NameValueCollection();
        /// <summary>
        /// Without JSON the content type stays empty and the body stays an empty stream, which the
        /// JSON binders read as no JSON.
        /// </summary>
        string contentType = "";
        Stream body = new MemoryStream();
        public FakeRequest(string json = null, bool ajax = false)
        {
            // The body is UTF-8 and marked as JSON, the content type the JSON binders look for.
            if (json != null) { contentType = "application/json; charset=utf-8"; body = new MemoryStream(Encoding.UTF8.GetBytes(json)); }
            // The header ASP.NET MVC checks to treat a request as AJAX.
            if (ajax) headers["X-Requested-With"] = "XMLHttpRequest";
        }
        public override string ContentType { get { return contentType; } set { contentType = value; } }
        public override Stream InputStream { get { return body; } }
        public override NameValueCollection Headers { get { return headers; } }
        /// <summary>
        /// Form and QueryString are new empty collections on each read, so values added to them are
        /// not kept.
        /// </summary>
        public override NameValueCollection Form { get { return new NameValueCollection(); } }
        public override NameValueCollection QueryString { get { return new NameValueCollection(); } }
        /// <summary>
        /// The indexer looks only at headers, not at form or query values.
        /// </summary>
        public override string this[string key] { get { return headers[key]; } }
        /// <summary>
        /// Every fake request is a POST.
        /// </summary>
        public override string HttpMethod { get { return "POST"; } }
        /// <summary>
        /// A no-op, so request validation never rejects input in tests.
        /// </summary>
        public override void ValidateInput() { }
    }

    /// <summary>
    /// Both overrides are no-ops, so output caching settings made during a test have no effect.
    /// </summary>
    class FakeCache : HttpCachePolicyBase
    {
        public override void SetProxyMaxAge(TimeSpan delta) { }
        public override void AddValidationCallback(HttpCacheValidateHandler handler, object data) { }
    }

    class FakeResponse : HttpResponseBase
    {
        /// <summary>
        /// Everything written to the response collects here for the lifetime of the context.
        /// </summary>
        readonly StringWriter output = new StringWriter();
        public override TextWriter Output { get { return output; } }
        /// <summary>
        /// A new FakeCache on each read, since the cache keeps no state.
        /// </summary>
        public override HttpCachePolicyBase Cache { get { return new FakeCache(); } }
        public override int StatusCode { get; set; }
    }

    class FakeHttpContext : HttpContextBase
    {
        readonly FakeRequest request;
        readonly FakeResponse response = new FakeResponse();
        readonly Hashtable items = new Hashtable();
        public FakeHttpContext(FakeRequest request, IPrincipal user = null)
        {
            this.request = request;
            // Without a given user, an anonymous principal with an empty name and no roles stands
            // in, so User is never null.
            User = user ?? new GenericPrincipal(new GenericIdentity(""), new string[0]);
        }
        public override HttpRequestBase Request { get { return request; } }
        public override HttpResponseBase Response { get { return response; } }
        public override IDictionary Items { get { return items; } }
        public override IPrincipal User { get; set; }

        public ControllerContext ControllerContext(ControllerBase controller, string action)
        {
            var routeData = new RouteData();
            // The controller route value is always "Test"; only the action name varies.
            routeData.Values["controller"] = "Test";
            routeData.Values["action"] = action;
            var context = new ControllerContext(this, routeData, controller);
            // Setting the controller's own context lets code that goes through the controller see
            // this fake HTTP context too.
            controller.ControllerContext = context;
            return context;
        }
    }
}

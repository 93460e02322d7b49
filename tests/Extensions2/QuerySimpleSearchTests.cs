using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web;
using System.Web.Routing;
using quanelin.Core3.Web.bralevia.Extension.QuerySimpleSearch;
using Xunit;

namespace quaneLin.Tests.Extensions2
{
    /// <summary>
    /// QuerySimpleSearch (014) as the application's start loads it: it queries Oracle through OLE DB, which
    /// Mono lacks, so the application's Web.config leaves it disabled and only its start and routes run here.
    /// </summary>
    public class QuerySimpleSearchTests
    {
        class Request : HttpRequestBase
        {
            readonly string path;
            public Request(string path) { this.path = path; }
            public override string AppRelativeCurrentExecutionFilePath { get { return path; } }
            public override string PathInfo { get { return ""; } }
        }

        class Context : HttpContextBase
        {
            readonly HttpRequestBase request;
            public Context(string path) { request = new Request(path); }
            public override HttpRequestBase Request { get { return request; } }
        }

        [Fact]
        public void InitializeTakesTheEnabledParameterAndRoutes()
        {
            // The configuration manager writes enabled into every extension's entry.
            QuerySimpleSearchController.Initialize("search", new NameValueCollection { { "enabled", "true" }, { "connectionString", "Provider=OraOLEDB.Oracle;Data Source=127.0.0.1" }, { "commandTimeout", "10" } });
            Assert.Throws<ProviderException>(() => QuerySimpleSearchController.Initialize("search", new NameValueCollection { { "connectionString", "x" }, { "other", "1" } }));

            var routes = new RouteCollection();
            new QuerySimpleSearchController().RegisterRoutes(routes);
            var suggestion = routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/search/THEMEN.json"));
            Assert.Equal("Suggestion", suggestion.Values["action"]);
            Assert.Equal("THEMEN", suggestion.Values["fieldname"]);
            Assert.Equal("json", suggestion.Values["format"]);
            Assert.Equal("Query", routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/search")).Values["action"]);
        }
    }
}

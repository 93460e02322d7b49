/*
 * Unit tests that run inside the test process, without the web fixture, against the query
 * extension controllers. Request and Context are minimal HttpContextBase fakes that give only an
 * app-relative path and an empty PathInfo, which is all RouteCollection.GetRouteData needs to
 * match routes. The first test checks that QuerySimpleSearchController.Initialize accepts its
 * parameters when enabled is among them and throws otherwise, and which actions its routes choose.
 * The second does the same for a QueryBaseController subclass and reads a suggestion list from an
 * in-memory SQLite query.
 */
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Data.SQLite;
using System.Linq;
using System.Web;
using System.Web.Routing;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.Extension.QueryBase.Controllers;
using quanelin.Core3.Web.bralevia.Extension.QueryBase.Models;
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
        /// <summary>
        /// Overrides only what route matching reads; any other member of HttpRequestBase throws
        /// NotImplementedException if called.
        /// </summary>
        class Request : HttpRequestBase
        {
            readonly string path;
            public Request(string path) { this.path = path; }
            public override string AppRelativeCurrentExecutionFilePath { get { return path; } }
            /// <summary>
            /// Empty, so the whole path comes from AppRelativeCurrentExecutionFilePath, which must
            /// start with "~/".
            /// </summary>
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
            // Without enabled and with the unknown key "other", Initialize throws
            // ProviderException; the test does not tell which of the two causes it.
            Assert.Throws<ProviderException>(() => QuerySimpleSearchController.Initialize("search", new NameValueCollection { { "connectionString", "x" }, { "other", "1" } }));

            var routes = new RouteCollection();
            new QuerySimpleSearchController().RegisterRoutes(routes);
            // Route values for a field name followed by ".json": THEMEN becomes fieldname, json
            // the format, and the action is Suggestion.
            var suggestion = routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/search/THEMEN.json"));
            Assert.Equal("Suggestion", suggestion.Values["action"]);
            Assert.Equal("THEMEN", suggestion.Values["fieldname"]);
            Assert.Equal("json", suggestion.Values["format"]);
            // The bare extension path without a field name selects the Query action.
            Assert.Equal("Query", routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/search")).Values["action"]);
        }

        /// <summary>A query extension whose suggestions come from a SQLite query.</summary>
        class CitiesController : QueryBaseController
        {
            public override string Name { get { return "cities"; } }
            public override string LayerName { get { return "Cities"; } }
            public override string MapresourceName { get { return "map"; } }
            /// <summary>
            /// Query results are not used by these tests, so null is enough.
            /// </summary>
            protected override DataResultModel getQuery(NameValueCollection parameters) { return null; }
            protected override SuggestionModel getSuggestion(string fieldname, NameValueCollection parameters)
            {
                var connection = new SQLiteConnection("Data Source=:memory:");
                // The SELECT needs no tables: it gives two rows, Vienna with ID 1 and a row with a
                // null NAME and ID 2; the connection is handed over unopened.
                return createSuggestionModel(connection, new SQLiteCommand("select 'Vienna' as NAME, 1 as ID union all select null, 2", connection));
            }
            /// <summary>
            /// Exposes the protected getSuggestion; parameters are null because this override
            /// ignores them.
            /// </summary>
            public SuggestionModel Suggest() { return getSuggestion("NAME", null); }
        }

        [Fact]
        public void QueryBaseRoutesAndSuggestsRowsWithoutText()
        {
            var routes = new RouteCollection();
            new CitiesController().RegisterRoutes(routes);
            var suggestion = routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/cities/NAME.json"));
            // The route fills controller with "Cities" for this subclass, and the action for a
            // field name with ".json" is Suggestion, as in the other extension.
            Assert.Equal("Cities", suggestion.Values["controller"]);
            Assert.Equal("Suggestion", suggestion.Values["action"]);
            Assert.Equal("Query", routes.GetRouteData(new Context("~/applications/app/mapresources/map/extensions/cities")).Values["action"]);

            // A row whose text is null is suggested with an empty text.
            Assert.Equal(new[] { "Vienna", "" }, new CitiesController().Suggest().Select(i => i.DisplayString));
        }
    }
}

/*
 * Builds Application objects by hand, with no config file, and reads them back through the getters
 * under different role lists. The first test checks that a name clash between a direct resource
 * and a repository resource goes to the direct one. The second test checks that webservices are
 * filtered by the roles set on the application itself.
 */
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.MapResources;
using Xunit;

namespace quaneLin.Tests.Metadata
{
    /// <summary>
    /// Application's merge of its own and its repositories' map resources, and its webservices by role.
    /// </summary>
    public class CoreModelTests
    {
        [Fact]
        public void DirectResourcesWinOverRepositoryResourcesOfTheSameName()
        {
            var app = new Application("a", "A");
            // The direct WMS resource and the repository's XYZ render resource share the key
            // "topo", so the lookup below shows which one survives the merge.
            var direct = new BraleviaMapResourceWMS("topo", "Direct", "http://127.0.0.1/wms", null);
            var render = new BraleviaMapResourceXYZ("topo", "From repository", "http://127.0.0.1/{z}/{x}/{y}", null);
            // Private and limited to "editors", so this query resource should appear only for
            // callers holding that role.
            var query = new BraleviaMapResourceAGS("topo_q", "Query", "http://127.0.0.1/ags", null, MapTypeAGS.Image, 100) { IsPrivate = true };
            query.AddRoleName("editors");
            app.AddMapResources(direct);
            app.AddMapRepositories(new BraleviaMapRepository(render, query, null, "topo"));

            Assert.Same(direct, app.GetMapResources()["topo"]);
            // The parameterless overload applies no role filter, so the private "topo_q" is listed
            // too, after "topo".
            Assert.Equal(new[] { "topo", "topo_q" }, app.GetMapResources().Keys);
            // With false the repository resources are left out, leaving only the direct "topo".
            Assert.Equal(new[] { "topo" }, app.GetMapResources(false).Keys);
            // "viewers" does not match the "editors" role of the private resource, so only "topo"
            // is left.
            Assert.Equal(new[] { "topo" }, app.GetMapResources(new[] { "viewers" }).Keys);
            Assert.Equal(new[] { "topo", "topo_q" }, app.GetMapResources(new[] { "viewers", "editors" }).Keys);
        }

        [Fact]
        public void WebservicesNeedOneOfTheApplicationsRoles()
        {
            var app = new Application("a", "A");
            app.AddWebservice(new Webservice("search", "http://127.0.0.1/search", WebserviceType.SPATIALHTML));
            // While the application has no roles, an empty role list still reaches the webservice.
            Assert.Equal(new[] { "search" }, app.GetWebservices(new string[0]).Keys);
            // Once the application carries a role, a caller needs at least one matching role to
            // see any webservice.
            app.AddRoleName("staff");
            Assert.Empty(app.GetWebservices(new string[0]));
            Assert.Empty(app.GetWebservices(new[] { "viewers" }));
            Assert.Equal(new[] { "search" }, app.GetWebservices(new[] { "viewers", "staff" }).Keys);
        }
    }
}

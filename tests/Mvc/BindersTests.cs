/*
 * Drives the custom model binders, the JSON value provider factory, ListRequest defaults and the
 * role-based authorize attribute against FakeHttpContext requests, without a running server.
 * BindingContext builds the model-binding context that the binders need. Authorize runs the
 * attribute's OnAuthorization for the TestController "List" action and returns the result it sets.
 * Checks that depend on appSettings run in a separate application domain with its own config file
 * and report back through domain data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Configuration;
using System.Security.Principal;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using quaneLin.Intern.Resources.Web.Models;
using Xunit;

namespace quaneLin.Tests.Mvc
{
    public class BindersTests
    {
        /// <summary>
        /// Target model: Ids is a list, so the binder has to handle JSON arrays, and it stays null
        /// when the body has no ids.
        /// </summary>
        public class Filter
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public List<int> Ids { get; set; }
        }

        /// <summary>
        /// Nests Filter, to test binding a dotted path such as Filter.Name.
        /// </summary>
        public class Search
        {
            public string Text { get; set; }
            public Filter Filter { get; set; }
        }

        /// <summary>
        /// Metadata comes from the current metadata provider for the bare type, with no model
        /// accessor. The value provider is left null for TypedModelBinder, which reads the request
        /// body itself.
        /// </summary>
        static ModelBindingContext BindingContext(string modelName, System.Type type, IValueProvider provider = null)
        {
            return new ModelBindingContext
            {
                ModelName = modelName,
                ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, type),
                ValueProvider = provider
            };
        }

        [Fact]
        public void TypedModelBinderBindsTheModelNamedInTheJsonBody()
        {
            var http = new FakeHttpContext(new FakeRequest("{ \"filter\" : {\"Name\":\"roads\",\"Count\":3} }"));
            // ModelName "filter" picks the matching top-level key of the JSON body and binds its
            // object to Filter.
            var filter = (Filter)new TypedModelBinder().BindModel(http.ControllerContext(new MsControllerTests.TestController(), "List"), BindingContext("filter", typeof(Filter)));
            Assert.Equal("roads", filter.Name);
            Assert.Equal(3, filter.Count);
            // one of several parameters, named first or later
            foreach (string body in new[] { "{\"filter\":{\"Name\":\"roads\",\"Count\":3},\"page\":2}", "{\"page\":2,\"filter\":{\"Name\":\"rivers\",\"Count\":4,\"Ids\":[7]}}" })
            {
                var several = new FakeHttpContext(new FakeRequest(body));
                var bound = (Filter)new TypedModelBinder().BindModel(several.ControllerContext(new MsControllerTests.TestController(), "List"), BindingContext("filter", typeof(Filter)));
                // The first body yields roads with Count 3 and no ids, so Ids stays null and
                // counts as 0. The second yields rivers with Count 4 and Ids [7], which counts as
                // 1.
                Assert.Equal(body.Contains("roads") ? 3 : 4, bound.Count);
                Assert.Equal(body.Contains("roads") ? 0 : 1, bound.Ids == null ? 0 : bound.Ids.Count);
            }

            var form = new FakeHttpContext(new FakeRequest());
            // A request without a JSON body gives null, not an empty Filter.
            Assert.Null(new TypedModelBinder().BindModel(form.ControllerContext(new MsControllerTests.TestController(), "List"), BindingContext("filter", typeof(Filter))));
        }

        [Fact]
        public void JsonValueProviderFlattensListsAndObjectsAndDictionariesBind()
        {
            var http = new FakeHttpContext(new FakeRequest("{\"name\":\"n\",\"ids\":[4,5],\"attrs\":{\"k\":\"v\",\"deep\":{\"x\":1}}}"));
            var context = http.ControllerContext(new MsControllerTests.TestController(), "List");
            IValueProvider provider = new ExtendedJsonValueProviderFactory().GetValueProvider(context);

            // "NAME" finds the key "name", so lookups ignore case.
            Assert.Equal("n", provider.GetValue("NAME").AttemptedValue);
            // Arrays are flattened to indexed keys, and RawValue keeps the number as an int, since
            // Equals with 5 would fail for any other type.
            Assert.Equal(5, provider.GetValue("ids[1]").RawValue);
            Assert.Equal("v", provider.GetValue("attrs.k").AttemptedValue);
            // Nested objects become dotted keys at any depth, such as attrs.deep.x.
            Assert.Equal(1, provider.GetValue("attrs.deep.x").RawValue);

            var nested = new FakeHttpContext(new FakeRequest("{\"Text\":\"main\",\"Filter\":{\"Name\":\"roads\",\"Count\":3}}"));
            var nestedContext = nested.ControllerContext(new MsControllerTests.TestController(), "List");
            // An empty model name lets DefaultModelBinder bind Search from the top-level keys and
            // Filter from the "Filter." keys.
            var search = (Search)new DefaultModelBinder().BindModel(nestedContext, BindingContext("", typeof(Search), new ExtendedJsonValueProviderFactory().GetValueProvider(nestedContext)));
            Assert.Equal("roads", search.Filter.Name);
            Assert.Equal(3, search.Filter.Count);

            // The value under "attrs" is itself a dictionary, which TypedDictionaryModelBinder
            // copies into a typed Dictionary<string, string>.
            var attrs = (Dictionary<string, string>)new TypedDictionaryModelBinder().BindModel(context, BindingContext("attrs", typeof(Dictionary<string, string>), new DictionaryValueProvider<object>(new Dictionary<string, object> { { "attrs", new Dictionary<string, object> { { "k", "v" } } } }, null)));
            Assert.Equal("v", attrs["k"]);
            var form = new NameValueCollection { { "names[0].Key", "7" }, { "names[0].Value", "Mill" } };
            // Form-style names[0].Key and names[0].Value entries bind as well: the key text "7" is
            // converted to the int 7.
            var names = (Dictionary<int, string>)new TypedDictionaryModelBinder().BindModel(context, BindingContext("names", typeof(Dictionary<int, string>), new NameValueCollectionValueProvider(form, CultureInfo.InvariantCulture)));
            Assert.Equal("Mill", names[7]);

            // Without a JSON content type and body the factory returns no provider.
            Assert.Null(new ExtendedJsonValueProviderFactory().GetValueProvider(new FakeHttpContext(new FakeRequest()).ControllerContext(new MsControllerTests.TestController(), "List")));
        }

        [Fact]
        public void ListRequestBindsThePostedValuesOverItsDefaults()
        {
            var context = new FakeHttpContext(new FakeRequest()).ControllerContext(new MsControllerTests.TestController(), "List");
            var form = new NameValueCollection { { "take", "20" }, { "skip", "40" } };
            var request = (ListRequest)new DefaultModelBinder().BindModel(context, BindingContext("", typeof(ListRequest), new NameValueCollectionValueProvider(form, CultureInfo.InvariantCulture)));
            // The defaults are applied after binding, yet the posted take 20 and skip 40 are
            // expected to stay, and Page ends up as 1.
            request.SetDefaultValues(10, 0, 1);
            Assert.Equal(20, request.Take);
            Assert.Equal(40, request.Skip);
            Assert.Equal(1, request.Page);
        }

        static ActionResult Authorize(AuthorizeRoleManagerAttribute attribute, IPrincipal user)
        {
            // A null user here means an anonymous principal, since FakeHttpContext substitutes
            // one.
            var http = new FakeHttpContext(new FakeRequest(), user);
            var controller = new MsControllerTests.TestController();
            var context = http.ControllerContext(controller, "List");
            var action = new ReflectedControllerDescriptor(typeof(MsControllerTests.TestController)).FindAction(context, "List");
            var authorization = new AuthorizationContext(context, action);
            attribute.OnAuthorization(authorization);
            // A null Result means the attribute let the request through.
            return authorization.Result;
        }

        [Fact]
        public void AuthorizeRoleManagerTakesTheRolesFromAppSettings()
        {
            // appSettings cannot be changed in the test host: the checks run in a domain with their own config file
            string config = Path.Combine(Path.GetTempPath(), "authorizetests_" + Guid.NewGuid().ToString("N") + ".config");
            // The roles are a comma-separated list, so both Admin and Editor are accepted.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"AdminRoles\" value=\"Admin,Editor\" /></appSettings></configuration>");
            // The new domain reads this file as its configuration, which makes AdminRoles visible
            // to ConfigurationManager there.
            AppDomain domain = AppDomain.CreateDomain("authorize", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack runs the static check in the other domain; the outcome comes back as
                // the string stored under "result".
                domain.DoCallBack(AuthorizeInDomain);
                Assert.Equal("ok", domain.GetData("result"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        static void AuthorizeInDomain()
        {
            var attribute = new AuthorizeRoleManagerAttribute { RolesAppSettingsKey = "AdminRoles" };
            // Editor passes, Viewer and the anonymous user get HttpUnauthorizedResult. An
            // attribute set to act only when the role manager is on lets the anonymous user pass,
            // because the role manager is off here.
            bool ok = Authorize(attribute, new GenericPrincipal(new GenericIdentity("ann"), new[] { "Editor" })) == null
                && Authorize(attribute, new GenericPrincipal(new GenericIdentity("bob"), new[] { "Viewer" })) is HttpUnauthorizedResult
                && Authorize(attribute, null) is HttpUnauthorizedResult
                // without the role manager (off here) anyone passes when that is asked for
                && Authorize(new AuthorizeRoleManagerAttribute { OnlyIfRoleManagerEnabled = true }, null) == null;
            // A missing appSettings key must throw, so ok becomes false if no exception occurs.
            // When one does, its message is checked exactly.
            try { Authorize(new AuthorizeRoleManagerAttribute { RolesAppSettingsKey = "Missing" }, new GenericPrincipal(new GenericIdentity("ann"), new string[0])); ok = false; }
            catch (Exception ex) { ok &= ex.Message == "AppSettings[Missing] is null"; }
            // Only strings go through SetData here, so the outcome can be read back from the
            // test's own domain.
            AppDomain.CurrentDomain.SetData("result", ok ? "ok" : "failed");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Security.Principal;
using System.Web.Mvc;
using quaneLin.Core3.Mvc;
using Xunit;

namespace quaneLin.Tests.Mvc
{
    public class BindersTests
    {
        public class Filter
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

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
            var filter = (Filter)new TypedModelBinder().BindModel(http.ControllerContext(new MsControllerTests.TestController(), "List"), BindingContext("filter", typeof(Filter)));
            Assert.Equal("roads", filter.Name);
            Assert.Equal(3, filter.Count);

            var form = new FakeHttpContext(new FakeRequest());
            Assert.Null(new TypedModelBinder().BindModel(form.ControllerContext(new MsControllerTests.TestController(), "List"), BindingContext("filter", typeof(Filter))));
        }

        [Fact]
        public void JsonValueProviderFlattensListsKeepsObjectsAndDictionariesBind()
        {
            var http = new FakeHttpContext(new FakeRequest("{\"name\":\"n\",\"ids\":[4,5],\"attrs\":{\"k\":\"v\",\"deep\":{\"x\":1}}}"));
            var context = http.ControllerContext(new MsControllerTests.TestController(), "List");
            IValueProvider provider = new ExtendedJsonValueProviderFactory().GetValueProvider(context);

            Assert.Equal("n", provider.GetValue("NAME").AttemptedValue);
            Assert.Equal(5, provider.GetValue("ids[1]").RawValue);
            Assert.IsType<Dictionary<string, object>>(provider.GetValue("attrs").RawValue);
            Assert.False(provider.ContainsPrefix("attrs.k"));

            var attrs = (Dictionary<string, string>)new TypedDictionaryModelBinder().BindModel(context, BindingContext("attrs", typeof(Dictionary<string, string>), new DictionaryValueProvider<object>(new Dictionary<string, object> { { "attrs", new Dictionary<string, object> { { "k", "v" } } } }, null)));
            Assert.Equal("v", attrs["k"]);

            Assert.Null(new ExtendedJsonValueProviderFactory().GetValueProvider(new FakeHttpContext(new FakeRequest()).ControllerContext(new MsControllerTests.TestController(), "List")));
        }

        static ActionResult Authorize(AuthorizeRoleManagerAttribute attribute, IPrincipal user)
        {
            var http = new FakeHttpContext(new FakeRequest(), user);
            var controller = new MsControllerTests.TestController();
            var context = http.ControllerContext(controller, "List");
            var action = new ReflectedControllerDescriptor(typeof(MsControllerTests.TestController)).FindAction(context, "List");
            var authorization = new AuthorizationContext(context, action);
            attribute.OnAuthorization(authorization);
            return authorization.Result;
        }

        [Fact]
        public void AuthorizeRoleManagerTakesTheRolesFromAppSettings()
        {
            // appSettings cannot be changed in the test host: the checks run in a domain with their own config file
            string config = Path.Combine(Path.GetTempPath(), "authorizetests_" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"AdminRoles\" value=\"Admin,Editor\" /></appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain("authorize", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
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
            bool ok = Authorize(attribute, new GenericPrincipal(new GenericIdentity("ann"), new[] { "Editor" })) == null
                && Authorize(attribute, new GenericPrincipal(new GenericIdentity("bob"), new[] { "Viewer" })) is HttpUnauthorizedResult
                && Authorize(attribute, null) is HttpUnauthorizedResult
                // without the role manager (off here) anyone passes when that is asked for
                && Authorize(new AuthorizeRoleManagerAttribute { OnlyIfRoleManagerEnabled = true }, null) == null;
            try { Authorize(new AuthorizeRoleManagerAttribute { RolesAppSettingsKey = "Missing" }, new GenericPrincipal(new GenericIdentity("ann"), new string[0])); ok = false; }
            catch (Exception ex) { ok &= ex.Message == "AppSettings[Missing] is null"; }
            AppDomain.CurrentDomain.SetData("result", ok ? "ok" : "failed");
        }
    }
}

using System;
using System.IO;
using System.Reflection;

namespace quaneLin.Tests.Metadata
{
    /// <summary>
    /// Runs a test body in its own application domain that Mono's System.Web takes for a web
    /// application rooted in a temporary folder: the web.config written there gives the metadata
    /// section and the connection strings, as in the web application, and the static services
    /// start fresh. The folder also holds a copy of the metadata file.
    /// </summary>
    static class WebDomain
    {
        const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <configSections>
    <sectionGroup name=""system.web"" type=""System.Web.Configuration.SystemWebSectionGroup, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"">
      <section name=""bralevia.metadata"" type=""quanelin.Core3.Web.bralevia.CoreServices.Metadata.MetadataSection, quanelin.Core3.Web.bralevia.CoreServices.Metadata"" />
    </sectionGroup>
  </configSections>
  <connectionStrings>
    <add name=""gis"" connectionString=""Data Source=127.0.0.1;Initial Catalog=gis;Integrated Security=true"" />
  </connectionStrings>
  <system.web>
    <bralevia.metadata defaultProvider=""xml"">
      <providers>
        <add name=""xml"" type=""quanelin.Core3.Web.bralevia.Providers.SimpleXmlMetadataProvider, quanelin.Core3.Web.bralevia.Providers"" filepath=""{dir}/metadata.xml"" />
      </providers>
    </bralevia.metadata>
  </system.web>
</configuration>";

        public static string MetadataXml
        {
            get { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metadata", "metadata.xml")); }
        }

        /// <summary>
        /// Calls a static method in the domain; its failure comes back as text, since xunit's
        /// exceptions do not cross domains.
        /// </summary>
        class Runner : MarshalByRefObject
        {
            public string Run(string type, string method)
            {
                try
                {
                    Type.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
                    return null;
                }
                catch (TargetInvocationException ex)
                {
                    return ex.InnerException.ToString();
                }
            }
        }

        public static void Run(Action body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "metadatatests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "metadata.xml"), MetadataXml);
            File.WriteAllText(Path.Combine(dir, "web.config"), WebConfig.Replace("{dir}", dir));
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(dir, "web.config")
            };
            AppDomain domain = AppDomain.CreateDomain("web_" + Path.GetFileName(dir), null, setup);
            try
            {
                // Mono's System.Web reads <.appPath>/web.config when the domain is marked as hosted.
                domain.SetData(".appPath", dir + "/");
                domain.SetData(".appVPath", "/");
                domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
                Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                string error = runner.Run(body.Method.DeclaringType.AssemblyQualifiedName, body.Method.Name);
                if (error != null)
                    throw new Xunit.Sdk.XunitException(error);
            }
            finally
            {
                AppDomain.Unload(domain);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}

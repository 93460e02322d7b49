// Stand-in for the WebActivator package (not served). It holds only what the web application (011)
// uses: the assembly attribute PreApplicationStartMethodAttribute, and running the methods it marks
// when the application starts. ASP.NET calls ActivationManager.Run before Application_Start (through
// System.Web.PreApplicationStartMethod below); Run looks through the loaded and bin assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;

[assembly: PreApplicationStartMethod(typeof(WebActivator.ActivationManager), "Run")]

namespace WebActivator
{
    /// <summary>
    /// Marks a public static method (by type and name) to run when the web application starts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }
        public string MethodName { get; private set; }

        public void InvokeMethod()
        {
            MethodInfo method = Type.GetMethod(MethodName, BindingFlags.Static | BindingFlags.Public);
            method.Invoke(null, null);
        }
    }

    public static class ActivationManager
    {
        private static bool hasRun;

        /// <summary>
        /// Runs every marked method once, in the order of the assemblies and their attributes.
        /// </summary>
        public static void Run()
        {
            if (hasRun) return;
            hasRun = true;
            foreach (Assembly assembly in Assemblies())
            {
                foreach (PreApplicationStartMethodAttribute attribute in assembly.GetCustomAttributes(typeof(PreApplicationStartMethodAttribute), false))
                {
                    attribute.InvokeMethod();
                }
            }
        }

        private static IEnumerable<Assembly> Assemblies()
        {
            List<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            string bin = HostingEnvironment.IsHosted ? Path.Combine(HttpRuntime.AppDomainAppPath, "bin") : null;
            if (bin != null && Directory.Exists(bin))
            {
                foreach (string file in Directory.GetFiles(bin, "*.dll"))
                {
                    try
                    {
                        AssemblyName name = AssemblyName.GetAssemblyName(file);
                        if (!assemblies.Any(a => a.GetName().Name == name.Name)) assemblies.Add(Assembly.Load(name));
                    }
                    catch (BadImageFormatException) { }
                }
            }
            return assemblies.Where(a => !a.IsDynamic);
        }
    }
}

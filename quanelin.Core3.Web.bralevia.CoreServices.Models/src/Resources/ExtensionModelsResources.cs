namespace quanelin.Core3.Web.bralevia.CoreServices.Resources
{
    /// <summary>
    /// Display names of the model fields, looked up by key through Display(ResourceType = ...).
    /// </summary>
    public static class ExtensionModelsResources
    {
        public static string Description { get { return "Description"; } }
        public static string YourEmail { get { return "Your email"; } }
        public static string YourName { get { return "Your name"; } }
        public static string Applicationname { get { return "Application name"; } }
    }
}

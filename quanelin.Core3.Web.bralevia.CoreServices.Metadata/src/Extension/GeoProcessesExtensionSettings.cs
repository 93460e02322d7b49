/*
 * Defines the extension name constant for the GeoProcesses extension.
 */
namespace quanelin.Core3.Web.bralevia.Extension.GeoProcesses.Metadata
{
    public static class GeoProcessesExtensionSettings
    {
        public const string ExtensionName = "GeoProcesses";
    }
}

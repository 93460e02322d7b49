/*
 * Pairs a name with a string value in two public, mutable fields.
 */
#pragma warning disable 1591

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics
{
    public class WeblogReportParameter
    {
        public string Name;
        public string Value;
    }
}
#pragma warning restore 1591

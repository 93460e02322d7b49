/*
 * Pie chart data: a name and two lists of slices, the leading ones and the rest. Each slice
 * carries a name, a count and a percentage, all as strings.
 */
using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class PieChartItem
    {
        public string Name { get; set; }
        public string Count { get; set; }
        public string Percentage { get; set; }
    }

    public class PieChartModel
    {
        public string Name { get; set; }
        public List<PieChartItem> TopItems { get; set; }
        public List<PieChartItem> OtherItems { get; set; }

    }
}

/*
 * Pairs a chart name with its list of category and count items.
 */
using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class BarChartModel
    {
        public string Name { get; set; }
        public List<BarChartItem> Items { get; set; }
    }
}

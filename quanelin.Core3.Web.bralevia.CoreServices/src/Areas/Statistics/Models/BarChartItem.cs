/*
 * Holds one chart bar as a category label and its count. Both are strings, so any number must be
 * formatted before it is set.
 */
using System;
using quaneLin.Core3.Data.DbHelpers;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Controllers;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class BarChartItem
    {
        public String Category { get; set; }
        public String Count { get; set; }
    }
}

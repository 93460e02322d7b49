/*
 * Describes hits over time. Each item pairs a date with an integer hit count, and the model adds a
 * name, the From and To bounds and a resolution string.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class RequestsHistoryItem
    {
        public DateTime Date { get; set; }
        public int Hits { get; set; }
    }

    public class RequestsHistoryModel
    {
        public string Name { get; set; }
        public List<RequestsHistoryItem> Items { get; set; }

        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Resolution { get; set; }
    }
}

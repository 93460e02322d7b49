/*
 * Describes request counts per user. Each item holds the username, path, query, status code and
 * hits, and the model wraps the list with an OnlyErrorCodes flag.
 */
using System.Collections.Generic;
using System.Web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class UsersRequestsItem
    {
        public string Username { get; set; }
        public string RequestPath { get; set; }
        public string RequestQuery { get; set; }
        public int StatusCode { get; set; }
        public int Hits { get; set; }
    }

    public class UsersRequestsModel
    {
        public List<UsersRequestsItem> Items { get; set; }
        public bool OnlyErrorCodes { get; set; }
    }

}

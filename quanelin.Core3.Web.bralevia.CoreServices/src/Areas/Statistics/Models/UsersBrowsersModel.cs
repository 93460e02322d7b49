/*
 * Describes browser usage per user. Each item pairs a username and a browser name with an integer
 * hit count, and the model wraps the list.
 */
using System.Collections.Generic;
using System.Web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics.Models
{
    public class UsersBrowsersItem
    {
        public string Username { get; set; }
        public string Browsername { get; set; }
        public int Hits { get; set; }
    }

    public class UsersBrowsersModel
    {
        public List<UsersBrowsersItem> Items { get; set; }
    }
}

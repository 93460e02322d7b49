using System;
using System.Net;

namespace quaneLin.Core3.Data.DbDataExchange.Repositories
{
    /// <summary>
    /// WebClient whose requests time out after the given number of milliseconds.
    /// </summary>
    public class WebDownload : WebClient
    {
        private int timeout;

        public WebDownload(int timeout)
        {
            this.timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = this.timeout;
            return request;
        }
    }
}

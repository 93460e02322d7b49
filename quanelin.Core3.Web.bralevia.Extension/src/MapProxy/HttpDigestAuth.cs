using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using log4net;

namespace quanelin.Core3.Web.bralevia.Extension.MapProxy
{
    /// <summary>
    /// provides methods for digest authentication with HttpContext
    /// </summary>
    public class HttpDigestAuth
    {
        #region priv
        /// <summary>
        /// HttpResponse
        /// </summary>
        private HttpResponseBase response;

        /// <summary>
        /// HttpRequest
        /// </summary>
        private HttpRequestBase request;

        /// <summary>
        /// realmname
        /// </summary>
        private String realmname;

        /// <summary>
        /// authenticated username
        /// </summary>
        private String username;
        #endregion

        #region properties
        /// <summary>
        /// the authenticated user
        /// </summary>
        public String Username
        {
            get { return this.username; }
        }
        #endregion

        /// <summary>
        /// http header name for authorization
        /// </summary>
        private const String httpHeaderNameAuth = "Authorization";

        /// <summary>
        /// constructor of HttpDigestAuth
        /// </summary>
        /// <param name="realmname">realmname of the server</param>
        /// <param name="request">the http request</param>
        /// <param name="response">the http response</param>
        public HttpDigestAuth(String realmname, HttpRequestBase request, HttpResponseBase response)
        {
            this.response = response;
            this.request = request;
            this.realmname = realmname;
        }

        /// <summary>
        /// authenticates request with username and password from httpauthentication header
        /// </summary>
        /// <returns>a bool that signalizes wether user is in realm or not</returns>
        public Boolean Authenticate()
        {
            if (!request.Headers.AllKeys.Contains(httpHeaderNameAuth)) return false;
            // only the Basic scheme is taken; any other header is answered with the challenge
            if (!this.request.Headers[httpHeaderNameAuth].StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            
            // extract username and password from the authorization header
            String credentials = this.request.Headers[httpHeaderNameAuth].Substring("Basic ".Length);
            String[] usernameandpassword;
            try
            {
                usernameandpassword = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(credentials)).Split(new char[] { ':' }, 2);
            }
            catch (FormatException)
            {
                return false;
            }
            if (usernameandpassword.Length < 2) return false;
            this.username = usernameandpassword[0];
            String password = usernameandpassword[1];

            return Membership.ValidateUser(this.username, password);
        }

        /// <summary>
        /// sends the authentication required header
        /// </summary>
        public void SendAuthResponse()
        {
            this.response.StatusCode = 401;
            this.response.StatusDescription = "Unauthorized";
            this.response.Headers["WWW-Authenticate"] = String.Format("Basic realm=\"{0}\"", this.realmname);
            // Forms authentication would turn the 401 into its logon redirect at the end of the request.
            this.response.SuppressFormsAuthenticationRedirect = true;

            // end the response
            this.response.End();
            this.response.Close();
        }

    }
}

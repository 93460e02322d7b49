/*
 * Forwards a client request to the URL in its "url" query parameter and writes the remote response
 * back. When the role provider is enabled, the caller's roles select a ProxyConfig from the
 * metadata service. That config must be enabled and must return a ProxyUrl for the target, or the
 * request ends with 503 or 403. The other query parameters, the HTTP method and any body are
 * copied onto an HttpWebRequest. The response body, content type and, when configured, cache
 * headers are written straight to the output, which is then ended.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.Extension.Proxy.Metadata;

namespace quanelin.Core3.Web.bralevia.Extension.Proxy
{
	public class ProxyController : ApplicationExtensionController
	{
		#region Initalisierung und Routenhandling

		public override string Name
		{
			get
			{
				return "Proxy";
			}
		}

		/// <summary>
		/// Empty because this extension reads no settings of its own; its configuration comes from
		/// metadata on each request.
		/// </summary>
		public static void Initialize(string name, NameValueCollection config)
		{
		}

		protected override void fillRoutes()
		{
			var controllername = this.GetType().Name.Replace("Controller", "");

			// Only two routes, and both lead to the Proxy action; when no format is given, it
			// defaults to html.
			this.routes.Add(new ExtensionRoute(
				".{format}",
				new { controller = controllername, action = "Proxy" }
			));

			this.routes.Add(new ExtensionRoute(
				"",
				new { controller = controllername, action = "Proxy", format = "html" }
			));

		}
		#endregion

		public ActionResult Proxy(string applicationname, string format)
		{
			// Without a role provider the roles array is empty, and that empty array is still
			// passed to the config lookup and the URL check.
			string[] roles = Roles.Enabled ? Roles.GetRolesForUser(HttpContext.User.Identity.Name) : new string[] { };
            ProxyConfig proxyConfig = getProxyConfigForRole(applicationname,roles);
            
			var context = HttpContext;
			var response = Response;

			// falls proxy nicht enabled ist → Fehler
			if (!proxyConfig.Enabled)
			{
				response.StatusCode = 503;
				response.StatusDescription = "Service Unavailable";
				response.Write("proxy not enabled");
				// Each rejection writes its status and text directly, then ends the response.
				response.End();
				return null;
			}

			// URL aus dem Request holen
			string proxyurl = context.Request.QueryString["url"];

			if (string.IsNullOrEmpty(proxyurl))
			{
				response.StatusCode = 400;
				response.StatusDescription = "Bad Request";
				response.Write("url parameter missing");
				response.End();
				return null;
			}

            // testen, ob auf diese URL zugegriffen werden darf
            ProxyUrl proxyTargeturl = proxyConfig.GetProxyUrl(proxyurl,roles);

            if (proxyTargeturl == null)
            {
                response.StatusCode = 403;
                response.StatusDescription = "Forbidden";
                response.Write("user is not allowed to access the given url via this proxy");
                response.End();
                return null;
            }

			// Request vorbereiten
			proxyurl += (proxyurl.IndexOf('?') < 0 ? '?' : '&') + buildQueryString(context.Request.QueryString, new [] { "url"});

			// Reuses the incoming HTTP method, and turns Expect100Continue off so a body is sent
			// without waiting for a 100 Continue reply.
			var proxyrequest = (HttpWebRequest)WebRequest.Create(proxyurl);
			proxyrequest.Method = context.Request.HttpMethod;
			proxyrequest.ServicePoint.Expect100Continue = false;

			// The whole body is buffered and sent with an explicit length; a missing content type
			// defaults to form encoding.
			if (context.Request.InputStream.Length > 0)
			{
				byte[] buffer = new byte[context.Request.InputStream.Length];

				context.Request.InputStream.Read(buffer, 0, (int)context.Request.InputStream.Length);

				proxyrequest.ContentLength = buffer.Length;

				var requestContentType = context.Request.ContentType;
				if (string.IsNullOrEmpty(requestContentType))
				{
					proxyrequest.ContentType = "application/x-www-form-urlencoded";
				}
				else
				{
					proxyrequest.ContentType = requestContentType;
				}


				using (Stream requestStream = proxyrequest.GetRequestStream())
				{
					requestStream.Write(buffer, 0, buffer.Length);
				}
			}

			// Request ausführen
			WebResponse proxyresponse = null;
			try
			{
				proxyresponse = proxyrequest.GetResponse();
			}
			catch(WebException e)
			{
                // Any WebException, including HTTP error statuses from the remote host, becomes a
                // 500 whose description is the name of the WebException status.
                BraleviaController.log.Error(GetType().FullName + " error during request", e);

				response.StatusCode = 500;
				response.StatusDescription = e.Status.ToString();
				response.Write("remote error");
				response.End();
				return null;
			}

			if (proxyresponse != null)
			{

				// Response ausliefern
				using (Stream proxyresponsestream = proxyresponse.GetResponseStream())
				{
					response.ContentType = proxyresponse.ContentType;
                    
                    // A Cachetime of -1 leaves the cache headers alone and 0 sends no-cache; a
                    // positive value such as 60 sends public caching with a max-age and expiry 60
                    // seconds ahead.
                    if (proxyTargeturl.Cachetime > -1)
                    {
                        response.Cache.SetCacheability(proxyTargeturl.Cachetime < 1 ? HttpCacheability.NoCache : HttpCacheability.Public);
                        response.Cache.SetMaxAge(TimeSpan.FromSeconds(proxyTargeturl.Cachetime));
                        response.Cache.SetExpires(DateTime.Now.AddSeconds(proxyTargeturl.Cachetime));
                    }

					if (proxyresponse.ContentLength<0)
					{
						// length unknown (chunked): the body is copied as it is, text or binary
						proxyresponsestream.CopyTo(response.OutputStream);
					}
					else
					{
						// With a known length, exactly that many bytes are read and written in one
						// block.
						var reader = new BinaryReader(proxyresponsestream);
						var proxyresponsedata = reader.ReadBytes((int)proxyresponse.ContentLength);
						reader.Close();

						response.OutputStream.Write(proxyresponsedata, 0, proxyresponsedata.Length);
					}

					proxyresponse.Close();
					
					response.End();

					return null;
				}
			}
			else
			{
				return null;
			}

		}

		#region Proxysettings aus Metadaten laden

		/// <summary>
		/// Returns a new default ProxyConfig when the metadata service lacks the proxy extension;
		/// otherwise it uses the service's config for this application and these roles, and the
		/// "as" cast gives null for any other type.
		/// </summary>
		private ProxyConfig getProxyConfigForRole(string applicationname, string[] roles)
		{
            ProxyConfig proxyConfig = new ProxyConfig();
            if (MetadataService.SupportsExtension(ProxyExtensionSettings.ExtensionName))
            {
                return MetadataService.GetExtensionConfig(ProxyExtensionSettings.ExtensionName, applicationname, roles) as ProxyConfig;  
            }
            return proxyConfig;  
		}
		#endregion

		#region Behandlung Query
		/// <summary>
		/// Rebuilds the query from every key not in removeFields, URL-encoding keys and values. For
		/// example, url=…&amp;a=1&amp;b=x y gives "a=1&amp;b=x+y", and the leading "&amp;" is cut
		/// off at the end.
		/// </summary>
		private string buildQueryString(NameValueCollection queryString, string[] removeFields)
		{
			string querystring = string.Empty;

			foreach (string queryStringKey in queryString.Keys)
			{
				if (!removeFields.Contains(queryStringKey))
				{ 
					querystring += string.Format("&{0}={1}", HttpUtility.UrlEncode(queryStringKey), HttpUtility.UrlEncode(queryString[queryStringKey]));
				}
			}
			if (querystring.Length > 0)
			{
				querystring = querystring.Substring(1);
			}

			return querystring;
		}
		#endregion
	}
}

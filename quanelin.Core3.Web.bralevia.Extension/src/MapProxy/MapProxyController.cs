/*
 * Proxies requests for secured map resources to their upstream servers and rewrites the index and
 * single-resource answers so clients call this proxy instead of the upstream URL. For every
 * resource, the per-role MapProxy configuration from the metadata service decides whether the
 * proxy applies and how responses are cached. Map authenticates the caller either through the
 * ambient identity or, on the /digest routes, through HttpDigestAuth, then checks the application
 * and the non-public resource against the caller's roles. It forwards method, query string and
 * body, then passes the upstream answer back. Text answers are rewritten: ArcGIS JSON is
 * re-serialized through ExtEsriJson, and for WMS the upstream URLs are replaced by this proxy's
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Web.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers ;
using quanelin.Core3.Web.bralevia.CoreServices.Extension ;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata ;
using quanelin.Core3.Web.MapResources;
using quanelin.Core3.Web.MapResources.Formats;
using System.Web.Security;
using System.Web;
using quanelin.Core3.Web.bralevia.Extension.MapProxy.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.Extension.MapProxy
{
    /// <summary>
    /// example mapresource extension
    /// </summary>
    public class MapProxyController : MapResourceExtensionController 
    {
        #region ExtensionController

        /// <summary>
        /// Name of this extenions controller instance. Used building path
        /// </summary>
        public override string Name
        {
            // The URLs built in OnMapResourceIndex and OnMapResource spell this segment in lower
            // case as "mapproxy".
            get { return "MapProxy"; }
        }

        /// <summary>
        /// nothing done here
        /// </summary>
        /// <param name="name">name of the extension</param>
        /// <param name="config">config</param>
        public static void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
        }

        /// <summary>
        /// fills the routes this controller is listening to
        /// </summary>
        protected override void fillRoutes()
        {
            String controllername = this.GetType().Name.Replace("Controller", "");
            // The /digest routes set usedigest so Map authenticates from the Authorization header
            // instead of the current identity.
            this.routes.Add(new ExtensionRoute("/digest/", new { controller = controllername, action = "Map", path=string.Empty, usedigest=true}));
            this.routes.Add(new ExtensionRoute("/digest/{*path}", new { controller = controllername, action = "Map", usedigest=true}));
            // The routes without a path set it to an empty string, so Map always gets a non-null
            // path to test with StartsWith.
            this.routes.Add(new ExtensionRoute("", new { controller = controllername, action = "Map", path=string.Empty}));
            // The catch-all {*path} keeps slashes, so "FeatureServer/0/query" reaches Map as one
            // value.
            this.routes.Add(new ExtensionRoute("/{*path}", new { controller = controllername, action = "Map"}));
        }
        #endregion

        /// <summary>
        /// adds link to mapproxy to response of the mapresource index
        /// </summary>
        /// <param name="context">http context</param>
        /// <param name="app">the requested application</param>
        /// <param name="model">outgoing model</param>
        public override void OnMapResourceIndex(HttpContextBase context, Application app, CoreServices.Models.MapResourceIndexModel model)
        {
            // With the role manager disabled, the roles are empty, and the configuration and
            // resource lookups run with no roles.
            String[] roles = Roles.Enabled ? Roles.GetRolesForUser(context.User.Identity.Name) : new String[] { };
            MapProxyConfigCollection mapProxyConfigs = getMapProxyConfigForRole(app.Name, roles);

            foreach (CoreServices.Models.MapResourceIndexModelItem i in model)
            {
                // only changes urls for mapresources which are secured with this extension
                var nonpublicmapres = app.GetMapResources(roles, true);
                // Index items are looked up by name among the resources visible to these roles,
                // with non-public ones included.
                IBraleviaMapResource mapres = nonpublicmapres[i.Name];
                // A resource with no entry in the role's configuration falls back to
                // MapProxyConfig.Default, which decides whether its URLs are rewritten.
                MapProxyConfig mr_config = mapProxyConfigs.ContainsKey(mapres.Name) ? mapProxyConfigs[mapres.Name] : MapProxyConfig.Default;
                if (mr_config.Enabled)
                {
                    // With ApplicationPath "/", this gives
                    // "/applications/{app}/mapresources/{name}/extensions/mapproxy", which maps to
                    // this controller's Map routes.
                    String mapproxyurl = context.Request.ApplicationPath.TrimEnd('/') + "/applications/" + app.Name + "/mapresources/" + i.Name + "/extensions/mapproxy";
                    i.Url = mapproxyurl;

                    // and change access to ESRI featureservices
                    if (mapres is MapResourceAGS && i.TypeOptions.ContainsKey("FeatureServerUrl") && !String.IsNullOrEmpty(i.TypeOptions["FeatureServerUrl"]))
                    {
                        // The "/FeatureServer" suffix is what Map detects with its
                        // case-insensitive "featureserver" prefix test, so feature requests are
                        // forwarded to the resource's FeatureServerUrl.
                        i.TypeOptions["FeatureServerUrl"] = mapproxyurl + "/FeatureServer";

                    }
                    else if (mapres is MapResourceWMS && i.TypeOptions.ContainsKey("WfsUrl") && !String.IsNullOrEmpty(i.TypeOptions["WfsUrl"]))
                    {
                        // The "/WFS" suffix matches Map's case-sensitive "WFS" prefix test, so
                        // these requests go to the resource's WfsUrl.
                        i.TypeOptions["WfsUrl"] = mapproxyurl + "/WFS";
                    }
                }
            }
        }

        /// <summary>
        /// adds link to mapproxy to response of the mapresource
        /// </summary>
        /// <param name="context">http context</param>
        /// <param name="app">the requested application</param>
        /// <param name="mapres">the rewquested mapresource</param>
        /// <param name="model">outgoing model</param>
        public override void OnMapResource(HttpContextBase context, Application app, IBraleviaMapResource mapres, MapResourceModel model)
        {
            // This applies the same rewrite as OnMapResourceIndex, but to the single resource
            // being answered.
            String[] roles = Roles.Enabled ? Roles.GetRolesForUser(context.User.Identity.Name) : new String[] { };
            MapProxyConfigCollection mapProxyConfigs = getMapProxyConfigForRole(app.Name, roles);
            MapProxyConfig mr_config = mapProxyConfigs.ContainsKey(mapres.Name) ? mapProxyConfigs[mapres.Name] : MapProxyConfig.Default;
            if (mr_config.Enabled)
            {
                String mapproxyurl = context.Request.ApplicationPath.TrimEnd('/') + "/applications/" + app.Name + "/mapresources/" + model.Name + "/extensions/mapproxy";
                model.Url = mapproxyurl;

                // and change access to ESRI featureservices
                if (mapres is MapResourceAGS && model.TypeOptions.ContainsKey("FeatureServerUrl") && !String.IsNullOrEmpty(model.TypeOptions["FeatureServerUrl"]))
                {
                    model.TypeOptions["FeatureServerUrl"] = mapproxyurl + "/FeatureServer";
                }
                else if (mapres is MapResourceWMS && model.TypeOptions.ContainsKey("WfsUrl") && !String.IsNullOrEmpty(model.TypeOptions["WfsUrl"]))
                {
                    model.TypeOptions["WfsUrl"] = mapproxyurl + "/WFS";
                }

            }
        }
        #region Controller Actions for Application

        /// <summary>
        /// requesting a singel layer
        /// </summary>
        /// <param name="applicationname">name of application</param>
        /// <param name="mapresourcename">name of mapresource</param>
        /// <param name="path">any</param>
        /// <param name="usedigest">flag wether digest authentication should be used</param>
        /// <returns>nothing</returns>
        public ActionResult Map(String applicationname, String mapresourcename, String path, Boolean usedigest = false)
        {
            String username;
            if (usedigest)
            {
                // The realm name "mapproxy" is the one sent in the WWW-Authenticate challenge when
                // authentication fails.
                HttpDigestAuth digestauth = new HttpDigestAuth("mapproxy", this.Request, this.Response);
                if (digestauth.Authenticate())
                    username = digestauth.Username;
                else
                {
                    // SendAuthResponse sets 401 and ends the response, so nothing more is written
                    // for this request.
                    digestauth.SendAuthResponse();
                    return null;
                }
            }
            else
                username = this.HttpContext.User.Identity.Name;

            // The roles are taken for the authenticated name, which is the header's user on the
            // /digest routes and the current identity otherwise.
            String[] roles = Roles.Enabled ? Roles.GetRolesForUser(username) : new String[] { };
            Dictionary<String, Application> apps;
            if (usedigest)
            {
                // On the /digest routes the controller's own Applications are not used; the
                // applications are fetched from the metadata service for the header user's roles.
                apps = MetadataService.GetApplicationsForRoles(roles);
            }
            else
            {
                apps = this.Applications;
            }
            // A missing application and a denied one both get the same 403 text, so the answer
            // does not tell which case applies.
            if (!apps.ContainsKey(applicationname))
            {
                accessDeniedResponse(Response, username, String.Format("application '{0}' does not exist or access denied", applicationname));
                return null;
            }

            // Only resources visible to these roles, including non-public ones, can be proxied.
            var nonpublicmrs = apps[applicationname].GetMapResources(roles, true);
            if (!nonpublicmrs.ContainsKey(mapresourcename))
            {
                accessDeniedResponse(Response, username, String.Format("mapresource '{0}' does not exist or access denied", mapresourcename));
                return null;
            }
            IBraleviaMapResource mapres = nonpublicmrs[mapresourcename];
            MapProxyConfigCollection mapProxyConfigs = getMapProxyConfigForRole(applicationname, roles);
            MapProxyConfig mapProxyConfig= mapProxyConfigs.ContainsKey(mapres.Name) ? mapProxyConfigs[mapres.Name] : MapProxyConfig.Default;
            // When the proxy is disabled for this resource, nothing is forwarded or written, and
            // the action just returns null.
            if (mapProxyConfig.Enabled)
            {
                // determin url
                String targeturl = mapres.Url + (!String.IsNullOrEmpty(path) ? "/" + path : String.Empty);
                
                if (mapres is BraleviaMapResourceAGS)
                {
                    BraleviaMapResourceAGS ags = mapres as BraleviaMapResourceAGS;
                    // "featureserver" has 13 characters, so "FeatureServer/0/query" becomes
                    // FeatureServerUrl + "/0/query".
                    if (path.ToLowerInvariant().StartsWith("featureserver") && !String.IsNullOrEmpty(ags.FeatureServerUrl))
                    {
                        targeturl = ags.FeatureServerUrl + path.Substring(13);
                    }

                }
                else if (mapres is BraleviaMapResourceWMS)
                {
                    BraleviaMapResourceWMS wms = mapres as BraleviaMapResourceWMS;
                    // "WFS" has 3 characters, so "WFS" alone maps to WfsUrl itself, and any rest
                    // of the path is appended to it.
                    if (path.StartsWith("WFS") && !String.IsNullOrEmpty(wms.WfsUrl))
                    {
                        targeturl = wms.WfsUrl + path.Substring(3);
                    }
                }

                // Request object
                HttpContextBase context = this.HttpContext;
                HttpResponseBase response = this.Response;
                
                // append querystring parameter
                if (targeturl.IndexOf('?')<0)
                {
                    targeturl += context.Request.Url.Query;
                }
                else
                {
                    if (!String.IsNullOrEmpty(context.Request.Url.Query))
                        targeturl += "&" + context.Request.Url.Query.Substring(1);
                }
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(targeturl);
                request.Method = context.Request.HttpMethod;
                // This keeps the upstream request from sending "Expect: 100-continue" and waiting
                // for the server before writing the body.
                request.ServicePoint.Expect100Continue = false;

                // put the data from the input stream to the http webrequest
                if (context.Request.InputStream.Length > 0)
                {
                    // The whole incoming body is buffered so its length can be set as
                    // ContentLength before the request stream is opened.
                    byte[] binaryBuffer = new byte[context.Request.InputStream.Length];
                    context.Request.InputStream.Read(binaryBuffer, 0, (Int32)context.Request.InputStream.Length);

                    request.ContentLength = binaryBuffer.Length;

                    string ct = context.Request.ContentType;

                    // A body without a content type is forwarded as form-encoded data.
                    if (string.IsNullOrEmpty(ct))
                    {
                        request.ContentType = "application/x-www-form-urlencoded";
                    }
                    else
                    {
                        request.ContentType = ct;
                    }

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(binaryBuffer, 0, binaryBuffer.Length);
                    }
                }

               
                // trying to repsons to request
                System.Net.WebResponse webResponse = null;
                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("requesting uri {0}",request.RequestUri);
                    }
                    webResponse = request.GetResponse();
                }
                catch (System.Net.WebException exp)
                {
                    // Upstream failures become a 500 whose description is the WebException status
                    // name, for example "ProtocolError" for an HTTP error answer.
                    log.Error(this.GetType().FullName + " error during request", exp);
                    response.StatusCode = 500;
                    response.StatusDescription = exp.Status.ToString();
                    // the server's error answer, if any, is passed on and closed
                    if (exp.Response != null)
                    {
                        // The upstream error body, when there is one, is copied to the client and
                        // the error response is disposed.
                        using (System.Net.WebResponse errorResponse = exp.Response)
                        {
                            errorResponse.GetResponseStream().CopyTo(response.OutputStream);
                        }
                    }
                    response.End();
                    return null;
                }
                

                // response recieved
                if (webResponse != null)
                {

                    response.ContentType = webResponse.ContentType;

                    using (System.IO.Stream stream = webResponse.GetResponseStream())
                    {
                        response.ContentType = webResponse.ContentType;

                        // set cachehedaer
                        #region cacheheader
                        if (mapProxyConfig.Cachetime > -1)
                        {
                            response.Cache.SetCacheability(mapProxyConfig.Cachetime < 1 ? HttpCacheability.NoCache : HttpCacheability.Public);
                            response.Cache.SetMaxAge(new TimeSpan(0, 0, 0, mapProxyConfig.Cachetime));
                            response.Cache.SetExpires(DateTime.Now.AddSeconds(mapProxyConfig.Cachetime));
                        }
                        else
                        {

                            // copy cache headers
                            if (!String.IsNullOrEmpty(webResponse.Headers["Cache-Control"]))
                                response.Headers["Cache-Control"] = webResponse.Headers["Cache-Control"];
                            if (!String.IsNullOrEmpty(webResponse.Headers["Expires"]))
                                response.Headers["Expires"] = webResponse.Headers["Expires"];
                        }
                        #endregion


                        // Content types containing "text", "json" or "xml" are read fully as text
                        // so URLs and results can be rewritten. All other content is streamed
                        // through unchanged.
                        if (webResponse.ContentType.Contains("text") 
                            || webResponse.ContentType.Contains("json") 
                            || webResponse.ContentType.Contains("xml"))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                String text = reader.ReadToEnd();

                                if (mapres is BraleviaMapResourceAGS)
                                {
                                    BraleviaMapResourceAGS ags = mapres as BraleviaMapResourceAGS;
                                    Uri uri = new Uri(targeturl);
                                    // This is the last segment of the upstream path, for example
                                    // "query" for ".../MapServer/3/query".
                                    String urlnameidentify = uri.AbsolutePath.Substring(uri.AbsolutePath.LastIndexOf("/") + 1).ToLowerInvariant();
                                    bool htmlencode = false;
                                    bool generatelinkfromwindowspath = false;
                                    bool generatelinkfromurl = false;
                                    bool generatelinkfromemail = false;
                                    String[] attrtoremove = new String[] { };
                                    // Feature-service answers pass through without HTML encoding,
                                    // link generation or attribute removal. Every other ArcGIS
                                    // answer gets all of these.
                                    if (!path.ToLowerInvariant().StartsWith("featureserver"))
                                    {
                                        htmlencode = true;
                                        generatelinkfromwindowspath = true;
                                        generatelinkfromurl = true;
                                        generatelinkfromemail = true;

                                        // A missing or unparsable setting counts as true. For
                                        // example, "false" turns the option off, while "no" leaves
                                        // it on.
                                        generatelinkfromwindowspath = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MapProxy.GenerateLinkFromWindowsPath"], out generatelinkfromwindowspath) ? generatelinkfromwindowspath : true;
                                        generatelinkfromurl = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MapProxy.GenerateLinkFromUrl"], out generatelinkfromurl) ? generatelinkfromurl : true;
                                        generatelinkfromemail = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["MapProxy.GenerateLinkFromEmail"], out generatelinkfromemail) ? generatelinkfromemail : true;

                                        String removeattributes = System.Configuration.ConfigurationManager.AppSettings["MapProxy.RemoveAttributes"];
                                        // Without the setting, OBJECTID, SHAPE and Shape are
                                        // removed. With it, the comma-separated list is used and
                                        // empty entries are dropped.
                                        attrtoremove = removeattributes == null ? new String[] { "OBJECTID", "SHAPE", "Shape" } : removeattributes.Split(",".ToArray(), StringSplitOptions.RemoveEmptyEntries);
                                    }
                                    // esrijson to objects
                                    ExtEsriJson esri = new ExtEsriJson()
                                    {
                                        HtmlEncodeValues = htmlencode,
                                        AttributesToRemove = attrtoremove,
                                        AddGuids = true,
                                        MapName = mapresourcename,
                                        MaxReturnRecords = ags.MaxReturnRecords,
                                        LayersConfig = mapres.Layers,
                                        GenerateLinkFromWindowsPath = generatelinkfromwindowspath,
                                        GenerateLinkFromUrl = generatelinkfromurl,
                                        GenerateLinkFromEmail = generatelinkfromemail
                                    };
                                    if (urlnameidentify == "query")
                                    {
                                        // The layer id is the segment before "query". For example,
                                        // ".../MapServer/3/query" gives 3.
                                        String id = uri.AbsolutePath.Remove(uri.AbsolutePath.LastIndexOf("/"));
                                        esri.LayerId = int.Parse(id.Substring(id.LastIndexOf("/") + 1).ToLowerInvariant());
                                    }
                                    // The text is parsed as one of the three listed result types.
                                    // When none matches, the result is null and the upstream text
                                    // is sent unchanged.
                                    Object o = esri.Read(text, new[] { typeof(FeatureSet), typeof(IdentifyResultList), typeof(GPFeatureRecordSetLayer) });

                                    // geometry objects to json compatible
                                    if (o != null)
                                    {
                                        text = esri.Write(o) as String;
                                    }
                                }
                                else if (mapres is BraleviaMapResourceWMS)
                                {
                                    // This is the scheme, host and path of this proxy request,
                                    // without its query.
                                    String urlrequested = String.Format("{0}{1}", Request.Url.GetLeftPart(UriPartial.Authority), Request.Url.AbsolutePath);
                                    BraleviaMapResourceWMS wms = mapres as BraleviaMapResourceWMS;
                                    if (!String.IsNullOrEmpty(wms.Url))
                                    {
                                        // Each occurrence of the upstream URL in the body is
                                        // replaced by the proxy URL. A '?' is kept when the
                                        // configured URL contained one, so query strings appended
                                        // after it stay valid.
                                        String url = wms.Url.Contains('?') ? urlrequested + "?" : urlrequested;
                                        text = text.Replace(wms.Url, url);
                                    }
                                    if (!String.IsNullOrEmpty(wms.WfsUrl))
                                    {
                                        String url = wms.WfsUrl.Contains('?') ? urlrequested + "?" : urlrequested;
                                        text = text.Replace(wms.WfsUrl, url);
                                    }
                                }

                                response.Write(text);
                            }
                        }
                        else
                        {
                            
                            BinaryReader reader = new BinaryReader(stream);

                            try
                            {
                                // Binary content is copied in 4000-byte chunks. A read or write
                                // error is logged, and the bytes already sent stay sent.
                                Int32 buffersize = 4000;
                                Int32 readlen = 0;
                                byte[] buffer = new byte[buffersize];
                                while ((readlen = reader.Read(buffer, 0, buffersize)) > 0)
                                {
                                    response.OutputStream.Write(buffer, 0, readlen);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error reading server response and writing response", ex);
                            }
                            finally
                            {
                                reader.Close();
                            }

                        }
                        
                    }

                    // The upstream response is closed after its stream has been fully read and
                    // disposed.
                    webResponse.Close();
                }
                
                try
                {
                    // An HttpException raised while ending the response is only logged at debug
                    // level.
                    response.End();
                }
                catch (HttpException exp)
                {
                    
                    log.Debug("Error ending response", exp);
                }
            }
            return null;
        }

        #endregion


        #region private helper methods
        /// <summary>
        /// returns extension informations for applicationname and given roles
        /// </summary>
        /// <param name="applicationname">name of the application</param>
        /// <param name="roles">user roles</param>
        /// <returns>a extension specific configempty container</returns>
        private MapProxyConfigCollection getMapProxyConfigForRole(String applicationname, String[] roles)
        {
            // When the extension is not supported, the empty collection is returned, so every
            // resource uses MapProxyConfig.Default.
            MapProxyConfigCollection mappingconfigs = new MapProxyConfigCollection();
            if (MetadataService.SupportsExtension(MapProxyExtensionSettings.ExtensionName))
            {
                return MetadataService.GetExtensionConfig(MapProxyExtensionSettings.ExtensionName, applicationname, roles) as MapProxyConfigCollection;
            }
            return mappingconfigs;
        }

        /// <summary>
        /// answers 403 with the reason
        /// </summary>
        private void accessDeniedResponse(HttpResponseBase response, String username, String message)
        {
            // The denial is logged at info level with the user and reason. The same reason is
            // written to the client as the body of a 403 before the response is ended.
            log.Info(String.Format("mapproxy access denied for user '{0}': {1}", username, message));
            response.StatusCode = 403;
            response.StatusDescription = "Forbidden";
            response.Write(message);
            response.End();
        }

        #endregion
    }
}

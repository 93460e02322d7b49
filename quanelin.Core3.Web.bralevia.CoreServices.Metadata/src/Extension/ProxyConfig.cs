using System;
using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.Extension.Proxy.Metadata
{
    public static class ProxyExtensionSettings
    {
        public const string ExtensionName = "Proxy";
    }

    /// <summary>
    /// A base URL the proxy may forward to; a Cachetime of -1 leaves the caching headers alone.
    /// </summary>
    public class ProxyUrl
    {
        public string Url { get; set; }
        public int Cachetime { get; set; }
    }

    /// <summary>
    /// The proxy settings of one application: whether the proxy is on and the URLs it forwards to.
    /// </summary>
    public class ProxyConfig
    {
        /// <summary>
        /// An application without proxy settings: the proxy is off.
        /// </summary>
        public static readonly ProxyConfig Default = new ProxyConfig();

        public bool Enabled { get; private set; }
        public List<ProxyUrl> Urls { get; private set; }

        public ProxyConfig()
            : this(false, new List<ProxyUrl>())
        {
        }

        public ProxyConfig(bool enabled, List<ProxyUrl> urls)
        {
            Enabled = enabled;
            Urls = urls;
        }

        /// <summary>
        /// The first configured URL that the requested URL starts with (case ignored), or null when
        /// the URL may not be forwarded. The settings name no roles, so every role gets the same.
        /// </summary>
        public ProxyUrl GetProxyUrl(string url, string[] rolenames)
        {
            return Urls.Find(u => url.StartsWith(u.Url, StringComparison.OrdinalIgnoreCase));
        }
    }
}

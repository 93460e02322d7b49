using System.Collections.Generic;

namespace quanelin.Core3.Web.bralevia.Extension.MapProxy.Metadata
{
    public static class MapProxyExtensionSettings
    {
        public const string ExtensionName = "MapProxy";
    }

    /// <summary>
    /// Whether a map resource is reached through the map proxy, and the seconds its answers may be
    /// cached (-1 leaves the caching headers alone).
    /// </summary>
    public class MapProxyConfig
    {
        /// <summary>
        /// For a map resource without settings: not proxied.
        /// </summary>
        public static readonly MapProxyConfig Default = new MapProxyConfig(false, -1);

        public bool Enabled { get; private set; }
        public int Cachetime { get; private set; }

        public MapProxyConfig(bool enabled, int cachetime)
        {
            Enabled = enabled;
            Cachetime = cachetime;
        }
    }

    /// <summary>
    /// The map proxy settings of one application, by map resource name.
    /// </summary>
    public class MapProxyConfigCollection : Dictionary<string, MapProxyConfig>
    {
    }
}

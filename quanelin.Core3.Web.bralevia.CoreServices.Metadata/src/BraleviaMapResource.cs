/*
 * Wraps each kind of map resource in a subclass that adds the same role-based visibility: a
 * private flag, a per-instance list of allowed role names, a method that adds names and one that
 * tests them. Each class deriving straight from a MapResources type has its own copy of these four
 * members. The AGS, WMS and WFS base variants inherit them from their non-base parent and add only
 * a DataFrame. IsRoleAllowed never reads IsPrivate, so visibility is decided by testing IsPrivate
 * first and IsRoleAllowed only for private resources, as FindByRoleNames does for workflow trees.
 */
using System.Collections.Generic;
using System.Linq;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata
{
    /// <summary>
    /// The map resources an application is configured with: each is the matching map resource
    /// with the roles allowed to see it when private. Matching is case-sensitive.
    /// </summary>
    public class BraleviaMapResource : MapResource, IBraleviaMapResource
    {
        /// <summary>
        /// Starts empty, so a new resource allows no role until AddRoleName is called; duplicate
        /// names are kept and do not change what IsRoleAllowed returns.
        /// </summary>
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        /// <summary>
        /// Appends the names as given; a null array throws ArgumentNullException from AddRange.
        /// </summary>
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        /// <summary>
        /// True when at least one given name equals an allowed name under ordinal, case-sensitive
        /// comparison: with allowed {"Editors"}, ("editors", "Editors") gives true, ("editors")
        /// gives false, and no names gives false.
        /// </summary>
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResource(string name, string title, string url, MapResourceType type)
            : base(name, title, url, type)
        {
        }
    }

    /// <summary>
    /// Gets its DataFrame through MapResourceBase, unlike the AGS, WMS and WFS base variants below,
    /// which declare their own DataFrame property.
    /// </summary>
    public class BraleviaMapResourceBase : MapResourceBase, IBraleviaMapResource
    {
        /// <summary>
        /// A separate list from the one in BraleviaMapResource; the role members are copied, not
        /// shared, so each copy changes on its own.
        /// </summary>
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceBase(string name, string title, string url, MapResourceType type, DataFrame dataframe)
            : base(name, title, url, type, dataframe)
        {
        }
    }

    /// <summary>
    /// Takes a map type and maximum extent instead of a URL and passes them on to MapResourceOSM
    /// unchanged.
    /// </summary>
    public class BraleviaMapResourceOSM : MapResourceOSM, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceOSM(string name, string title, MapTypeOSM mapType, MapBounds maxExt)
            : base(name, title, mapType, maxExt)
        {
        }
    }

    /// <summary>
    /// Takes a URL and a maximum extent and passes both on to MapResourceXYZ.
    /// </summary>
    public class BraleviaMapResourceXYZ : MapResourceXYZ, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceXYZ(string name, string title, string url, MapBounds maxExt)
            : base(name, title, url, maxExt)
        {
        }
    }

    public class BraleviaMapResourceWMTS : MapResourceWMTS, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceWMTS(string name, string title, string url, MapBounds maxExt)
            : base(name, title, url, maxExt)
        {
        }
    }

    /// <summary>
    /// Like the OSM and Bing variants, it is built from a map type and an extent rather than a URL.
    /// </summary>
    public class BraleviaMapResourceGoogle : MapResourceGoogle, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceGoogle(string name, string title, MapTypeGoogle mapType, MapBounds maxExt)
            : base(name, title, mapType, maxExt)
        {
        }
    }

    public class BraleviaMapResourceBing : MapResourceBing, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceBing(string name, string title, MapTypeBing mapType, MapBounds maxExt)
            : base(name, title, mapType, maxExt)
        {
        }
    }

    /// <summary>
    /// FeatureServerUrl may be null; MaxReturnRecords caps the features a client asks for at once.
    /// </summary>
    public class BraleviaMapResourceAGS : MapResourceAGS, IBraleviaMapResource
    {
        /// <summary>
        /// BraleviaMapResourceAGSBase inherits this list and IsPrivate, so a base map is checked
        /// exactly like any other AGS resource.
        /// </summary>
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        /// <summary>
        /// Stored as passed, null included; MapResourceIndexModelItem copies it into TypeOptions
        /// under the key FeatureServerUrl.
        /// </summary>
        public string FeatureServerUrl { get; private set; }
        /// <summary>
        /// Stored as passed, with no range check.
        /// </summary>
        public int MaxReturnRecords { get; private set; }

        public BraleviaMapResourceAGS(string name, string title, string url, string featureServerUrl, MapTypeAGS mapType, int maxReturnRecords)
            : base(name, title, url, mapType)
        {
            FeatureServerUrl = featureServerUrl;
            MaxReturnRecords = maxReturnRecords;
        }
    }

    /// <summary>
    /// Derives from BraleviaMapResourceAGS rather than MapResourceAGSBase, so that callers testing
    /// for BraleviaMapResourceAGS (the map proxy) treat base maps the same way.
    /// </summary>
    public class BraleviaMapResourceAGSBase : BraleviaMapResourceAGS, IMapResourceBase
    {
        /// <summary>
        /// Only the constructor sets it.
        /// </summary>
        public DataFrame DataFrame { get; private set; }

        /// <summary>
        /// Here dataframe comes before mapType, whereas the AGS constructor takes mapType straight
        /// after featureServerUrl.
        /// </summary>
        public BraleviaMapResourceAGSBase(string name, string title, string url, string featureServerUrl, DataFrame dataframe, MapTypeAGS mapType, int maxReturnRecords)
            : base(name, title, url, featureServerUrl, mapType, maxReturnRecords)
        {
            DataFrame = dataframe;
        }
    }

    /// <summary>
    /// WfsUrl may be null.
    /// </summary>
    public class BraleviaMapResourceWMS : MapResourceWMS, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        /// <summary>
        /// Stored as passed, null included; MapResourceIndexModelItem lists it in TypeOptions under
        /// the key WfsUrl.
        /// </summary>
        public string WfsUrl { get; private set; }

        public BraleviaMapResourceWMS(string name, string title, string url, string wfsUrl)
            : base(name, title, url)
        {
            WfsUrl = wfsUrl;
        }
    }

    /// <summary>
    /// Because it derives from BraleviaMapResourceWMS, a test for that type, as in
    /// MapResourceIndexModelItem, matches it too, so its WfsUrl is listed.
    /// </summary>
    public class BraleviaMapResourceWMSBase : BraleviaMapResourceWMS, IMapResourceBase
    {
        public DataFrame DataFrame { get; private set; }

        public BraleviaMapResourceWMSBase(string name, string title, string url, string wfsUrl, DataFrame dataframe)
            : base(name, title, url, wfsUrl)
        {
            DataFrame = dataframe;
        }
    }

    public class BraleviaMapResourceWFS : MapResourceWFS, IBraleviaMapResource
    {
        private List<string> allowedRoles = new List<string>();
        public bool IsPrivate { get; set; }
        public void AddRoleName(params string[] rolenames) { allowedRoles.AddRange(rolenames); }
        public bool IsRoleAllowed(params string[] rolenames) { return rolenames.Any(allowedRoles.Contains); }

        public BraleviaMapResourceWFS(string name, string title, string url)
            : base(name, title, url)
        {
        }
    }

    /// <summary>
    /// Inherits the roles and IsPrivate from BraleviaMapResourceWFS and adds only the DataFrame.
    /// </summary>
    public class BraleviaMapResourceWFSBase : BraleviaMapResourceWFS, IMapResourceBase
    {
        public DataFrame DataFrame { get; private set; }

        public BraleviaMapResourceWFSBase(string name, string title, string url, DataFrame dataframe)
            : base(name, title, url)
        {
            DataFrame = dataframe;
        }
    }
}

/*
 * Builds hierarchical link menus for map features. A LinkTree holds child ILink objects and
 * collects their URLs either flat through GetUrls or as a LinkUrlNode tree through GetUrlsTree,
 * titling its root node with a caption whose #field# placeholders are filled from the features'
 * attributes. Both operations exist once for MapFeature attribute dictionaries and once for
 * DataRow columns, with matching logic. LinkUrlNode is the tree node type, MapBounds a four-number
 * extent with optional SRS text, and MapInfo a map-level ILayerInfo entry that has no parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace quanelin.Core3.Web.MapResources
{
    public class LinkTree : ILink
    {
        private bool addlinkstolist = true;
        private IList<ILink> sublinks;
        private bool addifempty = false;
        private string name = string.Empty;

        /// <summary>
        /// Joins the values of several features in a caption, e.g. two IDs give "5+7".
        /// </summary>
        protected string valueSeperator = "+";
        /// <summary>
        /// Delimits placeholders in a caption, as in #NAME#.
        /// </summary>
        protected string datafieldString = "#";
        protected string subValueSeperator = "::";
        protected String subSubValueSeperator = ":";
        /// <summary>
        /// A substituted value equal to one of these blanks the whole caption; a missing attribute
        /// gives an empty value and so also counts.
        /// </summary>
        private string[] invalidParamValues = new string[] { "null", null, "NULL", "Null", string.Empty };

        public string Caption
        {
            get;
            set;
        }

        public string Type { get; set; }

        public string Path
        {
            get { return string.Empty; }
        }

        #region ILink Members

        public bool AddLinksToList
        {
            get { return addlinkstolist; }
            set { addlinkstolist = value; }
        }

        public bool AddIfEmpty
        {
            get { return addifempty; }
            set { addifempty = value; }
        }
        #endregion

        #region ILink Members

        public string Name
        {
            get { return name; }
        }
        public bool IncludeRootNode
        {
            get;
            set;
        }
        public bool DefaultOpen
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// The list is kept, not copied, so AddLinks adds to the caller's list as well.
        /// </summary>
        public LinkTree(string name, IList<ILink> sublinks)
        {
            this.name = name;
            this.sublinks = sublinks;
            IncludeRootNode = true;
        }

        public LinkTree(string name)
        {
            this.name = name;
            this.sublinks = new List<ILink>();
            IncludeRootNode = true;
        }

        public void AddLinks(params ILink[] links)
        {
            foreach (ILink l in links)
            {
                sublinks.Add(l);
            }
        }

        public void AddLinks(IEnumerable<ILink> links)
        {
            foreach (ILink l in links)
            {
                sublinks.Add(l);
            }
        }

        #region ILink Members

        /// <summary>
        /// Flattens the children's URLs in child order; with AddLinksToList false the whole subtree
        /// yields nothing, whatever the children hold.
        /// </summary>
        public virtual LinkUrl[] GetUrls(params MapFeature[] features)
        {
            if (AddLinksToList == false)
            {
                return new LinkUrl[0];
            }

            var l = new List<LinkUrl>();
            foreach (var s in sublinks)
            {
                l.AddRange(s.GetUrls(features));
            }
            return l.ToArray();
        }
        #endregion

        #region ILink Members

        public virtual LinkUrl[] GetUrls(params DataRow[] featuresAttributes)
        {
            if (AddLinksToList == false)
            {
                return new LinkUrl[0];
            }

            var l = new List<LinkUrl>();
            foreach (var s in sublinks)
            {
                l.AddRange(s.GetUrls(featuresAttributes));
            }
            return l.ToArray();
        }
        #endregion

        #region ILink Members

        /// <summary>
        /// Child trees contribute their own result (one root node or their spliced children),
        /// children that are LinkUrlNode instances are inserted as they are, and other links' URLs
        /// become leaf nodes unless already nodes. Child trees are reached through GetUrlsTree, so
        /// their AddLinksToList is not consulted. Example: two child links with one URL each give
        /// one root node with two leaves, or just the two leaves when IncludeRootNode is false;
        /// with no URLs and AddIfEmpty false the result is empty.
        /// </summary>
        public LinkUrlNode[] GetUrlsTree(params MapFeature[] features)
        {
            var l = new List<LinkUrlNode>();
            foreach (var s in sublinks)
            {
                if (s is LinkTree)
                {
                    l.AddRange((s as LinkTree).GetUrlsTree(features));
                }
                else if (s is LinkUrlNode)
                {
                    l.Add(s as LinkUrlNode);
                }
                else
                {
                    var ls = s.GetUrls(features);
                    foreach (var u in ls)
                    {
                        if (u is LinkUrlNode)
                        {
                            l.Add(u as LinkUrlNode);
                        }
                        else
                        {
                            l.Add(LinkUrlNode.FromLinkUrl(u));
                        }
                    }
                }
            }
            if (AddIfEmpty == false && l.Count < 1)
            {
                return new LinkUrlNode[0];
            }
            if (IncludeRootNode == false)
            {
                return l.ToArray();
            }
            return new LinkUrlNode[] { new LinkUrlNode()
                {
                    Text = getReplacedCaption(Caption,features),
                    SubUrls = l,
                    DefaultOpen = DefaultOpen
                } };
        }

        /// <summary>
        /// Same as the MapFeature overload, with the child links receiving the DataRows.
        /// </summary>
        public LinkUrlNode[] GetUrlsTree(params DataRow[] featuresAttributes)
        {
            var l = new List<LinkUrlNode>();
            foreach (var s in sublinks)
            {
                if (s is LinkTree)
                {
                    l.AddRange((s as LinkTree).GetUrlsTree(featuresAttributes));
                }
                else if (s is LinkUrlNode)
                {
                    l.Add(s as LinkUrlNode);
                }
                else
                {
                    var ls = s.GetUrls(featuresAttributes);
                    foreach (var u in ls)
                    {
                        if (u is LinkUrlNode)
                        {
                            l.Add(u as LinkUrlNode);
                        }
                        else
                        {
                            l.Add(LinkUrlNode.FromLinkUrl(u));
                        }
                    }
                }
            }
            if (AddIfEmpty == false && l.Count < 1)
            {
                return new LinkUrlNode[0];
            }
            if (IncludeRootNode == false)
            {
                return l.ToArray();
            }
            return new LinkUrlNode[] { new LinkUrlNode()
                {
                    Text = getReplacedCaption(Caption,featuresAttributes),
                    SubUrls = l,
                    DefaultOpen = DefaultOpen
                } };
        }

        #endregion

        /// <summary>
        /// The array is passed on as one object so the private overload can pick the substitution
        /// by array type.
        /// </summary>
        protected string getReplacedCaption(string caption, params MapFeature[] features)
        {
            return getReplacedCaption(caption, (features as object));
        }

        protected string getReplacedCaption(string caption, params DataRow[] featuresAttributes)
        {
            return getReplacedCaption(caption, (featuresAttributes as object));
        }

        /// <summary>
        /// A null or empty caption gives empty text; any array that is not MapFeature[] is treated
        /// as DataRow[].
        /// </summary>
        private string getReplacedCaption(string caption, object features)
        {
            string cap = string.Empty;
            if (!string.IsNullOrEmpty(caption))
            {
                if (features is MapFeature[])
                {
                    cap = paramDef2paramValue(caption, features as MapFeature[], false);
                }
                else
                {
                    cap = paramDef2paramValue(caption, features as DataRow[], false);
                }
            }
            return cap;
        }

        /// <summary>
        /// Placeholders are runs between two # signs containing neither = nor #. If paramDef ends
        /// with the separator, it is trimmed and filled once per feature: "Owner #NAME#+" over
        /// features A and B gives "Owner A+Owner B". Otherwise each placeholder gets the joined
        /// values of all features: "Parcel #ID#" over IDs 5 and 7 gives "Parcel 5+7". An empty
        /// features array gives an empty string.
        /// </summary>
        private string paramDef2paramValue(string paramDef, MapFeature[] features, bool urlescape)
        {
            List<string> fields = new List<string>();
            Regex re = new Regex(String.Format("{0}(?<key>[^={0}]+){0}", this.datafieldString), RegexOptions.Compiled | RegexOptions.IgnoreCase);
            IEnumerator etmatch = re.Matches(paramDef).GetEnumerator();
            while (etmatch.MoveNext() && etmatch.Current != null)
            {
                fields.Add((etmatch.Current as Match).Result("${key}"));
            }

            string filter = string.Empty;
            if (features.Length > 0 && paramDef.EndsWith(valueSeperator))
            {
                paramDef = paramDef.Substring(0, paramDef.Length - valueSeperator.Length);
                foreach (MapFeature feature in features)
                {
                    string tokenized = paramDef;
                    foreach (string field in fields)
                    {
                        string value = string.Empty;
                        if (feature.Attributes.ContainsKey(field))
                        {
                            value += attributeToString(feature.Attributes[field]);
                        }
                        // In the per-feature mode a single empty or null-like value, including a
                        // missing attribute, blanks the whole result.
                        if (InvalidParamValues.Contains(value))
                        {
                            return string.Empty;
                        }
                        tokenized = tokenized.Replace(datafieldString + field + datafieldString, value);
                    }
                    filter += tokenized + valueSeperator;
                }
            }
            else if (features.Length > 0)
            {
                filter = paramDef;
                foreach (string field in fields)
                {
                    string value = string.Empty;
                    // Presence is checked only on the first feature; a field absent there has its
                    // placeholder replaced by nothing, without the invalid-value check.
                    if (features[0].Attributes.ContainsKey(field))
                    {
                        foreach (MapFeature feature in features)
                        {
                            value += attributeToString(feature.Attributes[field]) + valueSeperator;
                        }
                        if (value.EndsWith(valueSeperator))
                        {
                            value = value.Substring(0, value.Length - valueSeperator.Length);
                        }
                        // Only the joined text is checked, so "5+null" passes while a single
                        // feature's null value blanks the caption.
                        if (InvalidParamValues.Contains(value))
                        {
                            return string.Empty;
                        }
                    }
                    filter = filter.Replace(datafieldString + field + datafieldString, value);
                }
            }
            // Strips the separator left after the last feature in the per-feature mode.
            if (filter.EndsWith(valueSeperator))
            {
                filter = filter.Substring(0, filter.Length - valueSeperator.Length);
            }
            if (urlescape)
            {
                filter = HttpUtility.UrlEncode(filter);
            }
            return filter;
        }

        /// <summary>
        /// Same substitution over DataRow columns; a DBNull cell formats as an empty string and so
        /// counts as invalid.
        /// </summary>
        private string paramDef2paramValue(string paramDef, DataRow[] featuresAttributes, bool urlescape)
        {
            List<string> fields = new List<string>();
            Regex re = new Regex(String.Format("{0}(?<key>[^={0}]+){0}", this.datafieldString), RegexOptions.Compiled | RegexOptions.IgnoreCase);
            IEnumerator etmatch = re.Matches(paramDef).GetEnumerator();
            while (etmatch.MoveNext() && etmatch.Current != null)
            {
                fields.Add((etmatch.Current as Match).Result("${key}"));
            }

            string filter = string.Empty;
            if (featuresAttributes.Length > 0 && paramDef.EndsWith(valueSeperator))
            {
                paramDef = paramDef.Substring(0, paramDef.Length - valueSeperator.Length);
                foreach (DataRow featureAttributes in featuresAttributes)
                {
                    string tokenized = paramDef;
                    foreach (string field in fields)
                    {
                        string value = string.Empty;
                        if (featureAttributes.Table.Columns.Contains(field))
                        {
                            value += attributeToString(featureAttributes[field]);
                        }
                        if (InvalidParamValues.Contains(value))
                        {
                            return string.Empty;
                        }
                        tokenized = tokenized.Replace(datafieldString + field + datafieldString, value);
                    }
                    filter += tokenized + valueSeperator;
                }
            }
            else if (featuresAttributes.Length > 0)
            {
                filter = paramDef;
                foreach (string field in fields)
                {
                    string value = string.Empty;
                    if (featuresAttributes[0].Table.Columns.Contains(field))
                    {
                        foreach (DataRow featureAttributes in featuresAttributes)
                        {
                            value += attributeToString(featureAttributes[field]) + valueSeperator;
                        }
                        if (value.EndsWith(valueSeperator))
                        {
                            value = value.Substring(0, value.Length - valueSeperator.Length);
                        }
                        if (InvalidParamValues.Contains(value))
                        {
                            return string.Empty;
                        }
                    }
                    filter = filter.Replace(datafieldString + field + datafieldString, value);
                }
            }
            if (filter.EndsWith(valueSeperator))
            {
                filter = filter.Substring(0, filter.Length - valueSeperator.Length);
            }
            if (urlescape)
            {
                filter = HttpUtility.UrlEncode(filter);
            }
            return filter;
        }

        /// <summary>
        /// Invariant culture keeps numbers culture-neutral, e.g. 1.5 stays "1.5" under a
        /// comma-decimal culture; null becomes empty, which the callers treat as invalid.
        /// </summary>
        protected string attributeToString(object value)
        {
            if (value != null)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}", value);
            }
            return string.Empty;
        }

        #region ILink Members


        /// <summary>
        /// Overriding this changes which substituted values blank a caption.
        /// </summary>
        public virtual string[] InvalidParamValues
        {
            get { return invalidParamValues; }
        }
        #endregion
    }

    public class LinkUrlNode : LinkUrl
    {
        public IEnumerable<LinkUrlNode> SubUrls
        {
            get;
            set;
        }

        /// <summary>
        /// Copies URL, text and the new-window flag into a leaf node with an empty child list;
        /// DefaultOpen stays false.
        /// </summary>
        public new static LinkUrlNode FromLinkUrl(LinkUrl l)
        {
            return new LinkUrlNode() { Url = l.Url, Text = l.Text, SubUrls = new LinkUrlNode[0], OpenNewWindow = l.OpenNewWindow };
        }


        public bool DefaultOpen
        {
            get;
            set;
        }
    }
    public class MapBounds
    {
        public string SrsDefinition
        {
            get;
            set;
        }

        public double MinX
        {
            get;
            set;
        }

        public double MinY
        {
            get;
            set;
        }

        public double MaxX
        {
            get;
            set;
        }

        public double MaxY
        {
            get;
            set;
        }

        /// <summary>
        /// A null srs is stored as empty text.
        /// </summary>
        public MapBounds(double minx, double miny, double maxx, double maxy, string srs = null)
        {
            this.MinX = minx;
            this.MinY = miny;
            this.MaxX = maxx;
            this.MaxY = maxy;
            SrsDefinition = srs ?? string.Empty;
        }

        /// <summary>
        /// The invariant form gives text like 1.5,2,3.5,4; under a comma-decimal culture the other
        /// overload yields 1,5,2,3,5,4, which cannot be split back reliably.
        /// </summary>
        public override string ToString()
        {
            return ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string ToString(System.Globalization.CultureInfo culture)
        {
            return string.Format(culture,"{0},{1},{2},{3}", MinX, MinY, MaxX, MaxY);
        }
    }

    public class MapInfo : ILayerInfo
    {
        #region ILayerInfo Members

        public string Name
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public bool Defaultvisible
        {
            get;
            set;
        }

        public bool Displayintoc
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public int MinScale
        {
            get;
            set;
        }

        public int MaxScale
        {
            get;
            set;
        }

        /// <summary>
        /// Always null, so a map entry is a root; HasChilds and GetChilds match layers whose
        /// ParentName equals this Name.
        /// </summary>
        public string ParentName
        {
            get { return null; }
        }

        public bool HasChilds(IEnumerable<ILayerInfo> layers)
        {
            foreach (var l in layers)
            {
                if (l.ParentName == this.Name)
                {
                    return true;
                }
            }
            return false;
        }

        public ILayerInfo[] GetChilds(IEnumerable<ILayerInfo> layers)
        {
            var l = new List<ILayerInfo>();
            foreach (var c in layers)
            {
                if (c.ParentName == this.Name)
                {
                    l.Add(c);
                }
            }
            return l.ToArray();
        }
        #endregion


        /// <summary>
        /// ParentName is not copied since it is fixed at null.
        /// </summary>
        public object Clone()
        {
            return new MapInfo()
            {
                Name = this.Name,
                Title = this.Title,
                Defaultvisible = this.Defaultvisible,
                Displayintoc = this.Displayintoc,
                Description = this.Description,
                MaxScale = this.MaxScale,
                MinScale = this.MinScale
            };
        }

        #region IEquatable<ILayerInfo> Members

        /// <summary>
        /// Reference identity is checked first; otherwise only an exact MapInfo can be equal,
        /// compared by all listed properties.
        /// </summary>
        public bool Equals(ILayerInfo other)
        {
            if (other == this)
            {
                return true;
            }
            if (other == null)
            {
                return false;
            }
            if (other.GetType() != typeof(MapInfo))
            {
                return false;
            }
            if (String.Equals(Name, other.Name) && String.Equals(Title, other.Title) && String.Equals(Description, other.Description) &&
                String.Equals(ParentName, other.ParentName) && Defaultvisible.Equals(other.Defaultvisible) && Displayintoc.Equals(other.Displayintoc) &&
                MinScale.Equals(other.MinScale) && MaxScale.Equals(other.MaxScale))
            {
                return true;
            }
            return false;
        }

        #endregion
    }
}

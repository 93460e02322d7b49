/*
 * Builds link URLs and captions from templates whose #name# placeholders are filled from feature
 * attributes, read from MapFeature dictionaries or from DataRow columns. GetUrls calls
 * getReplacedPath and getReplacedCaption. Their protected overloads pass the array on as object,
 * so a single private method serves both sources, branches on the runtime type, and calls the
 * matching paramDef2paramValue. An empty value for any query parameter makes the URL empty, and
 * GetUrls then returns no link. The remaining classes hold features, layer data, link lists and
 * finished links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace quanelin.Core3.Web.MapResources
{
    public class MapFeature
    {
        public string Geometry { get; set; }
        /// <summary>
        /// Created with the default comparer, so lookups are case-sensitive and #ID# does not find
        /// a key named id.
        /// </summary>
        public Dictionary<string, object> Attributes { get; set; }
        public Dictionary<string, object> IDs { get; set; }
        public string FGuid { get; set; }

        /// <summary>
        /// Both dictionaries start empty, so a new feature can be looked up with ContainsKey at
        /// once.
        /// </summary>
        public MapFeature()
        {
            Attributes = new Dictionary<string, object>();
            IDs = new Dictionary<string, object>();
        }
    }
    public class LayerAttribute
    {
        public string Name { get; set; }
        public ILayerAttributeValue Value { get; set; }
    }

    public class LayerResource
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public bool Defaultvisible { get; set; }
        public bool Displayintoc { get; set; } 
        public List<LayerAttribute> Attributes { get; set; }
        public LinkCollection Links { get; set; }
        public string DefQuery { get; set; }
        public string Selector { get; set; }
    }

    
    /// <summary>
    /// A list of links that can also serve as a layer attribute value; Type gives the name of the
    /// LinkCollection member of LayerAttributeValueType.
    /// </summary>
    public class LinkCollection:List<ILink>, ILayerAttributeValue
    {
        public string Type
        {
            get { return LayerAttributeValueType.LinkCollection.ToString(); }
        }
    }
    public class LinkUrl
    {
        public string Header { get;set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public bool OpenNewWindow { get; set; }
    }
    public class LinkGet : ILink
    {
        /// <summary>
        /// Joins the values of several features; a template ending in it is instead repeated once
        /// per feature.
        /// </summary>
        protected string valueSeperator = "+";
        /// <summary>
        /// Marks both ends of a placeholder, as in #ID#.
        /// </summary>
        protected string datafieldString = "#";
        protected string subValueSeperator = "::";
        protected string subSubValueSeperator = ":";

        private bool openNewWindow = true;
        /// <summary>
        /// Attribute text treated as having no value; it holds the empty string, so a missing
        /// attribute counts as well.
        /// </summary>
        private string[] invalidParamValues = new string[] { "null", null, "NULL", "Null", string.Empty };
        public string Caption { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        public bool OpenNewWindow
        {
            get { return openNewWindow; }
            set { openNewWindow = value; }
        }
        public string Groupname { get; set; }
        public virtual string[] InvalidParamValues
        {
            get { return invalidParamValues; }
        }
        /// <summary>
        /// Returns no link or exactly one: the URL comes from Path and the text from Caption, both
        /// filled from the features, and Groupname becomes the header.
        /// </summary>
        public virtual LinkUrl[] GetUrls(params MapFeature[] features)
        {
            LinkUrl[] ret = new LinkUrl[0];

            string url = getReplacedPath(Path, features);

            if (!string.IsNullOrEmpty(url))
            {
                ret = new LinkUrl[] { new LinkUrl() { Header = Groupname, Text = getReplacedCaption(Caption, features), Url = url, OpenNewWindow = OpenNewWindow }};
            }

            return ret;
        }
        public virtual LinkUrl[] GetUrls(params System.Data.DataRow[] featuresAttributes)
        {
            LinkUrl[] ret = new LinkUrl[0];

            string url = getReplacedPath(Path, featuresAttributes);

            if (!string.IsNullOrEmpty(url))
            {
                ret = new LinkUrl[] { new LinkUrl() { Header = Groupname, Text = getReplacedCaption(Caption, featuresAttributes), Url = url, OpenNewWindow = OpenNewWindow } };
            }

            return ret;
        }

        protected string getReplacedCaption(string caption, params MapFeature[] features)
        {
            return getReplacedCaption(caption, (object)features);
        }
        protected string getReplacedCaption(string caption, params System.Data.DataRow[] featuresAttributes)
        {
            return getReplacedCaption(caption, (object)featuresAttributes);
        }

        /// <summary>
        /// An empty caption gives empty text; anything that is not a MapFeature array is cast to a
        /// DataRow array.
        /// </summary>
        private string getReplacedCaption(string caption, object features)
        {
            string ret = string.Empty;
            
            if (!string.IsNullOrEmpty(caption))
            {
                if (features is MapFeature[])
                {
                    ret = paramDef2paramValue(caption, features as MapFeature[], false);
                }
                else
                {
                    ret = paramDef2paramValue(caption, features as System.Data.DataRow[], false);
                }
            }
            return ret;
        }

        protected string getReplacedPath(string linkpath, params MapFeature[] features)
        {
            return getReplacedPath(linkpath, (object)features);
        }
        protected string getReplacedPath(string linkpath, params System.Data.DataRow[] featuresAttributes)
        {
            return getReplacedPath(linkpath, (object)featuresAttributes);
        }

        /// <summary>
        /// Splits linkpath at the first '?'. Each query value is a template; it is filled,
        /// URL-encoded only when Type is the Get link type, and written back as name=value. An
        /// empty fill for any of them returns an empty URL at once. The part before '?' is filled
        /// without encoding, and its backslashes become slashes. Example: a/#ID#?id=#ID# with one
        /// feature whose ID is 7 gives a/7?id=7.
        /// </summary>
        private string getReplacedPath(string linkpath, object features)
        {
            string searchparams = string.Empty;

            if (features != null && linkpath.IndexOf('?') > -1)
            {
                string query = linkpath.Substring(linkpath.IndexOf('?'));
                
                // A "+" that ends a value joins the features' values, so it is kept from being
                // read as an encoded blank.
                System.Collections.Specialized.NameValueCollection nv = System.Web.HttpUtility.ParseQueryString(System.Text.RegularExpressions.Regex.Replace(query, @"\+(?=&|$)", "%2B"));

                searchparams = "?";

                foreach (string n in nv.Keys)
                {
                    bool urlescape = (Type == LinkType.Get.ToString());

                    string param;

                    if (features is MapFeature[])
                    {
                        param = paramDef2paramValue(nv[n], features as MapFeature[], urlescape);
                    }
                    else
                    {
                        param = paramDef2paramValue(nv[n], features as System.Data.DataRow[], urlescape);
                    }

                    if (param == string.Empty)
                    {
                        return string.Empty;
                    }
                    searchparams = searchparams + n + "=" + param + "&";
                }

                // trim away last ampersand
                if (searchparams.Length >= "&".Length)
                {
                    searchparams = searchparams.Substring(0, searchparams.Length - "&".Length);
                }

                // A query value with no name is listed under a null key, which writes ?= at the
                // front. Cutting those two characters leaves the filled value joined directly to
                // the path, so page?#ID# gives page7.
                if (searchparams.StartsWith("?="))
                {
                    searchparams = searchparams.Substring(2);
                }
            }

            string urlwithoutparams = string.Empty;

            // A path that starts with '?' leaves this part empty, so the result is only the
            // rebuilt query.
            if (linkpath.IndexOf('?') > 0)
            {
                urlwithoutparams = linkpath.Substring(0, linkpath.IndexOf('?'));
            }
            else if (linkpath.IndexOf('?') < 0)
            {
                urlwithoutparams = linkpath;
            }

            if (!string.IsNullOrEmpty(urlwithoutparams))
            {
                if (features is MapFeature[])
                {
                    urlwithoutparams = paramDef2paramValue(urlwithoutparams, features as MapFeature[], false);
                }
                else
                {
                    urlwithoutparams = paramDef2paramValue(urlwithoutparams, features as System.Data.DataRow[], false);
                }
            }

            urlwithoutparams = urlwithoutparams.Replace("\\", "/");

            return urlwithoutparams + searchparams;
        }

        /// <summary>
        /// Placeholders are first collected from the template. A template ending in + is copied
        /// once per feature, each copy is filled from that feature, and the copies are joined with
        /// +. Otherwise each placeholder is replaced once by all features' values joined with +.
        /// Example: #ID# with IDs 1 and 2 gives 1+2, and #ID#-x+ gives 1-x+2-x. With no features
        /// the result is empty.
        /// </summary>
        private string paramDef2paramValue(string paramDef, MapFeature[] features, bool urlescape)
        {
            List<string> paramvals = new List<string>();

            // With # as datafieldString the pattern is #(?<key>[^=#]+)#, so #ID# yields ID while
            // #a=b# is not taken as a placeholder.
            System.Text.RegularExpressions.Regex paramreg = new System.Text.RegularExpressions.Regex(string.Format("{0}(?<key>[^={0}]+){0}", datafieldString), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            var paramenum = paramreg.Matches(paramDef).GetEnumerator();

            while (paramenum.MoveNext() && paramenum.Current != null)
            {
                paramvals.Add(((System.Text.RegularExpressions.Match)paramenum.Current).Result("${key}"));
            }

            string paramvaluestring = string.Empty;
            // The + test runs on the raw template before any placeholder is filled, so a value
            // that ends in + does not switch branches.
            if (features.Length != 0 && paramDef.EndsWith(valueSeperator))
            {
                //  0123456789
                // #asdfghjk#++
                paramDef = paramDef.Substring(0, paramDef.Length - valueSeperator.Length);
                foreach (MapFeature feature in features)
                {
                    string paramvalue = paramDef;

                    foreach (string paramstr in paramvals)
                    {
                        string paramval = string.Empty;

                        if (feature.Attributes.ContainsKey(paramstr))
                        {
                            paramval += attributeToString(feature.Attributes[paramstr]);
                        }

                        // A filled value found in InvalidParamValues, including the empty text of
                        // a missing attribute, abandons the whole template with an empty string.
                        if (InvalidParamValues.Contains(paramval))
                        {
                            return string.Empty;
                        }
                        paramvalue = paramvalue.Replace(datafieldString + paramstr + datafieldString, paramval);
                    }
                    paramvaluestring = paramvaluestring + paramvalue + valueSeperator;
                }
            }
            else if (features.Length != 0)
            {
                paramvaluestring = paramDef;

                foreach (string paramstr in paramvals)
                {
                    string paramval = string.Empty;
                    
                    // Whether a key exists is checked on the first feature. Later features without
                    // the key add an empty value.
                    if (features[0].Attributes.ContainsKey(paramstr))
                    {
                        foreach (MapFeature feat in features)
                        {
                            paramval = paramval + attributeToString(feat.Attributes.ContainsKey(paramstr) ? feat.Attributes[paramstr] : null) + valueSeperator;
                        }

                        if (paramval.EndsWith(valueSeperator))
                        {
                            paramval = paramval.Substring(0, paramval.Length - valueSeperator.Length);
                        }

                        // The joined text is checked as a whole, so an empty value among several
                        // features does not make it invalid.
                        if (InvalidParamValues.Contains(paramval))
                        {
                            return string.Empty;
                        }

                    }
                    
                    paramvaluestring = paramvaluestring.Replace(datafieldString + paramstr + datafieldString, paramval);
                }
            }

            
            if (paramvaluestring.EndsWith(valueSeperator))
            {
                paramvaluestring = paramvaluestring.Substring(0, paramvaluestring.Length - valueSeperator.Length);
            }

            // Encoding runs after filling, so the + separators are encoded along with the values.
            if (urlescape)
            {
                paramvaluestring = System.Web.HttpUtility.UrlEncode(paramvaluestring);
            }

            return paramvaluestring;
        }
        /// <summary>
        /// Same steps as the MapFeature overload, reading values from DataRow columns; the joined
        /// branch checks only the first row's table for the column.
        /// </summary>
        private string paramDef2paramValue(string paramDef, System.Data.DataRow[] featuresAttributes, bool urlescape)
        {
            List<string> paramvals = new List<string>();

            System.Text.RegularExpressions.Regex paramreg = new System.Text.RegularExpressions.Regex(string.Format("{0}(?<key>[^={0}]+){0}", datafieldString), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            var paramenum = paramreg.Matches(paramDef).GetEnumerator();

            while (paramenum.MoveNext() && paramenum.Current != null)
            {
                paramvals.Add(((System.Text.RegularExpressions.Match)paramenum.Current).Result("${key}"));
            }

            string paramvaluestring = string.Empty;
            if (featuresAttributes.Length != 0 && paramDef.EndsWith(valueSeperator))
            {
                //  0123456789
                // #asdfghjk#++
                paramDef = paramDef.Substring(0, paramDef.Length - valueSeperator.Length);
                foreach (System.Data.DataRow featureAttributes in featuresAttributes)
                {
                    string paramvalue = paramDef;

                    foreach (string paramstr in paramvals)
                    {
                        string paramval = string.Empty;
                        if (featureAttributes.Table.Columns.Contains(paramstr))
                        {
                            paramval += attributeToString(featureAttributes[paramstr]);
                        }

                        if (InvalidParamValues.Contains(paramval))
                        {
                            return string.Empty;
                        }
                        paramvalue = paramvalue.Replace(datafieldString + paramstr + datafieldString, paramval);
                    }
                    paramvaluestring = paramvaluestring + paramvalue + valueSeperator;
                }
            }
            else if (featuresAttributes.Length != 0)
            {
                paramvaluestring = paramDef;

                foreach (string paramstr in paramvals)
                {
                    string paramval = string.Empty;

                    if (featuresAttributes[0].Table.Columns.Contains(paramstr))
                    {
                        foreach (System.Data.DataRow feat in featuresAttributes)
                        {
                            paramval = paramval + attributeToString(feat[paramstr]) + valueSeperator;
                        }

                        if (paramval.EndsWith(valueSeperator))
                        {
                            paramval = paramval.Substring(0, paramval.Length - valueSeperator.Length);
                        }

                        if (InvalidParamValues.Contains(paramval))
                        {
                            return string.Empty;
                        }

                    }

                    paramvaluestring = paramvaluestring.Replace(datafieldString + paramstr + datafieldString, paramval);
                }
            }

            
            if (paramvaluestring.EndsWith(valueSeperator))
            {
                paramvaluestring = paramvaluestring.Substring(0, paramvaluestring.Length - valueSeperator.Length);
            }

            if (urlescape)
            {
                paramvaluestring = System.Web.HttpUtility.UrlEncode(paramvaluestring);
            }

            return paramvaluestring;
        }

        /// <summary>
        /// Formats with the invariant culture, so a double 1.5 stays 1.5 on any server culture.
        /// Null gives an empty string, and so does DBNull from a DataRow.
        /// </summary>
        protected string attributeToString(object value)
        {
            if (value != null)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);

            return string.Empty;
        }
    }
}

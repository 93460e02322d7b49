/*
 * Turns an attribute that holds a separated list into one link per list entry. GetUrls splits the
 * first feature's Listattributename value on Linkseperator, skips entries in InvalidParamValues,
 * and fills Path once per entry through getReplacedPath. There, a placeholder named like the list
 * attribute takes the entry, and the others are filled from the features as in LinkGet. Each link
 * shows the entry as its text and Caption as its header; entries whose URL comes back empty are
 * left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace quanelin.Core3.Web.MapResources
{
    public class LinkGetList: LinkGet
    {
        /// <summary>
        /// Split treats each character of this string as a separator, so ,; splits on commas and on
        /// semicolons.
        /// </summary>
        string linkseperator = ",";
        public string Linkseperator
        {
            get { return linkseperator; }
            set { linkseperator = value; }
        }
        public string Listattributename
        {
            get;
            set;
        }

        /// <summary>
        /// The list attribute is set here; the separator starts as a comma.
        /// </summary>
        public LinkGetList(string listattributename):base()
        {
            Listattributename = listattributename;
        }

        /// <summary>
        /// Only the first feature supplies the list, even when several are passed; no features or
        /// no such attribute gives no links. Example: a value A,B,null gives links for A and B,
        /// since null is in InvalidParamValues.
        /// </summary>
        public override LinkUrl[] GetUrls(params MapFeature[] features)
        {
            if (features.Length != 0 && features[0].Attributes.ContainsKey(Listattributename))
            {
                // Whitespace around entries is kept, so A, B yields the entry ' B'.
                string[] values = attributeToString(features[0].Attributes[Listattributename]).Split(Linkseperator.ToCharArray());

                List<LinkUrl> linkurls = new List<LinkUrl>();
                for (int i = 0; i < values.Length; i++)
                {
                    string splittedlistelement = values[i];
                    // Entries are compared with the invalid list as they stand, so ' null' with a
                    // leading blank passes.
                    if (!InvalidParamValues.Contains(splittedlistelement))
                    {
                        string url = getReplacedPath(Path, features, splittedlistelement);
                        
                        if (!string.IsNullOrEmpty(url))
                        {
                            // Caption becomes the header of every entry's link, and the entry
                            // itself is the visible text.
                            linkurls.Add(new LinkUrl() { Header = Caption, Text = splittedlistelement, Url = url, OpenNewWindow = OpenNewWindow});
                        }
                        
                    }

                }
                return linkurls.ToArray();
            }

            return new LinkUrl[0];
        }

        /// <summary>
        /// DataRow counterpart: the list comes from the first row's column of that name.
        /// </summary>
        public override LinkUrl[] GetUrls(params System.Data.DataRow[] featuresAttributes)
        {
            if (featuresAttributes.Length != 0 && featuresAttributes[0].Table.Columns.Contains(Listattributename))
            {
                string[] values = attributeToString(featuresAttributes[0][Listattributename]).Split(Linkseperator.ToCharArray());

                List<LinkUrl> linkurls = new List<LinkUrl>();
                for (int i = 0; i < values.Length; i++)
                {
                    string splittedlistelement = values[i];
                    if (!InvalidParamValues.Contains(splittedlistelement))
                    {
                        string url = getReplacedPath(Path, featuresAttributes, splittedlistelement);

                        if (!string.IsNullOrEmpty(url))
                        {
                            linkurls.Add(new LinkUrl() { Header = Caption, Text = splittedlistelement, Url = url, OpenNewWindow = OpenNewWindow });
                        }
                        
                    }

                }
                return linkurls.ToArray();
            }

            return new LinkUrl[0];
        }

        /// <summary>
        /// Follows the base getReplacedPath, passing listattributevalue down to every fill. Query
        /// values are URL-encoded only when Type is the GetList link type. The query goes straight
        /// to ParseQueryString, which decodes a + to a blank, so a query value ending in + is
        /// filled in the joined branch.
        /// </summary>
        protected string getReplacedPath(string linkpath, object features, string listattributevalue)
        {
            string searchparams = string.Empty;

            if (features != null && linkpath.IndexOf('?') > -1)
            {
                string query = linkpath.Substring(linkpath.IndexOf('?'));

                System.Collections.Specialized.NameValueCollection nv = System.Web.HttpUtility.ParseQueryString(query);

                searchparams = "?";

                foreach (string n in nv.Keys)
                {
                    string paramDef = nv[n];

                    bool urlescape = (Type == LinkType.GetList.ToString());

                    string param;

                    if (features is MapFeature[])
                    {
                        param = paramDef2paramValue(paramDef, features as MapFeature[], listattributevalue, urlescape);
                    }
                    else
                    {
                        param = paramDef2paramValue(paramDef, features as System.Data.DataRow[], listattributevalue, urlescape);
                    }

                    // An empty fill for any query parameter drops the link for this entry only;
                    // GetUrls goes on with the next entry.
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

                // Same null-key handling as the base class: a nameless query value is joined to
                // the path without ?=.
                if (searchparams.StartsWith("?="))
                {
                    searchparams = searchparams.Substring(2);
                }
            }

            string urlwithoutparams = string.Empty;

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
                    urlwithoutparams = paramDef2paramValue(urlwithoutparams, features as MapFeature[], listattributevalue, false);
                }
                else
                {
                    urlwithoutparams = paramDef2paramValue(urlwithoutparams, features as System.Data.DataRow[], listattributevalue, false);
                }
            }

            // Only the path part has backslashes turned into slashes; filled query values are left
            // as filled.
            urlwithoutparams = urlwithoutparams.Replace("\\", "/");

            return urlwithoutparams + searchparams;
        }
        /// <summary>
        /// Works like the base MapFeature version, except that a placeholder named exactly
        /// Listattributename takes listattributevalue instead of an attribute. The per-feature
        /// branch puts the entry into every copy, while the joined branch puts it in once. Example:
        /// entry B, features with ID 1 and 2, and list name L turn #ID#/#L# into 1+2/B. The joined
        /// branch does not check values against InvalidParamValues.
        /// </summary>
        private string paramDef2paramValue(string paramDef, MapFeature[] features, string listattributevalue, bool urlescape)
        {
            List<string> paramvals = new List<string>();

            System.Text.RegularExpressions.Regex paramreg = new System.Text.RegularExpressions.Regex(string.Format("{0}(?<key>[^={0}]+){0}", datafieldString), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
            var paramenum = paramreg.Matches(paramDef).GetEnumerator();

            while (paramenum.MoveNext() && paramenum.Current != null)
            {
                paramvals.Add(((System.Text.RegularExpressions.Match)paramenum.Current).Result("${key}"));
            }

            string paramvaluestring = string.Empty;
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

                        // The comparison is case-sensitive, so the placeholder must be spelled
                        // exactly like Listattributename.
                        if (paramstr == Listattributename)
                        {
                            paramval = listattributevalue;
                        }

                        else if (feature.Attributes.ContainsKey(paramstr))
                        {
                            paramval += attributeToString(feature.Attributes[paramstr]);
                        }

                        // GetUrls has filtered the entry already, so this mostly catches attribute
                        // values listed as invalid.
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

                    if (paramstr == Listattributename)
                    {
                        // Appending and then trimming the separator leaves the entry by itself,
                        // once, whatever the number of features.
                        paramval = paramval + listattributevalue + valueSeperator;
                    }
                    else if (features[0].Attributes.ContainsKey(paramstr))
                    {
                        foreach (MapFeature feat in features)
                        {
                            paramval = paramval + attributeToString(feat.Attributes[paramstr]) + valueSeperator;
                        }
                        
                    }

                    // A placeholder found neither as the list name nor on the first feature leaves
                    // paramval empty and is replaced by empty text.
                    if (paramval.EndsWith(valueSeperator))
                    {
                        paramval = paramval.Substring(0, paramval.Length - valueSeperator.Length);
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
                paramvaluestring = HttpUtility.UrlEncode(paramvaluestring);
            }

            return paramvaluestring;
        }

        /// <summary>
        /// DataRow counterpart of the method above. Other placeholders come from row columns,
        /// checked on each row in the per-feature branch and on the first row's table in the joined
        /// branch.
        /// </summary>
        private string paramDef2paramValue(string paramDef, System.Data.DataRow[] featuresAttributes, string listattributevalue, bool urlescape)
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

                        if (paramstr == Listattributename)
                        {
                            paramval = listattributevalue;
                        }

                        else if (featureAttributes.Table.Columns.Contains(paramstr))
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

                    if (paramstr == Listattributename)
                    {
                        paramval = paramval + listattributevalue + valueSeperator;
                    }

                    else if (featuresAttributes[0].Table.Columns.Contains(paramstr))
                    {
                        foreach (System.Data.DataRow feat in featuresAttributes)
                        {
                            paramval = paramval + attributeToString(feat[paramstr]) + valueSeperator;
                        }
 
                    }

                    if (paramval.EndsWith(valueSeperator))
                    {
                        paramval = paramval.Substring(0, paramval.Length - valueSeperator.Length);
                    }

                    paramvaluestring = paramvaluestring.Replace(datafieldString + paramstr + datafieldString, paramval);
                }
            }

            
            if (paramvaluestring.EndsWith(valueSeperator))
            {
                paramvaluestring = paramvaluestring.Substring(0, paramvaluestring.Length - valueSeperator.Length);
            }

            // Encoding after filling also encodes the + separators, so 1+2 is sent as 1%2b2.
            if (urlescape)
            {
                paramvaluestring = HttpUtility.UrlEncode(paramvaluestring);
            }

            return paramvaluestring;
        }
    }
}

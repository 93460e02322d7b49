/*
 * Parses JSON text from a map service into typed result objects and serializes objects back to
 * JSON with one shared JavaScriptSerializer. Reading with explicit types tries each type in turn
 * and keeps the first object that deserializes non-null and, if it implements EsriValidate, passes
 * Validate. The plain Read tries a fixed sequence of result shapes in the same way. Each read
 * stores its outcome in the protected data field exposed as Data, and a read that finds no match
 * sets it to null. The result classes carry public fields named like the JSON keys, and a
 * FeatureSet can be turned into a DataResult of MapFeature rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using quanelin.Core3.Web.Security;

namespace quanelin.Core3.Web.MapResources.Formats
{
    public class EsriJson : MapResourceFormat
    {
        /// <summary>
        /// Holds the result of the latest Read call; the subclass ExtEsriJson replaces it with its
        /// converted form.
        /// </summary>
        protected object data = null;
        public object Data { get { return data; } }

        public readonly string[] SupportedVersions = new string[] { "10.0", "10.01", "10.02", "10.03", "10.1" };

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large responses are not rejected by the
        /// serializer's smaller default limit.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The serializer fills only the fields whose names appear in the JSON, so most
        /// object-shaped input deserializes into any of these classes; Validate is what tells the
        /// shapes apart. A failed Validate is treated like a failed parse and yields null, which
        /// lets Read move on to the next candidate type.
        /// </summary>
        private object readByType(string json, Type jsontype)
        {
            object o = serializer.Deserialize(json, jsontype);
            if (o != null)
            {
                if (o is EsriValidate)
                {
                    if (!(o as EsriValidate).Validate())
                    {
                        return null;
                    }
                }
                return o;
            }
            return null;
        }

        /// <summary>
        /// Same check as the type-based overload, but a failure returns default(T), which is null
        /// for the class types in this file.
        /// </summary>
        public T readByType<T>(string json)
        {
            T o = serializer.Deserialize<T>(json);
            if (o != null)
            {
                if (o is EsriValidate)
                {
                    if (!(o as EsriValidate).Validate())
                    {
                        return default(T);
                    }
                }
                return o;
            }
            return default(T);
        }

        /// <summary>
        /// Stores the result even when it is default, so Data becomes null after a failed read.
        /// </summary>
        public T Read<T>(string json)
        {
            T o = readByType<T>(json);
            data = o;
            return o;
        }

        /// <summary>
        /// Order matters: the first type whose object validates wins, so a type with a looser
        /// Validate listed first captures JSON meant for a later one. With an empty type list, Data
        /// is set to null and null is returned.
        /// </summary>
        public override object Read(string json, params Type[] jsontypes)
        {
            foreach (var t in jsontypes)
            {
                object o = readByType(json, t);
                if (o != null)
                {
                    data = o;
                    return o;
                }
            }
            data = null;
            return null;
        }

        /// <summary>
        /// Each probe goes through the virtual Read(json, types), so an override in a subclass also
        /// post-processes these results, and each failed probe resets Data to null. The order is
        /// significant because the checks overlap: JSON with features and a nonempty fields array
        /// is a FeatureSet, while the same JSON with an empty fields array and no results key falls
        /// through to GPFeatureRecordSetLayer. Returns null when no shape validates.
        /// </summary>
        public override object Read(string json)
        {
            FeatureSet featset = this.Read(json, typeof(FeatureSet)) as FeatureSet;
            if (featset != null)
            {
                return featset;
            }

            IdentifyResultList ir = this.Read(json, typeof(IdentifyResultList)) as IdentifyResultList;
            if (ir != null)
            {
                return ir;
            }

            GPFeatureRecordSetLayer rs = this.Read(json, typeof(GPFeatureRecordSetLayer)) as GPFeatureRecordSetLayer;
            if (rs != null)
            {
                return rs;
            }

            MapServiceInfo si = this.Read(json, typeof(MapServiceInfo)) as MapServiceInfo;
            if (si != null)
            {
                return si;
            }

            LayersDetailsList ld = this.Read(json, typeof(LayersDetailsList)) as LayersDetailsList;
            if (ld != null)
            {
                return ld;
            }

            var ll = this.Read(json, typeof(LayersLegendList)) as LayersLegendList;
            if (ll != null)
            {
                return ll;
            }

            var oid = this.Read(json, typeof(ObjectIdsResult)) as ObjectIdsResult;
            if (oid != null)
            {
                return oid;
            }
            return null;
        }

        /// <summary>
        /// Public fields of the result classes become JSON keys of the same names.
        /// </summary>
        public override object Write(object data)
        {
            return serializer.Serialize(data);
        }

    }

    /// <summary>
    /// Validate needs a features list and at least one field definition, so a set whose fields
    /// array is empty is rejected here and may be matched by a later shape.
    /// </summary>
    public class FeatureSet : EsriValidate
    {
        public string displayFieldName;
        public Field[] fields;
        public List<FeatureObject> features;

        public string geometryType;
        public SpatialReference spatialReference;

        /// <summary>
        /// Parsing normally leaves this null; ExtEsriJson fills it with paging data when a record
        /// limit is set.
        /// </summary>
        public object extendeddata;
        public bool exceededTransferLimit;

        public bool Validate()
        {
            return features != null && fields != null && fields.Length > 0;
        }

        /// <summary>
        /// The spatial reference becomes its WKT text when present, otherwise the wkid as text,
        /// e.g. wkid 4326 with no wkt gives "4326". Each MapFeature shares the feature's attribute
        /// dictionary instead of a copy, and geometry is reduced to GeometryObject.ToString text,
        /// so only points keep coordinates. features and fields must be non-null, which Validate
        /// ensures for parsed sets.
        /// </summary>
        public DataResult ToDataResult()
        {
            var dr = new DataResult()
            {
                SrsDefinition = spatialReference == null ? null : spatialReference.wkt ?? spatialReference.wkid.ToString(),
                Fields = Field.ToMapFeatureField(this.fields)
            };
            dr.Results = new List<MapFeature>();
            foreach (var f in features)
            {
                dr.Results.Add(new MapFeature()
                {
                    Attributes = f.attributes,
                    Geometry = f.geometry == null ? null : f.geometry.ToString()
                });
            }
            return dr;
        }
    }

    /// <summary>
    /// Validate accepts any object with a results key, including an empty list.
    /// </summary>
    public class IdentifyResultList : EsriValidate
    {
        public List<IdentifyResult> results;

        public bool Validate()
        {
            return results != null;
        }
    }
    public class GPFeatureRecordSetLayer : EsriValidate
    {
        public string geometryType;
        public SpatialReference spatialReference;
        public List<FeatureObject> features;

        public bool Validate()
        {
            return features != null;
        }
    }
    /// <summary>
    /// Needs both mapName and a layers list; ExtEsriJson may replace the layer entries with
    /// ExtLayerInfo objects.
    /// </summary>
    public class MapServiceInfo : EsriValidate
    {
        public string mapName;
        public string description;
        public string copyrightText;
        public List<LayerInfo> layers;

        public bool Validate()
        {
            return this.mapName != null && layers != null;
        }
    }
    public class LayerDetails
    {
        public int id;
        public string name;
        public string type;
        public LayerShortInfo parentLayer;
        public List<LayerShortInfo> subLayers;
        public string description;
        public int minScale;
        public int maxScale;
    }
    public class LayerShortInfo
    {
        public int id;
        public string name;
    }
    /// <summary>
    /// Requires both layers and tables keys, so a response listing only layers does not match this
    /// shape.
    /// </summary>
    public class LayersDetailsList : EsriValidate
    {
        public List<LayerDetails> layers;
        public List<LayerDetails> tables;

        public bool Validate()
        {
            return layers != null && tables != null;
        }
    }
    public class Legend
    {
        public string label;
        public string url;
        public string imageData;
        public string contentType;
    }
    public class LayerLegend
    {
        public int layerId;
        public string layerName;
        public string layerType;
        public int minScale;
        public int maxScale;
        public List<Legend> legend;
    }

    public class LayersLegendList : EsriValidate
    {
        public List<LayerLegend> layers;

        public bool Validate()
        {
            return layers != null;
        }
    }

    public class IdentifyResult
    {
        public int layerId;
        public string layerName;
        public object value;
        public string displayFieldName;
        public Dictionary<string, object> attributes;
        public string geometryType;
        public GeometryObject geometry;


        /// <summary>
        /// Builds one HTML string from every URL of every link in the collection, each as an anchor
        /// with encoded href and text, and stores it under attributeName, replacing any earlier
        /// value; with no URLs the attribute becomes an empty string. The links are evaluated
        /// against a MapFeature sharing this result's attribute dictionary, so they see the current
        /// values. attributes must be non-null.
        /// </summary>
        public void AddLink(string attributeName, LinkCollection linkCol)
        {
            var sAttributeVal = string.Empty;
            foreach (ILink l in linkCol)
            {
                MapFeature value = new MapFeature()
                {
                    Attributes = this.attributes
                };
                foreach (var linkUrl in l.GetUrls(value))
                {
                    sAttributeVal += string.Format("<a href=\"{0}\">{1}</a>", System.Net.WebUtility.HtmlEncode(linkUrl.Url), System.Net.WebUtility.HtmlEncode(linkUrl.Text));
                }
            }
            if (!attributes.ContainsKey(attributeName))
            {
                attributes.Add(attributeName, string.Empty);
            }
            attributes[attributeName] = sAttributeVal;
        }


        /// <summary>
        /// Rewrites string attributes in place and leaves other values alone. Checks run in the
        /// order Windows path, URL, e-mail, then plain encoding, and only the first that matches
        /// applies, so a value turned into a link is not encoded a second time. With htmlencode
        /// false, a value matching no enabled check stays raw.
        /// </summary>
        public void ReplaceValues(bool htmlencode, bool url, bool email, bool winpath)
        {
            if (htmlencode || url || email || winpath)
            {
                // Keys are fetched by index because assigning through the indexer while
                // enumerating Keys can invalidate the enumerator; only values change, so the
                // indices stay stable.
                for (var i = 0; i < this.attributes.Keys.Count; i++)
                {
                    var k = this.attributes.Keys.ElementAt(i);
                    if (this.attributes[k] is string)
                    {
                        var val = this.attributes[k] as string;
                        if (winpath && WebStringValidation.IsWindowsPath(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"file://localhost/{0}\">{1}</a>",
                                       System.Net.WebUtility.HtmlEncode(val.Replace("\\", "/").Replace("'", "\\'")), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (url && WebStringValidation.IsUrl(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"{0}\">{1}</a>", System.Net.WebUtility.HtmlEncode(val), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (email && WebStringValidation.IsEmail(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"mailto:{0}\">{1}</a>", System.Net.WebUtility.HtmlEncode(val), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (htmlencode)
                        {
                            this.attributes[k] = System.Net.WebUtility.HtmlEncode(val);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same attribute handling as IdentifyResult, except that URL links here open in a new window
    /// through target _blank.
    /// </summary>
    public class FeatureObject
    {
        public object extendeddata;
        public GeometryObject geometry;
        public Dictionary<string, object> attributes;

        public void AddLink(string attributeName, LinkCollection linkCol)
        {
            var sAttributeVal = string.Empty;
            foreach (ILink l in linkCol)
            {
                MapFeature value = new MapFeature()
                {
                    Attributes = this.attributes
                };
                foreach (var linkUrl in l.GetUrls(value))
                {
                    sAttributeVal += string.Format("<a href=\"{0}\">{1}</a>", System.Net.WebUtility.HtmlEncode(linkUrl.Url), System.Net.WebUtility.HtmlEncode(linkUrl.Text));
                }
            }
            if (!attributes.ContainsKey(attributeName))
            {
                attributes.Add(attributeName, string.Empty);
            }
            attributes[attributeName] = sAttributeVal;
        }


        public void ReplaceValues(bool htmlencode, bool url, bool email, bool winpath)
        {
            if (htmlencode || url || email || winpath)
            {
                for (var i = 0; i < this.attributes.Keys.Count; i++)
                {
                    var k = this.attributes.Keys.ElementAt(i);
                    if (this.attributes[k] is string)
                    {
                        var val = this.attributes[k] as string;
                        if (winpath && WebStringValidation.IsWindowsPath(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"file://localhost/{0}\">{1}</a>",
                                       System.Net.WebUtility.HtmlEncode(val.Replace("\\", "/").Replace("'", "\\'")), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (url && WebStringValidation.IsUrl(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"{0}\" target=\"_blank\">{1}</a>", System.Net.WebUtility.HtmlEncode(val), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (email && WebStringValidation.IsEmail(val))
                        {
                            this.attributes[k] = string.Format("<a href=\"mailto:{0}\">{1}</a>", System.Net.WebUtility.HtmlEncode(val), System.Net.WebUtility.HtmlEncode(val));
                        }
                        else if (htmlencode)
                        {
                            this.attributes[k] = System.Net.WebUtility.HtmlEncode(val);
                        }
                    }
                }
            }
        }
    }
    public class SpatialReference
    {
        public int latestWkid;
        public int wkid;
        public string wkt;
    }

    /// <summary>
    /// One class covers point (x, y), polyline (paths), polygon (rings) and envelope (xmin to ymax)
    /// JSON; fields absent from the input keep null or 0.
    /// </summary>
    public class GeometryObject
    {
        public SpatialReference spatialReference;
        public double x;
        public double y;

        public List<List<double[]>> paths;
        public List<List<double[]>> rings;

        public double xmin;
        public double ymin;
        public double xmax;
        public double ymax;

        public override string ToString()
        {
            if (paths == null && rings == null)
            {
                // A geometry with neither paths nor rings is treated as a point, including an
                // envelope, which then shows as POINT(0 0).
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,"POINT({0} {1})", x, y);
            }
            // Any geometry with paths or rings yields this marker text instead of coordinates.
            return "NOTSUPPORTED";
        }
    }
    public class Field
    {
        public string name;
        public string type;
        public string alias;
        public int length;

        /// <summary>
        /// Compares the type text against FieldType member names; an unlisted name or a null type
        /// maps to object. Example: esriFieldTypeOID and esriFieldTypeSmallInteger both give Int32.
        /// </summary>
        public MapFeatureField ToMapField()
        {
            Type datatype = typeof(object);
            if (this.type == FieldType.esriFieldTypeDate.ToString())
            {
                datatype = typeof(DateTime);
            }
            else if (this.type == FieldType.esriFieldTypeGeometry.ToString())
            {
                datatype = typeof(object);
            }
            else if (this.type == FieldType.esriFieldTypeInteger.ToString())
            {
                datatype = typeof(Int32);
            }
            else if (this.type == FieldType.esriFieldTypeString.ToString())
            {
                datatype = typeof(string);
            }
            else if (this.type == FieldType.esriFieldTypeOID.ToString())
            {
                datatype = typeof(Int32);
            }
            else if (this.type == FieldType.esriFieldTypeSmallInteger.ToString())
            {
                datatype = typeof(Int32);
            }
            else if (this.type == FieldType.esriFieldTypeDouble.ToString())
            {
                datatype = typeof(Double);
            }
            return new MapFeatureField() { Name = this.name, Type = datatype };
        }

        /// <summary>
        /// Keeps input order; fields must be non-null, which FeatureSet.Validate ensures for parsed
        /// sets.
        /// </summary>
        public static List<MapFeatureField> ToMapFeatureField(Field[] fields)
        {
            var l = new List<MapFeatureField>();
            foreach (var f in fields)
            {
                l.Add(f.ToMapField());
            }
            return l;
        }
    }

    public class LayerInfo
    {
        public int id;
        public string name;
        public bool defaultVisibility;
        public int parentLayerId;
        public List<int> subLayerIds;
        public int minScale;
        public int maxScale;
    }
    public class ObjectIdsResult : EsriValidate
    {
        public string objectIdFieldName;
        public int[] objectIds;

        public bool Validate()
        {
            // a query that matches nothing answers objectIds as null
            return objectIdFieldName != null;
        }
    }
}

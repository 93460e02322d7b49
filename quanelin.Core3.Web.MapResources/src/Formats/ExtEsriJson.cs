/*
 * Extends the JSON reader with post-processing of parsed results. After the base read, each
 * feature or identify result has its string attributes encoded or turned into links, gains link
 * attributes from the configured layers, may get identifier data and loses configured attributes.
 * Results are wrapped in Ext subclasses that carry the extra data, and the converted object
 * replaces the stored Data. The public fields are options that must be set before Read is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace quanelin.Core3.Web.MapResources.Formats
{
    public class ExtEsriJson: EsriJson
    {
        /// <summary>
        /// When on, text built from the map name and layer id is passed to StringToMD5 to give
        /// layer and result identifiers.
        /// </summary>
        public bool AddGuids = false;
        public bool GenerateLinkFromUrl = true;
        public bool GenerateLinkFromEmail = true;
        public bool GenerateLinkFromWindowsPath = true;
        public bool HtmlEncodeValues = true;
        public string MapName = string.Empty;
        /// <summary>
        /// -1 means no layer; features then get no identifier data even with AddGuids on.
        /// </summary>
        public int LayerId = -1;
        /// <summary>
        /// Zero or less disables the limit; a positive value only adds paging data and does not cut
        /// the results.
        /// </summary>
        public int MaxReturnRecords = -1;
        public string[] AttributesToRemove = new string[]{};
        public List<LayerResource> LayersConfig = new List<LayerResource>();      

        public ExtEsriJson() : base()
        {
        }

        public ExtEsriJson(string mapname) : base()
        {
            this.MapName = mapname;
        }

        public ExtEsriJson(string mapname, int layerId) : base()
        {
            this.MapName = mapname;
            this.LayerId = layerId;
        }

        /// <summary>
        /// With the default flags the condition holds, so conversion runs; turning every option off
        /// returns the plain parsed object. When the base read fails, data is already null and null
        /// is returned. The result may be an Ext subclass rather than the requested type.
        /// </summary>
        public override object Read(string json, params Type[] jsontype)
        {
            var o = base.Read(json, jsontype);
            if (o != null)
            {
                if (this.LayersConfig.Count > 0 || AttributesToRemove.Length > 0 ||
                    this.MaxReturnRecords > 0 || this.GenerateLinkFromEmail || this.GenerateLinkFromUrl ||
                    this.GenerateLinkFromWindowsPath || this.HtmlEncodeValues || this.AddGuids)
                {
                    data = this.convertData(o);
                }
            }
            return this.data;
        }


        /// <summary>
        /// With conversion on, the identify probe returns an ExtIdentifyResultList; with conversion
        /// off the parsed list is a plain IdentifyResultList, the cast yields null and the base
        /// sequence parses the JSON again, each probe also passing through the override above.
        /// </summary>
        public override object Read(string json)
        {
            ExtIdentifyResultList ir = this.Read(json, typeof(IdentifyResultList)) as ExtIdentifyResultList;
            if (ir != null)
            {
                return ir;
            }
            return base.Read(json);
        }

        /// <summary>
        /// Dispatches on the runtime type and recurses into element objects: FeatureSet features
        /// are replaced in place by their ExtFeatureObject forms, and an IdentifyResultList is
        /// copied into an ExtIdentifyResultList whose results are then processed.
        /// GPFeatureRecordSetLayer features get only their in-place attribute changes and stay
        /// FeatureObject instances. Other types, such as LayersLegendList, pass through unchanged.
        /// </summary>
        private object convertData(object data)
        {
            if (data is FeatureSet)
            {
                var fs = data as FeatureSet;
                for (var i = 0; i < fs.features.Count; i++)
                {
                    FeatureObject r = fs.features[i];
                    fs.features[i] = convertData(r) as FeatureObject;
                }
                // hasMoreRecords is judged from the count: with a limit of 100, exactly 100
                // features gives true and 99 gives false.
                if (this.MaxReturnRecords > 0)
                {
                    fs.extendeddata = new ExtFeatureSetData()
                    {
                        maxReturnRecords = this.MaxReturnRecords,
                        hasMoreRecords = fs.features.Count >= this.MaxReturnRecords
                    };
                }
                data = fs;
            }
            else if (data is GPFeatureRecordSetLayer)
            {
                var frsl = data as GPFeatureRecordSetLayer;
                foreach (var r in frsl.features)
                {
                    convertData(r);
                }
                data = frsl;
            }
            else if (data is IdentifyResultList)
            {
                var iresl = ExtIdentifyResultList.FromIdentifyResultList(data as IdentifyResultList);
                // Each result is already an ExtIdentifyResult, so the IdentifyResult branch
                // updates it in place and the return value need not be stored.
                foreach (ExtIdentifyResult r in iresl.results)
                {
                    convertData(r);
                }
                if (this.MaxReturnRecords > 0)
                {
                    iresl.extendeddata = new ExtIdentifyResultListData()
                    {
                        maxReturnRecords = this.MaxReturnRecords,
                        hasMoreRecords = iresl.results.Count >= this.MaxReturnRecords
                    };
                }
                data = iresl;
            }
            else if (data is MapServiceInfo)
            {
                if (this.AddGuids)
                {
                    var msi = data as MapServiceInfo;
                    for (int i = 0; i < msi.layers.Count; i++)
                    {
                        LayerInfo li = msi.layers[i];
                        // The identifier input is "mapName,layerId", e.g. map Parcels with layer 3
                        // gives "Parcels,3".
                        string guid = StringToMD5(string.Format("{0},{1}", msi.mapName, li.id));
                        var eli = ExtLayerInfo.FromLayerInfo(li);
                        eli.extendeddata = new ExtLayerInfoData()
                        {
                            layerGuid = guid
                        };
                        msi.layers[i] = eli;
                    }
                }
            }
            else if (data is IdentifyResult)
            {
                var ir = data as IdentifyResult;
                // Encoding runs before addLinks, so link URLs are built from the already encoded
                // or linked values and the new link attribute is not encoded again. An identify
                // result needs only MapName for identifier data.
                ir.ReplaceValues(this.HtmlEncodeValues, this.GenerateLinkFromUrl, this.GenerateLinkFromEmail, this.GenerateLinkFromWindowsPath);
                this.addLinks(ir);
                var eir = ir is ExtIdentifyResult ? ir as ExtIdentifyResult : ExtIdentifyResult.FromIdentifyResult(ir);
                if (this.AddGuids && !string.IsNullOrEmpty(this.MapName))
                {
                    eir.AddExtendedData(this.MapName);
                }
                if (this.AttributesToRemove.Length > 0)
                {
                    eir.RemoveAttributes(this.AttributesToRemove);
                }
                data = eir;
            }
            else if (data is FeatureObject)
            {
                var fo = data as FeatureObject;
                fo.ReplaceValues(this.HtmlEncodeValues, this.GenerateLinkFromUrl, this.GenerateLinkFromEmail, this.GenerateLinkFromWindowsPath);
                this.addLinks(fo);
                var efo = ExtFeatureObject.FromFeatureObject(fo);
                // Features carry no layer field, so identifier data also needs the configured
                // LayerId.
                if (this.AddGuids && this.LayerId > -1 && !string.IsNullOrEmpty(this.MapName))
                {
                    efo.AddExtendedData(this.MapName, this.LayerId);
                }
                if (this.AttributesToRemove.Length > 0)
                {
                    efo.RemoveAttributes(this.AttributesToRemove);
                }
                data = efo;
            }
            return data;
        }

        /// <summary>
        /// Link attributes are applied from the configured layers named as the result's layer (its
        /// name or id) and from those without a name whose selector matches it, the layer id being
        /// its name and the layer name its title.
        /// </summary>
        private void addLinks(IdentifyResult ires)
        {
            foreach (var lconf in this.LayersConfig)
            {
                if (!string.IsNullOrEmpty(lconf.Name) && lconf.Name != ires.layerName && lconf.Name != ires.layerId.ToString())
                    continue;
                if (string.IsNullOrEmpty(lconf.Name) && !string.IsNullOrEmpty(lconf.Selector)
                    && !LayerSelector.FromExpression(lconf.Selector).Matches(new[] { new LayerResource() { Name = ires.layerId.ToString(), Title = ires.layerName } }).Any())
                    continue;
                foreach (LayerAttribute la in lconf.Attributes)
                {
                    if (la.Value is LinkCollection)
                    {
                        var linkCol = la.Value as LinkCollection;
                        ires.AddLink(la.Name, linkCol);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the identify overload, every configured layer applies here regardless of Name or
        /// Selector, so each feature gets the link attributes of all entries.
        /// </summary>
        private void addLinks(FeatureObject fob)
        {
            foreach (var lconf in this.LayersConfig)
            {
                foreach (LayerAttribute la in lconf.Attributes)
                {
                    if (la.Value is LinkCollection)
                    {
                        var linkCol = la.Value as LinkCollection;
                        fob.AddLink(la.Name, linkCol);
                    }
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace quanelin.Core3.Web.MapResources.Formats
{
    public class ExtLayerInfo : LayerInfo
    {
        public ExtLayerInfoData extendeddata;

        /// <summary>
        /// Copies only the base layer fields and leaves extendeddata null; subLayerIds is the same
        /// array reference, so changes to it show through in both objects.
        /// </summary>
        public static ExtLayerInfo FromLayerInfo(LayerInfo layinfo)
        {
            return new ExtLayerInfo()
            {
                defaultVisibility = layinfo.defaultVisibility,
                id = layinfo.id,
                maxScale = layinfo.maxScale,
                minScale = layinfo.minScale,
                name = layinfo.name,
                parentLayerId = layinfo.parentLayerId,
                subLayerIds = layinfo.subLayerIds
            };
        }
    }

    public class ExtLayerInfoData
    {
        /// <summary>
        /// Guid over md5 von mapname der erlaubt Sichtbarkeit pro Layer einzuschränken
        /// </summary>
        public string layerGuid;
        public bool hasLinks; //true, wenn Daten hat, die etwas verlinkt werden müssen (kann man clientseitig über Array-Test prüfen -> besser)
    }

    public class ExtFeatureSetData
    {
        /// <summary>
        /// Bei Abfragen wird hier Max Records von den Restriktionen des Users angegeben
        /// </summary>
        public int maxReturnRecords;
        /// <summary>
        /// Bei Abfragen wird hier angegeben, ob es noch Records gibt, die nicht mitübertragen wurden (-> query & recordCount verwenden, um an Records zu kommen)
        /// </summary>
        public bool hasMoreRecords;
    }

    /// <summary>
    /// Diese Klasse ist wichtig, um die Layerspezifische Sichtbarkeit mitzutragen, 
    /// ansonsten könnte man so MapServer benutzen, die nicht gegeben sind
    /// </summary>
    public class ExtIdentifyResultData
    {
        /// <summary>
        /// Guid über md5 von mapname und FeatureId. Hierüber ist auch later einfach wieder eine Featurespezifisches queryByGuid möglich, 
        /// -> die Werte auslesen könnten nämlich die Links erzeugen und bieten auch die Möglichkeit zum queryByGuid
        /// -> ermöglicht auch leichte Clientvisualisierung (queryByGuid alle sichtbaren maps)
        /// </summary>
        public string featureGuid;
        /// <summary>
        /// Guid über md5 von mapname und layerid ist auch eindeutig, aber Featureunspezifisch, um zB für identify/query die Workflows nur einmal parsen zu müssen
        /// -> diese bieten als Links nämlich Platzhalter, in denen Feature-Attribute enthalten sind -> ohne Guid liegt kein Bezug auf Feature vor
        /// </summary>
        public string layerGuid;
    }

    public class ExtIdentifyResultListData
    {
        /// <summary>
        /// Bei Abfragen wird hier Max Records von den Restriktionen des Users angegeben
        /// </summary>
        public int maxReturnRecords;
        /// <summary>
        /// Bei Abfragen wird hier angegeben, ob es noch Records gibt, die nicht mitübertragen wurden (-> query & recordCount verwenden, um an Records zu kommen)
        /// </summary>
        public bool hasMoreRecords;
    }

    /// <summary>
    /// Erhält, wenn es um etwas Featureklassenspezifisches geht, die Featureguid
    /// -> Aktuell bei Features (query)
    /// </summary>
    public class ExtFeatureObjectData
    {
        /// <summary>
        /// Guid über md5 von mapname, layerid und oid.
        /// </summary>
        public string featureGuid;
    }

    public class ExtIdentifyResult : IdentifyResult
    {
        public ExtIdentifyResultData extendeddata;

        /// <summary>
        /// Converts an IdentifyResult; attributes is the same dictionary
        /// reference, so RemoveAttributes later changes the source result too.
        /// </summary>
        public static ExtIdentifyResult FromIdentifyResult(IdentifyResult ires)
        {
            return new ExtIdentifyResult()
            {
                attributes = ires.attributes,
                displayFieldName = ires.displayFieldName,
                geometry = ires.geometry,
                geometryType = ires.geometryType,
                layerId = ires.layerId,
                layerName = ires.layerName,
                value = ires.value
            };
        }

        public void AddExtendedData(string mapname)
        {
            // The layer hash is built from "mapname,layerId", so every result from the same layer
            // of one map gets the same layerGuid regardless of feature.
            var layerguid = MapResourceFormat.StringToMD5(string.Format("{0},{1}", mapname, this.layerId));

            // The feature hash stays null when there is no OBJECTID attribute, so callers must
            // accept a layerGuid without a featureGuid.
            string featureguid = null;
            // Call this before RemoveAttributes if OBJECTID may be dropped, otherwise featureGuid
            // comes out null.
            if (attributes.ContainsKey("OBJECTID"))
                featureguid = MapResourceFormat.StringToMD5(string.Format("{0},{1},{2}", mapname, this.layerId, this.attributes["OBJECTID"]));

            this.extendeddata = new ExtIdentifyResultData()
            {
                featureGuid = featureguid,
                layerGuid = layerguid
            };
        }

        /// <summary>
        /// Names that are not present are skipped, so duplicates or unknown names are harmless; a
        /// null array throws.
        /// </summary>
        public void RemoveAttributes(string[] attributenames)
        {
            foreach (string rmvname in attributenames)
                if (this.attributes.ContainsKey(rmvname))
                    this.attributes.Remove(rmvname);
        }
    }

    public class ExtFeatureObject : FeatureObject
    {
        /// <summary>
        /// Shares the attributes dictionary with the source object rather than copying it.
        /// </summary>
        public static ExtFeatureObject FromFeatureObject(FeatureObject fob)
        {
            return new ExtFeatureObject()
            {
                attributes = fob.attributes,
                geometry = fob.geometry
            };
        }

        public void AddExtendedData(string mapname, int layerId)
        {
            // The layer hash is computed but not stored here; only featureGuid ends up in
            // extendeddata.
            var layerguid = MapResourceFormat.StringToMD5(string.Format("{0},{1}", mapname, layerId));

            string featureguid = null;
            if (attributes.ContainsKey("OBJECTID"))
                featureguid = MapResourceFormat.StringToMD5(string.Format("{0},{1},{2}", mapname, layerId, this.attributes["OBJECTID"]));

            // extendeddata is inherited from FeatureObject; a different assignment order here
            // would not change the result.
            this.extendeddata = new ExtFeatureObjectData()
            {
                featureGuid = featureguid
            };
        }

        public void RemoveAttributes(string[] attributenames)
        {
            foreach (string rmvname in attributenames)
                if (this.attributes.ContainsKey(rmvname))
                    this.attributes.Remove(rmvname);
        }
    }


    public class ExtIdentifyResultList
    {
        public ExtIdentifyResultListData extendeddata;
        public List<ExtIdentifyResult> results;

        /// <summary>
        /// Results are wrapped one by one in order; extendeddata stays null, and a null results
        /// list on the input throws.
        /// </summary>
        public static ExtIdentifyResultList FromIdentifyResultList(IdentifyResultList ireslist)
        {
            var xlist = new ExtIdentifyResultList();
            xlist.results = new List<ExtIdentifyResult>();
            foreach (var res in ireslist.results)
            {
                xlist.results.Add(ExtIdentifyResult.FromIdentifyResult(res));
            }
            return xlist;
        }

        /// <summary>
        /// Only checks that the results list exists; an empty list counts as valid.
        /// </summary>
        public bool Validate()
        {
            return results != null;
        }
    }
}

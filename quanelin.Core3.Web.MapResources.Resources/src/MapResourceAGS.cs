/*
 * Talks to a remote map service over HTTP. RenderMap fetches an exported image for an extent.
 * RenderLegend and the layer methods read the service's JSON legend and layer lists with EsriJson,
 * and keep the result in fields after the first successful read. Layers are addressed by their
 * numeric service id written as text. Feature queries take two steps: an ids-only query with a
 * where clause and an optional envelope, then requests for the features by object id in batches of
 * at most ServiceMaxReturnFeatures, with GetFeatureLimit capping each layer.
 */
using quaneLin.Core3.NTS.Helper;
using quanelin.Core3.Web.MapResources.Formats;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceAGS : MapResource, IRenderResource, IQueryResource, IEditResource
    {
        /// <summary>
        /// Set only by the constructor; nothing in this class changes it afterwards.
        /// </summary>
        private MapTypeAGS mapType;

        public MapTypeAGS MapType
        {
            get
            {
                return mapType;
            }
        }

        /// <summary>
        /// Batch size for the by-id feature requests in Query(string, ...). For example, 4500 ids
        /// with the default 2000 are fetched as 2000, 2000 and 500.
        /// </summary>
        private int serviceMaxReturnFeatures = 2000;
        public int ServiceMaxReturnFeatures
        {
            get
            {
                return serviceMaxReturnFeatures;
            }
            set
            {
                serviceMaxReturnFeatures = value;
            }
        }

        /// <summary>
        /// Per-layer cap used by both GetFeatures overloads; a value below 1 means every matching
        /// id is fetched.
        /// </summary>
        private int getFeatureLimit = 500;

        public MapResourceAGS(string name, string title, string url, MapTypeAGS mapType = MapTypeAGS.Dynamic)
            : base(name, title, url, MapResourceType.AGS)
        {
            this.mapType = mapType;
        }

        /// <summary>
        /// Returns the export response body as raw bytes, in whatever image format the service
        /// answers with; width and height are sent as the size parameter.
        /// </summary>
        public byte[] RenderMap(MapBounds extent, int width, int height, string srsdefinition = null)
        {
            // The invariant culture keeps "." as the decimal separator in the bbox, whatever the
            // server locale is. The bbox is in the extent's reference system, the image in
            // srsdefinition (the extent's when none is given); empty ones are the service's own.
            var extstr = string.Format(CultureInfo.InvariantCulture, "bbox={0},{1},{2},{3}&size={4},{5}&f=image&bboxSR={6}&imageSR={7}", extent.MinX, extent.MinY, extent.MaxX, extent.MaxY, width, height, Uri.EscapeDataString(extent.SrsDefinition), Uri.EscapeDataString(srsdefinition ?? extent.SrsDefinition));
            var wr = HttpUtility.Get(Url + "/export?" + extstr);
            var respstr = wr.GetResponseStream();
            BinaryReader br = new BinaryReader(respstr);
            // Reads to the end of the stream, so a response without a declared length (chunked)
            // is read whole too.
            var rendstream = new MemoryStream();
            // The whole body is copied before anything is closed, so the returned array does not
            // depend on the stream. The reader, stream and web response are then closed in that
            // order.
            br.BaseStream.CopyTo(rendstream);
            var rendbytes = rendstream.ToArray();
            br.Close();
            respstr.Close();
            wr.Close();
            return rendbytes;
        }

        /// <summary>
        /// Caches that are filled on first use and never cleared. Later changes on the service are
        /// not seen by this instance.
        /// </summary>
        private LayersLegendList allLegends;
        private LayersDetailsList allLayers;

        /// <summary>
        /// layername is a layer id in text form. Only the image of that layer's first legend entry
        /// is decoded from base64 and returned; null is returned when no layer id matches.
        /// </summary>
        public byte[] RenderLegend(string layername)
        {
            string uri = Url + "/legend?f=json";
            var wr = HttpUtility.Get(uri);
            var respstr = wr.GetResponseStream();
            byte[] imge = null;
            // The legend JSON is parsed only while allLegends is empty. Once it is filled, the
            // response fetched above is closed unread.
            if (allLegends == null)
                using (StreamReader sr = new StreamReader(respstr))
                {
                    string value = sr.ReadToEnd();
                    EsriJson esrijson = new EsriJson();
                    allLegends = esrijson.Read(value, typeof(LayersLegendList)) as LayersLegendList;
                    if (allLegends == null)
                        throw new Exception("could not get legend");
                }
            foreach (var l in allLegends.layers)
            {
                // Matching uses the id's decimal text, so layer 3 matches "3" but not "03".
                if (l.layerId.ToString() == layername)
                {
                    imge = Convert.FromBase64String(l.legend[0].imageData);
                    break;
                }
            }
            respstr.Close();
            wr.Close();
            return imge;
        }

        /// <summary>
        /// The resource Name comes first, then each layer id in the service's order. For example,
        /// Name "base" with layers 0 and 1 gives ["base", "0", "1"].
        /// </summary>
        public string[] GetLayers()
        {
            if (allLayers == null)
                allLayers = GetLayersDetails();

            if (allLayers == null)
                throw new Exception("could not get layers");

            List<string> layers = new List<string>();
            layers.Add(Name);
            foreach (var l in allLayers.layers)
            {
                layers.Add(l.id.ToString());
            }
            return layers.ToArray();
        }

        /// <summary>
        /// The MapInfo for the resource itself goes first, and top-level layers get Name as their
        /// parent, so the list forms one tree rooted at the resource.
        /// </summary>
        public ILayerInfo[] GetLayersInfo()
        {
            var ls = GetLayersInfoInternal(null, Name);
            ls.Insert(0, new MapInfo() { Name = Name, Title = Title, Defaultvisible = DefaultVisible });
            return ls.ToArray();
        }

        /// <summary>
        /// Unlike the overload without arguments, this adds no MapInfo entry and leaves top-level
        /// layers with a null ParentName.
        /// </summary>
        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            return GetLayersInfoInternal(layernames).ToArray();
        }

        /// <summary>
        /// A null layernames selects all layers; an empty array selects none. Otherwise only layers
        /// whose id text is in the array are returned, in the service's order; unknown names are
        /// ignored, and repeated names add a layer only once.
        /// </summary>
        private List<ILayerInfo> GetLayersInfoInternal(string[] layernames, string rootlayername = null)
        {
            if (allLayers == null)
                allLayers = GetLayersDetails();

            if (allLayers == null)
                throw new Exception("could not get layers");

            if (layernames != null && layernames.Length < 1)
                return new List<ILayerInfo>();

            List<ILayerInfo> layers = new List<ILayerInfo>();
            foreach (var l in allLayers.layers)
            {
                if (layernames == null || layernames.Contains(l.id.ToString()))
                {
                    layers.Add(new LayerInfo()
                    {
                        Name = l.id.ToString(),
                        Title = l.name,
                        ParentName = l.parentLayer != null ? l.parentLayer.id.ToString() : rootlayername
                    });
                }
            }
            return layers;
        }

        /// <summary>
        /// Returns null when the body does not parse as a LayersDetailsList; callers turn that into
        /// an exception.
        /// </summary>
        private LayersDetailsList GetLayersDetails()
        {
            LayersDetailsList layersList = null;
            string uri = Url + "/layers?f=json";
            var wr = HttpUtility.Get(uri);
            var respstr = wr.GetResponseStream();
            using (StreamReader sr = new StreamReader(respstr))
            {
                string value = sr.ReadToEnd();
                EsriJson esrijson = new EsriJson();
                layersList = esrijson.Read(value, typeof(LayersDetailsList)) as LayersDetailsList;
            }
            respstr.Close();
            wr.Close();
            return layersList;
        }

        public int GetFeatureLimit
        {
            get
            {
                return getFeatureLimit;
            }
            set
            {
                getFeatureLimit = value;
            }
        }

        #region Methoden IQueryResource

        /// <summary>
        /// Returns one DataResult per layer name, in the same order. A null query becomes "1=1",
        /// which matches every row.
        /// </summary>
        public DataResult[] GetFeatures(string[] layernames, string query = null)
        {
            query = query == null ? "1=1" : query;
            DataResult[] results = new DataResult[layernames.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = Query(layernames[i], query, null, GetFeatureLimit);
            }

            return results;
        }

        /// <summary>
        /// Same as the overload above, but only features that the bounds envelope contains are
        /// matched (spatialRel Contains).
        /// </summary>
        public DataResult[] GetFeatures(string[] layernames, MapBounds bounds, string query = null)
        {
            query = query == null ? "1=1" : query;
            DataResult[] results = new DataResult[layernames.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = Query(layernames[i], query, bounds, GetFeatureLimit);
            }

            return results;
        }

        /// <summary>
        /// GetLayers fills allLayers or throws, so the loop below always has a list to search.
        /// </summary>
        public string GetLayerName(int layerid)
        {
            if (allLayers == null)
                GetLayers();

            foreach (var l in allLayers.layers)
            {
                if (l.id == layerid)
                    return l.name;
            }
            throw new Exception("Layer " + layerid + " not found.");
        }

        public int GetLayerId(string layername)
        {
            if (allLayers == null)
                GetLayers();

            foreach (var l in allLayers.layers)
            {
                if (l.id.ToString() == layername)
                    return l.id;
            }
            throw new Exception("Layer " + layername + " not found.");
        }

        /// <summary>
        /// Fetches all fields of the given ids in one POST, with the ids joined by commas in the
        /// URL. For example, layer 2 and ids [5, 7] give
        /// "/2/query?objectIds=5,7&amp;outFields=*&amp;f=json". An empty array returns an empty
        /// FeatureSet without any request.
        /// </summary>
        private FeatureSet Query(int layerid, int[] objectids)
        {
            if (objectids.Length < 1)
                return new FeatureSet();

            FeatureSet featureSet = null;
            string uri = Url + String.Format("/{0}/query?objectIds={1}&outFields=*&f=json", layerid, String.Join(",", objectids));
            var wr = HttpUtility.Post(uri, (string)null);
            var respstr = wr.GetResponseStream();
            using (StreamReader sr = new StreamReader(respstr))
            {
                string value = sr.ReadToEnd();
                EsriJson esrijson = new EsriJson();
                featureSet = esrijson.Read(value, typeof(FeatureSet)) as FeatureSet;
            }
            respstr.Close();
            wr.Close();

            if (featureSet == null)
                throw new Exception("query result is null");

            return featureSet;
        }

        int[] Query(int layerid, string query, MapBounds bounds, int featureLimit)
        {
            // The where clause is URL-escaped, so quotes and spaces in it reach the service
            // intact.
            string uri = Url + String.Format("/{0}/query?where={1}&returnIdsOnly=true&f=json", layerid, Uri.EscapeDataString(query));
            if (bounds != null)
            {
                uri += "&geometryType=esriGeometryEnvelope&spatialRel=esriSpatialRelContains";
                // The envelope text comes from bounds.ToString(), and inSR from the bounds' own
                // reference system.
                uri += String.Format("&geometry={0}&inSR={1}", bounds.ToString(), bounds.SrsDefinition);
            }
            var wr = HttpUtility.Post(uri, (string)null);
            var respstr = wr.GetResponseStream();
            int[] ids = new int[0];
            using (StreamReader sr = new StreamReader(respstr))
            {
                string value = sr.ReadToEnd();
                ObjectIdsResult idsResult = new EsriJson().Read<ObjectIdsResult>(value);
                // An unreadable response throws rather than being treated as having no matches.
                // A service that finds nothing answers its id list as null.
                if (idsResult != null)
                    ids = idsResult.objectIds ?? ids;
                else
                    throw new Exception("query result is null");
            }
            respstr.Close();
            wr.Close();

            return ids;
        }

        /// <summary>
        /// Resolves the layer id, collects the matching ids, then fetches features in batches. A
        /// featurelimit below 1 or above the id count becomes the id count. For example, 4500 ids
        /// with a limit of 500 give a single batch of ids[0..499].
        /// </summary>
        DataResult Query(string layername, string query, MapBounds bounds, int featurelimit)
        {
            var layerid = GetLayerId(layername);
            var ids = Query(layerid, query, bounds, featurelimit);
            if (featurelimit < 1)
                featurelimit = ids.Length;
            if (featurelimit > ids.Length)
                featurelimit = ids.Length;

            var result = new DataResult() { LayerName = layername, MapResourceName = Name, Results = new List<MapFeature>() };
            int queryLimit = serviceMaxReturnFeatures;
            for (int i = 0; i < featurelimit; )
            {
                // Shrinks the last batch to what remains; for example, i = 4000 with featurelimit
                // 4500 gives 500.
                if (i + queryLimit >= featurelimit)
                    queryLimit = featurelimit - i;

                int[] queryids = new int[queryLimit];
                Array.Copy(ids, i, queryids, 0, queryLimit);
                FeatureSet fs = Query(layerid, queryids);
                // A service that answers at most its maxRecordCount features says so
                // (exceededTransferLimit): the next batches go on after those and ask for no more,
                // and a batch without features ends the paging. Without it, the ids it left out
                // were deleted meanwhile and are passed over.
                if (fs.exceededTransferLimit)
                {
                    queryLimit = fs.features.Count;
                    if (queryLimit == 0)
                        break;
                }
                // Batches are appended in order, so results follow the order of the ids the
                // service returned.
                result.AddDataResult(fs.ToDataResult());
                i += queryLimit;
            }
            return result;
        }
        #endregion

        #region Methoden IEditResource

        public MapFeature[] AddFeatures(params MapFeature[] feature)
        {
            throw new NotImplementedException();
        }

        public void DeleteFeatures(params MapFeature[] feature)
        {
            throw new NotImplementedException();
        }

        public MapFeature[] UpdateFeatures(params MapFeature[] feature)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}

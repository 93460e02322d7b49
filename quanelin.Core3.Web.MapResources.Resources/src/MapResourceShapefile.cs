/*
 * Reads and writes a shapefile on disk through ShapeFileUtility. One constructor opens an existing
 * .shp file; the other creates a new one from MapFeatures, typing each column by the first
 * non-null value found. MapFeatures carry WKT geometry and a dictionary of attributes, and the two
 * private converters map them to and from NetTopologySuite features. GetFeatures reads the whole
 * file and derives the field list from the values it reads. AddFeatures inserts features and reads
 * their geometry back by row number.
 */
using NetTopologySuite.Geometries;
using quanelin.Core3.Web.MapResources.Formats;
using System;
using System.Collections.Generic;
using System.Linq;
using quaneLin.Core3.NTS.Helper;
using System.IO;

using NetTopologySuite.Features;
namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceShapefile:IQueryResource,IEditResource
    {
        /// <summary>
        /// Set by either constructor; all file access goes through it.
        /// </summary>
        private ShapeFileUtility sfu;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="MapResourceShapefile"/> für eine vorhandene Shapedatei.
        /// </summary>
        public MapResourceShapefile(string shapefilepath)
        {
            // The existence check runs before the extension check, and the extension comparison
            // ignores case, so "roads.SHP" is accepted.
            if (!File.Exists(shapefilepath))
                throw new ArgumentException("Shapefile does not exist.", "shapefilepath");
            if (Path.GetExtension(shapefilepath).ToLowerInvariant() != ".shp")
                throw new ArgumentException("Shapefile does not end with shp.");
            sfu = new ShapeFileUtility(shapefilepath, FileMode.Open,0);

        }

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="MapResourceShapefile"/> für eine bislang nicht vorhandene Shapedatei wobei die spalten anhand der Daten erzeugt werden.
        /// </summary>
        public MapResourceShapefile(string shapefilepath, List<MapFeature> features)
        {

            // A null or empty path is rejected with the same message as a wrong extension. The
            // file must not exist yet, because it is opened with FileMode.CreateNew.
            if (String.IsNullOrEmpty(shapefilepath) || Path.GetExtension(shapefilepath).ToLowerInvariant() != ".shp")
                throw new ArgumentException("Shapefile does not end with shp.");
            sfu = new ShapeFileUtility(shapefilepath, FileMode.CreateNew);

            // One MapFeature can yield several features when its WKT gives several geometries.
            List<Feature> FeatureList = GetNTSFeaturesfromMapfeatures(features.ToArray());
            Dictionary<string, Type> colInfo = GetDataType(features);
            sfu.CreateNewShapeFile(shapefilepath, FeatureList, colInfo);
         }

        /// <summary>
        /// The first non-null value of a field name decides its type, and fields that are null in
        /// every feature are left out. For example, {a: null, b: 5} followed by {a: "x"} gives a:
        /// string and b: int.
        /// </summary>
        private Dictionary<string, Type> GetDataType(List<MapFeature> features)
        {
            Dictionary<string, Type> dataTypes = new Dictionary<string,Type>();
            foreach (var feature in features)
            {
                
                foreach (var fld in feature.Attributes.Keys)
                {
                    if (!dataTypes.ContainsKey(fld) && feature.Attributes[fld]!=null)
                        dataTypes.Add(fld, feature.Attributes[fld].GetType());
                }
            }
            return dataTypes;
        }

        private int getFeatureLimit = 500;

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
        /// The result always holds every feature of the file, in a single DataResult named after
        /// the first entry of layernames. The fields are typed from the values that were read.
        /// </summary>
        public DataResult[] GetFeatures(string[] layernames, string query = null)
        {
            DataResult[] dataResult = new DataResult[1];
            dataResult[0] = new DataResult();
            dataResult[0].LayerName = layernames[0];
            
            List<Feature> features = sfu.ReadAllFeatures();
            List<MapFeature> fts = new List<MapFeature>( GetMapfeaturesfromNTSFeatures(features));
            dataResult[0].Results = fts;
            Dictionary<string, Type> cols= GetDataType(fts);
            List<MapFeatureField> FieldList = new List<MapFeatureField>();
            foreach (var col in cols.Keys)
            {
                MapFeatureField mapField = new MapFeatureField();
                mapField.Name = col;
                mapField.Type = cols[col];
                FieldList.Add(mapField);
            }
            dataResult[0].Fields = FieldList;

            return dataResult;
        }

        public DataResult[] GetFeatures(string[] layernames, MapBounds bounds, string query = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the file name with its extension, such as "roads.shp".
        /// </summary>
        public string[] GetLayers()
        {
            return new string[] { Path.GetFileName(sfu.Shapefilename) };
        }
        #endregion

        #region Imlpement IEditResource

        /// <summary>
        /// Each feature is inserted on its own. Of the row numbers that Insert returns for a
        /// feature, the last one is kept at that feature's index. The returned MapFeatures then
        /// hold only the geometry read back from those rows.
        /// </summary>
        public MapFeature[] AddFeatures(params MapFeature[] features)
        {
            MapFeature[] geomSet = new MapFeature[features.Length];
            int[] rowNr = new int[features.Length];
            for (int i = 0; i < features.Length; i++)
            {
                List<int> rowNrs= sfu.Insert(features[i].Geometry, features[i].Attributes);
                for (int j = 0; j < rowNrs.Count; j++)
                {
                    rowNr.SetValue(rowNrs[j], i);
                }
            }
            for (int i = 0; i < rowNr.Length; i++)
            {
                MapFeature geom=new MapFeature();
                geom.Geometry = sfu.Select(rowNr[i]);
                geomSet.SetValue(geom, i);

            }
            
            return geomSet;
        }

        public void DeleteFeatures(params MapFeature[] features)
        {
            throw new NotImplementedException();
        }

        public MapFeature[] UpdateFeatures(params MapFeature[] feature)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Konvertiert die Daten aus einem MapFeatures in ein NetTopologySuite-Feature
        /// </summary>
        private List<Feature> GetNTSFeaturesfromMapfeatures(params MapFeature[] mfeatures)
        {
            
            List<Feature> ntsFeatures = new List<Feature>(mfeatures.Length);
            foreach (var mfeature in mfeatures)
            {
                NetTopologySuite.Features.AttributesTable NTSAttributes = new AttributesTable();
                foreach (var attribute in mfeature.Attributes.Keys)
                {
                    NTSAttributes.Add(attribute,  mfeature.Attributes[attribute]);
                }
                var NTSGeometryList = sfu.GetGeomFromWKT(mfeature.Geometry);
                for (int i = 0; i < NTSGeometryList.Count; i++)
                {
                    Feature NTSFeature = new Feature();
                    NTSFeature.Geometry = NTSGeometryList[i];
                    // Every feature made from one MapFeature shares the same AttributesTable
                    // instance, so a change through one of them shows in the others.
                    NTSFeature.Attributes = NTSAttributes;

                    ntsFeatures.Add(NTSFeature);
                } 
            }
            return ntsFeatures;
            
        }

        /// <summary>
        /// Konvertiert die Daten aus NetTopologySuite-Features in MapFeatures
        /// </summary>
        private MapFeature[] GetMapfeaturesfromNTSFeatures(List<Feature> features)
        {
            // Keeps the input order and turns each geometry into WKT, so the result can be passed
            // back to GetNTSFeaturesfromMapfeatures.
            MapFeature[] mapFeatures = new MapFeature[features.Count];
            int i = 0;
            foreach (var feature in features)
            {
                MapFeature mapFeature = new MapFeature();
                mapFeature.Attributes = new Dictionary<string, object>();
                foreach (var attribute in feature.Attributes.GetNames())
                {
                    mapFeature.Attributes.Add(attribute, feature.Attributes[attribute]);
                }
                mapFeature.Geometry = feature.Geometry.AsText();
                mapFeatures[i] = mapFeature;
                i++;
            }
            return mapFeatures;

        }
        
        

    }
}

/*
 * Moves the active ArcGIS Pro map view to a given scale or to a set of features. ZoomToScaleAsync
 * changes the camera directly. The feature overloads form a chain: a field value becomes a where
 * clause, the where clause becomes object IDs through Helper_Search, and the IDs go to
 * MapView.ZoomToAsync. Helper_Layer checks that the named field is an OID field before any query
 * runs. Every method returns false and reports through Messages on error, and it returns true once
 * the zoom call has finished, whatever that call returned.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    public class Helper_Zoom
    {
        private Messages m_Messages { get; set; }
        private Helper_Layer m_Helper_Layer { get; set; }
        private Helper_Search m_Helper_Search { get; set; }

        private readonly string m_ModuleName = "Helper_Zoom";

        public Helper_Zoom(Messages messages
                        , Helper_Layer helper_Layer, Helper_Search helper_Search)
        {
            m_Messages = messages;
            m_Helper_Layer = helper_Layer;
            m_Helper_Search = helper_Search;
        }

        /// <summary>
        /// Sets the scale on the active view's camera and, if panOnScale is true, also centres it
        /// on panX and panY in the camera's coordinates.
        /// </summary>
        public async Task<bool> ZoomToScaleAsync(double scale, bool panOnScale, double panX, double panY)
        {
            try
            {
                // A zero or negative scale returns false without a message.
                if (scale <= 0) { return false; }

                MapView mapView = MapView.Active;
                if (mapView == null) { throw new Exception("There is no active map view!"); }

                Camera camera = mapView.Camera;
                camera.Scale = scale;
                if (panOnScale)
                {
                    camera.X = panX;
                    camera.Y = panY;
                }
                // A null duration leaves the animation length to the map view.
                bool bRes = await mapView.ZoomToAsync(camera, null);
                if (bRes != true) { string strError = "ZoomToAsync was interrupted!" + Environment.NewLine
                                                      + "scale=" + scale.ToString() + Environment.NewLine
                                                      + "panX=" + panX.ToString() + " panY=" + panY.ToString(); }

                // Reached even when ZoomToAsync returned false, so only an exception or a bad
                // scale makes this method return false.
                return true;
            }
            catch (Exception e)
            {
                await m_Messages.PushAsyncEx(e, m_ModuleName, "ZoomToScaleAsync");
                return false;
            }

        }

        //Zoom auf Featurelayer mit ObjectIds
        public async Task<bool> ZoomToFeaturesAsync(Layer layer, string fieldNameObjectId, List<long> listObjectIDs)
        {
            // fieldNameObjectId is used only in the text built after the zoom. A layer that is not
            // a BasicFeatureLayer fails the cast and gives false with a report.
            try
            {
                MapView mapView = MapView.Active;
                if (mapView == null) { throw new Exception("There is no active map view!"); }

                BasicFeatureLayer basicFeatureLayer = (BasicFeatureLayer)layer;
                bool bRes = await mapView.ZoomToAsync(basicFeatureLayer, listObjectIDs, null);
                if (bRes != true) { string strError = "ZoomToAsync was interrupted!" + Environment.NewLine
                                                      + "layer=" + layer.Name + Environment.NewLine
                                                      + "OID=" + fieldNameObjectId + Environment.NewLine
                                                      + "countOID's=" + listObjectIDs.Count; }


                return true;
            }
            catch (Exception e)
            {
                await m_Messages.PushAsyncEx(e, m_ModuleName, "ZoomToFeaturesAsync");
                return false;
            }
        }

        //Zoom auf Featurelayer mit WhereClause

        public async Task<bool> ZoomToFeaturesAsync(Layer layer, string fieldNameObjectId, string subFields, string whereClause)
        {
            // Zooms to every row matching whereClause. subFields is passed to the query as the
            // list of fields to read.
            try
            {
                // Stops with false when the layer has no OID field of this name. Any message for
                // that case comes from Helper_Layer.
                if (!await m_Helper_Layer.HasLayerFieldAsync(layer, fieldNameObjectId, ArcGIS.Core.Data.FieldType.OID))
                {
                    return false;
                }

                string orderByfields = "";
                string groupByfields = "";
                bool postFix = false;
                // No ordering, grouping or postfix clause is used; only the values of the object
                // ID field are collected.
                List<object> listOutVals = await m_Helper_Search.GetLayerFieldValuesAsync(layer, fieldNameObjectId, subFields,
                                                            whereClause, orderByfields, groupByfields, postFix);
                if (listOutVals != null && listOutVals.Count > 0)
                {
                    List<long> listObjectIDs = new List<long>();
                    foreach (var val in listOutVals)
                    {
                        // Null values are skipped; the other values are converted with
                        // Convert.ToInt64, and a value that cannot be converted ends the method
                        // through the catch.
                        if (val != null)
                        {
                            long objectId = Convert.ToInt64(val);
                            listObjectIDs.Add(objectId);
                        }
                    }

                    return await ZoomToFeaturesAsync(layer, fieldNameObjectId, listObjectIDs);
                }
                // A query with no matching rows gives false and does not move the view.
                return false;
            }
            catch (Exception e)
            {
                await m_Messages.PushAsyncEx(e, m_ModuleName, "ZoomToFeaturesAsync");
                return false;
            }
        }
        /// <summary>
        /// Zooms to features whose fieldNameFeature equals fieldValueFeature. The value is quoted
        /// and its single quotes are doubled unless isfieldNumeric is set.
        /// </summary>
        public async Task<bool> ZoomToFeaturesAsync(Layer layer, string fieldNameObjectId
                                      , string fieldNameFeature, string fieldValueFeature
                                      , bool isfieldNumeric)
        {
            try
            {
                string subFields = fieldNameObjectId + "," + fieldNameFeature;
                // Numeric values go in without quotes: "ID" and "42" give ID = 42.
                string strValSep = (isfieldNumeric == true ? "" : "'");
                // Text values have single quotes doubled and null turned into "", so the value
                // "Mill's" in field NAME gives NAME = 'Mill''s'.
                string valueFeature = (isfieldNumeric == true ? fieldValueFeature : (fieldValueFeature ?? "").Replace("'", "''"));
                string whereClause = fieldNameFeature + " = " + strValSep + valueFeature + strValSep;

                return await ZoomToFeaturesAsync(layer, fieldNameObjectId, subFields, whereClause);
            }
            catch (Exception e)
            {
                await m_Messages.PushAsyncEx(e, m_ModuleName, "ZoomToFeaturesAsync");
                return false;
            }
        }



    }
}

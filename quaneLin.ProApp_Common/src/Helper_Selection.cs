/*
 * Reads, clears and sets the selection of feature and annotation layers in ArcGIS Pro. Each method
 * compares the layer's exact runtime type with FeatureLayer and AnnotationLayer and rejects
 * anything else with an exception. It then does the layer work inside QueuedTask.Run, because the
 * Pro SDK requires selection calls to run on its worker thread. SelectFeaturesAsync first calls
 * ClearLayerSelectionAsync and then builds either an attribute query or an attribute-plus-spatial
 * query. The short SelectFeaturesAsync overload feeds the long one with no geometry. Failures are
 * reported through Messages and are never thrown back to the caller.
 */
using System;
using System.Threading.Tasks;

using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;


namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// Needs only a Messages instance, which is used for error reporting.
    /// </summary>
    public class Helper_Selection
    {
        private Messages m_Messages { get; set; }

        private readonly string m_ModuleName = "Helper_Selection";

        public Helper_Selection(Messages messages)
        {
            m_Messages = messages;
        }

        //Selection Helper

        public async Task<long> GetLayerSelectionCountAsync(Layer layer)
        {
            // Returns the number of selected rows, or 0 for a null layer, an unsupported layer
            // type or any failure. A caller cannot tell those cases apart from an empty selection.
            Type typeLayer;
            long selCount = 0;
            try
            {
                // A null layer returns 0 silently, without a message.
                if (layer == null) { return selCount; }

                typeLayer = layer.GetType();
                // GetType is compared for equality, so a type derived from FeatureLayer or
                // AnnotationLayer fails this check and is reported.
                if (typeLayer != typeof(FeatureLayer)
                && typeLayer != typeof(AnnotationLayer))
                {
                    throw new Exception("Layer " + layer.Name + " has type " + typeLayer + " <> FeatureLayer/AnnotationLayer!");
                }

                // Both branches below cast to BasicFeatureLayer, the common base of the two
                // accepted types. The returned Selection is disposed once it has been counted.
                selCount = await QueuedTask.Run(() =>
                {
                    long selCountTask = 0;
                    if (typeLayer == typeof(FeatureLayer))
                    {
                        using (var sel = ((BasicFeatureLayer)layer).GetSelection())
                        {
                            if (sel != null)
                            {
                                selCountTask = sel.GetCount();
                            }
                        }
                    }
                    else if (typeLayer == typeof(AnnotationLayer))
                    {
                        using (var sel = ((BasicFeatureLayer)layer).GetSelection())
                        {
                            if (sel != null)
                            {
                                selCountTask = sel.GetCount();
                            }
                        }
                    }

                    return selCountTask;
                });

                return selCount;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerSelectionCountAsync");
                return selCount;
            }
        }

        /// <summary>
        /// Removes the whole selection from a feature or annotation layer; a null layer does
        /// nothing. callingRoutine is added to the error message so a failure shows who asked for
        /// the clear.
        /// </summary>
        public async Task ClearLayerSelectionAsync(Layer layer, string callingRoutine)
        {
            Type typeLayer;
            try
            {
                if (layer != null)
                {
                    typeLayer = layer.GetType();
                    if (typeLayer != typeof(FeatureLayer)
                    && typeLayer != typeof(AnnotationLayer))
                    {
                        throw new Exception("Layer " + layer.Name + " has type " + typeLayer + " <> FeatureLayer/AnnotationLayer!");
                    }

                    await QueuedTask.Run(() =>
                    {
                        // With no active map view the selection is left as it is, and no message
                        // is shown.
                        if (MapView.Active != null)
                        {
                            if (typeLayer == typeof(FeatureLayer))
                            {
                                ((BasicFeatureLayer)layer).ClearSelection();
                            }
                            else if (typeLayer == typeof(AnnotationLayer))
                            {
                                ((BasicFeatureLayer)layer).ClearSelection();
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ClearLayerSelectionAsync", callingRoutine);
            }

        }
        /// <summary>
        /// Replaces the layer's selection with the rows that match whereClause and, if
        /// filterGeometry is given, also lie in spatialRelationship to it. Layers that are not
        /// selectable keep an empty selection, because the clear step runs first.
        /// </summary>
        public async Task SelectFeaturesAsync(Layer layer, Geometry filterGeometry
        , SpatialRelationship spatialRelationship, string whereClause, string callingRoutine)
        {
            Type typeLayer;
            try
            {
                // Runs before the checks below, so even an empty where clause or a non-selectable
                // layer leaves the layer with no selection.
                await ClearLayerSelectionAsync(layer, callingRoutine);

                // An empty or null where clause ends the method after the clear, so this call
                // doubles as "clear only".
                if (string.IsNullOrEmpty(whereClause)) { return; }

                // A null layer passes the clear step untouched but throws here, and that error is
                // reported below.
                typeLayer = layer.GetType();
                if (typeLayer != typeof(FeatureLayer)
                && typeLayer != typeof(AnnotationLayer))
                {
                    throw new Exception("Layer " + layer.Name + " has type " + typeLayer + " <> FeatureLayer/AnnotationLayer!");
                }


                await QueuedTask.Run(() =>
                {
                    QueryFilter queryFilter = null;

                    // Without geometry a plain attribute QueryFilter is used. With geometry a
                    // SpatialQueryFilter carries both the clause and the spatial test.
                    if (filterGeometry == null)
                    {
                        queryFilter = new QueryFilter();
                        {
                            queryFilter.WhereClause = whereClause;
                        }
                    }
                    else
                    {
                        // SearchOrder.Attribute makes the where clause be evaluated before the
                        // spatial test.
                        SpatialQueryFilter spatialFilter = new SpatialQueryFilter()
                        {
                            FilterGeometry = filterGeometry,
                            SpatialRelationship = spatialRelationship,
                            SearchOrder = SearchOrder.Attribute,
                            WhereClause = whereClause
                        };
                        queryFilter = spatialFilter;
                    }

                    // New replaces any existing selection rather than adding to it or intersecting
                    // with it.
                    SelectionCombinationMethod selectionMethod = SelectionCombinationMethod.New;
                    if (typeLayer == typeof(FeatureLayer))
                    {
                        FeatureLayer featLayer = (FeatureLayer)layer;
                        if (featLayer.IsSelectable)
                        {
                            using (Selection selOut = featLayer.Select(queryFilter, selectionMethod))
                            {
                                if (selOut != null)
                                {
                                    selOut.Dispose();
                                }
                            }
                        }
                    }
                    else if (typeLayer == typeof(AnnotationLayer))
                    {
                        AnnotationLayer annoLayer = (AnnotationLayer)layer;
                        if (annoLayer.IsSelectable)
                        {
                            using (Selection selOut = annoLayer.Select(queryFilter, selectionMethod))
                            {
                                if (selOut != null)
                                {
                                    selOut.Dispose();
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // callingRoutine is not passed here, unlike in ClearLayerSelectionAsync.
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "SelectFeaturesAsync");
            }
            return;
        }

        /// <summary>
        /// Attribute-only selection: the null geometry sends the long overload down its QueryFilter
        /// branch.
        /// </summary>
        public async Task SelectFeaturesAsync(Layer layerSel, string whereClause, string callingRoutine)
        {
            try
            {
                Geometry filterGeometry = null;
                // Has no effect on the result, because the geometry is null.
                SpatialRelationship spatialRelationship = SpatialRelationship.Contains;
                await SelectFeaturesAsync(layerSel, filterGeometry, spatialRelationship, whereClause, callingRoutine);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "SelectFeaturesAsync");
            }
        }

    }
}

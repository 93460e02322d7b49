/*
 * Finds layers and standalone tables in the active map by name or by tag, switches layer
 * visibility, and checks that a layer's or table's field exists with an expected type. Tag lookups
 * read the metadata XML of each feature layer, annotation layer or standalone table and key the
 * object by the text of every searchKeys element. The resulting dictionaries are built on first
 * use, kept in two fields and reused until CleanOneTimeRefs drops them. Every public method
 * catches its own exceptions, reports them through m_Messages.PushAsyncEx and returns null, false
 * or nothing instead of throwing.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Editing.Attributes;
using ArcGIS.Desktop.Editing.Templates;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace quaneLin.ProApp_Common
{
    public class Helper_Layer

    {
        private Global m_Global { get; set; }
        private Messages m_Messages { get; set; }
        private General m_General { get; set; }
        private Helper_Framework m_Helper_Framework { get; set; }
        private readonly string m_ModuleName = "Helper_Layer";

        /// <summary>
        /// Tag-to-layer cache filled by GetLayersTagsAsync on the first tag lookup; null means not
        /// yet built or cleared, so the next lookup rescans the map.
        /// </summary>
        private Dictionary<string, Layer> m_DictLayersByTagsTags = null;
        /// <summary>
        /// Same cache for standalone tables, filled by GetSaTablesTagsAsync.
        /// </summary>
        private Dictionary<string, StandaloneTable> m_DictSaTablesByTagsTags = null;

        public Helper_Layer(Global global, Messages messages, General general, Helper_Framework helper_Framework)
        {
            m_Global = global;
            m_Messages = messages;
            m_General = general;
            m_Helper_Framework = helper_Framework;
        }

        /// <summary>
        /// Drops both tag caches so the next tag lookup rescans the active map; until this is
        /// called, lookups keep returning the objects found at the first scan even if layers,
        /// tables or their metadata have changed.
        /// </summary>
        public async Task CleanOneTimeRefs()
        {
            try
            {
                m_DictSaTablesByTagsTags = null;
                m_DictLayersByTagsTags = null;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "CleanOneTimeRefs");
                return;
            }
        }

        /// <summary>
        /// Sets one layer's visibility on the QueuedTask thread; a null layer is ignored without a
        /// message.
        /// </summary>
        public async Task SetLayerVisAsync(Layer layer, Boolean isVisible, Boolean turnOnGroupLayer = false)
        {
            try
            {
                if (layer == null)
                {
                    return;
                }

                await QueuedTask.Run(() =>
                {
                    // SetVisibility is only called when the state actually differs, so a layer
                    // already in the wanted state is left untouched.
                    if (layer.IsVisible != isVisible)
                        layer.SetVisibility(isVisible);

                    // On request every GroupLayer ancestor is switched on too. Example: layer L in
                    // group B inside group A makes B and A visible; then the parent becomes the
                    // Map, which is not a GroupLayer, and the loop ends. Hiding a layer never
                    // touches its groups.
                    if ((turnOnGroupLayer) && (isVisible))
                    {
                        ILayerContainer parent = layer.Parent;
                        GroupLayer gl = null;
                        while (true)
                        {
                            gl = parent as GroupLayer;
                            if (gl == null)
                            {
                                break;
                            }

                            if (!gl.IsVisible)
                            {
                                gl.SetVisibility(true);
                            }

                            parent = gl.Parent;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "SetLayerVisAsync");
            }
        }

        /// <summary>
        /// Returns the layer with this name in the active map, searching recursively into group
        /// layers. With several matches the first one found is kept and an alert is shown for each
        /// further one (three matches give two alerts); with none, an alert is shown and null
        /// returned. No active map view is logged via PushAsyncEx and yields null.
        /// </summary>
        public async Task<Layer> GetLayerByNameAsync(string layerName)
        {
            Layer layerResult = null;
            try
            {
                var activeMapView = MapView.Active;
                if (activeMapView == null)
                    throw new Exception("There is no active map view!");

                foreach (Layer lyr in activeMapView.Map.FindLayers(layerName, true).OfType<Layer>())
                {
                    if (layerResult != null)
                    {
                        await m_Messages.AlertAsyncMsg($"Layer <{layerName}> ist mehrfach vorhanden!", "GetLayerByNameAsync");
                        continue;
                    }

                    layerResult = lyr;
                }

                if (layerResult == null)
                {
                    await m_Messages.AlertAsyncMsg($"Layer <{layerName}> nicht gefunden!", "GetLayerByNameAsync");
                }

                return layerResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerByNameAsync");
                return null;
            }
        }

        /// <summary>
        /// Standalone-table counterpart of GetLayerByNameAsync with the same first-match rule and
        /// alerts.
        /// </summary>
        private async Task<StandaloneTable> GetSaTableByNameAsync(string saTableName)
        {
            StandaloneTable saTableResult = null;
            try
            {
                var activeMapView = MapView.Active;
                if (activeMapView == null)
                    throw new Exception("There is no active map view!");

                foreach (StandaloneTable satl in activeMapView.Map.FindStandaloneTables(saTableName).OfType<StandaloneTable>())
                {
                    if (saTableResult != null)
                    {
                        await m_Messages.AlertAsyncMsg($"StandaloneTable <{saTableName}> ist mehrfach vorhanden!", "GetSaTableByNameAsync");
                        continue;
                    }

                    saTableResult = satl;
                }

                if (saTableResult == null)
                {
                    await m_Messages.AlertAsyncMsg($"StandaloneTable <{saTableName}> nicht gefunden!", "GetSaTableByNameAsync");
                }

                return saTableResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetSaTableByNameAsync");
                return null;
            }
        }

        /// <summary>
        /// Builds a tag-to-layer dictionary over all layers of the active map, flattened out of
        /// their groups. Layers without metadata support or with empty metadata are skipped with an
        /// alert. Any exception, including a duplicate tag, discards the whole result and returns
        /// null.
        /// </summary>
        private async Task<Dictionary<string, Layer>> GetLayersTagsAsync()
        {
            try
            {
                Dictionary<string, Layer> dictResult = new();

                // Unlike the name lookups, the map view comes from
                // m_General.WaitUntilActivatedMapViewAsync; a null result is treated as an error.
                var activeMapView = await m_General.WaitUntilActivatedMapViewAsync("GetLayersTagsAsync");
                if (activeMapView == null)
                    throw new Exception("There is no active map view!");

                // One XmlDocument is reused for all layers; each LoadXml call replaces the
                // previous layer's content.
                XmlDocument xmlDoc = new();

                IEnumerable<Layer> layers = activeMapView.Map.GetLayersAsFlattenedList().OfType<Layer>();
                foreach (Layer layer in layers)
                {
                    Type layerType = layer.GetType();
                    // Exact runtime type comparison, so only FeatureLayer and AnnotationLayer
                    // themselves pass, not types derived from them.
                    if ((layerType != typeof(FeatureLayer)) && (layerType != typeof(AnnotationLayer)))
                    {
                        continue;
                    }

                    if (!layer.SupportsMetadata)
                    {
                        await m_Messages.AlertAsyncMsg($"Layer <{layer.Name}> unterstützt keine Metadaten!", "GetLayersTagsAsync");
                        continue;
                    }

                    // Layer.GetMetadata is a Pro SDK call that must run on the QueuedTask thread,
                    // so callers of the tag lookups have to be on it already or use the queueing
                    // overload.
                    string layerMetadata = layer.GetMetadata();
                    if (string.IsNullOrEmpty(layerMetadata))
                    {
                        await m_Messages.AlertAsyncMsg($"Layer <{layer.Name}> hat keine Metadaten!", "GetLayersTagsAsync");
                        continue;
                    }

                    xmlDoc.LoadXml(layerMetadata);
                    // Every searchKeys element anywhere in the document yields one key, its whole
                    // InnerText; blank ones are ignored, and one layer may register several tags.
                    foreach (XmlNode item in xmlDoc.GetElementsByTagName("searchKeys"))
                    {
                        string strTag = item.InnerText;
                        if (string.IsNullOrWhiteSpace(strTag))
                            continue;

                        // Tags must be unique across all layers: a second layer with the same tag
                        // throws, the catch returns null, no cache is stored, and the next lookup
                        // rebuilds the dictionary.
                        if (dictResult.ContainsKey(strTag))
                            throw new Exception($"Layer Tag {strTag} already exists!");

                        dictResult.Add(strTag, layer);
                        continue;
                    }
                }

                return dictResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayersTagsAsync");
                return null;
            }
        }

        /// <summary>
        /// Resolves a tag from the cached dictionary, building it on first use; if building fails,
        /// null is returned and the cache stays null. An unknown tag is alerted and returns null.
        /// Because building reads metadata, this must run on the QueuedTask thread.
        /// </summary>
        private async Task<Layer> GetLayerByTagAsync(string layerTag)
        {
            Layer layerResult = null;
            try
            {
                if (m_DictLayersByTagsTags == null)
                {
                    m_DictLayersByTagsTags = await GetLayersTagsAsync();
                    if (m_DictLayersByTagsTags == null)
                        return null;
                }

                if (!m_DictLayersByTagsTags.TryGetValue(layerTag, out layerResult))
                {
                    await m_Messages.AlertAsyncMsg($"Layer mit Tag <{layerTag}> nicht gefunden!", "GetLayerByTagAsync");
                }

                if (layerResult == null)
                {
                    await m_Messages.AlertAsyncMsg($"Layer mit Tag <{layerTag}> nicht gefunden!", "GetLayerByTagAsync");
                }

                return layerResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Public tag lookup. With queueNewTask false it runs in the caller's context, which must
        /// already be on the QueuedTask thread. With true it shows a progress display named after
        /// the tag, runs the lookup inside QueuedTask.Run with the helper's ProgressAssistant, then
        /// finishes the progress and returns the result.
        /// </summary>
        public async Task<Layer> GetLayerByTagAsync(string layerTag, Boolean queueNewTask)
        {
            Helper_Progress helper_Progress = null;
            try
            {
                if (!queueNewTask)
                {
                    return await GetLayerByTagAsync(layerTag);
                }

                helper_Progress = new Helper_Progress(m_Global, m_Messages, m_Helper_Framework, false);
                await helper_Progress.ShowProgressAsync(layerTag);

                Layer layerResult = null;
                await QueuedTask.Run(async () =>
                {
                    await helper_Progress.NotifyProgressAsync(layerTag);

                    // The result is captured through the closure because the queued lambda itself
                    // returns no value.
                    layerResult = await GetLayerByTagAsync(layerTag);

                }, helper_Progress.ProgressAssistant);

                await helper_Progress.FinishProgressAsync();

                return layerResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Standalone-table version of GetLayersTagsAsync with the same searchKeys parsing, alerts
        /// and uniqueness rule, over the flattened table list and accepting only objects whose type
        /// is exactly StandaloneTable.
        /// </summary>
        private async Task<Dictionary<string, StandaloneTable>> GetSaTablesTagsAsync()
        {
            try
            {
                Dictionary<string, StandaloneTable> dictResult = new();

                var activeMapView = await m_General.WaitUntilActivatedMapViewAsync("GetSaTablesTagsAsync");
                if (activeMapView == null)
                    throw new Exception("There is no active map view!");

                XmlDocument xmlDoc = new();

                IEnumerable<StandaloneTable> saTables = activeMapView.Map.GetStandaloneTablesAsFlattenedList().OfType<StandaloneTable>();
                foreach (StandaloneTable saTable in saTables)
                {
                    Type saTableType = saTable.GetType();
                    if (saTableType != typeof(StandaloneTable))
                    {
                        continue;
                    }

                    if (!saTable.SupportsMetadata)
                    {
                        await m_Messages.AlertAsyncMsg($"StandaloneTable <{saTable.Name}> unterstützt keine Metadaten!", "GetSaTablesTagsAsync");
                        continue;
                    }

                    string satlMetadata = saTable.GetMetadata();
                    if (string.IsNullOrEmpty(satlMetadata))
                    {
                        await m_Messages.AlertAsyncMsg($"StandaloneTable <{saTable.Name}> hat keine Metadaten!", "GetSaTablesTagsAsync");
                        continue;
                    }

                    xmlDoc.LoadXml(satlMetadata);
                    foreach (XmlNode item in xmlDoc.GetElementsByTagName("searchKeys"))
                    {
                        string strTag = item.InnerText;
                        if (string.IsNullOrWhiteSpace(strTag))
                            continue;

                        if (dictResult.ContainsKey(strTag))
                            throw new Exception($"Layer Tag {strTag} already exists!");

                        dictResult.Add(strTag, saTable);
                        continue;
                    }
                }

                return dictResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetSaTablesTagsAsync");
                return null;
            }
        }

        /// <summary>
        /// Cached tag lookup for standalone tables, mirroring the layer version including its cache
        /// and null rules.
        /// </summary>
        private async Task<StandaloneTable> GetSaTableByTagAsync(string saTableTag)
        {
            StandaloneTable saTableResult = null;
            try
            {
                if (m_DictSaTablesByTagsTags == null)
                {
                    m_DictSaTablesByTagsTags = await GetSaTablesTagsAsync();
                    if (m_DictSaTablesByTagsTags == null)
                        return null;
                }

                if (!m_DictSaTablesByTagsTags.TryGetValue(saTableTag, out saTableResult))
                {
                    await m_Messages.AlertAsyncMsg($"StandaloneTable mit Tag <{saTableTag}> nicht gefunden!", "GetSaTableByTagAsync");
                }

                if (saTableResult == null)
                {
                    await m_Messages.AlertAsyncMsg($"StandaloneTable mit Tag <{saTableTag}> nicht gefunden!", "GetSaTableByTagAsync");
                }

                return saTableResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetSaTableByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Queueing wrapper for the table tag lookup, following the same pattern as the layer
        /// overload.
        /// </summary>
        public async Task<StandaloneTable> GetSaTableByTagAsync(string saTableTag, Boolean queueNewTask)
        {
            Helper_Progress helper_Progress = null;
            try
            {
                if (!queueNewTask)
                {
                    return await GetSaTableByTagAsync(saTableTag);
                }

                helper_Progress = new Helper_Progress(m_Global, m_Messages, m_Helper_Framework, false);
                await helper_Progress.ShowProgressAsync(saTableTag);

                StandaloneTable standaloneTableResult = null;
                await QueuedTask.Run(async () =>
                {
                    await helper_Progress.NotifyProgressAsync(saTableTag);

                    standaloneTableResult = await GetSaTableByTagAsync(saTableTag);

                }, helper_Progress.ProgressAssistant);

                await helper_Progress.FinishProgressAsync();

                return standaloneTableResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetSaTableByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the table has a field of this name whose FieldType equals the
        /// expected one. A missing field or a different type throws and is logged with the table
        /// name, giving false; a table definition that cannot be obtained gives false without a
        /// message.
        /// </summary>
        private async Task<Boolean> HasTableFieldDoAsync(Table table, string fieldName, FieldType expectedFieldType)
        {
            try
            {
                if (table == null)
                    throw new Exception("Empty Table!");

                int fieldInd = -1;
                TableDefinition tblDef = null;

                Boolean useDefinition = true;
                if (!useDefinition)
                {
                    CIMDataConnection cimDataConnection = table.GetDataConnection();
                    if (cimDataConnection != null)
                    {
                        if (cimDataConnection.GetType() != typeof(CIMSqlQueryDataConnection))
                        {
                            tblDef = await m_General.GetDefinitionFromTableAsync(table, true);
                            useDefinition = tblDef != null;
                        }
                    }
                }

                if (!useDefinition)
                {
                    // Workaround for Sql query
                    QueryFilter queryFilter = null;
                    using (RowCursor rowCursor = table.Search(queryFilter, true))
                    {
                        while (rowCursor.MoveNext())
                        {
                            using (Row row = rowCursor.Current)
                            {
                                fieldInd = row.FindField(fieldName);
                                if (fieldInd < 0)
                                    throw new Exception($"Table field <{fieldName}> not found!");

                                FieldType resultFieldType = row.GetFields()[fieldInd].FieldType;
                                if (resultFieldType != expectedFieldType)
                                    throw new Exception($"Field <{fieldName}> Typ <{resultFieldType}> <> <{expectedFieldType}>!");
                                break;
                            }
                        }
                    }
                    System.Diagnostics.Debug.Assert(fieldInd >= 0);
                }
                else
                {
                    if (tblDef == null)
                    {
                        // The field list and field types are read from the table definition
                        // obtained through m_General, not from any row.
                        tblDef = await m_General.GetDefinitionFromTableAsync(table, true);
                        if (tblDef == null) 
                            return false;
                    }

                    // FindField returns a negative index when no field has this name.
                    fieldInd = tblDef.FindField(fieldName);
                    if (fieldInd < 0)
                        throw new Exception($"Table field <{fieldName}> not found!");

                    // Example: expecting FieldType.Integer on a field defined as SmallInteger
                    // throws with both type names in the message.
                    FieldType resultFieldType = tblDef.GetFields()[fieldInd].FieldType;
                    if (resultFieldType != expectedFieldType)
                        throw new Exception($"Field <{fieldName}> Typ <{resultFieldType}> <> <{expectedFieldType}>!");
                }

                return true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "HasTableFieldDoAsync", table == null ? "" : table?.GetName());
                return false;
            }
        }

        /// <summary>
        /// Checks a field on a layer's table, read through Helper_BasicFeatureLayer.GetTable inside
        /// QueuedTask.Run; a null layer or a null table is logged and gives false.
        /// </summary>
        public async Task<Boolean> HasLayerFieldAsync(Layer layer, string fieldName, FieldType expectedFieldType)
        {
            try
            {
                if (layer == null)
                    throw new Exception($"Layer to get field name <{fieldName}> is not acquired!");

                Helper_BasicFeatureLayer bfLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
                return await QueuedTask.Run(async () =>
                {
                    Table table = bfLayer.GetTable;
                    if (table == null)
                        throw new Exception($"Table of Layer {layer.Name} to get field name <{fieldName}> is not acquired!");

                    return await HasTableFieldDoAsync(table, fieldName, expectedFieldType);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "HasLayerFieldAsync");
                return false;
            }
        }

        /// <summary>
        /// Same check for a standalone table, whose Table is fetched with GetTable on the
        /// QueuedTask thread.
        /// </summary>
        public async Task<Boolean> HasTableFieldAsync(StandaloneTable saTable, string fieldName, FieldType expectedFieldType)
        {
            try
            {
                if (saTable == null)
                    throw new Exception($"Table to get field name <{fieldName}> is not acquired!");

                return await QueuedTask.Run(async () =>
                {
                    Table table = saTable.GetTable();
                    if (table == null)
                        throw new Exception($"Standalone Table { saTable.Name} to get field name <{fieldName}> is not acquired!");

                    return await HasTableFieldDoAsync(table, fieldName, expectedFieldType);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "HasTableFieldAsync");
                return false;
            }
        }
    }
}

/*
 * Reads attribute values from the table behind a layer or a standalone table, returned as a flat
 * list for one field, a list or dictionary per row for several fields, or id and search item
 * collections for search components. Each public method checks its source for null and switches to
 * the ArcGIS Pro worker thread with QueuedTask.Run. It then gets the Table, through
 * Helper_BasicFeatureLayer for a layer or GetTable for a standalone table, and hands it to a
 * private DoAsync method. That method builds a QueryFilter, or a SpatialQueryFilter when a
 * geometry is given, and walks a RowCursor. Errors are reported through Messages and returned as
 * null, so null means failure while an empty list means no matching rows.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// Search specific ArcGis Pro helper functions :
    /// get values, dictionaries or a list of search items from a layers table or standalone table
    /// "m_Modulename" will be inserted in message streak in case of an exception
    /// </summary>
    public class Helper_Search
    {
        /*
         * Messages
         */
        private Messages m_Messages { get; set; }
        /*
         * module inserted in ex string
         */
        private readonly string m_ModuleName = "Helper_Search";

        /*
         * Constructor
         */
        public Helper_Search(
            Messages messages)
        {
            // The only dependency: every method reports failures here, and the layer helper is
            // built with it too.
            m_Messages = messages;
        }
        /*
         * get a list of field values by a fieldname from a table 
         */
#pragma warning disable CA1822 // Member static deklarieren
        private async Task<List<object>> GetTableFieldValuesDoAsync(
                                                        Table table,
                                                        string fieldId,
                                                        string subFields,
                                                        Geometry filterGeometry,
                                                        SpatialRelationship spatialRelationship,
                                                        string whereClause,
                                                        string prefixClause,
                                                        string postfixClause,
                                                        bool isDistinct)
#pragma warning restore CA1822 // Member static deklarieren
        {
            // Collects the fieldId value of every matching row in cursor order. Every failure,
            // including the checks below, throws into the catch at the end, which reports it and
            // returns null, so the wrappers normally receive null rather than an exception. The
            // method awaits only inside that catch, so the search and row loop run synchronously
            // on the calling thread, which in the wrappers here is the QueuedTask worker thread.
            try
            {
                /*
                 * Testing
                 */
                if (table == null)
                {
                    // Raised inside the try, so a null table is still reported, though without
                    // table name or where clause in the extra info.
                    throw new Exception("Table to get field name <" + fieldId + "> is not acquired!");
                }
                /*
                 * test for fieldId
                 */
                if (subFields.Contains(fieldId) == false)
                {
                    // A plain substring test on the subFields text: fieldId NAME passes for
                    // subFields "OBJECTID,NAME", and a fieldId absent from the text fails before
                    // any search.
                    throw new Exception($"SubFields <{subFields}> does not contain fieldId <{fieldId}>!");
                }
                /*
                 * define the QueryFilter
                 */
                QueryFilter queryFilter = null;
                // Without a geometry a plain attribute filter is used. With one, the filter also
                // applies spatialRelationship against filterGeometry and asks for spatial search
                // order, with the same where, prefix and postfix clauses.
                if (filterGeometry == null)
                {
                    queryFilter = new QueryFilter
                    {
                        WhereClause = whereClause,
                        SubFields = subFields,
                        PrefixClause = prefixClause,
                        PostfixClause = postfixClause
                    };
                }
                else
                {
                    queryFilter = new SpatialQueryFilter
                    {
                        FilterGeometry = filterGeometry,
                        SpatialRelationship = spatialRelationship,
                        SearchOrder = SearchOrder.Spatial,
                        WhereClause = whereClause,
                        SubFields = subFields,
                        PrefixClause = prefixClause,
                        PostfixClause = postfixClause
                    };
                }
                // A list, not a set: order follows the cursor, and repeated values stay unless
                // isDistinct is on.
                List<object> items = new List<object>();

                // The false argument requests a non-recycling cursor, so each Row is its own
                // object; each one is disposed as soon as its value is read.
                using (RowCursor rowCursor = table.Search(queryFilter, false))
                {
                    // The field index is looked up on the first row and reused for the rest, since
                    // all rows of one cursor share the same field layout; -1 means not resolved
                    // yet.
                    int fieldInd = -1;
                    while (rowCursor.MoveNext() == true)
                    {
                        using (Row row = rowCursor.Current)
                        {
                            if (fieldInd < 0)
                            {
                                fieldInd = row.FindField(fieldId);
                                // A missing field fails on the first row. With no matching rows
                                // this check never runs, and an empty list is returned.
                                if (fieldInd < 0)
                                {
                                    throw new Exception($"Table <{table.GetName()}> beinhaltet das Feld <{fieldId}> nicht!");
                                }
                            }
                            object value = row[fieldInd];
                            // With isDistinct a repeated value is not skipped: it throws, so the
                            // call reports the value and returns null. Contains uses value
                            // equality for boxed values, so two rows holding 5 count as a repeat,
                            // and so do two DBNull values.
                            if(isDistinct == true && items.Contains(value) == true)
                            {
                                throw new Exception($"Attribute is not distinct!{Environment.NewLine}{fieldId} = {value}");
                            }
                            items.Add(value);
                        }
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                // Table name and where clause are added only when a table exists, to help locate
                // the failing query.
                string addInfo = "";
                if (table != null)
                {
                    addInfo = $"Table: {table.GetName()}" + Environment.NewLine + $"WhereClause: {whereClause}";
                }
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldValuesDoAsync", addInfo);
                return null;
            }
        }
        /*
         * get fieldValues from layer
         */
        public async Task<List<object>> GetLayerFieldValuesAsync(
                                            Layer layer,
                                            string fieldId,
                                            string subFields,
                                            Geometry filterGeometry,
                                            SpatialRelationship spatialRelationship,
                                            string whereClause,
                                            string prefixClause,
                                            string postfixClause,
                                            bool isDistinct)
        {
            try
            {
                if (layer == null)
                {
                    throw new Exception("Layer to get field name <" + fieldId + "> is not acquired!");
                }
                // The table is opened and searched inside QueuedTask.Run, the worker thread ArcGIS
                // Pro data calls run on. The async lambda's result, the inner list or null, is
                // what this method returns.
                return await QueuedTask.Run(async () =>
                {
                    Helper_BasicFeatureLayer helper_BasicFeatureLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
                    Table table = helper_BasicFeatureLayer.GetTable;
                    return await GetTableFieldValuesDoAsync(table, fieldId, subFields, filterGeometry, spatialRelationship,
                                                            whereClause, prefixClause, postfixClause, isDistinct);
                });
            }
            catch (Exception ex)
            {
                // Reached for a null layer or for an exception outside the inner method; failures
                // inside the inner method already arrive here as null.
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerFieldValuesAsync");
                return null;
            }
        }
        /*
         * overloaded
         */
        public async Task<List<object>> GetLayerFieldValuesAsync(
                                            Layer layer,
                                            string fieldId,
                                            string subFields,
                                            string whereClause,
                                            string prefixClause,
                                            string postfixClause,
                                            bool isDistinct)
        {
            try
            {
                Geometry filterGeometry = null;
                // With a null geometry the attribute-only filter is chosen, so this relationship
                // is never applied.
                SpatialRelationship spatialRelationship = SpatialRelationship.Contains;
                return await GetLayerFieldValuesAsync(layer, fieldId, subFields,
                                                filterGeometry, spatialRelationship,
                                                whereClause, prefixClause, postfixClause, isDistinct);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerFieldValuesAsync");
                return null;
            }
        }
        /*
         * overloaded
         */
        public async Task<List<object>> GetLayerFieldValuesAsync(Layer layer, string fieldId, string subFields)
        {
            // No where, prefix or postfix clause, and isDistinct on, so every row is read and any
            // repeated value in fieldId makes the call return null.
            string whereClause = "";
            string prefixClause = "";
            string postfixClause = "";
            bool isDistinct = true;
            return await GetLayerFieldValuesAsync(layer, fieldId, subFields,
                                                    whereClause, prefixClause, postfixClause, isDistinct);
        }
        /*
         * get fieldValues from standalone table
         */
        public async Task<List<object>> GetTableFieldValuesAsync(
                                            StandaloneTable saTable,
                                            string fieldId,
                                            string subFields,
                                            string whereClause,
                                            string prefixClause,
                                            string postfixClause,
                                            bool isDistinct)
        {
            try
            {
                if (saTable == null)
                {
                    throw new Exception("Table to get field name <" + fieldId + "> is not acquired!");
                }
                // Standalone tables get no spatial filter: the null geometry selects the plain
                // QueryFilter branch.
                Geometry filterGeometry = null;
                SpatialRelationship spatialRelationship = SpatialRelationship.Contains;
                return await QueuedTask.Run(async () =>
                {
                    // Opens the table behind the standalone table on the worker thread, before the
                    // search.
                    Table table = saTable.GetTable();
                    return await GetTableFieldValuesDoAsync(table, fieldId, subFields, filterGeometry, spatialRelationship,
                                                            whereClause, prefixClause, postfixClause, isDistinct);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldValuesAsync");
                return null;
            }
        }
        /*
         * overloaded
         */
        public async Task<List<object>> GetTableFieldValuesAsync(StandaloneTable saTable, string fieldId, string subFields)
        {
            // Same defaults as the layer overload: all rows, no extra clauses, and distinct values
            // required.
            string whereClause = "";
            string prefixClause = "";
            string postfixClause = "";
            bool isDistinct = true;
            return await GetTableFieldValuesAsync(saTable, fieldId, subFields,
                                                    whereClause, prefixClause, postfixClause, isDistinct);
        }
        /*
         * multiple fields
         */
        private async Task<List<List<object>>> GetTableFieldsValuesDoAsync(
                                                Table table,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            // Returns one inner list per matching row, with values in the order of the names in
            // fields. The split runs before the null-table check, so a null fields string fails
            // there and is reported without table info.
            try
            {
                /*
                 * fields is split by comma and validated
                 */
                char[] seps = { ',' };
                // Splits on commas, drops empty parts and does no trimming: "A,,B" gives A and B,
                // while "A, B" gives A and " B".
                List<string> realFields = fields.Split(seps, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                /*
                 * Testing
                 */
                if (table == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                /*
                 * testimng for indices
                 */
                List<int> ixFields = new List<int>();
                // One cached index per field name, all -1 until the first row resolves them;
                // positions line up with realFields.
                foreach (string _ in realFields)
                {
                    ixFields.Add(-1);
                }
                /*
                 * define the QueryFilter
                 */
                QueryFilter queryFilter =  new QueryFilter
                {
                    WhereClause = whereClause,
                    SubFields = fields,
                    PrefixClause = prefixClause,
                    PostfixClause = postfixClause
                };
                
                List<List<object>> items = new List<List<object>>();

                // The whole fields text, not the split list, is the SubFields of the query.
                using (RowCursor rowCursor = table.Search(queryFilter, false))
                {
                    while (rowCursor.MoveNext() == true)
                    {
                        using (Row row = rowCursor.Current)
                        {
                            List<object> values = new List<object>();
                            int ind = -1;
                            /* 
                             * for all fields to read
                             */
                            foreach (string fieldName in realFields)
                            {
                                ind++;
#pragma warning disable CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                // Only the first row calls FindField; later rows read each field
                                // by its stored position.
                                if (ixFields[ind] < 0)
#pragma warning restore CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                {
                                    ixFields[ind] = row.FindField(fieldName);
                                    if (ixFields[ind] < 0)
                                    {
                                        // An unknown name fails the whole call on the first row,
                                        // not just that field.
                                        throw new Exception($"Table <{table.GetName()}> beinhaltet das Feld <{fieldName}> nicht!");
                                    }
                                }
                                // DBNull values are kept as read, so each inner list has exactly
                                // one entry per name in realFields, in the same order.
                                object value = row[ixFields[ind]];
                                values.Add(value);
                            }
                            items.Add(values);
                        }
                    }
                }
                // No matching rows gives an empty outer list, which is not the same as null for
                // failure.
                return items;
            }
            catch (Exception ex)
            {
                string addInfo = "";
                if (table != null)
                {
                    addInfo = $"Table: {table.GetName()}" + Environment.NewLine + $"WhereClause: {whereClause}";
                }
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldsValuesDoAsync", addInfo);
                return null;
            }
        }
        /*
         * multiple fields from a layer table
         */
        public async Task<List<List<object>>> GetLayerFieldsValuesAsync(
                                                Layer layer,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            try
            {
                if (layer == null)
                {
                    throw new Exception("Layer to get fields <" + fields + "> is not acquired!");
                }
                // Same worker-thread pattern as the single-field layer reader, with the
                // multi-field walk as inner call.
                return await QueuedTask.Run(async () =>
                {
                    Helper_BasicFeatureLayer helper_BasicFeatureLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
                    Table table = helper_BasicFeatureLayer.GetTable;
                    return await GetTableFieldsValuesDoAsync(table, fields, whereClause, prefixClause, postfixClause);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerFieldsValuesAsync");
                return null;
            }
        }
        /*
         * multiple fields from a standalone table
         */
        public async Task<List<List<object>>> GetTableFieldsValuesAsync(
                                                StandaloneTable saTable,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            try
            {
                if (saTable == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                // Standalone counterpart: GetTable and the search both run on the worker thread.
                return await QueuedTask.Run(async () =>
                {
                    Table table = saTable.GetTable();
                    return await GetTableFieldsValuesDoAsync(table, fields, whereClause, prefixClause, postfixClause);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldsValuesAsync");
                return null;
            }
        }
        /*
         * multiple fields with dictionary
         */
        private async Task<List<Dictionary<string, object>>> GetTableFieldsDictDoAsync(
                                                Table table,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            // Same walk as the list version, but each row becomes a dictionary keyed by the field
            // names exactly as split from fields, so later lookups must use the same spelling.
            try
            {
                /*
                 * fields is split by comma and validated
                 */
                char[] seps = { ',' };
                List<string> realFields = fields.Split(seps, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                /*
                 * Testing
                 */
                if (table == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                /*
                 * testimng for indices
                 */
                List<int> ixFields = new List<int>();
                foreach (string _ in realFields)
                {
                    ixFields.Add(-1);
                }
                /*
                 * define the QueryFilter
                 */
                QueryFilter queryFilter = new QueryFilter
                {
                    WhereClause = whereClause,
                    SubFields = fields,
                    PrefixClause = prefixClause,
                    PostfixClause = postfixClause
                };
                List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                using (RowCursor rowCursor = table.Search(queryFilter, false))
                {
                    while (rowCursor.MoveNext() == true)
                    {
                        using (Row row = rowCursor.Current)
                        {
                            Dictionary<string, object> values = new Dictionary<string, object>();
                            int ind = -1;
                            /*
                             * for all fields to read
                             */
                            foreach (string fieldName in realFields)
                            {
                                ind++;
#pragma warning disable CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                if (ixFields[ind] < 0)
#pragma warning restore CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                {
                                    ixFields[ind] = row.FindField(fieldName);
                                    if (ixFields[ind] < 0)
                                    {
                                        throw new Exception($"Table <{table.GetName()}> beinhaltet das Feld <{fieldName}> nicht!");
                                    }
                                }
                                object value = row[ixFields[ind]];
                                // Dictionary.Add throws on a repeated key, so a name listed twice,
                                // as in "A,B,A", fails the call and returns null.
                                values.Add(fieldName, value);
                            }
                            items.Add(values);
                        }
                    }
                }
                // One dictionary per row in cursor order; an empty list means no rows matched.
                return items;
            }
            catch (Exception ex)
            {
                string addInfo = "";
                if (table != null)
                {
                    addInfo = $"Table: {table.GetName()}" + Environment.NewLine + $"WhereClause: {whereClause}";
                }
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldsDictDoAsync", addInfo);
                return null;
            }
        }
        /// <summary>
        /// Layer source for dictionary rows; the table lookup and search run inside QueuedTask.Run,
        /// and null from the inner call passes through.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetLayerFieldsDictAsync(
                                                Layer layer,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            try
            {
                if (layer == null)
                {
                    throw new Exception("Layer to get fields <" + fields + "> is not acquired!");
                }
                return await QueuedTask.Run(async () =>
                {
                    Helper_BasicFeatureLayer helper_BasicFeatureLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
                    Table table = helper_BasicFeatureLayer.GetTable;
                    return await GetTableFieldsDictDoAsync(table, fields, whereClause, prefixClause, postfixClause);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerFieldsDictAsync");
                return null;
            }
        }
        /// <summary>
        /// Standalone table source for dictionary rows; null saTable is reported here and returned
        /// as null.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetTableFieldsDictAsync(
                                                StandaloneTable saTable,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause)
        {
            try
            {
                if (saTable == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                return await QueuedTask.Run(async () =>
                {
                    Table table = saTable.GetTable();
                    return await GetTableFieldsDictDoAsync(table, fields, whereClause, prefixClause, postfixClause);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableFieldsDictAsync");
                return null;
            }
        }
        /*
         * item is the search result item for a search component
         * Tuple(List<objects>,List<SeachItems>) for a table with WhereClause 
         * for a search component 
         * List<objects> is the search list for arbitrary search
         * List<SeachItem> for preselect search modal window search list
         * in ..\Search:
         * - DS_Field_Where_Frame_ViewModel    <-    Common_SingleFilteredField_Cmp
         * - Common_MultiFields_Cmp            <-    Common_MultiFields_Frame
         */
        public struct SearchItem
        {
            /// <summary>
            /// Filled with the row's fieldId value, which GetTableSItemsDoAsync never leaves null
            /// or DBNull.
            /// </summary>
            public object searchId { get; set; }        // the searchId, a string, an int, an object,...
            /// <summary>
            /// Numbered from zero over kept rows only, so skipped rows leave no gap: if only the
            /// first and third rows are kept, they get 0 and 1.
            /// </summary>
            public int itemInd { get; set; }            // the ordinal item number, -1 for not used
            /// <summary>
            /// The same per-row dictionary that also holds searchId under the fieldId key.
            /// </summary>
            public Dictionary<string, object> dictSearchAttrs { get; set; } // the field names and values in a dictionary 
        }

#pragma warning disable CA1822 // Member static deklarieren
        /// <summary>
        /// Builds the pair a search component uses: Item1 holds the fieldId value of each kept row,
        /// and Item2 the matching SearchItem with all fields of that row. Rows whose id is null or
        /// DBNull are dropped, and so are rows whose id converts to an empty string when
        /// preventEmptyIdString is set. fieldId must be one of the names in fields, or the lookup
        /// throws and null comes back. lockObj must not be null, because lock on null throws.
        /// </summary>
        private async Task<Tuple<List<object>, ObservableCollection<SearchItem>>> GetTableSItemsDoAsync(
                                                                    Table table,
                                                                    string fieldId,         // the fieldId in a single item search
                                                                    string fields,          // the comma seperated field names of a multi-field search
                                                                    string whereClause,
                                                                    string prefixClause,
                                                                    string postfixClause,
                                                                    bool isDistinct,
                                                                    bool preventEmptyIdString,
                                                                    object lockObj
                                                                    )
#pragma warning restore CA1822 // Member static deklarieren
        {
            try
            {
                /*
                 * fields is split by comma and validated
                 */
                char[] seps = { ',' };
                // Split as in the other multi-field readers: commas only, empty parts dropped, no
                // trimming.
                List<string> realFields = fields.Split(seps, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                /*
                 * Testing
                 */
                if (table == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                /*
                 * testimng for indices
                 */
                List<int> ixFields = new List<int>();
                foreach (string _ in realFields)
                {
                    ixFields.Add(-1);
                }
                /*
                 * define the QueryFilter
                 */
                QueryFilter queryFilter = new QueryFilter
                {
                    WhereClause = whereClause,
                    SubFields = fields,
                    PrefixClause = prefixClause,
                    PostfixClause = postfixClause
                };

                List<object> items = new List<object>();                        // fieldId for search composant - no duplicates
                ObservableCollection<SearchItem> sItems = new ObservableCollection<SearchItem>();   // complete SearchItems - possibly duplicates
                
                // The running item number; it rises only for rows that reach the lock, so it
                // always equals the new item's position in both collections.
                int cumInd = -1;
                using (RowCursor rowCursor = table.Search(queryFilter, false))
                {
                    while (rowCursor.MoveNext() == true)
                    {
                        using (Row row = rowCursor.Current)
                        {
                            // A new dictionary for each row; the SearchItem keeps a reference to
                            // it, so sharing one across rows would make every item show the last
                            // row.
                            Dictionary<string,object> values = new Dictionary<string,object>();
                            int ind = -1;
                            /* 
                             * for all fields to read
                             */
                            foreach (string fieldName in realFields)
                            {
                                ind++;
#pragma warning disable CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                if (ixFields[ind] < 0)
#pragma warning restore CA1508 // Vermeiden Sie bedingten Code, der veraltet zu sein scheint.
                                {
                                    ixFields[ind] = row.FindField(fieldName);
                                    if (ixFields[ind] < 0)
                                    {
                                        // Unlike the other readers, this message leaves out the
                                        // table name, which is instead added to the extra info in
                                        // the catch.
                                        throw new Exception("Field <" + fieldName + "> does not exist!");
                                    }
                                }
                                object value = row[ixFields[ind]];
                                values.Add(fieldName, value);
                            }
                            // Lookup by the exact name as split from fields; a fieldId not among
                            // them throws KeyNotFoundException, which the catch reports.
                            object val = values[fieldId];
                            // Rows without an id value are skipped silently and get no item
                            // number.
                            if (val == System.DBNull.Value || val == null)
                            {
                                continue;
                            }
                            // A text id of "" is dropped, while an id of " " passes, because
                            // Convert.ToString returns it unchanged and IsNullOrEmpty treats it as
                            // non-empty.
                            if(preventEmptyIdString == true && string.IsNullOrEmpty(Convert.ToString(val)) == true)
                            {
                                continue;
                            }
                            // Only kept ids are compared, so skipped null ids never count as
                            // repeats. A repeated id throws, and the whole result becomes null.
                            if(isDistinct == true && items.Contains(val) == true)
                            {
                                throw new Exception($"Attribute is not distinct!{Environment.NewLine}{fieldId} = {val}");
                            }
                            // Numbering and both additions happen inside one lock on lockObj, so
                            // code locking the same object sees the counter and the two
                            // collections change together.
                            lock (lockObj)
                            {
                                cumInd++;
                                SearchItem sItem = new SearchItem
                                {
                                    searchId = val,
                                    itemInd = cumInd,
                                    dictSearchAttrs = values
                                };
                                items.Add(val);
                                sItems.Add(sItem);
                            }               
                        }
                    }
                }
                // Both collections gain one element per kept row inside the lock, so this compares
                // two counts that are raised together.
                if(items.Count != sItems.Count)
                {
                    throw new Exception($"Collection failure {items.Count} <> {sItems.Count}");
                }
                // Item1 and Item2 share indices: Item2[i].searchId equals Item1[i], and
                // Item2[i].itemInd equals i.
                return new Tuple<List<object>, ObservableCollection<SearchItem>>(items, sItems);
            }
            catch (Exception ex)
            {
                string addInfo = "";
                if (table != null)
                {
                    addInfo = $"Table: {table.GetName()}" + Environment.NewLine + $"WhereClause: {whereClause}";
                }
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableSItemsDoAsync", addInfo);
                return null;
            }
        }
        /// <summary>
        /// Runs the inner search on the QueuedTask worker thread with TaskCreationOptions.None; the
        /// inner method's null result passes through unchanged.
        /// </summary>
        public async Task<Tuple<List<object>, ObservableCollection<SearchItem>>> GetLayerSItemsAsync(
                                                Layer layer,
                                                string fieldId,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause,
                                                bool isDistinct,
                                                bool preventEmptyIdString,
                                                object lockObj
            )
        {
            try
            {
                if (layer == null)
                {
                    throw new Exception("Layer to get fields <" + fields + "> is not acquired!");
                }
                return await QueuedTask.Run(async () =>
                {
                    Helper_BasicFeatureLayer helper_BasicFeatureLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
                    Table table = helper_BasicFeatureLayer.GetTable;
                    return await GetTableSItemsDoAsync(table, fieldId, fields, whereClause, prefixClause, postfixClause,
                                                        isDistinct, preventEmptyIdString, lockObj);
                },System.Threading.Tasks.TaskCreationOptions.None);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetLayerSItemsAsync");
                return null;
            }
        }
        /// <summary>
        /// Standalone table counterpart: GetTable and the search run together on the worker thread,
        /// and a null saTable is reported and returned as null.
        /// </summary>
        public async Task<Tuple<List<object>, ObservableCollection<SearchItem>>> GetTableSItemsAsync(
                                                StandaloneTable saTable,
                                                string fieldId,
                                                string fields,
                                                string whereClause,
                                                string prefixClause,
                                                string postfixClause,
                                                bool isDistinct,
                                                bool preventEmptyIdString,
                                                object lockObj
            )
        {
            try
            {
                if (saTable == null)
                {
                    throw new Exception("Table to get fields <" + fields + "> is not acquired!");
                }
                return await QueuedTask.Run(async () =>
                {
                    Table table = saTable.GetTable();
                    return await GetTableSItemsDoAsync(table, fieldId, fields, whereClause, prefixClause, postfixClause,
                                                        isDistinct, preventEmptyIdString, lockObj);
                },System.Threading.Tasks.TaskCreationOptions.None);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableSItemsAsync");
                return null;
            }
        }
    }
}

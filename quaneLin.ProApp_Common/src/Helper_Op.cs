/*
 * Runs single attribute edits (insert, update by object id, delete by object ids) on a map member
 * as named ArcGIS Pro edit operations. Each public edit method checks its input, gets a new
 * EditOperation from PrepareOpAsync, queues exactly one Create, Modify or Delete on it, and runs
 * it through ExecOpAsync. Failures never propagate to the caller. Empty input or an empty
 * operation raises an alert through Messages, and exceptions are pushed to Messages with the
 * module and method name. The caller then simply gets false, or null from PrepareOpAsync.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// Operation specific ArcGis Pro helper functions :
    /// insert and remove a table row or feature
    /// "m_Modulename" will be inserted in message streak in case of an exception
    /// </summary>
    public class Helper_Op
    {
        /*
         * Globals, for messages
         */

        private Global m_Global { get; set; }
        /// <summary>
        /// Receives the alerts and exception reports of every method here; nothing is rethrown, so
        /// this is where the failures of these edits become visible.
        /// </summary>
        private Messages m_Messages { get; set; }
        private Helper_Framework m_Helper_Framework { get; set; }

        /*
         * module inserted in ex string
         */

        private readonly string m_ModuleName = "Helper_Op";

        /*
         * constructor
         */

        public Helper_Op(
            Global global,
            Messages messages,
            Helper_Framework helper_Framework)
        {
            m_Global = global;
            m_Messages = messages;
            m_Helper_Framework = helper_Framework;
        }
        /*
         * prepare operation
         * - trivial
         */
        public async Task<EditOperation> PrepareOpAsync(string opName, bool selectNewFeatures)
        {
            try
            {
                // Name and ProgressMessage fall back to an empty string when opName is null;
                // SelectNewFeatures decides whether features created by this operation are
                // selected once it has run.
                EditOperation op = new EditOperation
                {
                    Name = opName ?? "",
                    SelectNewFeatures = selectNewFeatures,
                    ShowProgressor = true,
                    ProgressMessage = opName ?? ""
                };
                return op;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "PrepareOpAsync");
                // Callers treat null as failure and return false before queuing any edit.
                return null;
            }
        }
        /*
         * execute operation
         * - warning for empty op
         */
        public async Task<bool> ExecOpAsync(EditOperation editOperation)
        {
            try
            {
                // An operation with nothing queued is not executed: it is reported as an alert and
                // counts as failure, so true is never returned for an edit that changed nothing.
                if (editOperation.IsEmpty == true)
                {
                    await m_Messages.AlertAsyncMsg("Empty OP!", "ExecOp", m_ModuleName);
                    return false;
                }
                // ExecuteAsync can report failure without throwing; that false result passes
                // straight to the caller.
                if (await editOperation.ExecuteAsync() == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ExecOpAsync");
                return false;
            }
        }
        /*
         * insert a new row or feature in a map member(table or feature)
         * - dictionary with 
         *      key    : string with field name
         *      datatype string for text
         *      numerics passed as strings
         *      date format yyyy-MM-dd HH:mm:ss
         */
        public async Task<bool> InsertRowAsync(
            MapMember mapMember, 
            Dictionary<string, object> keyValuePairsAttrs,
            bool selectNewFeatures)
        {
            try
            {
                // A null or empty attribute dictionary is rejected before any operation is built.
                if(keyValuePairsAttrs == null || keyValuePairsAttrs.Count <= 0) 
                {
                    await m_Messages.AlertAsyncMsg("Empty Attrs!", "InsertRowAsync", m_ModuleName);
                    return false;
                }
                // The member name becomes the undo name, e.g. "Insert Roads" for a member named
                // Roads.
                string opName = "Insert " + mapMember.Name;
                EditOperation op = await PrepareOpAsync(opName, selectNewFeatures);
                if (op == null)
                {
                    return false;
                }
                // Queues one new row or feature whose attributes are the dictionary entries keyed
                // by field name; nothing is written until ExecOpAsync runs the operation.
                op.Create(mapMember, keyValuePairsAttrs);
                if (await ExecOpAsync(op) == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "InsertRowAsync");
                return false;
            }
        }
        /*
         * update a row of object id
         */
        public  async Task<bool> UpdateRowAsync(
            MapMember mapMember,
            long oId,
            Dictionary<string, object> keyValuePairsAttrs)
        {
            try
            {
                if (keyValuePairsAttrs == null || keyValuePairsAttrs.Count <= 0)
                {
                    await m_Messages.AlertAsyncMsg("Empty Attrs!", "UpdateRowAsync", m_ModuleName);
                    return false;
                }
                string opName = $"Update {mapMember.Name} {oId}";
                // An update creates no feature, so selection of new features is switched off.
                bool selectNewFeatures = false;
                EditOperation op = await PrepareOpAsync(opName, selectNewFeatures);
                if (op == null)
                {
                    return false;
                }
                // Only the fields named in the dictionary change, on the single row whose object
                // id is oId.
                op.Modify(mapMember, oId, keyValuePairsAttrs);
                if (await ExecOpAsync(op) == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "UpdateRowAsync");
                return false;
            }
        }
        /*
         * remove a row from  map member (table or object layer)
         */
        public async Task<bool> RemoveRowsAsync(MapMember mapMember, List<long> listObjectIDs)
        {
            try
            {
                if(listObjectIDs == null || listObjectIDs.Count <= 0)
                {
                    await m_Messages.AlertAsyncMsg("Empty IDs!", "RemoveRowsAsync", m_ModuleName);
                    return false;
                }
                // One id is shown as itself, several collapse to "(*)": ids [42] on member Parcels
                // give "Delete Parcels 42", ids [3, 7] give "Delete Parcels (*)".
                string strInfo = (listObjectIDs.Count == 1) ? $"{listObjectIDs[0]}" : "(*)";
                string opName = "Delete " + mapMember.Name + " " + strInfo;
                bool selectNewFeatures = false;
                EditOperation op = await PrepareOpAsync(opName, selectNewFeatures);
                if (op == null)
                {
                    return false;
                }
                // All listed ids go into the same operation, so they are deleted in one run.
                op.Delete(mapMember, listObjectIDs);
                if (await ExecOpAsync(op) == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "RemoveRowsAsync");
                return false;
            }
        }
    }
}

/*
 * Locates geoprocessing resources of the current project: Python toolbox files in the project's gp
 * folder, and toolboxes and their tools by a tag in their item tags. A tag lookup returns an item
 * only when exactly one item matches. The public overloads either search in the caller's context
 * or inside their own QueuedTask with a progress display. Every method reports exceptions through
 * m_Messages.PushAsyncEx and returns null.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Internal.Mapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    public class Helper_Metadata
    {
        private Global m_Global { get; set; }
        private Messages m_Messages { get; set; }
        private Helper_Framework m_Helper_Framework { get; set; }
        private readonly string m_ModuleName = "Helper_Metadata";

        public Helper_Metadata( Global global, Messages messages, Helper_Framework helper_Framework)
        {
            m_Global = global;
            m_Messages = messages;
            m_Helper_Framework = helper_Framework;
        }

        /// <summary>
        /// Maps each .pyt file name without extension to its full path, looking only directly
        /// inside the gp subfolder of the project home folder and testing the extension
        /// case-insensitively. Example: a file Export.PYT there gives key Export. A missing folder
        /// makes Directory.GetFiles throw, which is logged and returns null.
        /// </summary>
        public async Task<Dictionary<string, Object>> GetToolsAsFilesAsync()
        {
            try
            {
                var curProj = Project.Current;
                if (curProj == null)
                    throw new Exception($"Current project could not be obtained!");

                var strGpToolPath = curProj.HomeFolderPath + @"\gp\";
                Dictionary<string, Object> dictResult = new();
                foreach (string strTblPath in Directory.GetFiles(strGpToolPath))
                {
                    if (strTblPath.EndsWith(".pyt", StringComparison.OrdinalIgnoreCase))
                    {
                        var strPathKey = Path.GetFileNameWithoutExtension(strTblPath);
                        dictResult.Add(strPathKey, strTblPath);
                    }
                }

                return dictResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetToolsAsFilesAsync");
                return null;
            }
        }

        /// <summary>
        /// Scans the project's geoprocessing items of type GP that have metadata and whose Tags
        /// string contains toolBoxTag as a substring, so tag Net also matches Tags Network. Zero
        /// matches return null. Because the dictionary key is always the tag itself, a second match
        /// throws, is logged and also returns null.
        /// </summary>
        private async Task<Item> GetToolBoxByTagAsync(string toolBoxTag)
        {
            try
            {
                var curProj = Project.Current;
                if (curProj == null)
                    throw new Exception($"Current project could not be obtained!");

                Dictionary<string, Item> itemDict = new();
                foreach (Item item in curProj.GetItems<ArcGIS.Desktop.GeoProcessing.GeoprocessingProjectItem>())
                {
                    if (item == null)
                        continue;

                    if (item.Type != "GP")
                        continue;

                    string strMetadata = item.GetMetadata();
                    if (String.IsNullOrEmpty(strMetadata))
                        continue;

                    string searchKeysInnerText = item.Tags;
                    if (String.IsNullOrEmpty(searchKeysInnerText))
                        continue;

                    if (!searchKeysInnerText.Contains(toolBoxTag))
                        continue;

                    if (itemDict.ContainsKey(toolBoxTag))
                        throw new Exception($"ToolBox Tag {toolBoxTag} already exists!");

                    itemDict.Add(toolBoxTag, item);
                    continue;
                }

                if (itemDict == null)
                    return null;

                if (itemDict.Count != 1)
                    return null;

                return itemDict[toolBoxTag];
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetToolBoxByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// queueNewTask false runs the search directly in the caller's context. True shows a
        /// progress display for the tag, runs the search inside QueuedTask.Run and returns the
        /// captured item after finishing the progress.
        /// </summary>
        public async Task<Item> GetToolBoxByTagAsync(string toolBoxTag, Boolean queueNewTask)
        {
            Helper_Progress helper_Progress = null;
            try
            {
                if (!queueNewTask)
                {
                    return await GetToolBoxByTagAsync(toolBoxTag);
                }

                helper_Progress = new Helper_Progress(m_Global, m_Messages, m_Helper_Framework, false);
                await helper_Progress.ShowProgressAsync(toolBoxTag);

                Item toolResult = null;
                await QueuedTask.Run(async () =>
                {
                    await helper_Progress.NotifyProgressAsync(toolBoxTag);

                    toolResult = await GetToolBoxByTagAsync(toolBoxTag);

                }, helper_Progress.ProgressAssistant);

                await helper_Progress.FinishProgressAsync();

                return toolResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetToolBoxByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Applies the toolbox search's single-match substring rule to the child items of the given
        /// toolbox; a null toolbox fails on GetItems, is logged and returns null.
        /// </summary>
        private async Task<Item> GetToolByTagAsync(Item toolBox, string toolTag)
        {
            try
            {
                Dictionary<string, Item> itemDict = new();
                foreach (Item item in toolBox.GetItems())
                {
                    string strMetadata = item.GetMetadata();
                    if (String.IsNullOrEmpty(strMetadata))
                        continue;

                    string searchKeysInnerText = item.Tags;
                    if (String.IsNullOrEmpty(searchKeysInnerText))
                        continue;

                    if (!searchKeysInnerText.Contains(toolTag))
                        continue;

                    if (itemDict.ContainsKey(toolTag))
                        throw new Exception($"Tool Tag {toolTag} already exists!");

                    itemDict.Add(toolTag, item);
                    continue;
                }

                if (itemDict == null)
                    return null;

                if (itemDict.Count != 1)
                    return null;

                return itemDict[toolTag];
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetToolByTagAsync");
                return null;
            }
        }

        /// <summary>
        /// Queueing wrapper for the tool search, following the same pattern as the toolbox
        /// overload.
        /// </summary>
        public async Task<Item> GetToolByTagAsync(Item toolBox, string toolTag, Boolean queueNewTask)
        {
            Helper_Progress helper_Progress = null;
            try
            {
                if (!queueNewTask)
                {
                    return await GetToolByTagAsync(toolBox, toolTag);
                }

                helper_Progress = new Helper_Progress(m_Global, m_Messages, m_Helper_Framework, false);
                await helper_Progress.ShowProgressAsync(toolTag);

                Item toolResult = null;
                await QueuedTask.Run(async () =>
                {
                    await helper_Progress.NotifyProgressAsync(toolTag);

                    toolResult = await GetToolByTagAsync(toolBox, toolTag);

                }, helper_Progress.ProgressAssistant);

                await helper_Progress.FinishProgressAsync();

                return toolResult;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetToolByTagAsync");
                return null;
            }
        }
    }
}

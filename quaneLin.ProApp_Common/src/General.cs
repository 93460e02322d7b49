/*
 * Fills the shared Global with add-in and plugin version data and checks it against the expected
 * Common version. It also builds a text summary of the project and resolves a layer's or
 * standalone table's table, name, datastore and connection details on the Pro worker thread.
 * Further methods poll until a map view exists or is ready, or until the m_OnStage flag clears,
 * and test a map's metadata for a tag. Most methods catch their own exceptions, report them
 * through Messages and return a fallback such as null, "", false or an empty TableInfo.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System;

namespace quaneLin.ProApp_Common
{
	public class General
	{
		/// <summary>
		/// Callers set this flag while a stage is running; WaitUntilStageReadyAsync polls it, and
		/// only a timed-out or failed wait with cleanMissedStage clears it here.
		/// </summary>
		public bool m_OnStage;

		Global m_Global { get; set; }
		Messages m_Messages { get; set; }

		readonly string m_ModuleName = "General";

		public General(Global global, Messages messages) 
		{ 
			m_Global = global;
			m_Messages = messages;
		}

		public async Task SetAddInInfoAsync(string appropriateCommonVersion)
		{
			try
			{
				/// Complete global properties
				/// Dump AssemblyInfo into global
				List<AddInInfo> addInInfos = FrameworkApplication.GetAddInInfos();
				string assemblyName = m_Global.GetAssemblyName;
				// AddInInfo is set only on an exact name match; without one it keeps its earlier
				// value, and GetAddInVersion then reports "AddIn?" if it was never set.
				foreach (AddInInfo addInInfo in addInInfos)
				{
					if (addInInfo.Name == assemblyName)
					{
						m_Global.AddInInfo = addInInfo;
						break;
					}
				}
				/// Version control
				if (m_Global.m_CommonVersion != appropriateCommonVersion)
					throw new Exception($"Common version mismatch!" +
						$"{Environment.NewLine}Referenced: {m_Global.m_CommonVersion}" +
						$"{Environment.NewLine}Appropriate: {appropriateCommonVersion}");
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "SetAddInInfoAsync"); }
		}

		/// <summary>
		/// The PluginsVersions setter appends "name version" before the version check, so a
		/// mismatching plugin is still listed, and registering the same entry twice throws and is
		/// reported.
		/// </summary>
		public async Task SetPluginInfoAsync(string pluginAssemblyName, string pluginVersion, string appropriateCommonVersion)
		{
			try
			{
				/// Complete global properties
				m_Global.PluginsVersions = pluginAssemblyName + " " + pluginVersion;
				/// Version control
				if (m_Global.m_CommonVersion != appropriateCommonVersion)
					throw new Exception($"Plugin version mismatch!" +
						$"{Environment.NewLine}Referenced: {m_Global.m_CommonVersion}" +
						$"{Environment.NewLine}Appropriate: {appropriateCommonVersion}");
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "SetPluginInfoAsync"); }
		}

		public async Task<string> GetProjectInfoAsync()
		{
			try
			{
				string project = Project.Current.Name;
				string folder = Project.Current.HomeFolderPath;
				string title = FrameworkApplication.Title;
				string subTitle = FrameworkApplication.SubTitle;
				string activeMap = "";
				MapView activeMapView = MapView.Active;
				if (activeMapView != null)
					activeMap = activeMapView.Map.Name;
				string info = "Project: " + project + Environment.NewLine
					+ "Folder: " + folder + Environment.NewLine
					+ "AddIn: " + m_Global.GetAssemblyName + Environment.NewLine
					+ "Framework: " + title + Environment.NewLine
					+ "Sub-Title: " + subTitle + Environment.NewLine
					+ "Version DAML: " + m_Global.GetAddInVersion + Environment.NewLine
					+ "Version Common: " + m_Global.m_CommonVersion;
				// The plugin and map lines are added only when non-empty, so the text always has
				// seven lines plus optional extras.
				if (!String.IsNullOrEmpty(m_Global.PluginsVersions))
					info += Environment.NewLine + m_Global.PluginsVersions;
				if (!String.IsNullOrEmpty(activeMap))
					info += Environment.NewLine + "Map: " + activeMap;
				return info;
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetProjectInfoAsync");
				return "";
			}
		}

		public async Task<TableDefinition> GetDefinitionFromTableAsync(Table table, bool showException)
		{
			try
			{
				if (table == null) throw new Exception("Empty Table!");
				// For a joined table the origin table's definition is returned, so only the fields
				// of the base table appear, not those of the join.
				if (table.IsJoinedTable())
					return table.GetJoin().GetOriginTable().GetDefinition();
				return table.GetDefinition();
			}
			catch (Exception ex)
			{
				// With showException false a failure gives a silent null.
				if (showException)
				{
					string tableName = table == null ? "" : table?.GetName();
					await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetDefinitionFromTableAsync", tableName);
				}
				return null;
			}
		}

		/// <summary>
		/// An empty struct (table == null) is the failure result of the GetTableInfoAsync
		/// overloads, and callers test table to detect it.
		/// </summary>
		public struct TableInfo
		{
			public Table table;
			public string tableName;
			public Datastore dataStore;
			public Connector connector;
			public Uri connPath;
			public string connString;
		}

		/// <summary>
		/// Must run inside QueuedTask.Run, as both public overloads do. The fields are filled in
		/// order, so a failure partway leaves the earlier ones set, e.g. table and tableName
		/// without connString.
		/// </summary>
		private async Task<TableInfo> GetTableInfoAsync(Table table)
		{
			TableInfo tableInfo = new TableInfo();
			try
			{
				tableInfo.tableName = table.GetName();
				tableInfo.table = table;
				tableInfo.dataStore = table.GetDatastore();
				tableInfo.connector = tableInfo.dataStore.GetConnector();
				tableInfo.connPath = tableInfo.dataStore.GetPath();
				tableInfo.connString = tableInfo.dataStore.GetConnectionString();
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableInfoAsync"); }
			return tableInfo;
		}

		public async Task<TableInfo> GetTableInfoAsync(Layer layer)
		{
			TableInfo tableInfo = new TableInfo();
			try
			{
				if (layer == null) throw new Exception("Layer is not acquired!");
				var helper_BasicFeatureLayer = new Helper_BasicFeatureLayer(m_Messages, layer);
				// Getting the table and its datastore needs the Pro worker thread. An exception
				// thrown in the lambda surfaces at this await and is reported by the outer catch.
				tableInfo = await QueuedTask.Run(async () =>
				{
					Table table = helper_BasicFeatureLayer.GetTable;
					if (table == null) throw new Exception("Table of Layer " + layer.Name + " is not acquired!");
					return await GetTableInfoAsync(table);
				});
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableInfoAsync"); }
			return tableInfo;
		}

		public async Task<TableInfo> GetTableInfoAsync(StandaloneTable saTable)
		{
			TableInfo tableInfo = new TableInfo();
			try
			{
				if (saTable == null) throw new Exception("Table is not acquired!");
				tableInfo = await QueuedTask.Run(async () =>
				{
					Table table = saTable.GetTable();
					if (table == null) throw new Exception("Standalone Table " + saTable.Name + " is not acquired!");
					return await GetTableInfoAsync(table);
				});
			}
			catch (Exception ex) { await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetTableInfoAsync"); }
			return tableInfo;
		}

		public async Task<string> GetConnectionInfoAsync(Layer layerInfo)
		{
			try
			{
				if(layerInfo == null) return("Connection info is not available due to empty Info-Layer!");

				string connString = "";
				TableInfo tableInfo = await GetTableInfoAsync(layerInfo);
				if (tableInfo.table == null) return ("");
				string tableName = tableInfo.tableName;
				connString = tableInfo.connString;

				// For example, a table "Parcels" gives "ConnectionString(Parcels): " followed by a
				// new line and the datastore's connection string.
				return $"ConnectionString({tableName}): {Environment.NewLine}{connString}";
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "GetConnectionInfoAsync");
				return "";
			}
		}

		public async Task<MapView> WaitUntilActivatedMapViewAsync(string callingRoutine)
		{
			try
			{
				// The wait starts only after the project has been marked fitting; otherwise the
				// user is alerted and null is returned at once.
				if (!m_Global.m_IsProjectFitting)
				{
					await m_Messages.AlertAsyncMsg("Das Projekt ist (noch) nicht bereit!", callingRoutine, m_ModuleName);
					return null;
				}
				DateTime startTime = DateTime.Now;
				while (MapView.Active == null)
				{
					await Task.Delay(2000);
					// Ticks divided by TicksPerSecond gives whole elapsed seconds. At one check
					// every 2 s, the alert comes after about 20 checks, and the possibly still
					// null MapView.Active is returned.
					if (((DateTime.Now.Ticks - startTime.Ticks) / (TimeSpan.TicksPerSecond)) >= 40)
					{
						await m_Messages.AlertAsyncMsg("MapView konnte nicht aktiviert werden!", callingRoutine, m_ModuleName);
						break;
					}
				}
				return MapView.Active;
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "WaitUntilActivatedMapViewAsync");
				return null;
			}
		}

		public async Task<bool> WaitUntilMapViewReadyAsync (string moduleName)
		{
			MapView mapView = MapView.Active;
			if (mapView == null)
			{
				return false;
			}
			return await WaitUntilMapViewReadyAsync(mapView, moduleName);
		}

		public async Task<bool> WaitUntilMapViewReadyAsync(MapView mapView, string moduleName)
		{
			try
			{
				DateTime startTime = DateTime.Now;
				while (!mapView.IsReady)
				{
					await Task.Delay(2000);	
					// The limit is 120 s. An empty moduleName skips the alert, and the return
					// re-reads IsReady, so a view that becomes ready at the last moment still
					// yields true.
					if (((DateTime.Now.Ticks - startTime.Ticks) / (TimeSpan.TicksPerSecond)) >= 120)
					{
						if (String.IsNullOrEmpty(moduleName))
						{
							break;
						}
						await m_Messages.AlertAsyncMsg("Die Karte ist nicht bereit!", moduleName);
						break;
					}
				}
				return mapView.IsReady;
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "WaitUntilMapViewReadyAsync");
				return false;
			}
		}

		public async Task<bool> WaitUntilStageReadyAsync()
		{
			return await WaitUntilStageReadyAsync(20, false);
		}
		/// <summary>
		/// Polls every 800 ms. The parameterless overload uses 20 s, i.e. about 25 checks. Clearing
		/// the flag on timeout lets the next waiter pass instead of waiting again.
		/// </summary>
		public async Task<bool> WaitUntilStageReadyAsync(long timeoutSec, bool cleanMissedStage)
		{
			try
			{
				DateTime startTime = DateTime.Now;
				while (m_OnStage)
				{
					await Task.Delay(800);
					if (((DateTime.Now.Ticks - startTime.Ticks) / (TimeSpan.TicksPerSecond)) >= timeoutSec)
					{
						if (cleanMissedStage) m_OnStage = false;
						return false;
					}
				}
				return true;
			}
			catch (Exception ex) 
			{
				if (cleanMissedStage) m_OnStage = false;
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "WaitUntilStageReadyAsync");
				return false;
			}
		}

		private async Task<bool> IsIncomingMapMainDoAsync(Map map, string mapTag)
		{
			try
			{
				string mapMetadata = map.GetMetadata();
				if (String.IsNullOrEmpty(mapMetadata)) return false;
				// Initialize an XML document and load the XML fragment
				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, LoadXml resolves no external DTDs or entities referenced by
				// the metadata.
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(mapMetadata);
				// Get all elements with the tag name "searchKeys"
				XmlNodeList searchKeysList = xmlDoc.GetElementsByTagName("searchKeys");
				// Filter purpose
				string toFilter = mapTag.ToUpper();
				// Loop through the nodes to find the element value
				foreach (var searchKeyNodeList in searchKeysList)
				{
					foreach (XmlElement searchKey in (XmlNode)searchKeyNodeList)
					{
						// The comparison is case-insensitive and by substring, so a tag "main"
						// matches a keyword "MainMap".
						if (searchKey.InnerText.ToUpper().Contains(toFilter))
							return true;
					}
				}
				return false;
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsIncomingMapMainDoAsync");
				return false;
			}
		}

		public async Task<bool> IsIncomingMapMainAsync(Map map, string mapTag)
		{
			try 
			{
				// While a layout view is active, every map counts as not main; GetMetadata is then
				// read on the worker thread.
				if ( (LayoutView.Active != null) || (map == null)) return false;
				return await QueuedTask.Run(async () => 
				{
					return await IsIncomingMapMainDoAsync(map, mapTag);
				});
			}
			catch (Exception ex)
			{
				await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsIncomingMapMainAsync");
				return false;
			}
		}
	}
}

using ArcGIS.Desktop.Framework;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace quaneLin.ProApp_Common
{
	/// <summary>
	/// Global holds global constants and global variables shared by the whole AddIn
	/// </summary>
	public class Global
	{
		public Global() { }

		/// <summary>
		/// The version of this library (modification inside library should cause library version change)
		/// The version of this library should be suitable to the version of all libraries
		/// Using version of library is required for indicating a compatility failure
		/// </summary>
		public readonly string m_CommonVersion = "4.0";

		/// <summary>
		/// Routine to be executed in main thread
		/// </summary>
		public Dispatcher AppDispatcher { get { return Application.Current.Dispatcher; } }

		public string m_IdPrefix = ""; // Name of addin
		public string m_StateID_IsInProgress = "";

		/// Global Var for External Tab
		public bool m_IsProjectFitting = false;
		public bool m_StartState_RibbonTabs = false;
		public bool m_StartState_Controls = false;

		//Get assembly name. This retrieves a value of name as defined in the Add-In Properties. if missing, a default is retrieved
		private AssemblyName m_AssemblyName;
		/// <summary>
		/// The host must set this before SetAddInInfoAsync runs. Otherwise the lookup name is
		/// "Assembly?", and no add-in matches it.
		/// </summary>
		public AssemblyName AssemblyName { 
			get { return m_AssemblyName; } 
			set { m_AssemblyName = value; } }
		private AddInInfo m_AddInInfo;
		public AddInInfo AddInInfo { 
			get { return m_AddInInfo; } 
			set { m_AddInInfo = value; } }
		public string GetAssemblyName
		{
			get
			{
				// The fallback texts keep the info report readable when the assembly or add-in
				// info was never set.
				if (m_AssemblyName != null)
					return m_AssemblyName.Name;
				else
					return "Assembly?";
			}
		}
		public string GetAssemblyVersion
		{
			get
			{
				if ((m_AssemblyName != null) && (m_AssemblyName.Version != null))
					return m_AssemblyName.Version?.ToString();
				else
					return "?";
			}
		}
		public string GetAddInVersion
		{
			get
			{
				if (m_AddInInfo != null)
					return m_AddInInfo.Version;
				else
					return "AddIn?";
			}
		}

		/// <summary>
		/// Target of main AddIn is ArcGIS Pro.
		/// Target of plugins are some well-knowns arcobjects-based assemblies.
		/// Plugins are not ArcObjects modules (PluginModules), because this would refer to Pro SDK only.
		/// Add Name and Version onto the Framework vie using SetPluginInfoAsync prior to pane-open
		/// </summary>
		private List<string> m_PluginsVersions;
		/// <summary>
		/// The getter joins non-empty entries with newlines. Each set appends one entry, an exact
		/// duplicate throws, and nothing is ever removed.
		/// </summary>
		public string PluginsVersions
		{
			get
			{
				string allVersions = "";
				if (m_PluginsVersions != null)
				{
					foreach (string pluginVersion in m_PluginsVersions)
					{
						if (!String.IsNullOrEmpty(pluginVersion))
						{
							if (!String.IsNullOrEmpty(allVersions))
								allVersions += Environment.NewLine;
							allVersions += pluginVersion;
						}
					}
				}
				return allVersions;
			}
			set
			{
				if (m_PluginsVersions == null) m_PluginsVersions = new List<string>();
				if (m_PluginsVersions.Contains(value))
					throw new Exception("PluginsVersions contains " + value + " already!");
				m_PluginsVersions.Add(value);
			}
		}
 
#region Framework ID's

		/// <summary>
		/// These are framework DAML ids and must match the host's ids exactly.
		/// </summary>
		public string Id_core_projectDockPane = "esri_core_projectDockPane";
		public string Id_core_contentsDockPane = "esri_core_contentsDockPane";
		public string Id_core_notificationDockPane = "esri_core_notificationDockPane";
		public string Id_core_projectHistoryDockPane = "esri_core_projectHistoryDockPane";
		public string Id_mapping_mapPane = "esri_mapping_mapPane";

		public string Id_mapping_exploreTool = "esri_mapping_exploreTool";
		public string Id_geoprocessing_toolBoxes = "esri_geoprocessing_toolBoxes";

		public string Id_editing_CreateFeaturesDockPane = "esri_editing_CreateFeaturesDockPane";

		public string Id_editing_SketchPolygonTool = "esri_editing_SketchPolygonTool";
		public string Id_editing_SketchRectanglePolygonTool = "esri_editing_SketchRectanglePolygonTool";
		public string Id_editing_SketchLineTool = "esri_editing_SketchLineTool";
		public string Id_editing_SketchHorizontalAnnoTool = "esri_editing_SketchHorizontalAnnoTool";
		public string Id_editing_SketchStraightAnnoTool = "esri_editing_SketchStraightAnnoTool";
		public string Id_editing_SketchCurvedAnnoTool = "esri_editing_SketchCurvedAnnoTool";
		public string Id_editing_SketchFollowFeatureAnnoTool = "esri_editing_SketchFollowFeatureAnnoTool";
		public string Id_editing_SketchLeaderLineAnnoTool = "esri_editing_SketchLeaderLineAnnoTool";


#endregion
	}
}

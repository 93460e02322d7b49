using ArcGIS.Desktop.Mapping;
using quaneLin.ProApp_Common;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace ProAppAddIn
{
    /// <summary>
    /// Example add-in part: registers the add-in's version with the library, finds the layer
    /// tagged PARCELS in its metadata (searchKeys) and reads the parcel names through the library.
    /// </summary>
    public class ParcelsAddIn
    {
        private readonly Global m_Global = new Global();
        private readonly Messages m_Messages;
        private readonly General m_General;
        private readonly Helper_Layer m_Helper_Layer;
        private readonly Helper_Search m_Helper_Search;

        public ParcelsAddIn()
        {
            m_Global.AssemblyName = Assembly.GetExecutingAssembly().GetName();
            m_Global.m_StateID_IsInProgress = "ProAppAddIn_InProgress";
            m_Messages = new Messages(m_Global);
            m_General = new General(m_Global, m_Messages);
            var helper_Framework = new Helper_Framework(m_Global, m_Messages);
            m_Helper_Layer = new Helper_Layer(m_Global, m_Messages, m_General, helper_Framework);
            m_Helper_Search = new Helper_Search(m_Messages);
        }

        /// <summary>Call once the project is open: the library version this add-in was built for is 4.0.</summary>
        public async Task<string> InitializeAsync()
        {
            await m_General.SetAddInInfoAsync("4.0");
            m_Global.m_IsProjectFitting = true;
            return await m_General.GetProjectInfoAsync();
        }

        /// <summary>The parcel names matching the where clause, or null when the layer or the read fails.</summary>
        public async Task<List<object>> GetParcelNamesAsync(string whereClause)
        {
            Layer parcels = await m_Helper_Layer.GetLayerByTagAsync("PARCELS", true);
            if (parcels == null) return null;
            return await m_Helper_Search.GetLayerFieldValuesAsync(parcels, "NAME", "OBJECTID,NAME", whereClause, "", "", false);
        }
    }
}

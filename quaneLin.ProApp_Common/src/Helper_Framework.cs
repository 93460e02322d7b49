/*
 * Wraps ArcGIS Pro's FrameworkApplication.State so a caller can ask whether a state id is active
 * and can turn it on or off. ParcelsAddIn builds one from its Global and Messages and hands it to
 * Helper_Layer. Each method catches any exception and reports it through Messages.PushAsyncEx,
 * with this module's name and the method's name, instead of passing it on.
 */
using ArcGIS.Desktop.Framework;
using System;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// Turns the host's application states (e.g. the "in progress" state) on and off and reads
    /// them.
    /// </summary>
    public class Helper_Framework
    {
        private Global m_Global { get; set; }
        private Messages m_Messages { get; set; }

        /// <summary>
        /// Module name that every error report from this class carries next to the method name.
        /// </summary>
        private readonly string m_ModuleName = "Helper_Framework";

        public Helper_Framework(Global global, Messages messages)
        {
            m_Global = global;
            m_Messages = messages;
        }

        public async Task<bool> IsStateTurnedOnAsync(string stateId)
        {
            try
            {
                return FrameworkApplication.State.Contains(stateId);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsStateTurnedOnAsync");
                // A failed query answers false, so to the caller it looks the same as a state that
                // is off.
                return false;
            }
        }

        public async Task SetPlugInStateAsync(string stateId, bool on)
        {
            try
            {
                if (on)
                    FrameworkApplication.State.Activate(stateId);
                else
                    FrameworkApplication.State.Deactivate(stateId);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "SetPlugInStateAsync");
            }
        }
    }
}

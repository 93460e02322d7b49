/*
 * Shows questions, alerts and error reports to the user through ArcGIS Pro message boxes. Its
 * async methods wait 20 ms and then run the box on the application dispatcher taken from Global,
 * while the synchronous error path shows the box on the calling thread. Error reports are built by
 * BuildExMsg and then shown by AlertMsg, either directly or through AlertAsyncMsg, which adds a
 * caption from Global's version and name values. Every method catches its own exceptions and falls
 * back to false or to doing nothing, so a failed dialog never reaches the caller.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using ArcGIS.Desktop.Framework.Dialogs;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// The Global instance supplies the dispatcher, the assembly name and the version strings used
    /// in captions.
    /// </summary>
    public class Messages
    {
        private Global m_Global { get; set; }

        public Messages(Global global)
        {
            m_Global = global;
        }

        /// <summary>
        /// Returns true only when the user clicks Yes. No is the default answer, and any failure
        /// counts as false.
        /// </summary>
        public async Task<bool> MsAskAsync(string askMsg, string caption)
        {
            try
            {
                // Waits briefly before the box is shown.
                int delayInMs = 20;
                if (delayInMs > 0)
                {
                    await Task.Delay(delayInMs);
                }

                return await InvokeOnAppDispatcherAsync(() =>
                {
                    // An empty or null caption falls back to the assembly name, or to "" when that
                    // is null.
                    caption = (!string.IsNullOrEmpty(caption) ? caption : m_Global.GetAssemblyName ?? "");
                    return MessageBox.Show(askMsg, caption, MessageBoxButton.YesNo
                            , MessageBoxImage.Question, MessageBoxResult.No)
                            == MessageBoxResult.Yes;
                });
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kept out of the async methods, so that a host without WPF's dispatcher (Mono) fails
        /// inside their try and the failure is swallowed like any other.
        /// </summary>
        private Task<bool> InvokeOnAppDispatcherAsync(Func<bool> func) => m_Global.AppDispatcher.InvokeAsync(func).Task;

        /// <summary>
        /// Shows an OK box on the current thread and joins addMsg on a new line when it is given.
        /// Failures of the box are ignored.
        /// </summary>
        private void AlertMsg(string alertMsg, string addMsg, string caption)
        {
            try
            {
                if (!String.IsNullOrEmpty(addMsg)) { alertMsg = alertMsg + System.Environment.NewLine + addMsg; }

                MessageBox.Show(alertMsg, caption, System.Windows.MessageBoxButton.OK); 
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Builds a caption of the form assemblyVersion_addInVersion_commonVersion, with the
        /// assembly name on a second line. The given caption is appended after a dot, and the
        /// plugin versions follow on a further line when present.
        /// </summary>
        public async Task AlertAsyncMsg(string alertMsg, string addMsg, string caption)
        {
            String fullCaption;
            try
            {
                fullCaption = m_Global.GetAssemblyVersion + "_"
                                + m_Global.GetAddInVersion + "_"
                                + m_Global.m_CommonVersion
                                + System.Environment.NewLine
                                + m_Global.GetAssemblyName;

                if (!String.IsNullOrEmpty(caption)) { fullCaption = fullCaption + "." + caption; }

                // Empty plugin versions add nothing, so the caption stays at two lines.
                String instVersions = m_Global.PluginsVersions;
                if (!String.IsNullOrEmpty(instVersions)) { fullCaption = fullCaption + System.Environment.NewLine + instVersions; }

                int delayInMs = 20;
                if (delayInMs > 0)
                {
                    await Task.Delay(delayInMs);
                }

                // The lambda returns true only to fit the Func<bool> helper; the result is not
                // used.
                await InvokeOnAppDispatcherAsync(() =>
                {
                    AlertMsg(alertMsg, addMsg, fullCaption);
                    return true;
                });
            }
            catch (Exception)
            {
                return;
            }
        }

        public async Task AlertAsyncMsg(string alertMsg, string caption)
        {
            await AlertAsyncMsg(alertMsg, "", caption);
        }

        public async Task MsNotImplementedAsync()
        {
            await AlertAsyncMsg("Die Funktionalität ist noch nicht verfügbar!", "");
        }

        /// <summary>
        /// Produces "ERROR: " plus the exception message, then moduleName.taskName on a new line,
        /// then addMsg when it is given. A null exception gives an empty first line instead of
        /// throwing.
        /// </summary>
        private string BuildExMsg(Exception ex, string moduleName, string taskName, string addMsg)
        {
            try
            {
                String exMsg = ex?.Message + System.Environment.NewLine
                    + moduleName + "." + taskName;
                if (!String.IsNullOrEmpty(addMsg)) { exMsg = exMsg + System.Environment.NewLine + addMsg; }

                exMsg = "ERROR: " + exMsg;

                return exMsg;
            }
            catch (Exception e)
            {
                // Used if building the text fails: the original message and the new failure's
                // message on two lines.
                return ex?.Message + System.Environment.NewLine + e.Message;
            }
        }

        /// <summary>
        /// The synchronous path, used where awaiting is not possible, such as in a constructor. It
        /// shows the box on the calling thread without the versioned caption.
        /// </summary>
        private void PushEx(Exception ex, string moduleName, string taskName, string addMsg)
        {
            String exMsg = BuildExMsg(ex, moduleName, taskName, addMsg);
            AlertMsg(exMsg, "", "");
        }
        /// <summary>
        /// The path the helper classes use from async code. The caption passed on is "", so the box
        /// carries only the version and assembly-name caption.
        /// </summary>
        public async Task PushAsyncEx(Exception ex, string moduleName, string taskName, string addMsg)
        {
            String exMsg = BuildExMsg(ex, moduleName, taskName, addMsg);
            await AlertAsyncMsg(exMsg, "", "");
        }

        /// <summary>
        /// Wrapper for reports that carry no extra text.
        /// </summary>
        public void PushEx(Exception ex, string moduleName, string taskName)
        {
            this.PushEx(ex, moduleName, taskName, "");
            return;
        }
        public async Task PushAsyncEx(Exception ex, string moduleName, string taskName)
        {
            await this.PushAsyncEx(ex, moduleName, taskName, "");
            return;
        }
    }
}

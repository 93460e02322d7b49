/*
 * Wraps an ArcGIS Pro progress dialog together with the plug-in state that marks work in progress.
 * ShowProgressAsync closes any dialog still open, turns the state on if it is off, and builds a
 * dialog with either a plain or a cancelable progressor source. Callers then report each step with
 * NotifyProgressAsync and end with FinishProgressAsync, which posts one last step, hides the
 * dialog and drops the progressor. The state is turned off only by the instance that turned it on,
 * so work that was already flagged elsewhere keeps its flag.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// One instance runs at most one dialog at a time, because every field below holds the state of
    /// the current dialog.
    /// </summary>
    public class Helper_Progress
    {
        private Global m_Global { get; set; }
        private Messages m_Messages { get; set; }
        private Helper_Framework m_Helper_Framework { get; set; }

        private readonly string m_ModuleName = "Helper_Progress";

        #region Constructors...
        /// <summary>
        /// isCancelable is fixed for the instance's lifetime and decides which progressor source
        /// every later ShowProgressAsync builds.
        /// </summary>
        public Helper_Progress(Global global, Messages messages, Helper_Framework helper_Framework, bool isCancelable)
        {
            try
            {
                m_Global = global;
                m_Messages = messages;
                m_Helper_Framework = helper_Framework;
                m_IsCancelable = isCancelable;
            }
            catch (Exception ex)
            {
                m_Messages.PushEx(ex, m_ModuleName, "Helper_Progress");
            }
        }
        #endregion

        #region Progress related code...
        private ProgressDialog m_ProgressDialog = null;
        private bool m_IsCancelable = false;
        /// <summary>
        /// Only one of m_PS and m_CPS is set for a given dialog, chosen by m_IsCancelable.
        /// </summary>
        private ProgressorSource m_PS = null;
        private CancelableProgressorSource m_CPS = null;
        private Progressor m_ProgressAssistant = null;
        /// <summary>
        /// When true, the status shows the step as value/max, for example (4/10). When false it
        /// shows only the step, for example (4).
        /// </summary>
        private bool m_IsMaxExact = false;

        #region Variables for ProgressState...
        /// <summary>
        /// Records whether this instance switched the in-progress state on, so it only ever
        /// switches off a state it owns.
        /// </summary>
        private bool m_HasTurnedProgressStateOn = false;
        #endregion

        public async Task FinishProgressAsync()
        {
            try
            {
                // This counts as one more step, so a dialog that showed step 9 last ends on step
                // 10 with the finish message.
                await NotifyProgressAsync("Fertig!");

                if (m_ProgressDialog != null)
                {
                    m_ProgressDialog.Hide();
                    m_ProgressDialog = null;

                    // With the progressor cleared, later NotifyProgressAsync calls return without
                    // doing anything until the next show.
                    this.ProgressAssistant = null;

                    if (m_CPS != null)
                        m_CPS = null;
                    else if (m_PS != null)
                        m_PS = null;
                }

                #region ProgressState...
                if (m_HasTurnedProgressStateOn)
                {
                    // The state is checked again because other code may already have turned it
                    // off. The flag is reset either way.
                    if (await m_Helper_Framework.IsStateTurnedOnAsync(m_Global.m_StateID_IsInProgress))
                    {
                        await m_Helper_Framework.SetPlugInStateAsync(m_Global.m_StateID_IsInProgress, false);
                    }
                    m_HasTurnedProgressStateOn = false;
                }
                #endregion                
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "FinishProgressAsync");
            }
        }

        public async Task NotifyProgressAsync(string activeMessage)
        {
            try
            {
                // Notifying without an open dialog is a no-op.
                if (this.ProgressAssistant == null)
                    return;

                // The value is raised before the text is built, so the first notify after a show
                // reads 1.
                this.ProgressAssistant.Value++;

                string yValue = $"{this.ProgressAssistant.Value}";
                if (m_IsMaxExact)
                    yValue += $"/{this.ProgressAssistant.Max}";

                string mesg = activeMessage + " (" + yValue + ")";

                this.ProgressAssistant.Status = mesg;
                // ShowProgressAsync already sets Message to the working text, so this only fills
                // it in when it has been emptied.
                if (string.IsNullOrEmpty(this.ProgressAssistant.Message))
                    this.ProgressAssistant.Message = activeMessage;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "NotifyProgressAsync");
            }
        }

        /// <summary>
        /// Open step count for the lookups: no maximum is set, so the status shows only the step.
        /// </summary>
        public async Task ShowProgressAsync(string infoMessage) => await ShowProgressAsync(infoMessage, 0, false);

        /// <summary>
        /// A maxRange of 0, as the single-argument overload passes, leaves the progressor without a
        /// usable maximum.
        /// </summary>
        public async Task ShowProgressAsync(string infoMessage, uint maxRange, bool isMaxExact)
        {
            try
            {
                // Finishing an old dialog first may turn the state off. The check below then turns
                // it on again and takes ownership of it.
                if (m_ProgressDialog != null)
                    await this.FinishProgressAsync();

                #region ProgressState...
                if (!await m_Helper_Framework.IsStateTurnedOnAsync(m_Global.m_StateID_IsInProgress))
                {
                    await m_Helper_Framework.SetPlugInStateAsync(m_Global.m_StateID_IsInProgress, true);
                    m_HasTurnedProgressStateOn = true;
                }
                #endregion

                m_IsMaxExact = isMaxExact;

                string workingMessage = "Working... (" + infoMessage + ")";
                // The cancelable dialog also gets the abort text that the framework shows when the
                // user cancels.
                if (m_IsCancelable)
                {
                    string abortMessage = "Abgebrochen! (" + infoMessage + ")";
                    m_ProgressDialog = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog(workingMessage, abortMessage, false);
                    m_CPS = new CancelableProgressorSource(m_ProgressDialog);
                    this.ProgressAssistant = m_CPS.Progressor;
                }
                else
                {
                    m_ProgressDialog = new ProgressDialog(workingMessage, false);
                    m_PS = new ProgressorSource(m_ProgressDialog);
                    this.ProgressAssistant = m_PS.Progressor;
                }

                this.ProgressAssistant.Max = maxRange;
                this.ProgressAssistant.Message = workingMessage;

                m_ProgressDialog.Show();
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ShowProgressAsync");
            }
        }

        /// <summary>
        /// The getter pushes an exception through Messages and returns null when no progressor is
        /// set, rather than throwing to the caller.
        /// </summary>
        public Progressor ProgressAssistant
        {
            get
            {
                try
                {
                    if (m_ProgressAssistant == null)
                        throw new Exception("Progressor cannot be null!");

                    return m_ProgressAssistant;
                }
                catch (Exception ex)
                {
                    m_Messages.PushEx(ex, m_ModuleName, "Progressor (get)");
                    return null;
                }
            }
            set
            {
                try
                {
                    m_ProgressAssistant = value;
                }
                catch (Exception ex)
                {
                    m_Messages.PushEx(ex, m_ModuleName, "Progressor (set)");
                }
            }
        }
        #endregion
    }
}

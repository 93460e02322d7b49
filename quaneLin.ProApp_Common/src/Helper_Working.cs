/*
 * Shows a small status window, centered over the ArcGIS Pro main window, while work runs, and
 * keeps the plug-in in-progress state in step with it. A show request sets a shared active flag
 * and may wait before building the window. FinishWorkingAsync clears that flag and closes the
 * window, so a finish that arrives during the wait or the setup means the window never appears.
 * Closing the window, whoever does it, runs the Closed handler, which drops the window reference
 * and turns the state off if this instance turned it on.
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
    /// TProWindow must have a parameterless constructor, because each show creates it through
    /// Activator.
    /// </summary>
    public class Helper_Working<TProWindow> where TProWindow : ProWindow_Working
    {
        private Global m_Global { get; set; }
        private Messages m_Messages { get; set; }
        private Helper_Framework m_Helper_Framework { get; set; }

        private readonly string m_ModuleName = "Helper_Working";

        #region Constructors...
        public Helper_Working(Global global, Messages messages, Helper_Framework helper_Framework)
        {
            try
            {
                m_Global = global;
                m_Messages = messages;
                m_Helper_Framework = helper_Framework;
            }
            catch (Exception ex)
            {
                m_Messages.PushEx(ex, m_ModuleName, "Helper_Working");
            }
        }
        #endregion

        #region Working related code...
        /// <summary>
        /// This is non-null only while a window exists. ShowWorkingAsync refuses to run while it is
        /// set.
        /// </summary>
        private ProWindow_Working m_ProWindow_Working = null;
        /// <summary>
        /// This is raised by a show request and lowered by a finish or a close. Checks after each
        /// await use it to tell whether the show was called off meanwhile.
        /// </summary>
        private bool m_IsWorkingShowActive = false;

        #region Variables for ProgressState...
        private bool m_HasTurnedProgressStateOn = false;
        #endregion

        /// <summary>
        /// The Closed event fires on a close from FinishWorkingAsync, from the user, or from the
        /// setup path, so all cleanup lives here rather than in FinishWorkingAsync.
        /// </summary>
        private async void M_ProWindow_Working_Closed(object sender, EventArgs e)
        {
            try
            {
                m_IsWorkingShowActive = false;

                if (m_ProWindow_Working != null)
                    m_ProWindow_Working = null;

                #region ProgressState...
                if (m_HasTurnedProgressStateOn)
                {
                    // The state is checked again in case other code already turned it off. The
                    // ownership flag is reset either way.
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
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "M_ProWindow_Working_Closed");
            }
        }

        public async Task FinishWorkingAsync()
        {
            try
            {
                // Clearing the flag first lets a pending delayed show see the cancel even when no
                // window exists yet.
                m_IsWorkingShowActive = false;

                if (m_ProWindow_Working != null)
                    m_ProWindow_Working.Close();
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "FinishWorkingAsync");
            }
        }

        /// <summary>
        /// This passes straight through to the window, so it is only usable while a window is
        /// shown.
        /// </summary>
        public string Info
        {
            get => m_ProWindow_Working.Info;
            set => m_ProWindow_Working.Info = value;
        }

        /// <summary>
        /// This fire-and-forget variant waits 500 ms, so short tasks that finish within that time
        /// never show a window. The Task variant shows at once. Both pass false for isTopmost.
        /// </summary>
        public async void ShowDelayedWorkingAsyncVoid(string title) => await ShowDelayedWorkingAsync(title, 500, false);
        public async Task ShowDelayedWorkingAsync(string title) => await ShowDelayedWorkingAsync(title, 0, false);
        private async Task ShowDelayedWorkingAsync(string title, int millisecondsDelay, bool isTopmost)
        {
            try
            {
                // The flag is set before the delay so that a FinishWorkingAsync during the wait
                // can call off the show.
                m_IsWorkingShowActive = true;

                if (millisecondsDelay > 0)
                    await Task.Delay(millisecondsDelay);

                if (m_IsWorkingShowActive)
                    await ShowWorkingAsync(title, isTopmost);
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ShowDelayedWorkingAsync");
            }
        }
        private async Task ShowWorkingAsync(string title, bool isTopmost)
        {
            try
            {
                // A second show while a window exists is reported through Messages and opens
                // nothing.
                if (m_ProWindow_Working != null)
                    throw new Exception("There is running working activity already!");

                // This is checked again so a direct call after a finish does nothing.
                if (!m_IsWorkingShowActive) return;

                #region ProgressState...
                if (!await m_Helper_Framework.IsStateTurnedOnAsync(m_Global.m_StateID_IsInProgress))
                {
                    await m_Helper_Framework.SetPlugInStateAsync(m_Global.m_StateID_IsInProgress, true);
                    m_HasTurnedProgressStateOn = true;
                }
                #endregion

                // Messages is handed over so the window can report its own errors. The Closed
                // handler is attached before any close can happen.
                m_ProWindow_Working = Activator.CreateInstance<TProWindow>();
                m_ProWindow_Working.Messages = m_Messages;
                m_ProWindow_Working.Closed += M_ProWindow_Working_Closed;

                m_ProWindow_Working.Title = title;

                double viewHeight = 0, viewWidth = 0, viewTop = 0, viewLeft = 0;
                // The main window's properties are read on the application dispatcher, and the
                // results are copied out through the captured locals.
                m_Global.AppDispatcher.Invoke(new Action(() =>
                {
                    var mainWindow = System.Windows.Application.Current.MainWindow;
                    if (mainWindow.WindowState != System.Windows.WindowState.Maximized)
                    {
                        viewTop = mainWindow.Top;
                        viewLeft = mainWindow.Left;
                        viewHeight = mainWindow.Height;
                        viewWidth = mainWindow.Width;
                    }
                    else
                    {
                        // A maximized WPF window reports its restore bounds in Top, Left, Width
                        // and Height, so the origin is taken as 0 and the actual size is used
                        // instead.
                        viewTop = 0;
                        viewLeft = 0;
                        viewHeight = mainWindow.ActualHeight;
                        viewWidth = mainWindow.ActualWidth;
                    }
                }));

                // This centers the window over the main window. Example: main Top 100 and Height
                // 800 with a window Height of 200 gives 100 + (400 - 100) = 400.
                m_ProWindow_Working.Top = viewTop + ((viewHeight / 2) - (m_ProWindow_Working.Height / 2));
                m_ProWindow_Working.Left = viewLeft + ((viewWidth / 2) - (m_ProWindow_Working.Width / 2));

                m_ProWindow_Working.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                m_ProWindow_Working.Topmost = isTopmost;

                // Rechecked so a finish during the setup leaves the window unshown; closing it
                // then runs the Closed handler, which clears the window and the state.
                if (m_IsWorkingShowActive)
                    m_ProWindow_Working.Show();
                else
                    m_ProWindow_Working.Close();
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ShowWorkingAsync");
            }
        }
        #endregion
    }

    #region ProgressWindow, which shows a status info...
    /// <summary>
    /// This base type gives Helper_Working a Messages sink and a settable Info text that it can use
    /// without knowing the concrete window.
    /// </summary>
    public abstract class ProWindow_Working : ArcGIS.Desktop.Framework.Controls.ProWindow
    {
        public Messages Messages { get; set; }

        public abstract string Info { get; set; }
    }
    public partial class ProWindow_Working_FIWARE : ProWindow_Working
    {
        private readonly string m_ModuleName = "ProWindow_Working_FIWARE";

        public ProWindow_Working_FIWARE()
        {
            InitializeComponent();
            // Info is set after InitializeComponent, so the label exists when the setter writes to
            // it.
            this.Info = "Working...";
        }

        private string m_Info = "";
        public override string Info
        {
            get => m_Info;
            set
            {
                try
                {
                    // Writing the same text again skips the dispatcher round trip.
                    if (value != m_Info)
                    {
                        m_Info = value;
                        // Invoke runs the label update on the window's own thread, so Info can be
                        // set from background code.
                        Dispatcher.Invoke(new Action(() => { Label_Info.Content = value; }));
                    }
                }
                catch (Exception ex)
                {
                    this.Messages.PushEx(ex, m_ModuleName, "Info");
                }
            }
        }
    }
    #endregion
}

/*
 * Shows a busy popup on a map view while work runs and closes it when the work ends. The caller
 * creates one instance per map view, may set DispatcherUI, calls ShowBusyProcessingAsync, does its
 * work, then calls FinishProcessingAsync. Both calls first wait until the map view is ready, then
 * touch the view directly or through the dispatcher if one is set. The popups shown are kept in a
 * list that both calls share. FinishProcessingAsync closes them and then drops the list, so an
 * instance covers one show-and-finish cycle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;

namespace quaneLin.ProApp_Common
{
    /// <summary>
    /// Errors are not thrown to callers; each method reports them through Messages and returns
    /// normally.
    /// </summary>
    public class Helper_Processing
    {
        private Messages m_Messages { get; set; }
        private General m_General { get; set; }
        private MapView m_MapView;
        private Dispatcher m_DispatcherUI;
        /// <summary>
        /// Holds every popup added by ShowBusyProcessingAsync; m_Popups points at this same list,
        /// so it sees later additions without being reassigned.
        /// </summary>
        private List<PopupContent> m_ListPopups;
        private IEnumerable<PopupContent> m_Popups;

        private readonly string m_ModuleName = "Helper_Processing";
        /// <summary>
        /// A null mapView throws before the list is created and is reported synchronously through
        /// PushEx. The instance still exists, but m_ListPopups stays null.
        /// </summary>
        public Helper_Processing(Messages messages, General general, MapView mapView)
        {
            try
            {
                m_Messages = messages;
                m_General = general;

                m_MapView = mapView;
                if (m_MapView == null) { throw new Exception("There is no active map view!"); }

                m_ListPopups = new List<PopupContent>();
                m_Popups = null;

                // With no dispatcher set, the map view calls below run on whatever thread awaits
                // them.
                this.DispatcherUI = null;
            }
            catch (Exception e)
            {
                m_Messages.PushEx(e, m_ModuleName, "Helper_Processing");
                return;
            }

        }

        /// <summary>
        /// When set, ShowCustomPopup and ClosePopups are posted through this dispatcher with
        /// InvokeAsync instead of running on the calling thread.
        /// </summary>
        public Dispatcher DispatcherUI
        {
            get { return m_DispatcherUI; }
            set { m_DispatcherUI = value; }
        }

        /// <summary>
        /// Closes the popups shown so far. The finally block then clears both popup fields even
        /// when closing failed, so a show call after this one finds a null list.
        /// </summary>
        public async Task FinishProcessingAsync()
        {
            try
            {
                if (m_MapView == null) { throw new Exception("There is no active map view!"); }
                bool isReady = await m_General.WaitUntilMapViewReadyAsync(m_MapView, m_ModuleName);
                if (!isReady) { throw new Exception("Map view is not ready!"); }

                // m_Popups is only non-null after a show call, so finishing without one only waits
                // for the view and resets the fields.
                if (m_Popups != null)
                {
                    if (this.DispatcherUI == null)
                    {
                        m_MapView.ClosePopups(m_Popups);
                        return;
                    }
                    await this.DispatcherUI.InvokeAsync(delegate
                    {
                        m_MapView.ClosePopups(m_Popups);
                    });
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "FinishProcessingAsync");
                return;
            }
            finally
            {
                // Runs after the early return in the no-dispatcher branch as well, so the fields
                // are reset on every path.
                if (m_ListPopups != null)
                {
                    m_ListPopups.Clear(); m_ListPopups = null;
                }
                if (m_Popups != null)
                {
                    m_Popups = null;
                }
            }

        }
        /// <summary>
        /// Shows a popup with the fixed body text and the given title.
        /// </summary>
        public async Task ShowBusyProcessingAsync(string title)
        {
            string htmlContent = "Working...";
            await ShowBusyProcessingAsync(htmlContent, title);
        }
        /// <summary>
        /// Each call appends a new popup to the shared list and shows the whole list again. Two
        /// calls therefore pass two popups to ShowCustomPopup.
        /// </summary>
        private async Task ShowBusyProcessingAsync(string htmlContent, string title)
        {
            try
            {
                DynamicPopupContent popup = new DynamicPopupContent(htmlContent, title);
                m_ListPopups.Add(popup);
                m_Popups = m_ListPopups;

                var commands = new List<PopupCommand>();
                // Append keeps popups that are already open instead of replacing them; the size is
                // 260 by 400 and there is no fixed position.
                var popupDef = new PopupDefinition()
                {
                    Append = true,
                    Dockable = false,
                    Position = null,
                    Size = new Size(260, 400)
                };

                if (m_MapView == null) { throw new Exception("There is no active map view!"); }
                bool isReady = await m_General.WaitUntilMapViewReadyAsync(m_MapView, m_ModuleName);
                if (!isReady) { throw new Exception("Map view is not ready!"); }

                // Same dispatcher choice as in FinishProcessingAsync; commands is an empty list,
                // so only what the map view adds by itself is offered.
                if (this.DispatcherUI == null)
                {
                    m_MapView.ShowCustomPopup(m_Popups, commands, false, popupDef);
                    return;
                }
                await this.DispatcherUI.InvokeAsync(delegate
                {
                    m_MapView.ShowCustomPopup(m_Popups, commands, false, popupDef);
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ShowBusyProcessingAsync");
                return;
            }
        }

    }
    /// <summary>
    /// Popup whose HTML is built when it is displayed, because IsDynamicContent is set, rather than
    /// taken from HtmlContent as given.
    /// </summary>
    public class DynamicPopupContent : PopupContent
    {
        public DynamicPopupContent(string htmlContent, string title)
        {
            HtmlContent = htmlContent;
            Title = title;
            IsDynamicContent = true;
        }

        /// <summary>
        /// Builds the HTML on the ArcGIS Pro worker thread through QueuedTask.Run. For body
        /// "Working..." and title "Roads" it returns "&lt;b&gt;HtmlContent: Working..., Title:
        /// Roads&lt;/b&gt;".
        /// </summary>
        protected override async Task<string> OnCreateHtmlContent()
        {
            return await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() =>
            {
                return string.Format("<b>HtmlContent: {0}, Title: {1}</b>", HtmlContent, Title);
            });
        }
    }
}

// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Framework, which can't be had outside ArcGIS Pro: the add-in
// list and application states, QueuedTask (runs its delegate on the thread pool), a progress dialog
// that shows nothing, and the WPF-based MessageBox and ProWindow, which need WPF (not under Mono).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace ArcGIS.Desktop.Framework
{
    public class AddInInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The application's states: a state is on while it is in the set.</summary>
    public class ApplicationState
    {
        private readonly HashSet<string> m_States = new HashSet<string>();
        public bool Contains(string stateId) { lock (m_States) return m_States.Contains(stateId); }
        public void Activate(string stateId) { lock (m_States) m_States.Add(stateId); }
        public void Deactivate(string stateId) { lock (m_States) m_States.Remove(stateId); }
    }

    public static class FrameworkApplication
    {
        public static List<AddInInfo> AddInInfos { get; set; } = new List<AddInInfo>();
        public static string Title { get; set; } = "ArcGIS Pro";
        public static string SubTitle { get; set; } = "";
        public static ApplicationState State { get; } = new ApplicationState();
        public static List<AddInInfo> GetAddInInfos() => new List<AddInInfo>(AddInInfos);
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button)
            => System.Windows.MessageBox.Show(messageText, caption, button);
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
            => System.Windows.MessageBox.Show(messageText, caption, button, icon, defaultResult);
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    public class ProWindow : Window { }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public class Progressor
    {
        public uint Value { get; set; }
        public uint Max { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
    public class CancelableProgressor : Progressor { }

    public class ProgressDialog
    {
        public ProgressDialog(string message, bool delayedShow) { Message = message; }
        public ProgressDialog(string message, string cancelMessage, bool delayedShow) { Message = message; }
        public string Message { get; }
        public void Show() { }
        public void Hide() { }
    }

    public class ProgressorSource
    {
        public ProgressorSource(ProgressDialog progressDialog) { }
        public Progressor Progressor { get; } = new Progressor();
    }

    public class CancelableProgressorSource
    {
        public CancelableProgressorSource(ProgressDialog progressDialog) { }
        public CancelableProgressor Progressor { get; } = new CancelableProgressor();
    }

    /// <summary>Runs the delegate on the thread pool (ArcGIS Pro runs it on its main CIM thread).</summary>
    public static class QueuedTask
    {
        public static Task Run(Action action) => Task.Run(action);
        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);
        public static Task Run(Func<Task> function) => Task.Run(function);
        public static Task<T> Run<T>(Func<Task<T>> function) => Task.Run(function);
        public static Task Run(Func<Task> function, Progressor progressor) => Task.Run(function);
        public static Task<T> Run<T>(Func<Task<T>> function, TaskCreationOptions creationOptions) => Task.Run(function);
    }
}

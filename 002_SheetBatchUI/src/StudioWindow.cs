using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace SheetBatch.UI
{
    /// <summary>
    /// The studio window, made in code: hosts the page through WebView2Bridge and answers for the
    /// controller with the UI thread and the file, folder and question dialogs.
    /// </summary>
    public sealed class StudioWindow : Window, IStudioShell
    {
        private readonly StudioController controller;
        private readonly WebView2Bridge bridge = new WebView2Bridge();
        private readonly DispatcherTimer idleTimer;

        public StudioWindow(StudioController controller)
        {
            this.controller = controller;
            controller.Shell = this;
            Title = "Kestrel • Press Studio";
            Width = 1360;
            Height = 860;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (bridge.TryCreateControl(out _))
            {
                bridge.MessageReceived += controller.Handle;
                Content = bridge.Control;
                bridge.NavigateToHtmlFile(ZalvovioStudioHtml.WriteStudioHtmlFile(controller.StateJson()));
            }
            idleTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.ApplicationIdle, (s, e) => controller.OnIdle(), Dispatcher);
            Closed += (s, e) =>
            {
                idleTimer.Stop();
                controller.Dispose();
                bridge.Dispose();
            };
        }

        public void ExecuteScript(string script) => bridge.ExecuteScript(script);

        public void Post(Action action) => Dispatcher.BeginInvoke(action, DispatcherPriority.Background);

        public void DoEvents() => Dispatcher.Invoke(() => { }, DispatcherPriority.Background);

        public string PickOpenFile(string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "Press profili (*.json)|*.json" };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        public string PickSaveFile(string title, string fileName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = title, FileName = fileName, Filter = "Press profili (*.json)|*.json" };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        public string PickFolder(string current)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = current ?? "" })
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        public void OpenFolder(string path) => Process.Start("explorer.exe", "\"" + path + "\"");

        public bool Ask(string title, string text) =>
            MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}

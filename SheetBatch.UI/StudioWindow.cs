/*
 * Puts the studio on screen and serves as the controller's shell. The constructor registers the
 * window as controller.Shell, then either loads the page, built from the controller's state JSON,
 * into the WebView2 control with page messages routed to controller.Handle, or falls straight to
 * the WPF grid view. Both views are children of one Grid and are switched by Visibility; the
 * classic view is built once and reused. Scripts from the controller go to the bridge and, while
 * the classic view is visible, also refresh the grid and status, so both views follow the same
 * controller state. A one-second idle timer calls controller.OnIdle until the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using SheetBatch.Core;

namespace SheetBatch.UI
{
    /// <summary>
    /// The studio window, made in code: hosts the page through WebView2Bridge, or the classic WPF
    /// view when WebView2 can't start or the page asks for it, and answers for the controller with
    /// the UI thread and the file, folder and question dialogs.
    /// </summary>
    public sealed class StudioWindow : Window, IStudioShell
    {
        private readonly StudioController controller;
        private readonly WebView2Bridge bridge = new WebView2Bridge();
        private readonly DispatcherTimer idleTimer;
        private readonly Grid views = new Grid();
        private DockPanel classic;
        private DataGrid grid;
        private TextBox search;
        private TextBlock status;
        private Button back;
        private IReadOnlyList<ExportItem> shownItems;
        private bool syncing;

        public StudioWindow(StudioController controller)
        {
            this.controller = controller;
            // Set first, so that any message the controller handles from here on can answer
            // through this window's scripts and dialogs.
            controller.Shell = this;
            Title = "Kestrel • Press Studio";
            Width = 1360;
            Height = 860;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = views;
            // When the page asks for the classic view, it opens with no note; a failed start
            // instead passes its reason, which is shown in the status line.
            controller.ClassicViewRequested += () => ShowClassic(null);
            if (bridge.TryCreateControl(out var reason))
            {
                bridge.MessageReceived += controller.Handle;
                // A late WebView2 failure hands its reason to ShowClassic, so it also ends in the
                // classic view with that reason shown.
                bridge.InitializationFailed += ShowClassic;
                // back exists only once the classic view has been built; if it was built before
                // the page was ready, it was disabled then, and this enables it.
                bridge.Initialized += () => { if (back != null) back.IsEnabled = true; };
                views.Children.Add(bridge.Control);
                // The page starts from a snapshot of the controller's state written into the HTML
                // file; later changes reach it as scripts through ExecuteScript.
                bridge.NavigateToHtmlFile(ZalvovioStudioHtml.WriteStudioHtmlFile(controller.StateJson()));
            }
            else ShowClassic(reason);
            // This constructor starts the timer at once, and ApplicationIdle priority lets a tick
            // run only when the dispatcher has nothing more urgent, so OnIdle waits behind input
            // and rendering.
            idleTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.ApplicationIdle, (s, e) => controller.OnIdle(), Dispatcher);
            Closed += (s, e) =>
            {
                // Stopping the timer before disposing the controller keeps OnIdle from running on
                // a disposed controller.
                idleTimer.Stop();
                controller.Dispose();
                bridge.Dispose();
            };
        }

        public void ExecuteScript(string script)
        {
            bridge.ExecuteScript(script);
            // The page gets every script even while hidden; the classic view can't run scripts, so
            // it reads the controller state again instead.
            if (ClassicShown) RefreshClassic(null);
        }

        /// <summary>The classic view: the items grid, a search box, the status and Export.</summary>
        private void ShowClassic(string reason)
        {
            // Built on the first call only; later calls just switch visibility and refresh.
            if (classic == null)
            {
                search = new TextBox { MinWidth = 320, Margin = new Thickness(0, 0, 8, 0) };
                // Clearing shownItems makes RefreshClassic rebuild the filtered list, because
                // otherwise it rebinds only when controller.Items is a different list.
                search.TextChanged += (s, e) => { shownItems = null; RefreshClassic(null); };
                back = new Button { Content = "Web görünümüne dön", Padding = new Thickness(10, 3, 10, 3) };
                // Only hides the classic view, so its search text and grid are still there the
                // next time ShowClassic runs.
                back.Click += (s, e) =>
                {
                    classic.Visibility = Visibility.Collapsed;
                    bridge.Control.Visibility = Visibility.Visible;
                };
                var export = new Button { Content = "🚀 Dışa Aktar", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
                export.Click += (s, e) =>
                {
                    // With no output folder set, browse_folder runs first so one can be chosen;
                    // run_export is sent either way, and the controller decides what to do.
                    if (string.IsNullOrWhiteSpace(controller.Profile.OutputFolder)) controller.Handle("{\"cmd\":\"browse_folder\"}");
                    controller.Handle("{\"cmd\":\"run_export\"}");
                };
                status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
                // The PropertyChanged trigger writes each checkbox click to ExportItem.Selected at
                // once, rather than when the cell loses focus, so OnItemChanged plans again right
                // away.
                grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Seç", Binding = new Binding(nameof(ExportItem.Selected)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
                foreach (var column in new[] { ("Numara", nameof(ExportItem.Number)), ("Ad", nameof(ExportItem.Name)), ("Dosya Adı", nameof(ExportItem.FileName)), ("Parametre", nameof(ExportItem.ParameterValue)), ("Uyarılar", nameof(ExportItem.WarningSummary)) })
                    grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2) { Mode = BindingMode.OneWay }, IsReadOnly = true });

                var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(back, Dock.Right);
                top.Children.Add(back);
                top.Children.Add(new TextBlock { Text = "🔍 Ara: ", VerticalAlignment = VerticalAlignment.Center });
                top.Children.Add(search);
                var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(export, Dock.Right);
                bottom.Children.Add(export);
                bottom.Children.Add(status);
                classic = new DockPanel { Margin = new Thickness(12) };
                DockPanel.SetDock(top, Dock.Top);
                DockPanel.SetDock(bottom, Dock.Bottom);
                classic.Children.Add(top);
                classic.Children.Add(bottom);
                classic.Children.Add(grid);
                views.Children.Add(classic);
            }
            // back works only once the page is ready; if it isn't ready yet, the Initialized
            // handler enables it later.
            back.IsEnabled = bridge.IsReady;
            classic.Visibility = Visibility.Visible;
            if (bridge.Control != null) bridge.Control.Visibility = Visibility.Collapsed;
            // Reset so the grid is rebound each time the classic view opens, even when the items
            // list is the same one.
            shownItems = null;
            RefreshClassic(reason);
        }

        private bool ClassicShown => classic != null && classic.Visibility == Visibility.Visible;

        /// <summary>Rebinds the grid only when the items or the search change, so a cell being edited keeps its row.</summary>
        private void RefreshClassic(string note)
        {
            // controller.Items is compared by reference. A new list means new items and a rebind,
            // while edits inside the same list keep the current binding and the row being edited.
            if (!ReferenceEquals(shownItems, controller.Items))
            {
                shownItems = controller.Items;
                foreach (var item in shownItems)
                {
                    // Removing before adding leaves each item with exactly one handler, even when
                    // the same items are hooked again after a search change or a reopening.
                    item.PropertyChanged -= OnItemChanged;
                    item.PropertyChanged += OnItemChanged;
                }
                // The filter passes "All" for the two other criteria and false for the flag, so
                // only the search text narrows the list; a new List is bound each time.
                grid.ItemsSource = shownItems.Where(i => ExportPlanner.Matches(i, "All", search.Text, "All", false)).ToList();
            }
            var state = controller.State();
            // Blank parts are dropped, so with no note the line reads, for example, "status •
            // summary" and never starts or ends with a separator.
            status.Text = string.Join(" • ", new[] { note, state.statusText, state.planSummary }.Where(t => !string.IsNullOrWhiteSpace(t)));
        }

        /// <summary>A change of selection in the grid plans again, as the page's sync_profile does.</summary>
        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // syncing blocks re-entry: if sync_profile itself changes Selected on items, those
            // changes start no second sync. Changes made while the page is shown are left to the
            // page.
            if (e.PropertyName != nameof(ExportItem.Selected) || syncing || !ClassicShown) return;
            syncing = true;
            try { controller.Handle("{\"cmd\":\"sync_profile\"}"); }
            finally { syncing = false; }
        }

        /// <summary>
        /// Background priority queues the action behind the current work, so it runs after the
        /// handler in progress returns.
        /// </summary>
        public void Post(Action action) => Dispatcher.BeginInvoke(action, DispatcherPriority.Background);

        /// <summary>
        /// Invoke at Background priority blocks until everything queued at a higher priority, input
        /// and rendering included, has run, which keeps the window responsive during a long
        /// operation on the UI thread.
        /// </summary>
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
            // SelectedPath gets "" when no current folder is given; the dialog is shown without an
            // owner window.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = current ?? "" })
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// The path is wrapped in quotes so that a folder with spaces reaches Explorer as one
        /// argument.
        /// </summary>
        public void OpenFolder(string path) => Process.Start("explorer.exe", "\"" + path + "\"");

        /// <summary>
        /// Only Yes gives true.
        /// </summary>
        public bool Ask(string title, string text) =>
            MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}

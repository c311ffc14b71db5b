using System;
using System.Collections.Generic;
using System.Threading;
using SheetBatch.Revit;
using SheetBatch.UI;

namespace SheetBatch.Example
{
    /// <summary>
    /// Does Revit's and WebView2's part, and no more: lays out the sample project in the Revit API
    /// stand-in, creates the RevitHost and the controller as the command does, reads the page's
    /// messages as JSON lines from standard input (a dialog's answer is the next line), prints every
    /// script the controller sends to the page, and at the end writes the page with the current state.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var uiDoc = SampleProject.Create();
            var host = new RevitHost(uiDoc);
            host.UpdateUidoc(uiDoc);
            var shell = new ConsoleShell();
            var controller = new StudioController(host) { Shell = shell };
            using (new Timer(_ => shell.Run(controller.OnIdle), null, 1000, 1000))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim().Length > 0) shell.Run(() => controller.Handle(line));
            }
            shell.Run(() => Console.WriteLine("// Sayfa: " + ZalvovioStudioHtml.WriteStudioHtmlFile(controller.StateJson())));
            controller.Dispose();
            host.Dispose();
        }
    }

    /// <summary>The UI thread is a lock; dialogs read their answer from the next input line.</summary>
    sealed class ConsoleShell : IStudioShell
    {
        private readonly object uiThread = new object();
        private readonly Queue<Action> posted = new Queue<Action>();

        public void Run(Action action)
        {
            lock (uiThread)
            {
                action();
                while (posted.Count > 0) posted.Dequeue()();
            }
        }

        public void ExecuteScript(string script) => Console.WriteLine(script);
        public void Post(Action action) { lock (uiThread) posted.Enqueue(action); }
        /// <summary>The stand-in's exports end long before a person could type cancel_export.</summary>
        public void DoEvents() { }
        public string PickOpenFile(string title) => Answer(title + " — dosya yolu");
        public string PickSaveFile(string title, string fileName) => Answer(title + " — dosya yolu (" + fileName + ")");
        public string PickFolder(string current) => Answer("Çıktı klasörü");
        public void OpenFolder(string path) => Console.Error.WriteLine("↗ Klasör açıldı: " + path);
        public bool Ask(string title, string text) => (Answer(title + Environment.NewLine + text + Environment.NewLine + "(e/h)") ?? "").StartsWith("e", StringComparison.OrdinalIgnoreCase);

        private static string Answer(string prompt)
        {
            Console.Error.WriteLine("? " + prompt);
            var answer = Console.ReadLine()?.Trim();
            return string.IsNullOrEmpty(answer) ? null : answer;
        }
    }
}

using System;
using System.IO;
using Xunit;

// The licence session lives in the user's local application data, which these tests point at a
// fresh folder each (XDG_DATA_HOME under Mono), so they can't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SheetBatch.Tests
{
    public abstract class IsolatedTest
    {
        protected IsolatedTest()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        }

        protected static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "sheetbatch-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace SheetBatch.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Autodesk.Revit.UI;
    using SheetBatch.Example;
    using SheetBatch.Revit;
    using SheetBatch.UI;

    /// <summary>Answers for the controller as the studio window does: dialogs from a queue, posts run on demand.</summary>
    public sealed class TestShell : IStudioShell
    {
        public readonly List<string> Scripts = new List<string>();
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly Queue<Action> Posted = new Queue<Action>();
        public readonly List<string> Opened = new List<string>();
        public Action Pump = () => { };

        public void ExecuteScript(string script) => Scripts.Add(script);
        public void Post(Action action) => Posted.Enqueue(action);
        public void DoEvents() => Pump();
        public string PickOpenFile(string title) => Answers.Dequeue();
        public string PickSaveFile(string title, string fileName) => Answers.Dequeue();
        public string PickFolder(string current) => Answers.Dequeue();
        public void OpenFolder(string path) => Opened.Add(path);
        public bool Ask(string title, string text) => Answers.Dequeue() == "e";
        public void RunPosted() { while (Posted.Count > 0) Posted.Dequeue()(); }

        /// <summary>The toast of the last onZalvovioState script.</summary>
        public string LastToast
        {
            get
            {
                var script = Scripts.Last(s => s.StartsWith("window.onZalvovioState("));
                var args = JsonDocument.Parse("[" + script.Substring("window.onZalvovioState(".Length, script.Length - "window.onZalvovioState(".Length - 2) + "]");
                return args.RootElement[1].ValueKind == JsonValueKind.Null ? null : args.RootElement[1].GetString();
            }
        }
    }

    /// <summary>The sample project opened in the studio as the command opens it, with a settable clock.</summary>
    public sealed class Studio : IDisposable
    {
        public readonly UIDocument UiDoc = SampleProject.Create();
        public readonly RevitHost Host;
        public readonly StudioController Controller;
        public readonly TestShell Shell = new TestShell();
        public DateTime Now = new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);

        public Studio(bool startTrial = true)
        {
            Host = new RevitHost(UiDoc);
            Host.UpdateUidoc(UiDoc);
            Controller = new StudioController(Host, () => Now) { Shell = Shell };
            if (startTrial) StartTrial();
        }

        /// <summary>Every studio test begins behind the licence check, in this machine's trial.</summary>
        public string StartTrial() => Send(new { cmd = "start_trial", email = "mimar@ofis.com.tr", kvkkConsent = true, commercialConsent = true });

        public StudioStateDto State => Controller.State();

        public string Send(object message)
        {
            Controller.Handle(JsonSerializer.Serialize(message));
            return Shell.LastToast;
        }

        public List<long> Ids(params string[] numbers) => State.items.Where(i => numbers.Contains(i.number)).Select(i => i.id).ToList();

        public void Dispose()
        {
            Controller.Dispose();
            Host.Dispose();
        }
    }
}

/*
 * Sends assistant requests through the studio controller's pipe handler, with the test shell
 * acting as the UI thread. HandleAssistantRequest posts its work to Shell.Posted, so a request
 * completes only after the queued actions run. StagePlan runs just the first queued action and
 * leaves the review prompt waiting. The test then answers it through Shell.Answers and runs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class AssistantStudioTests : IsolatedTest
    {
        /// <summary>One request through the controller's pipe handler, run on the (test) UI thread.</summary>
        static AssistantResult Ask(Studio studio, string command, AssistantArguments args)
        {
            // The task depends on the posted work, so RunPosted has to come before GetResult;
            // otherwise the call waits on work that has not run.
            var task = studio.Controller.HandleAssistantRequest(new AssistantRequest { protocol = 1, id = "1", command = command, args = args }, CancellationToken.None);
            studio.Shell.RunPosted();
            return task.GetAwaiter().GetResult();
        }

        static AssistantResult StagePlan(Studio studio, string template)
        {
            // The list result also supplies the documentKey and revision that plan_export checks.
            var found = Ask(studio, "list_items", new AssistantArguments { query = "A-", kind = "Sheet" });
            var plan = Ask(studio, "plan_export", new AssistantArguments { documentKey = found.documentKey, revision = found.revision, itemKeys = found.items.Select(i => i.key).ToList(), formats = new List<string> { "DWG" }, template = template });
            var task = studio.Controller.HandleAssistantRequest(new AssistantRequest { protocol = 1, id = "2", command = "stage_export", args = new AssistantArguments { planId = plan.planId } }, CancellationToken.None);
            // Only the staging action runs here; the review it queues stays in Posted until the
            // test runs it.
            studio.Shell.Posted.Dequeue()();
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void A_staged_plan_is_reviewed_after_the_handler_returns_and_applying_sets_selection_and_naming()
        {
            using var studio = new Studio();
            // No local connection can be opened under test, yet requests still reach the
            // controller's handler directly.
            Assert.StartsWith("⚠️ Asistan için yerel bağlantı açılamadı", studio.Send(new { cmd = "assistant" }));

            Assert.Equal("awaiting_review", StagePlan(studio, "{Number}").status);
            // The answer "e" applies the plan: the template, formats and selection change and the
            // job preview is rebuilt. No export runs, so Results stays empty.
            studio.Shell.Answers.Enqueue("e");
            studio.Shell.RunPosted();
            Assert.StartsWith("🤖 Asistan planı uygulandı", studio.Shell.LastToast);
            var state = studio.State;
            Assert.Equal(("{Number}", "DWG"), (state.profile.Template, state.profile.Formats.Single()));
            Assert.Equal(new[] { "A-101", "A-201" }, state.items.Where(i => i.selected).Select(i => i.number));
            Assert.Equal(new[] { "A-101", "A-201" }, state.jobs.Select(j => j.name));
            Assert.Empty(studio.Controller.Results);
        }

        [Fact]
        public void A_rejected_plan_changes_nothing_and_a_closed_connection_refuses_requests()
        {
            using var studio = new Studio();
            studio.Send(new { cmd = "assistant" });
            StagePlan(studio, "{Number} {Name}");
            // The answer "h" rejects the plan, which leaves the default template and an empty
            // selection.
            studio.Shell.Answers.Enqueue("h");
            studio.Shell.RunPosted();
            Assert.Equal("Asistan planı reddedildi; hiçbir şey değişmedi.", studio.Shell.LastToast);
            Assert.Equal("{Number} - {Name}", studio.State.profile.Template);
            Assert.DoesNotContain(studio.State.items, i => i.selected);

            // A second assistant command closes the connection, after which the handler throws
            // CONNECTION_CLOSED.
            Assert.Equal("Asistan bağlantısı kapatıldı.", studio.Send(new { cmd = "assistant" }));
            var closed = Assert.Throws<InvalidOperationException>(() => Ask(studio, "context", new AssistantArguments()));
            Assert.Equal("CONNECTION_CLOSED", closed.Message);
        }
    }
}

/*
 * Drives AssistantSession directly over a RevitHost built from the sample project, with no studio
 * UI. The chain runs in order: context supplies documentKey and revision, list_items returns item
 * keys, and plan_export returns a plan id. stage_export then needs a ReviewRequested handler and
 * hands the plan to it for Review. Failures surface as exceptions whose messages start with a
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SheetBatch.Core;
using SheetBatch.Example;
using SheetBatch.Revit;
using Xunit;

namespace SheetBatch.Tests
{
    public class AssistantSessionTests : IsolatedTest
    {
        [Fact]
        public void Lists_plans_and_stages_a_plan_over_revit_for_review()
        {
            using var host = new RevitHost(SampleProject.Create());
            var session = new AssistantSession(host);
            var context = session.Execute("context", new AssistantArguments());
            Assert.Equal("Konut Bloğu A", context.modelName);

            // With limit 1 the two matching sheets come one at a time: total 2, one item, and
            // nextOffset 1, which is where the second page below is read from.
            var found = session.Execute("list_items", new AssistantArguments { query = "A-", kind = "Sheet", limit = 1 });
            Assert.Equal((2, 1, 1), (found.total, found.items.Count, found.nextOffset));
            var keys = found.items.Concat(session.Execute("list_items", new AssistantArguments { query = "A-", kind = "Sheet", offset = 1 }).items).Select(i => i.key).ToList();

            // Jobs are grouped by format in the requested order, and the items keep their given
            // order within each format.
            var planned = session.Execute("plan_export", new AssistantArguments { documentKey = context.documentKey, revision = context.revision, itemKeys = keys, formats = new List<string> { "PDF", "DWG" }, template = "{Number}" });
            Assert.Equal(new[] { "PDF A-101", "PDF A-201", "DWG A-101", "DWG A-201" }, planned.jobs.Select(j => j.format + " " + j.name));

            var stage = new AssistantArguments { planId = planned.planId };
            // Staging with no ReviewRequested handler fails with REVIEW_UI_UNAVAILABLE instead of
            // applying anything.
            Assert.StartsWith("REVIEW_UI_UNAVAILABLE", Assert.Throws<InvalidOperationException>(() => session.Execute("stage_export", stage)).Message);
            AssistantPlan reviewed = null;
            // The handler receives the plan; its Id is then passed to Review, and apply: true
            // marks the plan applied.
            session.ReviewRequested = plan => reviewed = plan;
            Assert.Equal("awaiting_review", session.Execute("stage_export", stage).status);
            Assert.Equal("applied", session.Review(reviewed.Id, apply: true).Status);
        }

        [Fact]
        public void Plans_are_refused_once_the_model_changes_and_bad_requests_are_coded()
        {
            var uiDoc = SampleProject.Create();
            using var host = new RevitHost(uiDoc);
            var session = new AssistantSession(host);
            var context = session.Execute("context", new AssistantArguments());
            var key = session.Execute("list_items", new AssistantArguments { query = "S-101" }).items.Single().key;
            var plan = session.Execute("plan_export", new AssistantArguments { documentKey = context.documentKey, revision = context.revision, itemKeys = new List<string> { key }, formats = new List<string> { "PDF" } });

            // Committing an empty transaction on the document is enough to move the model
            // revision, so the earlier plan is refused as DOCUMENT_CHANGED.
            using (var edit = new Transaction(uiDoc.Document, "edit"))
            {
                edit.Start();
                edit.Commit();
            }
            Assert.StartsWith("DOCUMENT_CHANGED", Assert.Throws<InvalidOperationException>(() => session.Execute("plan_status", new AssistantArguments { planId = plan.planId })).Message);
            // The current host.ModelRevision is passed so the refusal comes from the custom
            // {Çizen} token, not from a stale revision.
            Assert.StartsWith("CUSTOM_PARAMETERS_NOT_SUPPORTED", Assert.Throws<ArgumentException>(() => session.Execute("plan_export", new AssistantArguments { documentKey = context.documentKey, revision = host.ModelRevision, itemKeys = new List<string> { key }, formats = new List<string> { "PDF" }, template = "{Çizen}" })).Message);
            // For an unknown command the message is exactly the code, with no detail after it.
            Assert.Equal("UNKNOWN_COMMAND", Assert.Throws<ArgumentException>(() => session.Execute("export_now", new AssistantArguments())).Message);
        }
    }
}

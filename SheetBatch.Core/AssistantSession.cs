/*
 * Runs the assistant command set against one host model and keeps short-lived export plans in
 * memory. The session binds to the host's model key when it is constructed, and Execute refuses
 * every command once that key changes. The intended order is list_items to obtain item keys, then
 * plan_export to build jobs and store a plan. Next, stage_export hands the plan to ReviewRequested
 * and marks it awaiting_review. Finally, Review applies or rejects it. Plans expire five minutes
 * after creation, as measured by the injected clock. Every plan access re-checks that the document
 * key and revision still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SheetBatch.Core
{
    /// <summary>Short-lived proposal that can be reviewed in the add-in UI.</summary>
    public sealed class AssistantPlan
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and this value is the dictionary key
        /// in plans.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string DocumentKey { get; set; } = "";
        public long Revision { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public ExportProfile Profile { get; set; } = new();
        /// <summary>
        /// Holds the hashed item keys from the request, not the host's item ids.
        /// </summary>
        public HashSet<string> SelectedKeys { get; set; } = new(StringComparer.Ordinal);
        public List<AssistantJob> Jobs { get; set; } = new();
        /// <summary>
        /// Moves from "planned" to "awaiting_review" in stage_export, then to "applied" or
        /// "rejected" in Review.
        /// </summary>
        public string Status { get; set; } = "planned";
    }

    public sealed class AssistantSession
    {
        private readonly IExportHost host;
        /// <summary>
        /// Entries leave this dictionary only through the expiry sweep in plan_export or through
        /// Clear. RequirePlan refuses expired plans but does not remove them.
        /// </summary>
        private readonly Dictionary<string, AssistantPlan> plans = new(StringComparer.Ordinal);
        /// <summary>
        /// Every expiry calculation and comparison uses this clock, which defaults to
        /// DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> clock;
        /// <summary>
        /// Captured once, so a host that switches projects makes Execute throw
        /// CONNECTION_PROJECT_CHANGED until a new session is created.
        /// </summary>
        private readonly string boundModelKey;
        /// <summary>
        /// Called by the first stage_export of a plan. If it is null, staging fails with
        /// REVIEW_UI_UNAVAILABLE.
        /// </summary>
        public Action<AssistantPlan>? ReviewRequested { get; set; }

        public AssistantSession(IExportHost host, Func<DateTime>? clock = null)
        {
            this.host = host;
            this.boundModelKey = host.ModelKey;
            this.clock = clock ?? (() => DateTime.UtcNow);
        }

        public void Clear() => plans.Clear();
        /// <summary>
        /// Recomputed on each access from the host's current model key, so it follows the host
        /// rather than the bound key.
        /// </summary>
        private string DocumentKey => AssistantJson.Key(host.ModelKey);

        private AssistantResult Context() => new()
        {
            documentKey = DocumentKey,
            revision = host.ModelRevision,
            modelName = host.ModelName,
            revitVersion = host.RevitVersion
        };

        /// <summary>
        /// Both values must match exactly. For example, a plan created at revision 7 is refused
        /// once the host reports revision 8.
        /// </summary>
        private void ValidateDocument(string key, long revision)
        {
            if (key != DocumentKey || revision != host.ModelRevision)
                throw new InvalidOperationException("DOCUMENT_CHANGED: Refresh project context and create a new plan.");
        }

        public AssistantResult Execute(string command, AssistantArguments args)
        {
            // Checked before the arguments are examined, so a project switch is reported even for
            // malformed requests.
            if (host.ModelKey != boundModelKey)
                throw new InvalidOperationException("CONNECTION_PROJECT_CHANGED: Re-enable the assistant connection for the new project.");
            if (args is null) throw new ArgumentException("INVALID_ARGUMENTS");
            switch (command)
            {
                case "context":
                    var context = Context();
                    context.supportedFormats = ExportPlanner.Formats.ToList();
                    context.message = "Local connection enabled by user. Plans require review in Press; this connection never executes an export or modifies a model.";
                    return context;
                case "list_items":
                    // Bounds are query up to 200 characters, offset 0 to 100000 and limit 1 to
                    // 100.
                    if (args.query is null || args.query.Length > 200 || args.kind is not ("all" or "Sheet" or "View")
                        || args.offset < 0 || args.offset > 100_000 || args.limit < 1 || args.limit > 100)
                        throw new ArgumentException("INVALID_SEARCH");
                    // Case-insensitive substring search over the number and name joined by a
                    // space. For example, Number "A101" with Name "Floor Plan" gives "A101 Floor
                    // Plan", so the query "101 floor" matches across the join.
                    var matches = host.ReadItems()
                        .Where(i => (args.includeLinked || !i.IsLinked) && (args.kind == "all" || i.Kind == args.kind)
                            && (i.Number + " " + i.Name).IndexOf(args.query, StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();
                    // Repeated after reading, so that items are not returned under the context of
                    // a project other than the bound one.
                    if (host.ModelKey != boundModelKey)
                        throw new InvalidOperationException("CONNECTION_PROJECT_CHANGED");
                    context = Context();
                    context.total = matches.Count;
                    // total counts every match, while items holds only the requested page. Each
                    // key is the hash of SelectionIdentity, which plan_export later matches
                    // against.
                    context.items = matches.Skip(args.offset).Take(args.limit).Select(i => new AssistantItem
                    {
                        key = AssistantJson.Key(i.SelectionIdentity),
                        number = i.Number,
                        name = i.Name,
                        kind = i.Kind,
                        viewType = i.ViewType,
                        revision = i.Revision,
                        linked = i.IsLinked,
                        warnings = i.Warnings.Take(10).ToList()
                    }).ToList();
                    // For 45 matches, offset 40 and limit 10, five items are returned and 45 is
                    // not below 45, so the result is -1. With offset 0, the result would be 10.
                    context.nextOffset = args.offset + context.items.Count < matches.Count ? args.offset + context.items.Count : -1;
                    return context;
                case "plan_export":
                    ValidateDocument(args.documentKey, args.revision);
                    // Item keys must be 1 to 100 distinct lowercase 64-digit hex strings. Formats
                    // must be a non-empty, duplicate-free subset of ExportPlanner.Formats.
                    if (args.itemKeys is null || args.itemKeys.Count is < 1 or > 100
                        || args.itemKeys.Any(k => k is null || !Regex.IsMatch(k, "^[a-f0-9]{64}$")) || args.itemKeys.Distinct().Count() != args.itemKeys.Count
                        || args.formats is null || args.formats.Count < 1 || args.formats.Count > ExportPlanner.Formats.Length
                        || args.formats.Any(f => !ExportPlanner.Formats.Contains(f)) || args.formats.Distinct().Count() != args.formats.Count)
                        throw new ArgumentException("INVALID_SELECTION_OR_FORMATS");
                    if (string.IsNullOrWhiteSpace(args.template) || args.template.Length > 200
                        || string.IsNullOrWhiteSpace(args.combinedName) || args.combinedName.Length > 100)
                        throw new ArgumentException("INVALID_NAMING");
                    // Only the built-in tokens are allowed here, so any custom token in the
                    // template rejects the request.
                    if (Naming.ExtractCustomTokens(args.template).Any())
                        throw new ArgumentException("CUSTOM_PARAMETERS_NOT_SUPPORTED: Use Number, Name, Revision, Model, ViewType, Kind or Date.");
                    var selected = new HashSet<string>(args.itemKeys, StringComparer.Ordinal);
                    var items = host.ReadItems();
                    // Overwrites Selected on every item read. If fewer items are marked than keys
                    // requested, at least one key matched nothing in the current project.
                    foreach (var item in items) item.Selected = selected.Contains(AssistantJson.Key(item.SelectionIdentity));
                    if (items.Count(i => i.Selected) != selected.Count)
                        throw new ArgumentException("ITEM_NOT_FOUND: Search the current project again.");
                    var profile = new ExportProfile
                    {
                        Model = host.ModelName,
                        ModelKey = host.ModelKey,
                        Template = args.template,
                        Formats = args.formats.ToList(),
                        CombinePdf = args.combinePdf,
                        CombinedName = args.combinedName,
                        SmartPrewarm = false,
                        IncludeLinkedModels = items.Any(i => i.Selected && i.IsLinked),
                        SelectedIds = items.Where(i => i.Selected).Select(i => i.Id).ToList()
                    };
                    var jobs = ExportPlanner.Build(items, profile);
                    // Checked again after the items are read and the jobs built, so a revision
                    // change during planning is caught before the plan is stored.
                    ValidateDocument(args.documentKey, args.revision);
                    // Expired plans are swept first so they do not count toward the limit of 32.
                    foreach (var expired in plans.Where(p => p.Value.ExpiresAtUtc <= clock()).Select(p => p.Key).ToArray())
                        plans.Remove(expired);
                    if (plans.Count >= 32) throw new InvalidOperationException("PLAN_LIMIT: Review existing plans or reconnect.");
                    var plan = new AssistantPlan
                    {
                        DocumentKey = DocumentKey,
                        Revision = host.ModelRevision,
                        ExpiresAtUtc = clock().AddMinutes(5),
                        Profile = profile,
                        SelectedKeys = selected,
                        Jobs = jobs.Select(j => new AssistantJob { format = j.Format, name = j.Name, source = j.Source }).ToList()
                    };
                    plans[plan.Id] = plan;
                    return Describe(plan);
                case "stage_export":
                    // A null plan id becomes empty. Because ids are 32 hex digits, RequirePlan
                    // then reports it as not found.
                    var staged = RequirePlan(args.planId ?? "");
                    ValidateDocument(staged.DocumentKey, staged.Revision);
                    // Only the first stage call raises the review. Later calls just describe the
                    // plan. The status changes after the handler returns, so a handler that throws
                    // leaves the plan "planned".
                    if (staged.Status == "planned")
                    {
                        if (ReviewRequested is null) throw new InvalidOperationException("REVIEW_UI_UNAVAILABLE");
                        ReviewRequested(staged);
                        staged.Status = "awaiting_review";
                    }
                    return Describe(staged);
                case "plan_status":
                    var current = RequirePlan(args.planId ?? "");
                    ValidateDocument(current.DocumentKey, current.Revision);
                    return Describe(current);
                default:
                    throw new ArgumentException("UNKNOWN_COMMAND");
            }
        }

        public AssistantPlan RequirePlan(string id)
        {
            // Unknown ids fail with PLAN_NOT_FOUND, and expired ones fail with PLAN_EXPIRED.
            if (id is null || !plans.TryGetValue(id, out var plan))
                throw new ArgumentException("PLAN_NOT_FOUND");
            if (plan.ExpiresAtUtc <= clock())
                throw new InvalidOperationException("PLAN_EXPIRED: Create a new plan.");
            return plan;
        }

        /// <summary>
        /// Accepts only plans awaiting review, so a second Review on the same plan throws
        /// PLAN_NOT_PENDING. Applying requires the document to be unchanged, while rejecting does
        /// not.
        /// </summary>
        public AssistantPlan Review(string id, bool apply)
        {
            var plan = RequirePlan(id);
            if (plan.Status != "awaiting_review") throw new InvalidOperationException("PLAN_NOT_PENDING");
            if (apply) ValidateDocument(plan.DocumentKey, plan.Revision);
            plan.Status = apply ? "applied" : "rejected";
            return plan;
        }

        /// <summary>
        /// Builds the reply from the current host context plus the plan's state. total is the
        /// number of jobs, not items, and jobs is the plan's own list instance.
        /// </summary>
        private AssistantResult Describe(AssistantPlan plan)
        {
            var result = Context();
            result.planId = plan.Id;
            result.expiresAtUtc = plan.ExpiresAtUtc.ToString("o");
            result.status = plan.Status;
            result.jobs = plan.Jobs;
            result.total = plan.Jobs.Count;
            result.message = "No files exported. Apply the proposal, inspect the destination and click Export in Press.";
            return result;
        }
    }
}

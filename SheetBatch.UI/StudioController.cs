/*
 * Turns the studio page's JSON commands into work on an IExportHost. Each handled command is
 * answered by pushing the whole state back through the shell's script channel, with an optional
 * toast. Every change of selection or profile goes through Replan, which rebuilds file names, the
 * job plan and the prewarm key that OnIdle waits on. RunExport walks that plan while pumping the
 * UI thread, so a cancel message can arrive. Commands other than the account ones need an
 * authorized stored session. An optional assistant connection posts its pipe requests onto the UI
 * thread, and its plans change selection and naming only after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SheetBatch.Core;

namespace SheetBatch.UI;

/// <summary>
/// What the studio window supplies to the controller (and the example in its place): the page's
/// script channel, the UI thread, and the dialogs.
/// </summary>
public interface IStudioShell
{
    /// <summary>
    /// Runs script text on the page; state pushes and progress updates both arrive this way.
    /// </summary>
    void ExecuteScript(string script);
    /// <summary>Runs the action later on the UI thread (Revit's API context).</summary>
    void Post(Action action);
    /// <summary>Lets queued page messages, such as cancel_export, in while an export runs.</summary>
    void DoEvents();
    /// <summary>
    /// The dialogs return null when the user cancels, and the commands then do nothing.
    /// </summary>
    string? PickOpenFile(string title);
    string? PickSaveFile(string title, string fileName);
    string? PickFolder(string current);
    void OpenFolder(string path);
    /// <summary>
    /// True only when the user confirms; ReviewPlan applies a plan only then.
    /// </summary>
    bool Ask(string title, string text);
}

/// <summary>
/// Answers the studio page's commands over an IExportHost. Holds no WPF types, so it runs under
/// Mono; every command ends with a fresh StudioStateDto, and an error becomes a toast.
/// </summary>
public sealed class StudioController : IDisposable
{
    private readonly IExportHost host;
    private readonly Func<DateTime> clock;
    private List<ExportItem> items;
    private ExportProfile profile = new();
    private List<ExportJob> jobs = new();
    private List<ExportResult> results = new();
    /// <summary>
    /// step is the page's step as last reported by set_step. The two progress counters are zeroed
    /// again after an export.
    /// </summary>
    private int step, progressCurrent, progressTotal;
    /// <summary>
    /// busy is true only while RunExport loops, and it holds back page commands, assistant requests
    /// and the idle prewarm. cancelRequested is read between jobs.
    /// </summary>
    private bool busy, cancelRequested, canOpenFolder, prewarmed;
    /// <summary>
    /// parameter uses "—" to mean no parameter column is chosen. prewarmKey is empty when there is
    /// nothing to prewarm.
    /// </summary>
    private string planSummary = "", statusText = "", prewarmStatus = "", parameter = "—", prewarmKey = "";
    /// <summary>
    /// The moment the current prewarm combination was set; OnIdle waits 5 seconds from it.
    /// </summary>
    private DateTime combinationSince;
    /// <summary>
    /// A non-null assistant is what the toggle and the request handler treat as a live connection.
    /// pipe can be null while it is set, after a failed start.
    /// </summary>
    private AssistantSession? assistant;
    private AssistantPipeServer? pipe;

    public StudioController(IExportHost host, Func<DateTime>? clock = null)
    {
        this.host = host;
        // The clock drives every licence check and the prewarm wait; it defaults to UTC now.
        this.clock = clock ?? (() => DateTime.UtcNow);
        // Items are read here and again only by Refresh, which runs on refresh_items and after
        // save_set.
        items = host.ReadItems().ToList();
        profile.Model = host.ModelName;
        profile.ModelKey = host.ModelKey;
        // Builds the first plan, so State() has jobs and a summary before any command arrives.
        Replan();
    }

    public IStudioShell? Shell { get; set; }
    public IReadOnlyList<ExportItem> Items => items;
    public ExportProfile Profile => profile;
    public IReadOnlyList<ExportResult> Results => results;
    /// <summary>Raised by the page's toggle_classic_wpf.</summary>
    public event Action? ClassicViewRequested;

    public string StateJson() => ZalvovioStudioHtml.SerializeJson(State());

    /// <summary>One JSON message from the page.</summary>
    public void Handle(string raw)
    {
        // A message that comes back null gets no reply.
        var message = ZalvovioStudioHtml.DeserializeMessage(raw);
        if (message == null) return;
        // Handled even while busy, because DoEvents delivers it in the middle of an export. The
        // flag is set only while an export runs, and this message gets no state reply.
        if (message.cmd == "cancel_export") { cancelRequested = busy; return; }
        // Other page messages that arrive while an export pumps the UI thread are dropped.
        if (busy) return;
        string? toast;
        // Any exception from a command, including AccessControl's ArgumentException messages,
        // becomes the toast. The state is sent in both cases.
        try { toast = Dispatch(message); }
        catch (Exception ex) { toast = "⚠️ " + ex.Message; }
        Send(toast);
    }

    /// <summary>The page's account commands, and the report that needs no sign-in.</summary>
    private static readonly HashSet<string> OpenCommands = new() { "start_trial", "firebase_login", "firebase_register", "firebase_logout", "submit_error_report" };

    /// <summary>
    /// Reads the session file on every check, so a sign-in or sign-out takes effect at once.
    /// </summary>
    private bool Authorized => AccessControl.IsAuthorized(AccessControl.LoadSession(), clock(), out _);

    private string? Dispatch(StudioWebMessage message)
    {
        // The account commands and the report skip this gate, so a signed-out user can still get
        // access.
        if (!OpenCommands.Contains(message.cmd) && !Authorized)
            return "🔒 Devam etmek için lütfen hesabınızla giriş yapın veya deneme sürümünü başlatın.";
        switch (message.cmd)
        {
            case "start_trial":
                // The toast quotes the export limit stored on the new trial session.
                var trial = AccessControl.StartTrial(message.email ?? "", message.kvkkConsent, message.commercialConsent, clock());
                Replan();
                return "🎁 7 günlük deneme sürümü başladı (tek seferde en fazla " + trial.maxExports + " pafta / görünüş).";
            case "firebase_login":
            case "firebase_register":
                // Which of the two commands arrived decides between sign-up and sign-in.
                var signedIn = AccessControl.SignIn(message.email ?? "", message.password ?? "", message.cmd == "firebase_register", clock());
                Replan();
                return "✓ Giriş başarılı: " + signedIn.email;
            case "firebase_logout":
                // Sign-out neither replans nor closes the assistant; the next gated command is
                // simply refused.
                AccessControl.SignOut();
                return "Oturum kapatıldı.";
            case "submit_error_report":
                // The current session, or null when signed out, only decides the reported user.
                // The page's stackTrace is sent as the context.
                AccessControl.SubmitReport(AccessControl.LoadSession(), message.message ?? "", message.stackTrace ?? "", clock());
                return "🚀 Bildiriminiz teknik ekibe iletildi. Teşekkürler!";
            case "cloud_save_profile":
                // The page's latest profile is taken first, so the cloud copy matches what the
                // user sees.
                if (message.profile != null) SyncProfile(message.profile);
                AccessControl.SaveCloudProfile(ProAccount(), profile, clock());
                return "☁️ Profil buluta yedeklendi.";
            case "cloud_load_profile":
                SyncProfile(AccessControl.LoadCloudProfile(ProAccount()));
                return "☁️ Profil buluttan yüklendi.";
            case "set_step":
                // Stored only so State() can echo it back.
                step = message.step;
                return null;
            case "refresh_items":
                Refresh();
                return "🔄 Proje yenilendi: " + items.Count + " pafta / görünüş.";
            case "sync_profile":
                SyncProfile(message.profile);
                return null;
            case "select_parameter":
                SelectParameter(message.parameter);
                return null;
            case "save_set":
                // Items join the set by id. Refresh then rereads the items from the host, keeping
                // the selection.
                var ids = new HashSet<long>(message.selectedIds ?? new List<long>());
                host.SaveSet(message.name ?? "", items.Where(i => ids.Contains(i.Id)).ToList());
                Refresh();
                return "📋 \"" + message.name + "\" pafta seti kaydedildi.";
            case "run_export":
                return RunExport(message.profile);
            case "save_profile":
                // A missing shell behaves like a cancelled dialog.
                var savePath = Shell?.PickSaveFile("Profili Kaydet", "Press Profili.json");
                if (savePath == null) return null;
                ProfileStore.Save(savePath, profile);
                return "💾 Profil kaydedildi: " + savePath;
            case "load_profile":
                var openPath = Shell?.PickOpenFile("Profil Aç");
                if (openPath == null) return null;
                SyncProfile(ProfileStore.Load(openPath));
                return "📂 Profil yüklendi: " + Path.GetFileName(openPath);
            case "browse_folder":
                var folder = Shell?.PickFolder(profile.OutputFolder);
                if (folder != null) profile.OutputFolder = folder;
                return null;
            case "open_folder":
                if (string.IsNullOrWhiteSpace(profile.OutputFolder) || !Directory.Exists(profile.OutputFolder))
                    return "📁 Çıktı klasörü bulunamadı. Önce bir klasör seçin.";
                Shell?.OpenFolder(profile.OutputFolder);
                return null;
            case "assistant":
                return ToggleAssistant();
            case "toggle_classic_wpf":
                // The controller only raises the event; whoever subscribes handles the switch.
                ClassicViewRequested?.Invoke();
                return null;
            default:
                return "Bilinmeyen komut: " + message.cmd;
        }
    }

    /// <summary>
    /// Switches the local assistant connection on (a session over the host, served on a named pipe)
    /// or off. A pipe that can't start leaves the session for a second press to close.
    /// </summary>
    private string ToggleAssistant()
    {
        if (assistant != null)
        {
            CloseAssistant();
            return "Asistan bağlantısı kapatıldı.";
        }
        // The review is posted rather than run inline, so the dialog opens after the pipe handler
        // has returned.
        assistant = new AssistantSession(host) { ReviewRequested = plan => Shell?.Post(() => ReviewPlan(plan)) };
        pipe = new AssistantPipeServer(HandleAssistantRequest);
        // A dropped connection is handled on the UI thread: the assistant is shut down and the
        // reason shown as a toast.
        pipe.ConnectionFailed += reason => Shell?.Post(() => { CloseAssistant(); Send("⚠️ " + reason); });
        // On a failed start, the pipe is disposed but assistant stays set. The next assistant
        // press therefore closes it and reports the connection closed.
        try { pipe.Start(); }
        catch (Exception ex)
        {
            pipe.Dispose();
            pipe = null;
            return "⚠️ Asistan için yerel bağlantı açılamadı: " + ex.Message;
        }
        return "🤖 Yerel asistan bağlantısı açık. Asistanın planları yalnızca sizin onayınızla uygulanır; dışa aktarma sizin adımınızdır.";
    }

    private void CloseAssistant()
    {
        // The pipe is disposed first, so no new requests arrive, and then the session is cleared
        // and dropped.
        pipe?.Dispose();
        pipe = null;
        assistant?.Clear();
        assistant = null;
    }

    /// <summary>The pipe's handler: each request runs on the UI thread, in Revit's API context.</summary>
    public Task<AssistantResult> HandleAssistantRequest(AssistantRequest request, CancellationToken token)
    {
        // Completed from the UI thread, while the pipe side awaits the task.
        var done = new TaskCompletionSource<AssistantResult>();
        // A cancelled request completes as cancelled at once. If Run finishes later, its TrySet
        // call does nothing, because the task is already done.
        token.Register(() => done.TrySetCanceled());
        void Run()
        {
            try
            {
                // Checked when the posted work runs, not when it was queued. A close or an export
                // that started in between refuses the request with these codes.
                if (assistant == null) throw new InvalidOperationException("CONNECTION_CLOSED");
                if (busy) throw new InvalidOperationException("EXPORT_IN_PROGRESS");
                done.TrySetResult(assistant.Execute(request.command, request.args));
            }
            catch (Exception ex) { done.TrySetException(ex); }
        }
        // Run executes only through the shell's Post.
        Shell?.Post(Run);
        return done.Task;
    }

    /// <summary>
    /// A staged plan, shown for review once the handler has returned: applying it sets the naming,
    /// formats, combined PDF and selection; nothing is exported.
    /// </summary>
    private void ReviewPlan(AssistantPlan plan)
    {
        // The connection may have closed between staging and this posted call; the plan is then
        // dropped without a toast.
        if (assistant == null) return;
        string toast;
        try
        {
            // Lists at most 20 jobs and then an ellipsis, so 25 jobs show 20 lines and "…".
            var text = "Asistan " + plan.Jobs.Count + " işlik bir dışa aktarma planı öneriyor:" + Environment.NewLine
                + string.Join(Environment.NewLine, plan.Jobs.Take(20).Select(j => "• " + j.format + " — " + j.name + " (" + j.source + ")"))
                + (plan.Jobs.Count > 20 ? Environment.NewLine + "…" : "") + Environment.NewLine + Environment.NewLine
                + "Seçim ve adlandırma bu plana göre ayarlansın mı? Hiçbir dosya dışa aktarılmaz.";
            // A missing shell counts as a refusal.
            bool apply = Shell?.Ask("Asistan planını incele", text) == true;
            // The session is told the answer, in both cases, before anything changes here.
            assistant.Review(plan.Id, apply);
            if (apply)
            {
                // Only template, formats and combined-PDF settings come from the plan; the output
                // folder and the rest of the profile stay.
                profile.Template = plan.Profile.Template;
                profile.Formats = plan.Profile.Formats.ToList();
                profile.CombinePdf = plan.Profile.CombinePdf;
                profile.CombinedName = plan.Profile.CombinedName;
                // Items are matched through AssistantJson.Key of their SelectionIdentity, and
                // every item not in the plan is deselected.
                foreach (var item in items) item.Selected = plan.SelectedKeys.Contains(AssistantJson.Key(item.SelectionIdentity));
                Replan();
                toast = "🤖 Asistan planı uygulandı: seçim ve adlandırma ayarlandı. Hiçbir dosya dışa aktarılmadı; dışa aktarmak için Dışa Aktar'a basın.";
            }
            else toast = "Asistan planı reddedildi; hiçbir şey değişmedi.";
        }
        catch (Exception ex) { toast = "⚠️ " + ex.Message; }
        Send(toast);
    }

    /// <summary>Cloud profiles belong to a licensed account, not to a trial.</summary>
    private FirebaseSessionInfo ProAccount()
    {
        var session = AccessControl.LoadSession();
        // No session, or a trial, is refused with a message the page shows. RequireAccount later
        // also checks the token and uid.
        return session != null && !session.isTrial ? session : throw new ArgumentException("Bulut profil yedekleme yalnızca Pro Sürümde kullanılabilir.");
    }

    /// <summary>Takes the page's profile and selection, and plans again.</summary>
    private void SyncProfile(ExportProfile? page)
    {
        if (page != null)
        {
            // The page's copy can't change the model it belongs to, so the model name and key are
            // reset from the host.
            page.Model = host.ModelName;
            page.ModelKey = host.ModelKey;
            // The page's object replaces the profile outright, so nothing from the old profile
            // carries over.
            profile = page;
            // Selection follows the page's SelectedIds by item id, and a null list deselects every
            // item.
            var ids = new HashSet<long>(page.SelectedIds ?? new List<long>());
            foreach (var item in items) item.Selected = ids.Contains(item.Id);
        }
        // A null page still replans with the current profile.
        Replan();
    }

    /// <summary>
    /// Every change of selection or profile ends here: the profile's SelectedIds, file-name previews,
    /// the planned jobs and the smart prewarm's combination.
    /// </summary>
    private void Replan()
    {
        // SelectedIds is rebuilt from the items first, so the profile always matches the item
        // flags.
        profile.SelectedIds = items.Where(i => i.Selected).Select(i => i.Id).ToList();
        try
        {
            // Each custom parameter in the name template is loaded once, ignoring case, before any
            // name is rendered.
            foreach (var token in Naming.ExtractCustomTokens(profile.Template).Distinct(StringComparer.OrdinalIgnoreCase))
                host.EnsureParametersLoaded(items, token);
            foreach (var item in items)
            {
                // A template that can't render for one item gives that item an empty name instead
                // of failing the whole plan.
                try { item.FileName = Naming.Render(item, profile); }
                catch (ArgumentException) { item.FileName = ""; }
            }
            jobs = ExportPlanner.Build(items, profile);
            planSummary = jobs.Count + " iş • " + items.Count(i => i.Selected) + " pafta / görünüş • " + string.Join(", ", profile.Formats.Distinct());
        }
        catch (Exception ex)
        {
            // Any other failure clears the plan and puts its message in the summary, which
            // RunExport returns when it finds no jobs.
            jobs = new List<ExportJob>();
            planSummary = "⚠️ " + ex.Message;
        }
        // Joins the prewarm key of each selected sheet; views never take part. The key is empty
        // unless smart prewarm is on and PDF is among the formats.
        var key = profile.SmartPrewarm && profile.Formats.Contains("PDF")
            ? string.Join(";", items.Where(i => i.Selected && i.Kind == "Sheet").Select(i => ExportPlanner.ComputePrewarmKey(i, profile)))
            : "";
        // Only a change of key drops the host's prewarm cache and restarts the 5-second wait. An
        // edit that leaves the key equal keeps the prepared PDFs.
        if (key == prewarmKey) return;
        host.ClearPrewarmCache();
        prewarmKey = key;
        prewarmed = false;
        prewarmStatus = "";
        combinationSince = clock();
    }

    /// <summary>
    /// Called on the UI thread when it is idle: once the selection and profile have stayed the same
    /// for 5 seconds, the selected sheets are pre-rendered to PDF.
    /// </summary>
    public void OnIdle()
    {
        // The cheap checks run before Authorized, which reads the session file. An empty key means
        // prewarm is off or no sheet is selected.
        if (busy || prewarmed || prewarmKey.Length == 0 || clock() - combinationSince < TimeSpan.FromSeconds(5) || !Authorized) return;
        // Set before rendering, so a combination is tried once even if some sheets fail; only a
        // new key from Replan resets it.
        prewarmed = true;
        var sheets = items.Where(i => i.Selected && i.Kind == "Sheet").ToList();
        // Counts the sheets the host reports as ready, for example 4 of 5.
        int ready = sheets.Count(i => host.TryPrewarmSheetPdf(i, profile));
        prewarmStatus = "⚡ Akıllı ön-hazırlık: " + ready + " / " + sheets.Count + " pafta PDF olarak hazır.";
        // A state push with no toast, so the page shows the new status.
        Send(null);
    }

    private void Refresh()
    {
        // Selection survives the reread through SelectionIdentity rather than id.
        var selected = new HashSet<string>(items.Where(i => i.Selected).Select(i => i.SelectionIdentity));
        items = host.ReadItems().ToList();
        foreach (var item in items) item.Selected = selected.Contains(item.SelectionIdentity);
        // Parameter values live on the item objects, which were just replaced, so the chosen
        // column is loaded again.
        if (parameter != "—") SelectParameter(parameter);
        Replan();
    }

    private void SelectParameter(string? name)
    {
        // Null or blank means no column and is stored as "—".
        parameter = string.IsNullOrWhiteSpace(name) ? "—" : name!;
        if (parameter != "—") host.EnsureParametersLoaded(items, parameter);
        foreach (var item in items)
            item.ParameterValue = parameter != "—" && item.Parameters.TryGetValue(parameter, out var value) ? value : "";
    }

    /// <summary>
    /// Exports the plan job by job into the output folder and each job's subfolder; a failed job is
    /// recorded and the rest go on, and cancel_export stops before the next job.
    /// </summary>
    private string RunExport(ExportProfile? page)
    {
        // Takes the page's current profile and selection and replans, so the jobs exported are the
        // ones just built.
        SyncProfile(page);
        if (string.IsNullOrWhiteSpace(profile.OutputFolder)) return "📁 Dışa aktarmadan önce bir çıktı klasörü seçin.";
        // Replan has just built the plan; when it couldn't, planSummary holds the reason.
        var plan = jobs;
        // No jobs: the summary is returned, holding either the count line or the planning error.
        if (plan.Count == 0) return planSummary;
        // From here, busy holds back page commands and assistant requests. results restarts empty,
        // so WriteDelivery sees only this run.
        busy = true;
        cancelRequested = false;
        results = new List<ExportResult>();
        try
        {
            // The cancel flag is read only between jobs, so a running job is always finished
            // first.
            for (int i = 0; i < plan.Count && !cancelRequested; i++)
            {
                var job = plan[i];
                // The for loop's i is one variable shared by every iteration, so the callback gets
                // its own copy of the index.
                int index = i;
                Progress(i, plan.Count, "🖨️ [" + (i + 1) + "/" + plan.Count + "] " + job.Format + " • " + job.Name);
                try
                {
                    // Each job writes into its rendered subfolder below the output folder, which
                    // is created when missing.
                    var folder = Path.Combine(profile.OutputFolder, Naming.RenderSubfolder(job, profile));
                    Directory.CreateDirectory(folder);
                    // DoEvents in the progress callback lets a cancel_export in during a long job.
                    results.Add(host.Export(job, profile, folder, (current, total, text) => { Progress(index, plan.Count, text); Shell?.DoEvents(); }));
                }
                catch (Exception ex)
                {
                    // A failure becomes a result with no files and Success false. Later jobs still
                    // run, and the transmittal's rows stay paired with their jobs by index.
                    results.Add(new ExportResult(job.Source, job.Format, job.Name, false, ex.Message, new string[0], 0));
                }
                Shell?.DoEvents();
            }
        }
        finally { busy = false; }
        // Counts over results, which can be fewer than the plan after a cancel.
        int done = results.Count(r => r.Success), failed = results.Count - done;
        var firstFailure = results.FirstOrDefault(r => !r.Success);
        // A cancel takes precedence over failures in the message, and the failure message names
        // only the first failed job.
        statusText = cancelRequested
            ? "⏹ Dışa aktarma durduruldu: " + done + " / " + plan.Count + " iş tamamlandı."
            : failed > 0
                ? "⚠️ " + done + " / " + plan.Count + " iş tamamlandı, " + failed + " iş başarısız (" + firstFailure!.Name + ": " + firstFailure.Detail + ")."
                : "✓ " + done + " iş tamamlandı → " + profile.OutputFolder;
        statusText += WriteDelivery(plan);
        // The open-folder button is enabled only when at least one job succeeded.
        canOpenFolder = done > 0;
        prewarmStatus = "";
        progressCurrent = progressTotal = 0;
        return statusText;
    }

    /// <summary>
    /// After an export: the transmittal (.xlsx + .html) when GenerateTransmittal, and one ZIP of the
    /// produced files and the transmittal when CreateZipArchive and the export was not stopped.
    /// </summary>
    private string WriteDelivery(IReadOnlyList<ExportJob> plan)
    {
        // With no results, there is nothing to deliver.
        if (results.Count == 0) return "";
        // Local time names the delivery files and dates the transmittal, unlike the UTC clock used
        // for licences.
        var now = DateTime.Now;
        var written = new List<string>();
        var notes = "";
        // A failure here is added to the notes instead of thrown, since the export itself has
        // already happened.
        try
        {
            if (profile.GenerateTransmittal)
            {
                // Written into the output folder itself, not a job subfolder; the paths are kept
                // for the ZIP.
                written.AddRange(Reports.WriteTransmittal(profile.OutputFolder, host.ModelName, now, plan, results));
                notes += " • Teslim tutanağı: " + string.Join(", ", written.Select(Path.GetFileName));
            }
            // A stopped export still gets a transmittal that marks the unrun jobs, but no ZIP.
            if (profile.CreateZipArchive && !cancelRequested)
            {
                var zip = Path.Combine(profile.OutputFolder, Naming.Safe(host.ModelName + " Teslim Paketi " + now.ToString("yyyy-MM-dd HHmmss")) + ".zip");
                // The ZIP holds every produced file plus the transmittal, each named relative to
                // the output folder.
                Reports.WriteZip(zip, profile.OutputFolder, results.SelectMany(r => r.Files).Concat(written));
                notes += " • ZIP: " + Path.GetFileName(zip);
            }
        }
        catch (Exception ex) { notes += " • ⚠️ Teslim dosyaları yazılamadı: " + ex.Message; }
        return notes;
    }

    /// <summary>
    /// Updates the fields State() reports and pushes a light progress call instead of the whole
    /// state.
    /// </summary>
    private void Progress(int current, int total, string text)
    {
        progressCurrent = current;
        progressTotal = total;
        statusText = text;
        // The text is serialized as a JSON string, so quotes and line breaks in job names become a
        // valid script literal.
        Shell?.ExecuteScript("window.onZalvovioProgress(" + current + ", " + total + ", " + ZalvovioStudioHtml.SerializeJson(text) + ");");
    }

    /// <summary>Redraws the page with the current state, and a toast when there is one.</summary>
    private void Send(string? toast)
    {
        // The toast is serialized too, so a missing toast reaches the page as JSON null.
        Shell?.ExecuteScript("window.onZalvovioState(" + StateJson() + ", " + ZalvovioStudioHtml.SerializeJson(toast) + ");");
    }

    /// <summary>
    /// Built fresh on each push: engine status, parameters and setups are read again every time,
    /// and the profile object itself is sent.
    /// </summary>
    public StudioStateDto State() => new()
    {
        step = step,
        modelName = host.ModelName,
        revitVersion = host.RevitVersion,
        isPreview = host.IsPreview,
        canOpenFolder = canOpenFolder,
        engineStatus = GhostscriptEngine.GetStatusText(),
        busy = busy,
        progressCurrent = progressCurrent,
        progressTotal = progressTotal,
        items = items.Select(i => new StudioItemDto
        {
            id = i.Id, kind = i.Kind, number = i.Number, name = i.Name, revision = i.Revision, viewType = i.ViewType,
            discipline = i.Discipline, size = i.Size, isOpen = i.IsOpen, isLinked = i.IsLinked, hasWarnings = i.HasWarnings,
            warningSummary = i.WarningSummary, parameterValue = i.ParameterValue, selected = i.Selected, fileName = i.FileName,
            sets = i.Sets.ToList()
        }).ToList(),
        jobs = jobs.Select(j => new StudioJobDto { format = j.Format, subfolder = Naming.RenderSubfolder(j, profile), source = j.Source, description = j.Description, name = j.Name }).ToList(),
        planSummary = planSummary,
        statusText = statusText,
        prewarmStatus = prewarmStatus,
        availableParameters = host.AvailableParameters.ToList(),
        dwgSetups = host.DwgSetups.ToList(),
        dgnSetups = host.DgnSetups.ToList(),
        allFormats = ExportPlanner.Formats.ToList(),
        profile = profile,
        access = Access()
    };

    /// <summary>The stored licence session as the page reads it.</summary>
    private StudioAccessDto Access()
    {
        var session = AccessControl.LoadSession();
        // With no session, the page still gets the machine code to show.
        var access = new StudioAccessDto { machineCode = AccessControl.MachineCode, plan = "", expiresAt = "" };
        if (session == null) return access;
        // Authorization is recomputed with the controller's clock each time.
        access.authorized = AccessControl.IsAuthorized(session, clock(), out var days);
        access.isTrial = session.isTrial;
        // A trial reports its export limit with the same default of 5 as IsTrialSession; a licence
        // reports 0.
        access.maxExports = session.isTrial ? (session.maxExports > 0 ? session.maxExports : 5) : 0;
        // days is negative after the end, and 0 is shown instead.
        access.daysRemaining = Math.Max(0, days);
        // An account is identified by its uid, a trial by its email.
        access.identity = string.IsNullOrEmpty(session.uid) ? session.email : session.uid;
        access.email = session.email;
        access.plan = session.plan;
        access.expiresAt = session.expiresAt;
        access.projectId = session.projectId;
        return access;
    }

    /// <summary>Called when the window closes: the assistant connection goes with it.</summary>
    public void Dispose() => CloseAssistant();
}

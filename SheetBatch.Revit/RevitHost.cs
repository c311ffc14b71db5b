/*
 * Connects the Revit API to the export core. It lists the printable views and sheets of the active
 * document and of its loaded links as ExportItem records. It also reads their parameters, saves a
 * selection as a Revit sheet set, and runs exports to PDF, CAD, DWF, IFC, NWC, XML and image
 * formats. ReadItems must run before linked items are exported, because linked sheets get
 * synthetic ids that only the linkedViews map can turn back into a document and view; ResolveItem
 * then checks every item against the document it came from. A metadata snapshot of title, key, CAD
 * setups and parameter names is kept and rebuilt when DocumentChanged marks it dirty or the active
 * document switches. Single-sheet PDFs can be rendered ahead of time into a per-instance temp
 * folder that ExportPdf reuses, and any document change or Dispose empties that cache.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetBatch.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UIApp = Autodesk.Revit.UI.UIApplication;
using UIDoc = Autodesk.Revit.UI.UIDocument;

namespace SheetBatch.Revit
{
    /// <summary>
    /// Holds one UIDocument at a time. UpdateUidoc swaps it, and Dispose removes the
    /// application-level event handler that the constructor registers.
    /// </summary>
    public sealed class RevitHost : IExportHost, IDisposable
    {
        /// <summary>
        /// Replaced by UpdateUidoc; Doc always reads through it, so every member works on whichever
        /// document was set last.
        /// </summary>
        private UIDoc uiDoc;
        private Document Doc => uiDoc.Document;
        /// <summary>
        /// Filled lazily by GetProjectParameters with "Project:"-prefixed ProjectInformation
        /// values. It is set to null wherever the model may have changed, so the next read rebuilds
        /// it.
        /// </summary>
        private Dictionary<string, string> projectParameters;
        /// <summary>
        /// Null means stale; AvailableParameters then reports an empty list until
        /// RefreshMetadataSnapshot runs again.
        /// </summary>
        private List<string> availableParameters;
        private readonly Application application;
        /// <summary>
        /// These enum values are resolved by name when the type initialises. Enum.Parse throws if a
        /// name is absent from the loaded API, and type initialisation then fails.
        /// </summary>
        private static readonly BuiltInCategory TitleBlockCategory = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_TitleBlocks");
        private static readonly BuiltInParameter SheetWidthParam = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), "SHEET_WIDTH");
        private static readonly BuiltInParameter SheetHeightParam = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), "SHEET_HEIGHT");
        private static readonly BuiltInParameter SheetRevisionParam = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), "SHEET_CURRENT_REVISION");
        private static readonly IFCVersion DefaultIfcVersion = (IFCVersion)Enum.Parse(typeof(IFCVersion), "IFC2x3CV2");
        /// <summary>
        /// Compared with ViewType.ToString() case-insensitively; ReadItems skips views of any other
        /// type.
        /// </summary>
        private static readonly HashSet<string> PrintableViewTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            nameof(ViewType.DrawingSheet), nameof(ViewType.FloorPlan), nameof(ViewType.CeilingPlan),
            nameof(ViewType.EngineeringPlan), nameof(ViewType.AreaPlan), nameof(ViewType.Section),
            nameof(ViewType.Elevation), nameof(ViewType.Detail), nameof(ViewType.ThreeD),
            nameof(ViewType.DraftingView), nameof(ViewType.Rendering), nameof(ViewType.Walkthrough)
        };
        private bool disposed;
        /// <summary>
        /// Set by OnDocumentChanged and cleared by RefreshMetadataSnapshot; UpdateUidoc reads it to
        /// decide whether a same-document refresh is needed.
        /// </summary>
        private bool metadataDirty;
        private string modelName = "", modelKey = "", revitVersion = "";
        private IReadOnlyList<string> dwgSetups = [], dgnSetups = [];
        /// <summary>
        /// Maps the synthetic ids given to linked-model sheets to their link document and real view
        /// id. It is cleared on each ReadItems and on a document switch. An item read before the
        /// clear then falls back to the host document in ResolveItem, and the document-key check
        /// there rejects it when the keys differ.
        /// </summary>
        private readonly Dictionary<long, (Document Document, ElementId View)> linkedViews = new();

        /// <summary>
        /// Pre-warmed per-sheet PDF cache. Key = cache key computed by
        /// <see cref="SheetBatch.Core.ExportPlanner.ComputePrewarmKey"/>.
        /// Value = absolute path to a single-page vector PDF stored in <see cref="prewarmCacheDir"/>.
        /// </summary>
        private readonly Dictionary<string, string> prewarmedPdfCache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A fresh GUID-named folder under the temp path for each instance, so two hosts never
        /// share files. It is created only when a PDF is first cached and is deleted by
        /// ClearPrewarmCache.
        /// </summary>
        private readonly string prewarmCacheDir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "Parametrically_Press_Prewarm",
            Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Takes the application from the first document and subscribes to DocumentChanged, which
        /// fires for any document of that application, not only the one held here.
        /// </summary>
        public RevitHost(UIDoc uiDoc)
        {
            this.uiDoc = uiDoc;
            application = uiDoc.Document.Application;
            // Fills model name, key, setups and parameter names so the public properties are valid
            // as soon as construction ends.
            RefreshMetadataSnapshot();
            application.DocumentChanged += OnDocumentChanged;
        }
        /// <summary>
        /// Incremented by every DocumentChanged event and every document switch, so a caller can
        /// compare two readings to tell that its item list may be out of date.
        /// </summary>
        public long ModelRevision { get; private set; }
        /// <summary>
        /// Any edit may change sheet content, so all prewarmed PDFs are dropped. Metadata is only
        /// flagged here and rebuilt on the next UpdateUidoc or ReadItems, not inside the event.
        /// </summary>
        private void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            ModelRevision++;
            metadataDirty = true;
            ClearPrewarmCache();
            projectParameters = null;
            availableParameters = null;
        }

        /// <summary>
        /// Safe to call more than once because of the disposed flag. Removing the handler stops the
        /// application's event from keeping a reference to this instance.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            application.DocumentChanged -= OnDocumentChanged;
            disposed = true;
            ClearPrewarmCache();
        }

        /// <summary>
        /// Rejects family documents before anything changes. The UIDocument reference is replaced
        /// in every other case, but the method returns true only when it wraps a different
        /// Document.
        /// </summary>
        public bool UpdateUidoc(UIDoc latestUiDoc)
        {
            if (latestUiDoc.Document.IsFamilyDocument)
                throw new InvalidOperationException("Bir Revit projesi açın.");
            // Evaluated before uiDoc is reassigned, so Doc here is still the old document.
            var changed = !Doc.Equals(latestUiDoc.Document);
            uiDoc = latestUiDoc;
            if (changed)
            {
                ModelRevision++;
                // Synthetic linked ids belong to the previous document's links, so they must not
                // resolve against the new one.
                linkedViews.Clear();
                ClearPrewarmCache();
                projectParameters = null;
                availableParameters = null;
                RefreshMetadataSnapshot();
            }
            // Same document but edited since the last snapshot: rebuild only then, so repeated
            // calls on an unchanged model do no work.
            if (!changed && metadataDirty)
                RefreshMetadataSnapshot();
            return changed;
        }
        /// <summary>
        /// Joins the project-information unique id and the file path, so two copies of one project
        /// saved at different paths get different keys. ReadItems stamps it on items, and
        /// ResolveItem and Export compare against it.
        /// </summary>
        private static string DocumentKey(Document document) => document.ProjectInformation.UniqueId + "|" + document.PathName;
        public string ModelName => modelName;
        public string ModelKey => modelKey;
        public string RevitVersion => revitVersion;
        public bool IsPreview => false;
        public IReadOnlyList<string> DwgSetups => dwgSetups;
        public IReadOnlyList<string> DgnSetups => dgnSetups;
        /// <summary>
        /// Returns an empty list rather than null while the cache is invalidated.
        /// </summary>
        public IReadOnlyList<string> AvailableParameters => availableParameters ?? [];
        /// <summary>
        /// Project parameter names, with their "Project:" prefix, are merged with the parameter
        /// names of one sample sheet. The HashSet removes case-insensitive duplicates and the
        /// result is sorted with the same comparer.
        /// </summary>
        private void RefreshMetadataSnapshot()
        {
            modelName = Doc.Title;
            modelKey = DocumentKey(Doc);
            // Falls back to a fixed version string when the application reports a blank one.
            revitVersion = string.IsNullOrWhiteSpace(Doc.Application.VersionNumber) ? "2026" : Doc.Application.VersionNumber;
            dwgSetups = DWGExportOptions.GetPredefinedSetupNames(Doc).ToList();
            dgnSetups = DGNExportOptions.GetPredefinedSetupNames(Doc).ToList();
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in GetProjectParameters().Keys) all.Add(key);
            // Collect user-defined and instance parameters from the first non-template sheet.
            var sampleSheet = new FilteredElementCollector(Doc)
                .OfClass(typeof(ViewSheet))
                .WhereElementIsNotElementType()
                .Cast<ViewSheet>()
                .FirstOrDefault(s => !s.IsTemplate && !s.IsPlaceholder);
            // With no eligible sheet, the list holds only the project parameters.
            if (sampleSheet != null)
            {
                foreach (Parameter p in sampleSheet.Parameters)
                {
                    if (p.Definition != null && !string.IsNullOrWhiteSpace(p.Definition.Name))
                        all.Add(p.Definition.Name);
                }
            }
            availableParameters = all.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            metadataDirty = false;
        }
        /// <summary>
        /// Reads ProjectInformation on first use and reuses the result until something sets the
        /// field back to null.
        /// </summary>
        private Dictionary<string, string> GetProjectParameters() =>
            projectParameters ??= ReadParameters(Doc.ProjectInformation, "Project:");
        private static bool IsPrintableViewType(ViewType viewType) => PrintableViewTypes.Contains(viewType.ToString());

        /// <summary>Dispose the cached temporary PDFs and remove the cache directory.</summary>
        public void ClearPrewarmCache()
        {
            // The map is emptied before deletion, so no entry points at a removed file even when
            // the directory cannot be deleted, for example because a file is locked.
            prewarmedPdfCache.Clear();
            try
            {
                if (System.IO.Directory.Exists(prewarmCacheDir))
                    System.IO.Directory.Delete(prewarmCacheDir, recursive: true);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Rebuilds the item list from scratch. It refreshes the metadata, builds lookups for open
        /// views, sheet-set membership and title-block sizes, then emits host views, then linked
        /// sheets, and sorts them. linkedViews is repopulated as a side effect, which later exports
        /// of linked items depend on.
        /// </summary>
        public IReadOnlyList<ExportItem> ReadItems()
        {
            linkedViews.Clear();
            projectParameters = null;
            availableParameters = null;   // force refresh so new project params appear
            RefreshMetadataSnapshot();
            // Ids of views that currently have an open window, used to set IsOpen.
            var openIds = new HashSet<long>(uiDoc.GetOpenUIViews().Select(v => ElementIdCompat.GetValue(v.ViewId)));
            var sheetSets = new FilteredElementCollector(Doc).OfClass(typeof(ViewSheetSet)).WhereElementIsNotElementType().Cast<ViewSheetSet>().ToList();
            var sets = new Dictionary<long, List<string>>();
            // Inverts the sheet sets into a map from view id to the names of every set containing
            // that view, in collector order. A view in no set gets an empty list later.
            foreach (var set in sheetSets) { foreach (View view in set.Views) { long id = ElementIdCompat.GetValue(view.Id); if (!sets.TryGetValue(id, out var names)) sets[id] = names = []; names.Add(set.Name); } }
            var dimensions = new Dictionary<long, (double Width, double Height, string Size)>();
            // Title blocks are keyed by their owner sheet. The first one found for a sheet wins,
            // and later title blocks on the same sheet are ignored.
            foreach (Element titleBlock in new FilteredElementCollector(Doc).OfCategory(TitleBlockCategory).WhereElementIsNotElementType())
            {
                long owner = ElementIdCompat.GetValue(titleBlock.OwnerViewId);
                // Non-positive owner ids mean the element is not owned by a view.
                if (owner <= 0 || dimensions.ContainsKey(owner)) continue;
                double width = titleBlock.get_Parameter(SheetWidthParam)?.AsDouble() ?? 0;
                double height = titleBlock.get_Parameter(SheetHeightParam)?.AsDouble() ?? 0;
                if (width <= 0 || height <= 0) continue;
                // Revit stores lengths in feet, so multiplying by 304.8 gives millimetres. For
                // example, 2.7559 ft × 1.9488 ft rounds to 840 and 594, and the label becomes "840
                // × 594 mm".
                double widthMm = Math.Round(width * 304.8);
                double heightMm = Math.Round(height * 304.8);
                dimensions[owner] = (widthMm, heightMm, $"{widthMm:0} × {heightMm:0} mm");
            }
            var items = new List<ExportItem>();
            var views = new FilteredElementCollector(Doc).OfClass(typeof(View)).WhereElementIsNotElementType().Cast<View>().ToList();
            foreach (var view in views)
            {
                // Templates and unlisted view types are dropped. Sheets then only need to be real,
                // not placeholders, while other views must also report CanBePrinted.
                if (view.IsTemplate || !IsPrintableViewType(view.ViewType)) continue;
                if (view is ViewSheet printSheet)
                {
                    if (printSheet.IsPlaceholder) continue;
                }
                else if (!view.CanBePrinted) continue;
                long id = ElementIdCompat.GetValue(view.Id);
                string num = (view as ViewSheet)?.SheetNumber ?? "";
                string rev = (view as ViewSheet)?.get_Parameter(SheetRevisionParam)?.AsString() ?? "";
                // Sheets get a fixed label; every other view uses its enum name, which
                // InferDiscipline also receives.
                string printType = view is ViewSheet ? "Pafta" : view.ViewType.ToString();
                var sizeInfo = dimensions.TryGetValue(id, out var dim) ? dim : (Width: 0.0, Height: 0.0, Size: "");
                var warnings = new List<string>();
                if (view is ViewSheet vs)
                {
                    // Any failure reading placed views is swallowed so that one bad sheet cannot
                    // abort the whole read.
                    try { if (vs.GetAllPlacedViews().Count == 0) warnings.Add("Boş pafta (görünüm yok)"); } catch { }
                    // A sheet has no size entry when it has no title block or its title block
                    // reported a non-positive width or height.
                    if (!dimensions.ContainsKey(id)) warnings.Add("Antet (TitleBlock) tanımsız");
                    if (string.IsNullOrWhiteSpace(rev)) warnings.Add("Revizyon boş");
                }
                else
                {
                    try
                    {
                        // 3D views are exempt from the crop-box warning; errors reading the
                        // property are ignored.
                        if (view.CropBoxVisible && view is not View3D) warnings.Add("Kesim çerçevesi (Crop) açık");
                    }
                    catch { }
                }
                // Host items store the document key of Doc, which ResolveItem later compares
                // against.
                items.Add(new ExportItem { Id = id, UniqueId = view.UniqueId, SourceDocumentKey = DocumentKey(Doc), Number = num, Name = view.Name,
                    Model = ModelName, Kind = view is ViewSheet ? "Sheet" : "View", ViewType = printType,
                    Discipline = ExportItem.InferDiscipline(num, view.Name, printType),
                    Revision = rev, IsOpen = openIds.Contains(id),
                    Is3D = view is View3D, IsLinked = false,
                    WidthMm = sizeInfo.Width,
                    HeightMm = sizeInfo.Height,
                    Size = sizeInfo.Size,
                    Warnings = warnings,
                    Sets = sets.TryGetValue(id, out var names) ? names : [] });
            }
            // Linked ids are pre-incremented from this base, so the first linked sheet gets
            // 900,000,001. Each one is recorded in linkedViews so that ResolveItem can find its
            // real document.
            long linkedId = 900_000_000;
            try
            {
                var links = new FilteredElementCollector(Doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType().Cast<RevitLinkInstance>().ToList();
                // A link placed several times shares one Document, so the visited set adds its
                // sheets only once.
                var visited = new HashSet<Document>();
                foreach (var link in links)
                {
                    var linkDoc = link.GetLinkDocument();
                    // Unloaded links return no document and are skipped.
                    if (linkDoc == null || !visited.Add(linkDoc)) continue;
                    string modelTitle = linkDoc.Title + " (Bağlı Model)";
                    var sheetsInLink = new FilteredElementCollector(linkDoc).OfClass(typeof(ViewSheet)).WhereElementIsNotElementType().Cast<ViewSheet>();
                    foreach (var vs in sheetsInLink)
                    {
                        if (vs.IsTemplate || vs.IsPlaceholder) continue;
                        long vId = ++linkedId;
                        linkedViews[vId] = (linkDoc, vs.Id);
                        string numStr = vs.SheetNumber ?? "";
                        string revStr = vs.get_Parameter(SheetRevisionParam)?.AsString() ?? "";
                        // Linked sheets get fixed size and set labels and no warnings; their title
                        // blocks are not measured.
                        items.Add(new ExportItem {
                            Id = vId, UniqueId = vs.UniqueId, SourceDocumentKey = DocumentKey(linkDoc),
                            Number = numStr, Name = vs.Name,
                            Model = modelTitle, Kind = "Sheet", ViewType = "Pafta (Bağlı)",
                            Discipline = ExportItem.InferDiscipline(numStr, vs.Name, "Pafta"),
                            Revision = revStr, IsOpen = false, Is3D = false, IsLinked = true, Size = "A1 (Bağlı)", Sets = ["Bağlı Modeller"] });
                    }
                }
            } catch { }
            // Host items come first because false sorts before true, then items are ordered by
            // number and then by name, ignoring case.
            return items.OrderBy(x => x.IsLinked).ThenBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Picks the link document and real view id for synthetic ids, and the host document for
        /// all other ids. It throws when the stored document key differs, when the id no longer
        /// names a View, or when that view's UniqueId differs, which catches items that belong to
        /// another document or whose id now points elsewhere.
        /// </summary>
        private (Document doc, ElementId viewId) ResolveItem(ExportItem item)
        {
            (Document doc, ElementId viewId) = linkedViews.TryGetValue(item.Id, out var linked)
                ? (linked.Document, linked.View)
                : (Doc, ElementIdCompat.Create(item.Id));
            if (item.SourceDocumentKey != DocumentKey(doc) || doc.GetElement(viewId) is not View view || view.UniqueId != item.UniqueId)
            { throw new InvalidOperationException("Pafta seçimi bu belgeye ait değil veya güncelliğini yitirmiş. Projeyi yenileyip yeniden seçin."); }
            return (doc, viewId);
        }

        /// <summary>
        /// Every item is resolved first, so a stale item throws even if its parameters are already
        /// loaded. With specificParameter, only that one value is filled and ParametersLoaded stays
        /// false, so a later full load still runs. Without it, element values are copied and then
        /// project values, and the item is marked loaded.
        /// </summary>
        public void EnsureParametersLoaded(IEnumerable<ExportItem> items, string specificParameter = null)
        {
            foreach (var item in items)
            {
                var resolved = ResolveItem(item);
                if (!item.ParametersLoaded)
                {
                    var el = resolved.doc.GetElement(resolved.viewId);
                    // Read fresh for each item rather than through the cached project parameters,
                    // because linked items use their own document's project information.
                    var projParams = ReadParameters(resolved.doc.ProjectInformation, "Project:");
                    if (!string.IsNullOrWhiteSpace(specificParameter))
                    {
                        // Project keys carry the "Project:" prefix, so only a prefixed name
                        // matches here; any other name falls through to an element lookup.
                        if (projParams.TryGetValue(specificParameter, out string projVal))
                        {
                            item.Parameters[specificParameter] = projVal;
                        }
                        else
                        {
                            var p = el.LookupParameter(specificParameter);
                            // Non-string parameters use the formatted display value, and null
                            // becomes "". A name found in neither place leaves the dictionary
                            // unchanged.
                            if (p != null) item.Parameters[specificParameter] = p.StorageType != StorageType.String ? p.AsValueString() ?? "" : p.AsString() ?? "";
                        }
                    }
                    else
                    {
                        foreach (var kv in ReadParameters(el)) item.Parameters[kv.Key] = kv.Value;
                        // Written last, but the prefix keeps these keys distinct from element
                        // parameter names.
                        foreach (var kv in projParams) item.Parameters[kv.Key] = kv.Value;
                        item.ParametersLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// The first parameter with a given prefixed name wins, compared case-insensitively. String
        /// parameters give their raw text, others their formatted value string, and nulls become
        /// "".
        /// </summary>
        private static Dictionary<string, string> ReadParameters(Element element, string prefix = "")
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in element.Parameters)
            {
                if (p.Definition == null || string.IsNullOrWhiteSpace(p.Definition.Name)) continue;
                string key = prefix + p.Definition.Name;
                if (!result.ContainsKey(key))
                    result.Add(key, p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "");
            }
            return result;
        }

        /// <summary>
        /// Rejects a name that matches any existing set case-insensitively, and rejects linked
        /// items because the set belongs to the host model. The ViewSet is filled before the
        /// transaction opens, so a resolution failure leaves the model untouched.
        /// </summary>
        public void SaveSet(string name, IReadOnlyList<ExportItem> items)
        {
            if (new FilteredElementCollector(Doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Bu adla bir seçim kümesi zaten var. Yeni bir ad kullanın.");
            var set = new ViewSet();
            foreach (var item in items)
            {
                var resolved = ResolveItem(item);
                if (!resolved.doc.Equals(Doc))
                    throw new ArgumentException("Bağlı model paftaları ana modelin pafta kümesine kaydedilemez.");
                set.Insert(resolved.doc.GetElement(resolved.viewId) as View);
            }
            var manager = Doc.PrintManager;
            // The print range is switched to Select for the save and put back in finally, whatever
            // the outcome.
            var previousRange = manager.PrintRange;
            try
            {
                manager.PrintRange = PrintRange.Select;
                using var transaction = new Transaction(Doc, "SheetBatch: seçim kümesi kaydet");
                transaction.Start();
                manager.ViewSheetSetting.CurrentViewSheetSet.Views = set;
                // A failed SaveAs throws inside the using block, so the transaction is disposed
                // without a commit.
                if (!manager.ViewSheetSetting.SaveAs(name))
                    throw new InvalidOperationException("Revit seçim kümesini kaydedemedi.");
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Seçim kümesi işlemi tamamlanamadı.");
            }
            finally { manager.PrintRange = previousRange; }
        }

        /// <summary>
        /// Inspects a sheet's viewports for raster-heavy types (3D, rendering and walkthrough views, shaded display styles).
        /// Returns true if it contains such viewports, and sets isTooHeavyForIdlePrewarm
        /// to true if the sheet should not be pre-rendered in idle time.
        /// </summary>
        private bool HasHeavyRasterViewports(Document targetDoc, ExportItem item, out bool isTooHeavyForIdlePrewarm)
        {
            // For example, a sheet with three plan viewports is heavy but not raster, so it
            // returns false with the flag set. A sheet holding one 3D view sets both. A lone 3D
            // view passed directly also returns true.
            isTooHeavyForIdlePrewarm = false;
            if (item == null) return false;
            try
            {
                // Uses the same id mapping as ResolveItem but skips its validation.
                ElementId viewId = linkedViews.TryGetValue(item.Id, out var linked)
                    ? linked.View
                    : ElementIdCompat.Create(item.Id);
                Element element = targetDoc.GetElement(viewId);
                if (element is View3D)
                {
                    isTooHeavyForIdlePrewarm = true;
                    return true;
                }
                if (element is ViewSheet sheet)
                {
                    var placedIds = sheet.GetAllPlacedViews();
                    // More than two viewports alone makes a sheet too heavy for idle rendering.
                    if (placedIds.Count > 2) isTooHeavyForIdlePrewarm = true;

                    bool hasRaster = false;
                    foreach (var vid in placedIds)
                    {
                        if (targetDoc.GetElement(vid) is View v)
                        {
                            var type = v.ViewType;
                            if (type == ViewType.ThreeD || type == ViewType.Rendering || type == ViewType.Walkthrough)
                            {
                                isTooHeavyForIdlePrewarm = true;
                                hasRaster = true;
                            }
                            else if (type == ViewType.Section || type == ViewType.Elevation)
                            {
                                // Sections and elevations are not raster, but are too heavy for idle prewarming.
                                isTooHeavyForIdlePrewarm = true;
                            }

                            // Read the display style via reflection to stay compatible across Revit versions
                            try
                            {
                                // A missing property returns null and the display-style check is
                                // skipped.
                                var prop = v.GetType().GetProperty("DisplayStyle");
                                if (prop != null)
                                {
                                    var val = prop.GetValue(v);
                                    if (val != null)
                                    {
                                        string s = val.ToString();
                                        if (s.IndexOf("Realistic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            s.IndexOf("Rendering", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            s.IndexOf("Raytrace", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            s.IndexOf("Shading", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            isTooHeavyForIdlePrewarm = true;
                                            hasRaster = true;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    return hasRaster;
                }
            }
            catch { }
            // Exceptions end here with false, but the out flag keeps any value set before the
            // failure.
            return false;
        }
        /// <summary>
        /// Raster quality follows a two-by-two table: Compact with raster gives Low, Compact
        /// without raster gives Medium, and otherwise Medium or High. With no singleItem, the
        /// raster check returns false. Paper, colour and orientation strings go through Enum.Parse,
        /// which throws on names it does not know.
        /// </summary>
        private PDFExportOptions CreatePdfOptions(ExportProfile profile, string fileName, bool combine, bool allSheets, ExportItem singleItem = null, Document targetDoc = null)
        {
            string effectivePaper = profile.Paper, effectiveOrientation = profile.Orientation;
            // The orientation is replaced only when auto-detect is on, there is exactly one item,
            // and the profile says "Auto".
            if (profile.AutoDetectPaperSize && singleItem != null && effectiveOrientation == "Auto")
                effectiveOrientation = singleItem.DetectOrientationToken();
            bool compactQuality = string.Equals(profile.PdfQuality, "Compact", StringComparison.OrdinalIgnoreCase);
            bool hasRaster = HasHeavyRasterViewports(targetDoc ?? Doc, singleItem, out _);
            var rasterQuality = compactQuality ? (hasRaster ? RasterQualityType.Low : RasterQualityType.Medium) : (hasRaster ? RasterQualityType.Medium : RasterQualityType.High);
            var paper = (ExportPaperFormat)Enum.Parse(typeof(ExportPaperFormat), effectivePaper);
            // Zoom at 100% is used only when all items are sheets and either the paper is Default
            // or auto-detect is on; every other case fits to page.
            var options = new PDFExportOptions
            {
                Combine = combine, FileName = fileName, StopOnError = true,
                ColorDepth = (ColorDepthType)Enum.Parse(typeof(ColorDepthType), profile.PdfColor),
                PaperFormat = paper,
                PaperOrientation = (PageOrientationType)Enum.Parse(typeof(PageOrientationType), effectiveOrientation),
                AlwaysUseRaster = profile.Raster,
                RasterQuality = rasterQuality,
                ZoomType = ((paper == ExportPaperFormat.Default || profile.AutoDetectPaperSize) && allSheets) ? ZoomType.Zoom : ZoomType.FitToPage,
                HideCropBoundaries = true, HideScopeBoxes = true, HideReferencePlane = true
            };
            if (options.ZoomType == ZoomType.Zoom) options.ZoomPercentage = 100;
            // Invoked by reflection only when this overload exists in the loaded API.
            typeof(PDFExportOptions).GetMethod("SetExportInBackground", new Type[] { typeof(bool) })?.Invoke(options, new object[] { false });
            return options;
        }

        /// <summary>
        /// Pre-render a single sheet to a small.pdf in a temp directory so that the actual
        /// batch export can later skip this sheet by reading the file directly.
        /// Best effort: any failure simply leaves the cache empty for this sheet.
        /// </summary>
        public bool TryPrewarmSheetPdf(ExportItem item, ExportProfile profile)
        {
            // Only sheets are prewarmed; views return false at once.
            if (item == null || item.Kind != "Sheet") return false;
            try
            {
                var resolved = ResolveItem(item);
                // The same key function is used by ExportPdf, so a file cached here is found there
                // for the same item and profile.
                string key = ExportPlanner.ComputePrewarmKey(item, profile);

                // Already cached? No-op.
                if (prewarmedPdfCache.TryGetValue(key, out var existing)
                    && System.IO.File.Exists(existing)
                    && new System.IO.FileInfo(existing).Length > 0)
                    return true;

                var targetDoc = resolved.doc;
                ElementId viewId = linkedViews.TryGetValue(item.Id, out var linked)
                    ? linked.View
                    : ElementIdCompat.Create(item.Id);
                // An id that no longer names a view gives up quietly instead of throwing.
                if (!(targetDoc.GetElement(viewId) is View)) return false;

                // Sheets too heavy for idle prewarming are skipped.
                HasHeavyRasterViewports(targetDoc, item, out bool isHeavy);
                // Heavy sheets are skipped even when they contain no raster content.
                if (isHeavy)
                    return false;

                // Created lazily because ClearPrewarmCache deletes the whole folder.
                System.IO.Directory.CreateDirectory(prewarmCacheDir);
                // ExportPdf writes cache copies as "pw-" + key + ".pdf" too, so both paths address
                // one file per key.
                string fileName = "pw-" + key;

                var opts = CreatePdfOptions(profile, fileName, combine: true, allSheets: true, singleItem: item, targetDoc: targetDoc);
                try
                {
                    typeof(PDFExportOptions).GetMethod("SetExportInBackground", new Type[] { typeof(bool) })?.Invoke(opts, new object[] { false });
                    var ids = new List<ElementId> { viewId };
                    // A false return from Revit is treated like a missing file: nothing is cached.
                    if (!targetDoc.Export(prewarmCacheDir, ids, opts)) return false;

                    // Find the produced PDF; Revit may name it "<FileName>.pdf".
                    string produced = System.IO.Path.Combine(prewarmCacheDir, fileName + ".pdf");
                    // Only a non-empty output is recorded, so a zero-byte file is never served
                    // from the cache.
                    if (System.IO.File.Exists(produced) && new System.IO.FileInfo(produced).Length > 0)
                    {
                        prewarmedPdfCache[key] = produced;
                        return true;
                    }
                    return false;
                }
                finally
                {
                    // Options are disposed even when Export throws; the outer catch then returns
                    // false.
                    opts?.Dispose();
                }
            }
            catch
            {
                // Prewarm is a performance optimization only — never fail the caller.
                return false;
            }
        }

        /// <summary>
        /// Tries three routes in order. With more than one item and Ghostscript available, it
        /// renders sheets one by one and merges them. For a single sheet, it copies the prewarm
        /// cache. Otherwise it runs one native combined export on the first target's document.
        /// Index i pairs job.Items with targets, which Export builds from job.Items in the same
        /// order.
        /// </summary>
        private (bool Success, string Message) ExportPdf(ExportJob job, ExportProfile profile, string directory,
            List<(Document Document, ElementId Id)> targets, Action<int, int, string> onSubProgress)
        {
            var ids = targets.Select(t => t.Id).ToList();
            var targetDoc = targets[0].Document;
            // True when any target lives in a document other than the first one.
            bool crossDocument = targets.Any(t => !t.Document.Equals(targetDoc));
            bool allSheets = job.Items.All(x => x.Kind == "Sheet");
            // User preference: Ghostscript is the preferred engine when installed.
            // Falls back to Revit's native PDF engine when GS is missing or user chose "RevitNative".
            bool useGhostscript = !string.Equals(profile.PdfEngine, "RevitNative", StringComparison.OrdinalIgnoreCase)
                                  && GhostscriptEngine.FindExecutable() != null;
            bool compactQuality = string.Equals(profile.PdfQuality, "Compact", StringComparison.OrdinalIgnoreCase);

            // A native export runs on a single document, so mixed documents need the Ghostscript
            // merge.
            if (crossDocument && !useGhostscript)
                throw new InvalidOperationException("Farklı modellerin paftalarını birleştirmek için Ghostscript motorunu kullanın veya ayrı PDF seçin.");

            // Multi-sheet batches are exported sheet by sheet into a staging folder,
            // then merged by Ghostscript.
            if (job.Items.Count > 1 && useGhostscript)
            {
                // Staging lives under the output directory and is deleted in finally, including
                // after a successful merge.
                string stagingDir = System.IO.Path.Combine(directory, "_staging");
                System.IO.Directory.CreateDirectory(stagingDir);
                try
                {
                    var producedPdfs = new List<string>();
                    int cacheHits = 0;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        var item = job.Items[i];
                        // The third sheet, for example, becomes part-0003.pdf; the merge receives
                        // files in list order.
                        string partName = $"part-{(i + 1):0000}";
                        string partFile = System.IO.Path.Combine(stagingDir, partName + ".pdf");

                        // Fast path from the prewarm cache
                        string key = ExportPlanner.ComputePrewarmKey(item, profile);
                        if (prewarmedPdfCache.TryGetValue(key, out var cachedPdf)
                            && System.IO.File.Exists(cachedPdf)
                            && new System.IO.FileInfo(cachedPdf).Length > 0)
                        {
                            // The total of ids.Count + 1 reserves the last progress step for the
                            // merge.
                            onSubProgress?.Invoke(
                                i + 1,
                                ids.Count + 1,
                                $"⚡ [{i + 1}/{ids.Count}] Ön-hazırlık önbelleğinden aktarıldı: {item.Number} - {item.Name}"
                            );
                            System.IO.File.Copy(cachedPdf, partFile, overwrite: true);
                            producedPdfs.Add(partFile);
                            cacheHits++;
                            continue;
                        }

                        onSubProgress?.Invoke(
                            i + 1,
                            ids.Count + 1,
                            $"🖨️ [{i + 1}/{ids.Count}] Pafta render ediliyor: {item.Number} - {item.Name}"
                        );
                        // Declared with using var, so the options are disposed at the end of each
                        // loop iteration.
                        using var opts = CreatePdfOptions(profile, partName, combine: true, allSheets: item.Kind == "Sheet", singleItem: item, targetDoc: targets[i].Document);
                        typeof(PDFExportOptions).GetMethod("SetExportInBackground", new Type[] { typeof(bool) })?.Invoke(opts, new object[] { false });
                        var partIds = new List<ElementId> { ids[i] };
                        if (!targets[i].Document.Export(stagingDir, partIds, opts))
                            throw new InvalidOperationException($"Pafta dışa aktarılamadı: {item.Number}");
                        // Revit may report success without writing the expected file, so the file
                        // itself is checked.
                        if (!System.IO.File.Exists(partFile) || new System.IO.FileInfo(partFile).Length == 0)
                            throw new InvalidOperationException("Beklenen pafta PDF dosyası oluşturulmadı.");
                        producedPdfs.Add(partFile);

                        // Store the rendered sheet in the prewarm cache
                        try
                        {
                            // A freshly rendered part is copied into the cache so that a later
                            // export of the same sheet and profile can skip rendering.
                            System.IO.Directory.CreateDirectory(prewarmCacheDir);
                            string cachedTarget = System.IO.Path.Combine(prewarmCacheDir, "pw-" + key + ".pdf");
                            System.IO.File.Copy(partFile, cachedTarget, overwrite: true);
                            prewarmedPdfCache[key] = cachedTarget;
                        }
                        catch { /* cache fill failure never affects export */ }
                    }
                    if (onSubProgress != null)
                    {
                        onSubProgress(
                            ids.Count + 1,
                            ids.Count + 1,
                            $"⚙️ Ghostscript ile {ids.Count} pafta birleştiriliyor ve sıkıştırılıyor ({profile.PdfQuality} • Düşük CPU)…"
                        );
                    }
                    string target = System.IO.Path.Combine(directory, job.Name + ".pdf");
                    // A false result leaves the try block; staging is deleted, and control reaches
                    // the native path below.
                    if (GhostscriptEngine.MergeAndOptimize(producedPdfs, target, profile.PdfQuality, out string engine))
                    {
                        string msg = cacheHits > 0
                            ? $"Exported ({cacheHits}/{ids.Count} pre-warmed) & merged via {engine}"
                            : $"Exported & merged via {engine}";
                        return (true, msg);
                    }
                    // GS unexpectedly failed mid-flight — fall through to single-shot export below.
                }
                catch
                {
                    // Same-document batches retry through the single native export, but a mixed
                    // batch has no fallback and rethrows.
                    if (crossDocument) throw;
                    // fall through to single-shot export below
                }
                finally
                {
                    try { if (System.IO.Directory.Exists(stagingDir)) System.IO.Directory.Delete(stagingDir, recursive: true); } catch { /* best effort cleanup */ }
                }
            }
            // Reaching this point with mixed documents means the merge route was not taken or did
            // not succeed.
            if (crossDocument)
                throw new InvalidOperationException("Farklı modellerin PDF dosyaları birleştirilemedi.");
            // Cached prewarm for single-sheet export
            if (job.Items.Count == 1 && job.Items[0].Kind == "Sheet")
            {
                // Reuses the prewarmed file only when it still exists and is non-empty.
                string singleKey = ExportPlanner.ComputePrewarmKey(job.Items[0], profile);
                if (prewarmedPdfCache.TryGetValue(singleKey, out var cachedSinglePdf) && System.IO.File.Exists(cachedSinglePdf) && new System.IO.FileInfo(cachedSinglePdf).Length > 0)
                {
                    string target = System.IO.Path.Combine(directory, job.Name + ".pdf");
                    System.IO.File.Copy(cachedSinglePdf, target, overwrite: true);
                    // Re-compresses in place only when Ghostscript is in use and Compact quality
                    // was chosen; otherwise the cached copy is kept as is.
                    if (useGhostscript && compactQuality && GhostscriptEngine.MergeAndOptimize(new[] { target }, target, profile.PdfQuality, out string engine))
                    {
                        return (true, $"Pre-warmed cache + {engine}");
                    }
                    return (true, "Exported from 5s Smart Pre-Warm Cache");
                }
            }

            if (onSubProgress != null)
            {
                onSubProgress(1, 2, $"🖨️ Revit PDF render motoru çalışıyor: {job.Name}…");
            }
            // A per-item orientation and raster check apply only when the job has exactly one
            // item.
            var singleItem = job.Items.Count == 1 ? job.Items[0] : null;
            using (var options = CreatePdfOptions(profile, fileName: job.Name, combine: true, allSheets, singleItem, targetDoc))
            {
                // All ids go to one export on the first target's document; the cross-document
                // check above guarantees they share it.
                bool success = targetDoc.Export(directory, ids, options);
                string target = System.IO.Path.Combine(directory, job.Name + ".pdf");
                string engine;

                // With the Ghostscript engine and "Compact" quality, the native output
                // is re-compressed through Ghostscript.
                if (success && useGhostscript && compactQuality && System.IO.File.Exists(target))
                {
                    if (GhostscriptEngine.MergeAndOptimize(new[] { target }, target, profile.PdfQuality, out engine))
                        return (true, $"Exported & optimized via {engine}");
                }

                // The success flag comes from Revit's return value; Export checks the output file
                // again afterwards.
                return (success, success ? "Exported (Revit Native Vector PDF)" : "Revit başarılı sonuç veya beklenen çıktı dosyasını üretmedi.");
            }
        }

        /// <summary>
        /// Checks that the profile belongs to this model, resolves every item before writing
        /// anything, and requires one document for all formats except PDF. It then dispatches by
        /// format and finally confirms that a non-empty output file exists.
        /// </summary>
        public ExportResult Export(ExportJob job, ExportProfile profile, string directory,
            Action<int, int, string> onSubProgress = null)
        {
            var time = Stopwatch.StartNew();
            if (profile.ModelKey != ModelKey) throw new InvalidOperationException("Dışa aktarma profili farklı bir projeye ait.");
            // Resolving up front makes a stale selection throw before any file is produced.
            var resolvedItems = job.Items.Select(ResolveItem).ToList();
            if (resolvedItems.Count == 0) throw new ArgumentException("Dışa aktarılacak pafta yok.");
            var targetDoc = resolvedItems[0].doc;
            var ids = resolvedItems.Select(t => t.viewId).ToList();
            if (job.Format != "PDF" && resolvedItems.Any(t => !t.doc.Equals(targetDoc)))
                throw new ArgumentException("Bu biçimde her belge ayrı aktarılmalıdır.");
            bool ok; string message = "Exported";
            switch (job.Format)
            {
                case "PDF":
                    (ok, message) = ExportPdf(job, profile, directory, resolvedItems, onSubProgress); break;
                case "DWG":
                    // Uses default options when no setup is named; otherwise it loads the named
                    // predefined setup from the document.
                    using (var options = string.IsNullOrEmpty(profile.DwgSetup) ? new DWGExportOptions() : DWGExportOptions.GetPredefinedOptions(targetDoc, profile.DwgSetup))
                    {
                        options.MergedViews = profile.MergeXrefs;
                        ok = targetDoc.Export(directory, job.Name, ids, options);
                    }
                    if (profile.CleanPcpFiles)
                    {
                        // Deletes every .pcp file under the directory, including subfolders, not
                        // only those from this job; deletion errors are ignored.
                        var pcps = System.IO.Directory.GetFiles(directory, "*.pcp", System.IO.SearchOption.AllDirectories);
                        for (int i = 0; i < pcps.Length; i++)
                        {
                            try { System.IO.File.Delete(pcps[i]); } catch { }
                        }
                    }
                    break;
                case "DXF":
                    using (var options = string.IsNullOrEmpty(profile.DwgSetup) ? new DXFExportOptions() : DXFExportOptions.GetPredefinedOptions(targetDoc, profile.DwgSetup))
                        ok = targetDoc.Export(directory, job.Name, ids, options);
                    if (profile.CleanPcpFiles)
                    {
                        var pcps = System.IO.Directory.GetFiles(directory, "*.pcp", System.IO.SearchOption.AllDirectories);
                        for (int i = 0; i < pcps.Length; i++)
                        {
                            try { System.IO.File.Delete(pcps[i]); } catch { }
                        }
                    }
                    break;
                case "DGN":
                    using (var options = string.IsNullOrEmpty(profile.DgnSetup) ? new DGNExportOptions() : DGNExportOptions.GetPredefinedOptions(targetDoc, profile.DgnSetup))
                        ok = targetDoc.Export(directory, job.Name, ids, options);
                    break;
                case "DWF":
                case "DWFX":
                    // DWF and DWFX take a ViewSet rather than an id list, so the ids are converted
                    // back to views.
                    using (var views = new ViewSet())
                    {
                        foreach (var id in ids) views.Insert((View)targetDoc.GetElement(id));
                        if (job.Format == "DWF") ok = targetDoc.Export(directory, job.Name, views, new DWFExportOptions());
                        else ok = targetDoc.Export(directory, job.Name, views, new DWFXExportOptions());
                    }
                    break;
                case "IFC":
                    // The exporter runs inside a transaction that is always rolled back, so model
                    // edits made during export are discarded. Only the first view filters the IFC
                    // content.
                    using (var transaction = new Transaction(targetDoc, "SheetBatch IFC export"))
                    using (var options = new IFCExportOptions { FileVersion = DefaultIfcVersion, FilterViewId = ids[0], ExportBaseQuantities = true })
                    {
                        transaction.Start();
                        try { ok = targetDoc.Export(directory, job.Name, options); }
                        finally { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); }
                    }
                    break;
                case "NWC":
                    // ok is forced to true; the output file check at the end decides the real
                    // result.
                    if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable()) throw new InvalidOperationException("Autodesk Navisworks NWC Export Utility kurulu değil.");
                    using (var options = new NavisworksExportOptions { ExportScope = NavisworksExportScope.View, ViewId = ids[0], ExportLinks = false })
                        targetDoc.Export(directory, job.Name, options); ok = true; break;
                case "XML":
                    // XML needs every parameter, so a full load runs first and may throw on stale
                    // items.
                    EnsureParametersLoaded(job.Items);
                    Reports.WriteXml(System.IO.Path.Combine(directory, job.Name + ".xml"), job.Items, false); ok = true; break;
                default:
                    // Any format not listed here throws before anything is written.
                    ImageFileType fileType = job.Format switch
                    {
                        "PNG" => ImageFileType.PNG, "JPEG" => ImageFileType.JPEGLossless, "TIFF" => ImageFileType.TIFF,
                        "BMP" => ImageFileType.BMP, "TARGA" => ImageFileType.TARGA,
                        _ => throw new ArgumentException("Desteklenmeyen biçim.")
                    };
                    using (var options = new ImageExportOptions
                    {
                        ExportRange = ExportRange.SetOfViews, FilePath = System.IO.Path.Combine(directory, job.Name),
                        HLRandWFViewsFileType = fileType, ShadowViewsFileType = fileType, ImageResolution = ImageResolution.DPI_300,
                        PixelSize = profile.ImagePixels, ZoomType = ZoomFitType.FitToPage, FitDirection = FitDirectionType.Horizontal
                    })
                    {
                        options.SetViewsAndSheets(ids);
                        targetDoc.ExportImage(options);
                    }
                    // When the directory holds exactly one file, it is renamed to the job name
                    // with its own extension. With several files, for example from multiple views
                    // or earlier runs, Revit's names are left as they are.
                    var produced = System.IO.Directory.GetFiles(directory);
                    if (produced.Length == 1)
                    {
                        string standardPath = System.IO.Path.Combine(directory, job.Name + System.IO.Path.GetExtension(produced[0]));
                        if (!produced[0].Equals(standardPath, StringComparison.OrdinalIgnoreCase))
                            System.IO.File.Move(produced[0], standardPath);
                    }
                    ok = true;
                    break;
            }
            // Maps a format to the extension the result check looks for; for example, "DWFX" gives
            // ".dwfx" and "JPEG" gives ".jpg".
            string extension = job.Format switch { "JPEG" => ".jpg", "TIFF" => ".tif", "TARGA" => ".tga", _ => "." + job.Format.ToLowerInvariant() };
            string expected = System.IO.Path.Combine(directory, job.Name + extension);
            string[] outputFiles;
            // The exact expected name is preferred when it exists and is non-empty.
            if (System.IO.File.Exists(expected) && new System.IO.FileInfo(expected).Length > 0)
                outputFiles = [expected];
            else
            {
                // Otherwise any non-empty top-level file starting with the job name and ending in
                // the extension counts. If none match, ok becomes false.
                outputFiles = System.IO.Directory.GetFiles(directory, job.Name + "*", System.IO.SearchOption.TopDirectoryOnly)
                    .Where(f => System.IO.Path.GetExtension(f).Equals(extension, StringComparison.OrdinalIgnoreCase) && new System.IO.FileInfo(f).Length > 0)
                    .ToArray();
                ok = ok && outputFiles.Length > 0;
            }
            // The elapsed time covers resolution, export and the output check.
            return new ExportResult(job.Source, job.Format, job.Name, ok, ok ? message : "Revit başarılı sonuç veya beklenen çıktı dosyasını üretmedi.", outputFiles, time.Elapsed.TotalSeconds);
        }
    }
}

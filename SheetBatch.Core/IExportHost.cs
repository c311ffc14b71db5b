using System;
using System.Collections.Generic;
namespace SheetBatch.Core
{
    /// <summary>
    /// The capability boundary between model-practice logic (project sheets,
    /// sets, naming profiles, export dispatch) and a specific Revit version
    /// (live or headless .NET 8).
    ///
    /// Everything that touches Autodesk.Revit.DB is reachable ONLY through this
    /// interface, so a net8.0 implementation can replace it wholesale while
    /// the logic above stays version-agnostic.
    /// </summary>
    public interface IExportHost
    {
        string ModelName { get; }
        string ModelKey { get; }
        long ModelRevision { get; }
        string RevitVersion { get; }
        bool IsPreview { get; }
        IReadOnlyList<ExportItem> ReadItems();
        IReadOnlyList<string> AvailableParameters { get; }
        IReadOnlyList<string> DwgSetups { get; }
        IReadOnlyList<string> DgnSetups { get; }
        /// <summary>
        /// A null specificParameter leaves the choice of parameters to the host; passing a name
        /// asks for that one parameter across the given items.
        /// </summary>
        void EnsureParametersLoaded(
            IEnumerable<ExportItem> items, string specificParameter = null);
        void SaveSet(string name, IReadOnlyList<ExportItem> items);
        /// <summary>
        /// Returns false when the sheet could not be pre-rendered; any render it keeps stays cached
        /// until ClearPrewarmCache runs, so callers that discard a combination must clear it.
        /// </summary>
        bool TryPrewarmSheetPdf(ExportItem item, ExportProfile profile);
        /// <summary>Drops any renders left pre-warmed by
        /// `TryPrewarmSheetPdf` whose combination was later discarded.</summary>
        void ClearPrewarmCache();
        /// <summary>
        /// onSubProgress is optional and takes two counts plus a message.
        /// </summary>
        ExportResult Export(ExportJob job, ExportProfile profile, string directory,
                            Action<int, int, string> onSubProgress = null);
    }
}

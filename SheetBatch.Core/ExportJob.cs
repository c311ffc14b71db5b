/*
 * ExportJob bundles items exported under one format and name, deriving display text from them;
 * ExportResult records one run's outcome, files and duration.
 */
using System.Collections.Generic;
using System.Linq;

namespace SheetBatch.Core
{
    public record ExportJob(string Format, string Name, IReadOnlyList<ExportItem> Items)
    {
        public string Source => string.Join(", ", Items.Select(x => string.IsNullOrWhiteSpace(x.Number) ? x.Name : x.Number));
        public string Description => Items.Count == 1 ? Items[0].Name : $"{Items.Count} pafta / görünüş";
    }
    public record ExportResult(string Source, string Format, string Name, bool Success, string Detail, string[] Files, double Seconds);
}

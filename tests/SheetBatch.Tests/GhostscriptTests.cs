/*
 * Exports two sample sheets to PDF through RevitHost, then merges them with
 * GhostscriptEngine.MergeAndOptimize using the Compact setting. The test checks the page count of
 * the merged file and that a missing input makes the merge report failure.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SheetBatch.Core;
using SheetBatch.Example;
using SheetBatch.Revit;
using Xunit;

namespace SheetBatch.Tests
{
    public class GhostscriptTests : IsolatedTest
    {
        [Fact]
        public void Merges_two_exported_sheet_pdfs_into_one_two_page_pdf()
        {
            using var host = new RevitHost(SampleProject.Create());
            var folder = NewFolder();
            var profile = new ExportProfile { ModelKey = host.ModelKey };
            var parts = host.ReadItems().Where(i => i.Number == "A-101" || i.Number == "S-101")
                .Select(item => host.Export(new ExportJob("PDF", item.Number, new[] { item }), profile, folder).Files.Single()).ToList();

            var merged = Path.Combine(folder, "Teslim Seti.pdf");
            Assert.True(GhostscriptEngine.MergeAndOptimize(parts, merged, "Compact", out var detail), detail);
            // The \b keeps /Type /Pages from matching, so the count covers page objects only: one
            // for each merged sheet.
            Assert.Equal(2, Regex.Matches(File.ReadAllText(merged), @"/Type\s*/Page\b").Count);
            Assert.False(GhostscriptEngine.MergeAndOptimize(new[] { parts[0], Path.Combine(folder, "yok.pdf") }, merged, "Compact", out detail));
        }
    }
}

/*
 * Checks the delivery outputs of run_export and the zip built by Reports.WriteZip. run_export
 * writes a transmittal to the output folder as an .xlsx plus an .html of the same name. The first
 * test sets a DwgSetup under which DWG jobs fail, so the transmittal records both successful and
 * failed jobs. The second test shows that a trial refuses the zip option and then builds the
 * archive directly.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class DeliveryTests : IsolatedTest
    {
        [Fact]
        public void The_transmittal_lists_each_job_with_its_files_and_outcome_in_xlsx_and_html()
        {
            using var studio = new Studio();
            var output = NewFolder();
            // With this DwgSetup every DWG job fails while the PDFs succeed, so the sheet shows
            // both outcomes.
            var toast = studio.Send(new { cmd = "run_export", profile = new ExportProfile { Formats = new() { "PDF", "DWG" }, DwgSetup = "Silinmiş Ayar", OutputFolder = output, SelectedIds = studio.Ids("A-101", "S-101") } });
            var xlsx = Assert.Single(Directory.GetFiles(output, "Pafta Teslim Tutanağı *.xlsx"));
            var html = Path.ChangeExtension(xlsx, ".html");
            Assert.EndsWith("Teslim tutanağı: " + Path.GetFileName(xlsx) + ", " + Path.GetFileName(html), toast);

            using (var workbook = SpreadsheetDocument.Open(xlsx, false))
            {
                // Each row becomes an array of cell texts. Rows 0 to 4 are the header block, with
                // the model name in row 1, and the 4 jobs fill rows 5 to 8, 9 rows in all.
                var rows = workbook.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
                Assert.Equal(new[] { "Model", "Konut Bloğu A" }, rows[1]);
                // Jobs are numbered in run order with PDFs first. Row 5 is job 1, the PDF of A-101
                // with its path relative to the output folder. Row 8 is job 4, the failed DWG of
                // S-101 with an empty file cell.
                Assert.Equal(new[] { "1", "A-101", "Zemin Kat Planı", "PDF", Path.Combine("PDF", "A-101 - Zemin Kat Planı.pdf"), "Başarılı" }, rows[5].Take(6));
                Assert.Equal(new[] { "4", "S-101", "Temel Kalıp Planı", "DWG", "", "Başarısız" }, rows[8].Take(6));
                Assert.Equal(9, rows.Count);
            }
            var page = File.ReadAllText(html);
            Assert.Contains("<td>S-101</td><td>Temel Kalıp Planı</td><td>PDF</td>", page);
            Assert.Contains("Başarısız", page);
        }

        [Fact]
        public void The_delivery_zip_holds_the_produced_files_in_their_subfolders_and_a_trial_never_reaches_it()
        {
            using var studio = new Studio();
            var output = NewFolder();
            var profile = new ExportProfile { Formats = new() { "PDF", "XML" }, OutputFolder = output, SelectedIds = studio.Ids("A-101") };
            // A trial refuses CreateZipArchive before exporting anything, so the folder stays
            // empty.
            Assert.Contains("ZIP", studio.Send(new { cmd = "run_export", profile = new ExportProfile { CreateZipArchive = true, OutputFolder = output, SelectedIds = studio.Ids("A-101") } }));
            Assert.Empty(Directory.GetFiles(output, "*", SearchOption.AllDirectories));

            studio.Send(new { cmd = "run_export", profile });
            var zip = Path.Combine(output, "teslim.zip");
            // Each file is stored under its path relative to the output folder, so subfolders
            // survive as entry prefixes with forward slashes.
            Reports.WriteZip(zip, output, studio.Controller.Results.SelectMany(r => r.Files).Concat(Directory.GetFiles(output, "Pafta Teslim Tutanağı *")));
            using var archive = ZipFile.OpenRead(zip);
            var entries = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("PDF/A-101 - Zemin Kat Planı.pdf", entries);
            Assert.Contains("XML/A-101 - Zemin Kat Planı.xml", entries);
            // The transmittal's xlsx and html, plus one PDF and one XML, make up the 4 entries.
            Assert.Equal(2, entries.Count(n => n.StartsWith("Pafta Teslim Tutanağı ")));
            Assert.Equal(4, entries.Count);
        }
    }
}

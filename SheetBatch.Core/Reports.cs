/*
 * Writes an export's side files: an XML report of items, a transmittal, and a ZIP archive. The
 * transmittal is an .xlsx workbook and an .html page, both built from the same row text. Relative
 * turns file paths into paths below the output folder, both for the transmittal's file column and
 * for the ZIP's entry names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SheetBatch.Core
{
    public static class Reports
    {
        /// <summary>
        /// One XML file listing each item with its fields, warnings, sets and loaded parameters;
        /// preview marks a report written from sample data rather than a Revit model.
        /// </summary>
        public static void WriteXml(string path, IEnumerable<ExportItem> items, bool preview)
        {
            // The created time is local time in the sortable "s" form, with no offset. Every item
            // gets every element, even when a value is empty. Save overwrites any file already at
            // path.
            new XDocument(new XElement("SheetBatchReport",
                new XAttribute("created", DateTime.Now.ToString("s", CultureInfo.InvariantCulture)),
                new XAttribute("preview", preview),
                items.Select(i => new XElement("Item",
                    new XAttribute("id", i.Id), new XAttribute("uniqueId", i.UniqueId),
                    new XElement("Number", i.Number), new XElement("Name", i.Name), new XElement("Kind", i.Kind),
                    new XElement("ViewType", i.ViewType), new XElement("Model", i.Model), new XElement("Revision", i.Revision),
                    new XElement("Discipline", i.Discipline), new XElement("Size", i.Size),
                    new XElement("WidthMm", i.WidthMm), new XElement("HeightMm", i.HeightMm),
                    new XElement("IsLinked", i.IsLinked), new XElement("Is3D", i.Is3D), new XElement("FileName", i.FileName),
                    new XElement("Warnings", i.Warnings.Select(w => new XElement("Warning", w))),
                    new XElement("Sets", i.Sets.Select(s => new XElement("Set", s))),
                    new XElement("Parameters", i.Parameters.Select(p => new XElement("Parameter", new XAttribute("name", p.Key), p.Value)))))))
                .Save(path);
        }

        /// <summary>
        /// The transmittal of one export, as an .xlsx workbook and an .html page in the output folder:
        /// model, date, and a row a job with its sheet numbers, description, format, produced files and
        /// outcome. A job without a result was not run. Returns the two paths.
        /// </summary>
        public static string[] WriteTransmittal(string folder, string model, DateTime date, IReadOnlyList<ExportJob> jobs, IReadOnlyList<ExportResult> results)
        {
            string title = "Pafta Teslim Tutanağı";
            // The time down to the second is part of the name, so successive exports get separate
            // files. Naming.Safe is applied to the file name only, not to the folder.
            string baseName = Path.Combine(folder, Naming.Safe(title + " " + date.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture)));
            var header = new[] { "#", "Pafta No", "Açıklama", "Biçim", "Dosyalar", "Durum", "Ayrıntı" };
            // Jobs and results pair by index, so result i belongs to job i. A job past the end of
            // results, as after a cancel, gets an empty file column, the not-run status and the
            // stopped detail. With 5 jobs and 3 results, rows 4 and 5 are not run. A result with a
            // null Detail also shows the stopped text.
            var rows = jobs.Select((job, i) =>
            {
                var result = i < results.Count ? results[i] : null;
                return new[]
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture), job.Source, job.Description, job.Format,
                    result == null ? "" : string.Join(", ", result.Files.Select(f => Relative(folder, f))),
                    result == null ? "Çalıştırılmadı" : result.Success ? "Başarılı" : "Başarısız",
                    result?.Detail ?? "Dışa aktarma durduruldu."
                };
            }).ToList();
            // The date is written day.month.year whatever the machine's culture.
            string when = date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

            // A minimal workbook with one sheet. Every cell is an inline string, so no
            // shared-string table is needed, and numbers such as the row index are stored as text.
            using (var document = SpreadsheetDocument.Create(baseName + ".xlsx", SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                var sheet = workbook.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                sheet.Worksheet = new Worksheet(data);
                // Rows go in order: title, model, date, an empty spacer row, the header, then one
                // row per job.
                foreach (var cells in new[] { new[] { title }, new[] { "Model", model }, new[] { "Tarih", when }, new string[0], header }.Concat(rows))
                    data.Append(new Row(cells.Select(text => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text ?? "")) })));
                // The sheet is linked to its worksheet part by relationship id. Disposing the
                // document at the end of the using block saves the package.
                workbook.Workbook.AppendChild(new Sheets()).Append(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Tutanak" });
            }

            // Escapes &, <, > and double quotes for HTML text. & is replaced first, so the
            // entities made by the later replacements are not escaped again.
            Func<string, string> e = text => (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            // Written as UTF-8 without a byte-order mark, matching the page's meta charset.
            File.WriteAllText(baseName + ".html",
                "<!doctype html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + e(title) + "</title>\n<style>body{font-family:'Segoe UI',sans-serif;color:#0F172A;margin:32px}h1{color:#1763AB}"
                + "table{border-collapse:collapse;width:100%}th,td{border:1px solid #DCE3ED;padding:6px 8px;text-align:left;font-size:13px}th{background:#101E34;color:#fff}</style></head>\n<body>\n"
                + "<h1>" + e(title) + "</h1>\n<p><strong>Model:</strong> " + e(model) + "<br><strong>Tarih:</strong> " + e(when) + "</p>\n<table>\n<tr>"
                + string.Concat(header.Select(h => "<th>" + e(h) + "</th>")) + "</tr>\n"
                + string.Concat(rows.Select(r => "<tr>" + string.Concat(r.Select(c => "<td>" + e(c) + "</td>")) + "</tr>\n"))
                + "</table>\n</body></html>\n", new System.Text.UTF8Encoding(false));
            return new[] { baseName + ".xlsx", baseName + ".html" };
        }

        /// <summary>One ZIP holding the given files under their paths below the output folder.</summary>
        public static void WriteZip(string zipPath, string folder, IEnumerable<string> files)
        {
            // ZipArchiveMode.Create opens the file with CreateNew, which fails on an existing
            // file, so an older archive of the same name is removed first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // Paths are de-duplicated ignoring case, so a file listed twice gives one entry. Entry
            // names use forward slashes, as the ZIP format expects.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
                    zip.CreateEntryFromFile(file, Relative(folder, file).Replace('\\', '/'), CompressionLevel.Optimal);
        }

        static string Relative(string folder, string file)
        {
            // The trailing separator is trimmed and then added once, so C:\Out and C:\Out\ both
            // give the root C:\Out\. A sibling such as C:\Output\a.pdf therefore does not count as
            // inside.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(file);
            // Inside the folder, C:\Out\PDF\a.pdf becomes PDF\a.pdf. A file outside it keeps only
            // its name, so D:\Temp\a.pdf becomes a.pdf.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : Path.GetFileName(full);
        }
    }
}

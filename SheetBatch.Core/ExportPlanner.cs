/*
 * Builds export jobs from a selection of sheets or views and an export profile, and saves, loads
 * and validates those profiles as JSON. Build filters and orders the selected items and rejects
 * invalid or trial-restricted requests. It then emits either one combined PDF job or one job per
 * item and format, with names made unique within each format. ProfileStore.Parse fills defaults
 * and then enforces the same format and image-size limits that Build checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SheetBatch.Core
{
    public static class ExportPlanner
    {
        /// <summary>
        /// Joins the profile and item fields with '|', hashes the result with SHA-256 and keeps the
        /// first 8 bytes as 16 lowercase hex characters, so a change to any listed field gives a
        /// different key. Width and height are rounded to whole millimetres: 841.4 by 594.6 becomes
        /// "841x595", so changes below a millimetre leave the key unchanged.
        /// </summary>
        public static string ComputePrewarmKey(ExportItem item, ExportProfile profile)
        {
            var raw = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7:0}x{8:0}|{9}|{10}|{11}|{12}|{13}|{14}",
                profile.ModelKey, item.SourceDocumentKey, item.UniqueId, item.Id, item.Number, item.Name, item.Revision, item.WidthMm, item.HeightMm, profile.PdfColor, profile.Paper, profile.Orientation, profile.Raster, profile.PdfQuality, profile.AutoDetectPaperSize);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)), 0, 8).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Build and ProfileStore.Parse both reject any format not in this list, and the comparison
        /// is case-sensitive.
        /// </summary>
        public static readonly string[] Formats = { "PDF", "DWG", "DXF", "DGN", "DWF", "DWFX", "PNG", "JPEG", "TIFF", "BMP", "TARGA", "IFC", "NWC", "XML" };

        public static List<ExportJob> Build(IEnumerable<ExportItem> source, ExportProfile profile)
        {
            // Only selected items take part, ordered by number and then by name, ignoring case;
            // this order fixes the item order of every job and decides which duplicate keeps the
            // plain name.
            var items = source.Where(x => x.Selected).OrderBy(x => x.Number, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (items.Count == 0) throw new ArgumentException("En az bir pafta veya görünüş seçin.");
            if (profile.Formats.Count == 0) throw new ArgumentException("En az bir dosya biçimi seçin.");
            if (profile.ImagePixels < 256 || profile.ImagePixels > 16000) throw new ArgumentException("Görüntü boyutu 256–16000 piksel olmalı.");

            int trialMax;
            // In a trial session the item count is capped by the returned limit, and the combine,
            // ZIP and linked-model options are refused before any job is built.
            if (AccessControl.IsTrialSession(out trialMax))
            {
                if (items.Count > trialMax)
                    throw new ArgumentException(string.Format("Deneme sürümünde tek seferde en fazla {0} pafta/görünüş dışa aktarılabilir (Seçili: {1}). Sınırsız aktarım için 🔒 Pro Sürüme geçin.", trialMax, items.Count));
                if (profile.CombinePdf)
                    throw new ArgumentException("Tek PDF dosyasında birleştirme özelliği yalnızca 🔒 Pro Sürümde kullanılabilir.");
                if (profile.CreateZipArchive)
                    throw new ArgumentException("Tek tıkla ZIP teslim arşivi özelliği yalnızca 🔒 Pro Sürümde kullanılabilir.");
                if (items.Any(x => x.IsLinked))
                    throw new ArgumentException("Bağlı modellerden (Linked RVT) pafta aktarma özelliği yalnızca 🔒 Pro Sürümde kullanılabilir.");
            }

            var jobs = new List<ExportJob>();
            // Distinct stops a repeated format code from producing its jobs twice; a throw partway
            // through discards the jobs already built.
            foreach (var format in profile.Formats.Distinct())
            {
                if (!Formats.Contains(format)) throw new ArgumentException("Desteklenmeyen biçim: " + format);
                // IFC and NWC need every selected item to be 3D, so a single sheet or 2D view in
                // the selection fails the whole build.
                if ((format == "IFC" || format == "NWC") && items.Any(x => !x.Is3D)) throw new ArgumentException(format + " için yalnızca 3B görünüşler seçin; mevcut seçim pafta veya 2B görünüş içeriyor.");
                if (format == "PDF" && profile.CombinePdf)
                {
                    if (string.IsNullOrWhiteSpace(profile.CombinedName)) throw new ArgumentException("Birleşik PDF için dosya adı yazın.");
                    // A combined PDF is one job carrying every item under the sanitised combined
                    // name, not one job per item.
                    jobs.Add(new ExportJob(format, Naming.Safe(profile.CombinedName), items));
                    continue;
                }
                // Names are made unique within each format only, so the same name can recur under
                // different formats; the comparison ignores case.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    var baseName = Naming.Render(item, profile);
                    var name = baseName; var i = 2;
                    while (!used.Add(name)) name = baseName + " (" + i++ + ")";
                    jobs.Add(new ExportJob(format, name, new[] { item }));
                }
            }
            return jobs;
        }

        public static bool Matches(ExportItem item, string kind, string query, string set, bool onlyOpen, string viewType = "All")
        {
            // A filter is switched off when its value is "All"; kind, open state, view type and
            // set must all pass before the text query is tried.
            if ((kind != "All" && item.Kind != kind) || (onlyOpen && !item.IsOpen)) return false;
            if (viewType != "All" && item.ViewType != viewType) return false;
            if (set != "All" && !item.Sets.Contains(set)) return false;
            if (string.IsNullOrWhiteSpace(query)) return true;
            // The trimmed query matches as a case-insensitive substring of any listed field or
            // parameter value, and null fields are skipped. A blank query matches every item that
            // passed the filters.
            return new[] { item.Number, item.Name, item.Revision, item.Size, item.FileName, item.Model, item.ViewType, item.ParameterValue }.Concat(item.Parameters.Values)
                .Any(x => x != null && x.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public static class ProfileStore
    {
        public static void Save(string path, ExportProfile profile)
        {
            System.IO.File.WriteAllText(path, ToJson(profile), Encoding.UTF8);
        }

        public static string ToJson(ExportProfile profile)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ExportProfile)).WriteObject(ms, profile);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static ExportProfile Load(string path) => Parse(System.IO.File.ReadAllText(path, Encoding.UTF8));

        /// <summary>A profile's JSON, from a file or the cloud, under the same checks.</summary>
        public static ExportProfile Parse(string json)
        {
            if (json.Contains("\"Formats\":null") || json.Contains("\"Formats\": null")) throw new ArgumentException("Profil sürümü veya ayarları geçersiz.");
            using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var p = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ExportProfile)).ReadObject(ms) as ExportProfile ?? throw new ArgumentException("Profil okunamadı.");
                // Engine, quality and subfolder get defaults before validation, so profiles
                // without them still load. Paper, orientation and colour have no defaults and must
                // be present.
                if (string.IsNullOrWhiteSpace(p.PdfEngine)) p.PdfEngine = "Auto";
                if (string.IsNullOrWhiteSpace(p.PdfQuality)) p.PdfQuality = "Prepress";
                if (string.IsNullOrWhiteSpace(p.SubfolderTemplate)) p.SubfolderTemplate = "{Format}";
                // Only version 1 is accepted. A null list or text field, an unknown format, a
                // pixel count outside 256–16000, or any value outside the fixed option sets
                // rejects the whole profile.
                if (p.Version != 1 || p.Formats == null || p.SelectedIds == null || p.Template == null || p.Prefix == null || p.Suffix == null || p.Formats.Any(x => !ExportPlanner.Formats.Contains(x)) || p.ImagePixels < 256 || p.ImagePixels > 16000 || !new[] { "Color", "GrayScale", "BlackLine" }.Contains(p.PdfColor) || !new[] { "Default", "ISO_A0", "ISO_A1", "ISO_A2", "ISO_A3", "ISO_A4" }.Contains(p.Paper) || !new[] { "Auto", "Portrait", "Landscape" }.Contains(p.Orientation) || !new[] { "Auto", "RevitNative" }.Contains(p.PdfEngine) || !new[] { "Prepress", "Compact", "Raw" }.Contains(p.PdfQuality)) throw new ArgumentException("Profil sürümü veya ayarları geçersiz.");
                return p;
            }
        }
    }
}

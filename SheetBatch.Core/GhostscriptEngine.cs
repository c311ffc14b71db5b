/*
 * Finds a Ghostscript console executable once per process and uses it to merge several PDFs, in
 * the given order, into one file while downsampling images to a quality target. FindExecutable
 * fills the static path and version cache that GetStatusText and MergeAndOptimize read, and both
 * of them call it first. The merge passes its arguments through a response file and writes to a
 * temporary file beside the output. It replaces the output only when Ghostscript exits cleanly
 * with a non-empty file, and it always removes both helper files afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SheetBatch.Core
{
    /// <summary>
    /// Ghostscript — büyük PDF çıktıları için ücretsiz optimizasyon motoru.
    /// Ghostscript, sonucu /prepress (300 dpi) veya /ebook (150 dpi) kalite hedefiyle yeniden yazıyor.
    /// Çıktı PDF biçimi aynı kalıyor (-sDEVICE=pdfwrite), sadece görüntü çözünürlüğü düşürülüyor.
    /// </summary>
    public static class GhostscriptEngine
    {
        /// <summary>
        /// Cache filled by FindExecutable. Once searched is true, a failed search keeps returning
        /// null for the rest of the process without looking again.
        /// </summary>
        static string cachedPath;
        static string cachedVersion;
        static bool searched;

        public static string FindExecutable()
        {
            if (searched) return cachedPath;
            searched = true;
            var candidates = new List<string>();
            // Candidates are tried in the order added and the first existing file wins: the
            // environment variable, the application folder, installed gs folders, PDF24's copy,
            // then each PATH entry.
            var env = Environment.GetEnvironmentVariable("GHOSTSCRIPT_PATH");
            if (!string.IsNullOrWhiteSpace(env)) candidates.Add(env);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                candidates.Add(Path.Combine(baseDir, "gs", "bin", "gswin64c.exe"));
                candidates.Add(Path.Combine(baseDir, "gswin64c.exe"));
            }
            // Ghostscript klasörlerini adına göre azalan sırada dene (gs10 > gs9 > ...)
            foreach (var root in new[] { @"C:\Program Files\gs", @"C:\Program Files (x86)\gs" })
            {
                if (!Directory.Exists(root)) continue;
                // Version folders are sorted by name as ordinal text in descending order, and each
                // adds its 64-bit and then its 32-bit console executable.
                foreach (var dir in Directory.GetDirectories(root, "gs*").OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    candidates.Add(Path.Combine(dir, "bin", "gswin64c.exe"));
                    candidates.Add(Path.Combine(dir, "bin", "gswin32c.exe"));
                }
            }
            candidates.Add(@"C:\Program Files\PDF24\gs\bin\gswin64c.exe");
            candidates.Add(@"C:\Program Files\PDF24\gs\bin\gswinc.exe");
            foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // Path.Combine throws on a PATH entry with invalid characters, so such entries are
                // skipped instead of ending the search.
                try { candidates.Add(Path.Combine(p.Trim(), "gswin64c.exe")); } catch { }
            }
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c) || !File.Exists(c)) continue;
                cachedPath = c;
                // The version is read only here, together with the path, so cachedVersion stays
                // null whenever no executable was found.
                cachedVersion = ReadVersion(c);
                return cachedPath;
            }
            return null;
        }

        static string ReadVersion(string exePath)
        {
            try
            {
                var psi = new ProcessStartInfo(exePath, "--version") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Standard output is read to its end before waiting, and the wait is capped at
                    // two seconds; any failure to start or read yields null.
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(2000);
                    return string.IsNullOrWhiteSpace(output) ? null : output.Trim();
                }
            }
            catch { return null; }
        }

        public static string GetStatusText()
        {
            if (FindExecutable() == null) return "Otomatik • Ghostscript bulunamadı (Revit Yerel PDF motoru kullanılacak)";
            var v = string.IsNullOrWhiteSpace(cachedVersion) ? "" : " v" + cachedVersion;
            return "Otomatik • Ghostscript" + v + " hazır (Büyük PDF Sıkıştırma & Güvenli Birleştirme aktif)";
        }

        /// <summary>
        /// Birden çok girdi PDF'ini aynı sırada birleştirip, kaliteye göre görüntü
        /// çözünürlüğünü düşürerek optimize edilmiş tek bir çıktı PDF'ye üretir. Geçici çıktı aynı dizine
        /// oluşturulur; başarı halinde hedefe taşınır veya başarısızlıkta silinir.
        /// </summary>
        public static bool MergeAndOptimize(IReadOnlyList<string> inputPdfs, string outputPdf, string quality, out string detail)
        {
            detail = "";
            var gs = FindExecutable();
            if (gs == null) { detail = "Ghostscript bulunamadı."; return false; }
            if (inputPdfs.Count == 0 || inputPdfs.Any(f => !File.Exists(f))) { detail = "Girdi PDF dosyaları eksik."; return false; }

            // GetDirectoryName returns null for a root path, and then the temp folder holds the
            // helper files.
            string outDir = Path.GetDirectoryName(outputPdf) ?? Path.GetTempPath();
            Directory.CreateDirectory(outDir);
            // Argümanlar komut satırı yerine bir response (rsp) dosyasıyla geçiliyor:
            // çok sayıda dosya yolu komut satırı uzunluk sınırına takılmaz.
            string rspPath = Path.Combine(outDir, string.Format(".gs-args-{0:N}.rsp", Guid.NewGuid()));
            // Each helper name carries a fresh GUID. Keeping the temporary output in the target
            // folder keeps the final File.Move on the same volume.
            string tempOut = Path.Combine(outDir, string.Format(".gs-out-{0:N}.pdf", Guid.NewGuid()));
            try
            {
                var args = new List<string>
                {
                    "-dSAFER", "-dBATCH", "-dNOPAUSE", "-dQUIET", "-sDEVICE=pdfwrite",
                    "-dCompatibilityLevel=1.7",
                    "-dFastWebView=true",
                    "-dAutoRotatePages=/None",
                    "-dDetectDuplicateImages=true",
                    "-dCompressFonts=true", "-dSubsetFonts=true"
                };
                // Only "Compact", in any case, selects the ebook preset at 150 dpi for colour and
                // grey images. Every other value, including "Raw", gets prepress at 300 dpi.
                if (string.Equals(quality, "Compact", StringComparison.OrdinalIgnoreCase))
                {
                    args.Add("-dPDFSETTINGS=/ebook");
                    args.Add("-dColorImageResolution=150");
                    args.Add("-dGrayImageResolution=150");
                    args.Add("-dMonoImageResolution=300");
                }
                else
                {
                    args.Add("-dPDFSETTINGS=/prepress");
                    args.Add("-dColorImageResolution=300");
                    args.Add("-dGrayImageResolution=300");
                    args.Add("-dMonoImageResolution=600");
                }
                args.Add("-sOutputFile=" + tempOut);
                // Inputs follow the output option in list order, and that order becomes the page
                // order of the merged file.
                foreach (var f in inputPdfs) args.Add(f);

                // Boşluk içeren argümanları tırnakla ve satır başına bir argüman olarak rsp dosyasına yaz
                var quotedArgs = args.Select(a =>
                    (a.Contains(' ') || a.Contains('\t')) ? "\"" + a.Replace("\"", "\\\"") + "\"" : a
                );
                File.WriteAllLines(rspPath, quotedArgs, new UTF8Encoding(false));

                // The whole response-file reference is quoted, so a space in the output folder
                // does not split it.
                var psi = new ProcessStartInfo(gs, "\"@" + rspPath + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    if (p == null) { detail = "Ghostscript başlatılamadı."; return false; }
                    try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                    var err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Success needs exit code 0 and a non-empty temporary output. Otherwise the
                    // trimmed error text becomes the detail, or the exit code if there is no error
                    // text.
                    if (p.ExitCode != 0 || !File.Exists(tempOut) || new FileInfo(tempOut).Length == 0)
                    {
                        detail = string.IsNullOrWhiteSpace(err) ? string.Format("Ghostscript çıkış kodu: {0}", p.ExitCode) : err.Trim();
                        return false;
                    }
                    // An existing output is deleted first because File.Move does not overwrite.
                    if (File.Exists(outputPdf)) File.Delete(outputPdf);
                    File.Move(tempOut, outputPdf);
                    detail = "Ghostscript" + (!string.IsNullOrWhiteSpace(cachedVersion) ? " " + cachedVersion : "") + " (" + quality + ")";
                    return true;
                }
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
            finally
            {
                // Cleanup runs on every path and ignores failed deletions; after a successful move
                // the temporary output no longer exists.
                try { if (File.Exists(rspPath)) File.Delete(rspPath); } catch { }
                try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
            }
        }
    }
}

/*
 * Describes one sheet or view to export. Its descriptive data is fixed when the object is created,
 * while Selected, FileName and ParameterValue can change and raise PropertyChanged so a bound list
 * sees the edits. SelectionIdentity gives each item a key that includes its source document.
 * DetectPaperToken and DetectOrientationToken read paper and orientation tokens from the
 * millimetre dimensions, then fall back to the Size text or Auto. InferDiscipline guesses a
 * discipline label from number prefixes, then name keywords, then the view type; Naming calls it
 * whenever Discipline is blank.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SheetBatch.Core
{
    public class ExportItem : INotifyPropertyChanged
    {
        public long Id { get; init; }
        public string UniqueId { get; init; } = "";
        /// <summary>
        /// Host disciplinleri arasında görünen element id çakışmasını önlemek için UI seçimlerinde
        /// element id'si tek başına kullanılmaz; belge anahtarı her zaman onun önüne eklenir.
        /// </summary>
        public string SourceDocumentKey { get; init; } = "";
        /// <summary>
        /// UniqueId is preferred; the numeric Id is used only when UniqueId is empty, and it is
        /// formatted with the invariant culture. For example, key "Host", empty UniqueId and Id 42
        /// give "Host|42".
        /// </summary>
        public string SelectionIdentity => SourceDocumentKey + "|" + (string.IsNullOrEmpty(UniqueId) ? Id.ToString(CultureInfo.InvariantCulture) : UniqueId);
        public string Number { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "Sheet";
        public string ViewType { get; init; } = "";
        public string Model { get; init; } = "";
        public string Revision { get; init; } = "";
        public string Size { get; init; } = "";
        public double WidthMm { get; init; }
        public double HeightMm { get; init; }
        public bool IsLinked { get; init; }
        public bool IsOpen { get; init; }
        public bool Is3D { get; init; }
        /// <summary>
        /// Because the default is "Genel", Naming falls back to InferDiscipline only when a caller
        /// sets this to blank explicitly.
        /// </summary>
        public string Discipline { get; init; } = "Genel";
        public List<string> Warnings { get; init; } = new();
        public bool HasWarnings => Warnings.Count > 0;
        /// <summary>
        /// Joins every warning in order, for example ["Eksik", "Eski"] gives "Eksik • Eski"; with
        /// no warnings it is empty instead of a separator-only string.
        /// </summary>
        public string WarningSummary => Warnings.Count == 0 ? "" : string.Join(" • ", Warnings);
        /// <summary>
        /// Settable without a change notification, unlike the three notifying properties below.
        /// </summary>
        public bool ParametersLoaded { get; set; }
        /// <summary>Ad Kuralı token'ıyla aynı isim haritasını paylaşan ek parametreler.</summary>
        public Dictionary<string, string> Parameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set names the item belongs to; nothing in this class reads the list.
        /// </summary>
        public List<string> Sets { get; init; } = new();

        bool selected;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool Selected
        {
            get => selected;
            set { selected = value; Changed(); }
        }

        string fileName = "";
        public string FileName
        {
            get => fileName;
            set { fileName = value; Changed(); }
        }

        string parameterValue = "";
        public string ParameterValue
        {
            get => parameterValue;
            set { parameterValue = value; Changed(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter reports itself
        /// without a literal string.
        /// </summary>
        void Changed([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>ISO paper token. Unknown custom sheets return Default; width/height are
        /// matched first, then the Size text.</summary>
        public string DetectPaperToken()
        {
            // The dimensions are trusted only when both are positive; otherwise detection falls
            // through to the Size text.
            if (WidthMm > 0 && HeightMm > 0)
            {
                // Comparing the long and short sides makes the match independent of orientation,
                // so 841 x 1189 and 1189 x 841 both match A0.
                double longSide = Math.Max(WidthMm, HeightMm);
                double shortSide = Math.Min(WidthMm, HeightMm);
                // The sizes are checked from largest to smallest, with millimetre tolerances that
                // narrow for the smaller sizes. For example, 1200 x 850 lies within 35 of 1189 and
                // 841 and returns ISO_A0. A size that fits no band, such as 500 x 500, drops to
                // the text check.
                if (Math.Abs(longSide - 1189) <= 35 && Math.Abs(shortSide - 841) <= 35) return "ISO_A0";
                if (Math.Abs(longSide - 841) <= 30 && Math.Abs(shortSide - 594) <= 30) return "ISO_A1";
                if (Math.Abs(longSide - 594) <= 25 && Math.Abs(shortSide - 420) <= 25) return "ISO_A2";
                if (Math.Abs(longSide - 420) <= 20 && Math.Abs(shortSide - 297) <= 20) return "ISO_A3";
                if (Math.Abs(longSide - 297) <= 20 && Math.Abs(shortSide - 210) <= 20) return "ISO_A4";
            }
            // This is a substring test on the upper-cased Size, and the first hit wins in A0 to A4
            // order, so a text containing both "A0" and "A3" yields ISO_A0.
            var text = (Size ?? "").ToUpperInvariant();
            if (text.Contains("A0")) return "ISO_A0";
            if (text.Contains("A1")) return "ISO_A1";
            if (text.Contains("A2")) return "ISO_A2";
            if (text.Contains("A3")) return "ISO_A3";
            if (text.Contains("A4")) return "ISO_A4";
            return "Default";
        }

        /// <summary>Portrait/Landscape token from real sheet width/height. Unknown source sheets stay Auto.</summary>
        public string DetectOrientationToken()
        {
            // A square sheet counts as Landscape because the comparison is >=.
            if (WidthMm > 0 && HeightMm > 0) return WidthMm >= HeightMm ? "Landscape" : "Portrait";
            return "Auto";
        }

        public static string InferDiscipline(string number, string name, string viewType)
        {
            // Number prefixes are tested first, and the first matching group decides. For example,
            // "a-101" becomes "A-101" and returns Mimari. The dotted and dotless "MİM"/"MIM" forms
            // are both listed.
            var n = (number ?? "").Trim().ToUpperInvariant();
            if (n.StartsWith("A-") || n.StartsWith("A.") || n.StartsWith("MİM") || n.StartsWith("MIM") || n.StartsWith("ARC")) return "Mimari";
            if (n.StartsWith("S-") || n.StartsWith("S.") || n.StartsWith("STA") || n.StartsWith("STR")) return "Statik";
            if (n.StartsWith("M-") || n.StartsWith("M.") || n.StartsWith("MEK") || n.StartsWith("MEC") || n.StartsWith("HVAC")) return "Mekanik";
            if (n.StartsWith("E-") || n.StartsWith("E.") || n.StartsWith("ELK") || n.StartsWith("ELE")) return "Elektrik";
            // Both the P- and L- prefixes map to Peyzaj.
            if (n.StartsWith("P-") || n.StartsWith("L-") || n.StartsWith("PEY")) return "Peyzaj";
            // Name keywords are used only when no number prefix matched. For example, number "101"
            // with name "Zemin Kat Plan" matches "plan" and returns Mimari.
            var low = (name ?? "").ToLowerInvariant();
            if (low.Contains("mimari") || low.Contains("plan") || low.Contains("kesit") || low.Contains("görünüş")) return "Mimari";
            if (low.Contains("statik") || low.Contains("kalıp") || low.Contains("donatı")) return "Statik";
            if (low.Contains("mekanik") || low.Contains("tesisat") || low.Contains("havalandırma")) return "Mekanik";
            if (low.Contains("elektrik") || low.Contains("aydınlatma") || low.Contains("kuvvetli")) return "Elektrik";
            // The last fallback is the view type itself, or "Genel" when that is blank.
            return string.IsNullOrWhiteSpace(viewType) ? "Genel" : viewType;
        }
    }
}

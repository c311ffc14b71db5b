/*
 * Builds file names and subfolder paths from brace templates such as "{Number} - {Name}". Render
 * replaces each token with an item field, a date or a custom parameter, throws on unknown tokens
 * or stray braces, and passes the result through Safe. RenderSubfolder works from the job's first
 * item and is lenient: blanks get fallback text, and unknown tokens stay as their own text. Its
 * output is split into path segments, each cleaned by Safe. ExtractCustomTokens lists the
 * template's tokens that are neither reserved nor Date: selectors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SheetBatch.Core
{
    public static class Naming
    {
        // Reserved tokens. Every other token is looked up case-insensitively in the item's parameters.
        static readonly HashSet<string> BuiltInTokens = new(StringComparer.OrdinalIgnoreCase)
        { "number", "name", "revision", "model", "id", "date", "discipline", "format", "viewtype", "kind" };

        /// <summary>Token names of the template, excluding date-time selectors and reserved tokens.</summary>
        public static IReadOnlyList<string> ExtractCustomTokens(string template)
        {
            // A null or blank template yields an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(template)) return Array.Empty<string>();
            var tokens = new List<string>();
            // The pattern matches only brace pairs with no brace inside them. Duplicates are kept,
            // so "{Floor}-{Floor}" returns Floor twice.
            foreach (Match m in Regex.Matches(template, @"\{([^{}]+)\}"))
            {
                string t = m.Groups[1].Value;
                if (t.StartsWith("Date:", StringComparison.OrdinalIgnoreCase)) continue;
                if (BuiltInTokens.Contains(t)) continue;
                tokens.Add(t);
            }
            return tokens;
        }

        public static string Render(ExportItem item, ExportProfile profile, DateTime? clock = null)
        {
            // Passing clock fixes the time used for every date token in a single render.
            var now = clock ?? DateTime.Now;
            string tpl = profile.Template;
            if (string.IsNullOrWhiteSpace(tpl)) throw new ArgumentException("Dosya adı kuralı boş bırakılamaz.");
            string result = Regex.Replace(tpl, @"\{([^{}]+)\}", (match) =>
            {
                string tok = match.Groups[1].Value;
                // The text after the five-character "Date:" prefix is used as the format string
                // with the invariant culture, so "{Date:yyyy}" yields the four-digit year.
                if (tok.StartsWith("Date:", StringComparison.OrdinalIgnoreCase))
                    return now.ToString(tok.Substring(5), CultureInfo.InvariantCulture);
                // Tokens are lower-cased, so {NUMBER} and {number} both work. Any other token is
                // looked up in Parameters, whose comparer ignores case, and a token missing there
                // throws instead of rendering empty.
                return tok.ToLowerInvariant() switch
                {
                    "number" => item.Number,
                    "name" => item.Name,
                    "revision" => item.Revision,
                    "model" => item.Model,
                    "id" => item.Id.ToString(),
                    "discipline" => string.IsNullOrWhiteSpace(item.Discipline) ? ExportItem.InferDiscipline(item.Number, item.Name, item.ViewType) : item.Discipline,
                    "viewtype" => item.ViewType,
                    "kind" => item.Kind,
                    "date" => now.ToString("yyyy-MM-dd"),
                    _ => item.Parameters.TryGetValue(tok, out var customValue) ? customValue : throw new ArgumentException("Bilinmeyen adlandırma alanı: {" + tok + "}")
                };
            });
            // Nested or unmatched braces are not matched by the regex, so any brace left in the
            // template once its tokens are removed means a malformed template; braces in values stay.
            if (Regex.Replace(tpl, @"\{([^{}]+)\}", string.Empty).IndexOfAny(new[] { '{', '}' }) >= 0) throw new ArgumentException("Dosya adı kuralında eşleşmeyen süslü parantez var.");
            // Prefix and suffix are cleaned together with the result, so a slash in any value
            // becomes '_'. For example, Number "A/101" renders as "A_101 - …".
            return Safe(profile.Prefix + result + profile.Suffix);
        }

        public static string RenderSubfolder(ExportJob job, ExportProfile profile, DateTime? clock = null)
        {
            // An empty string means no subfolder at all.
            if (profile.SingleFolderMode) return string.Empty;
            string template = string.IsNullOrWhiteSpace(profile.SubfolderTemplate) ? "{Format}" : profile.SubfolderTemplate.Trim();
            var now = clock ?? DateTime.Now;
            // Only the first item feeds the tokens. An empty job uses a blank ExportItem, so
            // {Kind} gives "Sheet" and {Discipline} gives "Genel".
            var item = job.Items.FirstOrDefault() ?? new ExportItem();
            // The rendered text is split on either slash into segments, and each segment is
            // cleaned separately so it cannot escape its folder level. Unknown or empty custom
            // tokens become the token name itself instead of throwing.
            string[] parts = Regex.Replace(template, @"\{([^{}]+)\}", (match) =>
            {
                string tok = match.Groups[1].Value;
                if (tok.StartsWith("Date:", StringComparison.OrdinalIgnoreCase))
                    return now.ToString(tok.Substring(5), CultureInfo.InvariantCulture);
                return tok.ToLowerInvariant() switch
                {
                    "format" => job.Format,
                    "discipline" => string.IsNullOrWhiteSpace(item.Discipline) ? ExportItem.InferDiscipline(item.Number, item.Name, item.ViewType) : item.Discipline,
                    "revision" => string.IsNullOrWhiteSpace(item.Revision) ? "Rev-0" : item.Revision,
                    "model" => string.IsNullOrWhiteSpace(item.Model) ? "Proje" : item.Model,
                    "viewtype" => string.IsNullOrWhiteSpace(item.ViewType) ? item.Kind : item.ViewType,
                    "kind" => item.Kind,
                    "number" => item.Number,
                    "name" => item.Name,
                    "date" => now.ToString("yyyy-MM-dd"),
                    _ => item.Parameters.TryGetValue(tok, out var value) && !string.IsNullOrWhiteSpace(value) ? value : tok
                };
            })
            .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Safe)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
            // For example, "{Format}/{Discipline}" with PDF and Mimari gives Path.Combine("PDF",
            // "Mimari"). If the text was only slashes, there are no segments and the cleaned
            // format name is used.
            return parts.Length == 0 ? Safe(job.Format) : Path.Combine(parts);
        }

        /// <summary>
        /// Replaces control characters and the characters Windows forbids in file names with '_',
        /// then trims spaces and trailing dots. A blank result becomes "Untitled". The part before
        /// the first dot is checked against reserved device names, so "CON.pdf" becomes "_CON.pdf".
        /// Finally the name is cut to 100 characters, and trailing dots are trimmed again after the
        /// cut.
        /// </summary>
        public static string Safe(string name)
        {
            string invalid = "<>:\"/\\|?*";
            name = new string(name.Select(c => c < 32 || invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            if (string.IsNullOrWhiteSpace(name)) name = "Untitled";
            if (Regex.IsMatch(name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) name = "_" + name;
            if (name.Length > 100) name = name.Substring(0, 100).TrimEnd('.');
            return name;
        }
    }
}

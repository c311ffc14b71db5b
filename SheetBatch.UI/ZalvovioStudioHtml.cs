/*
 * Builds the single HTML page of a three-step export wizard that runs in a WebView, and moves JSON
 * between the .NET side and that page. BuildHtml joins a CSS head with a body of markup and
 * script. It embeds the caller's boot JSON in a non-executed script element that the page parses
 * on load. WriteStudioHtmlFile writes that page to disk and returns its path. SerializeJson and
 * EscapeScriptJson produce JSON text that can sit inside a script element, and DeserializeMessage
 * turns the strings the page posts back into StudioWebMessage objects or null. The class is static
 * and keeps no state between calls, so its methods can be called in any order.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SheetBatch.UI;

/// <summary>
/// Standalone WebView UI for Press (Revit 2023–2027). White / navy theme, Turkish copy,
/// sidebar wizard, live naming preview, Ghostscript-aware PDF defaults.
/// </summary>
public static class ZalvovioStudioHtml
{
    /// <summary>
    /// Serializes with default JsonSerializer options and then escapes the result, so the string
    /// can be placed inside a script element, for example as BuildHtml's bootJson. A null reference
    /// serializes to the text null. The page's init parses that and passes it to onZalvovioState,
    /// where the || {} fallback leaves STATE unchanged.
    /// </summary>
    public static string SerializeJson<T>(T value)
    {
        // The generic overload serializes by the declared type T, so properties that exist only on
        // a derived runtime type are left out, unless T is object, in which case the runtime type
        // is used.
        var json = JsonSerializer.Serialize(value);
        // Passing this result to BuildHtml escapes it a second time, which changes nothing. The
        // output contains none of the five characters the escaper replaces, only backslash-u
        // sequences.
        return EscapeScriptJson(json);
    }

    private static string EscapeScriptJson(string json)
    {
        // Prevent </script> injection while keeping valid JSON for JSON.parse on the document.
        return json
            .Replace("<", "\\u003c")
            .Replace(">", "\\u003e")
            .Replace("&", "\\u0026")
            .Replace("\u2028", "\\u2028")
            .Replace("\u2029", "\\u2029");
    }

    /// <summary>
    /// Parses one message string posted by the page's sendHost, which sends JSON.stringify of an
    /// object holding a cmd field plus that command's data. Every failure becomes null: blank
    /// input, malformed JSON, a JSON shape the type cannot bind, or the literal text null. Callers
    /// must therefore null-check and cannot learn why a message was rejected. No options object is
    /// passed, so default System.Text.Json rules apply, under which JSON names are matched
    /// case-sensitively against the names the type declares.
    /// </summary>
    public static StudioWebMessage? DeserializeMessage(string raw)
    {
        // Returning here for null, empty and whitespace-only text avoids the exception path.
        // Deserialize throws on an empty string rather than returning null.
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // The catch below takes every exception type, not only JsonException, so an exception
        // raised while building the StudioWebMessage also yields null.
        try
        {
            // Under default options, JSON properties with no matching member are ignored, so a
            // command carrying data the type does not model still parses.
            return JsonSerializer.Deserialize<StudioWebMessage>(raw);
        }
        catch
        {
            // Swallowing here means one bad message never propagates an exception to the caller;
            // the message is simply dropped.
            return null;
        }
    }

    /// <summary>
    /// Writes the page produced by BuildHtml under a fixed file name in a UI folder and returns the
    /// combined path. When outputDirectory is null, the folder is a three-level subfolder of the
    /// user's local application data folder, or of the temp folder if that path comes back empty.
    /// Every call rewrites the same file, so two callers using the same folder overwrite each
    /// other's page. An empty-string outputDirectory is not replaced by the default, and
    /// Directory.CreateDirectory throws ArgumentException for it.
    /// </summary>
    public static string WriteStudioHtmlFile(string bootJson, string? outputDirectory = null)
    {
        // GetFolderPath returns an empty string, not null, when the folder is unavailable for the
        // current user, which is why the next check tests for blank text.
        var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(local))
            local = Path.GetTempPath();

        // Only null selects the default folder; the ?? operator does not treat an empty or
        // whitespace outputDirectory as missing.
        var uiDir = outputDirectory
            ?? Path.Combine(local, "Kestrel", "Zalvovio", "ui");
        // CreateDirectory also creates every missing parent and does nothing if the folder already
        // exists, so repeated calls succeed and the write below never fails for a missing folder.
        Directory.CreateDirectory(uiDir);

        var fileName = "zalvovio-studio.html";
        var path = Path.Combine(uiDir, fileName);
        // The boot JSON is baked into the file itself. A page loaded from this path starts from
        // the state as of this call until onZalvovioState receives newer state.
        var html = BuildHtml(bootJson);
        // UTF8Encoding(false) writes no byte order mark; the page's meta charset declares utf-8,
        // and the Turkish text and emoji in the markup need a Unicode encoding. WriteAllText
        // creates the file, or truncates and overwrites an existing one.
        File.WriteAllText(path, html, new UTF8Encoding(false));
        // The returned path is uiDir joined with the file name, so it is absolute only when uiDir
        // is; with the default folder it always is.
        return path;
    }

    /// <summary>
    /// Returns the page as one string, head then body, without touching disk. In the script,
    /// profile edits are debounced: each change restarts a 120 ms timer, and only the last one
    /// posts sync_profile with collectProfileFromDom(). setStep refuses while an export is busy,
    /// while the user is signed out, and for any step past 0 when nothing is selected. Next on the
    /// last step posts run_export instead. onZalvovioState skips overwriting a text box that has
    /// focus, so typing is not lost when the host sends state back.
    /// </summary>
    public static string BuildHtml(string bootJson)
    {
        // The logo value is inserted verbatim between double quotes as an img src, so it must not
        // contain a double quote or it would end the attribute early.
        var logoDataUri = BrandAssets.GetLogoDataUri();
        // Used verbatim as the href of the icon link element, under the same rule: no double quote
        // inside.
        var iconDataUri = BrandAssets.GetIconDataUri();
        // Inserted verbatim at the top of the style element, before the :root variables. It is not
        // escaped, so it must not contain the text </style>.
        var fontFaceCss = BrandAssets.GetFontFaceCss();
        // A null bootJson becomes {}. The escaped text sits inside the script element with id
        // zalvovio-boot, whose type application/json keeps the browser from running it. On load,
        // init reads that element's textContent, parses it and passes the object to
        // window.onZalvovioState. That function merges it shallowly into STATE with Object.assign,
        // so keys the JSON omits keep their defaults. If parsing throws, the error is swallowed
        // and onZalvovioState never runs, leaving the initial markup, an empty item list and no
        // open access dialog.
        var bootScript = EscapeScriptJson(bootJson ?? "{}");
        // The head is plain C# strings up to the CSS, then one verbatim string in which each
        // doubled quote yields a single quote. Light colours are custom properties on :root, and
        // html[data-theme="dark"] overrides them. toggleTheme only flips that attribute, so
        // colours that should follow the theme must use var(). The 238px sidebar width appears in
        // .shell's grid column, in .sidebar and in .status-bar's left offset, and must change in
        // all three. [hidden] with !important lets the hidden attribute beat class rules such as
        // .progress-banner's display:flex.
        var head = "<!doctype html>\n"
            + "<html lang=\"tr\" data-theme=\"light\">\n"
            + "<head>\n"
            + "<meta charset=\"utf-8\">\n"
            + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n"
            + "<link rel=\"icon\" type=\"image/png\" href=\"" + iconDataUri + "\">\n"
            + "<title>Kestrel • Press Studio</title>\n"
            + "<style>\n" + fontFaceCss + "\n"
            + @":root {
  color-scheme: light;
  --font-heading: 'TT Firs Neue', 'TT Firs Neue Trl', 'Segoe UI', sans-serif;
  --font-body: 'Nexa-Book', 'Segoe UI', Inter, system-ui, sans-serif;
  --bg: #F4F6FA;
  --surface: #FFFFFF;
  --surface2: #EDF1F8;
  --surface3: #F8FAFC;
  --text: #0F172A;
  --muted: #475569;
  --line: #DCE3ED;
  --accent: #1763AB;
  --accent-hover: #12518E;
  --royal: #0000FB;
  --nav: #101E34;
  --navtext: #DBE4F4;
  --nav-active: #233758;
  --nav-border: #3E5681;
  --focus: #3158FF;
  --notice: #EAF0FF;
  --notice-border: #BFDBFE;
  --row-hover: #F0F7FF;
  --row-active: #E0F2FE;
  --green: #059669;
  --greenbg: #ECFDF5;
  --yellow: #D97706;
  --yellowbg: #FFF3CD;
  --red: #DC2626;
  --redbg: #FFE8E8;
}
html[data-theme=""dark""] {
  color-scheme: dark;
  --bg: #101724;
  --surface: #192435;
  --surface2: #223147;
  --surface3: #152030;
  --text: #EAF0FA;
  --muted: #B4C2D6;
  --line: #374861;
  --accent: #78B7FF;
  --accent-hover: #9AAEFF;
  --royal: #78B7FF;
  --nav: #0B111C;
  --navtext: #DBE4F4;
  --nav-active: #1E2F4D;
  --nav-border: #3E5681;
  --focus: #AFBEFF;
  --notice: #1D2E4A;
  --notice-border: #334E7B;
  --row-hover: #1E2C42;
  --row-active: #233B5E;
  --green: #6EE7B7;
  --greenbg: #13392B;
  --yellow: #FCD34D;
  --yellowbg: #423316;
  --red: #FCA5A5;
  --redbg: #471F26;
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--bg);
  color: var(--text);
  font: 13.5px/1.45 var(--font-body);
  user-select: none;
  overflow-x: hidden;
}
h1, h2, h3, h4, .brand-title, .card h2, .kpi-val, .nav-section-title, .eyebrow, .modal-header h3 {
  font-family: var(--font-heading);
}
button, input, select { font: inherit; }
button {
  cursor: pointer;
  border: 1px solid var(--line);
  background: var(--surface);
  color: var(--text);
  border-radius: 7px;
  padding: 7px 13px;
  font-weight: 600;
  font-size: 12.5px;
  transition: background .14s, border-color .14s, color .14s, transform .06s;
  display: inline-flex;
  align-items: center;
  justify-content: center;
  gap: 6px;
}
button:hover:not(:disabled) {
  background: var(--notice);
  border-color: var(--accent);
  color: var(--accent);
}
button:active:not(:disabled) { transform: translateY(1px); }
button:disabled { opacity: .48; cursor: default; }
button:focus-visible, input:focus-visible, select:focus-visible {
  outline: 2px solid var(--focus);
  outline-offset: 1px;
}
button.primary {
  background: #1763AB;
  color: #FFFFFF;
  border-color: #12518E;
  font-weight: 700;
  padding: 8px 18px;
}
button.primary:hover:not(:disabled) {
  background: #12518E;
  color: #FFFFFF;
  border-color: #0D3F70;
}
button.danger {
  background: #DC2626;
  color: #FFFFFF;
  border-color: #B91C1C;
  font-weight: 700;
}
button.danger:hover:not(:disabled) {
  background: #B91C1C;
  color: #FFFFFF;
}
button.subtle {
  background: var(--surface2);
  border-color: var(--line);
}
input[type=""text""], input[type=""search""], input[type=""number""], select {
  background: var(--surface);
  color: var(--text);
  border: 1px solid var(--line);
  border-radius: 7px;
  padding: 7px 11px;
  min-height: 36px;
  width: 100%;
  font-size: 12.5px;
}
input[type=""checkbox""] {
  width: 16px;
  height: 16px;
  accent-color: #1763AB;
  cursor: pointer;
}
.shell {
  display: grid;
  grid-template-columns: 238px minmax(0, 1fr);
  min-height: 100vh;
}
.sidebar {
  position: fixed;
  inset: 0 auto 0 0;
  width: 238px;
  background: var(--nav);
  color: var(--navtext);
  padding: 20px 15px 16px;
  display: flex;
  flex-direction: column;
  z-index: 20;
  border-right: 1px solid #1E3252;
}
.brand-badge {
  display: inline-flex;
  align-items: center;
  background: #FFFFFF;
  border: 1px solid #E2E8F0;
  border-radius: 7px;
  padding: 5px 10px;
  margin-bottom: 12px;
  width: fit-content;
  box-shadow: 0 2px 6px rgba(0, 0, 0, 0.16);
}
.brand-badge img {
  height: 20px;
  width: auto;
  display: block;
}
.brand-title {
  font-family: var(--font-heading);
  font-size: 24px;
  font-weight: 500;
  font-style: italic;
  letter-spacing: 0.7px;
  color: #FFFFFF;
  line-height: 1.08;
}
.brand-title span {
  display: block;
  font-family: var(--font-heading);
  font-style: normal;
  font-size: 9.5px;
  letter-spacing: 2px;
  font-weight: 600;
  color: #78B7FF;
  margin-top: 6px;
}
.product-label {
  font-size: 11px;
  color: #99ACC8;
  margin: 12px 0 18px;
  line-height: 1.4;
}
.nav-section-title {
  font-size: 10px;
  font-weight: 700;
  letter-spacing: 1.5px;
  text-transform: uppercase;
  color: #7F95B8;
  margin: 6px 6px 6px;
}
.nav-item {
  display: flex;
  align-items: center;
  justify-content: space-between;
  gap: 8px;
  width: 100%;
  text-align: left;
  background: transparent;
  color: var(--navtext);
  border: 1px solid transparent;
  border-radius: 8px;
  padding: 11px 11px;
  margin: 3px 0;
  font-weight: 600;
  font-size: 12.5px;
}
.nav-item:hover:not(:disabled) {
  background: #192B47;
  color: #FFFFFF;
  border-color: #2C4670;
}
.nav-item[aria-current=""page""] {
  background: var(--nav-active);
  border-color: var(--nav-border);
  color: #FFFFFF;
}
.nav-left {
  display: flex;
  align-items: center;
  gap: 9px;
}
.nav-mark {
  font-size: 11px;
  color: #78B7FF;
  font-family: Consolas, monospace;
  font-weight: 700;
}
.nav-pill {
  background: #1763AB;
  color: #FFFFFF;
  font-size: 10.5px;
  font-weight: 700;
  padding: 2px 7px;
  border-radius: 999px;
}
.sidebar-tools {
  margin-top: 16px;
  padding-top: 14px;
  border-top: 1px solid #1E3252;
  display: flex;
  flex-direction: column;
  gap: 6px;
}
.side-btn {
  width: 100%;
  justify-content: flex-start;
  background: #162640;
  color: #DBE4F4;
  border: 1px solid #284066;
  padding: 8px 11px;
  font-size: 12px;
}
.side-btn:hover:not(:disabled) {
  background: #1F365B;
  color: #FFFFFF;
  border-color: #78B7FF;
}
.sidebar-footer {
  margin-top: auto;
  padding-top: 14px;
  border-top: 1px solid #1E3252;
  font-size: 11px;
  color: #99ACC8;
  display: flex;
  gap: 8px;
  align-items: flex-start;
}
.live-dot {
  width: 7px;
  height: 7px;
  border-radius: 50%;
  background: #A4D9B9;
  margin-top: 4px;
  flex-shrink: 0;
  box-shadow: 0 0 8px #10B981;
}
main {
  grid-column: 2;
  min-width: 0;
  padding: 18px 24px 74px;
  max-width: 1760px;
  width: 100%;
  margin: 0 auto;
}
.hero-card {
  background: var(--surface);
  border: 1px solid var(--line);
  border-radius: 10px;
  padding: 14px 18px;
  margin-bottom: 12px;
  display: flex;
  align-items: center;
  justify-content: space-between;
  gap: 14px;
  flex-wrap: wrap;
  box-shadow: 0 1px 2px rgba(15, 23, 42, 0.03);
}
.hero-left {
  display: flex;
  align-items: center;
  gap: 14px;
  flex-wrap: wrap;
}
.eyebrow {
  font-size: 10.5px;
  letter-spacing: 1.6px;
  font-weight: 800;
  color: var(--accent);
  text-transform: uppercase;
}
h1 {
  font-size: 19px;
  margin: 2px 0 3px;
  font-weight: 800;
  letter-spacing: -0.2px;
}
.sub {
  color: var(--muted);
  font-size: 12px;
  margin: 0;
}
.hero-actions {
  display: flex;
  align-items: center;
  gap: 8px;
  flex-wrap: wrap;
}
.pill-badge {
  background: var(--notice);
  color: var(--accent);
  border: 1px solid var(--notice-border);
  padding: 4px 11px;
  border-radius: 999px;
  font-size: 11px;
  font-weight: 800;
}
.preview-banner {
  border-left: 4px solid var(--accent);
  background: var(--notice);
  border-top: 1px solid var(--notice-border);
  border-right: 1px solid var(--notice-border);
  border-bottom: 1px solid var(--notice-border);
  border-radius: 8px;
  padding: 10px 14px;
  font-size: 12px;
  font-weight: 600;
  margin-bottom: 12px;
}
.kpi-grid {
  display: grid;
  grid-template-columns: repeat(2, minmax(0, 1fr));
  gap: 10px;
  margin-bottom: 12px;
}
.kpi {
  background: var(--surface);
  border: 1px solid var(--line);
  border-radius: 9px;
  padding: 11px 14px;
  box-shadow: 0 1px 2px rgba(15, 23, 42, 0.02);
}
.kpi-label {
  color: var(--muted);
  font-size: 10.5px;
  text-transform: uppercase;
  font-weight: 700;
  letter-spacing: 0.4px;
}
.kpi-val {
  font-size: 20px;
  font-weight: 800;
  margin: 3px 0 2px;
  color: var(--accent);
}
.kpi-val.good { color: var(--green); }
.kpi-sub {
  color: var(--muted);
  font-size: 11px;
  white-space: nowrap;
  overflow: hidden;
  text-overflow: ellipsis;
}
.card {
  background: var(--surface);
  border: 1px solid var(--line);
  border-radius: 10px;
  padding: 15px 18px;
  margin-bottom: 12px;
  box-shadow: 0 1px 2px rgba(15, 23, 42, 0.03);
}
.card-title-row {
  display: flex;
  align-items: center;
  justify-content: space-between;
  gap: 12px;
  margin-bottom: 10px;
  flex-wrap: wrap;
}
.card h2 {
  margin: 0;
  font-size: 15px;
  font-weight: 700;
  color: var(--accent);
}
.filter-grid {
  display: grid;
  grid-template-columns: 145px 165px 175px minmax(180px, 1fr) auto;
  gap: 8px;
  align-items: center;
  margin-bottom: 10px;
}
.toolbar-row {
  display: flex;
  align-items: center;
  justify-content: space-between;
  gap: 10px;
  flex-wrap: wrap;
  margin-bottom: 10px;
}
.toolbar-group {
  display: flex;
  align-items: center;
  gap: 8px;
  flex-wrap: wrap;
}
.check-pill {
  display: inline-flex;
  align-items: center;
  gap: 7px;
  background: var(--surface3);
  border: 1px solid var(--line);
  border-radius: 7px;
  padding: 5px 10px;
  font-size: 12px;
  font-weight: 600;
  cursor: pointer;
}
.table-wrap {
  border: 1px solid var(--line);
  border-radius: 9px;
  background: var(--surface);
  overflow: auto;
  max-height: 41vh;
}
table {
  width: 100%;
  border-collapse: collapse;
  text-align: left;
  font-size: 12px;
}
th {
  position: sticky;
  top: 0;
  background: var(--surface2);
  color: var(--accent);
  font-weight: 700;
  font-size: 11px;
  text-transform: uppercase;
  letter-spacing: 0.3px;
  padding: 10px 11px;
  border-bottom: 1px solid var(--line);
  z-index: 2;
  white-space: nowrap;
}
td {
  padding: 8px 11px;
  border-bottom: 1px solid var(--line);
  vertical-align: middle;
}
tr.item-row { cursor: pointer; }
tr.item-row:hover { background: var(--row-hover); }
tr.item-row.selected-row {
  background: var(--row-active);
}
code.num-code {
  color: var(--accent);
  font-family: Consolas, monospace;
  font-weight: 700;
  font-size: 12px;
}
.preview-pill {
  display: inline-block;
  background: var(--surface2);
  border: 1px solid var(--line);
  padding: 2px 8px;
  border-radius: 5px;
  font-family: Consolas, monospace;
  font-size: 11.5px;
  color: var(--text);
}
.badge {
  display: inline-block;
  padding: 2px 8px;
  border-radius: 999px;
  font-size: 10.5px;
  font-weight: 700;
  background: var(--notice);
  color: var(--accent);
  border: 1px solid var(--notice-border);
}
.naming-card {
  background: var(--surface2);
  border: 1px solid var(--notice-border);
  border-radius: 9px;
  padding: 12px 14px;
  margin-top: 12px;
}
.naming-grid {
  display: grid;
  grid-template-columns: 130px minmax(220px, 1fr) 130px 190px;
  gap: 10px;
  align-items: end;
}
.field-label {
  display: block;
  font-size: 11.5px;
  font-weight: 700;
  color: var(--accent);
  margin-bottom: 4px;
}
.token-row {
  display: flex;
  align-items: center;
  gap: 6px;
  flex-wrap: wrap;
  margin-top: 8px;
}
.token-chip {
  font-family: Consolas, monospace;
  font-size: 11px;
  padding: 3px 8px;
  border-radius: 5px;
  background: var(--surface);
  border: 1px solid var(--line);
  color: var(--accent);
  font-weight: 700;
  cursor: pointer;
}
.token-chip:hover {
  background: var(--accent);
  color: #FFFFFF;
  border-color: var(--accent);
}
.format-pills {
  display: flex;
  flex-wrap: wrap;
  gap: 8px;
  padding: 12px;
  background: var(--surface2);
  border: 1px solid var(--line);
  border-radius: 9px;
  margin-bottom: 14px;
}
.fmt-pill {
  display: inline-flex;
  align-items: center;
  gap: 7px;
  padding: 7px 13px;
  border-radius: 8px;
  background: var(--surface);
  border: 1px solid var(--line);
  font-weight: 700;
  font-size: 12.5px;
  cursor: pointer;
}
.fmt-pill.active {
  background: var(--notice);
  border-color: var(--accent);
  color: var(--accent);
}
.fmt-pill.disabled {
  opacity: 0.45;
  cursor: not-allowed;
}
.settings-grid {
  display: grid;
  grid-template-columns: repeat(3, minmax(0, 1fr));
  gap: 14px;
}
.form-stack {
  display: flex;
  flex-direction: column;
  gap: 9px;
}
.hint {
  font-size: 11.5px;
  color: var(--muted);
  margin: 2px 0;
  line-height: 1.45;
}
.folder-bar {
  display: grid;
  grid-template-columns: minmax(0, 1fr) auto auto;
  gap: 8px;
  align-items: center;
  margin: 10px 0;
}
.progress-banner {
  background: #0F172A;
  color: #FFFFFF;
  border: 1px solid #1763AB;
  border-radius: 9px;
  padding: 12px 16px;
  margin-bottom: 12px;
  display: flex;
  align-items: center;
  justify-content: space-between;
  gap: 14px;
}
.progress-track {
  height: 8px;
  background: #1E293B;
  border-radius: 999px;
  overflow: hidden;
  margin-top: 6px;
}
.progress-fill {
  height: 100%;
  background: linear-gradient(90deg, #38BDF8 0%, #818CF8 50%, #38BDF8 100%);
  background-size: 200% 100%;
  animation: progShimmer 1.6s linear infinite;
  transition: width .15s ease;
}
@keyframes progShimmer {
  0% { background-position: 200% 0; }
  100% { background-position: 0% 0; }
}
.status-bar {
  position: fixed;
  bottom: 0;
  left: 238px;
  right: 0;
  z-index: 30;
  min-height: 52px;
  border-top: 1px solid var(--line);
  background: var(--surface);
  display: flex;
  align-items: center;
  justify-content: space-between;
  padding: 8px 24px;
  box-shadow: 0 -3px 12px rgba(15, 23, 42, 0.05);
}
.status-left {
  display: flex;
  align-items: center;
  gap: 10px;
  min-width: 0;
}
.status-dot {
  width: 8px;
  height: 8px;
  border-radius: 50%;
  background: var(--green);
  flex-shrink: 0;
}
.status-bar[data-busy=""true""] .status-dot {
  background: var(--accent);
  animation: pulse 1s ease-in-out infinite;
}
.status-meta {
  display: flex;
  flex-direction: column;
  min-width: 0;
}
.status-count {
  font-weight: 700;
  font-size: 12px;
  color: var(--accent);
}
.status-text {
  font-size: 11.5px;
  color: var(--muted);
  white-space: nowrap;
  overflow: hidden;
  text-overflow: ellipsis;
}
.status-actions {
  display: flex;
  align-items: center;
  gap: 8px;
  flex-shrink: 0;
}
#parametricallyLiveToast {
  position: fixed;
  right: 22px;
  bottom: 64px;
  z-index: 9999;
  background: #0F172A;
  color: #FFFFFF;
  border-left: 4px solid #1763AB;
  border-radius: 8px;
  padding: 10px 14px;
  font-size: 12px;
  font-weight: 700;
  box-shadow: 0 8px 24px rgba(15, 23, 42, 0.22);
  display: none;
  max-width: 440px;
}
dialog {
  background: var(--surface);
  color: var(--text);
  border: 1px solid var(--line);
  border-radius: 12px;
  max-width: 520px;
  width: calc(100% - 32px);
  padding: 20px 22px;
  box-shadow: 0 20px 45px rgba(15, 23, 42, 0.3);
}
dialog::backdrop { background: rgba(15, 23, 42, 0.55); }
[hidden] { display: none !important; }
@keyframes pulse { 50% { opacity: .35; } }
@media (max-width: 1020px) {
  .kpi-grid { grid-template-columns: repeat(2, minmax(0, 1fr)); }
  .settings-grid { grid-template-columns: 1fr; }
  .naming-grid { grid-template-columns: 1fr 1fr; }
  .filter-grid { grid-template-columns: 1fr 1fr; }
}
</style>
</head>
";

        // The body contains five parts. The fixed sidebar's step buttons call setStep, and its
        // tool buttons post host commands. The main column holds KPI cards, a progress banner and
        // three step sections, with only step-0 shown at first. A fixed footer carries Back and
        // Next, followed by the toast box and two dialogs. Many script functions look elements up
        // by id and use them without a null check, so an id renamed here must be renamed in the
        // script too. While STATE.access.authorized is falsy, the access dialog's oncancel blocks
        // closing with Escape, and tryCloseAccessModal refuses in the same way.
        var body = "<body>\n"
            + "<div class=\"shell\">\n"
            + "  <aside class=\"sidebar\">\n"
            + "    <div class=\"brand-badge\">\n"
            + "      <img src=\"" + logoDataUri + "\" alt=\"Kestrel\">\n"
            + "    </div>\n"
            + "    <div class=\"brand-title\">PRESS<span>KESTREL DESIGN</span></div>\n"
            + "    <div class=\"product-label\">Revit 2023–2027 için toplu pafta, görünüş ve BIM dışa aktarma stüdyosu.</div>\n"
            + "\n"
            + "    <div class=\"nav-section-title\">İş Akışı Adımları</div>\n"
            + "    <nav aria-label=\"Press adımları\">\n"
            + "      <button type=\"button\" class=\"nav-item\" id=\"nav-step-0\" aria-current=\"page\" onclick=\"setStep(0)\">\n"
            + "        <span class=\"nav-left\"><span class=\"nav-mark\">01</span><span>Pafta & Görünüşler</span></span>\n"
            + "        <span class=\"nav-pill\" id=\"nav-badge-0\">0</span>\n"
            + "      </button>\n"
            + "      <button type=\"button\" class=\"nav-item\" id=\"nav-step-1\" onclick=\"setStep(1)\">\n"
            + "        <span class=\"nav-left\"><span class=\"nav-mark\">02</span><span>Biçimler & Motor</span></span>\n"
            + "        <span class=\"nav-pill\" id=\"nav-badge-1\">1</span>\n"
            + "      </button>\n"
            + "      <button type=\"button\" class=\"nav-item\" id=\"nav-step-2\" onclick=\"setStep(2)\">\n"
            + "        <span class=\"nav-left\"><span class=\"nav-mark\">03</span><span>Oluştur & Aktar</span></span>\n"
            + "        <span class=\"nav-pill\" id=\"nav-badge-2\">0</span>\n"
            + "      </button>\n"
            + "    </nav>\n"
            + "\n"
            + "    <div class=\"sidebar-tools\">\n"
            + "      <div class=\"nav-section-title\">Profiller ve Bulut Yönetim</div>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"sendHost('load_profile')\">📂 Profil Aç (.json)</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"sendHost('save_profile')\">💾 Profili Kaydet (.json)</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" id=\"btn-cloud-save\" onclick=\"cloudSaveAction()\">☁\uFE0F Profili Buluta Yedekle</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" id=\"btn-cloud-load\" onclick=\"cloudLoadAction()\">☁\uFE0F Buluttan Profil Yükle</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"openAccessModal()\">🔑 Hesap ve Lisans</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"openReportModal()\">🐞 Hata / Destek Bildir</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"sendHost('open_folder')\">↗ Çıktı Klasörünü Aç</button>\n"
            + "      <button type=\"button\" class=\"side-btn\" onclick=\"sendHost('toggle_classic_wpf')\">⚙\uFE0F Klasik WPF Görünümü</button>\n"
            + "    </div>\n"
            + "\n"
            + "    <div class=\"sidebar-footer\">\n"
            + "      <span class=\"live-dot\" id=\"sidebar-auth-dot\"></span>\n"
            + "      <div>\n"
            + "        <strong style=\"color:#FFFFFF;display:block;\">Kestrel Press</strong>\n"
            + "        <span id=\"sidebar-engine-note\">Revit 2023–2027 Hazır</span>\n"
            + "      </div>\n"
            + "    </div>\n"
            + "  </aside>\n"
            + "\n"
            + "  <main>\n"
            + "    <header class=\"hero-card\">\n"
            + "      <div class=\"hero-left\">\n"
            + "        <div>\n"
            + "          <div class=\"eyebrow\">KESTREL DESIGN • PRESS STUDIO v1.1.0</div>\n"
            + "          <h1 id=\"page-heading\">01 · Pafta ve Görünüş Seçimi</h1>\n"
            + "          <p class=\"sub\" id=\"model-subtitle\">Proje yükleniyor…</p>\n"
            + "        </div>\n"
            + "      </div>\n"
            + "      <div class=\"hero-actions\">\n"
            + "        <button type=\"button\" class=\"subtle\" onclick=\"sendHost('assistant')\">Asistan</button>\n"
            + "        <button type=\"button\" class=\"subtle\" onclick=\"sendHost('refresh_items')\" title=\"Revit açıkken eklenen veya güncellenen paftaları, görünüşleri ve pafta setlerini anında yeniler\">🔄 Projeyi Yenile</button>\n"
            + "        <button type=\"button\" class=\"subtle\" onclick=\"openReportModal()\" title=\"Yaşadığınız bir hatayı veya önerinizi doğrudan Kestrel teknik ekibine iletin\">🐞 Hata Bildir</button>\n"
            + "        <span class=\"pill-badge\" id=\"auth-pill\" onclick=\"openAccessModal()\" style=\"cursor:pointer;\">🔒 Giriş Gerekli</span>\n"
            + "        <span class=\"pill-badge\" id=\"revit-badge\">Revit 2023–2027</span>\n"
            + "        <button type=\"button\" class=\"subtle\" onclick=\"toggleTheme()\" id=\"theme-btn\">🌓 Açık / Koyu</button>\n"
            + "      </div>\n"
            + "    </header>\n"
            + "\n"
            + "    <div id=\"preview-banner\" class=\"preview-banner\" hidden>\n"
            + "      ÖNİZLEME MODU • Örnek mimari proje verileri gösteriliyor. Gerçek PDF/CAD/IFC/NWC üretimi için Press’i Revit 2023–2027 içinde çalıştırın; burada örnek XML, Teslim Tutanağı ve ZIP paketi üretilebilir.\n"
            + "    </div>\n"
            + "\n"
            + "    <div class=\"kpi-grid\">\n"
            + "      <div class=\"kpi\">\n"
            + "        <div class=\"kpi-label\">Seçili Pafta / Görünüş</div>\n"
            + "        <div class=\"kpi-val\" id=\"kpi-selected\">0 / 0</div>\n"
            + "        <div class=\"kpi-sub\" id=\"kpi-visible\">0 kayıt listede gösteriliyor</div>\n"
            + "      </div>\n"
            + "      <div class=\"kpi\">\n"
            + "        <div class=\"kpi-label\">Planlanan Çıktı İşi</div>\n"
            + "        <div class=\"kpi-val\" id=\"kpi-jobs\">0 İş</div>\n"
            + "        <div class=\"kpi-sub\" id=\"kpi-formats\">Biçim: PDF</div>\n"
            + "      </div>\n"
            + "    </div>\n"
            + "\n"
            + "    <div id=\"progress-box\" class=\"progress-banner\" hidden>\n"
            + "      <div style=\"flex:1;min-width:0;\">\n"
            + "        <div style=\"display:flex;align-items:center;justify-content:space-between;gap:12px;\">\n"
            + "          <div id=\"progress-title\" style=\"font-weight:700;font-size:12.5px;\">⚡ Hazırlık: İlk pafta render motoru başlatılıyor…</div>\n"
            + "          <span id=\"progress-pct\" style=\"font-size:11.5px;font-weight:700;color:#38BDF8;white-space:nowrap;\">%5</span>\n"
            + "        </div>\n"
            + "        <div class=\"progress-track\"><div id=\"progress-fill\" class=\"progress-fill\" style=\"width:5%\"></div></div>\n"
            + "      </div>\n"
            + "      <button type=\"button\" class=\"danger\" onclick=\"sendHost('cancel_export')\">⏹ Durdur</button>\n"
            + "    </div>\n"
            + "\n"
            + "    <!-- STEP 01: SELECTION -->\n"
            + "    <section id=\"step-0\" class=\"step-view\">\n"
            + "      <div class=\"card\">\n"
            + "        <div class=\"filter-grid\">\n"
            + "          <select id=\"kind-filter\" aria-label=\"Kapsam filtresi\" onchange=\"onFilterChanged()\">\n"
            + "            <option value=\"Sheet\">Paftalar</option>\n"
            + "            <option value=\"View\">Görünüşler</option>\n"
            + "            <option value=\"All\">Tümü (Pafta + Görünüş)</option>\n"
            + "          </select>\n"
            + "          <select id=\"type-filter\" aria-label=\"Görünüş türü filtresi\" onchange=\"onFilterChanged()\"></select>\n"
            + "          <select id=\"set-filter\" aria-label=\"Revit pafta seti filtresi\" onchange=\"onSetFilterChanged()\"></select>\n"
            + "          <input id=\"search-box\" type=\"search\" placeholder=\"🔍 Hızlı Pafta Ara (Ctrl+F) — Numara, ad, disiplin, revizyon, boyut, uyarı veya dosya adı…\" oninput=\"onFilterChanged()\">\n"
            + "          <button type=\"button\" onclick=\"clearSearch()\">Temizle</button>\n"
            + "        </div>\n"
            + "\n"
            + "        <div id=\"quick-sets-row\" class=\"token-row\" style=\"margin-top:0;margin-bottom:10px;padding:7px 11px;background:var(--surface2);border:1px solid var(--line);border-radius:8px;\">\n"
            + "          <span class=\"hint\" style=\"font-weight:700;color:var(--accent);\">📋 Revit Pafta Setleri (Tek Tıkla Seç):</span>\n"
            + "          <div id=\"quick-sets-chips\" style=\"display:flex;gap:6px;flex-wrap:wrap;\"></div>\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"toolbar-row\">\n"
            + "          <div class=\"toolbar-group\">\n"
            + "            <button type=\"button\" onclick=\"selectVisible(true)\">✓ Görünenleri Seç</button>\n"
            + "            <button type=\"button\" onclick=\"selectAll(false)\">✕ Seçimi Kaldır</button>\n"
            + "            <label class=\"check-pill\">\n"
            + "              <input type=\"checkbox\" id=\"only-open\" onchange=\"onFilterChanged()\">\n"
            + "              <span>Yalnızca açık olanlar</span>\n"
            + "            </label>\n"
            + "            <label class=\"check-pill\" title=\"Boş pafta, eksik antet, eksik revizyon veya açık CropBox uyarısı bulunanları filtrele\">\n"
            + "              <input type=\"checkbox\" id=\"only-warnings\" onchange=\"onFilterChanged()\">\n"
            + "              <span>⚠\uFE0F Yalnızca Uyarılı Olanlar</span>\n"
            + "            </label>\n"
            + "            <label class=\"check-pill\" id=\"lbl-include-linked\" title=\"Bağlı Revit modellerindeki (Linked RVT) paftaları da listeye dahil et\">\n"
            + "              <input type=\"checkbox\" id=\"include-linked\" checked onchange=\"onProfileEdited();onFilterChanged()\">\n"
            + "              <span id=\"txt-include-linked\">🔗 Bağlı Modeller Dahil</span>\n"
            + "            </label>\n"
            + "          </div>\n"
            + "          <div class=\"toolbar-group\">\n"
            + "            <input type=\"text\" id=\"set-name\" placeholder=\"Yeni küme adı…\" style=\"width:165px;\">\n"
            + "            <button type=\"button\" onclick=\"saveNewSet()\">Küme Kaydet</button>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"table-wrap\">\n"
            + "          <table aria-label=\"Pafta ve görünüş listesi\">\n"
            + "            <thead>\n"
            + "              <tr>\n"
            + "                <th style=\"width:44px;text-align:center;\">Seç</th>\n"
            + "                <th style=\"width:105px;\">Numara</th>\n"
            + "                <th>Pafta / Görünüş Adı & Kalite Kontrolü</th>\n"
            + "                <th style=\"width:115px;\">Tür / Disiplin</th>\n"
            + "                <th style=\"width:65px;\">Rev.</th>\n"
            + "                <th style=\"width:130px;\">Antet Boyutu</th>\n"
            + "                <th style=\"width:130px;\" id=\"param-col-header\">Parametre</th>\n"
            + "                <th style=\"width:26%;\">Dosya Adı Önizlemesi</th>\n"
            + "              </tr>\n"
            + "            </thead>\n"
            + "            <tbody id=\"items-tbody\"></tbody>\n"
            + "          </table>\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"naming-card\">\n"
            + "          <div class=\"naming-grid\">\n"
            + "            <div>\n"
            + "              <label class=\"field-label\" for=\"prefix-box\">Önek</label>\n"
            + "              <input type=\"text\" id=\"prefix-box\" oninput=\"onProfileEdited()\">\n"
            + "            </div>\n"
            + "            <div>\n"
            + "              <label class=\"field-label\" for=\"template-box\">Dosya Adı Kuralı</label>\n"
            + "              <input type=\"text\" id=\"template-box\" value=\"{Number} - {Name}\" oninput=\"onProfileEdited()\">\n"
            + "            </div>\n"
            + "            <div>\n"
            + "              <label class=\"field-label\" for=\"suffix-box\">Sonek</label>\n"
            + "              <input type=\"text\" id=\"suffix-box\" oninput=\"onProfileEdited()\">\n"
            + "            </div>\n"
            + "            <div>\n"
            + "              <label class=\"field-label\" for=\"param-picker\">Parametre Sütunu</label>\n"
            + "              <select id=\"param-picker\" onchange=\"onParameterColumnChanged()\"></select>\n"
            + "            </div>\n"
            + "          </div>\n"
            + "          <div class=\"token-row\">\n"
            + "            <span class=\"hint\" style=\"margin-right:4px;\">Hızlı Alan Ekle:</span>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Number}')\">{Number}</button>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Name}')\">{Name}</button>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Discipline}')\">{Discipline}</button>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Revision}')\">{Revision}</button>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Model}')\">{Model}</button>\n"
            + "            <button type=\"button\" class=\"token-chip\" onclick=\"insertToken('{Date:yyyy-MM-dd}')\">{Date:yyyy-MM-dd}</button>\n"
            + "            <span class=\"hint\" style=\"margin-left:auto;\">Seçimler filtre veya sekme değiştiğinde korunur.</span>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "      </div>\n"
            + "    </section>\n"
            + "\n"
            + "    <!-- STEP 02: FORMATS -->\n"
            + "    <section id=\"step-1\" class=\"step-view\" hidden>\n"
            + "      <div class=\"card\">\n"
            + "        <div class=\"card-title-row\">\n"
            + "          <div>\n"
            + "            <h2>Tek Seçimle Çoklu Çıktı Biçimleri</h2>\n"
            + "            <p class=\"hint\">İhtiyacınız olan tüm çıktı biçimlerini işaretleyin. IFC ve NWC yalnızca 3B görünüşlerle kullanılır.</p>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "        <div id=\"format-pills\" class=\"format-pills\"></div>\n"
            + "\n"
            + "        <div class=\"settings-grid\">\n"
            + "          <div class=\"card\" style=\"margin-bottom:0;\">\n"
            + "            <h2>PDF & Ghostscript Büyük Dosya Motoru</h2>\n"
            + "            <p class=\"hint\" id=\"pdf-engine-hint\">Otomatik • Ghostscript + Revit Yerel PDF motoru</p>\n"
            + "            <div class=\"form-stack\" style=\"margin-top:10px;\">\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"pdf-engine\">PDF Motoru</label>\n"
            + "                <select id=\"pdf-engine\" onchange=\"onProfileEdited()\">\n"
            + "                  <option value=\"Auto\">Otomatik (Ghostscript + Revit Yerel)</option>\n"
            + "                  <option value=\"RevitNative\">Yalnızca Revit Yerel Motoru</option>\n"
            + "                </select>\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"pdf-quality\">Büyük PDF Optimizasyonu</label>\n"
            + "                <select id=\"pdf-quality\" onchange=\"onProfileEdited()\">\n"
            + "                  <option value=\"Prepress\">Baskı kalitesi (300 DPI • Sıkıştırılmış)</option>\n"
            + "                  <option value=\"Compact\">Yüksek sıkıştırma (150 DPI • Küçük boyut)</option>\n"
            + "                  <option value=\"Raw\">Ham Revit çıktısı (Sıkıştırmasız)</option>\n"
            + "                </select>\n"
            + "              </div>\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"auto-detect-paper\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>📐 Her paftanın antet boyutunu otomatik algıla (%100 ölçek)</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\" id=\"lbl-combine-pdf\">\n"
            + "                <input type=\"checkbox\" id=\"combine-pdf\" onchange=\"onProfileEdited()\">\n"
            + "                <span id=\"txt-combine-pdf\">Tek PDF dosyasında birleştir</span>\n"
            + "              </label>\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"combined-name\">Birleşik Dosya Adı</label>\n"
            + "                <input type=\"text\" id=\"combined-name\" value=\"Drawing set\" oninput=\"onProfileEdited()\">\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"pdf-color\">Renk Modu</label>\n"
            + "                <select id=\"pdf-color\" onchange=\"onProfileEdited()\">\n"
            + "                  <option value=\"Color\">Renkli</option>\n"
            + "                  <option value=\"GrayScale\">Gri tonlama</option>\n"
            + "                  <option value=\"BlackLine\">Siyah çizgiler</option>\n"
            + "                </select>\n"
            + "              </div>\n"
            + "              <div style=\"display:grid;grid-template-columns:1fr 1fr;gap:8px;\">\n"
            + "                <div>\n"
            + "                  <label class=\"field-label\" for=\"pdf-paper\">Kağıt Boyutu</label>\n"
            + "                  <select id=\"pdf-paper\" onchange=\"onProfileEdited()\">\n"
            + "                    <option value=\"Default\">Paftanın kendi boyutu</option>\n"
            + "                    <option value=\"ISO_A0\">A0</option>\n"
            + "                    <option value=\"ISO_A1\">A1</option>\n"
            + "                    <option value=\"ISO_A2\">A2</option>\n"
            + "                    <option value=\"ISO_A3\">A3</option>\n"
            + "                    <option value=\"ISO_A4\">A4</option>\n"
            + "                  </select>\n"
            + "                </div>\n"
            + "                <div>\n"
            + "                  <label class=\"field-label\" for=\"pdf-orientation\">Yön</label>\n"
            + "                  <select id=\"pdf-orientation\" onchange=\"onProfileEdited()\">\n"
            + "                    <option value=\"Auto\">Otomatik</option>\n"
            + "                    <option value=\"Portrait\">Dikey</option>\n"
            + "                    <option value=\"Landscape\">Yatay</option>\n"
            + "                  </select>\n"
            + "                </div>\n"
            + "              </div>\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"pdf-raster\" onchange=\"onProfileEdited()\">\n"
            + "                <span>Raster işleme kullan</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\" title=\"Seçilen paftalar 5 saniye boyunca sabit kaldığında arka planda düşük CPU önceliğiyle ön-render alıp önbelleğe yazar; dışa aktarma hızını katlar\">\n"
            + "                <input type=\"checkbox\" id=\"smart-prewarm\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>⚡ 5 sn sonra seçili paftaları arka planda ön-hazırla (Düşük CPU Önbellek)</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\" title=\"Ghostscript birleştirme, sıkıştırma ve ZIP arşivleme işlemlerini arka planda düşük CPU ile çalıştırarak Revit'i serbest bırakır\">\n"
            + "                <input type=\"checkbox\" id=\"background-export\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>🔄 Arka plan dışa aktarma & düşük CPU sıkıştırma modu</span>\n"
            + "              </label>\n"
            + "            </div>\n"
            + "          </div>\n"
            + "\n"
            + "          <div class=\"card\" style=\"margin-bottom:0;\">\n"
            + "            <h2>CAD (DWG / DXF / DGN / DWF)</h2>\n"
            + "            <p class=\"hint\">Projedeki kayıtlı CAD dışa aktarma kurulumları</p>\n"
            + "            <div class=\"form-stack\" style=\"margin-top:10px;\">\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"dwg-setup\">DWG / DXF Ayarı</label>\n"
            + "                <select id=\"dwg-setup\" onchange=\"onProfileEdited()\"></select>\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"dgn-setup\">DGN Ayarı</label>\n"
            + "                <select id=\"dgn-setup\" onchange=\"onProfileEdited()\"></select>\n"
            + "              </div>\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"merge-xrefs\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>DWG dış referanslarını (Xref) birleştir</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"clean-pcp\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>🧹 DWG sonrası gereksiz .PCP kalem dosyalarını otomatik temizle</span>\n"
            + "              </label>\n"
            + "              <p class=\"hint\">Her pafta ayrı bir CAD işi oluşturur. Xref birleştirme ve PCP temizliği ile teslim klasörü düzenli tutulur.</p>\n"
            + "              <div>\n"
            + "                <span class=\"field-label\">DWF / DWFx</span>\n"
            + "                <p class=\"hint\">Seçilen her pafta veya görünüş için Revit'in varsayılan DWF ayarlarıyla ayrı dosya üretilir.</p>\n"
            + "              </div>\n"
            + "            </div>\n"
            + "          </div>\n"
            + "\n"
            + "          <div class=\"card\" style=\"margin-bottom:0;\">\n"
            + "            <h2>Görsel, BIM (IFC / NWC) ve XML</h2>\n"
            + "            <p class=\"hint\">Yüksek çözünürlüklü görsel ve 3B model çıktıları</p>\n"
            + "            <div class=\"form-stack\" style=\"margin-top:10px;\">\n"
            + "              <div>\n"
            + "                <label class=\"field-label\" for=\"image-pixels\">Görüntü Genişliği (Piksel)</label>\n"
            + "                <input type=\"number\" id=\"image-pixels\" value=\"2400\" min=\"256\" max=\"16000\" oninput=\"onProfileEdited()\">\n"
            + "                <p class=\"hint\">PNG, JPEG, TIFF, BMP, TARGA · 300 DPI · 256–16000 piksel</p>\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <span class=\"field-label\">IFC (3B Görünüş)</span>\n"
            + "                <p class=\"hint\">IFC 2x3 Coordination View 2.0. Seçili 3B görünüşün görünür elemanlarını aktarır.</p>\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <span class=\"field-label\">NWC (Navisworks)</span>\n"
            + "                <p class=\"hint\">Navisworks Export Utility kurulu olmalıdır. Her 3B görünüş ayrı bir NWC oluşturur.</p>\n"
            + "              </div>\n"
            + "              <div>\n"
            + "                <span class=\"field-label\">XML (Parametre Paketi)</span>\n"
            + "                <p class=\"hint\">Seçili öğelerin ve proje bilgilerinin parametrelerini yapılandırılmış XML olarak kaydeder.</p>\n"
            + "              </div>\n"
            + "            </div>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "      </div>\n"
            + "    </section>\n"
            + "\n"
            + "    <!-- STEP 03: CREATE & EXPORT -->\n"
            + "    <section id=\"step-2\" class=\"step-view\" hidden>\n"
            + "      <div class=\"card\">\n"
            + "        <div class=\"card-title-row\">\n"
            + "          <div>\n"
            + "            <h2>Dışa Aktarma Planı, Klasör Kırılımı ve Teslim Paketi</h2>\n"
            + "            <p class=\"hint\">Dinamik alt klasör kırılımı, resmi Pafta Teslim Tutanağı (Excel + HTML) ve tek tıkla ZIP teslim arşivi seçeneklerini yapılandırın.</p>\n"
            + "          </div>\n"
            + "          <div style=\"display:flex;gap:8px;\">\n"
            + "            <button type=\"button\" class=\"primary\" onclick=\"sendHost('open_folder')\">📂 Çıktı Klasörünü Aç ↗</button>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"folder-bar\">\n"
            + "          <input type=\"text\" id=\"output-folder\" placeholder=\"Çıktı klasörü yolu…\" oninput=\"onProfileEdited()\">\n"
            + "          <button type=\"button\" onclick=\"sendHost('browse_folder')\">Klasör Seç…</button>\n"
            + "          <button type=\"button\" onclick=\"sendHost('open_folder')\">Klasörü Aç ↗</button>\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"naming-card\" style=\"margin-top:10px;\">\n"
            + "          <div style=\"display:grid;grid-template-columns:1.2fr 1.8fr;gap:12px;align-items:end;\">\n"
            + "            <div>\n"
            + "              <label class=\"field-label\" for=\"subfolder-template\" id=\"lbl-subfolder-template\">Dinamik Alt Klasör Şablonu</label>\n"
            + "              <input type=\"text\" id=\"subfolder-template\" value=\"{Format}\" oninput=\"onProfileEdited()\">\n"
            + "              <div class=\"token-row\" style=\"margin-top:6px;\">\n"
            + "                <span class=\"hint\">Şablonlar:</span>\n"
            + "                <button type=\"button\" class=\"token-chip\" onclick=\"setSubfolderTpl('{Format}')\">{Format}</button>\n"
            + "                <button type=\"button\" class=\"token-chip\" onclick=\"setSubfolderTpl('{Discipline}\\\\{Format}')\">{Discipline}\\{Format}</button>\n"
            + "                <button type=\"button\" class=\"token-chip\" onclick=\"setSubfolderTpl('{Revision}\\\\{Format}')\">{Revision}\\{Format}</button>\n"
            + "                <button type=\"button\" class=\"token-chip\" onclick=\"setSubfolderTpl('{Model}\\\\{Format}')\">{Model}\\{Format}</button>\n"
            + "              </div>\n"
            + "            </div>\n"
            + "            <div style=\"display:flex;flex-wrap:wrap;gap:8px;\">\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"single-folder-mode\" onchange=\"onProfileEdited()\">\n"
            + "                <span>📁 Tek Klasör Modu (Alt klasörsüz yan yana)</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\">\n"
            + "                <input type=\"checkbox\" id=\"generate-transmittal\" checked onchange=\"onProfileEdited()\">\n"
            + "                <span>📋 Pafta Teslim Tutanağı Üret (.XLSX + Kurumsal .HTML)</span>\n"
            + "              </label>\n"
            + "              <label class=\"check-pill\" id=\"lbl-create-zip\">\n"
            + "                <input type=\"checkbox\" id=\"create-zip\" onchange=\"onProfileEdited()\">\n"
            + "                <span id=\"txt-create-zip\">📦 İşlem Bitince Tek Tıkla Teslim .ZIP Arşivi Oluştur</span>\n"
            + "              </label>\n"
            + "            </div>\n"
            + "          </div>\n"
            + "        </div>\n"
            + "\n"
            + "        <div id=\"plan-summary\" class=\"preview-banner\" style=\"margin-top:10px;margin-bottom:12px;\">\n"
            + "          Plan hazırlanıyor…\n"
            + "        </div>\n"
            + "\n"
            + "        <div class=\"table-wrap\" style=\"max-height:42vh;\">\n"
            + "          <table aria-label=\"Planlanan dışa aktarma işleri\">\n"
            + "            <thead>\n"
            + "              <tr>\n"
            + "                <th style=\"width:46px;\">#</th>\n"
            + "                <th style=\"width:85px;\">Biçim</th>\n"
            + "                <th style=\"width:165px;\">Alt Klasör</th>\n"
            + "                <th style=\"width:165px;\">Kaynak</th>\n"
            + "                <th>Açıklama & Kalite Notu</th>\n"
            + "                <th style=\"width:28%;\">Üretilecek Dosya Adı</th>\n"
            + "              </tr>\n"
            + "            </thead>\n"
            + "            <tbody id=\"jobs-tbody\"></tbody>\n"
            + "          </table>\n"
            + "        </div>\n"
            + "      </div>\n"
            + "    </section>\n"
            + "  </main>\n"
            + "</div>\n"
            + "\n"
            + "<footer id=\"status-bar\" class=\"status-bar\" role=\"status\" aria-live=\"polite\">\n"
            + "  <div class=\"status-left\">\n"
            + "    <span class=\"status-dot\"></span>\n"
            + "    <div class=\"status-meta\">\n"
            + "      <span class=\"status-count\" id=\"footer-count\">0 seçili</span>\n"
            + "      <span class=\"status-text\" id=\"footer-status\">Seçim yaparak başlayın.</span>\n"
            + "    </div>\n"
            + "  </div>\n"
            + "  <div class=\"status-actions\">\n"
            + "    <button type=\"button\" id=\"footer-open-folder\" onclick=\"sendHost('open_folder')\" hidden>📂 Çıktı Klasörünü Aç ↗</button>\n"
            + "    <button type=\"button\" id=\"back-btn\" onclick=\"prevStep()\" disabled>← Geri</button>\n"
            + "    <button type=\"button\" class=\"primary\" id=\"next-btn\" onclick=\"nextStep()\">İleri →</button>\n"
            + "  </div>\n"
            + "</footer>\n"
            + "\n"
            + "<div id=\"parametricallyLiveToast\" role=\"status\" aria-live=\"polite\"></div>\n"
            + "\n"
            + "<dialog id=\"access-dialog\" aria-labelledby=\"access-title\" oncancel=\"if(!(STATE.access && STATE.access.authorized)) event.preventDefault();\">\n"
            + "  <div style=\"display:flex;align-items:center;justify-content:space-between;margin-bottom:6px;\">\n"
            + "    <h2 id=\"access-title\" style=\"margin:0;font-size:17px;color:var(--accent);\">Kestrel • Kullanıcı Girişi ve Lisans</h2>\n"
            + "    <span class=\"badge\" id=\"access-plan-badge\">LİSANS & ERİŞİM</span>\n"
            + "  </div>\n"
            + "  <p class=\"hint\" id=\"access-gate-hint\" style=\"margin-bottom:12px;\">\n"
            + "    Kestrel Press'i kullanmak için size tanımlanan kullanıcı adı / e-posta ve şifrenizle giriş yapın veya ücretsiz deneme sürümünü başlatın.\n"
            + "  </p>\n"
            + "\n"
            + "  <div class=\"form-stack\" style=\"margin-bottom:12px;\">\n"
            + "    <div>\n"
            + "      <label class=\"field-label\" for=\"fb-email\">E-posta Adresi (Deneme Sürümü ve Kurumsal Giriş İçin Zorunlu)</label>\n"
            + "      <input type=\"email\" id=\"fb-email\" placeholder=\"ad.soyad@firma.com\" autocomplete=\"email\">\n"
            + "    </div>\n"
            + "    <div>\n"
            + "      <label class=\"field-label\" for=\"fb-password\">Şifre (Yalnızca Kurumsal Pro Giriş İçin)</label>\n"
            + "      <input type=\"password\" id=\"fb-password\" placeholder=\"•••••••• (Deneme sürümü için boş bırakabilirsiniz)\" autocomplete=\"current-password\" onkeydown=\"if(event.key==='Enter') submitFirebaseLogin(false);\">\n"
            + "    </div>\n"
            + "\n"
            + "    <div style=\"background:var(--surface2);border:1px solid var(--notice-border);border-radius:8px;padding:10px 12px;\">\n"
            + "      <div style=\"font-weight:700;font-size:12px;color:var(--accent);margin-bottom:6px;\">🎁 7 Günlük Ücretsiz Deneme & KVKK / İletişim Onayı</div>\n"
            + "      <label style=\"display:flex;align-items:flex-start;gap:8px;font-size:11.5px;line-height:1.4;cursor:pointer;margin-bottom:6px;\">\n"
            + "        <input type=\"checkbox\" id=\"trial-kvkk-chk\" style=\"margin-top:2px;flex-shrink:0;\">\n"
            + "        <span><strong>6698 Sayılı KVKK Aydınlatma ve Açık Rıza Onayı:</strong> E-posta adresimin ve cihaz kimliğimin 7 günlük deneme lisansının tanımlanması, kullanıcı kaydı ve teknik destek süreçleri kapsamında işlenmesini ve saklanmasını kabul ediyorum.</span>\n"
            + "      </label>\n"
            + "      <label style=\"display:flex;align-items:flex-start;gap:8px;font-size:11.5px;line-height:1.4;cursor:pointer;\">\n"
            + "        <input type=\"checkbox\" id=\"trial-etk-chk\" style=\"margin-top:2px;flex-shrink:0;\">\n"
            + "        <span><strong>Ticari Elektronik İleti Onayı (6563 Sayılı ETK):</strong> Kestrel Design tarafından ürün güncellemeleri, yeni BIM eklentileri, kampanya, indirim ve tanıtım içerikli e-postaların tarafıma gönderilmesine izin veriyorum.</span>\n"
            + "      </label>\n"
            + "      <details style=\"margin-top:6px;font-size:11px;color:var(--muted);\">\n"
            + "        <summary style=\"cursor:pointer;font-weight:700;color:var(--accent);\">📄 KVKK Aydınlatma Metni ve Ticari İleti Detaylarını Görüntüle</summary>\n"
            + "        <p style=\"margin:6px 0 0;line-height:1.45;\">\n"
            + "          Veri Sorumlusu <strong>Kestrel Design</strong> tarafından; paylaştığınız e-posta adresi, cihaz donanım kodu ve oturum bilgileriniz 6698 sayılı Kişisel Verilerin Korunması Kanunu (KVKK) m.5/1 ve m.5/2 uyarınca deneme sürümü aktivasyonu, yazılım lisans doğrulaması, ürün geliştirme ve 6563 sayılı Elektronik Ticaretin Düzenlenmesi Hakkında Kanun kapsamında tanıtım/kampanya bilgilendirmeleri amacıyla güvenli bulut altyapısında işlenmektedir. İzninizi dilediğiniz zaman <em>info@kestrel.example</em> üzerinden geri çekebilirsiniz.\n"
            + "        </p>\n"
            + "      </details>\n"
            + "    </div>\n"
            + "  </div>\n"
            + "\n"
            + "  <p id=\"access-state\" style=\"font-size:12px;font-weight:700;color:var(--green);margin:8px 0 14px;\"></p>\n"
            + "\n"
            + "  <div style=\"display:flex;justify-content:space-between;align-items:center;gap:8px;flex-wrap:wrap;\">\n"
            + "    <button type=\"button\" id=\"fb-logout-btn\" class=\"danger\" onclick=\"firebaseLogout()\" hidden>Çıkış Yap</button>\n"
            + "    <button type=\"button\" id=\"fb-trial-btn\" class=\"subtle\" style=\"border-color:var(--accent);color:var(--accent);font-weight:700;\" onclick=\"startFreeTrial()\">🎁 7 Günlük Ücretsiz Deneme Başlat</button>\n"
            + "    <div style=\"display:flex;gap:8px;margin-left:auto;\">\n"
            + "      <button type=\"button\" id=\"access-close-btn\" onclick=\"tryCloseAccessModal()\">Kapat</button>\n"
            + "      <button type=\"button\" class=\"primary\" onclick=\"submitFirebaseLogin(false)\">🔑 Giriş Yap</button>\n"
            + "    </div>\n"
            + "  </div>\n"
            + "</dialog>\n"
            + "\n"
            + "<dialog id=\"report-dialog\" aria-labelledby=\"report-title\">\n"
            + "  <div style=\"display:flex;align-items:center;justify-content:space-between;margin-bottom:6px;\">\n"
            + "    <h2 id=\"report-title\" style=\"margin:0;font-size:17px;color:var(--accent);\">🐞 Hata Bildirimi ve Teknik Destek</h2>\n"
            + "    <span class=\"badge\">BULUT DESTEK</span>\n"
            + "  </div>\n"
            + "  <p class=\"hint\" style=\"margin-bottom:12px;\">\n"
            + "    Yaşadığınız bir hatayı, dışa aktarma sorununu veya geliştirme önerinizi yazın. Bildiriminiz sistem günlükleriyle birlikte doğrudan <strong>Kestrel Bulut Yönetim Merkezi</strong>'ne iletilir.\n"
            + "  </p>\n"
            + "  <div class=\"form-stack\" style=\"margin-bottom:12px;\">\n"
            + "    <div>\n"
            + "      <label class=\"field-label\" for=\"report-message\">Sorun Açıklaması veya Geri Bildiriminiz *</label>\n"
            + "      <textarea id=\"report-message\" rows=\"4\" style=\"width:100%;padding:10px;border:1px solid var(--border);border-radius:8px;background:var(--surface);color:var(--text);font-family:inherit;font-size:12.5px;resize:vertical;\" placeholder=\"Örn: A101 paftasını DWG olarak dışa aktarırken şu uyarıyı aldım...\"></textarea>\n"
            + "    </div>\n"
            + "    <div>\n"
            + "      <label class=\"field-label\" for=\"report-stack\">Teknik Tanılama / Son Durum Bilgisi (Otomatik Eklenir)</label>\n"
            + "      <input type=\"text\" id=\"report-stack\" readonly style=\"opacity:0.8;font-family:Consolas,monospace;font-size:11.5px;\">\n"
            + "    </div>\n"
            + "  </div>\n"
            + "  <div style=\"display:flex;justify-content:flex-end;gap:8px;\">\n"
            + "    <button type=\"button\" onclick=\"document.getElementById('report-dialog').close()\">İptal</button>\n"
            + "    <button type=\"button\" class=\"primary\" onclick=\"submitErrorReport()\">🚀 Teknik Ekibe Gönder</button>\n"
            + "  </div>\n"
            + "</dialog>\n"
            + "\n"
            + "<script id=\"zalvovio-boot\" type=\"application/json\">" + bootScript + @"</script>
<script>
let STATE = {
  step: 0,
  isPreview: false,
  modelName: """",
  revitVersion: """",
  engineStatus: """",
  items: [],
  jobs: [],
  planSummary: """",
  statusText: """",
  canOpenFolder: false,
  busy: false,
  progressCurrent: 0,
  progressTotal: 0,
  availableParameters: [],
  dwgSetups: [],
  dgnSetups: [],
  allFormats: [],
  profile: {},
  access: {}
};
let syncTimer = null;

function esc(s) {
  return String(s == null ? """" : s)
    .replace(/&/g, ""&amp;"")
    .replace(/</g, ""&lt;"")
    .replace(/>/g, ""&gt;"")
    .replace(/""/g, ""&quot;"");
}

function trFold(s) {
  return String(s == null ? """" : s)
    .replace(/İ/g, ""i"").replace(/I/g, ""ı"")
    .toLowerCase()
    .replace(/ı/g, ""i"").replace(/ğ/g, ""g"").replace(/ü/g, ""u"")
    .replace(/ş/g, ""s"").replace(/ö/g, ""o"").replace(/ç/g, ""c"");
}

function showToast(msg) {
  if (!msg) return;
  const el = document.getElementById(""parametricallyLiveToast"");
  if (!el) return;
  el.textContent = msg;
  el.style.display = ""block"";
  clearTimeout(window.__toastTimer);
  window.__toastTimer = setTimeout(() => { el.style.display = ""none""; }, 3800);
}

function sendHost(cmd, data) {
  const payload = Object.assign({ cmd: cmd }, data || {});
  try {
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === ""function"") {
      window.chrome.webview.postMessage(JSON.stringify(payload));
    }
  } catch (e) {}
}

function toggleTheme() {
  const root = document.documentElement;
  const next = root.getAttribute(""data-theme"") === ""dark"" ? ""light"" : ""dark"";
  root.setAttribute(""data-theme"", next);
  showToast(next === ""dark"" ? ""🌙 Koyu Kestrel Design teması etkin."" : ""☀️ Açık Kestrel Design teması etkin."");
}

function ensureAuthorizedOrPrompt() {
  if (STATE.access && STATE.access.authorized) return true;
  openAccessModal();
  showToast(""🔒 Devam etmek için lütfen hesabınızla giriş yapın veya deneme sürümünü başlatın."");
  return false;
}

function setStep(idx) {
  if (STATE.busy) return;
  if (!ensureAuthorizedOrPrompt()) return;
  if (idx > 0 && STATE.items.filter(x => x.selected).length === 0) {
    showToast(""⚠️ Önce en az bir pafta veya görünüş seçin."");
    return;
  }
  STATE.step = idx;
  for (let i = 0; i < 3; i++) {
    const view = document.getElementById(""step-"" + i);
    const nav = document.getElementById(""nav-step-"" + i);
    if (view) view.hidden = (i !== idx);
    if (nav) {
      if (i === idx) nav.setAttribute(""aria-current"", ""page"");
      else nav.removeAttribute(""aria-current"");
    }
  }
  const headings = [
    ""01 · Pafta ve Görünüş Seçimi"",
    ""02 · Çıktı Biçimleri ve Motor Ayarları"",
    ""03 · Oluştur ve Dışa Aktar""
  ];
  document.getElementById(""page-heading"").textContent = headings[idx] || headings[0];
  document.getElementById(""back-btn"").disabled = (idx === 0);
  document.getElementById(""next-btn"").textContent = (idx === 2) ? ""🚀 Dışa Aktar ↗"" : ""İleri →"";
  sendHost(""set_step"", { step: idx });
}

function prevStep() {
  if (STATE.step > 0) setStep(STATE.step - 1);
}

function nextStep() {
  if (!ensureAuthorizedOrPrompt()) return;
  if (STATE.step < 2) setStep(STATE.step + 1);
  else {
    window.showImmediateExportPrep(""⚡ Hazırlık: İlk pafta render motoru ve parametre önbelleği başlatılıyor…"");
    sendHost(""run_export"", { profile: collectProfileFromDom() });
  }
}

window.showImmediateExportPrep = function(msg) {
  const progBox = document.getElementById(""progress-box"");
  const progTitle = document.getElementById(""progress-title"");
  const progFill = document.getElementById(""progress-fill"");
  const progPct = document.getElementById(""progress-pct"");
  if (progBox) progBox.hidden = false;
  if (progTitle) progTitle.textContent = msg || ""⚡ Hazırlık: İlk pafta render motoru başlatılıyor…"";
  if (progFill) progFill.style.width = ""6%"";
  if (progPct) progPct.textContent = ""Hazırlanıyor…"";
  document.getElementById(""footer-status"").textContent = msg || ""⚡ Hazırlanıyor…"";
  document.getElementById(""status-bar"").setAttribute(""data-busy"", ""true"");
};

window.onZalvovioProgress = function(current, total, statusText) {
  STATE.busy = true;
  STATE.progressCurrent = current;
  STATE.progressTotal = total;
  if (statusText) STATE.statusText = statusText;
  const progBox = document.getElementById(""progress-box"");
  if (progBox) progBox.hidden = false;
  const rawPct = total > 0 ? Math.round((current * 100) / total) : 6;
  const pct = Math.max(6, Math.min(100, rawPct));
  const progFill = document.getElementById(""progress-fill"");
  if (progFill) progFill.style.width = pct + ""%"";
  const pctEl = document.getElementById(""progress-pct"");
  if (pctEl) pctEl.textContent = `${current} / ${total} (%${pct})`;
  const progTitle = document.getElementById(""progress-title"");
  if (progTitle && statusText) progTitle.textContent = statusText;
  const footerStatus = document.getElementById(""footer-status"");
  if (footerStatus && statusText) footerStatus.textContent = statusText;
  const statusBar = document.getElementById(""status-bar"");
  if (statusBar) statusBar.setAttribute(""data-busy"", ""true"");
};

function getFilteredItems() {
  const kind = document.getElementById(""kind-filter"").value || ""Sheet"";
  const typeVal = document.getElementById(""type-filter"").value || ""All"";
  const setVal = document.getElementById(""set-filter"").value || ""All"";
  const onlyOpen = document.getElementById(""only-open"").checked;
  const onlyWarnings = document.getElementById(""only-warnings"").checked;
  const includeLinked = document.getElementById(""include-linked"").checked;
  const q = trFold(document.getElementById(""search-box"").value.trim());

  return STATE.items.filter(item => {
    if (!includeLinked && item.isLinked) return false;
    if (kind !== ""All"" && item.kind !== kind) return false;
    if (typeVal !== ""All"" && item.viewType !== typeVal) return false;
    if (setVal !== ""All"" && (!item.sets || item.sets.indexOf(setVal) === -1)) return false;
    if (onlyOpen && !item.isOpen) return false;
    if (onlyWarnings && !item.hasWarnings) return false;
    if (q) {
      const hay = trFold([item.number, item.name, item.discipline, item.revision, item.viewType, item.size, item.warningSummary, item.parameterValue, item.fileName].join("" ""));
      if (hay.indexOf(q) === -1) return false;
    }
    return true;
  });
}

function renderItemsTable() {
  const tbody = document.getElementById(""items-tbody"");
  const visible = getFilteredItems();
  const rowsHtml = [];
  for (let i = 0; i < visible.length; i++) {
    const it = visible[i];
    const selCls = it.selected ? "" selected-row"" : """";
    const chk = it.selected ? "" checked"" : """";
    const warnBadge = it.hasWarnings
      ? ` <span class=""badge"" style=""background:rgba(217,119,6,0.15);color:#D97706;border:1px solid rgba(217,119,6,0.35);"" title=""${esc(it.warningSummary)}"">⚠️ ${esc(it.warningSummary)}</span>`
      : """";
    const linkBadge = it.isLinked
      ? ` <span class=""badge"" style=""background:rgba(13,92,70,0.14);color:var(--green);"">🔗 Bağlı</span>`
      : """";
    const discInfo = it.discipline ? ` · <small style=""color:var(--muted);"">${esc(it.discipline)}</small>` : """";
    rowsHtml.push(
      `<tr class=""item-row${selCls}"" onclick=""toggleItemRow(${it.id}, event)"">` +
      `<td style=""text-align:center;""><input type=""checkbox""${chk} onclick=""event.stopPropagation();toggleItem(${it.id}, this.checked)""></td>` +
      `<td><code class=""num-code"">${esc(it.number || ""—"")}</code></td>` +
      `<td style=""font-weight:600;"">${esc(it.name)}${linkBadge}${warnBadge}</td>` +
      `<td><span class=""badge"">${esc(it.viewType)}</span>${discInfo}</td>` +
      `<td>${esc(it.revision || ""—"")}</td>` +
      `<td style=""color:var(--muted);"">${esc(it.size || ""—"")}</td>` +
      `<td>${esc(it.parameterValue || """")}</td>` +
      `<td><span class=""preview-pill"">${esc(it.fileName || """")}</span></td>` +
      `</tr>`
    );
  }
  if (rowsHtml.length === 0) {
    rowsHtml.push(`<tr><td colspan=""8"" style=""text-align:center;padding:28px;color:var(--muted);"">Filtreyle eşleşen pafta veya görünüş bulunamadı.</td></tr>`);
  }
  tbody.innerHTML = rowsHtml.join("""");
  updateCounters(visible.length);
}

function updateCounters(visibleCount) {
  const selCount = STATE.items.filter(x => x.selected).length;
  const totalCount = STATE.items.length;
  const warnCount = STATE.items.filter(x => x.selected && x.hasWarnings).length;
  const vis = (typeof visibleCount === ""number"") ? visibleCount : getFilteredItems().length;
  document.getElementById(""kpi-selected"").textContent = `${selCount} / ${totalCount}`;
  document.getElementById(""kpi-visible"").textContent = warnCount > 0
    ? `${vis} gösteriliyor · ⚠️ ${warnCount} seçili öğede kalite uyarısı var`
    : `${vis} kayıt listede gösteriliyor`;
  document.getElementById(""nav-badge-0"").textContent = String(selCount);
  document.getElementById(""footer-count"").textContent = `${selCount} seçili · ${vis} gösteriliyor · ${totalCount} toplam`;
}

function isTrialMode() {
  return !!(STATE.access && STATE.access.isTrial);
}

function getTrialMaxLimit() {
  return (STATE.access && STATE.access.maxExports > 0) ? STATE.access.maxExports : 5;
}

function toggleItemRow(id, ev) {
  const item = STATE.items.find(x => x.id === id);
  if (!item) return;
  if (!item.selected && isTrialMode()) {
    const maxLim = getTrialMaxLimit();
    const curSel = STATE.items.filter(x => x.selected).length;
    if (curSel >= maxLim) {
      showToast(`🔒 Deneme sürümünde tek seferde en fazla ${maxLim} pafta/görünüş seçebilirsiniz (Pro sürümde sınırsız).`);
      return;
    }
  }
  item.selected = !item.selected;
  renderItemsTable();
  scheduleProfileSync();
}

function toggleItem(id, checked) {
  const item = STATE.items.find(x => x.id === id);
  if (!item) return;
  if (checked && !item.selected && isTrialMode()) {
    const maxLim = getTrialMaxLimit();
    const curSel = STATE.items.filter(x => x.selected).length;
    if (curSel >= maxLim) {
      showToast(`🔒 Deneme sürümünde tek seferde en fazla ${maxLim} pafta/görünüş seçebilirsiniz (Pro sürümde sınırsız).`);
      renderItemsTable();
      return;
    }
  }
  item.selected = !!checked;
  renderItemsTable();
  scheduleProfileSync();
}

function selectVisible(flag) {
  const visible = getFilteredItems();
  if (!flag) {
    for (let i = 0; i < visible.length; i++) visible[i].selected = false;
  } else if (isTrialMode()) {
    const maxLim = getTrialMaxLimit();
    let curSel = STATE.items.filter(x => x.selected).length;
    let capped = false;
    for (let i = 0; i < visible.length; i++) {
      if (visible[i].selected) continue;
      if (curSel < maxLim) {
        visible[i].selected = true;
        curSel++;
      } else {
        capped = true;
      }
    }
    if (capped) {
      showToast(`🔒 Deneme sürümünde tek seferde en fazla ${maxLim} pafta/görünüş seçebilirsiniz (ilk ${maxLim} öğe işaretlendi).`);
    }
  } else {
    for (let i = 0; i < visible.length; i++) visible[i].selected = true;
  }
  renderItemsTable();
  scheduleProfileSync();
}

function selectAll(flag) {
  for (let i = 0; i < STATE.items.length; i++) STATE.items[i].selected = !!flag;
  renderItemsTable();
  scheduleProfileSync();
}

function clearSearch() {
  document.getElementById(""search-box"").value = """";
  onFilterChanged();
}

function onFilterChanged() {
  renderItemsTable();
}

function onSetFilterChanged() {
  const setVal = document.getElementById(""set-filter"").value || ""All"";
  applyQuickSetSelection(setVal, false);
}

function applyQuickSetSelection(setVal, updateDropdown) {
  if (updateDropdown) {
    document.getElementById(""set-filter"").value = setVal;
  }
  renderQuickSetChips();
  if (setVal && setVal !== ""All"") {
    for (let i = 0; i < STATE.items.length; i++) STATE.items[i].selected = false;
    const maxLim = isTrialMode() ? getTrialMaxLimit() : 999999;
    let count = 0;
    let capped = false;
    for (let i = 0; i < STATE.items.length; i++) {
      const it = STATE.items[i];
      if (it.sets && it.sets.indexOf(setVal) !== -1) {
        if (count < maxLim) {
          it.selected = true;
          count++;
        } else {
          capped = true;
        }
      }
    }
    if (capped) {
      showToast(`📋 ""${setVal}"" kümesi seçildi (🔒 Deneme sürümü sınırı nedeniyle ilk ${maxLim} pafta işaretlendi).`);
    } else {
      showToast(`📋 ""${setVal}"" pafta setindeki ${count} öğe otomatik olarak seçildi.`);
    }
  }
  renderItemsTable();
  scheduleProfileSync();
}

function renderQuickSetChips() {
  const wrap = document.getElementById(""quick-sets-chips"");
  if (!wrap) return;
  const activeSet = document.getElementById(""set-filter"").value || ""All"";
  const setCounts = {};
  for (let i = 0; i < STATE.items.length; i++) {
    const sets = STATE.items[i].sets || [];
    for (let j = 0; j < sets.length; j++) {
      const s = sets[j];
      setCounts[s] = (setCounts[s] || 0) + 1;
    }
  }
  const names = Object.keys(setCounts).sort();
  if (names.length === 0) {
    wrap.innerHTML = `<span class=""hint"">Projede kayıtlı ViewSheetSet bulunmuyor.</span>`;
    return;
  }
  const allStyle = activeSet === ""All"" ? ` style=""background:var(--accent);color:#FFF;border-color:var(--accent);""` : """";
  const chips = [
    `<button type=""button"" class=""token-chip""${allStyle} onclick=""applyQuickSetSelection('All', true)"">Tüm Kümeler (${STATE.items.length})</button>`
  ];
  for (let i = 0; i < names.length; i++) {
    const n = names[i];
    const c = setCounts[n];
    const act = activeSet === n ? ` style=""background:var(--accent);color:#FFF;border-color:var(--accent);""` : """";
    chips.push(
      `<button type=""button"" class=""token-chip""${act} data-set-name=""${esc(n)}"" onclick=""applyQuickSetSelection(this.getAttribute('data-set-name'), true)"">📋 ${esc(n)} (${c})</button>`
    );
  }
  wrap.innerHTML = chips.join("""");
}

function insertToken(token) {
  const inp = document.getElementById(""template-box"");
  inp.value = (inp.value || """") + token;
  onProfileEdited();
}

function setSubfolderTpl(tpl) {
  if (isTrialMode() && tpl !== ""{Format}"") {
    showToast(""🔒 Özel dinamik alt klasör kırılımı yalnızca Pro Sürümde kullanılabilir."");
    return;
  }
  document.getElementById(""subfolder-template"").value = tpl;
  document.getElementById(""single-folder-mode"").checked = false;
  onProfileEdited();
}

function cloudSaveAction() {
  if (isTrialMode()) {
    showToast(""🔒 Bulut profil yedekleme yalnızca Pro Sürümde kullanılabilir."");
    return;
  }
  sendHost(""cloud_save_profile"", { profile: collectProfileFromDom() });
}

function cloudLoadAction() {
  if (isTrialMode()) {
    showToast(""🔒 Buluttan profil yükleme yalnızca Pro Sürümde kullanılabilir."");
    return;
  }
  sendHost(""cloud_load_profile"");
}

function startFreeTrial() {
  const emailEl = document.getElementById(""fb-email"");
  const email = (emailEl.value || """").trim();
  const kvkk = document.getElementById(""trial-kvkk-chk"").checked;
  const etk = document.getElementById(""trial-etk-chk"").checked;
  const stateEl = document.getElementById(""access-state"");

  const emailRegex = /^[^\s@]+@[^\s@]+\.[^\s@]{2,}$/;
  if (!email || !emailRegex.test(email) || email.toLowerCase() === ""ornek@kestrel.example"" || email.toLowerCase() === ""ad.soyad@firma.com"") {
    const msg = ""⚠️ 7 günlük ücretsiz deneme sürümünü başlatmak için lütfen geçerli e-posta adresinizi girin."";
    if (stateEl) { stateEl.style.color = ""var(--red)""; stateEl.textContent = msg; }
    showToast(msg);
    emailEl.focus();
    return;
  }
  if (!kvkk) {
    const msg = ""⚠️ Deneme sürümünü başlatmak için 6698 sayılı KVKK Aydınlatma ve Açık Rıza onay kutusunu işaretleyin."";
    if (stateEl) { stateEl.style.color = ""var(--red)""; stateEl.textContent = msg; }
    showToast(msg);
    document.getElementById(""trial-kvkk-chk"").focus();
    return;
  }
  if (!etk) {
    const msg = ""⚠️ Deneme sürümünü başlatmak için Ticari Elektronik İleti (kampanya ve duyuru e-postası) onay kutusunu işaretleyin."";
    if (stateEl) { stateEl.style.color = ""var(--red)""; stateEl.textContent = msg; }
    showToast(msg);
    document.getElementById(""trial-etk-chk"").focus();
    return;
  }

  sendHost(""start_trial"", {
    email: email,
    kvkkConsent: kvkk,
    commercialConsent: etk
  });
}

function onParameterColumnChanged() {
  const param = document.getElementById(""param-picker"").value || ""—"";
  document.getElementById(""param-col-header"").textContent = (param === ""—"") ? ""Parametre"" : param;
  sendHost(""select_parameter"", { parameter: param });
}

function saveNewSet() {
  const name = document.getElementById(""set-name"").value.trim();
  if (!name) {
    showToast(""⚠️ Yeni küme için bir ad yazın."");
    return;
  }
  sendHost(""save_set"", { name: name, selectedIds: STATE.items.filter(x => x.selected).map(x => x.id) });
}

function collectProfileFromDom() {
  const formats = [];
  document.querySelectorAll(""input.fmt-chk:checked"").forEach(el => formats.push(el.value));
  return {
    Template: document.getElementById(""template-box"").value || ""{Number} - {Name}"",
    Prefix: document.getElementById(""prefix-box"").value || """",
    Suffix: document.getElementById(""suffix-box"").value || """",
    SubfolderTemplate: document.getElementById(""subfolder-template"").value || ""{Format}"",
    SingleFolderMode: document.getElementById(""single-folder-mode"").checked,
    CleanPcpFiles: document.getElementById(""clean-pcp"").checked,
    AutoDetectPaperSize: document.getElementById(""auto-detect-paper"").checked,
    GenerateTransmittal: document.getElementById(""generate-transmittal"").checked,
    CreateZipArchive: document.getElementById(""create-zip"").checked,
    IncludeLinkedModels: document.getElementById(""include-linked"").checked,
    SmartPrewarm: document.getElementById(""smart-prewarm"") ? document.getElementById(""smart-prewarm"").checked : true,
    BackgroundExportMode: document.getElementById(""background-export"") ? document.getElementById(""background-export"").checked : true,
    Formats: formats,
    CombinePdf: document.getElementById(""combine-pdf"").checked,
    CombinedName: document.getElementById(""combined-name"").value || ""Drawing set"",
    PdfColor: document.getElementById(""pdf-color"").value || ""Color"",
    Paper: document.getElementById(""pdf-paper"").value || ""Default"",
    Orientation: document.getElementById(""pdf-orientation"").value || ""Auto"",
    Raster: document.getElementById(""pdf-raster"").checked,
    PdfEngine: document.getElementById(""pdf-engine"").value || ""Auto"",
    PdfQuality: document.getElementById(""pdf-quality"").value || ""Prepress"",
    DwgSetup: document.getElementById(""dwg-setup"").value || """",
    DgnSetup: document.getElementById(""dgn-setup"").value || """",
    MergeXrefs: document.getElementById(""merge-xrefs"").checked,
    OutputFolder: document.getElementById(""output-folder"").value || """",
    ImagePixels: parseInt(document.getElementById(""image-pixels"").value || ""2400"", 10) || 2400,
    SelectedIds: STATE.items.filter(x => x.selected).map(x => x.id)
  };
}

function onProfileEdited() {
  const fmts = [];
  document.querySelectorAll(""input.fmt-chk:checked"").forEach(el => fmts.push(el.value));
  document.getElementById(""nav-badge-1"").textContent = String(fmts.length);
  document.getElementById(""kpi-formats"").textContent = ""Biçim: "" + (fmts.length ? fmts.join("", "") : ""Seçilmedi"");
  scheduleProfileSync();
}

function scheduleProfileSync() {
  clearTimeout(syncTimer);
  syncTimer = setTimeout(() => {
    sendHost(""sync_profile"", { profile: collectProfileFromDom() });
  }, 120);
}

function renderFormatPills() {
  const wrap = document.getElementById(""format-pills"");
  const selectedFormats = (STATE.profile && STATE.profile.Formats) || [];
  const html = [];
  for (let i = 0; i < STATE.allFormats.length; i++) {
    const fmt = STATE.allFormats[i];
    const enabled = !STATE.isPreview || fmt === ""XML"";
    const checked = enabled && selectedFormats.indexOf(fmt) !== -1;
    const cls = ""fmt-pill"" + (checked ? "" active"" : """") + (!enabled ? "" disabled"" : """");
    html.push(
      `<label class=""${cls}"">` +
      `<input type=""checkbox"" class=""fmt-chk"" value=""${esc(fmt)}""${checked ? "" checked"" : """"}${!enabled ? "" disabled"" : """"} onchange=""this.parentElement.classList.toggle('active', this.checked);onProfileEdited()"">` +
      `<span>${esc(fmt)}</span>` +
      `</label>`
    );
  }
  wrap.innerHTML = html.join("""");
}

function renderJobsTable() {
  const tbody = document.getElementById(""jobs-tbody"");
  const jobs = STATE.jobs || [];
  document.getElementById(""nav-badge-2"").textContent = String(jobs.length);
  document.getElementById(""kpi-jobs"").textContent = `${jobs.length} İş`;
  document.getElementById(""plan-summary"").textContent = STATE.planSummary || ""Henüz iş planlanmadı."";

  if (jobs.length === 0) {
    tbody.innerHTML = `<tr><td colspan=""6"" style=""text-align:center;padding:28px;color:var(--muted);"">Seçili pafta/görünüş ve biçimlere göre henüz iş oluşmadı.</td></tr>`;
    return;
  }
  tbody.innerHTML = jobs.map((j, idx) =>
    `<tr>` +
    `<td style=""color:var(--muted);font-weight:700;"">${idx + 1}</td>` +
    `<td><span class=""badge"">${esc(j.format)}</span></td>` +
    `<td><code class=""num-code"">${esc(j.subfolder || ""—"")}</code></td>` +
    `<td style=""font-weight:600;"">${esc(j.source)}</td>` +
    `<td>${esc(j.description)}</td>` +
    `<td><span class=""preview-pill"">${esc(j.name)}</span></td>` +
    `</tr>`
  ).join("""");
}

function openAccessModal() {
  const acc = STATE.access || {};
  document.getElementById(""fb-email"").value = acc.email || """";
  document.getElementById(""access-plan-badge"").textContent = acc.plan || ""LİSANS & ERİŞİM"";
  document.getElementById(""fb-logout-btn"").hidden = !acc.authorized;
  document.getElementById(""access-close-btn"").disabled = !acc.authorized;
  document.getElementById(""access-state"").style.color = acc.authorized ? ""var(--green)"" : ""var(--accent)"";
  document.getElementById(""access-state"").textContent = acc.authorized
    ? `✓ Aktif Oturum: ${acc.email || acc.identity} (${acc.plan || ""Sınırsız Kurumsal""})`
    : ""🔒 Uygulamayı kullanmak için lütfen kullanıcı adı ve şifrenizle giriş yapın."";
  const dlg = document.getElementById(""access-dialog"");
  if (!dlg.open) dlg.showModal();
}

function tryCloseAccessModal() {
  if (!(STATE.access && STATE.access.authorized)) {
    showToast(""🔒 Kullanıma devam etmek için önce kullanıcı girişi yapmalısınız."");
    return;
  }
  document.getElementById(""access-dialog"").close();
}

function submitFirebaseLogin(isRegister) {
  const email = document.getElementById(""fb-email"").value.trim();
  const password = document.getElementById(""fb-password"").value;
  if (!email) {
    showToast(""⚠️ Lütfen kullanıcı adı veya e-posta adresinizi girin."");
    return;
  }
  if (!password) {
    showToast(""⚠️ Lütfen şifrenizi girin."");
    return;
  }
  sendHost(isRegister ? ""firebase_register"" : ""firebase_login"", {
    email: email,
    password: password
  });
}

function firebaseLogout() {
  sendHost(""firebase_logout"", {});
}

function openReportModal() {
  const dlg = document.getElementById(""report-dialog"");
  const msgEl = document.getElementById(""report-message"");
  const stackEl = document.getElementById(""report-stack"");
  if (stackEl) {
    const userStr = (STATE.access && STATE.access.email) ? STATE.access.email : ""Misafir/Deneme"";
    stackEl.value = `Model: ${STATE.modelName || ""—""} | Revit ${STATE.revitVersion || ""2026""} | Kullanıcı: ${userStr} | Durum: ${STATE.statusText || ""Hazır""}`;
  }
  if (msgEl) msgEl.value = """";
  if (dlg && !dlg.open) dlg.showModal();
  if (msgEl) setTimeout(() => msgEl.focus(), 50);
}

function submitErrorReport() {
  const msgEl = document.getElementById(""report-message"");
  const stackEl = document.getElementById(""report-stack"");
  const msg = (msgEl ? msgEl.value : """").trim();
  if (!msg) {
    showToast(""⚠️ Lütfen yaşadığınız hatayı veya geri bildiriminizi kısaca açıklayın."");
    if (msgEl) msgEl.focus();
    return;
  }
  sendHost(""submit_error_report"", {
    message: msg,
    stackTrace: stackEl ? stackEl.value : """"
  });
  const dlg = document.getElementById(""report-dialog"");
  if (dlg && dlg.open) dlg.close();
}

function populateSelect(id, options, defaultLabel, defaultValue) {
  const sel = document.getElementById(id);
  const current = sel.value;
  const html = [];
  if (defaultLabel !== null) {
    html.push(`<option value=""${esc(defaultValue)}"">${esc(defaultLabel)}</option>`);
  }
  (options || []).forEach(opt => {
    html.push(`<option value=""${esc(opt)}"">${esc(opt)}</option>`);
  });
  sel.innerHTML = html.join("""");
  if (current && Array.from(sel.options).some(o => o.value === current)) {
    sel.value = current;
  }
}

function applyTrialUiLocks() {
  const trial = isTrialMode();
  const maxLim = getTrialMaxLimit();

  const incLinked = document.getElementById(""include-linked"");
  const txtIncLinked = document.getElementById(""txt-include-linked"");
  if (incLinked && txtIncLinked) {
    if (trial) incLinked.checked = false;
    incLinked.disabled = trial;
    txtIncLinked.innerHTML = trial
      ? `🔗 Bağlı Modeller Dahil <span class=""badge"" style=""margin-left:4px;"">🔒 PRO SÜRÜM</span>`
      : `🔗 Bağlı Modeller Dahil`;
  }

  const combPdf = document.getElementById(""combine-pdf"");
  const txtCombPdf = document.getElementById(""txt-combine-pdf"");
  if (combPdf && txtCombPdf) {
    if (trial) combPdf.checked = false;
    combPdf.disabled = trial;
    txtCombPdf.innerHTML = trial
      ? `Tek PDF dosyasında birleştir <span class=""badge"" style=""margin-left:4px;"">🔒 PRO SÜRÜM</span>`
      : `Tek PDF dosyasında birleştir`;
  }

  const crZip = document.getElementById(""create-zip"");
  const txtCrZip = document.getElementById(""txt-create-zip"");
  if (crZip && txtCrZip) {
    if (trial) crZip.checked = false;
    crZip.disabled = trial;
    txtCrZip.innerHTML = trial
      ? `📦 İşlem Bitince Tek Tıkla Teslim .ZIP Arşivi Oluştur <span class=""badge"" style=""margin-left:4px;"">🔒 PRO SÜRÜM</span>`
      : `📦 İşlem Bitince Tek Tıkla Teslim .ZIP Arşivi Oluştur`;
  }

  const subTpl = document.getElementById(""subfolder-template"");
  const lblSubTpl = document.getElementById(""lbl-subfolder-template"");
  if (subTpl && lblSubTpl) {
    if (trial) subTpl.value = ""{Format}"";
    subTpl.disabled = trial;
    lblSubTpl.innerHTML = trial
      ? `Dinamik Alt Klasör Şablonu <span class=""badge"" style=""margin-left:4px;"">🔒 PRO SÜRÜM</span>`
      : `Dinamik Alt Klasör Şablonu`;
  }

  const btnCloudSave = document.getElementById(""btn-cloud-save"");
  const btnCloudLoad = document.getElementById(""btn-cloud-load"");
  if (btnCloudSave) {
    btnCloudSave.innerHTML = trial ? `☁️ Profili Buluta Yedekle (🔒 Pro)` : `☁️ Profili Buluta Yedekle`;
  }
  if (btnCloudLoad) {
    btnCloudLoad.innerHTML = trial ? `☁️ Buluttan Profil Yükle (🔒 Pro)` : `☁️ Buluttan Profil Yükle`;
  }
}

window.onZalvovioState = function(nextState, toastMsg) {
  const prevType = document.getElementById(""type-filter"").value;
  const prevSet = document.getElementById(""set-filter"").value;
  STATE = Object.assign(STATE, nextState || {});

  document.getElementById(""model-subtitle"").textContent = `${STATE.modelName} • Revit ${STATE.revitVersion} • Toplu Pafta ve BIM Dışa Aktarma`;
  document.getElementById(""revit-badge"").textContent = `Revit ${STATE.revitVersion}`;
  document.getElementById(""preview-banner"").hidden = !STATE.isPreview;
  document.getElementById(""pdf-engine-hint"").textContent = STATE.engineStatus || """";

  const isAuth = !!(STATE.access && STATE.access.authorized);
  const trial = isTrialMode();
  const remDays = (STATE.access && STATE.access.daysRemaining > 0) ? STATE.access.daysRemaining : 7;
  const maxLim = getTrialMaxLimit();

  document.getElementById(""sidebar-engine-note"").textContent = !isAuth
    ? ""🔒 Kullanıcı Girişi Gerekli""
    : (trial ? `🎁 Deneme Sürümü (${remDays} Gün • Maks. ${maxLim})` : `✓ ${STATE.access.email || ""Yetkili Oturum""}`);
  const authPill = document.getElementById(""auth-pill"");
  if (authPill) {
    authPill.textContent = !isAuth
      ? ""🔒 Giriş Yapın""
      : (trial ? `🎁 Deneme Sürümü • ${remDays} Gün Kaldı • Maks. ${maxLim} Çıktı` : `✓ ${STATE.access.email || ""Lisans Aktif""}`);
  }

  const types = Array.from(new Set(STATE.items.map(x => x.viewType))).sort();
  const sets = Array.from(new Set([].concat(...STATE.items.map(x => x.sets || [])))).sort();
  populateSelect(""type-filter"", types, ""Tüm türler"", ""All"");
  populateSelect(""set-filter"", sets, ""Tüm kümeler"", ""All"");
  if (prevType) document.getElementById(""type-filter"").value = prevType;
  if (prevSet) document.getElementById(""set-filter"").value = prevSet;

  populateSelect(""param-picker"", STATE.availableParameters || [], ""—"", ""—"");
  populateSelect(""dwg-setup"", STATE.dwgSetups || [], ""Varsayılan"", """");
  populateSelect(""dgn-setup"", STATE.dgnSetups || [], ""Varsayılan"", """");

  const p = STATE.profile || {};
  if (document.activeElement !== document.getElementById(""prefix-box""))
    document.getElementById(""prefix-box"").value = p.Prefix || """";
  if (document.activeElement !== document.getElementById(""template-box""))
    document.getElementById(""template-box"").value = p.Template || ""{Number} - {Name}"";
  if (document.activeElement !== document.getElementById(""suffix-box""))
    document.getElementById(""suffix-box"").value = p.Suffix || """";
  if (document.activeElement !== document.getElementById(""subfolder-template""))
    document.getElementById(""subfolder-template"").value = p.SubfolderTemplate || ""{Format}"";
  if (document.activeElement !== document.getElementById(""combined-name""))
    document.getElementById(""combined-name"").value = p.CombinedName || ""Drawing set"";
  if (document.activeElement !== document.getElementById(""output-folder""))
    document.getElementById(""output-folder"").value = p.OutputFolder || """";
  if (document.activeElement !== document.getElementById(""image-pixels""))
    document.getElementById(""image-pixels"").value = String(p.ImagePixels || 2400);

  document.getElementById(""single-folder-mode"").checked = !!p.SingleFolderMode;
  document.getElementById(""clean-pcp"").checked = p.CleanPcpFiles !== false;
  document.getElementById(""auto-detect-paper"").checked = p.AutoDetectPaperSize !== false;
  document.getElementById(""generate-transmittal"").checked = p.GenerateTransmittal !== false;
  document.getElementById(""create-zip"").checked = !!p.CreateZipArchive;
  document.getElementById(""include-linked"").checked = p.IncludeLinkedModels !== false;
  if (document.getElementById(""smart-prewarm""))
    document.getElementById(""smart-prewarm"").checked = p.SmartPrewarm !== false;
  if (document.getElementById(""background-export""))
    document.getElementById(""background-export"").checked = p.BackgroundExportMode !== false;
  document.getElementById(""combine-pdf"").checked = !!p.CombinePdf;
  document.getElementById(""pdf-color"").value = p.PdfColor || ""Color"";
  document.getElementById(""pdf-paper"").value = p.Paper || ""Default"";
  document.getElementById(""pdf-orientation"").value = p.Orientation || ""Auto"";
  document.getElementById(""pdf-raster"").checked = !!p.Raster;
  document.getElementById(""pdf-engine"").value = p.PdfEngine || ""Auto"";
  document.getElementById(""pdf-quality"").value = p.PdfQuality || ""Prepress"";
  document.getElementById(""dwg-setup"").value = p.DwgSetup || """";
  document.getElementById(""dgn-setup"").value = p.DgnSetup || """";
  document.getElementById(""merge-xrefs"").checked = p.MergeXrefs !== false;

  applyTrialUiLocks();

  const fmts = p.Formats || [];
  document.getElementById(""nav-badge-1"").textContent = String(fmts.length);
  document.getElementById(""kpi-formats"").textContent = ""Biçim: "" + (fmts.length ? fmts.join("", "") : ""Seçilmedi"");

  renderQuickSetChips();
  renderFormatPills();
  renderItemsTable();
  renderJobsTable();

  document.getElementById(""footer-status"").textContent = STATE.prewarmStatus && !STATE.busy ? STATE.prewarmStatus : (STATE.statusText || ""Hazır."");
  document.getElementById(""footer-open-folder"").hidden = !STATE.canOpenFolder;
  document.getElementById(""status-bar"").setAttribute(""data-busy"", STATE.busy ? ""true"" : ""false"");

  const progBox = document.getElementById(""progress-box"");
  if (STATE.busy) {
    progBox.hidden = false;
    const rawPct = STATE.progressTotal > 0 ? Math.round((STATE.progressCurrent * 100) / STATE.progressTotal) : 6;
    const pct = Math.max(6, Math.min(100, rawPct));
    document.getElementById(""progress-fill"").style.width = pct + ""%"";
    const pctEl = document.getElementById(""progress-pct"");
    if (pctEl) pctEl.textContent = `${STATE.progressCurrent} / ${STATE.progressTotal} (%${pct})`;
    document.getElementById(""progress-title"").textContent = STATE.statusText || ""⚡ İlk pafta render motoru yürütülüyor…"";
  } else {
    progBox.hidden = true;
  }

  const dlg = document.getElementById(""access-dialog"");
  if (!isAuth) {
    openAccessModal();
  } else if (dlg.open) {
    document.getElementById(""fb-logout-btn"").hidden = false;
    document.getElementById(""access-close-btn"").disabled = false;
    document.getElementById(""access-state"").style.color = ""var(--green)"";
    document.getElementById(""access-state"").textContent = `✓ Giriş başarılı: ${STATE.access.email || STATE.access.identity}`;
    setTimeout(() => { if (dlg.open && STATE.access && STATE.access.authorized) dlg.close(); }, 650);
  }

  if (toastMsg) showToast(toastMsg);
};

window.addEventListener(""keydown"", function(ev) {
  if ((ev.ctrlKey || ev.metaKey) && (ev.key === ""f"" || ev.key === ""F"")) {
    const sb = document.getElementById(""search-box"");
    if (sb && STATE.step === 0) {
      ev.preventDefault();
      sb.focus();
      sb.select();
    }
  }
});

(function init() {
  try {
    const raw = document.getElementById(""zalvovio-boot"").textContent;
    if (raw) window.onZalvovioState(JSON.parse(raw));
  } catch (e) {}
})();
</script>
</body>
</html>";

        // The page talks to its host in two directions. sendHost posts JSON.stringify({cmd,
        // ...data}) through chrome.webview.postMessage and does nothing outside a WebView. The
        // page exposes window.onZalvovioState(state, toast) and window.onZalvovioProgress(current,
        // total, text) for the host to call. Progress width is round(current*100/total) clamped to
        // 6–100: 3 of 40 gives 8%, 1 of 50 computes 2 and shows 6%, and total 0 shows 6%. In trial
        // mode, selection stops at access.maxExports, or at 5 when that is not positive; with 5
        // already selected, a sixth click only shows a toast.
        return head + body;
    }
}

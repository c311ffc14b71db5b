/*
 * End-to-end tests of the studio over the sample project: commands go through Send, results are
 * read back from State, and the test shell records scripts, opened folders and dialog answers. The
 * tests cover the item list and its warnings, profile sync and name preview, sheet sets, export
 * runs with failure and cancel, smart pre-warm timing, the classic view toggle and profile files.
 * Time-dependent behaviour is driven by setting studio.Now and calling Controller.OnIdle.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class StudioTests : IsolatedTest
    {
        [Fact]
        public void Opens_on_the_project_with_warnings_sizes_sets_and_links_and_refresh_keeps_the_selection()
        {
            using var studio = new Studio();
            // Only the template view is hidden; sheets, sections, the 3D view and the linked S-501
            // all appear, each with its size, discipline, sets and one-line warning summary.
            var items = studio.State.items;
            var a101 = items.Single(i => i.number == "A-101");
            Assert.Equal(("841 × 594 mm", "Mimari", true), (a101.size, a101.discipline, a101.isOpen));
            Assert.Equal(new[] { "Mimari Teslim" }, a101.sets);
            Assert.Equal("Antet (TitleBlock) tanımsız", items.Single(i => i.number == "E-101").warningSummary);
            Assert.Equal("Revizyon boş", items.Single(i => i.number == "M-101").warningSummary);
            Assert.Equal("Kesim çerçevesi (Crop) açık", items.Single(i => i.name == "A-A Kesiti").warningSummary);
            Assert.True(items.Single(i => i.number == "S-501").isLinked);
            Assert.Contains(items, i => i.viewType == "ThreeD");
            Assert.DoesNotContain(items, i => i.name == "Mimari Plan Şablonu");

            // The selection is set through a synced profile before a new sheet is added to the
            // document.
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { SelectedIds = studio.Ids("A-101", "S-501") } });
            studio.UiDoc.Document.AddSheet("A-301", "Çatı Planı");
            // Refresh picks up the new A-301 and keeps the earlier selection by id, including the
            // linked item.
            Assert.StartsWith("🔄", studio.Send(new { cmd = "refresh_items" }));
            Assert.Contains(studio.State.items, i => i.number == "A-301");
            Assert.Equal(new[] { "A-101", "S-501" }, studio.State.items.Where(i => i.selected).Select(i => i.number));
        }

        [Fact]
        public void Sync_profile_previews_file_names_from_custom_parameters_and_plans_the_jobs()
        {
            using var studio = new Studio();
            // The custom parameter Çizen feeds the preview, and fileName is filled for every item,
            // even the unselected M-101.
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { Template = "{Number}_{Çizen}", Prefix = "X-", Formats = new() { "PDF", "DWG" }, SubfolderTemplate = "{Discipline}/{Format}", SelectedIds = studio.Ids("A-101", "S-101") } });
            var state = studio.State;
            Assert.Equal("X-A-101_Ayşe Yılmaz", state.items.Single(i => i.number == "A-101").fileName);
            Assert.Equal("X-M-101_Can Aydın", state.items.Single(i => i.number == "M-101").fileName);
            // The first job is the PDF of A-101 under Mimari\PDF, and 2 items × 2 formats make 4
            // jobs.
            var job = state.jobs.First();
            Assert.Equal(("PDF", Path.Combine("Mimari", "PDF"), "A-101", "Zemin Kat Planı", "X-A-101_Ayşe Yılmaz"), (job.format, job.subfolder, job.source, job.description, job.name));
            Assert.Equal(4, state.jobs.Count);

            // An unknown token turns the plan summary into a warning and clears the jobs instead
            // of throwing.
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { Template = "{Number} {Onaylayan}", SelectedIds = studio.Ids("A-101") } });
            Assert.Equal("⚠️ Bilinmeyen adlandırma alanı: {Onaylayan}", studio.State.planSummary);
            Assert.Empty(studio.State.jobs);
        }

        [Fact]
        public void Parameter_column_shows_the_chosen_parameter_and_the_dash_clears_it()
        {
            using var studio = new Studio();
            // Project-level parameters are offered with a Project: prefix.
            Assert.Contains("Project:Client Name", studio.State.availableParameters);
            studio.Send(new { cmd = "select_parameter", parameter = "Çizen" });
            // Items that lack the chosen parameter, such as the 3D view, show an empty value, and
            // choosing the dash clears the column.
            Assert.Equal("Mert Demir", studio.State.items.Single(i => i.number == "S-501").parameterValue);
            Assert.Equal("", studio.State.items.Single(i => i.viewType == "ThreeD").parameterValue);
            studio.Send(new { cmd = "select_parameter", parameter = "—" });
            Assert.All(studio.State.items, i => Assert.Equal("", i.parameterValue));
        }

        [Fact]
        public void Save_set_stores_a_revit_sheet_set_and_refuses_a_name_in_use()
        {
            using var studio = new Studio();
            Assert.Equal("📋 \"Teslim 2\" pafta seti kaydedildi.", studio.Send(new { cmd = "save_set", name = "Teslim 2", selectedIds = studio.Ids("A-101", "S-101") }));
            Assert.Equal(new[] { "A-101", "S-101" }, studio.State.items.Where(i => i.sets.Contains("Teslim 2")).Select(i => i.number));
            // Set names are compared ignoring case, so "mimari teslim" clashes with the existing
            // Mimari Teslim set.
            Assert.Contains("zaten var", studio.Send(new { cmd = "save_set", name = "mimari teslim", selectedIds = studio.Ids("A-101") }));
        }

        [Fact]
        public void Run_export_writes_each_job_into_its_format_subfolder()
        {
            using var studio = new Studio();
            var output = NewFolder();
            var toast = studio.Send(new { cmd = "run_export", profile = new ExportProfile { Formats = new() { "PDF", "DWG" }, OutputFolder = output, SelectedIds = studio.Ids("A-101", "S-101") } });
            // 2 items × PDF and DWG give 4 jobs, each written to a subfolder named after its
            // format, and no .pcp files remain afterwards.
            Assert.StartsWith("✓ 4 iş tamamlandı → " + output + " • Teslim tutanağı: ", toast);
            Assert.True(File.Exists(Path.Combine(output, "PDF", "A-101 - Zemin Kat Planı.pdf")));
            Assert.True(File.Exists(Path.Combine(output, "DWG", "S-101 - Temel Kalıp Planı.dwg")));
            Assert.Empty(Directory.GetFiles(output, "*.pcp", SearchOption.AllDirectories));
            Assert.True(studio.State.canOpenFolder);
            // The progress script for job 3 of 4 was sent to the page.
            Assert.Contains(studio.Shell.Scripts, s => s.StartsWith("window.onZalvovioProgress(3, 4, "));
            studio.Send(new { cmd = "open_folder" });
            Assert.Equal(new[] { output }, studio.Shell.Opened);
        }

        [Fact]
        public void A_failed_job_is_recorded_while_the_rest_go_on()
        {
            using var studio = new Studio();
            var output = NewFolder();
            // DWG runs first and fails with this setup, but the PDF job still runs; Results keep
            // job order, false then true.
            var toast = studio.Send(new { cmd = "run_export", profile = new ExportProfile { Formats = new() { "DWG", "PDF" }, DwgSetup = "Silinmiş Ayar", OutputFolder = output, SelectedIds = studio.Ids("A-101") } });
            Assert.StartsWith("⚠️ 1 / 2 iş tamamlandı, 1 iş başarısız (A-101 - Zemin Kat Planı: ", toast);
            Assert.Equal(new[] { false, true }, studio.Controller.Results.Select(r => r.Success));
            Assert.True(File.Exists(Path.Combine(output, "PDF", "A-101 - Zemin Kat Planı.pdf")));
        }

        [Fact]
        public void Cancel_stops_before_the_next_job_and_a_blank_folder_is_refused()
        {
            using var studio = new Studio();
            var profile = new ExportProfile { Formats = new() { "PDF", "XML" }, SelectedIds = studio.Ids("A-101", "S-101") };
            // Without an output folder the export is refused with a folder message.
            Assert.StartsWith("📁", studio.Send(new { cmd = "run_export", profile }));

            profile.OutputFolder = NewFolder();
            // Pump is called while the export runs, so the cancel arrives during the first job and
            // stops the run before the second. Only the PDF folder with one file exists, and busy
            // is cleared.
            studio.Shell.Pump = () => studio.Send(new { cmd = "cancel_export" });
            Assert.StartsWith("⏹ Dışa aktarma durduruldu: 1 / 4 iş tamamlandı.", studio.Send(new { cmd = "run_export", profile }));
            Assert.Equal(new[] { "PDF" }, Directory.GetDirectories(profile.OutputFolder).Select(Path.GetFileName));
            Assert.Single(Directory.GetFiles(Path.Combine(profile.OutputFolder, "PDF")));
            Assert.False(studio.State.busy);
        }

        [Fact]
        public void Smart_prewarm_renders_selected_sheets_after_five_quiet_seconds_and_the_export_uses_them()
        {
            using var studio = new Studio();
            var profile = new ExportProfile { OutputFolder = NewFolder(), SelectedIds = studio.Ids("A-101", "S-101") };
            studio.Send(new { cmd = "sync_profile", profile });
            // Four seconds after the sync the idle check does nothing; at five seconds the
            // selected sheets are rendered to PDF.
            studio.Now = studio.Now.AddSeconds(4);
            studio.Controller.OnIdle();
            Assert.Equal("", studio.State.prewarmStatus);
            studio.Now = studio.Now.AddSeconds(1);
            studio.Controller.OnIdle();
            Assert.Equal("⚡ Akıllı ön-hazırlık: 2 / 2 pafta PDF olarak hazır.", studio.State.prewarmStatus);

            studio.Send(new { cmd = "run_export", profile });
            // Each export result then names the pre-warm cache as its source.
            Assert.All(studio.Controller.Results, r => Assert.Equal("Exported from 5s Smart Pre-Warm Cache", r.Detail));

            // After the selection changes, the next export renders A-101 natively instead of using
            // the cached file.
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { OutputFolder = profile.OutputFolder, SelectedIds = studio.Ids("A-101") } });
            studio.Send(new { cmd = "run_export", profile = new ExportProfile { OutputFolder = profile.OutputFolder, SelectedIds = studio.Ids("A-101") } });
            Assert.Equal("Exported (Revit Native Vector PDF)", studio.Controller.Results.Single().Detail);
        }

        [Fact]
        public void The_page_toggle_asks_for_the_classic_view_whose_export_runs_on_the_current_selection()
        {
            using var studio = new Studio();
            int asked = 0;
            // The toggle raises ClassicViewRequested exactly once.
            studio.Controller.ClassicViewRequested += () => asked++;
            studio.Send(new { cmd = "toggle_classic_wpf" });
            Assert.Equal(1, asked);

            var output = NewFolder();
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { Formats = new() { "DXF" }, OutputFolder = output, SelectedIds = studio.Ids("S-101") } });
            // run_export without a profile uses the profile last synced, here with DXF and S-101.
            Assert.StartsWith("✓ 1 iş tamamlandı", studio.Send(new { cmd = "run_export" }));
            Assert.True(File.Exists(Path.Combine(output, "DXF", "S-101 - Temel Kalıp Planı.dxf")));
        }

        [Fact]
        public void Profiles_save_and_load_through_dialogs_with_their_selection_and_the_folder_is_browsed()
        {
            using var studio = new Studio();
            var folder = NewFolder();
            var path = Path.Combine(folder, "profil.json");
            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { Template = "{Number}", SelectedIds = studio.Ids("S-101") } });
            // Answers stands in for the file dialogs and supplies the path to save to and load
            // from.
            studio.Shell.Answers.Enqueue(path);
            Assert.Equal("💾 Profil kaydedildi: " + path, studio.Send(new { cmd = "save_profile" }));

            studio.Send(new { cmd = "sync_profile", profile = new ExportProfile { Template = "{Name}", SelectedIds = studio.Ids("A-101") } });
            studio.Shell.Answers.Enqueue(path);
            // Loading restores the saved template and selection over the later sync.
            studio.Send(new { cmd = "load_profile" });
            Assert.Equal("{Number}", studio.State.profile.Template);
            Assert.Equal(new[] { "S-101" }, studio.State.items.Where(i => i.selected).Select(i => i.number));

            // A file with another version is refused with a message instead of being loaded.
            File.WriteAllText(path, "{\"Version\":2}");
            studio.Shell.Answers.Enqueue(path);
            Assert.Equal("⚠️ Profil sürümü veya ayarları geçersiz.", studio.Send(new { cmd = "load_profile" }));
            // The browse dialog's answer becomes the output folder.
            studio.Shell.Answers.Enqueue(folder);
            studio.Send(new { cmd = "browse_folder" });
            Assert.Equal(folder, studio.State.profile.OutputFolder);
        }
    }
}

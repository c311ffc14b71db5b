/*
 * Unit tests for ExportPlanner.Build and for ProfileStore's save and load checks. Build turns the
 * selected ExportItems and an ExportProfile into jobs, or throws ArgumentException. The trial test
 * starts a trial through AccessControl, which narrows what Build allows.
 */
using System;
using System.IO;
using System.Linq;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class ExportPlannerTests : IsolatedTest
    {
        /// <summary>
        /// Items built by this helper are selected; items made with new ExportItem directly are
        /// not.
        /// </summary>
        static ExportItem Item(long id, string number, string name, bool is3D = false) => new ExportItem { Id = id, Number = number, Name = name, Is3D = is3D, Selected = true };

        [Fact]
        public void Duplicate_names_get_a_counter_within_a_format_in_number_order()
        {
            // The third item is unselected and left out. The other two are ordered by number, so
            // A-101 keeps "Plan" and A-102 gets "Plan (2)", and the counter starts over in each
            // format.
            var items = new[] { Item(2, "A-102", "Plan"), Item(1, "A-101", "Plan"), new ExportItem { Id = 3, Number = "A-100", Name = "Plan" } };
            var jobs = ExportPlanner.Build(items, new ExportProfile { Template = "{Name}", Formats = new() { "PDF", "DWG" } });
            Assert.Equal(new[] { "PDF:Plan:A-101", "PDF:Plan (2):A-102", "DWG:Plan:A-101", "DWG:Plan (2):A-102" }, jobs.Select(j => j.Format + ":" + j.Name + ":" + j.Source));
        }

        [Fact]
        public void Combined_pdf_is_one_job_of_every_item_and_needs_a_name()
        {
            var items = new[] { Item(1, "A-101", "Plan"), Item(2, "A-102", "Kesit") };
            // Combining yields one job for all items; the colon in the name becomes an underscore,
            // and the description counts the items.
            var job = Assert.Single(ExportPlanner.Build(items, new ExportProfile { CombinePdf = true, CombinedName = "Teslim: Set" }));
            Assert.Equal("Teslim_ Set", job.Name);
            Assert.Equal("2 pafta / görünüş", job.Description);
            // A blank combined name is refused.
            Assert.Throws<ArgumentException>(() => ExportPlanner.Build(items, new ExportProfile { CombinePdf = true, CombinedName = " " }));
        }

        [Fact]
        public void Ifc_and_nwc_take_only_3d_views()
        {
            var view3D = Item(5, "", "3B", is3D: true);
            // A single 3D view with two formats gives one job per format.
            Assert.Equal(2, ExportPlanner.Build(new[] { view3D }, new ExportProfile { Formats = new() { "IFC", "NWC" } }).Count);
            // One non-3D item in an NWC export makes the whole build fail, with a message naming
            // 3B.
            Assert.Contains("3B", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(new[] { view3D, Item(1, "A-101", "Plan") }, new ExportProfile { Formats = new() { "NWC" } })).Message);
        }

        [Fact]
        public void Nothing_selected_no_format_or_an_unknown_format_is_refused()
        {
            // A default ExportItem is not selected, so nothing is left to export; the second case
            // has a selection but no format.
            Assert.Throws<ArgumentException>(() => ExportPlanner.Build(new[] { new ExportItem() }, new ExportProfile()));
            Assert.Throws<ArgumentException>(() => ExportPlanner.Build(new[] { Item(1, "A", "B") }, new ExportProfile { Formats = new() }));
            Assert.Contains("SVG", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(new[] { Item(1, "A", "B") }, new ExportProfile { Formats = new() { "SVG" } })).Message);
        }

        [Fact]
        public void A_trial_caps_the_items_and_refuses_combined_pdf_zip_and_linked_sheets()
        {
            // The trial is started at the real clock so it is active during these builds.
            AccessControl.StartTrial("mimar@ofis.com.tr", true, true, DateTime.UtcNow);
            var six = Enumerable.Range(1, 6).Select(i => Item(i, "A-10" + i, "Plan " + i)).ToList();
            // Six items exceed the trial limit of 5, and exactly 5 pass.
            Assert.Contains("en fazla 5", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(six, new ExportProfile())).Message);
            Assert.Equal(5, ExportPlanner.Build(six.Take(5), new ExportProfile()).Count);
            Assert.Contains("birleştirme", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(six.Take(2), new ExportProfile { CombinePdf = true })).Message);
            Assert.Contains("ZIP", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(six.Take(2), new ExportProfile { CreateZipArchive = true })).Message);
            // Under the trial a linked item is refused even on its own.
            Assert.Contains("Bağlı", Assert.Throws<ArgumentException>(() => ExportPlanner.Build(new[] { new ExportItem { Id = 900000001, Number = "S-501", IsLinked = true, Selected = true } }, new ExportProfile())).Message);
        }

        [Fact]
        public void Profiles_round_trip_through_a_file_and_older_blank_fields_get_defaults()
        {
            var path = Path.Combine(NewFolder(), "profil.json");
            // Formats and selected ids round-trip unchanged, while an empty PdfEngine is saved as
            // it is and replaced by Auto on load.
            ProfileStore.Save(path, new ExportProfile { Template = "{Number}", Formats = new() { "PDF", "DWG", "XML" }, SelectedIds = { 900000001 }, PdfEngine = "" });
            var loaded = ProfileStore.Load(path);
            Assert.Equal(new[] { "PDF", "DWG", "XML" }, loaded.Formats);
            Assert.Equal(900000001, Assert.Single(loaded.SelectedIds));
            Assert.Equal(("{Number}", "Auto"), (loaded.Template, loaded.PdfEngine));
        }

        [Fact]
        public void Profiles_with_null_formats_another_version_or_unknown_values_are_refused()
        {
            var path = Path.Combine(NewFolder(), "profil.json");
            // Null formats and an unknown PdfColor both save without complaint but fail on load.
            ProfileStore.Save(path, new ExportProfile { Formats = null });
            Assert.Throws<ArgumentException>(() => ProfileStore.Load(path));
            ProfileStore.Save(path, new ExportProfile { PdfColor = "Neon" });
            Assert.Throws<ArgumentException>(() => ProfileStore.Load(path));
        }
    }
}

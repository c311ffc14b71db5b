/*
 * Tests the Naming helpers with no other setup, on a fixed item that carries built-in fields and
 * one custom parameter, Çizen. They cover template rendering, custom token extraction, subfolder
 * paths and the Safe file-name filter.
 */
using System;
using System.IO;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class NamingTests
    {
        static ExportItem Item(string revision = "R2") => new ExportItem
        {
            Id = 7, Number = "A-101", Name = "Zemin: Plan", Revision = revision, Model = "Konut", ViewType = "Pafta", Discipline = "Mimari",
            Parameters = { ["Çizen"] = "Ayşe" }
        };

        [Fact]
        public void Render_fills_built_in_custom_and_date_tokens_then_cleans_the_name()
        {
            // Tokens match regardless of case, as {name} shows. The colon in the name becomes an
            // underscore and the trailing dot from Suffix is dropped, giving P-A-101_Zemin_
            // Plan_Ayşe_20261213.
            var profile = new ExportProfile { Template = "{Number}_{name}_{Çizen}_{Date:yyyyMMdd}", Prefix = "P-", Suffix = "." };
            Assert.Equal("P-A-101_Zemin_ Plan_Ayşe_20261213", Naming.Render(Item(), profile, new DateTime(2026, 12, 13)));
            // Built-in tokens such as Number, Date and Model are skipped, leaving the custom ones
            // in order of appearance.
            Assert.Equal(new[] { "Çizen", "Client" }, Naming.ExtractCustomTokens("{Number}{Çizen}{Date:yyyy}{Model}{Client}"));
        }

        [Fact]
        public void Render_rejects_unknown_tokens_blank_templates_and_stray_braces()
        {
            // The message names the unknown token.
            Assert.Contains("{Client}", Assert.Throws<ArgumentException>(() => Naming.Render(Item(), new ExportProfile { Template = "{Number} {Client}" })).Message);
            Assert.Throws<ArgumentException>(() => Naming.Render(Item(), new ExportProfile { Template = " " }));
            Assert.Contains("süslü", Assert.Throws<ArgumentException>(() => Naming.Render(Item(), new ExportProfile { Template = "{Number}}" })).Message);
        }

        [Fact]
        public void Subfolders_follow_the_template_with_defaults_unless_single_folder_mode()
        {
            var job = new ExportJob("PDF", "A-101", new[] { Item(revision: "") });
            // Both slash kinds split folders, and an empty revision renders as Rev-0.
            Assert.Equal(Path.Combine("Mimari", "Rev-0", "PDF"), Naming.RenderSubfolder(job, new ExportProfile { SubfolderTemplate = "{Discipline}/{Revision}\\{Format}" }));
            // A blank template falls back to the format folder, and single-folder mode gives no
            // subfolder at all.
            Assert.Equal("PDF", Naming.RenderSubfolder(job, new ExportProfile { SubfolderTemplate = " " }));
            Assert.Equal("", Naming.RenderSubfolder(job, new ExportProfile { SingleFolderMode = true }));
        }

        [Fact]
        public void Safe_replaces_forbidden_characters_and_guards_reserved_and_long_names()
        {
            // Forbidden characters become underscores and the trailing dot is removed. A reserved
            // device name gets an underscore prefix, a blank name becomes Untitled, and long names
            // are cut to 100 characters.
            Assert.Equal("a_b_c_d", Naming.Safe("a<b>c|d."));
            Assert.Equal("_con.pdf", Naming.Safe("con.pdf"));
            Assert.Equal("Untitled", Naming.Safe("  "));
            Assert.Equal(100, Naming.Safe(new string('x', 150)).Length);
        }
    }
}

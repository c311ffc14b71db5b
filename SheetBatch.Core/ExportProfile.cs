/*
 * Holds export settings persisted through data contract serialization, where only members marked
 * DataMember are stored. The property initializers give the defaults for a new profile.
 * DataContractSerializer does not run initializers when reading, so a member missing from stored
 * data comes back as null, false or zero rather than these values. Naming reads Template, Prefix,
 * Suffix, SubfolderTemplate and SingleFolderMode.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SheetBatch.Core
{
    [DataContract]
    public class ExportProfile
    {
        [DataMember] public int Version { get; set; } = 1;
        /// <summary>
        /// Naming.Render expands this template; for example, Number "A-101" and Name "Kat" give
        /// "A-101 - Kat", then Prefix and Suffix are wrapped around it.
        /// </summary>
        [DataMember] public string Template { get; set; } = "{Number} - {Name}";
        [DataMember] public string Prefix { get; set; } = "";
        [DataMember] public string Suffix { get; set; } = "";
        /// <summary>
        /// RenderSubfolder expands this template; a slash in it creates nested folders. It is
        /// ignored when SingleFolderMode is true.
        /// </summary>
        [DataMember] public string SubfolderTemplate { get; set; } = "{Format}";
        [DataMember] public bool SingleFolderMode { get; set; }
        [DataMember] public bool CreateZipArchive { get; set; }
        [DataMember] public List<string> Formats { get; set; } = new() { "PDF" };
        [DataMember] public string OutputFolder { get; set; } = "";
        [DataMember] public bool CleanPcpFiles { get; set; } = true;
        [DataMember] public bool CombinePdf { get; set; }
        [DataMember] public string CombinedName { get; set; } = "Drawing set";
        [DataMember] public string PdfColor { get; set; } = "Color";
        [DataMember] public string Paper { get; set; } = "Default";
        [DataMember] public bool AutoDetectPaperSize { get; set; } = true;
        [DataMember] public string Orientation { get; set; } = "Auto";
        [DataMember] public bool GenerateTransmittal { get; set; } = true;
        [DataMember] public string PdfEngine { get; set; } = "Auto";
        [DataMember] public string PdfQuality { get; set; } = "Prepress";
        [DataMember] public string DwgSetup { get; set; } = "";
        [DataMember] public string DgnSetup { get; set; } = "";
        [DataMember] public bool IncludeLinkedModels { get; set; } = true;
        [DataMember] public bool MergeXrefs { get; set; } = true;
        [DataMember] public bool Raster { get; set; }
        [DataMember] public int ImagePixels { get; set; } = 2400;
        [DataMember] public bool SmartPrewarm { get; set; } = true;
        [DataMember] public bool BackgroundExportMode { get; set; } = true;
        /// <summary>
        /// Stores the numeric element ids only, without the document key that SelectionIdentity
        /// adds.
        /// </summary>
        [DataMember] public List<long> SelectedIds { get; set; } = new();
        [DataMember] public string Model { get; set; } = "";
        [DataMember] public string ModelKey { get; set; } = "";
    }
}

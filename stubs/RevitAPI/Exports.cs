// Stand-in for the Revit API's export calls (RevitAPI.dll), written for SheetBatch: Revit can't run here.
// Each Export/ExportImage call writes a small placeholder file under the name that Revit would give it;
// a PDF is a valid PDF with one page per exported view, so that Ghostscript can merge and rewrite it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PageOrientationType { Auto, Portrait, Landscape }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ZoomType { FitToPage, Zoom }
    public enum IFCVersion { Default, IFC2x2, IFC2x3, IFCBCA, IFC2x3CV2, IFC4, IFC2x3FM, IFC4RV, IFC4DTV }
    public enum NavisworksExportScope { Model, SelectedElements, View }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ExportOptionsBase : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in Revit, Dispose releases the options object's native data.
        /// </summary>
        public void Dispose() { }
    }

    public class PDFExportOptions : ExportOptionsBase
    {
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public bool StopOnError { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
    }

    public class DWGExportOptions : ExportOptionsBase
    {
        public bool MergedViews { get; set; }
        public static IList<string> GetPredefinedSetupNames(Document document) => document.DwgSetupNames.ToList();
        /// <summary>
        /// Returns fresh default options whatever the named setup holds, unlike Revit, whose
        /// predefined options carry that setup's settings.
        /// </summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string name) => document.DwgSetupNames.Contains(name) ? new DWGExportOptions() : null;
    }

    public class DXFExportOptions : ExportOptionsBase
    {
        public static DXFExportOptions GetPredefinedOptions(Document document, string name) => document.DwgSetupNames.Contains(name) ? new DXFExportOptions() : null;
    }

    public class DGNExportOptions : ExportOptionsBase
    {
        public static IList<string> GetPredefinedSetupNames(Document document) => document.DgnSetupNames.ToList();
        public static DGNExportOptions GetPredefinedOptions(Document document, string name) => document.DgnSetupNames.Contains(name) ? new DGNExportOptions() : null;
    }

    public class DWFExportOptions : ExportOptionsBase { }
    public class DWFXExportOptions : ExportOptionsBase { }

    public class IFCExportOptions : ExportOptionsBase
    {
        public IFCVersion FileVersion { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportBaseQuantities { get; set; }
    }

    public class NavisworksExportOptions : ExportOptionsBase
    {
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public bool ExportLinks { get; set; }
    }

    public class ImageExportOptions : ExportOptionsBase
    {
        private IList<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => views = viewsAndSheets.ToList();
        internal IList<ElementId> GetViewsAndSheets() => views;
    }

    public static class OptionalFunctionalityUtils
    {
        /// <summary>
        /// Always true in this stub, unlike Revit, which gives false when the Navisworks exporter
        /// is not installed.
        /// </summary>
        public static bool IsNavisworksExporterAvailable() => true;
    }

    public partial class Document
    {
        /// <summary>Combine writes FileName.pdf with a page per view; otherwise one PDF per view.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            // Only Combine and FileName are read here: colour, paper, orientation, raster, zoom
            // and hide settings are ignored, and each page shows just the view's label instead of
            // the drawing that Revit prints.
            var views = Views(viewIds);
            if (options.Combine) WritePdf(Path.Combine(folder, options.FileName + ".pdf"), views);
            else foreach (var view in views) WritePdf(Path.Combine(folder, Label(view) + ".pdf"), new[] { view });
            return true;
        }

        /// <summary>DWG also leaves the plotter's .pcp file beside the drawing, as Revit does.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            WriteEach(folder, name, views, ".dwg");
            File.WriteAllText(Path.Combine(folder, name + ".pcp"), "Revit API stand-in plot configuration");
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DXFExportOptions options) => WriteEach(folder, name, views, ".dxf");
        public bool Export(string folder, string name, ICollection<ElementId> views, DGNExportOptions options) => WriteEach(folder, name, views, ".dgn");
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) => WritePlaceholder(Path.Combine(folder, name + ".dwf"), views.Cast<View>());
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options) => WritePlaceholder(Path.Combine(folder, name + ".dwfx"), views.Cast<View>());
        /// <summary>
        /// With FilterViewId left at InvalidElementId no view is found, so this stub throws
        /// ArgumentException, whereas Revit then exports the whole model.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options) => WritePlaceholder(Path.Combine(folder, name + ".ifc"), Views(new[] { options.FilterViewId }));
        /// <summary>
        /// ExportScope and ExportLinks are ignored and a view is always required, so the default
        /// Model scope throws here, where Revit would export the model.
        /// </summary>
        public void Export(string folder, string name, NavisworksExportOptions options) => WritePlaceholder(Path.Combine(folder, name + ".nwc"), Views(new[] { options.ViewId }));

        /// <summary>One image per view, named "FilePath - Sheet - number - name" or "FilePath - view type - name".</summary>
        public void ExportImage(ImageExportOptions options)
        {
            // Only HLRandWFViewsFileType picks the extension; ExportRange, resolution, pixel size,
            // fit settings and the shadow views' file type are ignored, and the listed views are
            // written even when ExportRange asks Revit for the current view only.
            string extension = options.HLRandWFViewsFileType switch
            {
                ImageFileType.PNG => ".png", ImageFileType.BMP => ".bmp", ImageFileType.TIFF => ".tif", ImageFileType.TARGA => ".tga", _ => ".jpg"
            };
            foreach (var view in Views(options.GetViewsAndSheets()))
                WritePlaceholder(options.FilePath + " - " + (view is ViewSheet sheet ? "Sheet - " + sheet.SheetNumber : view.ViewType.ToString()) + " - " + view.Name + extension, new[] { view });
        }

        private List<View> Views(IEnumerable<ElementId> ids)
        {
            var views = ids.Select(id => GetElement(id) as View).ToList();
            if (views.Count == 0 || views.Any(v => v == null)) throw new ArgumentException("A view to export is missing from the document.");
            return views;
        }

        private static string Label(View view) => view is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : view.Name;

        private bool WriteEach(string folder, string name, ICollection<ElementId> ids, string extension)
        {
            var views = Views(ids);
            if (views.Count == 1) return WritePlaceholder(Path.Combine(folder, name + extension), views);
            foreach (var view in views) WritePlaceholder(Path.Combine(folder, name + "-" + Label(view) + extension), new[] { view });
            return true;
        }

        private bool WritePlaceholder(string path, IEnumerable<View> views)
        {
            File.WriteAllText(path, "Revit API stand-in export of " + Title + ": " + string.Join(", ", views.Select(Label)) + Environment.NewLine, Encoding.UTF8);
            return true;
        }

        /// <summary>A minimal PDF 1.4: one page per view, sized from the sheet's title block (A4 when it has none).</summary>
        private void WritePdf(string path, IReadOnlyList<View> views)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (var view in views)
            {
                var titleBlock = new FilteredElementCollector(this).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstOrDefault(t => t.OwnerViewId.Equals(view.Id));
                double width = titleBlock?.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() * 72 * 12 ?? 595;
                double height = titleBlock?.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() * 72 * 12 ?? 842;
                string text = new string(Label(view).Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                string content = "BT /F1 24 Tf 36 " + (height - 60).ToString("0", CultureInfo.InvariantCulture) + " Td (" + text + ") Tj ET";
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0} {1:0}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", width, height, objects.Count));
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}

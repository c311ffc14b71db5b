/*
 * Builds a fixed in-memory Revit document for the example program. Views are created first, then
 * sheets that each place one of those views, then a sheet set of two sheets, and last a second
 * document with its own sheet, added as a link. Sheet sizes are given in millimetres and converted
 * to feet before they reach AddSheet. The returned UIDocument has sheet A-101 as its active view.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SheetBatch.Example
{
    /// <summary>
    /// A sample project laid out in the Revit API stand-in: sheets of several disciplines with title
    /// blocks, revisions and parameters, one sheet without a title block, printable views with a 3D
    /// view, a view template, a sheet set and one linked model.
    /// </summary>
    public static class SampleProject
    {
        /// <summary>
        /// Feet per millimetre: a foot is 304.8 mm, so an 841 mm width becomes 841 / 304.8 ≈ 2.759
        /// ft.
        /// </summary>
        const double Mm = 1 / 304.8;

        public static UIDocument Create()
        {
            var app = new Application("2024");
            var doc = new Document(app, "Konut Bloğu A", "/projects/Konut Bloğu A.rvt");
            doc.ProjectInformation.SetParameter("Project Number", "2026-014");
            doc.ProjectInformation.SetParameter("Client Name", "Northwind Konut");
            doc.DwgSetupNames.Add("Ofis DWG Standardı");
            doc.DgnSetupNames.Add("Ofis DGN Standardı");

            var plan = doc.AddView("Zemin Kat Planı", ViewType.FloorPlan);
            var section = doc.AddView("A-A Kesiti", ViewType.Section);
            section.CropBoxVisible = true;
            var view3D = doc.AddView("3B Genel Görünüş", ViewType.ThreeD);
            doc.AddView("Mimari Plan Şablonu", ViewType.FloorPlan, isTemplate: true);

            var a101 = Sheet(doc, "A-101", "Zemin Kat Planı", "R2", 841, 594, "Ayşe Yılmaz", plan);
            var a201 = Sheet(doc, "A-201", "Kesitler", "R1", 841, 594, "Ayşe Yılmaz", section);
            Sheet(doc, "S-101", "Temel Kalıp Planı", "R1", 594, 420, "Mert Demir", plan);
            // M-101 is given an empty revision string.
            Sheet(doc, "M-101", "Mekanik Tesisat Planı", "", 420, 297, "Can Aydın", plan);
            // E-101 is the only sheet given 0 × 0 mm, and the only one that places the 3D view.
            Sheet(doc, "E-101", "Aydınlatma Planı", "R1", 0, 0, "Can Aydın", view3D);
            doc.AddSheetSet("Mimari Teslim", a101, a201);

            var link = new Document(app, "Statik Model", "/projects/Statik Model.rvt");
            // The linked document's sheet is built on the link itself, with a detail view created
            // inline, before AddLink.
            Sheet(link, "S-501", "Kolon Detayları", "R3", 841, 594, "Mert Demir", link.AddView("Kolon Detayı", ViewType.Detail));
            doc.AddLink(link);

            return new UIDocument(doc) { ActiveView = a101 };
        }

        static ViewSheet Sheet(Document doc, string number, string name, string revision, double widthMm, double heightMm, string drawnBy, View placed)
        {
            // The sizes are converted here, so AddSheet receives feet: 594 mm × Mm ≈ 1.949 ft.
            var sheet = doc.AddSheet(number, name, revision, widthMm * Mm, heightMm * Mm);
            sheet.SetParameter("Çizen", drawnBy);
            sheet.PlaceView(placed);
            return sheet;
        }
    }
}

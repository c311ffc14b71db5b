// Stand-in for the Revit UI API (RevitAPIUI.dll), written for SheetBatch: Revit can't run here. Only the types
// and members that SheetBatch calls, plus ActiveView's setter that opens a view as Revit's does.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
    }

    public class UIDocument
    {
        private readonly List<View> openViews = new List<View>();
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>Setting the active view opens it, so GetOpenUIViews lists it.</summary>
        public View ActiveView
        {
            get => openViews.LastOrDefault();
            set { if (!openViews.Contains(value)) openViews.Add(value); }
        }
        public IList<UIView> GetOpenUIViews() => openViews.Select(v => new UIView(v.Id)).ToList();
    }
}

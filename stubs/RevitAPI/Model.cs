// Stand-in for the Revit API (RevitAPI.dll), written for SheetBatch: Revit can't run here. It holds only
// the types and members that SheetBatch calls, plus the few members marked "Stand-in" that a caller needs to
// lay out a sample project in memory. It is not Autodesk's code and does nothing that Revit's code does
// beyond keeping this model and writing placeholder export files (see Exports.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public sealed class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        internal DocumentChangedEventArgs(Document document) { this.document = document; }
        public Document GetDocument() => document;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    public sealed class Application
    {
        /// <summary>Stand-in: an application of the given version with no document open.</summary>
        public Application(string versionNumber) { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseDocumentChanged(Document document) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.ApplicationServices;

    public enum BuiltInCategory { INVALID = -1, OST_TitleBlocks = -2000280 }
    public enum BuiltInParameter { INVALID = -1, SHEET_WIDTH = -1010105, SHEET_HEIGHT = -1010106, SHEET_CURRENT_REVISION = -1010107 }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }
    public enum PrintRange { Current, Visible, Select }
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule,
        DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport,
        PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
    }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public bool Equals(ElementId other) => other != null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        private readonly object value;
        internal Parameter(string name, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Definition = new Definition(name);
            this.value = value;
            BuiltIn = builtIn;
        }
        internal BuiltInParameter BuiltIn { get; }
        public Definition Definition { get; }
        public StorageType StorageType => value is double ? StorageType.Double : value is int ? StorageType.Integer : StorageType.String;
        public string AsString() => value as string;
        public double AsDouble() => value is double d ? d : 0;
        /// <summary>Lengths are kept in feet, as Revit does, and shown in millimetres.</summary>
        public string AsValueString() => value is double d ? Math.Round(d * 304.8).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm" : value?.ToString();
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public void Insert(Element element) => items.Add(element);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Element
    {
        private string name = "";
        internal BuiltInCategory Category = BuiltInCategory.INVALID;
        public Element(Document document)
        {
            Document = document;
            Id = document.NextId();
            UniqueId = Guid.NewGuid().ToString() + "-" + Id.Value.ToString("x8");
        }
        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; }
        public virtual string Name { get => name; set => name = value; }
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ParameterSet Parameters { get; } = new ParameterSet();
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.Items.FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter LookupParameter(string name) => Parameters.Items.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>Stand-in: adds or replaces a parameter (text, or a length in feet as double).</summary>
        public void SetParameter(string name, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Parameters.Items.RemoveAll(p => p.Definition.Name == name);
            Parameters.Items.Add(new Parameter(name, value, builtIn));
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document) { Name = "Project Information"; }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, BuiltInCategory category, ElementId ownerView) : base(document)
        {
            Category = category;
            OwnerViewId = ownerView;
        }
    }

    public class View : Element
    {
        internal View(Document document, string name, ViewType viewType) : base(document)
        {
            Name = name;
            ViewType = viewType;
        }
        public ViewType ViewType { get; }
        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.Legend;
        public bool CropBoxVisible { get; set; }
    }

    public class View3D : View
    {
        internal View3D(Document document, string name) : base(document, name, ViewType.ThreeD) { }
    }

    public class ViewSheet : View
    {
        private readonly HashSet<ElementId> placed = new HashSet<ElementId>();
        internal ViewSheet(Document document, string number, string name) : base(document, name, ViewType.DrawingSheet)
        {
            SheetNumber = number;
        }
        public string SheetNumber { get; set; }
        public bool IsPlaceholder { get; internal set; }
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(placed);
        /// <summary>Stand-in: places a view on this sheet.</summary>
        public void PlaceView(View view) => placed.Add(view.Id);
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        internal ViewSheetSet(Document document, string name, ViewSet views) : base(document)
        {
            Name = name;
            Views = views;
        }
        public ViewSet Views { get; set; }
    }

    public class ViewSet : IEnumerable, IDisposable
    {
        private readonly List<View> views = new List<View>();
        public int Size => views.Count;
        public bool Insert(View item)
        {
            if (item == null || views.Contains(item)) return false;
            views.Add(item);
            return true;
        }
        public IEnumerator GetEnumerator() => views.GetEnumerator();
        /// <summary>
        /// Does nothing here; in Revit, Dispose releases the set's native data.
        /// </summary>
        public void Dispose() { }
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document link;
        internal RevitLinkInstance(Document document, Document link) : base(document) { this.link = link; Name = link.Title; }
        public Document GetLinkDocument() => link;
    }

    public class ViewSheetSetting
    {
        private readonly Document document;
        internal ViewSheetSetting(Document document) { this.document = document; }
        public IViewSheetSet CurrentViewSheetSet { get; } = new InSessionViewSheetSet();
        public bool SaveAs(string newName)
        {
            if (document.Elements.OfType<ViewSheetSet>().Any(s => s.Name == newName)) return false;
            var copy = new ViewSet();
            foreach (View view in CurrentViewSheetSet.Views ?? new ViewSet()) copy.Insert(view);
            document.Add(new ViewSheetSet(document, newName, copy));
            return true;
        }
    }

    internal sealed class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public class PrintManager
    {
        internal PrintManager(Document document) { ViewSheetSetting = new ViewSheetSetting(document); }
        public PrintRange PrintRange { get; set; } = PrintRange.Current;
        public ViewSheetSetting ViewSheetSetting { get; }
    }

    public partial class Document
    {
        private long nextId = 300000;
        internal readonly List<Element> Elements = new List<Element>();

        /// <summary>Stand-in: an open project (or family) document of the given title and path.</summary>
        public Document(Application application, string title, string pathName, bool isFamilyDocument = false)
        {
            Application = application;
            Title = title;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
            ProjectInformation = Add(new ProjectInfo(this));
            PrintManager = new PrintManager(this);
        }
        public Application Application { get; }
        public string Title { get; }
        public string PathName { get; }
        public bool IsFamilyDocument { get; }
        public ProjectInfo ProjectInformation { get; }
        public PrintManager PrintManager { get; }
        /// <summary>Stand-in: names that DWGExportOptions/DGNExportOptions.GetPredefinedSetupNames report.</summary>
        public List<string> DwgSetupNames { get; } = new List<string>();
        public List<string> DgnSetupNames { get; } = new List<string>();

        internal ElementId NextId() => new ElementId(nextId++);
        internal T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
        public Element GetElement(ElementId id) => id == null ? null : Elements.FirstOrDefault(e => e.Id.Equals(id));
        internal void Changed() => Application.RaiseDocumentChanged(this);

        /// <summary>Stand-in: a sheet; a title block of the given size in feet is placed on it when both are positive.</summary>
        public ViewSheet AddSheet(string number, string name, string revision = "", double widthFeet = 0, double heightFeet = 0)
        {
            var sheet = Add(new ViewSheet(this, number, name));
            sheet.SetParameter("Sheet Number", number);
            sheet.SetParameter("Sheet Name", name);
            sheet.SetParameter("Current Revision", revision, BuiltInParameter.SHEET_CURRENT_REVISION);
            if (widthFeet > 0 && heightFeet > 0)
            {
                var titleBlock = Add(new FamilyInstance(this, BuiltInCategory.OST_TitleBlocks, sheet.Id));
                titleBlock.SetParameter("Sheet Width", widthFeet, BuiltInParameter.SHEET_WIDTH);
                titleBlock.SetParameter("Sheet Height", heightFeet, BuiltInParameter.SHEET_HEIGHT);
            }
            return sheet;
        }

        /// <summary>Stand-in: a view of the given type (a View3D for ThreeD); a template when isTemplate.</summary>
        public View AddView(string name, ViewType viewType, bool isTemplate = false)
        {
            var view = Add(viewType == ViewType.ThreeD ? new View3D(this, name) : new View(this, name, viewType));
            view.IsTemplate = isTemplate;
            return view;
        }

        /// <summary>Stand-in: a saved sheet set holding the given views.</summary>
        public ViewSheetSet AddSheetSet(string name, params View[] views)
        {
            var set = new ViewSet();
            foreach (var view in views) set.Insert(view);
            return Add(new ViewSheetSet(this, name, set));
        }

        /// <summary>Stand-in: a loaded link instance of another document.</summary>
        public RevitLinkInstance AddLink(Document link) => Add(new RevitLinkInstance(this, link));
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }
        /// <summary>
        /// Start always succeeds in this stub, whereas Revit throws when another transaction is
        /// already open on the document.
        /// </summary>
        public TransactionStatus Start() => status = TransactionStatus.Started;
        public TransactionStatus GetStatus() => status;
        /// <summary>Committing raises Application.DocumentChanged, as Revit does after a model change.</summary>
        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) return TransactionStatus.Error;
            status = TransactionStatus.Committed;
            document.Changed();
            return status;
        }
        public TransactionStatus RollBack() => status = TransactionStatus.RolledBack;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;
        public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType).ToList(); return this; }
        /// <summary>
        /// Only title blocks are given a category in this stub, so no other element matches; in
        /// Revit, sheets, views and most other elements belong to categories.
        /// </summary>
        public FilteredElementCollector OfCategory(BuiltInCategory category) { elements = elements.Where(e => e.Category == category).ToList(); return this; }
        /// <summary>
        /// A no-op in this stub, which models no element types; Revit drops the type elements here.
        /// </summary>
        public FilteredElementCollector WhereElementIsNotElementType() => this;
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

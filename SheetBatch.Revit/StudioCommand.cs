using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SheetBatch.UI;
using System;

namespace SheetBatch.Revit
{
    /// <summary>
    /// The command that Revit calls (see SheetBatch.addin). One RevitHost lives across runs; the studio
    /// window is modal, so every Revit API call runs in this command's API context.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class StudioCommand : IExternalCommand
    {
        private static RevitHost host;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            try
            {
                // A family document has no project information to build the first host from.
                if (host == null && uiDoc.Document.IsFamilyDocument) throw new InvalidOperationException("Bir Revit projesi açın.");
                host ??= new RevitHost(uiDoc);
                host.UpdateUidoc(uiDoc);
            }
            catch (InvalidOperationException ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
            new StudioWindow(new StudioController(host)).ShowDialog();
            return Result.Succeeded;
        }
    }
}

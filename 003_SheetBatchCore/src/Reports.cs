using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SheetBatch.Core
{
    public static class Reports
    {
        /// <summary>
        /// One XML file listing each item with its fields, warnings, sets and loaded parameters;
        /// preview marks a report written from sample data rather than a Revit model.
        /// </summary>
        public static void WriteXml(string path, IEnumerable<ExportItem> items, bool preview)
        {
            new XDocument(new XElement("SheetBatchReport",
                new XAttribute("created", DateTime.Now.ToString("s", CultureInfo.InvariantCulture)),
                new XAttribute("preview", preview),
                items.Select(i => new XElement("Item",
                    new XAttribute("id", i.Id), new XAttribute("uniqueId", i.UniqueId),
                    new XElement("Number", i.Number), new XElement("Name", i.Name), new XElement("Kind", i.Kind),
                    new XElement("ViewType", i.ViewType), new XElement("Model", i.Model), new XElement("Revision", i.Revision),
                    new XElement("Discipline", i.Discipline), new XElement("Size", i.Size),
                    new XElement("WidthMm", i.WidthMm), new XElement("HeightMm", i.HeightMm),
                    new XElement("IsLinked", i.IsLinked), new XElement("Is3D", i.Is3D), new XElement("FileName", i.FileName),
                    new XElement("Warnings", i.Warnings.Select(w => new XElement("Warning", w))),
                    new XElement("Sets", i.Sets.Select(s => new XElement("Set", s))),
                    new XElement("Parameters", i.Parameters.Select(p => new XElement("Parameter", new XAttribute("name", p.Key), p.Value)))))))
                .Save(path);
        }
    }
}

using Autodesk.Revit.DB;
using System;
using System.Reflection;

namespace SheetBatch.Revit
{
    /// <summary>
    /// ElementId as a long across Revit versions: 2024+ has Value and ElementId(long), 2023 only
    /// IntegerValue and ElementId(int); both are reached by reflection so one build runs on either.
    /// </summary>
    internal static class ElementIdCompat
    {
        private static readonly PropertyInfo ValueProperty = typeof(ElementId).GetProperty("Value") ?? typeof(ElementId).GetProperty("IntegerValue");
        private static readonly bool HasLongConstructor = typeof(ElementId).GetConstructor(new[] { typeof(long) }) != null;

        public static long GetValue(ElementId id) => Convert.ToInt64(ValueProperty.GetValue(id));

        public static ElementId Create(long value) =>
            (ElementId)Activator.CreateInstance(typeof(ElementId), HasLongConstructor ? (object)value : checked((int)value));
    }
}

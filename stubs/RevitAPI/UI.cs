// Stand-in for the Revit UI API (not Autodesk's code): the application, the active document and view, external
// commands and events, and a selection that returns what the caller (the example, a test) hands it.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Selection;

    public enum Result { Succeeded, Cancelled, Failed }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Revit runs a raised event's handler (Execute) when it is idle; here whoever plays Revit's part calls it.</summary>
    public class ExternalEvent
    {
        ExternalEvent(IExternalEventHandler handler) { Handler = handler; }

        public IExternalEventHandler Handler { get; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise() => ExternalEventRequest.Accepted;
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(doc); }
        public Document Document { get; }
        public View ActiveView { get; set; }
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument uidoc) { ActiveUIDocument = uidoc; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }

        /// <summary>What the user will click next (set by the example or a test); null means the user presses Esc.</summary>
        public ElementId NextPick { get; set; }

        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            var e = _doc.GetElement(NextPick);
            NextPick = null;
            if (e == null || (filter != null && !filter.AllowElement(e)))
                throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
            return new Reference(e);
        }

    }
}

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

    /// <summary>Revit runs a raised event's handler when it is idle; here <see cref="UIApplication.DoEvents"/> is that moment.</summary>
    public class ExternalEvent : IDisposable
    {
        internal static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public bool IsPending => Raised.Contains(this);

        public ExternalEventRequest Raise()
        {
            if (Raised.Contains(this)) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        internal void Run(UIApplication app)
        {
            Raised.Remove(this);
            _handler.Execute(app);
        }

        public void Dispose() => Raised.Remove(this);
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(doc); }
        public Document Document { get; }
        public View ActiveView { get; set; }
        public Selection.Selection Selection { get; }
        public void RefreshActiveView() { }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument uidoc) { ActiveUIDocument = uidoc; }
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>Revit's idle moment: runs the handlers of the raised external events.</summary>
        public void DoEvents()
        {
            foreach (var e in ExternalEvent.Raised.ToArray()) e.Run(this);
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public static class TaskDialog
    {
        public static readonly List<string> Shown = new List<string>();
        public static Result Show(string title, string text) { Shown.Add(title + ": " + text); Console.WriteLine(title + ": " + text); return Result.Succeeded; }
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

        public ICollection<ElementId> GetElementIds() => new List<ElementId>();
    }
}

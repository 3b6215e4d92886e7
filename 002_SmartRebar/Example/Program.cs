/*
 * Replays a fixed session of SmartRebar requests on ExampleModel and prints what each one changed.
 * The zones JSON comes from the first argument, or else zones.json next to the program. Each Step
 * takes the set of element ids before its action and compares it with the elements after, listing
 * what is new and counting what is gone. The order matters, because each request relies on state
 * the earlier ones left in `model.State`: the picked slab, the loaded JSON, the applied preview
 * transform, the enabled layers and the chosen A101 symbols.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using SmartRebar.Infrastructure;

namespace SmartRebar.Example
{
    // The start of SmartRebar here: plays the window's buttons in the order a user clicks them on the stand-in
    // document and prints, after each, the log and the elements the add-in created or deleted.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string json = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "zones.json");
            var model = new ExampleModel { Echo = true };
            Console.WriteLine("Document \"" + model.Document.Title + "\": " + string.Join(", ", model.Elements().Select(e => e.ToString())));
            Console.WriteLine("(SmartRebarCommand opens the WPF window here, which does not run on this machine: its buttons are played below.)");

            // The first validation runs with the 3D view active and the second with the plan; the
            // plan then stays active for every later step.
            model.App.ActiveUIDocument.ActiveView = model.View3D;
            Step(model, "ValidateActiveView on {3D}", () => model.Click(SmartRebarRequestId.ValidateActiveView));
            model.App.ActiveUIDocument.ActiveView = model.Plan;
            Step(model, "ValidateActiveView on the plan", () => model.Click(SmartRebarRequestId.ValidateActiveView));
            Step(model, "LoadGenerationTypes", () => model.Click(SmartRebarRequestId.LoadGenerationTypes));
            // The floor's id is set as the next pick before PickSlab runs, so the request receives
            // the floor as the user's choice.
            model.App.ActiveUIDocument.Selection.NextPick = model.Floor.Id;
            Step(model, "PickSlab (the user clicks the floor)", () => model.Click(SmartRebarRequestId.PickSlab));
            // The JSON is loaded by calling the handler directly, not through Click.
            Step(model, "Load JSON " + json, () => model.Handler.LoadZonesJson(json));
            Step(model, "CreatePreviewContour", () => model.Click(SmartRebarRequestId.CreatePreviewContour));
            Step(model, "The user moves the preview group by (0.3; 0.2) m and turns it 2° about its X anchor's start", () =>
                model.MovePreview(0.3, 0.2, 2.0));
            Step(model, "ApplyPreviewTransform", () => model.Click(SmartRebarRequestId.ApplyPreviewTransform));
            Step(model, "CreateZonesPreview", () => model.Click(SmartRebarRequestId.CreateZonesPreview));
            Step(model, "DeleteZonesPreview", () => model.Click(SmartRebarRequestId.DeleteZonesPreview));
            Step(model, "DeletePreviewContour", () => model.Click(SmartRebarRequestId.DeletePreviewContour));

            // Both clicks run inside one Step, so the elements they create are reported together.
            Step(model, "CreatePreviewContour and ApplyPreviewTransform as placed (the JSON already lies on the slab)", () =>
            {
                model.Click(SmartRebarRequestId.CreatePreviewContour);
                model.Click(SmartRebarRequestId.ApplyPreviewTransform);
            });
            // Only As1–As3 are switched on here, and As4 is not touched; EnabledMappings yields
            // only enabled layers, so just these are generated.
            model.State.As1Mapping.Enabled = true;
            model.State.As2Mapping.Enabled = true;
            model.State.As3Mapping.Enabled = true;
            // The A101 symbol ids are assigned only after this step, so this run uses Revit path
            // and area reinforcement.
            Step(model, "GenerateAreaReinforcement with As1, As2, As3 ticked (Revit path and area reinforcement)", () => model.Click(SmartRebarRequestId.GenerateAreaReinforcement));
            Step(model, "DiagnoseGeneratedAreaReinforcement", () => model.Click(SmartRebarRequestId.DiagnoseGeneratedAreaReinforcement));
            Step(model, "DeleteGeneratedAreaReinforcement", () => model.Click(SmartRebarRequestId.DeleteGeneratedAreaReinforcement));

            // Setting either of these ids switches GenerateAreaReinforcement into A101 mode.
            model.State.A101StraightFamilySymbolId = model.Family("GARDAREX IFC 1001", "B25");
            model.State.A101BentFamilySymbolId = model.Family("GARDAREX IFC 1201", "B25");
            Step(model, "GenerateAreaReinforcement in A101 mode (the IFC families 1001/1201 B25 chosen)", () => model.Click(SmartRebarRequestId.GenerateAreaReinforcement));
            Step(model, "DeleteGeneratedAreaReinforcement", () => model.Click(SmartRebarRequestId.DeleteGeneratedAreaReinforcement));
            return 0;
        }

        /// <summary>
        /// If more than 12 elements are new, detail curves, dimensions and RebarInSystem are
        /// counted per type name instead of listed one by one. For example, 30 new elements of
        /// which 20 are DetailCurve give 10 single lines plus "20 DetailCurve(s)"; with 12 or
        /// fewer, every element is listed. New elements are sorted by id value, and the deleted
        /// count is the number of earlier ids no longer present.
        /// </summary>
        private static void Step(ExampleModel model, string title, Action action)
        {
            Console.WriteLine();
            Console.WriteLine("> " + title);
            var before = new HashSet<ElementId>(model.Elements().Select(e => e.Id));
            action();
            var after = model.Elements();
            var created = after.Where(e => !before.Contains(e.Id)).OrderBy(e => e.Id.Value).ToList();
            foreach (Element e in created.Where(e => created.Count <= 12 || !(e is DetailCurve || e is Dimension || e is RebarInSystem)))
                Console.WriteLine("  created: " + Describe(e));
            foreach (var g in created.Where(e => created.Count > 12 && (e is DetailCurve || e is Dimension || e is RebarInSystem)).GroupBy(e => e.GetType().Name))
                Console.WriteLine("  created: " + g.Count() + " " + g.Key + "(s)");
            var afterIds = new HashSet<ElementId>(after.Select(e => e.Id));
            int deleted = before.Count(id => !afterIds.Contains(id));
            if (deleted > 0)
                Console.WriteLine("  deleted: " + deleted + " element(s)");
        }

        public static string Describe(Element e)
        {
            string text = e.ToString();
            if (e is CurveElement c && c.GeometryCurve != null)
                text += " " + c.GeometryCurve.GetEndPoint(0) + "-" + c.GeometryCurve.GetEndPoint(1);
            if (e.Location is LocationPoint lp)
                text += " at " + lp.Point;
            // The `?.` leaves `comment` null for an element without a comments parameter, and
            // nothing is appended.
            string comment = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (!string.IsNullOrEmpty(comment))
                text += " | comment: " + comment;
            return text;
        }
    }
}

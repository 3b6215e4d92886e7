/*
 * Builds an in-memory Revit model that SmartRebar can run against, then acts as the add-in's
 * window so its output can be captured. The constructor fills the document with one level, a
 * structural plan, a 3D view, the slab, two grids, and the types and family symbols the handler
 * looks up by name. It then creates the handler on its own `State` and registers itself as the
 * handler's window. After that, `Click` replays a button, `MovePreview` edits the preview group
 * the handler recorded in `State`, and `Elements` lists what exists for before/after comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using SmartRebar.Infrastructure;
using SmartRebar.Services;
using SmartRebar.UI;

namespace SmartRebar.Example
{
    // Revit's part: a stand-in document as a user would have it open (a level and its plan, a 12 × 8 m slab 250 mm
    // thick with a 1.5 × 1.5 m opening, two grids, and the types SmartRebar lists), the add-in's handler, and a
    // console in place of the window's log.
    public class ExampleModel : ISmartRebarWindow
    {
        /// <summary>
        /// Feet per metre, because Revit works in feet; metres × Ft gives feet, so 12 m → about
        /// 39.37 ft.
        /// </summary>
        public const double Ft = 1.0 / 0.3048;

        public Document Document { get; }
        public UIApplication App { get; }
        public ViewPlan Plan { get; }
        public View3D View3D { get; }
        public Floor Floor { get; }
        public SmartRebarSessionState State { get; } = new SmartRebarSessionState();
        public SmartRebarExternalEventHandler Handler { get; }
        public List<string> Log { get; } = new List<string>();
        public bool Echo { get; set; }

        public ExampleModel()
        {
            Document = new Document("Example");
            var level = Document.AddElement(new Level { Name = "Level 1", Elevation = 0.0 });
            Plan = Document.AddElement(new ViewPlan { Name = "Level 1 - Structural", ViewType = ViewType.EngineeringPlan, GenLevel = level, GenLevelId = level.Id, Scale = 100 });
            View3D = Document.AddElement(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });

            // The second loop, from (5, 5) to (6.5, 6.5) m, lies inside the first and is the
            // opening. The last argument is the thickness in feet: 0.25 m → about 0.82 ft.
            Floor = Document.AddElement(new Floor(
                new List<CurveLoop> { Rectangle(0, 0, 12, 8), Rectangle(5, 5, 6.5, 6.5) },
                0.0,
                0.25 * Ft) { Name = "Плита 250" });
            // Grid "1" runs along Y at x = 0 and grid "A" along X at y = 0. Each overshoots the
            // slab by 2 m at both ends.
            Document.AddElement(new Grid(Line.CreateBound(new XYZ(0, -2 * Ft, 0), new XYZ(0, 10 * Ft, 0))) { Name = "1" });
            Document.AddElement(new Grid(Line.CreateBound(new XYZ(-2 * Ft, 0, 0), new XYZ(14 * Ft, 0, 0))) { Name = "A" });

            Document.AddElement(new FilledRegionType { Name = "Сплошная заливка" });
            Document.AddElement(new AreaReinforcementType { Name = "Армирование по площади" });
            Document.AddElement(new PathReinforcementType { Name = "Армирование по траектории" });
            Document.AddElement(new RebarHookType { Name = "Стандартный - 90 град." });
            // Diameters are given in mm and divided by 304.8 (mm per foot), so 12 mm → about
            // 0.0394 ft; these three are the only bar diameters the document holds.
            foreach (int d in new[] { 10, 12, 16 })
                Document.AddElement(new RebarBarType { Name = d + " A500", BarNominalDiameter = d / 304.8 });
            // Tag and span-symbol types are family symbols whose category tells them apart; the
            // family name also becomes the category name.
            Symbol("M_Area Reinforcement Tag", "Марка", BuiltInCategory.OST_AreaReinTags);
            Symbol("M_Path Reinforcement Tag", "Марка", BuiltInCategory.OST_PathReinTags);
            Symbol("M_Rebar System Span Symbol", "Обозначение", BuiltInCategory.OST_AreaReinSpanSymbol);
            Symbol("M_Path Reinforcement Span Symbol", "Обозначение", BuiltInCategory.OST_PathReinSpanSymbol);
            Document.AddElement(new DimensionType { Name = "Линейный - 2.5 мм" });
            // CreateA101Instance looks these parameters up by name and throws when one is missing,
            // so both families declare length, width, step and diameter; only 1201 adds the bend
            // height B, which is written for the bent kind alone. Each family gets a B25 and a B30
            // type.
            foreach (string name in new[] { "GARDAREX IFC 1001", "GARDAREX IFC 1201" })
            {
                var family = Document.AddElement(new Family { Name = name });
                foreach (string p in new[] { A101IfcRebarService.LengthParameter, A101IfcRebarService.WidthParameter, A101IfcRebarService.StepParameter, A101IfcRebarService.DiameterParameter })
                    family.InstanceParameters.Add(new KeyValuePair<string, StorageType>(p, StorageType.Double));
                if (name.EndsWith("1201"))
                    family.InstanceParameters.Add(new KeyValuePair<string, StorageType>(A101IfcRebarService.BendHeightParameter, StorageType.Double));
                foreach (string concrete in new[] { "B25", "B30" })
                    Document.AddElement(new FamilySymbol { Name = concrete, Family = family, FamilyName = name, Category = new Category(BuiltInCategory.OST_StructuralFraming, "Structural Framing") });
            }

            // The plan starts as the active view, and the handler reports back through this
            // object's AppendLog.
            App = new UIApplication(new UIDocument(Document) { ActiveView = Plan });
            Handler = new SmartRebarExternalEventHandler(State);
            Handler.SetWindow(this);
        }

        private void Symbol(string family, string name, BuiltInCategory category)
        {
            Document.AddElement(new FamilySymbol { Name = name, FamilyName = family, Category = new Category(category, family) });
        }

        /// <summary>
        /// Corners are given in metres and come out in feet at z = 0, joined
        /// (x0,y0)→(x1,y0)→(x1,y1)→(x0,y1). The `% 4` closes the last side back to the first
        /// corner, so the loop runs counter-clockwise when x1 &gt; x0 and y1 &gt; y0.
        /// </summary>
        public static CurveLoop Rectangle(double x0, double y0, double x1, double y1)
        {
            var p = new[] { new XYZ(x0 * Ft, y0 * Ft, 0), new XYZ(x1 * Ft, y0 * Ft, 0), new XYZ(x1 * Ft, y1 * Ft, 0), new XYZ(x0 * Ft, y1 * Ft, 0) };
            return CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList());
        }

        /// <summary>
        /// LINQ's First throws when no symbol has both the family name and the type name.
        /// </summary>
        public ElementId Family(string family, string type)
        {
            return new FilteredElementCollector(Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .First(s => s.FamilyName == family && s.Name == type).Id;
        }

        // A button of the window: the request set on the handler, then Revit running the external event.
        public void Click(SmartRebarRequestId request)
        {
            Handler.SetRequest(request);
            // Execute is called directly on this thread, so the log and the document are complete
            // when Click returns.
            Handler.Execute(App);
        }

        // What the user does by hand in Revit: drags the preview group and turns it.
        public void MovePreview(double dxM, double dyM, double angleDeg)
        {
            // Moving a group edits the model, so it needs an open transaction.
            using (var t = new Transaction(Document, "Move"))
            {
                t.Start();
                var origin = new XYZ(dxM * Ft, dyM * Ft, 0);
                ElementTransformUtils.MoveElement(Document, State.PreviewGroupId, origin);
                // The group is moved first, then turned about a vertical axis through `origin`,
                // which is the move vector itself rather than the group's position; degrees become
                // radians, so 2° → about 0.0349 rad.
                ElementTransformUtils.RotateElement(Document, State.PreviewGroupId, Line.CreateBound(origin, origin + XYZ.BasisZ), angleDeg * Math.PI / 180.0);
                t.Commit();
            }
        }

        public List<Element> Elements()
        {
            // Only instances are listed, so the types added in the constructor never show up in
            // Step's created/deleted report.
            return new FilteredElementCollector(Document).WhereElementIsNotElementType().ToElements().ToList();
        }

        public void AppendLog(string text)
        {
            // Every line is kept in Log; Echo only decides whether it is also printed.
            Log.Add(text);
            if (Echo) Console.WriteLine("  log: " + text);
        }

        public void OnRequestCompleted(SmartRebarRequestId request)
        {
        }
    }
}

/*
 * Turns one prepared A101 zone into a placed family instance. CreateA101Instance picks the symbol
 * by family kind and checks the step. It computes the reinforced face's elevation from the cover,
 * then asks A101ZoneGeometryService.TryBuildPlacement for direction, insertion point, bar length
 * and width. It applies any rotation correction, trims the length by end covers, and writes the
 * parameters. Every problem is raised as InvalidOperationException, so the caller decides how the
 * zone fails. TryAlignInstanceBoundingBoxCenter is a later pass that uses the instance's real
 * bounding box in a plan view to re-centre it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using SmartRebar.Models;

namespace SmartRebar.Services
{
    // Places one A101 IFC rebar family instance (1001 straight, 1201 bent) for a prepared zone: centred on the zone's
    // along/across rectangle at the reinforced face, its reference direction across the bars, and its size, step,
    // diameter and cover written into the family's instance parameters.
    public static class A101IfcRebarService
    {
        /// <summary>
        /// These must match the families' instance parameter names exactly, since SetRequired finds
        /// them with LookupParameter.
        /// </summary>
        public const string LengthParameter = "Длина";
        public const string WidthParameter = "Ширина";
        public const string StepParameter = "Шаг";
        public const string DiameterParameter = "Диаметр";
        public const string BendHeightParameter = "B";

        public static FamilyInstance CreateA101Instance(
            Document doc,
            SlabPlacementContext slab,
            A101PreparedZone prepared,
            FamilySymbol straightSymbol,
            FamilySymbol bentSymbol,
            int faceCoverMm,
            int endCoverMm,
            int viewScale,
            double rotationCorrectionDeg,
            out string diag)
        {
            // Bent1201 takes the bent symbol; every other kind takes the straight one.
            FamilySymbol symbol = prepared.FamilyKind == A101RebarFamilyKind.Bent1201 ? bentSymbol : straightSymbol;
            if (symbol == null)
                throw new InvalidOperationException("Не найден тип семейства " + (int)prepared.FamilyKind + " для зоны " + prepared.ZoneId + ".");
            // Revit needs an inactive symbol activated before an instance of it is placed.
            if (!symbol.IsActive)
                symbol.Activate();
            // A null Zone counts as step 0 and fails here as well.
            if ((prepared.Zone?.SelectedStepMm ?? 0) <= 0)
                throw new InvalidOperationException("Некорректный шаг армирования у зоны " + prepared.ZoneId + ": " + (prepared.Zone?.SelectedStepMm ?? 0) + " мм.");

            // The cover is given in mm and converted to feet. For a 250 mm slab with its top at 0
            // and a 25 mm cover, a Bottom face lies at −0.820 + 0.082 = −0.738 ft. Top, or a null
            // mapping, gives 0 − 0.082 ft.
            double coverFt = faceCoverMm / 304.8;
            double faceElevation = prepared.Mapping?.Face == ReinforcementFaceKind.Bottom
                ? slab.BottomElevation + coverFt
                : slab.TopElevation - coverFt;

            XYZ referenceDirection;
            XYZ insertionPoint;
            double barLengthFt;
            double zoneWidthFt;
            string failure;
            // Length and width come from the zone polygon along and across BarDirection, and the
            // insertion point is placed at faceElevation.
            if (!A101ZoneGeometryService.TryBuildPlacement(prepared.Polygon, prepared.BarDirection, faceElevation,
                    out referenceDirection, out insertionPoint, out barLengthFt, out zoneWidthFt, out failure))
                throw new InvalidOperationException("Зона " + prepared.ZoneId + ": " + failure);

            // Only the reference direction is turned, counter-clockwise in plan by the standard
            // rotation; the insertion point stays. For example, 90° turns (1, 0, 0) into (0, 1,
            // 0). Angles up to 1e-9° are ignored.
            if (Math.Abs(rotationCorrectionDeg) > 1e-9)
            {
                double a = rotationCorrectionDeg * Math.PI / 180.0;
                referenceDirection = new XYZ(
                    referenceDirection.X * Math.Cos(a) - referenceDirection.Y * Math.Sin(a),
                    referenceDirection.X * Math.Sin(a) + referenceDirection.Y * Math.Cos(a),
                    0.0);
            }

            // A positive SourceBarLengthFt, such as a length clipped at the slab edge, caps the
            // geometric length; 0 leaves it as it is.
            if (prepared.SourceBarLengthFt > 1e-6)
                barLengthFt = Math.Min(barLengthFt, prepared.SourceBarLengthFt);
            // An end cover is taken off each end: a 3000 mm bar with 30 mm covers becomes 2940 mm.
            // A 50 mm bar with 25 mm covers reaches 0 and throws.
            double lengthFt = barLengthFt - 2.0 * endCoverMm / 304.8;
            if (lengthFt <= 0.0)
                throw new InvalidOperationException("Зона " + prepared.ZoneId + ": длина стержня меньше двух защитных слоёв.");

            FamilyInstance instance = doc.Create.NewFamilyInstance(insertionPoint, symbol, referenceDirection, slab.Floor, StructuralType.NonStructural);
            SetRequired(instance, LengthParameter, lengthFt);
            SetRequired(instance, WidthParameter, zoneWidthFt);
            SetRequired(instance, StepParameter, (prepared.Zone?.SelectedStepMm ?? 0) / 304.8);
            SetRequired(instance, DiameterParameter, (prepared.Zone?.SelectedDiameterMm ?? 0) / 304.8);
            // B is the slab thickness less both face covers, so 250 mm with 25 mm covers gives 200
            // mm; Abs makes the order of top and bottom irrelevant.
            if (prepared.FamilyKind == A101RebarFamilyKind.Bent1201)
                SetRequired(instance, BendHeightParameter, Math.Abs(slab.TopElevation - slab.BottomElevation) - 2.0 * coverFt);

            // L and W are shown in whole mm and the point in feet to three decimals; viewScale is
            // only reported here.
            diag = string.Format(
                CultureInfo.InvariantCulture,
                "A101 {0} | zone={1} | L={2:F0}мм | W={3:F0}мм | at=({4:F3}; {5:F3}; {6:F3}) | scale=1:{7}",
                (int)prepared.FamilyKind,
                prepared.ZoneId,
                lengthFt * 304.8,
                zoneWidthFt * 304.8,
                insertionPoint.X,
                insertionPoint.Y,
                insertionPoint.Z,
                viewScale);
            return instance;
        }

        /// <summary>
        /// A missing or read-only parameter throws rather than being skipped, so an instance is
        /// never left half-configured; values are in feet.
        /// </summary>
        private static void SetRequired(FamilyInstance instance, string name, double value)
        {
            Parameter p = instance.LookupParameter(name);
            if (p == null)
                throw new InvalidOperationException("У семейства " + instance.Symbol?.Name + " отсутствует обязательный параметр \"" + name + "\".");
            if (p.IsReadOnly)
                throw new InvalidOperationException("Параметр \"" + name + "\" семейства " + instance.Symbol?.Name + " доступен только для чтения.");
            p.Set(value);
        }

        public static string DumpA101ParameterGuids(FamilyInstance instance)
        {
            if (instance == null) return "<null>";
            // Each parameter appears as name=display value, with "<пусто>" when there is no value
            // string, joined by "; ".
            return string.Join("; ", instance.Parameters.Select(p => p.Definition.Name + "=" + (p.AsValueString() ?? "<пусто>")));
        }

        // Moves the instance so that its bounding box centre (in plan) sits on the centre of the zone's rectangle.
        public static bool TryAlignInstanceBoundingBoxCenter(
            Document doc,
            FamilyInstance instance,
            A101PreparedZone prepared,
            ViewPlan viewPlan,
            out bool moved,
            out string detail,
            out string failure)
        {
            moved = false;
            detail = string.Empty;
            failure = string.Empty;
            // Both a null instance and a missing box for this plan view end here.
            BoundingBoxXYZ box = instance?.get_BoundingBox(viewPlan);
            if (box == null)
            {
                failure = "нет BoundingBox у экземпляра.";
                return false;
            }

            XYZ target;
            XYZ refDir;
            double length;
            double width;
            // Elevation 0 is passed because only the X and Y of the rectangle centre are used.
            if (!A101ZoneGeometryService.TryBuildPlacement(prepared.Polygon, prepared.BarDirection, 0.0, out refDir, out target, out length, out width, out failure))
                return false;

            XYZ center = (box.Min + box.Max) / 2.0;
            // The move is in plan only, with Z = 0, so the instance's elevation is kept.
            XYZ delta = new XYZ(target.X - center.X, target.Y - center.Y, 0.0);
            detail = string.Format(CultureInfo.InvariantCulture, "A101-ALIGN | zone={0} | delta={1:F1}мм", prepared.ZoneId, delta.GetLength() * 304.8);
            // Offsets of 1 mm (1/304.8 ft) or less are left alone: 0.6 mm returns true with moved
            // false, and the detail still reports the offset.
            if (delta.GetLength() > 1.0 / 304.8)
            {
                ElementTransformUtils.MoveElement(doc, instance.Id, delta);
                moved = true;
            }

            return true;
        }
    }
}

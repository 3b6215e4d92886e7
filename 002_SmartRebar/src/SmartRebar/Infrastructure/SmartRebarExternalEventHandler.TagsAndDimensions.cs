/*
 * Writes generated-reinforcement comments onto path and area reinforcement and onto their
 * RebarInSystem dependents. It also dumps element parameters to the log, places tags and span
 * symbols for area reinforcement, and builds linear dimensions for a clipped zone polygon in a
 * plan view. The selected tag, span-symbol and dimension type ids come from the shared _state, and
 * all logging goes through _window. Dimensioning works in a local frame: polygon centroid origin,
 * primary polygon axis U and its plan perpendicular V, both passed through SnapToPlanAxes. In that
 * frame it computes bounds, finds the nearest grid references, creates corner and grid helper
 * references, and then creates the dimensions. BuildDimensionPlacementInfo repeats the same frame
 * and offset arithmetic but only returns the numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using SmartRebar.Models;
using SmartRebar.UI;

namespace SmartRebar.Infrastructure
{
    public partial class SmartRebarExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Copies one comment onto every RebarInSystem element that depends on the parent. A null
        /// parent or a blank comment does nothing, and any exception is swallowed, so a failure
        /// here never interrupts the caller.
        /// </summary>
        private void TryWriteCommentToRebarInSystemChildren(Element parent, string comment)
        {
            if (parent == null || string.IsNullOrWhiteSpace(comment)) return;
            try
            {
                var doc = parent.Document;
                if (doc == null) return;
                // The class filter limits dependents to RebarInSystem ids, but each id is still
                // resolved and type-checked below before use.
                var rebarIds = parent.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem)));
                if (rebarIds == null || rebarIds.Count == 0) return;
                foreach (var rebarId in rebarIds)
                {
                    if (!(doc.GetElement(rebarId) is RebarInSystem ris)) continue;
                    TryWriteComment(ris, comment);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the comment with the "Path" kind and writes it to the path element first, then to
        /// its rebar children. Exceptions are swallowed so metadata writing cannot abort
        /// generation.
        /// </summary>
        private void TryWriteGeneratedMetadata(PathReinforcement path, RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping)
        {
            if (path == null) return;
            try
            {
                var comment = BuildGeneratedReinforcementComment("Path", layer, zone, mapping);
                TryWriteComment(path, comment);
                TryWriteCommentToRebarInSystemChildren(path, comment);
            }
            catch { }
        }

        /// <summary>
        /// Logs a diagnostic line only when VerboseGeometryDiagnostics is on. The line holds the
        /// sorted parameters of the path and of only the first dependent RebarInSystem. A failure
        /// is logged with the zone id instead of being thrown.
        /// </summary>
        private void AppendPathParameterDump(Document doc, PathReinforcement path, RebarZone zone, RebarLayer layer)
        {
            if (!VerboseGeometryDiagnostics || doc == null || path == null) return;
            try
            {
                // The layer label falls back from Layer to ModelLayerName to "?". For example, a
                // layer with a null Layer but ModelLayerName "B1" prints "layer=B1".
                var head = "DIAG PATH-PARAMS | layer=" + (layer?.Layer ?? layer?.ModelLayerName ?? "?") + " | zone=" + (zone?.Id ?? "?");
                _window?.AppendLog(head + " | path=" + FormatElementParameters(path));
                var rebarIds = path.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem)));
                if (rebarIds != null && rebarIds.Count > 0 && doc.GetElement(rebarIds[0]) is RebarInSystem ris)
                    _window?.AppendLog(head + " | firstRebar=" + FormatElementParameters(ris));
            }
            catch (Exception ex)
            {
                _window?.AppendLog("DIAG PATH-PARAMS failed for zone " + (zone?.Id ?? "?") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Produces "name=value" pairs for every non-null parameter, sorted case-insensitively and
        /// joined with "; ", for example "Comments=x; Mark=2". A null element yields
        /// "&lt;null&gt;".
        /// </summary>
        private string FormatElementParameters(Element element)
        {
            if (element == null) return "<null>";
            var items = new List<string>();
            foreach (Parameter p in element.Parameters)
            {
                if (p == null) continue;
                // Parameters without a definition are still listed, under "<noname>", so the count
                // matches element.Parameters minus null entries.
                var name = p.Definition?.Name ?? "<noname>";
                var valueText = TryGetParameterValueText(p);
                items.Add(name + "=" + valueText);
            }
            items.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join("; ", items);
        }

        /// <summary>
        /// Returns the display string when Revit gives a non-blank one. Otherwise it formats the
        /// raw stored value by storage type. Any exception becomes "&lt;err&gt;", so one bad
        /// parameter does not break the whole dump.
        /// </summary>
        private string TryGetParameterValueText(Parameter p)
        {
            try
            {
                if (p == null) return "<null>";
                var valueString = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(valueString)) return valueString;
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? string.Empty;
                    case StorageType.Double:
                        // Raw doubles use invariant culture with six decimals, for example 1.5
                        // becomes "1.500000", so the dump reads the same on any locale.
                        return p.AsDouble().ToString("F6", CultureInfo.InvariantCulture);
                    case StorageType.Integer:
                        return p.AsInteger().ToString();
                    case StorageType.ElementId:
                        var eid = p.AsElementId();
                        // A null ElementId is reported as "-1"; otherwise the integer value is
                        // printed.
                        return eid != null ? eid.IntegerValue.ToString() : "-1";
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return "<err>";
            }
        }

        /// <summary>
        /// Returns null, not an exception, when no area-reinforcement tag type is selected in
        /// _state. It throws when the selected id does not resolve to a FamilySymbol or when Revit
        /// returns no tag.
        /// </summary>
        private IndependentTag TryCreateAreaReinforcementTag(
            Document doc,
            ViewPlan viewPlan,
            AreaReinforcement area,
            IList<UV> clippedPolygon,
            IList<UV> sourceZonePolygon,
            double elevation,
            bool placeAbove)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (viewPlan == null) throw new ArgumentNullException(nameof(viewPlan));
            if (area == null) throw new ArgumentNullException(nameof(area));
            if (clippedPolygon == null) throw new ArgumentNullException(nameof(clippedPolygon));

            var tagTypeId = _state.SelectedAreaReinforcementTagTypeId;
            if (tagTypeId == null || tagTypeId == ElementId.InvalidElementId)
                return null;

            var tagType = doc.GetElement(tagTypeId) as FamilySymbol;
            if (tagType == null)
            {
                throw new InvalidOperationException("Выбранный тип метки AreaReinforcement не найден в документе.");
            }

            // An inactive family symbol must be activated and the document regenerated before it
            // can be used to create an instance.
            if (!tagType.IsActive)
            {
                tagType.Activate();
                doc.Regenerate();
            }

            // The tag is created at the clipped polygon's centroid point. Its head is then moved
            // to the point from BuildAreaTagHeadPoint, which also takes the source polygon and the
            // placeAbove flag.
            var tagPoint = BuildPolygonCentroidPoint(clippedPolygon, elevation);
            var leaderEndPoint = BuildAreaTagHeadPoint(clippedPolygon, sourceZonePolygon, elevation, placeAbove);

            // The true argument requests a leader, and the tag references the area reinforcement
            // element itself.
            var tag = IndependentTag.Create(
                doc,
                tagType.Id,
                viewPlan.Id,
                new Reference(area),
                true,
                TagOrientation.Horizontal,
                tagPoint);

            if (tag == null)
                throw new InvalidOperationException("Revit не создал метку AreaReinforcement.");

            tag.TagHeadPosition = leaderEndPoint;

            return tag;
        }

        /// <summary>
        /// Uses the clipped polygon when it has at least three points, else the source zone
        /// polygon. It returns the centre of that polygon's bounding box at the given elevation,
        /// for example U 0..4 and V 0..2 give (2, 1, elevation).
        /// </summary>
        private XYZ BuildSpanSymbolPlacementPoint(IList<UV> clippedPolygon, IList<UV> sourceZonePolygon, double elevation)
        {
            var polygon = clippedPolygon != null && clippedPolygon.Count >= 3
                ? clippedPolygon
                : sourceZonePolygon;

            // The exception names clippedPolygon even when the chosen null polygon was the source
            // one, because the source is only chosen when the clipped one is null or too short.
            if (polygon == null)
                throw new ArgumentNullException(nameof(clippedPolygon));

            double minU, minV, maxU, maxV;
            GetPolygonBounds(polygon, out minU, out minV, out maxU, out maxV);

            // Ставим маркер в локальный центр bbox, а не в общий вершинный centroid.
            var localCenter = new XYZ((minU + maxU) * 0.5, (minV + maxV) * 0.5, elevation);
            return localCenter;
        }

        /// <summary>
        /// Searches candidate points inside the polygon for the one nearest to target, using
        /// squared distance. If no candidate lies inside, it returns the first vertex. Fewer than
        /// three points, or a null argument, throws.
        /// </summary>
        private UV FindBestInteriorPointClosestToTarget(IList<UV> polygon, UV target)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (polygon.Count < 3)
                throw new InvalidOperationException("Недостаточно точек полигона для поиска внутренней точки.");

            double minU, minV, maxU, maxV;
            GetPolygonBounds(polygon, out minU, out minV, out maxU, out maxV);

            // bestDistance starts at MaxValue, so it stays there exactly when no candidate passed
            // the inside test; the return below relies on that.
            UV bestPoint = polygon[0];
            double bestDistance = double.MaxValue;

            // Кандидаты внутренних точек: сначала зеркальные bbox-варианты,
            // чтобы автоматически использовать симметрию формы зоны.
            var preferred = new List<UV>
            {
                new UV((minU + maxU) * 0.5, (minV + maxV) * 0.5),
                new UV((minU * 3.0 + maxU) * 0.25, (minV + maxV) * 0.5),
                new UV((minU + maxU * 3.0) * 0.25, (minV + maxV) * 0.5),
                new UV((minU + maxU) * 0.5, (minV * 3.0 + maxV) * 0.25),
                new UV((minU + maxU) * 0.5, (minV + maxV * 3.0) * 0.25)
            };

            // Preferred candidates are tried first, and ties keep the earlier point, because
            // acceptance needs a strictly smaller distance. For bounds U 0..4, the quarter points
            // are (0*3+4)*0.25 = 1 and (0+4*3)*0.25 = 3.
            foreach (var candidate in preferred)
                TryAcceptInteriorCandidate(polygon, target, candidate, ref bestPoint, ref bestDistance);

            // Затем делаем небольшой сеточный поиск в пределах bbox.
            const int gridCount = 7;
            // Grid indices run 1..6 over a 7-way split, giving 36 interior samples that never sit
            // on the bbox edges. For U 0..7 these are u = 1..6.
            for (int i = 1; i < gridCount; i++)
            {
                double fracU = (double)i / gridCount;
                double u = minU + (maxU - minU) * fracU;
                for (int j = 1; j < gridCount; j++)
                {
                    double fracV = (double)j / gridCount;
                    double v = minV + (maxV - minV) * fracV;
                    TryAcceptInteriorCandidate(polygon, target, new UV(u, v), ref bestPoint, ref bestDistance);
                }
            }

            return bestDistance < double.MaxValue ? bestPoint : polygon[0];
        }

        /// <summary>
        /// Accepts a candidate only if it is inside the polygon and strictly closer than the
        /// current best. bestDistance holds a squared distance, so no square root is needed.
        /// </summary>
        private void TryAcceptInteriorCandidate(IList<UV> polygon, UV target, UV candidate, ref UV bestPoint, ref double bestDistance)
        {
            if (!IsPointInsidePolygon(polygon, candidate)) return;
            var du = candidate.U - target.U;
            var dv = candidate.V - target.V;
            var distSq = du * du + dv * dv;
            if (distSq < bestDistance)
            {
                bestDistance = distSq;
                bestPoint = candidate;
            }
        }

        /// <summary>
        /// Mirrors the tag method: it returns null when no span-symbol type is selected and throws
        /// when the type is missing or creation fails. Unlike the tag method, it also requires the
        /// source zone polygon to be non-null.
        /// </summary>
        private RebarSystemSpanSymbol TryCreateAreaReinforcementSpanSymbol(
            Document doc,
            ViewPlan viewPlan,
            AreaReinforcement area,
            IList<UV> clippedPolygon,
            IList<UV> sourceZonePolygon,
            double elevation)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (viewPlan == null) throw new ArgumentNullException(nameof(viewPlan));
            if (area == null) throw new ArgumentNullException(nameof(area));
            if (clippedPolygon == null) throw new ArgumentNullException(nameof(clippedPolygon));
            if (sourceZonePolygon == null) throw new ArgumentNullException(nameof(sourceZonePolygon));

            var spanSymbolTypeId = _state.SelectedAreaReinforcementSpanSymbolTypeId;
            if (spanSymbolTypeId == null || spanSymbolTypeId == ElementId.InvalidElementId)
                return null;

            var spanSymbolType = doc.GetElement(spanSymbolTypeId) as FamilySymbol;
            if (spanSymbolType == null)
            {
                throw new InvalidOperationException("Выбранный тип обозначения армирования не найден в документе.");
            }

            if (!spanSymbolType.IsActive)
            {
                spanSymbolType.Activate();
                doc.Regenerate();
            }

            // Placement uses the bbox centre from BuildSpanSymbolPlacementPoint, not the centroid
            // used for tags.
            var placementPoint = BuildSpanSymbolPlacementPoint(clippedPolygon, sourceZonePolygon, elevation);
            var symbol = RebarSystemSpanSymbol.Create(
                doc,
                viewPlan.Id,
                new LinkElementId(area.Id),
                placementPoint,
                spanSymbolType.Id);

            if (symbol == null)
                throw new InvalidOperationException("Revit не создал обозначение армирования зоны.");

            return symbol;
        }

        /// <summary>
        /// Area overload of the metadata writer. It uses the "Area" kind and the same swallow-all
        /// policy as the path version.
        /// </summary>
        private void TryWriteGeneratedMetadata(
            AreaReinforcement area,
            RebarLayer layer,
            RebarZone zone,
            LayerGenerationMapping mapping)
        {
            if (area == null) return;
            try
            {
                var comment = BuildGeneratedReinforcementComment("Area", layer, zone, mapping);
                TryWriteComment(area, comment);
                TryWriteCommentToRebarInSystemChildren(area, comment);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates up to four linear dimensions for a zone: the overall width and height, and the
        /// distance from each nearest grid to the zone edge. It returns their ids, and it returns
        /// the ids of every helper element it created through helperElementIds.
        /// </summary>
        private IList<ElementId> TryCreateZoneDimensions(
            Document doc,
            ViewPlan viewPlan,
            string zoneId,
            IList<UV> clippedPolygon,
            double elevation,
            out List<ElementId> helperElementIds,
            bool createWidthDimensions,
            bool createHeightDimensions)
        {
            var createdDimensionIds = new List<ElementId>();
            // Both lists are created before any check, so every early return hands back empty,
            // non-null lists.
            helperElementIds = new List<ElementId>();

            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (viewPlan == null) throw new ArgumentNullException(nameof(viewPlan));
            if (clippedPolygon == null) throw new ArgumentNullException(nameof(clippedPolygon));
            // A blank zone id is replaced only for the log prefixes; it does not affect geometry.
            if (string.IsNullOrWhiteSpace(zoneId)) zoneId = "<null>";

            // Fewer than three points, no selected dimension type, or a degenerate bbox all return
            // an empty list with no elements created. A selected type id that does not resolve to
            // a DimensionType throws instead.
            if (clippedPolygon.Count < 3)
            {
                _window?.AppendLog("[DIM][" + zoneId + "] Пропуск: у полигона меньше 3 точек.");
                return createdDimensionIds;
            }

            if (_state.SelectedDimensionTypeId == null || _state.SelectedDimensionTypeId == ElementId.InvalidElementId)
            {
                _window?.AppendLog("[DIM][" + zoneId + "] Пропуск: тип размеров не выбран.");
                return createdDimensionIds;
            }

            var dimensionType = doc.GetElement(_state.SelectedDimensionTypeId) as DimensionType;
            if (dimensionType == null)
                throw new InvalidOperationException("Выбранный тип размеров не найден в документе Revit.");

            var localOrigin = BuildPolygonCentroidPoint(clippedPolygon, elevation);
            var axisU = DeterminePrimaryPolygonAxis(clippedPolygon);
            // (-y, x, 0) is axisU rotated 90 degrees in plan. If axisU has no plan component, the
            // result has zero length and V falls back to BasisY.
            var axisV = new XYZ(-axisU.Y, axisU.X, 0.0);

            if (axisV.GetLength() < 1e-9)
                axisV = XYZ.BasisY;
            else
                axisV = axisV.Normalize();

            // Both axes are passed by ref, so the bounds and every later offset use the axes as
            // SnapToPlanAxes leaves them.
            SnapToPlanAxes(doc, viewPlan, ref axisU, ref axisV);

            double minU, minV, maxU, maxV;
            GetPolygonBoundsLocal(clippedPolygon, localOrigin, axisU, axisV, out minU, out minV, out maxU, out maxV);

            var width = maxU - minU;
            var height = maxV - minV;
            // A zone thinner than 1e-6 in either local direction cannot be dimensioned, so the
            // method stops before creating helpers.
            if (width < 1e-6 || height < 1e-6)
                return createdDimensionIds;

            _window?.AppendLog(
                string.Format(
                    "[DIM][{0}] Полигон: pts={1}, width={2:F0}мм, height={3:F0}мм, center=({4:F3}; {5:F3}; {6:F3}), axisU=({7:F4}; {8:F4}), axisV=({9:F4}; {10:F4}).",
                    zoneId,
                    clippedPolygon.Count,
                    FtToMm(width),
                    FtToMm(height),
                    localOrigin.X,
                    localOrigin.Y,
                    localOrigin.Z,
                    axisU.X,
                    axisU.Y,
                    axisV.X,
                    axisV.Y));

            // The grid found along V supplies the side and offset for the width chain; the grid
            // found along U does the same for the height chain.
            var gridAlongV = FindNearestGridReference(doc, viewPlan, axisV, localOrigin, axisU);
            var gridAlongU = FindNearestGridReference(doc, viewPlan, axisU, localOrigin, axisV);

            _window?.AppendLog(
                "[DIM][" + zoneId + "] GridAlongV=" +
                (gridAlongV == null
                    ? "null"
                    : DescribeReference(doc, gridAlongV.Reference) + string.Format(", offset={0:F0}мм", FtToMm(gridAlongV.SignedOffset))) +
                "; GridAlongU=" +
                (gridAlongU == null
                    ? "null"
                    : DescribeReference(doc, gridAlongU.Reference) + string.Format(", offset={0:F0}мм", FtToMm(gridAlongU.SignedOffset))) +
                ".");

            // Для широких/высоких зон разнесём сами размерные цепочки заранее,
            // иначе текст наползает друг на друга уже на этапе создания.
            var isNarrowZone = width <= MmToFt(1800);
            // Example with width 1000 mm and height 2000 mm: narrow is true, short is false, and
            // the height boost is on. Width spacing is 130 mm times 1.35 = 175.5 mm, and height
            // spacing is 260 mm times 2.0 = 520 mm.
            var isShortZone = height <= MmToFt(1800);
            var shouldBoostHeightDimSpacing = width <= MmToFt(1200);
            var extraWidthDimSpacing = height <= MmToFt(1200) ? MmToFt(260) : (isShortZone ? MmToFt(220) : MmToFt(130));
            var extraHeightDimSpacing = shouldBoostHeightDimSpacing ? MmToFt(260) : (isNarrowZone ? MmToFt(220) : MmToFt(130));
            var widthDimensionMultiplier = isShortZone ? 2.0 : 1.35;
            var heightDimensionMultiplier = isNarrowZone ? 2.0 : 1.35;
            var widthDimensionOffset = extraWidthDimSpacing * widthDimensionMultiplier;
            var heightDimensionOffset = extraHeightDimSpacing * heightDimensionMultiplier;
            var extensionGap = MmToFt(140);
            var extensionLimit = MmToFt(120);
            var rebarBoundaryLimit = MmToFt(1200);

            // The width chain goes above maxV only when the grid along U has a positive
            // SignedOffset, else below minV. The height chain goes left of minU only when the grid
            // along V has a negative SignedOffset, else right of maxU. With no grid found, it goes
            // bottom and right.
            var topIsPositive = gridAlongU != null && gridAlongU.SignedOffset > 0.0;
            var leftIsNegative = gridAlongV != null && gridAlongV.SignedOffset < 0.0;
            var widthDimV = topIsPositive ? (maxV + widthDimensionOffset) : (minV - widthDimensionOffset);
            var heightDimU = leftIsNegative ? (minU - heightDimensionOffset) : (maxU + heightDimensionOffset);

            // Для полного контура зоны сначала ставим габаритные опорные точки по углам полигона.
            var bottomLeftPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, minU, minV, axisV, extensionLimit, elevation);
            var bottomRightPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, maxU, minV, axisV, extensionLimit, elevation);
            var topLeftPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, minU, maxV, axisV, extensionLimit, elevation);
            var topRightPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, maxU, maxV, axisV, extensionLimit, elevation);
            var bottomLeftUPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, minU, minV, axisU, extensionLimit, elevation);
            var bottomRightUPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, maxU, minV, axisU, extensionLimit, elevation);
            var topLeftUPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, minU, maxV, axisU, extensionLimit, elevation);
            var topRightUPoint = CreateCornerReferenceHelper(doc, viewPlan, localOrigin, axisU, axisV, maxU, maxV, axisU, extensionLimit, elevation);

            // Every helper id is collected, whether or not it ends up in a dimension, so the
            // caller receives all of them.
            AddHelperId(helperElementIds, bottomLeftPoint);
            AddHelperId(helperElementIds, bottomRightPoint);
            AddHelperId(helperElementIds, topLeftPoint);
            AddHelperId(helperElementIds, topRightPoint);
            AddHelperId(helperElementIds, bottomLeftUPoint);
            AddHelperId(helperElementIds, bottomRightUPoint);
            AddHelperId(helperElementIds, topLeftUPoint);
            AddHelperId(helperElementIds, topRightUPoint);

            // The width chain uses the axisV corner pair on the chosen top or bottom side. The
            // height chain uses the axisU corner pair on the chosen left or right side.
            var widthDimensionLeft = topIsPositive ? topLeftPoint : bottomLeftPoint;
            var widthDimensionRight = topIsPositive ? topRightPoint : bottomRightPoint;
            var heightDimensionLeft = leftIsNegative ? bottomLeftUPoint : bottomRightUPoint;
            var heightDimensionRight = leftIsNegative ? topLeftUPoint : topRightUPoint;

            // The grid helper is anchored at the zone corner on the grid's side: the left anchor
            // when SignedOffset <= 0, else the right one. With no grid, it is anchored at the
            // centroid.
            XYZ widthSignalPointForLine = null;
            if (gridAlongV != null)
                widthSignalPointForLine = gridAlongV.SignedOffset <= 0.0
                    ? widthDimensionLeft.AnchorPoint
                    : widthDimensionRight.AnchorPoint;

            if (widthSignalPointForLine == null)
                widthSignalPointForLine = localOrigin;

            XYZ heightSignalPointForLine = null;
            if (gridAlongU != null)
                heightSignalPointForLine = gridAlongU.SignedOffset <= 0.0
                    ? heightDimensionLeft.AnchorPoint
                    : heightDimensionRight.AnchorPoint;
            if (heightSignalPointForLine == null)
                heightSignalPointForLine = localOrigin;

            // Each grid helper takes the nearest-grid result, the anchor point and a 1200 mm
            // limit; its Reference is checked for null before the axis dimensions use it.
            var gridHelperAlongV = CreateGridReferenceHelper(doc, viewPlan, gridAlongV, widthSignalPointForLine, rebarBoundaryLimit);
            var gridHelperAlongU = CreateGridReferenceHelper(doc, viewPlan, gridAlongU, heightSignalPointForLine, rebarBoundaryLimit);

            AddHelperId(helperElementIds, gridHelperAlongV);
            AddHelperId(helperElementIds, gridHelperAlongU);

            _window?.AppendLog(
                string.Format(
                    "[DIM][{0}] Placement: widthSide={1}, heightSide={2}, widthOffset={3:F0}мм, heightOffset={4:F0}мм, createWidth={5}, createHeight={6}.",
                    zoneId,
                    topIsPositive ? "Top" : "Bottom",
                    leftIsNegative ? "Left" : "Right",
                    FtToMm(widthDimensionOffset),
                    FtToMm(heightDimensionOffset),
                    createWidthDimensions,
                    createHeightDimensions));

            _window?.AppendLog("[DIM][" + zoneId + "] ZoneHelpers: bottomLeftU=" + DescribeHelper(doc, bottomLeftPoint) +
                               ", bottomRightU=" + DescribeHelper(doc, bottomRightPoint) +
                               ", topLeftU=" + DescribeHelper(doc, topLeftPoint) +
                               ", topRightU=" + DescribeHelper(doc, topRightPoint) +
                               ", bottomLeftV=" + DescribeHelper(doc, bottomLeftUPoint) +
                               ", bottomRightV=" + DescribeHelper(doc, bottomRightUPoint) +
                               ", topLeftV=" + DescribeHelper(doc, topLeftUPoint) +
                               ", topRightV=" + DescribeHelper(doc, topRightUPoint) + ".");

            _window?.AppendLog("[DIM][" + zoneId + "] GridHelpers: alongV=" + DescribeHelper(doc, gridHelperAlongV) +
                               ", alongU=" + DescribeHelper(doc, gridHelperAlongU) + ".");

            // Missing corner references abort with an exception only after the helpers were logged
            // and their ids collected.
            if (widthDimensionLeft == null || widthDimensionRight == null ||
                heightDimensionLeft == null || heightDimensionRight == null)
                throw new InvalidOperationException("Не удалось создать угловые опоры зоны для размеров.");

            if (createWidthDimensions)
            {
                // The dimension line runs from minU to maxU, extended 140 mm past each end, on the
                // offset V line chosen above.
                TryAppendDimension(
                    createdDimensionIds,
                    TryCreateLinearDimension(
                        doc,
                        viewPlan,
                        dimensionType,
                        BuildDimensionLineAlongU(localOrigin, axisU, axisV, minU - extensionGap, maxU + extensionGap, widthDimV, elevation),
                        widthDimensionLeft.Reference,
                        widthDimensionRight.Reference,
                        zoneId,
                        "SizeWidth"));
            }

            if (createHeightDimensions)
            {
                TryAppendDimension(
                    createdDimensionIds,
                    TryCreateLinearDimension(
                        doc,
                        viewPlan,
                        dimensionType,
                        BuildDimensionLineAlongV(localOrigin, axisU, axisV, heightDimU, minV - extensionGap, maxV + extensionGap, elevation),
                        heightDimensionLeft.Reference,
                        heightDimensionRight.Reference,
                        zoneId,
                        "SizeHeight"));
            }

            // The axis dimension measures from the grid helper to the zone edge nearest that grid.
            // For example, with minU -1.0, maxU 1.0 and grid offset -3.0, the left edge is used
            // and the line spans -3.0 - gap to -1.0 + gap.
            if (createWidthDimensions && gridAlongV != null && gridHelperAlongV != null && gridHelperAlongV.Reference != null)
            {
                // Wrapped separately so a failed axis dimension is logged and skipped without
                // losing the overall size dimensions already appended.
                try
                {
                    var widthAxis = gridAlongV.SignedOffset <= 0.0;
                    var widthBoundaryRef = widthAxis ? widthDimensionLeft : widthDimensionRight;
                    var boundaryOffset = widthAxis ? minU : maxU;
                    var widthStart = Math.Min(boundaryOffset, gridAlongV.SignedOffset) - extensionGap;
                    var widthEnd = Math.Max(boundaryOffset, gridAlongV.SignedOffset) + extensionGap;
                    TryAppendDimension(
                        createdDimensionIds,
                        TryCreateLinearDimension(
                            doc,
                            viewPlan,
                            dimensionType,
                            BuildDimensionLineAlongU(localOrigin, axisU, axisV, widthStart, widthEnd, widthDimV, elevation),
                            gridHelperAlongV.Reference,
                            widthBoundaryRef.Reference,
                            zoneId,
                            "AxisWidth"));
                }
                catch (Exception ex)
                {
                    _window?.AppendLog("[DIM][" + zoneId + "][AxisWidth] Пропуск после ошибки: " + ex.Message);
                }
            }
            else
            {
                _window?.AppendLog("[DIM][" + zoneId + "][AxisWidth] Пропуск: не удалось создать helper-опору оси V.");
            }

            // Same as the width case but along V: the grid at SignedOffset <= 0 pairs with minV,
            // otherwise with maxV, on the height chain's U line.
            if (createHeightDimensions && gridAlongU != null && gridHelperAlongU != null && gridHelperAlongU.Reference != null)
            {
                try
                {
                    var heightAxis = gridAlongU.SignedOffset <= 0.0;
                    var heightBoundaryRef = heightAxis ? heightDimensionLeft : heightDimensionRight;
                    var boundaryOffset = heightAxis ? minV : maxV;
                    var heightStart = Math.Min(boundaryOffset, gridAlongU.SignedOffset) - extensionGap;
                    var heightEnd = Math.Max(boundaryOffset, gridAlongU.SignedOffset) + extensionGap;
                    TryAppendDimension(
                        createdDimensionIds,
                        TryCreateLinearDimension(
                            doc,
                            viewPlan,
                            dimensionType,
                            BuildDimensionLineAlongV(localOrigin, axisU, axisV, heightDimU, heightStart, heightEnd, elevation),
                            gridHelperAlongU.Reference,
                            heightBoundaryRef.Reference,
                            zoneId,
                            "AxisHeight"));
                }
                catch (Exception ex)
                {
                    _window?.AppendLog("[DIM][" + zoneId + "][AxisHeight] Пропуск после ошибки: " + ex.Message);
                }
            }
            else
            {
                _window?.AppendLog("[DIM][" + zoneId + "][AxisHeight] Пропуск: не удалось создать helper-опору оси U.");
            }

            // Runs over every id collected so far, including when some optional dimensions were
            // skipped.
            EnsureDimensionsVisibleInView(doc, viewPlan, createdDimensionIds);
            return createdDimensionIds;
        }

        /// <summary>
        /// Computes the same local frame, bounds, nearest grids, side choices and chain offsets as
        /// TryCreateZoneDimensions, without logging or creating elements. Bad input or a degenerate
        /// bbox returns null. The thresholds and multipliers here must match those in
        /// TryCreateZoneDimensions, or planned and created placements will differ.
        /// </summary>
        private DimensionPlacementInfo BuildDimensionPlacementInfo(Document doc, ViewPlan viewPlan, DimensionRequestInfo request)
        {
            // A null document, view, request or polygon, or a polygon of fewer than three points,
            // returns null here instead of throwing.
            if (doc == null || viewPlan == null || request == null || request.Polygon == null || request.Polygon.Count < 3)
                return null;

            var localOrigin = BuildPolygonCentroidPoint(request.Polygon, request.Elevation);
            var axisU = DeterminePrimaryPolygonAxis(request.Polygon);
            var axisV = new XYZ(-axisU.Y, axisU.X, 0.0);
            if (axisV.GetLength() < 1e-9)
                axisV = XYZ.BasisY;
            else
                axisV = axisV.Normalize();
            SnapToPlanAxes(doc, viewPlan, ref axisU, ref axisV);

            double minU, minV, maxU, maxV;
            GetPolygonBoundsLocal(request.Polygon, localOrigin, axisU, axisV, out minU, out minV, out maxU, out maxV);

            var width = maxU - minU;
            var height = maxV - minV;
            if (width < 1e-6 || height < 1e-6)
                return null;

            var gridAlongV = FindNearestGridReference(doc, viewPlan, axisV, localOrigin, axisU);
            var gridAlongU = FindNearestGridReference(doc, viewPlan, axisU, localOrigin, axisV);

            var isNarrowZone = width <= MmToFt(1800);
            var isShortZone = height <= MmToFt(1800);
            var shouldBoostHeightDimSpacing = width <= MmToFt(1200);
            var extraWidthDimSpacing = height <= MmToFt(1200) ? MmToFt(260) : (isShortZone ? MmToFt(220) : MmToFt(130));
            var extraHeightDimSpacing = shouldBoostHeightDimSpacing ? MmToFt(260) : (isNarrowZone ? MmToFt(220) : MmToFt(130));
            var widthDimensionMultiplier = isShortZone ? 2.0 : 1.35;
            var heightDimensionMultiplier = isNarrowZone ? 2.0 : 1.35;

            // PlaceWidthOnTop and PlaceHeightOnLeft use the same sign tests as topIsPositive and
            // leftIsNegative, and the offsets equal spacing times multiplier. CenterU and CenterV
            // are the bbox centre in the local frame, which can differ from the centroid origin.
            return new DimensionPlacementInfo
            {
                RequestIndex = request.RequestIndex,
                ZoneId = request.ZoneId,
                Polygon = request.Polygon,
                Elevation = request.Elevation,
                LocalOrigin = localOrigin,
                AxisU = axisU,
                AxisV = axisV,
                MinU = minU,
                MinV = minV,
                MaxU = maxU,
                MaxV = maxV,
                Width = width,
                Height = height,
                CenterU = 0.5 * (minU + maxU),
                CenterV = 0.5 * (minV + maxV),
                GridAlongV = gridAlongV,
                GridAlongU = gridAlongU,
                PlaceWidthOnTop = gridAlongU != null && gridAlongU.SignedOffset > 0.0,
                PlaceHeightOnLeft = gridAlongV != null && gridAlongV.SignedOffset < 0.0,
                WidthDimOffset = extraWidthDimSpacing * widthDimensionMultiplier,
                HeightDimOffset = extraHeightDimSpacing * heightDimensionMultiplier
            };
        }

    }
}

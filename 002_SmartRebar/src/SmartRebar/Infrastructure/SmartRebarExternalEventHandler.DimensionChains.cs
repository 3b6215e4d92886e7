/*
 * Groups per-zone dimension placements in a plan view into runs that sit next to each other on a
 * shared dimension line, then draws one chained linear dimension per run. The two
 * Build…DimensionGroups methods cluster candidates by side, parallel axes, shared grid and line
 * position, then split each cluster into adjacent runs with the ArePlacementsAdjacent… checks.
 * Each TryCreate…DimensionChain takes one run, places short detail-curve stubs at zone corners
 * through CreateCornerReferenceHelper, optionally adds a grid reference helper, and dimensions
 * them along a line spanning the run. The dimension type comes from the shared _state, and the ids
 * of the helper elements created are handed back through an out list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using SmartRebar.UI;

namespace SmartRebar.Infrastructure
{
    public partial class SmartRebarExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Seeds are visited by CenterV, then MinU. Each unused seed collects every unused
        /// placement that matches it, sorts them by MinU and cuts them into runs wherever adjacency
        /// breaks. Only runs of two or more are stored and marked used, so a placement lands in at
        /// most one group. Single placements stay unused and can still join the candidates of a
        /// later seed.
        /// </summary>
        private List<List<DimensionPlacementInfo>> BuildHorizontalDimensionGroups(IList<DimensionPlacementInfo> placements)
        {
            var groups = new List<List<DimensionPlacementInfo>>();
            if (placements == null || placements.Count == 0) return groups;
            var used = new HashSet<int>();
            // Tolerances are set in millimetres: 450 for the centre coordinate, 180 for the gap
            // between neighbours and 220 for the dimension-line position.
            var centerTol = MmToFt(450.0);
            var gapTol = MmToFt(180.0);
            var lineTol = MmToFt(220.0);
            foreach (var seed in placements.OrderBy(x => x.CenterV).ThenBy(x => x.MinU))
            {
                if (seed == null || used.Contains(seed.RequestIndex)) continue;
                // The line position is MaxV + WidthDimOffset for dimensions on top and MinV -
                // WidthDimOffset below. For example, tops at 2.0 and 2.3 ft with offsets 0.5 and
                // 0.4 give 2.5 and 2.7, a gap of 0.2 ft (about 61 mm), which is within 220 mm. Two
                // placements with no grid both compare as null and therefore match.
                var sameLine = placements
                    .Where(x =>
                        x != null &&
                        !used.Contains(x.RequestIndex) &&
                        x.PlaceWidthOnTop == seed.PlaceWidthOnTop &&
                        AreDirectionsParallel(x.AxisU, seed.AxisU) &&
                        x.GridAlongV?.Grid?.Id?.IntegerValue == seed.GridAlongV?.Grid?.Id?.IntegerValue &&
                        Math.Abs(x.CenterV - seed.CenterV) <= centerTol &&
                        Math.Abs((x.PlaceWidthOnTop ? x.MaxV + x.WidthDimOffset : x.MinV - x.WidthDimOffset) -
                                 (seed.PlaceWidthOnTop ? seed.MaxV + seed.WidthDimOffset : seed.MinV - seed.WidthDimOffset)) <= lineTol)
                    .OrderBy(x => x.MinU)
                    .ToList();
                if (sameLine.Count < 2)
                    continue;

                var currentGroup = new List<DimensionPlacementInfo>();
                foreach (var placement in sameLine)
                {
                    if (currentGroup.Count == 0)
                    {
                        currentGroup.Add(placement);
                        continue;
                    }

                    var prev = currentGroup[currentGroup.Count - 1];
                    // A break in adjacency closes the current run, which is kept only if it has
                    // two or more members. The breaking placement then starts the next run.
                    if (!ArePlacementsAdjacentHorizontally(prev, placement, gapTol))
                    {
                        if (currentGroup.Count >= 2)
                        {
                            foreach (var item in currentGroup)
                                used.Add(item.RequestIndex);
                            // ToList stores a copy, because currentGroup is cleared and reused
                            // right after.
                            groups.Add(currentGroup.ToList());
                        }
                        currentGroup.Clear();
                        currentGroup.Add(placement);
                        continue;
                    }

                    currentGroup.Add(placement);
                }

                // The last run is never closed by a break inside the loop, so it is flushed here
                // under the same two-member rule.
                if (currentGroup.Count >= 2)
                {
                    foreach (var item in currentGroup)
                        used.Add(item.RequestIndex);
                    groups.Add(currentGroup.ToList());
                }
            }
            return groups;
        }

        /// <summary>
        /// Mirrors the horizontal grouping with U and V swapped. Seeds are ordered by CenterU, then
        /// MinV, and matched on PlaceHeightOnLeft and GridAlongU. The line position is MinU -
        /// HeightDimOffset on the left and MaxU + HeightDimOffset on the right. The parallel check
        /// still compares AxisU.
        /// </summary>
        private List<List<DimensionPlacementInfo>> BuildVerticalDimensionGroups(IList<DimensionPlacementInfo> placements)
        {
            var groups = new List<List<DimensionPlacementInfo>>();
            if (placements == null || placements.Count == 0) return groups;
            var used = new HashSet<int>();
            var centerTol = MmToFt(450.0);
            var gapTol = MmToFt(180.0);
            var lineTol = MmToFt(220.0);
            foreach (var seed in placements.OrderBy(x => x.CenterU).ThenBy(x => x.MinV))
            {
                if (seed == null || used.Contains(seed.RequestIndex)) continue;
                var sameLine = placements
                    .Where(x =>
                        x != null &&
                        !used.Contains(x.RequestIndex) &&
                        x.PlaceHeightOnLeft == seed.PlaceHeightOnLeft &&
                        AreDirectionsParallel(x.AxisU, seed.AxisU) &&
                        x.GridAlongU?.Grid?.Id?.IntegerValue == seed.GridAlongU?.Grid?.Id?.IntegerValue &&
                        Math.Abs(x.CenterU - seed.CenterU) <= centerTol &&
                        Math.Abs((x.PlaceHeightOnLeft ? x.MinU - x.HeightDimOffset : x.MaxU + x.HeightDimOffset) -
                                 (seed.PlaceHeightOnLeft ? seed.MinU - seed.HeightDimOffset : seed.MaxU + seed.HeightDimOffset)) <= lineTol)
                    .OrderBy(x => x.MinV)
                    .ToList();
                if (sameLine.Count < 2)
                    continue;

                var currentGroup = new List<DimensionPlacementInfo>();
                foreach (var placement in sameLine)
                {
                    if (currentGroup.Count == 0)
                    {
                        currentGroup.Add(placement);
                        continue;
                    }

                    var prev = currentGroup[currentGroup.Count - 1];
                    if (!ArePlacementsAdjacentVertically(prev, placement, gapTol))
                    {
                        if (currentGroup.Count >= 2)
                        {
                            foreach (var item in currentGroup)
                                used.Add(item.RequestIndex);
                            groups.Add(currentGroup.ToList());
                        }
                        currentGroup.Clear();
                        currentGroup.Add(placement);
                        continue;
                    }

                    currentGroup.Add(placement);
                }

                if (currentGroup.Count >= 2)
                {
                    foreach (var item in currentGroup)
                        used.Add(item.RequestIndex);
                    groups.Add(currentGroup.ToList());
                }
            }
            return groups;
        }

        /// <summary>
        /// The out list is assigned before any early return, so it is valid even when the result is
        /// empty. The method returns no dimension for missing inputs, fewer than two placements, or
        /// a selected dimension type that does not resolve to a DimensionType.
        /// </summary>
        private IList<ElementId> TryCreateHorizontalDimensionChain(Document doc, ViewPlan viewPlan, IList<DimensionPlacementInfo> group, out List<ElementId> helperElementIds)
        {
            helperElementIds = new List<ElementId>();
            var dimensionIds = new List<ElementId>();
            if (doc == null || viewPlan == null || group == null || group.Count < 2)
                return dimensionIds;

            var dimensionType = doc.GetElement(_state.SelectedDimensionTypeId) as DimensionType;
            if (dimensionType == null)
                return dimensionIds;

            var first = group[0];
            var axisU = first.AxisU;
            var axisV = first.AxisV;
            var origin = first.LocalOrigin;
            var elevation = first.Elevation;
            var placeWidthOnTop = first.PlaceWidthOnTop;
            // The outermost line is taken so it clears every zone's own offset. On top, MaxV +
            // offset values of 2.5 and 2.7 give 2.7. Below, the smallest MinV - offset wins.
            var lineCoord = placeWidthOnTop
                ? group.Max(x => x.MaxV + x.WidthDimOffset)
                : group.Min(x => x.MinV - x.WidthDimOffset);
            // The chain line reaches 140 mm past both ends of the run, and each corner stub is 120
            // mm long.
            var cornerExtendLimit = MmToFt(140.0);
            var cornerStubLimit = MmToFt(120.0);
            var minChain = group.Min(x => x.MinU);
            var maxChain = group.Max(x => x.MaxU);
            var cornerHelpers = new List<HelperReferenceInfo>();
            // Two stubs are made per zone, at MinU and MaxU on the side where the dimension sits.
            // They run along axisV, across the chain line. The axes come from the first placement,
            // while each stub uses its own zone's LocalOrigin.
            foreach (var item in group.OrderBy(x => x.MinU))
            {
                var minCorner = CreateCornerReferenceHelper(doc, viewPlan, item.LocalOrigin, axisU, axisV, item.MinU, placeWidthOnTop ? item.MaxV : item.MinV, axisV, cornerStubLimit, elevation);
                var maxCorner = CreateCornerReferenceHelper(doc, viewPlan, item.LocalOrigin, axisU, axisV, item.MaxU, placeWidthOnTop ? item.MaxV : item.MinV, axisV, cornerStubLimit, elevation);
                AddHelperId(helperElementIds, minCorner);
                AddHelperId(helperElementIds, maxCorner);
                cornerHelpers.Add(minCorner);
                cornerHelpers.Add(maxCorner);
            }
            // The first non-null grid in the run is used. With SignedOffset <= 0 its helper is
            // anchored at the first corner created, otherwise at the last, and 1200 mm is passed
            // to CreateGridReferenceHelper.
            var chainVerticalGrid = group.Select(x => x.GridAlongV).FirstOrDefault(x => x != null);
            HelperReferenceInfo chainGridHelper = null;
            if (chainVerticalGrid != null)
            {
                var anchor = chainVerticalGrid.SignedOffset <= 0.0
                    ? cornerHelpers.First().AnchorPoint
                    : cornerHelpers.Last().AnchorPoint;
                chainGridHelper = CreateGridReferenceHelper(doc, viewPlan, chainVerticalGrid, anchor, MmToFt(1200.0));
                AddHelperId(helperElementIds, chainGridHelper);
            }
            // When present, the grid reference is placed first in the reference list.
            var references = new List<Reference>();
            if (chainGridHelper != null && chainGridHelper.Reference != null)
                references.Add(chainGridHelper.Reference);
            HelperReferenceInfo prevCorner = null;
            // Corners are ordered by their projection onto axisU from the first origin. A corner
            // within 5 mm of the last accepted one is skipped, so touching zones share one
            // witness. For example, a zone ending at U = 3.0 next to one starting at 3.0 yields
            // one reference there. The skipped stub was still created, and its id is already in
            // helperElementIds.
            foreach (var corner in cornerHelpers.OrderBy(x => x.AnchorPoint.Subtract(origin).DotProduct(axisU)))
            {
                if (corner == null || corner.Reference == null)
                    continue;
                if (prevCorner != null && corner.AnchorPoint.DistanceTo(prevCorner.AnchorPoint) <= MmToFt(5.0))
                    continue;
                references.Add(corner.Reference);
                prevCorner = corner;
            }
            // Fewer than three references yields an empty result, while the helper ids stay in the
            // out list.
            if (references.Count < 3)
                return new List<ElementId>();
            var chainCurve = BuildDimensionLineAlongU(origin, axisU, axisV, minChain - cornerExtendLimit, maxChain + cornerExtendLimit, lineCoord, elevation);
            // The zone ids, joined with commas, and the tag "ChainWidth" are passed along with the
            // chain curve.
            var dim = TryCreateLinearDimensionChain(doc, viewPlan, dimensionType, chainCurve, references, string.Join(",", group.Select(x => x.ZoneId)), "ChainWidth");
            TryAppendDimension(dimensionIds, dim);
            EnsureDimensionsVisibleInView(doc, viewPlan, dimensionIds);
            return dimensionIds;
        }

        /// <summary>
        /// The gap is right.MinU - left.MaxU. It may be negative down to 20 mm of overlap and may
        /// not exceed gapTol. The V ranges must overlap by at least 55% of the smaller height. For
        /// heights 1.0 and 0.8 ft, an overlap of 0.5 ft passes against the 0.44 ft needed. A height
        /// near zero always fails.
        /// </summary>
        private bool ArePlacementsAdjacentHorizontally(DimensionPlacementInfo left, DimensionPlacementInfo right, double gapTol)
        {
            if (left == null || right == null) return false;
            var uGap = right.MinU - left.MaxU;
            if (uGap < -MmToFt(20.0))
                return false;
            if (uGap > gapTol)
                return false;
            var overlap = GetIntervalOverlap(left.MinV, left.MaxV, right.MinV, right.MaxV);
            var commonHeight = Math.Min(left.Height, right.Height);
            if (commonHeight <= (1.0 / 1000000.0))
                return false;
            return overlap >= (commonHeight * 0.55);
        }

        /// <summary>
        /// The same test along V: the V gap must lie between -20 mm and gapTol, and the U overlap
        /// must reach 55% of the smaller width.
        /// </summary>
        private bool ArePlacementsAdjacentVertically(DimensionPlacementInfo bottom, DimensionPlacementInfo top, double gapTol)
        {
            if (bottom == null || top == null) return false;
            var vGap = top.MinV - bottom.MaxV;
            if (vGap < -MmToFt(20.0))
                return false;
            if (vGap > gapTol)
                return false;
            var overlap = GetIntervalOverlap(bottom.MinU, bottom.MaxU, top.MinU, top.MaxU);
            var commonWidth = Math.Min(bottom.Width, top.Width);
            if (commonWidth <= (1.0 / 1000000.0))
                return false;
            return overlap >= (commonWidth * 0.55);
        }

        /// <summary>
        /// Returns the shared length of two ranges, or zero if they do not overlap. For example,
        /// [0, 4] and [3, 6] give min(4, 6) - max(0, 3) = 1.
        /// </summary>
        private double GetIntervalOverlap(double aMin, double aMax, double bMin, double bMax)
        {
            return Math.Max(0.0, Math.Min(aMax, bMax) - Math.Max(aMin, bMin));
        }

        /// <summary>
        /// Mirrors the horizontal chain along V. Corners sit at MinU on the left or MaxU on the
        /// right, at each zone's MinV and MaxV, with stubs running along axisU. The line uses the
        /// outermost left or right coordinate, references are sorted by their projection on axisV,
        /// and the tag passed is "ChainHeight".
        /// </summary>
        private IList<ElementId> TryCreateVerticalDimensionChain(Document doc, ViewPlan viewPlan, IList<DimensionPlacementInfo> group, out List<ElementId> helperElementIds)
        {
            helperElementIds = new List<ElementId>();
            var dimensionIds = new List<ElementId>();
            if (doc == null || viewPlan == null || group == null || group.Count < 2)
                return dimensionIds;

            var dimensionType = doc.GetElement(_state.SelectedDimensionTypeId) as DimensionType;
            if (dimensionType == null)
                return dimensionIds;

            var first = group[0];
            var axisU = first.AxisU;
            var axisV = first.AxisV;
            var origin = first.LocalOrigin;
            var elevation = first.Elevation;
            var placeHeightOnLeft = first.PlaceHeightOnLeft;
            var lineCoord = placeHeightOnLeft
                ? group.Min(x => x.MinU - x.HeightDimOffset)
                : group.Max(x => x.MaxU + x.HeightDimOffset);
            var cornerExtendLimit = MmToFt(140.0);
            var cornerStubLimit = MmToFt(120.0);
            var minChain = group.Min(x => x.MinV);
            var maxChain = group.Max(x => x.MaxV);
            var cornerHelpers = new List<HelperReferenceInfo>();
            foreach (var item in group.OrderBy(x => x.MinV))
            {
                var minCorner = CreateCornerReferenceHelper(doc, viewPlan, item.LocalOrigin, axisU, axisV, placeHeightOnLeft ? item.MinU : item.MaxU, item.MinV, axisU, cornerStubLimit, elevation);
                var maxCorner = CreateCornerReferenceHelper(doc, viewPlan, item.LocalOrigin, axisU, axisV, placeHeightOnLeft ? item.MinU : item.MaxU, item.MaxV, axisU, cornerStubLimit, elevation);
                AddHelperId(helperElementIds, minCorner);
                AddHelperId(helperElementIds, maxCorner);
                cornerHelpers.Add(minCorner);
                cornerHelpers.Add(maxCorner);
            }
            var chainHorizontalGrid = group.Select(x => x.GridAlongU).FirstOrDefault(x => x != null);
            HelperReferenceInfo chainGridHelper = null;
            if (chainHorizontalGrid != null)
            {
                var anchor = chainHorizontalGrid.SignedOffset <= 0.0
                    ? cornerHelpers.First().AnchorPoint
                    : cornerHelpers.Last().AnchorPoint;
                chainGridHelper = CreateGridReferenceHelper(doc, viewPlan, chainHorizontalGrid, anchor, MmToFt(1200.0));
                AddHelperId(helperElementIds, chainGridHelper);
            }
            var references = new List<Reference>();
            if (chainGridHelper != null && chainGridHelper.Reference != null)
                references.Add(chainGridHelper.Reference);
            HelperReferenceInfo prevCorner = null;
            foreach (var corner in cornerHelpers.OrderBy(x => x.AnchorPoint.Subtract(origin).DotProduct(axisV)))
            {
                if (corner == null || corner.Reference == null)
                    continue;
                if (prevCorner != null && corner.AnchorPoint.DistanceTo(prevCorner.AnchorPoint) <= MmToFt(5.0))
                    continue;
                references.Add(corner.Reference);
                prevCorner = corner;
            }
            if (references.Count < 3)
                return new List<ElementId>();
            var chainCurve = BuildDimensionLineAlongV(origin, axisU, axisV, lineCoord, minChain - cornerExtendLimit, maxChain + cornerExtendLimit, elevation);
            var dim = TryCreateLinearDimensionChain(doc, viewPlan, dimensionType, chainCurve, references, string.Join(",", group.Select(x => x.ZoneId)), "ChainHeight");
            TryAppendDimension(dimensionIds, dim);
            EnsureDimensionsVisibleInView(doc, viewPlan, dimensionIds);
            return dimensionIds;
        }

        /// <summary>
        /// Maps the local (cornerU, cornerV) point to world coordinates at the given elevation. It
        /// then draws a detail curve of stubLength centred on that point to serve as a dimension
        /// reference. The anchor is returned so callers can sort and deduplicate the corners.
        /// </summary>
        private HelperReferenceInfo CreateCornerReferenceHelper(Document doc, ViewPlan viewPlan, XYZ origin, XYZ axisU, XYZ axisV, double cornerU, double cornerV, XYZ helperDirection, double stubLength, double elevation)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (viewPlan == null) throw new ArgumentNullException(nameof(viewPlan));
            if (origin == null) throw new ArgumentNullException(nameof(origin));

            var anchor = ToWorld(origin, axisU, axisV, cornerU, cornerV, elevation);
            var helperDir = helperDirection;
            // A missing or near-zero direction falls back to the world X axis. Otherwise the
            // direction is normalized, so stubLength stays the true length of the stub.
            if (helperDir == null || helperDir.GetLength() < 1.0e-9)
                helperDir = XYZ.BasisX;
            else
                helperDir = helperDir.Normalize();

            // The stub is centred on the anchor. For the 120 mm used by both chain builders, it
            // reaches 60 mm to each side.
            var halfStub = 0.5 * stubLength;
            var tempLine = Line.CreateBound(
                anchor.Subtract(helperDir.Multiply(halfStub)),
                anchor.Add(helperDir.Multiply(halfStub)));
            var detailCurve = CreateHelperDetailCurve(doc, viewPlan, tempLine);
            var curveReference = GetDetailCurveCurveReference(detailCurve);
            // A detail curve without a usable reference throws instead of returning a partial
            // helper. The detail curve created just before the throw is not recorded in any id
            // list here.
            if (curveReference == null)
                throw new InvalidOperationException("Не удалось получить линейную угловую опору для размера зоны.");

            return new HelperReferenceInfo
            {
                Reference = curveReference,
                ElementId = detailCurve.Id,
                AnchorPoint = anchor
            };
        }
    }
}

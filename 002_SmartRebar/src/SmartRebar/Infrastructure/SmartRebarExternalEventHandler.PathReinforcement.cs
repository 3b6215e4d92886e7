/*
 * Turns a plan-polygon zone into a PathReinforcement on a slab host, then configures, annotates
 * and labels it. TryBuildPathCurveChain turns the zone into a single straight path line in the
 * zone's oriented bounds. TryCreatePathReinforcement creates elements from that line and keeps the
 * one whose bounding box best matches the zone. ConfigurePathReinforcementInstance and
 * TryApplyPathPrimaryBarLength then write spacing, slab face, bar quantity, hooks and bar length;
 * the tag and span-symbol helpers place annotations using types held in _state. Diagnostics go to
 * _window only when VerboseGeometryDiagnostics is set, and the comment builders produce the text
 * TryWriteComment stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SmartRebar.Models;
using SmartRebar.Services;
using SmartRebar.UI;

namespace SmartRebar.Infrastructure
{
    public partial class SmartRebarExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Accepts a polygon only if, once cleaned, it has exactly four corners, every adjacent
        /// edge pair is near-perpendicular and both opposite pairs are near-parallel. On a return
        /// that reaches the angle test, diagnostic carries the measured cosines and edge lengths
        /// whether the test passes or fails.
        /// </summary>
        private bool IsRectangleLikeFourSided(IList<UV> polygon, out string diagnostic)
        {
            diagnostic = string.Empty;
            // Cleaning first matters: a closed ring [A,B,C,D,A], or one with a repeated vertex,
            // would otherwise count five corners and fail.
            List<UV> cleaned = NormalizeRectangleCandidatePolygon(polygon);
            if (cleaned.Count != 4)
            {
                diagnostic = "corners!=" + cleaned.Count.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            XYZ[] dirs = new XYZ[4];
            double[] lens = new double[4];
            for (int i = 0; i < 4; i++)
            {
                UV p0 = cleaned[i];
                UV p1 = cleaned[(i + 1) % 4];
                XYZ edgeVec = new XYZ(p1.U - p0.U, p1.V - p0.V, 0.0);
                double edgeLen = edgeVec.GetLength();
                // A near-zero edge cannot be normalised, so the check fails before the division
                // below.
                if (edgeLen < 1e-6)
                {
                    diagnostic = "edgeTooShort";
                    return false;
                }

                dirs[i] = edgeVec / edgeLen;
                lens[i] = edgeLen;
            }

            // Absolute dot products of unit edge directions are |cos| of the angles between them,
            // so the direction an edge is walked in does not matter.
            double dot01 = Math.Abs(dirs[0].DotProduct(dirs[1]));
            double dot12 = Math.Abs(dirs[1].DotProduct(dirs[2]));
            double dot23 = Math.Abs(dirs[2].DotProduct(dirs[3]));
            double dot30 = Math.Abs(dirs[3].DotProduct(dirs[0]));
            double dot02 = Math.Abs(dirs[0].DotProduct(dirs[2]));
            double dot13 = Math.Abs(dirs[1].DotProduct(dirs[3]));

            diagnostic = string.Format(
                CultureInfo.InvariantCulture,
                "dotAdj=({0:F3},{1:F3},{2:F3},{3:F3}); dotOpp=({4:F3},{5:F3}); len=({6:F0},{7:F0},{8:F0},{9:F0})mm",
                dot01, dot12, dot23, dot30, dot02, dot13,
                FtToMm(lens[0]), FtToMm(lens[1]), FtToMm(lens[2]), FtToMm(lens[3]));

            // |cos| ≤ 0.12 lets adjacent edges deviate by up to about 7° from 90° (acos 0.12 ≈
            // 83.1°).
            bool adjacentRight = dot01 <= 0.12 && dot12 <= 0.12 && dot23 <= 0.12 && dot30 <= 0.12;
            // |cos| ≥ 0.985 lets opposite edges differ by up to about 10° (acos 0.985 ≈ 9.9°).
            bool oppositeParallel = dot02 >= 0.985 && dot13 >= 0.985;

            return adjacentRight && oppositeParallel;
        }

        /// <summary>
        /// Returns a new list of copied points with nulls, consecutive duplicates (within 1e-6) and
        /// one closing duplicate removed, e.g. [A,A,B,null,C,D,A] becomes [A,B,C,D]; null input
        /// gives an empty list.
        /// </summary>
        private List<UV> NormalizeRectangleCandidatePolygon(IList<UV> polygon)
        {
            List<UV> result = new List<UV>();
            if (polygon == null)
                return result;

            foreach (UV uv in polygon)
            {
                if (uv == null)
                    continue;

                // Only the previous kept point is compared, so a vertex repeated non-consecutively
                // stays.
                if (result.Count == 0 || !AreUvPointsClose(result[result.Count - 1], uv, 1e-6))
                    result.Add(new UV(uv.U, uv.V));
            }

            // The Count > 1 guard keeps a single-point input from removing its only point.
            if (result.Count > 1 && AreUvPointsClose(result[0], result[result.Count - 1], 1e-6))
                result.RemoveAt(result.Count - 1);

            return result;
        }

        /// <summary>
        /// Compares squared distance against tol² to avoid a square root; a null point is never
        /// close, so nulls never count as duplicates.
        /// </summary>
        private bool AreUvPointsClose(UV a, UV b, double tol)
        {
            if (a == null || b == null)
                return false;

            double du = a.U - b.U;
            double dv = a.V - b.V;
            return du * du + dv * dv <= tol * tol;
        }

        /// <summary>
        /// Sums the absolute area of each polygon with at least three points; overlaps are not
        /// subtracted, so two overlapping 4 ft² squares give 8.
        /// </summary>
        private double GetTotalPolygonAreaAbs(IList<List<UV>> polygons)
        {
            if (polygons == null || polygons.Count == 0)
                return 0.0;

            double area = 0.0;
            foreach (List<UV> polygon in polygons)
            {
                if (polygon == null || polygon.Count < 3)
                    continue;

                area += GetPolygonAreaAbs(polygon);
            }

            return area;
        }

        /// <summary>
        /// Stops at the first hole loop that intersects the zone and whose larger plan-axis extent
        /// is strictly above thresholdMm; loops with fewer than three points are ignored.
        /// </summary>
        private bool HasIntersectingHoleLargerThanThreshold(
            IList<UV> zonePolygon,
            SlabPlanarGeometry slabGeom,
            int thresholdMm)
        {
            foreach (PlanarPolygonLoop holeLoop in slabGeom.HoleLoops)
            {
                if (holeLoop == null || holeLoop.Points == null || holeLoop.Points.Count < 3)
                    continue;

                if (!DoPolygonsIntersect(zonePolygon, holeLoop.Points))
                    continue;

                // Example: a 400 × 900 mm hole with threshold 800 gives 900 > 800, so true; at
                // exactly 900 it would be false.
                if (GetLoopMaxDimensionMm(holeLoop.Points) > thresholdMm)
                    return true;
            }

            return false;
        }

        private bool DoPolygonsIntersect(IList<UV> a, IList<UV> b)
        {
            return SmartRebar.Services.A101ZoneGeometryService.PolygonsIntersect(a, b);
        }

        /// <summary>
        /// Uses the axis-aligned bounding box, so a hole rotated in plan is measured by its X/Y
        /// extent, not by its own side lengths.
        /// </summary>
        private double GetLoopMaxDimensionMm(IList<UV> polygon)
        {
            GetPolygonBounds(polygon, out double minX, out double minY, out double maxX, out double maxY);
            return Math.Max(FtToMm(maxX - minX), FtToMm(maxY - minY));
        }

        /// <summary>
        /// Builds a one-line path at the given elevation spanning the polygon's bounds in a frame
        /// set by majorDirection. The out sides and fill ratio are set before the degenerate check,
        /// so callers get them even when false is returned.
        /// </summary>
        private bool TryBuildPathCurveChain(
            IList<UV> polygon,
            double elevation,
            XYZ majorDirection,
            out IList<Curve> pathCurves,
            out double fillRatio,
            out double minSideFt,
            out double maxSideFt)
        {
            pathCurves = null;
            fillRatio = 0.0;
            minSideFt = 0.0;
            maxSideFt = 0.0;

            // A direction NormalizePlanDirection turns into null falls back to plan X; axisV is
            // the 90° counter-clockwise rotation of axisU.
            XYZ axisU = NormalizePlanDirection(majorDirection) ?? XYZ.BasisX;
            XYZ axisV = new XYZ(-axisU.Y, axisU.X, 0.0);
            if (axisV.GetLength() < 1e-9)
                axisV = XYZ.BasisY;
            axisV = axisV.Normalize();

            if (axisU.GetLength() < 1e-9)
                axisU = XYZ.BasisX;
            axisU = axisU.Normalize();

            // Axes are passed as (axisV, axisU), so minU/maxU here hold projections onto axisV and
            // minV/maxV projections onto axisU; ProjectLocal below takes the same order, so the
            // points map back consistently.
            GetProjectedBounds(polygon, axisV, axisU, out double minU, out double minV, out double maxU, out double maxV);
            double width = maxU - minU;
            double height = maxV - minV;
            // width is the extent across majorDirection and height the extent along it; e.g. a 10
            // × 4 ft zone along X gives width 4, height 10, minSideFt 4, maxSideFt 10.
            minSideFt = Math.Min(width, height);
            maxSideFt = Math.Max(width, height);

            if (width < 1e-6 || height < 1e-6)
                return false;

            double boundsArea = width * height;
            double polygonArea = GetPolygonAreaAbs(polygon);
            // Ratio of true area to oriented-box area: 1.0 for a rectangle aligned with the axes,
            // 0.75 for an L-shape covering 6 of 8 ft².
            fillRatio = boundsArea <= 1e-9 ? 0.0 : polygonArea / boundsArea;

            // The line sits at the minimum coordinate along majorDirection and runs the full width
            // across it, so it lies on one edge of the oriented box.
            double sweepV = minV;
            UV p0 = ProjectLocal(axisV, axisU, minU, sweepV);
            UV p1 = ProjectLocal(axisV, axisU, maxU, sweepV);

            XYZ start = new XYZ(p0.U, p0.V, elevation);
            XYZ end = new XYZ(p1.U, p1.V, elevation);
            if (start.DistanceTo(end) < 1e-6)
                return false;

            // The chain is always a single bounded line; BuildPathCurveVariants still handles
            // longer chains.
            pathCurves = new List<Curve> { Line.CreateBound(start, end) };
            return true;
        }

        /// <summary>
        /// Projects each point onto the two given plan axes and returns the min/max per axis; the
        /// axes are expected to be unit length, since their X/Y act as dot-product weights. An
        /// empty polygon leaves the MaxValue/MinValue sentinels in place.
        /// </summary>
        private void GetProjectedBounds(
            IList<UV> polygon,
            XYZ axisU,
            XYZ axisV,
            out double minU,
            out double minV,
            out double maxU,
            out double maxV)
        {
            minU = double.MaxValue;
            minV = double.MaxValue;
            maxU = double.MinValue;
            maxV = double.MinValue;

            foreach (UV uv in polygon)
            {
                double u = uv.U * axisU.X + uv.V * axisU.Y;
                double v = uv.U * axisV.X + uv.V * axisV.Y;

                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
        }

        /// <summary>
        /// Inverse of the projection: rebuilds a plan point as u·axisU + v·axisV, which returns the
        /// original point only when the axes are orthonormal.
        /// </summary>
        private UV ProjectLocal(XYZ axisU, XYZ axisV, double u, double v)
        {
            double x = axisU.X * u + axisV.X * v;
            double y = axisU.Y * u + axisV.Y * v;
            return new UV(x, y);
        }

        /// <summary>
        /// Creates candidates in the document, so it must run inside the caller's open transaction.
        /// It makes up to four attempts (each curve variant with freeform off and on), keeps the
        /// lowest-scoring element, deletes the others, and throws the first creation error if none
        /// survive.
        /// </summary>
        private PathReinforcement TryCreatePathReinforcement(
            Document doc,
            ViewPlan viewPlan,
            Element host,
            IList<Curve> pathCurves,
            IList<UV> targetPolygon,
            ElementId pathTypeId,
            ElementId barTypeId,
            ElementId hookTypeId)
        {
            if (pathCurves == null || pathCurves.Count == 0)
                throw new InvalidOperationException("Недостаточно кривых для создания PathReinforcement.");

            if (viewPlan == null)
                throw new InvalidOperationException("Активный план вида не найден для создания PathReinforcement.");

            Exception lastAttachError = null;
            PathReinforcement bestCandidate = null;
            double bestScore = double.MaxValue;

            foreach (IList<Curve> variant in BuildPathCurveVariants(pathCurves))
            {
                // Non-freeform is tried first for each variant, and only a strictly lower score
                // replaces the best, so on a tie the earlier attempt wins.
                foreach (bool useFreeform in new[] { false, true })
                {
                    PathReinforcement candidate = null;
                    try
                    {
                        candidate = PathReinforcement.Create(
                            doc,
                            host,
                            variant,
                            useFreeform,
                            pathTypeId,
                            barTypeId,
                            hookTypeId,
                            hookTypeId);

                        if (candidate == null)
                            continue;

                        // Regeneration is needed before scoring so the new element's bounding box
                        // reflects its generated geometry.
                        doc.Regenerate();

                        double score = EvaluatePathCandidateScore(candidate, viewPlan, targetPolygon);
                        if (score < bestScore)
                        {
                            // The Id check keeps the current best from being deleted when the same
                            // element comes back as a candidate; delete failures are swallowed so
                            // the search continues.
                            if (bestCandidate != null && bestCandidate.Id != candidate.Id)
                            {
                                try { doc.Delete(bestCandidate.Id); } catch { }
                            }

                            bestCandidate = candidate;
                            bestScore = score;
                        }
                        else
                        {
                            try { doc.Delete(candidate.Id); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A candidate that threw after being created is removed, so failed
                        // attempts leave no stray element.
                        if (candidate != null)
                        {
                            try { doc.Delete(candidate.Id); } catch { }
                        }

                        // Only the first error is kept, as the most direct explanation if every
                        // attempt fails.
                        if (lastAttachError == null)
                            lastAttachError = ex;
                    }
                }
            }

            if (bestCandidate != null)
            {
                doc.Regenerate();
                return bestCandidate;
            }

            // Reached only when every attempt threw, returned null or scored double.MaxValue and
            // was deleted.
            throw lastAttachError ?? new InvalidOperationException("PathReinforcement.Create вернул null.");
        }

        /// <summary>
        /// Returns the original chain first, then the chain reversed in order with each curve
        /// flipped, so the last end becomes the new start.
        /// </summary>
        private IList<IList<Curve>> BuildPathCurveVariants(IList<Curve> pathCurves)
        {
            List<IList<Curve>> variants = new List<IList<Curve>>();
            variants.Add(pathCurves.ToList());

            List<Curve> reversedChain = new List<Curve>();
            // Lines are rebuilt from swapped endpoints; other curve types use CreateReversed.
            for (int i = pathCurves.Count - 1; i >= 0; i--)
            {
                Curve curve = pathCurves[i];
                Line line = curve as Line;
                if (line != null)
                    reversedChain.Add(Line.CreateBound(line.GetEndPoint(1), line.GetEndPoint(0)));
                else
                    reversedChain.Add(curve.CreateReversed());
            }

            // The reversed chain is skipped when its endpoints match the original within 1e-6 ft,
            // so identical geometry is not created twice.
            if (!AreCurveChainsEquivalent(variants[0], reversedChain))
                variants.Add(reversedChain);

            return variants;
        }

        /// <summary>
        /// Chains match only if they have the same count and each curve, compared in order, has
        /// both endpoints within 1e-6 ft.
        /// </summary>
        private bool AreCurveChainsEquivalent(IList<Curve> a, IList<Curve> b)
        {
            if (a == null || b == null || a.Count != b.Count)
                return false;

            for (int i = 0; i < a.Count; i++)
            {
                XYZ a0 = a[i].GetEndPoint(0);
                XYZ a1 = a[i].GetEndPoint(1);
                XYZ b0 = b[i].GetEndPoint(0);
                XYZ b1 = b[i].GetEndPoint(1);

                if (a0.DistanceTo(b0) > 1e-6 || a1.DistanceTo(b1) > 1e-6)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Lower is better. The score sums the X/Y corner offsets between the element's bounding
        /// box and the target polygon's bounds, plus twice the area difference and twice the centre
        /// distance. Z is ignored, and feet and square feet are added as plain numbers.
        /// </summary>
        private double EvaluatePathCandidateScore(PathReinforcement candidate, ViewPlan viewPlan, IList<UV> targetPolygon)
        {
            // Invalid input scores double.MaxValue, which never beats the starting best, so the
            // candidate is deleted.
            if (candidate == null || targetPolygon == null || targetPolygon.Count < 3)
                return double.MaxValue;

            // The view's box is preferred, and the model box is the fallback; with neither,
            // MaxValue/2 still lets such a candidate win when nothing scores better.
            BoundingBoxXYZ bbox = candidate.get_BoundingBox(viewPlan) ?? candidate.get_BoundingBox(null);
            if (bbox == null)
                return double.MaxValue / 2.0;

            GetPolygonBounds(targetPolygon, out double minX, out double minY, out double maxX, out double maxY);

            double score = 0.0;
            score += Math.Abs(bbox.Min.X - minX);
            score += Math.Abs(bbox.Min.Y - minY);
            score += Math.Abs(bbox.Max.X - maxX);
            score += Math.Abs(bbox.Max.Y - maxY);

            double targetArea = Math.Max(1e-9, (maxX - minX) * (maxY - minY));
            double actualArea = Math.Max(1e-9, (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y));
            // Worked example: target (0,0)-(10,5), actual (0,0)-(10,6) gives corner sum 1, area
            // term |50−60|·2 = 20 and centre term 0.5·2 = 1, so a score of 22.
            score += Math.Abs(targetArea - actualArea) * 2.0;

            XYZ targetCenter = new XYZ((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0.0);
            XYZ actualCenter = new XYZ(
                (bbox.Min.X + bbox.Max.X) * 0.5,
                (bbox.Min.Y + bbox.Max.Y) * 0.5,
                0.0);
            score += targetCenter.DistanceTo(actualCenter) * 2.0;

            return score;
        }

        /// <summary>
        /// Writes path spacing from the zone step (mm to ft) and the slab face, then sets every
        /// dependent RebarInSystem to quantity 2, the same spacing and the given hook at both ends.
        /// Each write silently skips a missing, read-only or wrongly typed parameter.
        /// </summary>
        private void ConfigurePathReinforcementInstance(
            PathReinforcement path,
            RebarZone zone,
            ElementId barTypeId,
            ElementId hookTypeId,
            LayerGenerationMapping mapping)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (zone == null)
                throw new ArgumentNullException(nameof(zone));

            Document doc = path.Document;
            // The dependent ids are collected before spacing and face change, so the loop below
            // walks that earlier set and skips any id that no longer resolves to a RebarInSystem.
            IList<ElementId> dependentElementIds = path.GetDependentElements(new ElementClassFilter(typeof(RebarInSystem)));

            double spacingFt = MmToFt(zone.SelectedStepMm);
            SetDoubleParameter(
                path.get_Parameter(BuiltInParameter.PATH_REIN_SPACING),
                spacingFt);

            TryApplyPathSlabFace(path, mapping);

            foreach (ElementId dependentElementId in dependentElementIds)
            {
                RebarInSystem rebar = doc.GetElement(dependentElementId) as RebarInSystem;
                if (rebar == null)
                    continue;

                SetIntegerParameter(
                    rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS),
                    2);

                SetDoubleParameter(
                    rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_BAR_SPACING),
                    spacingFt);

                SetElementIdParameter(
                    rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_HOOK_START_TYPE),
                    hookTypeId);

                SetElementIdParameter(
                    rebar.get_Parameter(BuiltInParameter.REBAR_ELEM_HOOK_END_TYPE),
                    hookTypeId);
            }

            // The log shows the spacing's display string when Revit provides one, otherwise the
            // raw value converted to mm.
            if (VerboseGeometryDiagnostics)
            {
                Parameter spacingParam = path.get_Parameter(BuiltInParameter.PATH_REIN_SPACING);
                string spacingText = spacingParam == null ? "<null>" : (spacingParam.AsValueString() ?? FtToMm(spacingParam.AsDouble()).ToString("F0"));
                Parameter slabFaceParam = path.get_Parameter(BuiltInParameter.PATH_REIN_FACE_SLAB);
                string slabFaceText = slabFaceParam != null
                    ? slabFaceParam.AsInteger().ToString()
                    : "<null>";
                _window?.AppendLog(string.Format(
                    "DIAG PATH-CONFIG | pathId={0} | targetFace={1} | PATH_REIN_FACE_SLAB={2} | targetStep={3}mm | spacing={4}",
                    path.Id.IntegerValue,
                    mapping != null ? mapping.Face.ToString() : "?",
                    slabFaceText,
                    zone.SelectedStepMm,
                    spacingText));
            }
        }

        /// <summary>
        /// Sets PATH_REIN_LENGTH_1 to the polygon's extent along majorDirection. Invalid input, a
        /// zero length or a non-writable parameter leaves the element as is, and any exception is
        /// swallowed and logged only in verbose mode.
        /// </summary>
        private void TryApplyPathPrimaryBarLength(
            PathReinforcement path,
            IList<UV> targetPolygon,
            XYZ majorDirection)
        {
            if (path == null || targetPolygon == null || targetPolygon.Count < 3)
                return;

            try
            {
                double targetLengthFt = ComputePathPrimaryBarLength(targetPolygon, majorDirection);
                if (targetLengthFt <= 1e-6)
                    return;

                Parameter lengthParam = path.get_Parameter(BuiltInParameter.PATH_REIN_LENGTH_1);

                if (lengthParam != null && !lengthParam.IsReadOnly && lengthParam.StorageType == StorageType.Double)
                {
                    lengthParam.Set(targetLengthFt);
                    if (VerboseGeometryDiagnostics)
                    {
                        _window?.AppendLog(string.Format(
                            "DIAG PATH-LENGTH-SET | pathId={0} | targetLength={1:F0}mm | param={2}",
                            path.Id.IntegerValue,
                            FtToMm(targetLengthFt),
                            BuiltInParameter.PATH_REIN_LENGTH_1));
                    }
                }
                else if (VerboseGeometryDiagnostics)
                {
                    _window?.AppendLog(string.Format(
                        "DIAG PATH-LENGTH-SET | pathId={0} | targetLength={1:F0}mm | paramMissingOrReadonly=PATH_REIN_LENGTH_1",
                        path.Id.IntegerValue,
                        FtToMm(targetLengthFt)));
                }
            }
            catch (Exception ex)
            {
                if (VerboseGeometryDiagnostics)
                    _window?.AppendLog(string.Format(
                        "DIAG PATH-LENGTH-SET failed | pathId={0} | {1}",
                        path.Id.IntegerValue,
                        ex.Message));
            }
        }

        /// <summary>
        /// Returns the polygon's extent along majorDirection, e.g. 10 ft for a 10 × 4 ft zone whose
        /// long side follows that direction. If that extent is zero, it falls back to the shorter
        /// side of the axis-aligned box.
        /// </summary>
        private double ComputePathPrimaryBarLength(IList<UV> polygon, XYZ majorDirection)
        {
            if (polygon == null || polygon.Count < 3)
                return 0.0;

            XYZ axisU = NormalizePlanDirection(majorDirection) ?? XYZ.BasisX;
            if (axisU.GetLength() < 1e-9)
                axisU = XYZ.BasisX;
            axisU = axisU.Normalize();

            XYZ axisV = new XYZ(-axisU.Y, axisU.X, 0.0);
            if (axisV.GetLength() < 1e-9)
                axisV = XYZ.BasisY;
            axisV = axisV.Normalize();

            // Axes are passed swapped, so maxV − minV is the extent along axisU, the major
            // direction, despite the name widthU.
            GetProjectedBounds(polygon, axisV, axisU, out double minU, out double minV, out double maxU, out double maxV);
            double widthU = maxV - minV;
            if (widthU > 1e-6)
                return widthU;

            GetPolygonBounds(polygon, out double minX, out double minY, out double maxX, out double maxY);
            return Math.Min(maxX - minX, maxY - minY);
        }

        /// <summary>
        /// The three setters write only when the parameter exists, is writable and stores the
        /// matching type, so a type mismatch is ignored rather than thrown.
        /// </summary>
        private void SetIntegerParameter(Parameter parameter, int value)
        {
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Integer)
                parameter.Set(value);
        }

        private void SetDoubleParameter(Parameter parameter, double value)
        {
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double)
                parameter.Set(value);
        }

        private void SetElementIdParameter(Parameter parameter, ElementId value)
        {
            // A null id is written as InvalidElementId rather than passed on as null.
            if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.ElementId)
                parameter.Set(value ?? ElementId.InvalidElementId);
        }

        /// <summary>
        /// Returns null when no tag type is selected in _state and throws when the selected id is
        /// not a FamilySymbol in this document. It anchors the tag at the polygon centroid with a
        /// leader, then moves the head.
        /// </summary>
        private IndependentTag TryCreatePathReinforcementTag(
            Document doc,
            ViewPlan viewPlan,
            PathReinforcement path,
            IList<UV> clippedPolygon,
            IList<UV> sourceZonePolygon,
            double elevation,
            bool placeAbove)
        {
            ElementId tagTypeId = _state.SelectedPathReinforcementTagTypeId;
            if (tagTypeId == null || tagTypeId == ElementId.InvalidElementId)
                return null;

            FamilySymbol tagSymbol = doc.GetElement(tagTypeId) as FamilySymbol;
            if (tagSymbol == null)
                throw new InvalidOperationException("Выбранный тип метки PathReinforcement не найден в документе.");

            // The symbol is activated before use, and the regeneration makes that take effect
            // before the tag is created.
            if (!tagSymbol.IsActive)
            {
                tagSymbol.Activate();
                doc.Regenerate();
            }

            // The clipped polygon is preferred for the anchor and the source zone polygon for the
            // head calculation, each falling back to the other when null.
            XYZ tagPoint = BuildPolygonCentroidPoint(clippedPolygon ?? sourceZonePolygon, elevation);
            IList<UV> areaTagPolygon = sourceZonePolygon ?? clippedPolygon;
            XYZ tagHeadPoint = BuildAreaTagHeadPoint(clippedPolygon ?? areaTagPolygon, areaTagPolygon, elevation, placeAbove);
            IndependentTag tag = IndependentTag.Create(
                doc,
                tagSymbol.Id,
                viewPlan.Id,
                new Reference(path),
                true,
                TagOrientation.Horizontal,
                tagPoint);

            // The head is moved after creation because IndependentTag.Create takes only the anchor
            // point.
            if (tag != null)
                tag.TagHeadPosition = tagHeadPoint;

            return tag;
        }

        /// <summary>
        /// Same selection, lookup and activation rules as the tag helper; it places the span
        /// symbol, linked to the path by id, at a point computed from the clipped polygon and the
        /// source zone polygon.
        /// </summary>
        private PathReinSpanSymbol TryCreatePathReinforcementSpanSymbol(
            Document doc,
            ViewPlan viewPlan,
            PathReinforcement path,
            IList<UV> clippedPolygon,
            IList<UV> sourceZonePolygon,
            double elevation)
        {
            ElementId symbolTypeId = _state.SelectedPathReinforcementSpanSymbolTypeId;
            if (symbolTypeId == null || symbolTypeId == ElementId.InvalidElementId)
                return null;

            FamilySymbol symbolTypeSymbol = doc.GetElement(symbolTypeId) as FamilySymbol;
            if (symbolTypeSymbol == null)
                throw new InvalidOperationException("Выбранный тип обозначения PathReinforcement не найден в документе.");

            if (!symbolTypeSymbol.IsActive)
            {
                symbolTypeSymbol.Activate();
                doc.Regenerate();
            }

            XYZ symbolPoint = BuildSpanSymbolPlacementPoint(clippedPolygon, sourceZonePolygon ?? clippedPolygon, elevation);
            return PathReinSpanSymbol.Create(
                doc,
                viewPlan.Id,
                new LinkElementId(path.Id),
                symbolPoint,
                symbolTypeSymbol.Id);
        }

        /// <summary>
        /// Maps the target face to the integer PATH_REIN_FACE_SLAB: Bottom gives 1, anything else,
        /// including a null mapping, gives 0. Failures are swallowed and logged only in verbose
        /// mode.
        /// </summary>
        private void TryApplyPathSlabFace(PathReinforcement path, LayerGenerationMapping mapping)
        {
            if (path == null)
                return;

            try
            {
                int valueToApply = mapping != null && mapping.Face == ReinforcementFaceKind.Bottom ? 1 : 0;

                Parameter activeSlabFaceParam = path.get_Parameter(BuiltInParameter.PATH_REIN_FACE_SLAB);
                SetIntegerParameter(activeSlabFaceParam, valueToApply);
            }
            catch (Exception ex)
            {
                if (VerboseGeometryDiagnostics)
                    _window?.AppendLog(string.Format(
                        "DIAG PATH-FACE-SET failed | pathId={0} | {1}",
                        path.Id.IntegerValue,
                        ex.Message));
            }
        }

        /// <summary>
        /// Builds a single-line pipe-separated summary; any part whose source is null prints as
        /// "?", e.g. "SmartRebar | Mode=… | Layer=As1 | Zone=Z3 | Ø12 шаг 200 | Target=Bottom/…".
        /// </summary>
        private string BuildGeneratedReinforcementComment(string mode, RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping)
        {
            string label = BuildSmartRebarLayerLabel(layer, mapping);
            string zoneId = zone?.Id ?? "?";
            string diameter = zone != null ? zone.SelectedDiameterMm.ToString() : "?";
            string step = zone != null ? zone.SelectedStepMm.ToString() : "?";
            string face = mapping != null ? mapping.Face.ToString() : "?";
            string direction = mapping != null ? mapping.Direction.ToString() : "?";

            return "SmartRebar | Mode=" + mode
                + " | Layer=" + label
                + " | Zone=" + zoneId
                + " | Ø" + diameter + " шаг " + step
                + " | Target=" + face + "/" + direction;
        }

        private string BuildFailedZoneComment(RebarLayer layer, RebarZone zone, LayerGenerationMapping mapping, string reason)
        {
            string label = BuildSmartRebarLayerLabel(layer, mapping);
            string zoneId = zone?.Id ?? "?";
            string diameter = zone != null ? zone.SelectedDiameterMm.ToString() : "?";
            string step = zone != null ? zone.SelectedStepMm.ToString() : "?";
            // The reason is flattened to one line (CR and LF become spaces) and trimmed; a blank
            // reason is replaced by a fixed default message.
            string cleanReason = string.IsNullOrWhiteSpace(reason)
                ? "Revit не смог сформировать зону после подрезки."
                : reason.Replace("\r", " ").Replace("\n", " ").Trim();

            // Capped at 240 characters, so the stored comment text stays bounded.
            if (cleanReason.Length > 240)
                cleanReason = cleanReason.Substring(0, 240);

            return "SmartRebar | ЗОНА НЕ СОЗДАНА | Layer=" + label
                + " | Zone=" + zoneId
                + " | Требуется: Ø" + diameter + " шаг " + step
                + " | Причина: " + cleanReason;
        }

        /// <summary>
        /// The layer part is ModelLayerIndex when positive, otherwise Layer, then ModelLayerName,
        /// then "?". Layer index 2 and zone "Z7" give "2|Z7"; index 0 with Layer "As3" gives
        /// "As3|Z7".
        /// </summary>
        private string BuildFailedZoneKey(RebarLayer layer, RebarZone zone)
        {
            string layerKey = layer == null
                ? "?"
                : (layer.ModelLayerIndex > 0
                    ? layer.ModelLayerIndex.ToString(CultureInfo.InvariantCulture)
                    : (layer.Layer ?? layer.ModelLayerName ?? "?"));

            return layerKey + "|" + (zone?.Id ?? "?");
        }

        /// <summary>
        /// Resolution order: identity match against the four mappings in _state, then
        /// ModelLayerIndex 1–4, then a case-insensitive name match (so "as2" gives "As2"); anything
        /// else gives "?".
        /// </summary>
        private string BuildSmartRebarLayerLabel(RebarLayer layer, LayerGenerationMapping mapping)
        {
            // ReferenceEquals matches only the same mapping instance, not an equal copy.
            if (ReferenceEquals(mapping, _state.As1Mapping)) return "As1";
            if (ReferenceEquals(mapping, _state.As2Mapping)) return "As2";
            if (ReferenceEquals(mapping, _state.As3Mapping)) return "As3";
            if (ReferenceEquals(mapping, _state.As4Mapping)) return "As4";

            if (layer != null && layer.ModelLayerIndex >= 1 && layer.ModelLayerIndex <= 4)
                return "As" + layer.ModelLayerIndex.ToString();

            string raw = layer?.Layer ?? layer?.ModelLayerName ?? string.Empty;
            if (raw.Equals("As1", StringComparison.OrdinalIgnoreCase)) return "As1";
            if (raw.Equals("As2", StringComparison.OrdinalIgnoreCase)) return "As2";
            if (raw.Equals("As3", StringComparison.OrdinalIgnoreCase)) return "As3";
            if (raw.Equals("As4", StringComparison.OrdinalIgnoreCase)) return "As4";

            return "?";
        }

        /// <summary>
        /// Blank text is skipped so it never overwrites an existing comment; the value goes to the
        /// instance Comments parameter only when that is a writable string.
        /// </summary>
        private void TryWriteComment(Element element, string comment)
        {
            if (element == null || string.IsNullOrWhiteSpace(comment))
                return;

            try
            {
                Parameter commentParam = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (commentParam != null && !commentParam.IsReadOnly && commentParam.StorageType == StorageType.String)
                    commentParam.Set(comment);
            }
            catch
            {
                // Комментарий не должен мешать основному созданию.
            }
        }
    }
}

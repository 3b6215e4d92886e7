/*
 * Plan-polygon geometry and diagnostic text for placing rebar zones. Polygons are lists of UV
 * points read as X/Y plan coordinates. The helpers compute shoelace area, centroid, bounds and
 * point containment, turn polygons into bound Revit lines at an elevation, and choose among the
 * clipped pieces of one zone. BuildAreaTagHeadPoint uses the bounds and centroid to place a tag
 * head beside the zone, with offsets taken from _state. TryBuildPathPlacement combines the same
 * measures with _state thresholds to decide whether a zone can take path reinforcement, and it
 * always returns a diagnostic string. The other methods format zone, contour, polygon and curve
 * data into DIAG log lines, which AppendDetailedZoneLogs writes to _window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
        /// Returns one bound line per polygon edge at the given elevation, including the closing
        /// edge from the last point back to the first. For null or fewer than three points it
        /// returns an empty list, not null, so callers should check Count.
        /// </summary>
        private IList<Curve> BuildClosedCurvesFromPolygon(List<UV> poly, double elevation)
        {
            var curves = new List<Curve>();
            if (poly == null || poly.Count < 3) return curves;

            // Works on a copy, so removing a repeated closing point does not change the caller's
            // list.
            var pts = new List<UV>(poly);

            if (pts.Count > 1)
            {
                var first = pts[0];
                var last = pts[pts.Count - 1];

                var dx = first.U - last.U;
                var dy = first.V - last.V;
                var d = Math.Sqrt(dx * dx + dy * dy);

                // A polygon already closed by repeating its first point would otherwise produce a
                // zero-length closing edge. For example, five points (0,0),(1,0),(1,1),(0,1),(0,0)
                // become four points, which give four edges.
                if (d < 1e-9)
                    pts.RemoveAt(pts.Count - 1);
            }

            // Dropping the duplicate can leave only two distinct points, and those cannot enclose
            // an area.
            if (pts.Count < 3) return curves;

            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                // The modulo wraps the last index back to 0, which produces the closing edge.
                var b = pts[(i + 1) % pts.Count];

                var p0 = new XYZ(a.U, a.V, elevation);
                var p1 = new XYZ(b.U, b.V, elevation);

                // Identical consecutive points are skipped because a zero-length line cannot be
                // created. As a result the list can hold fewer lines than the polygon has points.
                if (p0.DistanceTo(p1) < 1e-9)
                    continue;

                curves.Add(Line.CreateBound(p0, p1));
            }

            return curves;
        }

        /// <summary>
        /// Computes the area-weighted centroid with the shoelace formula and returns it as an XYZ
        /// at the given elevation. For the square (0,0),(2,0),(2,2),(0,2), areaFactor is 8 (twice
        /// the signed area) and sumX = sumY = 24, so the centroid is (24/24, 24/24) = (1,1).
        /// Clockwise and counter-clockwise order give the same result because the sign cancels in
        /// the division. Throws for null or fewer than three points.
        /// </summary>
        private XYZ BuildPolygonCentroidPoint(IList<UV> poly, double elevation)
        {
            if (poly == null) throw new ArgumentNullException(nameof(poly));
            if (poly.Count < 3) throw new InvalidOperationException("Недостаточно точек для размещения метки.");

            double areaFactor = 0.0;
            double sumX = 0.0;
            double sumY = 0.0;

            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                var cross = a.U * b.V - b.U * a.V;

                areaFactor += cross;
                sumX += (a.U + b.U) * cross;
                sumY += (a.V + b.V) * cross;
            }

            // Collinear points, or a self-crossing outline whose signed area cancels out, would
            // cause a division by nearly zero. In that case the plain vertex average is returned
            // instead.
            if (Math.Abs(areaFactor) < 1e-9)
            {
                var avgX = poly.Average(p => p.U);
                var avgY = poly.Average(p => p.V);
                return new XYZ(avgX, avgY, elevation);
            }

            var x = sumX / (3.0 * areaFactor);
            var y = sumY / (3.0 * areaFactor);

            return new XYZ(x, y, elevation);
        }

        /// <summary>
        /// Returns the axis-aligned bounds over U (X) and V (Y). It throws for null or empty input,
        /// whereas the area method only returns zero for short lists.
        /// </summary>
        private void GetPolygonBounds(IList<UV> poly, out double minX, out double minY, out double maxX, out double maxY)
        {
            if (poly == null) throw new ArgumentNullException(nameof(poly));
            if (poly.Count == 0) throw new InvalidOperationException("Пустой полигон зоны.");

            minX = poly.Min(p => p.U);
            minY = poly.Min(p => p.V);
            maxX = poly.Max(p => p.U);
            maxY = poly.Max(p => p.V);
        }

        /// <summary>
        /// Returns the unsigned shoelace area, or zero for fewer than three points. The side-2
        /// square above sums to 8 and returns 4. In a self-crossing outline, opposite-signed parts
        /// cancel, so the result can be less than the drawn area.
        /// </summary>
        private double GetPolygonAreaAbs(IList<UV> poly)
        {
            if (poly == null) throw new ArgumentNullException(nameof(poly));
            if (poly.Count < 3) return 0.0;

            var area = 0.0;

            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                area += a.U * b.V - b.U * a.V;
            }

            return Math.Abs(area) * 0.5;
        }

        /// <summary>
        /// Returns the index of the piece with the greatest area, skipping entries that are null or
        /// have fewer than three points. The strict comparison keeps the first of equal areas. It
        /// returns -1 when no entry qualifies. Because the starting best area is -1, a zero-area
        /// piece can still be chosen.
        /// </summary>
        private int GetLargestPolygonIndex(IList<List<UV>> clippedPolygons)
        {
            if (clippedPolygons == null) throw new ArgumentNullException(nameof(clippedPolygons));

            int bestIndex = -1;
            double bestArea = -1.0;

            for (int i = 0; i < clippedPolygons.Count; i++)
            {
                var poly = clippedPolygons[i];
                if (poly == null || poly.Count < 3)
                    continue;

                double area = GetPolygonAreaAbs(poly);
                if (area > bestArea)
                {
                    bestArea = area;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Chooses the clipped piece that best represents the source zone. The first choice is the
        /// largest piece that contains the source zone's centroid. Failing that, it takes the piece
        /// whose own centroid is nearest the source centroid; distances within 1e-9 count as equal
        /// and the larger area wins the tie. Pieces that are null, have fewer than three points or
        /// have near-zero area are skipped in both rankings.
        /// </summary>
        private int GetCenterPreferredPolygonIndex(IList<List<UV>> clippedPolygons, IList<UV> sourceZonePolygon)
        {
            if (clippedPolygons == null) throw new ArgumentNullException(nameof(clippedPolygons));
            if (sourceZonePolygon == null) throw new ArgumentNullException(nameof(sourceZonePolygon));

            // Throws when the source polygon has fewer than three points. Elevation 0 is used
            // because only X and Y are compared.
            var sourceCenter = BuildPolygonCentroidPoint(sourceZonePolygon, 0.0);

            int containingBestIndex = -1;
            double containingBestArea = -1.0;

            int nearestCenterIndex = -1;
            double nearestCenterDistance = double.MaxValue;
            double nearestCenterArea = -1.0;

            for (int i = 0; i < clippedPolygons.Count; i++)
            {
                var poly = clippedPolygons[i];
                if (poly == null || poly.Count < 3)
                    continue;

                var area = GetPolygonAreaAbs(poly);
                if (area <= 1e-9)
                    continue;

                var sourceCenterUv = new UV(sourceCenter.X, sourceCenter.Y);

                if (IsPointInsidePolygon(poly, sourceCenterUv))
                {
                    if (area > containingBestArea)
                    {
                        containingBestArea = area;
                        containingBestIndex = i;
                    }

                    // A piece that contains the centroid never takes part in the nearest-centroid
                    // ranking.
                    continue;
                }

                var polyCenter = BuildPolygonCentroidPoint(poly, 0.0);
                var dx = polyCenter.X - sourceCenter.X;
                var dy = polyCenter.Y - sourceCenter.Y;
                var dist = Math.Sqrt(dx * dx + dy * dy);

                bool better =
                    dist < nearestCenterDistance - 1e-9 ||
                    (Math.Abs(dist - nearestCenterDistance) <= 1e-9 && area > nearestCenterArea);

                if (better)
                {
                    nearestCenterDistance = dist;
                    nearestCenterArea = area;
                    nearestCenterIndex = i;
                }
            }

            if (containingBestIndex >= 0)
                return containingBestIndex;

            if (nearestCenterIndex >= 0)
                return nearestCenterIndex;

            // Reached only when every piece was skipped. Even then it can return a zero-area piece
            // with three or more points, or -1.
            return GetLargestPolygonIndex(clippedPolygons);
        }

        /// <summary>
        /// Uses even-odd ray casting. A ray from the point toward increasing U flips the result at
        /// each edge it crosses, so an odd number of crossings means inside. A point lying exactly
        /// on an edge can come out either way. Polygons with fewer than three vertices count as
        /// outside.
        /// </summary>
        private bool IsPointInsidePolygon(IList<UV> polygon, UV point)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            if (point == null) throw new ArgumentNullException(nameof(point));
            if (polygon.Count < 3) return false;

            bool inside = false;

            // j trails i by one and starts at the last vertex, so the pair (j, i) visits every
            // edge, including the closing one.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];

                // The first test keeps only edges that straddle the point's V, with one end
                // strictly above it and the other not. The second test checks that the edge's U at
                // that V lies to the right of the point. The tiny added term guards the division.
                bool intersects =
                    ((pi.V > point.V) != (pj.V > point.V)) &&
                    (point.U < (pj.U - pi.U) * (point.V - pi.V) / (pj.V - pi.V + 1e-12) + pi.U);

                if (intersects)
                    inside = !inside;
            }

            return inside;
        }

        /// <summary>
        /// Expects minValue &lt;= maxValue. If the bounds are reversed, a value below minValue
        /// returns minValue.
        /// </summary>
        private double Clamp(double value, double minValue, double maxValue)
        {
            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }

        /// <summary>
        /// Computes a tag head point to the right of the zone and either above or below it. When
        /// the source zone outline is given, it supplies the bounds and centroid, so every clipped
        /// piece of one zone gets the same head position.
        /// </summary>
        private XYZ BuildAreaTagHeadPoint(IList<UV> clippedPolygon, IList<UV> sourceZonePolygon, double elevation, bool placeAbove)
        {
            if (clippedPolygon == null) throw new ArgumentNullException(nameof(clippedPolygon));

            var bboxSource = sourceZonePolygon ?? clippedPolygon;
            GetPolygonBounds(bboxSource, out var minX, out var minY, out var maxX, out var maxY);

            var widthFt = Math.Max(0.0, maxX - minX);
            var heightFt = Math.Max(0.0, maxY - minY);

            var centroid = BuildPolygonCentroidPoint(bboxSource, elevation);

            // A configured offset of zero or less falls back to 900 mm.
            int leaderManualShiftMm = _state.AreaTagRightOffsetMm > 0
                ? _state.AreaTagRightOffsetMm
                : 900;

            var rightGapFt = MmToFt(leaderManualShiftMm);
            // With the 900 mm default, minGap = max(585 mm, 250 mm) = 585 mm, and headX = max(maxX
            // + 900 mm, centroid X + 585 mm). The centroid lies within the bounds, so the centroid
            // term can win only when a configured gap under 250 mm makes minGap larger than
            // rightGap.
            var minGapFt = Math.Max(rightGapFt * 0.65, MmToFt(250.0));

            // Takes 12% of the bounding height and keeps it between 90 and 220 mm. A 2000 mm tall
            // zone gives 240 mm, clamped to 220 mm; a 500 mm zone gives 60 mm, raised to 90 mm.
            var verticalClearance = Clamp(heightFt * 0.12, MmToFt(90.0), MmToFt(220.0));
            var fallbackVerticalGap = MmToFt(110.0);
            var headX = Math.Max(maxX + rightGapFt, centroid.X + minGapFt);

            // Above takes the larger of the two candidates and below takes the smaller. Either way
            // the head clears the bounding box edge and sits at least 110 mm from the centroid
            // vertically.
            var headY = placeAbove
                ? Math.Max(maxY + verticalClearance, centroid.Y + fallbackVerticalGap)
                : Math.Min(minY - verticalClearance, centroid.Y - fallbackVerticalGap);

            return new XYZ(headX, headY, elevation);
        }

        /// <summary>
        /// Writes the zone summary line, then the raw JSON contour line, then the source points,
        /// then one line per clipped piece. Nothing is written unless VerboseGeometryDiagnostics is
        /// set, and every write is skipped while _window is null. The layer label falls back from
        /// Layer to ModelLayerName to "?", as in the other diagnostic builders.
        /// </summary>
        private void AppendDetailedZoneLogs(
            string stage,
            RebarLayer layer,
            RebarZone zone,
            RebarZoneContour contour,
            IList<UV> sourceZonePolygon,
            IList<List<UV>> clippedPolys,
            double rotation,
            SlabPlanarGeometry slabGeom,
            string extra)
        {
            if (!VerboseGeometryDiagnostics)
                return;

            _window?.AppendLog(BuildZoneDiagnosticsLine(stage, layer, zone, sourceZonePolygon, clippedPolys, rotation, slabGeom, extra));

            if (contour?.CornersXZ != null && contour.CornersXZ.Length > 0)
            {
                _window?.AppendLog(BuildJsonContourDiagnosticsLine(stage + "-JSON", layer, zone, contour.CornersXZ));
            }

            if (sourceZonePolygon != null && sourceZonePolygon.Count > 0)
            {
                _window?.AppendLog(
                    "DIAG " + stage + "-SRC-PTS | layer=" + (layer?.Layer ?? layer?.ModelLayerName ?? "?") +
                    " | zone=" + (zone?.Id ?? "?") +
                    " | pts=" + FormatUvPoints(sourceZonePolygon));
            }

            if (clippedPolys != null && clippedPolys.Count > 0)
            {
                for (int i = 0; i < clippedPolys.Count; i++)
                {
                    var clip = clippedPolys[i];
                    _window?.AppendLog(
                        string.Format(
                            "DIAG {0}-CLIP-PTS | layer={1} | zone={2} | clip#{3}={4}",
                            stage,
                            layer?.Layer ?? layer?.ModelLayerName ?? "?",
                            zone?.Id ?? "?",
                            i,
                            FormatUvPoints(clip)));
                }
            }
        }

        /// <summary>
        /// Builds one DIAG line containing the zone angle, the rotation converted from radians,
        /// source and clipped statistics, the share of source area lost to clipping, and slab loop
        /// counts. When clipping produced nothing, it also appends containment details. Any
        /// exception from the helpers is caught and returned as a "failed" line, so logging does
        /// not abort the caller.
        /// </summary>
        private string BuildZoneDiagnosticsLine(
            string stage,
            RebarLayer layer,
            RebarZone zone,
            IList<UV> sourceZonePolygon,
            IList<List<UV>> clippedPolys,
            double rotation,
            SlabPlanarGeometry slabGeom,
            string extra)
        {
            try
            {
                var sb = new StringBuilder();
                string layerName = layer?.Layer ?? layer?.ModelLayerName ?? "?";
                string zoneId = zone?.Id ?? "?";
                double zoneAngleDeg = zone != null ? zone.AngleDeg : 0.0;

                sb.Append(string.Format(
                    "DIAG {0} | layer={1} | zone={2} | angle={3:F2}° | rot={4:F2}°",
                    stage,
                    layerName,
                    zoneId,
                    zoneAngleDeg,
                    RadToDeg(rotation)));

                // BuildPolygonStats throws below three points through its centroid step, so the
                // source is summarized only when it has three points or more.
                if (sourceZonePolygon != null && sourceZonePolygon.Count >= 3)
                    sb.Append(" | src=" + BuildPolygonStats(sourceZonePolygon));

                if (clippedPolys != null)
                {
                    sb.Append(string.Format(" | clippedCount={0}", clippedPolys.Count));
                    sb.Append(" | clipped=" + BuildPolygonsStats(clippedPolys));

                    // A 10 m² source clipped to 8.5 m² gives a cut of 15%. The result is clamped
                    // to 0–100, and a zero-area source reports 0% instead of dividing by zero.
                    var srcArea = sourceZonePolygon != null && sourceZonePolygon.Count >= 3
                        ? GetPolygonAreaAbs(sourceZonePolygon)
                        : 0.0;

                    var clipArea = GetTotalPolygonAreaAbs(clippedPolys);
                    var cutArea = Math.Max(0.0, srcArea - clipArea);
                    var cutPercent = srcArea <= 1e-9
                        ? 0.0
                        : Math.Max(0.0, Math.Min(100.0, (cutArea / srcArea) * 100.0));

                    sb.Append(string.Format(" | cut={0:F2}%", cutPercent));
                }

                if (slabGeom != null)
                {
                    int outerPtsCount = slabGeom.OuterLoops?.Sum(l => l?.Points?.Count ?? 0) ?? 0;
                    int holePtsCount = slabGeom.HoleLoops?.Sum(l => l?.Points?.Count ?? 0) ?? 0;

                    sb.Append(string.Format(
                        " | slabOuterLoops={0} | slabOuterPts={1} | slabHoles={2} | slabHolePts={3}",
                        slabGeom.OuterLoops?.Count ?? 0,
                        outerPtsCount,
                        slabGeom.HoleLoops?.Count ?? 0,
                        holePtsCount));

                    // The containment check runs only when clipping left no pieces, because its
                    // purpose is to explain that empty result.
                    if ((clippedPolys == null || clippedPolys.Count == 0))
                    {
                        var emptyClipDiag = BuildEmptyClipDiagnostics(sourceZonePolygon, slabGeom);
                        if (!string.IsNullOrWhiteSpace(emptyClipDiag))
                            sb.Append(" | " + emptyClipDiag);
                    }
                }

                if (!string.IsNullOrWhiteSpace(extra))
                    sb.Append(" | " + extra);

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "DIAG " + stage + " failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Explains an empty clip. It tests whether the source zone's centroid falls inside any
        /// slab outer loop, counts the hole loops that contain it, and adds the source bounding
        /// box, all converted with FtToM. Returns an empty string when the inputs are insufficient,
        /// and a failure text instead of throwing.
        /// </summary>
        private string BuildEmptyClipDiagnostics(IList<UV> sourceZonePolygon, SlabPlanarGeometry slabGeom)
        {
            XYZ srcCenter = null;

            try
            {
                if (sourceZonePolygon == null || sourceZonePolygon.Count < 3 || slabGeom == null)
                    return string.Empty;

                srcCenter = BuildPolygonCentroidPoint(sourceZonePolygon, 0.0);
                var srcCenterUv = new UV(srcCenter.X, srcCenter.Y);

                int outerHit = slabGeom.OuterLoops != null
                    ? slabGeom.OuterLoops.Count(loop =>
                        loop != null &&
                        loop.Points != null &&
                        loop.Points.Count >= 3 &&
                        IsPointInsidePolygon(loop.Points, srcCenterUv))
                    : 0;

                int holeHit = slabGeom.HoleLoops != null
                    ? slabGeom.HoleLoops.Count(loop =>
                        loop != null &&
                        loop.Points != null &&
                        loop.Points.Count >= 3 &&
                        IsPointInsidePolygon(loop.Points, srcCenterUv))
                    : 0;

                GetPolygonBounds(sourceZonePolygon, out var srcMinX, out var srcMinY, out var srcMaxX, out var srcMaxY);

                return string.Format(
                    "srcCenter=({0:F3},{1:F3})m | srcCenterInOuter={2} | srcCenterInHole={3} | holeContainCount={4} | srcBbox=({5:F3},{6:F3})-({7:F3},{8:F3})m",
                    FtToM(srcCenter.X),
                    FtToM(srcCenter.Y),
                    outerHit > 0 ? "yes" : "no",
                    holeHit > 0 ? "yes" : "no",
                    holeHit,
                    FtToM(srcMinX),
                    FtToM(srcMinY),
                    FtToM(srcMaxX),
                    FtToM(srcMaxY));
            }
            catch (Exception ex)
            {
                return "emptyClipDiagFailed=" + ex.Message;
            }
        }

        /// <summary>
        /// Summarizes the zone contour as read from JSON: point count, bounds, size, centre and raw
        /// points. X and Z serve as the plan axes and are printed without unit conversion, while
        /// the size is multiplied by 1000 for millimetres, so the values are treated as metres.
        /// </summary>
        private string BuildJsonContourDiagnosticsLine(
            string stage,
            RebarLayer layer,
            RebarZone zone,
            RebarPoint2[] points)
        {
            try
            {
                if (points == null || points.Length == 0)
                {
                    return "DIAG " + stage +
                           " | layer=" + (layer?.Layer ?? layer?.ModelLayerName ?? "?") +
                           " | zone=" + (zone?.Id ?? "?") +
                           " | jsonPts=null";
                }

                double minX = points.Min(p => p.X);
                double minY = points.Min(p => p.Z);
                double maxX = points.Max(p => p.X);
                double maxY = points.Max(p => p.Z);
                // This centre is a plain vertex average, not the area centroid used elsewhere, so
                // repeated or unevenly spaced points pull it off centre.
                double centerX = points.Average(p => p.X);
                double centerY = points.Average(p => p.Z);

                return string.Format(
                    "DIAG {0} | layer={1} | zone={2} | jsonPts={3} | jsonBbox=({4:F3},{5:F3})-({6:F3},{7:F3})m | jsonSize={8:F0}x{9:F0}mm | jsonCenter=({10:F3},{11:F3})m | jsonRaw={12}",
                    stage,
                    layer?.Layer ?? layer?.ModelLayerName ?? "?",
                    zone?.Id ?? "?",
                    points.Length,
                    minX, minY, maxX, maxY,
                    (maxX - minX) * 1000.0,
                    (maxY - minY) * 1000.0,
                    centerX, centerY,
                    FormatJsonPoints(points));
            }
            catch (Exception ex)
            {
                return "DIAG " + stage + " failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Pass null, an empty list, or at least three points. One or two points reach
        /// BuildPolygonCentroidPoint, which throws. Area and lengths are printed through SqFtToSqM,
        /// FtToM and FtToMm.
        /// </summary>
        private string BuildPolygonStats(IList<UV> polygon)
        {
            if (polygon == null || polygon.Count == 0)
                return "null";

            GetPolygonBounds(polygon, out var minX, out var minY, out var maxX, out var maxY);
            var center = BuildPolygonCentroidPoint(polygon, 0.0);
            var areaFt2 = GetPolygonAreaAbs(polygon);

            return string.Format(
                "pts={0}, area={1:F3}m2, bbox=({2:F3},{3:F3})-({4:F3},{5:F3})m, size={6:F0}x{7:F0}mm, center=({8:F3},{9:F3})m",
                polygon.Count,
                SqFtToSqM(areaFt2),
                FtToM(minX), FtToM(minY), FtToM(maxX), FtToM(maxY),
                FtToMm(maxX - minX), FtToMm(maxY - minY),
                FtToM(center.X), FtToM(center.Y));
        }

        /// <summary>
        /// Writes one bracketed entry per piece, keeping each piece's index so entries line up with
        /// the CLIP-PTS log lines. Pieces with fewer than three points appear as "#i:null".
        /// </summary>
        private string BuildPolygonsStats(IList<List<UV>> polygons)
        {
            if (polygons == null || polygons.Count == 0)
                return "none";

            var parts = new List<string>();
            for (int i = 0; i < polygons.Count; i++)
            {
                var poly = polygons[i];
                if (poly == null || poly.Count < 3)
                {
                    parts.Add(string.Format("#{0}:null", i));
                    continue;
                }

                GetPolygonBounds(poly, out var minX, out var minY, out var maxX, out var maxY);
                var areaFt2 = GetPolygonAreaAbs(poly);

                parts.Add(string.Format(
                    "#{0}[pts={1},area={2:F3}m2,size={3:F0}x{4:F0}mm]",
                    i,
                    poly.Count,
                    SqFtToSqM(areaFt2),
                    FtToMm(maxX - minX),
                    FtToMm(maxY - minY)));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Both point formatters number points from zero. UV points pass through FtToM, while JSON
        /// points are printed as stored.
        /// </summary>
        private string FormatJsonPoints(IList<RebarPoint2> points)
        {
            if (points == null || points.Count == 0) return "none";

            return string.Join(
                "; ",
                points.Select((p, i) => string.Format("#{0}({1:F3},{2:F3})m", i, p.X, p.Z)));
        }

        private string FormatUvPoints(IList<UV> points)
        {
            if (points == null || points.Count == 0) return "none";

            return string.Join(
                "; ",
                points.Select((p, i) => string.Format("#{0}({1:F3},{2:F3})m", i, FtToM(p.U), FtToM(p.V))));
        }

        /// <summary>
        /// Lists each curve's plan endpoints (X and Y only) with the straight distance between them
        /// as its length, which equals the curve length only for lines. Null curves appear as
        /// "#i:null".
        /// </summary>
        private string TryFormatCurves(IList<Curve> curves)
        {
            if (curves == null || curves.Count == 0)
                return "none";

            var parts = new List<string>();

            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve == null)
                {
                    parts.Add(string.Format("#{0}:null", i));
                    continue;
                }

                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);

                parts.Add(string.Format(
                    "#{0}[({1:F3},{2:F3})->({3:F3},{4:F3})m,len={5:F0}mm]",
                    i,
                    FtToM(p0.X), FtToM(p0.Y),
                    FtToM(p1.X), FtToM(p1.Y),
                    FtToMm(p0.DistanceTo(p1))));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Decides whether a zone can be reinforced as a path. The largest clipped piece becomes
        /// the visual polygon and the input to TryBuildPathCurveChain. Checks run in a fixed order,
        /// and each failure appends a reject reason and returns false. First the curve chain must
        /// build, the shortest side must be at least 250 mm and the longest at least 600 mm. A
        /// rectangle-like four-sided piece is then accepted outright. Otherwise the cut percentage,
        /// cut area, large-hole and fill-ratio (at least 0.78) checks must all pass.
        /// </summary>
        private bool TryBuildPathPlacement(
            IList<UV> sourceZonePolygon,
            IList<List<UV>> clippedPolys,
            SlabPlanarGeometry slabGeom,
            XYZ majorDirection,
            out IList<Curve> pathCurves,
            out List<UV> visualPolygon,
            out string diagnostic)
        {
            // Outputs are reset first, so every early return leaves them null or empty.
            pathCurves = null;
            visualPolygon = null;
            diagnostic = string.Empty;

            // When no path reinforcement type is selected in _state, every zone is rejected here.
            if (_state.SelectedPathReinforcementTypeId == null ||
                _state.SelectedPathReinforcementTypeId == ElementId.InvalidElementId)
            {
                diagnostic = "PathType=none";
                return false;
            }

            if (sourceZonePolygon == null || sourceZonePolygon.Count < 3 || slabGeom == null)
            {
                diagnostic = "bad source polygon or slabGeom";
                return false;
            }

            if (clippedPolys == null || clippedPolys.Count == 0)
            {
                diagnostic = "clippedPolys=empty";
                return false;
            }

            var largestIndex = GetLargestPolygonIndex(clippedPolys);
            if (largestIndex < 0 || largestIndex >= clippedPolys.Count)
            {
                diagnostic = "largestIndex=invalid";
                return false;
            }

            var primaryPoly = clippedPolys[largestIndex];
            if (primaryPoly == null || primaryPoly.Count < 3)
            {
                diagnostic = "primaryPolygon<3";
                return false;
            }

            var sourceAreaFt2 = GetPolygonAreaAbs(sourceZonePolygon);
            if (sourceAreaFt2 <= 1e-9)
            {
                diagnostic = "sourceArea<=0";
                return false;
            }

            var clippedAreaFt2 = GetTotalPolygonAreaAbs(clippedPolys);
            var cutAreaFt2 = Math.Max(0.0, sourceAreaFt2 - clippedAreaFt2);
            var cutAreaM2 = SqFtToSqM(cutAreaFt2);
            var cutPercent = Math.Max(0.0, Math.Min(100.0, (cutAreaFt2 / sourceAreaFt2) * 100.0));
            // Negative settings are raised to zero. A zero cut limit rejects any piece that lost
            // any area to clipping.
            var cutLimitPercent = Math.Max(0, _state.PathAreaCutoffPercent);
            var cutAreaLimitM2 = Math.Max(0.0, _state.PathCutAreaThresholdSqM);
            // Whichever of the two opening thresholds is larger becomes the hole size that counts
            // as big.
            var holeLimitMm = Math.Max(_state.OpeningsIgnoreThresholdMm, _state.PathOpeningsUseThresholdMm);
            var hasBigHole = HasIntersectingHoleLargerThanThreshold(sourceZonePolygon, slabGeom, holeLimitMm);

            // Assigned before the remaining checks, so a call rejected after this point still
            // returns the polygon for display.
            visualPolygon = primaryPoly.ToList();

            bool curveChainOk = TryBuildPathCurveChain(
                primaryPoly,
                slabGeom.Elevation,
                majorDirection,
                out pathCurves,
                out var fillRatio,
                out var minSideFt,
                out var maxSideFt);

            bool rectangleLikePathOverride = IsRectangleLikeFourSided(
                primaryPoly,
                out var rectDiag);

            // The diagnostic records every measure before any reject reason is appended. A log
            // line therefore shows why a zone failed, alongside the values for checks that were
            // never reached.
            diagnostic =
                $"srcArea={SqFtToSqM(sourceAreaFt2):F3}m2; clippedArea={SqFtToSqM(clippedAreaFt2):F3}m2; " +
                $"cutArea={cutAreaM2:F3}m2; cut={cutPercent:F2}%; cutLimit={cutLimitPercent}%; " +
                $"cutAreaLimit={cutAreaLimitM2:F3}m2; holeLimit={holeLimitMm}mm; hasBigHole={(hasBigHole ? "yes" : "no")}; " +
                $"fill={fillRatio:F3}; minSide={FtToMm(minSideFt):F0}mm; maxSide={FtToMm(maxSideFt):F0}mm; " +
                $"rect4={(rectangleLikePathOverride ? "yes" : "no")}; rectDiag={rectDiag}; " +
                $"major=({(majorDirection?.X ?? 0.0):F3},{(majorDirection?.Y ?? 0.0):F3}); curves={TryFormatCurves(pathCurves)}";

            if (!curveChainOk)
            {
                diagnostic += "; reject=curve-chain";
                return false;
            }

            if (FtToMm(minSideFt) < 250.0)
            {
                diagnostic += "; reject=min-side";
                return false;
            }

            if (FtToMm(maxSideFt) < 600.0)
            {
                diagnostic += "; reject=max-side";
                return false;
            }

            // The rectangle override comes after the side-length checks but before the cut, hole
            // and fill checks, so those later checks cannot reject a rectangle-like piece.
            if (rectangleLikePathOverride)
            {
                diagnostic += "; override=rect4; accept=path";
                return true;
            }

            // For example, a 15% cut against a 10% limit is rejected here even when the cut area
            // is small. Both the percentage and the absolute cut area must be within their limits.
            if (cutPercent > cutLimitPercent)
            {
                diagnostic += "; reject=cut-percent";
                return false;
            }

            if (cutAreaM2 > cutAreaLimitM2)
            {
                diagnostic += "; reject=cut-area";
                return false;
            }

            if (hasBigHole)
            {
                diagnostic += "; reject=big-hole";
                return false;
            }

            if (fillRatio < 0.78)
            {
                diagnostic += "; reject=fill-ratio";
                return false;
            }

            diagnostic += "; accept=path";
            return true;
        }
    }
}

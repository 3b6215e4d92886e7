/*
 * Plans reinforcement zones on a slab face in plan UV coordinates by projecting each zone onto a
 * bar-aligned frame. Along is the dot product with the flattened bar direction, and across is the
 * dot product with that direction turned a quarter turn clockwise. From the frame's bounding
 * rectangle it derives placement, checks containment in the slab's outer loops, finds where a
 * sampled longitudinal line leaves the outer contour or enters holes, and splits zones into strip
 * plans tagged straight, bent, ignored or locally failed. CollectCenterLineIntersections and
 * IsPointInsideOrOnBoundary carry most decisions, and ComposePoint maps frame coordinates back to
 * UV. No state is kept; results return through out parameters with a text message, and lengths are
 * in feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using SmartRebar.Models;

namespace SmartRebar.Services
{
    /// <summary>
    /// Every member is static and keeps no state between calls. Each public method rebuilds its own
    /// bar frame from barDirection, so calls may come in any order. The exception is an
    /// A101OuterEdgeConflictInfo passed to TryBuildStraightClipAtOuterEdge, which must come from
    /// the same bar direction it is clipped with.
    /// </summary>
    public static class A101ZoneGeometryService
    {
        /// <summary>
        /// Tolerance of 1e-6 ft, about 0.0003 mm. It is the snap distance for counting a point as
        /// lying on a loop edge, the smallest accepted bar length or zone width in
        /// TryBuildPlacement, the threshold on orientation values in SegmentsIntersect and the
        /// bounding-box margin in IsOnSegment.
        /// </summary>
        private const double PointToleranceFt = 1e-6;

        /// <summary>
        /// Computes the zone's bounding rectangle in the bar frame. It returns the along extent as
        /// bar length, the across extent as zone width, the rectangle centre lifted to
        /// faceElevation as insertion point, and the across axis as family reference direction.
        /// Because the rectangle is used rather than the polygon, a non-rectangular zone gets the
        /// length of its longest along span. Returns false with a message for fewer than three
        /// points, no usable plan direction, no non-null vertex or a zero-size rectangle.
        /// </summary>
        public static bool TryBuildPlacement(
            IList<UV> polygon,
            XYZ barDirection,
            double faceElevation,
            out XYZ familyReferenceDirection,
            out XYZ insertionPoint,
            out double barLengthFt,
            out double zoneWidthFt,
            out string failureText)
        {
            // All outputs are set before any check, so each failed return leaves null directions,
            // zero lengths and only failureText filled.
            familyReferenceDirection = null;
            insertionPoint = null;
            barLengthFt = 0.0;
            zoneWidthFt = 0.0;
            failureText = string.Empty;

            if (polygon == null || polygon.Count < 3)
            {
                failureText = "У зоны недостаточно точек.";
                return false;
            }

            // Only the X and Y of the bar direction are kept, so a sloped direction is flattened
            // into plan. A null direction becomes the zero vector and a vertical one has no plan
            // component; the length test below rejects both.
            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "Не удалось определить направление стержней.";
                return false;
            }

            d = d.Normalize();

            // The across axis is the bar direction turned a quarter turn clockwise in plan: d =
            // (1, 0) gives across = (0, -1), and d = (0, 1) gives (1, 0). Every method in this
            // class builds it the same way, so across coordinates from one call match those from
            // another.
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();

            double minAlong = double.MaxValue;
            double maxAlong = double.MinValue;
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;

            // Along and across coordinates are plain dot products because both axes are unit
            // vectors at right angles. Null vertices are skipped, so they shrink the point set
            // instead of failing the call.
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }

                double a = p.U * d.X + p.V * d.Y;
                double c = p.U * across.X + p.V * across.Y;

                minAlong = Math.Min(minAlong, a);
                maxAlong = Math.Max(maxAlong, a);
                minAcross = Math.Min(minAcross, c);
                maxAcross = Math.Max(maxAcross, c);
            }

            // minAlong stays at double.MaxValue only when every vertex was null, since any real
            // vertex lowers it.
            if (minAlong == double.MaxValue || minAcross == double.MaxValue)
            {
                failureText = "Не удалось вычислить габариты зоны.";
                return false;
            }

            barLengthFt = maxAlong - minAlong;
            zoneWidthFt = maxAcross - minAcross;
            // These are the centres of the bounding rectangle in frame coordinates, not the
            // polygon's area centroid; for a trapezoid the two differ.
            double alongCenter = 0.5 * (minAlong + maxAlong);
            double acrossCenter = 0.5 * (minAcross + maxAcross);

            // A zone that collapses to a line in either direction, such as three collinear points,
            // fails here instead of producing a zero-length bar or a zero-width zone.
            if (barLengthFt < PointToleranceFt || zoneWidthFt < PointToleranceFt)
            {
                failureText = "Нулевая длина или ширина зоны.";
                return false;
            }

            // Frame coordinates go back to plan as alongCenter·d + acrossCenter·across, the same
            // mapping as ComposePoint. Example: d = (1, 0), across = (0, -1) and a 10 × 4 ft
            // rectangle from (0, 0) to (10, 4) give along 0..10 and across -4..0. The centres are
            // 5 and -2, so the insertion point is (5, 2, faceElevation).
            insertionPoint = new XYZ(
                d.X * alongCenter + across.X * acrossCenter,
                d.Y * alongCenter + across.Y * acrossCenter,
                faceElevation);

            // The reference direction is the across axis, perpendicular to the bars, not the bar
            // direction itself.
            familyReferenceDirection = across;
            return true;
        }

        /// <summary>
        /// Полигон зоны должен целиком находиться внутри наружного контура.
        /// </summary>
        public static bool IsFullyInsideOuterBoundary(
            IList<UV> polygon,
            SlabPlacementContext slab)
        {
            // Returns false when the zone or the outer loop list is missing. Otherwise it picks
            // the first outer loop that contains the average of the zone's vertices. Every vertex
            // and every edge midpoint must then lie inside that loop or within PointToleranceFt of
            // its boundary, so touching the contour still counts as inside.
            if (polygon == null || polygon.Count < 3 || slab?.PlanarGeometry?.OuterLoops == null)
            {
                return false;
            }

            // The vertex average picks which outer loop to test against. If it falls outside every
            // loop, for example in the notch of a C-shaped zone, the method returns false even
            // when the vertices sit inside some loop.
            UV center = ComputeAveragePoint(polygon);
            PlanarPolygonLoop outer = slab.PlanarGeometry.OuterLoops
                .FirstOrDefault(x =>
                    x?.Points != null &&
                    x.Points.Count >= 3 &&
                    IsPointInsideOrOnBoundary(center, x.Points));

            if (outer == null)
            {
                return false;
            }

            // Any single vertex outside the chosen loop fails the whole zone.
            foreach (UV p in polygon)
            {
                if (!IsPointInsideOrOnBoundary(p, outer.Points))
                {
                    return false;
                }
            }

            // Вершинной проверки достаточно для прямоугольной А101-зоны, но середины
            // сторон дополнительно защищают от пересечения стороны вогнутого контура.
            for (int i = 0; i < polygon.Count; i++)
            {
                // The modulo index closes the polygon, so the last tested edge runs from the final
                // vertex back to the first.
                UV a = polygon[i];
                UV b = polygon[(i + 1) % polygon.Count];
                UV mid = new UV(0.5 * (a.U + b.U), 0.5 * (a.V + b.V));
                if (!IsPointInsideOrOnBoundary(mid, outer.Points))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Holds one crossing of a sampled line with a loop edge. AlongFt is the crossing's along
        /// coordinate, and EdgeA and EdgeB are the crossed edge's endpoints, which callers use to
        /// measure the edge's angle to the across axis.
        /// </summary>
        private sealed class EdgeIntersectionCandidate
        {
            public double AlongFt { get; set; }
            public UV EdgeA { get; set; }
            public UV EdgeB { get; set; }
        }

        /// <summary>
        /// Checks whether the zone pokes past the slab's outer contour at exactly one longitudinal
        /// end and, if so, describes that edge. It samples the zone's middle across line, requires
        /// one end inside and one outside, and finds the crossing where the line passes from slab
        /// to outside. It rejects edges tilted over 7.5° to the across axis, outside vertices far
        /// from the edge, an inside span under 150 mm and an overhang of 1 mm or less. On success,
        /// info holds the edge position, spans and plan points at faceElevation.
        /// </summary>
        public static bool TryBuildSingleLongitudinalOuterEdgeConflict(
            IList<UV> polygon,
            XYZ barDirection,
            SlabPlacementContext slab,
            double faceElevation,
            out A101OuterEdgeConflictInfo info,
            out string failureText)
        {
            info = null;
            failureText = string.Empty;
            // Unlike the placement method, this one needs the slab's outer loops; a null slab,
            // null planar geometry or null loop list all fail here.
            if (polygon == null || polygon.Count < 3 || slab?.PlanarGeometry?.OuterLoops == null)
            {
                failureText = "Недостаточно геометрии для анализа наружного края.";
                return false;
            }

            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "Не определено направление стержней для анализа края.";
                return false;
            }

            d = d.Normalize();
            // Uses the same frame construction as TryBuildPlacement, so EdgeAlongFt and the other
            // along values in the returned info are comparable with along values from the other
            // methods for the same bar direction.
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();

            double minAlong = double.MaxValue;
            double maxAlong = double.MinValue;
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                double aside = p.U * across.X + p.V * across.Y;
                minAlong = Math.Min(minAlong, along);
                maxAlong = Math.Max(maxAlong, along);
                minAcross = Math.Min(minAcross, aside);
                maxAcross = Math.Max(maxAcross, aside);
            }

            // Only a zero along extent is rejected here. A zero across extent still passes because
            // the analysis runs along a single line.
            if (minAlong == double.MaxValue || maxAlong - minAlong < PointToleranceFt)
            {
                failureText = "Не удалось вычислить продольный габарит зоны у края.";
                return false;
            }

            // The analysis follows one line: the across midpoint of the bounding rectangle,
            // running from minAlong to maxAlong.
            double middleAside = 0.5 * (minAcross + maxAcross);
            double middleAlong = 0.5 * (minAlong + maxAlong);
            UV middlePoint = ComposePoint(middleAlong, middleAside, d, across);
            // FindBestOuterLoopForZone chooses the outer loop. It accepts a zone whose centre lies
            // outside the slab, unlike the strict choice in IsFullyInsideOuterBoundary.
            PlanarPolygonLoop outer = FindBestOuterLoopForZone(polygon, middlePoint, slab.PlanarGeometry.OuterLoops);
            if (outer?.Points == null || outer.Points.Count < 3)
            {
                failureText = "Не удалось определить наружный контур плиты для зоны.";
                return false;
            }

            // These are the two ends of the sampled line; exactly one of them must be inside the
            // contour for a single-end conflict.
            UV minEndPoint = ComposePoint(minAlong, middleAside, d, across);
            UV maxEndPoint = ComposePoint(maxAlong, middleAside, d, across);
            bool minEndInside = IsPointInsideOrOnBoundary(minEndPoint, outer.Points);
            bool maxEndInside = IsPointInsideOrOnBoundary(maxEndPoint, outer.Points);
            // Equal flags mean one of two things. Both ends in the slab means any crossing of the
            // contour is at a side or corner; both ends out means no single overhanging end can be
            // chosen. The failure text tells the two cases apart.
            if (minEndInside == maxEndInside)
            {
                failureText = minEndInside
                    ? "Зона пересекает наружный контур не продольным концом (боковой край/угол/вогнутая граница)."
                    : "Оба продольных конца зоны находятся вне наружного контура; безопасный одиночный 1201 определить нельзя.";
                return false;
            }

            // Side names the overhanging end. With the min end inside, the bar leaves the slab
            // toward increasing along, which is PositiveEnd; otherwise the min end is the outside
            // one and the side is NegativeEnd.
            A101OuterEdgeSide side = minEndInside
                ? A101OuterEdgeSide.PositiveEnd
                : A101OuterEdgeSide.NegativeEnd;

            List<EdgeIntersectionCandidate> hits = CollectCenterLineIntersections(
                minEndPoint,
                maxEndPoint,
                minAlong,
                maxAlong,
                d,
                outer.Points);

            if (hits.Count == 0)
            {
                failureText = "Не найдено пересечение продольной оси зоны с наружным контуром.";
                return false;
            }

            // The probe offset is 1% of the zone length clamped to 2..20 mm. For a 3000 mm zone 1%
            // is 30 mm, so 20 mm is used; for a 500 mm zone it is 5 mm; for a 100 mm zone 1 mm is
            // raised to 2 mm.
            double probe = Math.Min(MmToFt(20.0), Math.Max(MmToFt(2.0), (maxAlong - minAlong) * 0.01));
            double sideSign = side == A101OuterEdgeSide.PositiveEnd ? 1.0 : -1.0;
            List<EdgeIntersectionCandidate> validHits = new List<EdgeIntersectionCandidate>();
            foreach (EdgeIntersectionCandidate hit in hits)
            {
                // sideSign points toward the overhang, so inside is a probe back toward the inside
                // end and outside is a probe toward the overhanging end. A crossing counts only
                // where the slab really ends in the overhang direction, which drops grazing hits
                // at vertices and crossings where the line re-enters the slab.
                UV inside = ComposePoint(hit.AlongFt - sideSign * probe, middleAside, d, across);
                UV outside = ComposePoint(hit.AlongFt + sideSign * probe, middleAside, d, across);
                if (IsPointInsideOrOnBoundary(inside, outer.Points) &&
                    !IsPointInsideOrOnBoundary(outside, outer.Points))
                {
                    validHits.Add(hit);
                }
            }

            if (validHits.Count == 0)
            {
                failureText = "Пересечение с наружным контуром неоднозначно: не удалось определить переход из плиты наружу.";
                return false;
            }

            // When several crossings qualify, the one farthest toward the overhang is taken: the
            // largest along for PositiveEnd and the smallest for NegativeEnd. Crossings at an
            // inner notch therefore do not shorten the inside branch.
            EdgeIntersectionCandidate chosen = side == A101OuterEdgeSide.PositiveEnd
                ? validHits.OrderByDescending(x => x.AlongFt).First()
                : validHits.OrderBy(x => x.AlongFt).First();

            // The angle to the across axis comes from the absolute dot product of the unit edge
            // direction with across, which is the cosine between them. An edge parallel to across,
            // square to the bars, gives cosine 1 and 0°; an edge turned 10° gives about 0.985 and
            // 10°. The clamp keeps rounding above 1 out of Acos, and a zero-length edge leaves the
            // angle at 0°.
            XYZ edgeDir = new XYZ(chosen.EdgeB.U - chosen.EdgeA.U,
                                  chosen.EdgeB.V - chosen.EdgeA.V,
                                  0.0);
            double angle = 0.0;
            if (edgeDir.GetLength() > 1e-9)
            {
                edgeDir = edgeDir.Normalize();
                double cross = Math.Abs(edgeDir.X * across.X + edgeDir.Y * across.Y);
                cross = Math.Max(-1.0, Math.Min(1.0, cross));
                angle = Math.Acos(cross) * 180.0 / Math.PI;
            }

            // Edges tilted more than 7.5° from square to the bars are refused; the limit is
            // inclusive, so exactly 7.5° passes.
            if (angle > 7.5)
            {
                failureText = "Наружный край имеет угол " + angle.ToString("F1") +
                              "° к поперечной оси зоны. Пока мод_Угол Грани=0, такой край оставлен красной зоной.";
                return false;
            }

            // Посторонний угол/боковая сторона внутри рабочей полосы не поддерживаются.
            double stripGuard = MmToFt(30.0);
            foreach (UV p in polygon)
            {
                if (p == null || IsPointInsideOrOnBoundary(p, outer.Points))
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                if (side == A101OuterEdgeSide.PositiveEnd && along < chosen.AlongFt - stripGuard)
                {
                    failureText = "Зона задевает угол/боковую сторону наружного контура; одиночный 1201 пока не применяется.";
                    return false;
                }
                if (side == A101OuterEdgeSide.NegativeEnd && along > chosen.AlongFt + stripGuard)
                {
                    failureText = "Зона задевает угол/боковую сторону наружного контура; одиночный 1201 пока не применяется.";
                    return false;
                }
            }

            // The inside end is the zone end opposite the overhang. Example: zone along 0..3000
            // mm, PositiveEnd and edge at 2400 mm give insideEnd 0, insideSpan 2400 mm and
            // overhang 3000 − 2400 = 600 mm.
            double insideEnd = side == A101OuterEdgeSide.PositiveEnd ? minAlong : maxAlong;
            double insideSpan = Math.Abs(chosen.AlongFt - insideEnd);
            double overhang = (maxAlong - minAlong) - insideSpan;
            // The inside branch must be at least 150 mm and the overhang more than 1 mm. Both are
            // measured against the full bounding length, and the strip methods below apply the
            // same numbers.
            if (insideSpan < MmToFt(150.0))
            {
                failureText = "После загиба внутри плиты остаётся слишком короткая продольная ветвь (<150 мм).";
                return false;
            }
            if (overhang <= MmToFt(1.0))
            {
                failureText = "Выход зоны за край слишком мал для формирования 1201.";
                return false;
            }

            // InsideCenterPoint sits halfway between the inside end and the edge on the sampled
            // line; both output points take faceElevation as Z.
            double insideCenter = 0.5 * (insideEnd + chosen.AlongFt);
            UV edgePoint = ComposePoint(chosen.AlongFt, middleAside, d, across);
            UV insidePoint = ComposePoint(insideCenter, middleAside, d, across);
            info = new A101OuterEdgeConflictInfo
            {
                Side = side,
                EdgeAlongFt = chosen.AlongFt,
                InsideEndAlongFt = insideEnd,
                InsideSpanFt = insideSpan,
                OutsideOverhangFt = overhang,
                OriginalMinAlongFt = minAlong,
                OriginalMaxAlongFt = maxAlong,
                CenterAcrossFt = middleAside,
                EdgeAngleToAcrossDeg = angle,
                EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation),
                InsideCenterPoint = new XYZ(insidePoint.U, insidePoint.V, faceElevation)
            };
            return true;
        }

        /// <summary>
        /// Builds a straight rectangle that stops short of the outer edge by endCoverMm instead of
        /// bending. Its along range runs from the info's inside end to the edge pulled back by the
        /// cover, and its across range is the source polygon's across extent. Fails when the source
        /// is too narrow, the side is None, or fewer than 50 mm of straight zone remain.
        /// </summary>
        public static bool TryBuildStraightClipAtOuterEdge(
            IList<UV> sourcePolygon,
            XYZ barDirection,
            A101OuterEdgeConflictInfo edge,
            int endCoverMm,
            out List<UV> clippedPolygon,
            out double clippedLengthFt,
            out string failureText)
        {
            clippedPolygon = new List<UV>();
            clippedLengthFt = 0.0;
            failureText = string.Empty;
            if (sourcePolygon == null || sourcePolygon.Count < 3 || edge == null)
            {
                failureText = "test11.1/edge-clip: недостаточно исходной геометрии.";
                return false;
            }

            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "test11.1/edge-clip: не определено направление стержней.";
                return false;
            }

            d = d.Normalize();
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            // Only the across extent is read from the source polygon; the along range comes
            // entirely from the edge info, so the source's own along extent does not matter.
            foreach (UV p in sourcePolygon)
            {
                if (p == null)
                {
                    continue;
                }
                double aside = p.U * across.X + p.V * across.Y;
                minAcross = Math.Min(minAcross, aside);
                maxAcross = Math.Max(maxAcross, aside);
            }

            // The source must be at least 5 mm wide across.
            if (minAcross == double.MaxValue || maxAcross - minAcross < MmToFt(5.0))
            {
                failureText = "test11.1/edge-clip: не удалось определить ширину подзоны.";
                return false;
            }

            // A negative cover is treated as zero, and the cover is converted from whole
            // millimetres to feet.
            double endCover = MmToFt(Math.Max(0, endCoverMm));
            double minAlong;
            double maxAlong;
            // Example for PositiveEnd: inside end at 0, edge at 2400 mm and a 30 mm cover give
            // along 0..2370 mm. For NegativeEnd the cover is added to the edge and the inside end
            // becomes the upper limit.
            if (edge.Side == A101OuterEdgeSide.PositiveEnd)
            {
                minAlong = edge.InsideEndAlongFt;
                maxAlong = edge.EdgeAlongFt - endCover;
            }
            else if (edge.Side == A101OuterEdgeSide.NegativeEnd)
            {
                minAlong = edge.EdgeAlongFt + endCover;
                maxAlong = edge.InsideEndAlongFt;
            }
            else
            {
                failureText = "test11.1/edge-clip: не определён продольный конец зоны.";
                return false;
            }

            // clippedLengthFt is set before this test, so on failure it still holds the short
            // length, negative when the cover exceeds the inside span.
            clippedLengthFt = maxAlong - minAlong;
            if (clippedLengthFt < MmToFt(50.0))
            {
                failureText = "test11.1/edge-clip: после обрезки остаётся только " +
                              FtToMmLocal(clippedLengthFt).ToString("F0") + " мм прямой зоны.";
                return false;
            }

            clippedPolygon = BuildProjectedRectangle(
                minAlong,
                maxAlong,
                minAcross,
                maxAcross,
                d,
                across);

            // BuildProjectedRectangle returns four corners, so a call that reaches this line
            // returns true with a rectangle in ComposePoint order.
            return clippedPolygon != null && clippedPolygon.Count >= 3;
        }

        /// <summary>
        /// Splits the zone into across strips at positions taken from nearby outer contour
        /// vertices, zone vertices and an even grid, then samples each strip on three along lines
        /// with AnalyzeOuterAtAcross. Fully inside strips become straight, fully outside strips are
        /// ignored, and strips whose samples share one exit become bent with their own edge
        /// conflict. Other strips are ignored as narrow residuals or marked as localized failures,
        /// and adjacent compatible strips are then merged. A bad strip does not abort the call; it
        /// fails only when no strip results or one failing strip covers the whole zone.
        /// </summary>
        public static bool TryBuildAdaptiveOuterEdgeStripRecovery(
            IList<UV> polygon,
            XYZ barDirection,
            SlabPlacementContext slab,
            double faceElevation,
            int minimumAutoSubzoneWidthMm,
            out List<A101OuterEdgeStripPlan> plans,
            out string failureText)
        {
            plans = new List<A101OuterEdgeStripPlan>();
            failureText = string.Empty;
            if (polygon == null || polygon.Count < 3 || slab?.PlanarGeometry?.OuterLoops == null)
            {
                failureText = "test11/edge: недостаточно геометрии для анализа наружного контура.";
                return false;
            }

            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "test11/edge: не определено направление стержней.";
                return false;
            }

            d = d.Normalize();
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();
            double minAlong = double.MaxValue;
            double maxAlong = double.MinValue;
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                double aside = p.U * across.X + p.V * across.Y;
                minAlong = Math.Min(minAlong, along);
                maxAlong = Math.Max(maxAlong, along);
                minAcross = Math.Min(minAcross, aside);
                maxAcross = Math.Max(maxAcross, aside);
            }

            // The zone must span at least 50 mm along and 20 mm across to be split.
            if (minAlong == double.MaxValue ||
                maxAlong - minAlong < MmToFt(50.0) ||
                maxAcross - minAcross < MmToFt(20.0))
            {
                failureText = "test11/edge: недостаточный габарит зоны для локального разбиения.";
                return false;
            }

            UV zoneCenter = ComposePoint(0.5 * (minAlong + maxAlong),
                                         0.5 * (minAcross + maxAcross),
                                         d,
                                         across);
            PlanarPolygonLoop outer = FindBestOuterLoopForZone(polygon,
                                                              zoneCenter,
                                                              slab.PlanarGeometry.OuterLoops);
            if (outer?.Points == null || outer.Points.Count < 3)
            {
                failureText = "test11/edge: не удалось определить наружный контур плиты.";
                return false;
            }

            // Cut positions are across coordinates. Both zone sides are always present, so the
            // strips cover the whole width.
            List<double> cuts = new List<double> { minAcross, maxAcross };
            double aboveFt = MmToFt(1.0);
            // Only contour vertices within an along window around the zone add cuts. The window is
            // a quarter of the zone length but at least 500 mm: a 3000 mm zone uses 750 mm, a 1000
            // mm zone 500 mm. Vertices within 1 mm of either zone side are skipped, since they
            // would only create sliver strips.
            double alongWindow = Math.Max(MmToFt(500.0), 0.25 * (maxAlong - minAlong));
            foreach (UV p in outer.Points)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                if (along < minAlong - alongWindow || along > maxAlong + alongWindow)
                {
                    continue;
                }
                double aside = p.U * across.X + p.V * across.Y;
                if (aside > minAcross + aboveFt && aside < maxAcross - aboveFt)
                {
                    cuts.Add(aside);
                }
            }

            // Zone vertices add cuts too, so a stepped or notched zone outline also separates
            // strips.
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }
                double aside = p.U * across.X + p.V * across.Y;
                if (aside > minAcross + aboveFt && aside < maxAcross - aboveFt)
                {
                    cuts.Add(aside);
                }
            }

            double span = maxAcross - minAcross;
            // The grid strip width is the user minimum clamped to 100..300 mm. Example: a 1000 mm
            // span with a 250 mm minimum needs ceil(1000 / 250) = 4 parts and adds cuts at 250,
            // 500 and 750 mm from minAcross. A 50 mm minimum is raised to 100 mm, giving 10 parts,
            // and the part count never exceeds 24.
            double targetWidth = MmToFt(Math.Max(100, Math.Min(300, Math.Max(10, minimumAutoSubzoneWidthMm))));
            int targetParts = Math.Max(1, Math.Min(24, (int)Math.Ceiling(span / targetWidth)));
            for (int i = 1; i < targetParts; i++)
            {
                cuts.Add(minAcross + span * i / targetParts);
            }

            // After sorting, a cut is kept only when it lies more than 3 mm past the last kept
            // cut, so a cluster of nearby cuts collapses to its smallest value.
            cuts.Sort();
            double mergeGap = MmToFt(3.0);
            List<double> uniqueCuts = new List<double>();
            foreach (double value in cuts)
            {
                if (uniqueCuts.Count == 0 || Math.Abs(value - uniqueCuts[uniqueCuts.Count - 1]) > mergeGap)
                {
                    uniqueCuts.Add(value);
                }
            }

            // Fewer than two distinct cuts cannot bound a strip, and more than 48 are refused.
            if (uniqueCuts.Count < 2 || uniqueCuts.Count > 48)
            {
                failureText = "test11/edge: наружный контур дал недопустимое число полос.";
                return false;
            }

            // Unresolved strips narrower than this minimum are ignored as residuals instead of
            // being marked as failures.
            double targetMinimum = MmToFt(Math.Max(10, minimumAutoSubzoneWidthMm));
            List<A101OuterEdgeStripPlan> raw = new List<A101OuterEdgeStripPlan>();
            int straightCount = 0;
            int outsideCount = 0;
            int narrowCount = 0;
            int localCount = 0;
            for (int i = 0; i < uniqueCuts.Count - 1; i++)
            {
                double stripMin = uniqueCuts[i];
                double stripMax = uniqueCuts[i + 1];
                double stripWidth = stripMax - stripMin;
                // Strips under 5 mm are dropped with no plan at all. The gap they leave is within
                // the 5 mm tolerance that the merge step below accepts between neighbours.
                if (stripWidth < MmToFt(5.0))
                {
                    continue;
                }

                // Не опираемся только на одну центральную линию: у края плиты
                // маленький угол/скос может попасть между пробными линиями.
                double[] sampleOffsets = new double[]
                {
                    stripWidth * 0.15,
                    stripWidth * 0.50,
                    stripWidth * 0.85
                };

                // Sample offsets are measured from the strip's lower side, so the three lines sit
                // at 15%, 50% and 85% of the strip width.
                List<StripLineAnalysis> analyses = new List<StripLineAnalysis>();
                foreach (double offset in sampleOffsets)
                {
                    analyses.Add(AnalyzeOuterAtAcross(
                        minAlong,
                        maxAlong,
                        stripMin + offset,
                        d,
                        across,
                        outer.Points));
                }

                // Every strip rectangle spans the zone's full along range; only the across limits
                // differ between strips.
                List<UV> rectangle = BuildProjectedRectangle(minAlong,
                                                            maxAlong,
                                                            stripMin,
                                                            stripMax,
                                                            d,
                                                            across);

                // A strip is fully inside or fully outside only when all three sample lines agree;
                // one disagreeing line sends it to the mixed-geometry branch.
                if (analyses.All(x => x.IsSupported && x.Kind == StripLineKind.FullyInside))
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = rectangle,
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        OuterEdgeAction = A101OuterEdgeStripAction.Reinforce,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        Diagnostic = "test11/inside"
                    });
                    straightCount++;
                    continue;
                }

                if (analyses.All(x => x.IsSupported && x.Kind == StripLineKind.FullyOutside))
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = rectangle,
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        OuterEdgeAction = A101OuterEdgeStripAction.IgnoreOutside,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        Diagnostic = "test11/outside"
                    });
                    outsideCount++;
                    continue;
                }

                string localReason = null;
                // A bent strip needs all three lines to show exactly one supported in/out
                // transition.
                bool hasExit = analyses.All(x => x.IsSupported && x.Kind == StripLineKind.SingleLongitudinalExit);

                if (hasExit)
                {
                    // All three lines must exit toward the same end. A strip whose lines exit at
                    // different ends becomes a local failure rather than aborting the method.
                    A101OuterEdgeSide side = analyses[0].Side;
                    if (side == A101OuterEdgeSide.None ||
                        analyses.Any(x => x.Side != side))
                    {
                        localReason = "внутри полосы наружный контур выходит к разным продольным концам";
                    }
                    else
                    {
                        // The edge may move at most 35 mm along between the three sample lines; a
                        // larger spread means a slanted or stepped edge inside one strip.
                        double minEdge = analyses.Min(x => x.EdgeAlongFt);
                        double maxEdge = analyses.Max(x => x.EdgeAlongFt);
                        if (maxEdge - minEdge > MmToFt(35.0))
                        {
                            localReason = "положение края меняется на " +
                                FtToMmLocal(maxEdge - minEdge).ToString("F0") +
                                " мм внутри одной полосы";
                        }
                        else
                        {
                            // The strip's edge is the median of the three crossings, so one
                            // outlying line does not move it. Example: crossings at 2400, 2410 and
                            // 2430 mm give 2410 mm.
                            double edgeAlong = Median(analyses.Select(x => x.EdgeAlongFt));
                            double center = 0.5 * (stripMin + stripMax);
                            double insideEnd = side == A101OuterEdgeSide.PositiveEnd ? minAlong : maxAlong;
                            double inside = Math.Abs(edgeAlong - insideEnd);
                            double outside = (maxAlong - minAlong) - inside;
                            // These are the same limits as the single-end check: at least 150 mm
                            // inside and more than 1 mm overhang, measured against the zone's full
                            // along range.
                            if (inside < MmToFt(150.0))
                            {
                                localReason = "длинная ветвь 1201 меньше 150 мм";
                            }
                            else if (outside <= MmToFt(1.0))
                            {
                                localReason = "выход за край меньше 1 мм";
                            }
                            else
                            {
                                // The conflict points lie on the strip's own across centre line
                                // rather than the zone's, and the recorded angle is the largest of
                                // the three samples.
                                UV edgePoint = ComposePoint(edgeAlong, center, d, across);
                                UV insidePoint = ComposePoint(0.5 * (insideEnd + edgeAlong), center, d, across);
                                A101OuterEdgeConflictInfo conflict = new A101OuterEdgeConflictInfo
                                {
                                    Side = side,
                                    EdgeAlongFt = edgeAlong,
                                    InsideEndAlongFt = insideEnd,
                                    InsideSpanFt = inside,
                                    OutsideOverhangFt = outside,
                                    OriginalMinAlongFt = minAlong,
                                    OriginalMaxAlongFt = maxAlong,
                                    CenterAcrossFt = center,
                                    EdgeAngleToAcrossDeg = analyses.Max(x => x.EdgeAngleToAcrossDeg),
                                    EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation),
                                    InsideCenterPoint = new XYZ(insidePoint.U, insidePoint.V, faceElevation)
                                };

                                raw.Add(new A101OuterEdgeStripPlan
                                {
                                    Polygon = rectangle,
                                    FamilyKind = A101RebarFamilyKind.Bent1201,
                                    OuterEdgeAction = A101OuterEdgeStripAction.Reinforce,
                                    OuterEdgeConflict = conflict,
                                    MinAcrossFt = stripMin,
                                    MaxAcrossFt = stripMax,
                                    Diagnostic = "test11/1201:" + side +
                                        "; edge=" + FtToMmLocal(edgeAlong).ToString("F0") + "mm"
                                });
                                straightCount++;
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    // The mixed branch only counts sample kinds for the reason text. A line is
                    // unsupported when AnalyzeOuterAtAcross found several transitions, or a
                    // partial in/out pattern without any.
                    int unsupportedCount = analyses.Count(x => !x.IsSupported || x.Kind == StripLineKind.Unsupported);
                    int insideCount = analyses.Count(x => x.IsSupported && x.Kind == StripLineKind.FullyInside);
                    int outsideStripCount = analyses.Count(x => x.IsSupported && x.Kind == StripLineKind.FullyOutside);
                    int exitCount = analyses.Count(x => x.IsSupported && x.Kind == StripLineKind.SingleLongitudinalExit);
                    localReason = "смешанная геометрия внутри полосы (inside=" +
                        insideCount + "; outside=" + outsideStripCount +
                        "; bent=" + exitCount + "; unsupported=" + unsupportedCount + ")";
                }

                // Unresolved strips narrower than the user minimum become IgnoreNarrowResidual,
                // and wider ones become LocalizedFailure with the reason for the caller. Both keep
                // the straight family tag and the full rectangle.
                if (stripWidth < targetMinimum)
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = rectangle,
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        OuterEdgeAction = A101OuterEdgeStripAction.IgnoreNarrowResidual,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        Diagnostic = "test11/ignore-narrow: " + localReason
                    });
                    narrowCount++;
                }
                else
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = rectangle,
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        OuterEdgeAction = A101OuterEdgeStripAction.LocalizedFailure,
                        LocalFailureReason = "test11/edge-local: " + localReason,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        Diagnostic = "test11/local-red: " + localReason
                    });
                    localCount++;
                }
            }

            if (raw.Count == 0)
            {
                failureText = "test11/edge: анализ не дал ни одной полосы.";
                return false;
            }

            // Strips are walked in across order, and each one merges into the last merged plan
            // when compatible. Raw plans are cloned first because merging rewrites the kept plan's
            // width, polygon and conflict.
            List<A101OuterEdgeStripPlan> merged = new List<A101OuterEdgeStripPlan>();
            foreach (A101OuterEdgeStripPlan current in raw.OrderBy(x => x.MinAcrossFt))
            {
                if (merged.Count == 0)
                {
                    merged.Add(CloneStripPlan(current));
                    continue;
                }

                A101OuterEdgeStripPlan previous = merged[merged.Count - 1];
                // Neighbours must touch within 5 mm and share the same action. Reinforce strips
                // must also share the family, and bent ones the side plus an edge position within
                // 25 mm. Localized failures must have exactly the same reason text.
                bool compatibleGap = Math.Abs(previous.MaxAcrossFt - current.MinAcrossFt) <= MmToFt(5.0);
                bool sameAction = previous.OuterEdgeAction == current.OuterEdgeAction;
                bool compatible = compatibleGap && sameAction;
                if (compatible && current.OuterEdgeAction == A101OuterEdgeStripAction.Reinforce)
                {
                    compatible = previous.FamilyKind == current.FamilyKind;
                    if (compatible && current.FamilyKind == A101RebarFamilyKind.Bent1201)
                    {
                        compatible = previous.OuterEdgeConflict != null &&
                                     current.OuterEdgeConflict != null &&
                                     previous.OuterEdgeConflict.Side == current.OuterEdgeConflict.Side &&
                                     Math.Abs(previous.OuterEdgeConflict.EdgeAlongFt -
                                              current.OuterEdgeConflict.EdgeAlongFt) <= MmToFt(25.0);
                    }
                }
                else if (compatible && current.OuterEdgeAction == A101OuterEdgeStripAction.LocalizedFailure)
                {
                    compatible = string.Equals(previous.LocalFailureReason,
                                               current.LocalFailureReason,
                                               StringComparison.Ordinal);
                }

                if (compatible)
                {
                    // A merged plan keeps its lower side, takes the current strip's upper side and
                    // rebuilds its rectangle over the full along range.
                    previous.MaxAcrossFt = current.MaxAcrossFt;
                    previous.Polygon = BuildProjectedRectangle(minAlong,
                                                               maxAlong,
                                                               previous.MinAcrossFt,
                                                               previous.MaxAcrossFt,
                                                               d,
                                                               across);
                    if (previous.OuterEdgeAction == A101OuterEdgeStripAction.Reinforce &&
                        previous.FamilyKind == A101RebarFamilyKind.Bent1201)
                    {
                        double center = 0.5 * (previous.MinAcrossFt + previous.MaxAcrossFt);
                        // For bent plans the edge becomes the mean of the kept and current edge
                        // positions, and the inside span, overhang and plan points are recomputed
                        // from it. Because the kept value may already be a mean, strips at 2400,
                        // 2400 and 2420 mm end at 2410 mm rather than the three-way mean of about
                        // 2406.7 mm.
                        double edgeAlong = 0.5 * (previous.OuterEdgeConflict.EdgeAlongFt +
                                                  current.OuterEdgeConflict.EdgeAlongFt);
                        double insideEnd = previous.OuterEdgeConflict.Side == A101OuterEdgeSide.PositiveEnd
                            ? minAlong
                            : maxAlong;
                        double inside = Math.Abs(edgeAlong - insideEnd);
                        UV edgePoint = ComposePoint(edgeAlong, center, d, across);
                        UV insidePoint = ComposePoint(0.5 * (insideEnd + edgeAlong), center, d, across);
                        previous.OuterEdgeConflict.EdgeAlongFt = edgeAlong;
                        previous.OuterEdgeConflict.CenterAcrossFt = center;
                        previous.OuterEdgeConflict.InsideSpanFt = inside;
                        previous.OuterEdgeConflict.OutsideOverhangFt = (maxAlong - minAlong) - inside;
                        previous.OuterEdgeConflict.EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation);
                        previous.OuterEdgeConflict.InsideCenterPoint =
                            new XYZ(insidePoint.U, insidePoint.V, faceElevation);
                    }
                }
                else
                {
                    merged.Add(CloneStripPlan(current));
                }
            }

            // plans is assigned before the final check so that the check can clear it; on success
            // the merged list is returned as is.
            plans = merged;
            int reinforceCount = merged.Count(x => x.OuterEdgeAction == A101OuterEdgeStripAction.Reinforce);
            int ignoredOutsideCount = merged.Count(x => x.OuterEdgeAction == A101OuterEdgeStripAction.IgnoreOutside);
            int ignoredNarrowCount = merged.Count(x => x.OuterEdgeAction == A101OuterEdgeStripAction.IgnoreNarrowResidual);
            int redCount = merged.Count(x => x.OuterEdgeAction == A101OuterEdgeStripAction.LocalizedFailure);
            // If the only result is one localized failure spanning the whole zone width within 5
            // mm, nothing was recovered. The method then fails with that strip's reason and
            // empties plans.
            if (reinforceCount == 0 && ignoredOutsideCount == 0 && ignoredNarrowCount == 0 &&
                redCount == 1 && Math.Abs(merged[0].MaxAcrossFt - merged[0].MinAcrossFt - span) <= MmToFt(5.0))
            {
                failureText = merged[0].LocalFailureReason ?? "test11/edge: вся зона остаётся неоднозначной.";
                plans.Clear();
                return false;
            }

            // On success failureText carries a summary of part counts instead of an error.
            failureText = "test11 recovered: parts=" + merged.Count +
                          "; reinforce=" + reinforceCount +
                          "; outsideIgnored=" + ignoredOutsideCount +
                          "; narrowIgnored=" + ignoredNarrowCount +
                          "; localRed=" + redCount;
            return true;
        }

        /// <summary>
        /// Stricter strip split for a zone whose outer edge steps across the width, so some strips
        /// exit the slab and others stay inside. Each of these aborts the whole call: an
        /// unsupported sample, a kind change within a strip, a fully outside strip, differing exit
        /// ends, an edge moving over 35 mm in a strip, edge tilt over 7.5° or a too-short branch.
        /// It succeeds only with at least two merged plans, at least one of them bent, and all bent
        /// strips exiting at the same end.
        /// </summary>
        public static bool TryBuildSteppedOuterEdgeStripRecovery(
            IList<UV> polygon,
            XYZ barDirection,
            SlabPlacementContext slab,
            double faceElevation,
            out List<A101OuterEdgeStripPlan> plans,
            out string failureText)
        {
            plans = new List<A101OuterEdgeStripPlan>();
            failureText = string.Empty;

            if (polygon == null || polygon.Count < 3 || slab?.PlanarGeometry?.OuterLoops == null)
            {
                failureText = "Недостаточно геометрии для разбиения зоны по наружному краю.";
                return false;
            }

            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "Не определено направление стержней для разбиения зоны.";
                return false;
            }

            d = d.Normalize();
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();

            double minAlong = double.MaxValue;
            double maxAlong = double.MinValue;
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                double aside = p.U * across.X + p.V * across.Y;
                minAlong = Math.Min(minAlong, along);
                maxAlong = Math.Max(maxAlong, along);
                minAcross = Math.Min(minAcross, aside);
                maxAcross = Math.Max(maxAcross, aside);
            }

            // The minimum size is 50 mm along and 40 mm across.
            if (minAlong == double.MaxValue ||
                maxAlong - minAlong < MmToFt(50.0) ||
                maxAcross - minAcross < MmToFt(40.0))
            {
                failureText = "Недостаточный габарит зоны для ступенчатого разбиения.";
                return false;
            }

            double middleAlong = 0.5 * (minAlong + maxAlong);
            double middleAside = 0.5 * (minAcross + maxAcross);
            UV middlePoint = ComposePoint(middleAlong, middleAside, d, across);
            PlanarPolygonLoop outer = FindBestOuterLoopForZone(polygon,
                                                              middlePoint,
                                                              slab.PlanarGeometry.OuterLoops);
            if (outer?.Points == null || outer.Points.Count < 3)
            {
                failureText = "Не удалось определить наружный контур плиты для ступенчатого разбиения.";
                return false;
            }

            // Cuts come from contour vertices inside the along window and, below, from zone
            // vertices. No even grid is added, so only real geometry splits the zone. The margin
            // against the zone sides is 2 mm, and cuts within 5 mm of each other collapse.
            List<double> cuts = new List<double> { minAcross, maxAcross };
            double aboveFt = MmToFt(2.0);
            double alongWindow = Math.Max(MmToFt(500.0), 0.25 * (maxAlong - minAlong));
            foreach (UV p in outer.Points)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                if (along < minAlong - alongWindow || along > maxAlong + alongWindow)
                {
                    continue;
                }
                double aside = p.U * across.X + p.V * across.Y;
                if (aside > minAcross + aboveFt && aside < maxAcross - aboveFt)
                {
                    cuts.Add(aside);
                }
            }

            // Дополнительно используем вершины исходного контура зоны.
            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }

                double aside = p.U * across.X + p.V * across.Y;
                if (aside > minAcross + aboveFt && aside < maxAcross - aboveFt)
                {
                    cuts.Add(aside);
                }
            }

            cuts.Sort();
            double mergeGap = MmToFt(5.0);
            List<double> uniqueCuts = new List<double>();
            foreach (double value in cuts)
            {
                if (uniqueCuts.Count == 0 || Math.Abs(value - uniqueCuts[uniqueCuts.Count - 1]) > mergeGap)
                {
                    uniqueCuts.Add(value);
                }
            }

            // Three or more distinct cuts mean at least one interior cut; with only the two sides
            // there is no step to split at.
            if (uniqueCuts.Count < 3)
            {
                failureText = "Наружный край не образует поперечной ступени, пригодной для разбиения.";
                return false;
            }

            // More than 24 cuts would mean over 23 strips and are refused.
            if (uniqueCuts.Count > 24)
            {
                failureText = "Слишком сложный наружный контур для безопасного автоматического разбиения (>23 полос).";
                return false;
            }

            List<A101OuterEdgeStripPlan> raw = new List<A101OuterEdgeStripPlan>();
            A101OuterEdgeSide selectedSide = A101OuterEdgeSide.None;
            int bentCount = 0;
            int straightCount = 0;
            for (int i = 0; i < uniqueCuts.Count - 1; i++)
            {
                double stripMin = uniqueCuts[i];
                double stripMax = uniqueCuts[i + 1];
                double stripWidth = stripMax - stripMin;
                // Strips under 10 mm are skipped without a plan.
                if (stripWidth < MmToFt(10.0))
                {
                    continue;
                }

                // The three sample lines sit at 20%, 50% and 80% of the strip width.
                double[] samples = new double[]
                {
                    stripMin + stripWidth * 0.2,
                    stripMin + stripWidth * 0.5,
                    stripMin + stripWidth * 0.8
                };

                List<StripLineAnalysis> analyses = new List<StripLineAnalysis>();
                foreach (double sample in samples)
                {
                    StripLineAnalysis line = AnalyzeOuterAtAcross(
                        minAlong,
                        maxAlong,
                        sample,
                        d,
                        across,
                        outer.Points);
                    analyses.Add(line);
                }

                // Any unsupported line aborts the whole split, not just the strip.
                if (analyses.Any(x => !x.IsSupported))
                {
                    failureText = "Ступенчатое разбиение: полоса " + (i + 1) +
                                  " содержит неоднозначный/двусторонний выход.";
                    return false;
                }

                // Every strip must be entirely inside or entirely single-exit; a strip that is
                // fully outside or mixed aborts the call.
                bool allInside = analyses.All(x => x.Kind == StripLineKind.FullyInside);
                bool allExit = analyses.All(x => x.Kind == StripLineKind.SingleLongitudinalExit);
                if (!allInside && !allExit)
                {
                    failureText = "Ступенчатое разбиение: тип пересечения меняется внутри полосы " + (i + 1) + ".";
                    return false;
                }

                List<UV> rectangle = BuildProjectedRectangle(minAlong,
                                                            maxAlong,
                                                            stripMin,
                                                            stripMax,
                                                            d,
                                                            across);

                // Inside strips become straight plans, and OuterEdgeAction is left at its default
                // here.
                if (allInside)
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = rectangle,
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        Diagnostic = "inside"
                    });
                    straightCount++;
                    continue;
                }

                A101OuterEdgeSide side = analyses[0].Side;
                if (side == A101OuterEdgeSide.None || analyses.Any(x => x.Side != side))
                {
                    failureText = "Ступенчатое разбиение: разные продольные концы в полосе " + (i + 1) + ".";
                    return false;
                }

                // The first bent strip fixes the exit end for the whole zone, and every later bent
                // strip must match it.
                if (selectedSide == A101OuterEdgeSide.None)
                {
                    selectedSide = side;
                }
                else if (selectedSide != side)
                {
                    failureText = "Зона требует загиба сразу с двух продольных концов; одно семейство 1201 этого не описывает.";
                    return false;
                }

                double minEdge = analyses.Min(x => x.EdgeAlongFt);
                double maxEdge = analyses.Max(x => x.EdgeAlongFt);
                if (maxEdge - minEdge > MmToFt(35.0))
                {
                    failureText = "Ступенчатое разбиение: край внутри полосы " + (i + 1) +
                                  " меняет положение более чем на 35 мм.";
                    return false;
                }

                if (analyses.Any(x => x.EdgeAngleToAcrossDeg > 7.5))
                {
                    double maxAngle = analyses.Max(x => x.EdgeAngleToAcrossDeg);
                    failureText = "Ступенчатое разбиение: наружный край имеет угол " +
                                  maxAngle.ToString("F1") + "°; мод_Угол Грани остаётся 0°.";
                    return false;
                }

                // The median edge and the 150 mm and 1 mm branch limits work as in the adaptive
                // variant.
                double edgeAlong = Median(analyses.Select(x => x.EdgeAlongFt));
                double center = 0.5 * (stripMin + stripMax);
                double insideEnd = side == A101OuterEdgeSide.PositiveEnd ? minAlong : maxAlong;
                double inside = Math.Abs(edgeAlong - insideEnd);
                double outside = (maxAlong - minAlong) - inside;
                if (inside < MmToFt(150.0) || outside <= MmToFt(1.0))
                {
                    failureText = "Ступенчатое разбиение: полоса " + (i + 1) +
                                  " не имеет достаточной продольной ветви 1201.";
                    return false;
                }

                UV edgePoint = ComposePoint(edgeAlong, center, d, across);
                UV insidePoint = ComposePoint(0.5 * (insideEnd + edgeAlong), center, d, across);
                A101OuterEdgeConflictInfo conflict = new A101OuterEdgeConflictInfo
                {
                    Side = side,
                    EdgeAlongFt = edgeAlong,
                    InsideEndAlongFt = insideEnd,
                    InsideSpanFt = inside,
                    OutsideOverhangFt = outside,
                    OriginalMinAlongFt = minAlong,
                    OriginalMaxAlongFt = maxAlong,
                    CenterAcrossFt = center,
                    EdgeAngleToAcrossDeg = analyses.Max(x => x.EdgeAngleToAcrossDeg),
                    EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation),
                    InsideCenterPoint = new XYZ(insidePoint.U, insidePoint.V, faceElevation)
                };

                raw.Add(new A101OuterEdgeStripPlan
                {
                    Polygon = rectangle,
                    FamilyKind = A101RebarFamilyKind.Bent1201,
                    OuterEdgeConflict = conflict,
                    MinAcrossFt = stripMin,
                    MaxAcrossFt = stripMax,
                    Diagnostic = "1201:" + side + "; edge=" + FtToMmLocal(edgeAlong).ToString("F0") + "mm"
                });
                bentCount++;
            }

            // At least two strips with one bent among them are required, so a zone that yields a
            // single strip or only straight strips is refused.
            if (raw.Count < 2 || bentCount == 0)
            {
                failureText = "Разбиение не дало сочетания нескольких безопасных полос с 1201.";
                return false;
            }

            // Merging works as in the adaptive variant but allows a 6 mm gap. It compares only the
            // family, plus side and 25 mm edge agreement for bent plans; plans built in this
            // method leave OuterEdgeAction at its default.
            List<A101OuterEdgeStripPlan> merged = new List<A101OuterEdgeStripPlan>();
            foreach (A101OuterEdgeStripPlan current in raw.OrderBy(x => x.MinAcrossFt))
            {
                if (merged.Count == 0)
                {
                    merged.Add(CloneStripPlan(current));
                    continue;
                }

                A101OuterEdgeStripPlan previous = merged[merged.Count - 1];
                bool compatibleGap = Math.Abs(previous.MaxAcrossFt - current.MinAcrossFt) <= MmToFt(6.0);
                bool sameFamily = previous.FamilyKind == current.FamilyKind;
                bool sameBentSide = sameFamily &&
                                    (previous.FamilyKind != A101RebarFamilyKind.Bent1201 ||
                                     (previous.OuterEdgeConflict != null &&
                                      current.OuterEdgeConflict != null &&
                                      previous.OuterEdgeConflict.Side == current.OuterEdgeConflict.Side &&
                                      Math.Abs(previous.OuterEdgeConflict.EdgeAlongFt -
                                               current.OuterEdgeConflict.EdgeAlongFt) <= MmToFt(25.0)));

                if (!compatibleGap || !sameBentSide)
                {
                    merged.Add(CloneStripPlan(current));
                    continue;
                }

                previous.MaxAcrossFt = current.MaxAcrossFt;
                previous.Polygon = BuildProjectedRectangle(minAlong,
                                                           maxAlong,
                                                           previous.MinAcrossFt,
                                                           previous.MaxAcrossFt,
                                                           d,
                                                           across);
                // Bent merges recompute the edge as the mean of the kept and current positions and
                // rebuild the derived spans and points from it.
                if (previous.FamilyKind == A101RebarFamilyKind.Bent1201)
                {
                    double center = 0.5 * (previous.MinAcrossFt + previous.MaxAcrossFt);
                    double edgeAlong = 0.5 * (previous.OuterEdgeConflict.EdgeAlongFt +
                                              current.OuterEdgeConflict.EdgeAlongFt);
                    double insideEnd = previous.OuterEdgeConflict.Side == A101OuterEdgeSide.PositiveEnd
                        ? minAlong
                        : maxAlong;
                    double inside = Math.Abs(edgeAlong - insideEnd);
                    UV edgePoint = ComposePoint(edgeAlong, center, d, across);
                    UV insidePoint = ComposePoint(0.5 * (insideEnd + edgeAlong), center, d, across);
                    previous.OuterEdgeConflict.EdgeAlongFt = edgeAlong;
                    previous.OuterEdgeConflict.CenterAcrossFt = center;
                    previous.OuterEdgeConflict.InsideSpanFt = inside;
                    previous.OuterEdgeConflict.OutsideOverhangFt = (maxAlong - minAlong) - inside;
                    previous.OuterEdgeConflict.EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation);
                    previous.OuterEdgeConflict.InsideCenterPoint =
                        new XYZ(insidePoint.U, insidePoint.V, faceElevation);
                }
            }

            // If merging collapsed everything into one plan, the split produced no separate strips
            // and the method fails.
            if (merged.Count < 2)
            {
                failureText = "После объединения полос геометрия свелась к одному элементу; используется обычный классификатор края.";
                return false;
            }

            plans = merged;
            failureText = "recovered: parts=" + merged.Count +
                          "; straight=" + merged.Count(x => x.FamilyKind == A101RebarFamilyKind.Straight1001) +
                          "; bent=" + merged.Count(x => x.FamilyKind == A101RebarFamilyKind.Bent1201);
            return true;
        }

        /// <summary>
        /// Result of sampling one along line against the outer contour. Unsupported means several
        /// transitions or a partial in/out pattern. FullyInside and FullyOutside mean no transition
        /// and every probe agreeing. SingleLongitudinalExit means exactly one in/out transition.
        /// </summary>
        private enum StripLineKind
        {
            Unsupported = 0,
            FullyInside = 1,
            SingleLongitudinalExit = 2,
            FullyOutside = 3
        }

        /// <summary>
        /// Per-line result. Side and EdgeAlongFt are meaningful only for SingleLongitudinalExit,
        /// and EdgeAngleToAcrossDeg is the crossed edge's angle to the across axis.
        /// </summary>
        private sealed class StripLineAnalysis
        {
            public bool IsSupported { get; set; }
            public StripLineKind Kind { get; set; }
            public A101OuterEdgeSide Side { get; set; }
            public double EdgeAlongFt { get; set; }
            public double EdgeAngleToAcrossDeg { get; set; }
        }

        /// <summary>
        /// Samples the line at across coordinate sampleAcross from minAlong to maxAlong against the
        /// outer loop. Each crossing is tested with probes a short step to either side, and only
        /// crossings where the in/out state flips count. No flipping crossing leads to a five-point
        /// in/out test; exactly one gives SingleLongitudinalExit with side, edge position and
        /// angle; more than one is unsupported.
        /// </summary>
        private static StripLineAnalysis AnalyzeOuterAtAcross(
            double minAlong,
            double maxAlong,
            double sampleAcross,
            XYZ d,
            XYZ across,
            IList<UV> outer)
        {
            UV minEnd = ComposePoint(minAlong, sampleAcross, d, across);
            UV maxEnd = ComposePoint(maxAlong, sampleAcross, d, across);
            // The probe is the same 1% of zone length clamped to 2..20 mm as in the single-end
            // check.
            double probe = Math.Min(MmToFt(20.0), Math.Max(MmToFt(2.0), (maxAlong - minAlong) * 0.01));
            List<EdgeIntersectionCandidate> hits = CollectCenterLineIntersections(
                minEnd,
                maxEnd,
                minAlong,
                maxAlong,
                d,
                outer);

            List<Tuple<A101OuterEdgeSide, EdgeIntersectionCandidate, double>> validHits =
                new List<Tuple<A101OuterEdgeSide, EdgeIntersectionCandidate, double>>();
            foreach (EdgeIntersectionCandidate hit in hits)
            {
                // Probes are clamped to the zone's along range, so a crossing at a zone end is
                // probed from the end itself.
                double leftPos = Math.Max(minAlong, hit.AlongFt - probe);
                double rightPos = Math.Min(maxAlong, hit.AlongFt + probe);
                UV leftInside = ComposePoint(leftPos, sampleAcross, d, across);
                UV rightInside = ComposePoint(rightPos, sampleAcross, d, across);
                bool leftInOuter = IsPointInsideOrOnBoundary(leftInside, outer);
                bool rightInOuter = IsPointInsideOrOnBoundary(rightInside, outer);
                // Equal states mean the line touched the contour without passing through, for
                // example at a vertex, so the hit is ignored.
                if (leftInOuter == rightInOuter)
                {
                    continue;
                }

                // Inside before and outside after the crossing means the line leaves the slab
                // toward increasing along, which is PositiveEnd; the reverse is NegativeEnd.
                A101OuterEdgeSide side = leftInOuter && !rightInOuter
                    ? A101OuterEdgeSide.PositiveEnd
                    : A101OuterEdgeSide.NegativeEnd;
                XYZ edgeDir = new XYZ(hit.EdgeB.U - hit.EdgeA.U, hit.EdgeB.V - hit.EdgeA.V, 0.0);
                // A degenerate crossed edge keeps 90°, which exceeds the 7.5° limit of the stepped
                // check, so it cannot pass there as a square edge.
                double edgeAngle = 90.0;
                if (edgeDir.GetLength() > 1e-9)
                {
                    edgeDir = edgeDir.Normalize();
                    double cross = Math.Abs(edgeDir.X * across.X + edgeDir.Y * across.Y);
                    cross = Math.Max(-1.0, Math.Min(1.0, cross));
                    edgeAngle = Math.Acos(cross) * 180.0 / Math.PI;
                }
                validHits.Add(Tuple.Create(side, hit, edgeAngle));
            }

            if (validHits.Count == 0)
            {
                // Without a flipping crossing, the line is probed at 1%, 10%, 50%, 90% and 99% of
                // its length. All five inside or all five outside classify it, and anything else
                // is unsupported. The ends themselves are not probed.
                double span = maxAlong - minAlong;
                UV left = ComposePoint(minAlong + 0.01 * span, sampleAcross, d, across);
                UV nearLeft = ComposePoint(minAlong + 0.10 * span, sampleAcross, d, across);
                UV middle = ComposePoint(minAlong + 0.50 * span, sampleAcross, d, across);
                UV nearRight = ComposePoint(minAlong + 0.90 * span, sampleAcross, d, across);
                UV right = ComposePoint(minAlong + 0.99 * span, sampleAcross, d, across);
                bool left0 = IsPointInsideOrOnBoundary(left, outer);
                bool left10 = IsPointInsideOrOnBoundary(nearLeft, outer);
                bool mid = IsPointInsideOrOnBoundary(middle, outer);
                bool right10 = IsPointInsideOrOnBoundary(nearRight, outer);
                bool right0 = IsPointInsideOrOnBoundary(right, outer);
                bool allInside = left0 && left10 && mid && right10 && right0;
                bool allOutside = !left0 && !left10 && !mid && !right10 && !right0;
                return new StripLineAnalysis
                {
                    IsSupported = allInside || allOutside,
                    Kind = allInside
                        ? StripLineKind.FullyInside
                        : (allOutside ? StripLineKind.FullyOutside : StripLineKind.Unsupported),
                    Side = A101OuterEdgeSide.None
                };
            }

            // Several flipping crossings mean the line leaves and re-enters the slab, so the line
            // is reported as unsupported.
            if (validHits.Count != 1)
            {
                return new StripLineAnalysis
                {
                    IsSupported = false,
                    Kind = StripLineKind.Unsupported,
                    Side = A101OuterEdgeSide.None
                };
            }

            Tuple<A101OuterEdgeSide, EdgeIntersectionCandidate, double> solo = validHits[0];
            return new StripLineAnalysis
            {
                IsSupported = true,
                Kind = StripLineKind.SingleLongitudinalExit,
                Side = solo.Item1,
                EdgeAlongFt = solo.Item2.AlongFt,
                EdgeAngleToAcrossDeg = solo.Item3
            };
        }

        /// <summary>
        /// Builds the frame rectangle as four UV corners in the order (minAlong, minAcross),
        /// (maxAlong, minAcross), (maxAlong, maxAcross), (minAlong, maxAcross). With d = (1, 0),
        /// across = (0, -1), along 0..10 and across -4..0, the corners are (0, 4), (10, 4), (10,
        /// 0), (0, 0).
        /// </summary>
        private static List<UV> BuildProjectedRectangle(double minAlong,
                                                        double maxAlong,
                                                        double minAcross,
                                                        double maxAcross,
                                                        XYZ d,
                                                        XYZ across)
        {
            return new List<UV>
            {
                ComposePoint(minAlong, minAcross, d, across),
                ComposePoint(maxAlong, minAcross, d, across),
                ComposePoint(maxAlong, maxAcross, d, across),
                ComposePoint(minAlong, maxAcross, d, across)
            };
        }

        /// <summary>
        /// Copies a strip plan with a new conflict object and a new polygon list, so the merge
        /// steps can widen the copy and rewrite its conflict without touching the raw plan. The UV
        /// objects in the new list are the same instances as in the source.
        /// </summary>
        private static A101OuterEdgeStripPlan CloneStripPlan(A101OuterEdgeStripPlan source)
        {
            A101OuterEdgeConflictInfo conflict = null;
            if (source.OuterEdgeConflict != null)
            {
                conflict = new A101OuterEdgeConflictInfo
                {
                    Side = source.OuterEdgeConflict.Side,
                    EdgePoint = source.OuterEdgeConflict.EdgePoint,
                    InsideCenterPoint = source.OuterEdgeConflict.InsideCenterPoint,
                    EdgeAlongFt = source.OuterEdgeConflict.EdgeAlongFt,
                    InsideEndAlongFt = source.OuterEdgeConflict.InsideEndAlongFt,
                    InsideSpanFt = source.OuterEdgeConflict.InsideSpanFt,
                    OutsideOverhangFt = source.OuterEdgeConflict.OutsideOverhangFt,
                    OriginalMinAlongFt = source.OuterEdgeConflict.OriginalMinAlongFt,
                    OriginalMaxAlongFt = source.OuterEdgeConflict.OriginalMaxAlongFt,
                    CenterAcrossFt = source.OuterEdgeConflict.CenterAcrossFt,
                    EdgeAngleToAcrossDeg = source.OuterEdgeConflict.EdgeAngleToAcrossDeg
                };
            }

            return new A101OuterEdgeStripPlan
            {
                Polygon = source.Polygon != null ? new List<UV>(source.Polygon) : new List<UV>(),
                FamilyKind = source.FamilyKind,
                OuterEdgeConflict = conflict,
                MinAcrossFt = source.MinAcrossFt,
                MaxAcrossFt = source.MaxAcrossFt,
                Diagnostic = source.Diagnostic,
                OuterEdgeAction = source.OuterEdgeAction,
                LocalFailureReason = source.LocalFailureReason,
                SourceBarLengthFt = source.SourceBarLengthFt,
                SourceKind = source.SourceKind
            };
        }

        /// <summary>
        /// Sorts the values and returns the middle one, or the mean of the two middle ones for an
        /// even count. Example: {2400, 2430, 2410} gives 2410, and {1, 2, 3, 5} gives 2.5. An empty
        /// sequence returns 0.
        /// </summary>
        private static double Median(IEnumerable<double> values)
        {
            List<double> arr = values.OrderBy(x => x).ToList();
            if (arr.Count == 0)
            {
                return 0.0;
            }
            int middle = arr.Count / 2;
            return arr.Count % 2 == 1 ? arr[middle] : 0.5 * (arr[middle - 1] + arr[middle]);
        }

        /// <summary>
        /// Converts feet to millimetres at exactly 304.8 mm per foot; here it only formats message
        /// and diagnostic text.
        /// </summary>
        private static double FtToMmLocal(double ft)
        {
            return ft * 304.8;
        }
        /// <summary>
        /// Intersects the segment p0–p1 with every edge of a closed loop and returns the crossings'
        /// along positions, sorted and deduplicated within 1 mm. The along position is interpolated
        /// between minAlong and maxAlong by the segment parameter. Callers must therefore pass p0
        /// and p1 at those along coordinates on one line of constant across, as every caller here
        /// does.
        /// </summary>
        private static List<EdgeIntersectionCandidate> CollectCenterLineIntersections(
            UV p0,
            UV p1,
            double minAlong,
            double maxAlong,
            XYZ d,
            IList<UV> outer)
        {
            List<EdgeIntersectionCandidate> hits = new List<EdgeIntersectionCandidate>();
            // r = p1 − p0 is the sampled segment's direction vector; its length equals maxAlong −
            // minAlong.
            double r2u = p1.U - p0.U;
            double r2v = p1.V - p0.V;

            for (int i = 0; i < outer.Count; i++)
            {
                UV a = outer[i];
                UV b = outer[(i + 1) % outer.Count];
                double sxx = b.U - a.U;
                double sxv = b.V - a.V;
                // Edges parallel to the segment give a zero cross product and are skipped. A
                // contour edge lying along the sampled line therefore yields no hit of its own,
                // though its endpoints can still be hit through the neighbouring edges.
                double cross = Cross2(r2u, r2v, sxx, sxv);
                if (Math.Abs(cross) < 1e-12)
                {
                    continue;
                }

                double qmpx = a.U - p0.U;
                double qmpv = a.V - p0.V;
                // Parametric segment intersection: t is the position along p0–p1 and u the
                // position along the edge a–b, each running from 0 at the start to 1 at the end.
                double t = Cross2(qmpx, qmpv, sxx, sxv) / cross;
                double u = Cross2(qmpx, qmpv, r2u, r2v) / cross;
                // A tolerance of 1e-6 on both parameters keeps crossings exactly at a segment or
                // edge end, such as a contour vertex on the line.
                if (t < -1e-6 || t > 1.0 + 1e-6 || u < -1e-6 || u > 1.0 + 1e-6)
                {
                    continue;
                }

                // t is clamped back to 0..1 before mapping, so a hit just beyond an end lands on
                // that end. Example: along range 0..10 ft and t = 0.8 give AlongFt = 8 ft.
                t = Math.Max(0.0, Math.Min(1.0, t));
                double along = minAlong + t * (maxAlong - minAlong);
                EdgeIntersectionCandidate candidate = new EdgeIntersectionCandidate
                {
                    AlongFt = along,
                    EdgeA = a,
                    EdgeB = b
                };
                hits.Add(candidate);
            }

            // After sorting, a hit is kept only when it lies more than 1 mm from the last kept
            // one. A line passing through a contour vertex meets both adjoining edges there and
            // yields one hit, the first in sorted order.
            return hits
                .OrderBy(x => x.AlongFt)
                .Aggregate(new List<EdgeIntersectionCandidate>(), (acc, x) =>
                {
                    if (acc.Count == 0 || Math.Abs(acc[acc.Count - 1].AlongFt - x.AlongFt) > MmToFt(1.0))
                    {
                        acc.Add(x);
                    }
                    return acc;
                });
        }

        /// <summary>
        /// Chooses the outer loop to analyse a zone against. The first loop containing the zone
        /// centre wins; otherwise the loop containing the most zone vertices wins, and a loop with
        /// no vertex inside that still crosses the zone counts as one. Ties keep the earlier loop,
        /// and null is returned when no loop contains a vertex or meets the zone.
        /// </summary>
        private static PlanarPolygonLoop FindBestOuterLoopForZone(
            IList<UV> polygon,
            UV zoneCenter,
            IList<PlanarPolygonLoop> outerLoops)
        {
            PlanarPolygonLoop direct = outerLoops
                .FirstOrDefault(x => x?.Points != null
                                     && x.Points.Count >= 3
                                     && IsPointInsideOrOnBoundary(zoneCenter, x.Points));
            if (direct != null)
            {
                return direct;
            }

            PlanarPolygonLoop best = null;
            int bestPointsInside = -1;
            foreach (PlanarPolygonLoop loop in outerLoops)
            {
                if (loop?.Points == null || loop.Points.Count < 3)
                {
                    continue;
                }

                // Null zone vertices are not counted.
                int count = polygon.Count(p => p != null && IsPointInsideOrOnBoundary(p, loop.Points));

                // Если ни одна вершина не попала внутрь, достаточно того,
                // что контур пересекает саму зону.
                if (count == 0 && PolygonsIntersect(polygon, loop.Points))
                {
                    count = 1;
                }

                if (count > bestPointsInside)
                {
                    bestPointsInside = count;
                    best = loop;
                }
            }

            return bestPointsInside > 0 ? best : null;
        }

        /// <summary>
        /// Maps frame coordinates back to plan as along·d + across·acrossDirection. It inverts the
        /// dot-product projection because the two axes are orthonormal. With d = (1, 0) and across
        /// = (0, -1), along 5 and across -2 give (5, 2).
        /// </summary>
        private static UV ComposePoint(double along, double across, XYZ d, XYZ acrossDirection)
        {
            return new UV(
                d.X * along + acrossDirection.X * across,
                d.Y * along + acrossDirection.Y * across);
        }

        /// <summary>
        /// Z component of the cross product of two plan vectors; it is positive when b turns
        /// counter-clockwise from a.
        /// </summary>
        private static double Cross2(double ax, double ay, double bx, double by)
        {
            return ax * by - ay * bx;
        }

        /// <summary>
        /// Converts millimetres to feet, the length unit of Revit's internal values: 304.8 mm is 1
        /// ft, and 150 mm is about 0.492 ft.
        /// </summary>
        private static double MmToFt(double mm) => mm / 304.8;

        /// <summary>
        /// Reports how much of the zone's area the slab's holes cover. Without holes it returns the
        /// default result, and with zero zone area it returns the default result with the zone area
        /// filled in. A non-convex zone is not measured. For a convex zone, each intersecting hole
        /// is clipped by the zone and the areas are summed, clamped to the zone area, with Percent
        /// as overlap over zone area.
        /// </summary>
        public static A101OpeningOverlapInfo CalculateSignificantHoleOverlap(
            IList<UV> polygon,
            SlabPlacementContext slab)
        {
            A101OpeningOverlapInfo result = new A101OpeningOverlapInfo();
            if (polygon == null || polygon.Count < 3 ||
                slab?.PlanarGeometry?.HoleLoops == null ||
                slab.PlanarGeometry.HoleLoops.Count == 0)
            {
                return result;
            }

            double zoneArea = GetPolygonAreaAbsLocal(polygon);
            result.ZoneAreaSqFt = zoneArea;
            if (zoneArea <= 1e-9)
            {
                return result;
            }

            if (!IsConvexPolygonLocal(polygon))
            {
                // Для ступенчатой/вогнутой зоны площадь пересечения не вычисляется:
                // любое пересечение считается полным.
                bool anyIntersectionForRecovery = IntersectsAnySignificantHole(polygon, slab);
                result.HasIntersection = anyIntersectionForRecovery;
                result.IntersectionAreaSqFt = anyIntersectionForRecovery ? zoneArea : 0.0;
                result.IntersectingHoleCount = anyIntersectionForRecovery ? 1 : 0;
                result.Percent = anyIntersectionForRecovery ? 100.0 : 0.0;
                return result;
            }

            // Holes whose bounds miss the zone's bounds are skipped before the exact test. Cached
            // bounds in slab.HoleBounds are used by index when that list is long enough; otherwise
            // they are computed from the hole's points.
            PlanarBounds2D zoneBounds = PlanarBounds2D.FromPoints(polygon);
            double overlap = 0.0;
            int intersectingHoleCount = 0;
            for (int i = 0; i < slab.PlanarGeometry.HoleLoops.Count; i++)
            {
                PlanarPolygonLoop hole = slab.PlanarGeometry.HoleLoops[i];
                if (hole?.Points == null || hole.Points.Count < 3)
                {
                    continue;
                }

                PlanarBounds2D holeBounds = i < slab.HoleBounds.Count
                    ? slab.HoleBounds[i]
                    : PlanarBounds2D.FromPoints(hole.Points);

                if (zoneBounds != null && holeBounds != null &&
                    !zoneBounds.Intersects(holeBounds, 1e-9))
                {
                    continue;
                }

                if (!PolygonsIntersect(polygon, hole.Points))
                {
                    continue;
                }

                intersectingHoleCount++;
                // The hole is the subject and the convex zone is the clip polygon; a non-convex
                // hole is triangulated inside that helper first.
                double area = CalculatePolygonIntersectionAreaWithConvexClipLocal(
                    hole.Points,
                    polygon);
                // NaN comes from a hole that could not be triangulated, and the result is then
                // reported as fully covered instead of an estimated area.
                if (double.IsNaN(area) || double.IsInfinity(area))
                {
                    result.HasIntersection = true;
                    result.IntersectionAreaSqFt = zoneArea;
                    result.IntersectingHoleCount = intersectingHoleCount;
                    result.Percent = 100.0;
                    return result;
                }

                overlap += area;
            }

            if (intersectingHoleCount == 0)
            {
                return result;
            }

            // Overlaps of several holes are summed and clamped to 0..zone area. Example: a 4 sq ft
            // zone with holes overlapping 0.6 and 0.4 sq ft gives 1 sq ft and Percent 25. A hole
            // that only touches the zone still counts in IntersectingHoleCount, but
            // HasIntersection stays false when the total area is at most 1e-8.
            overlap = Math.Min(zoneArea, Math.Max(0.0, overlap));
            result.HasIntersection = overlap > 1e-8;
            result.IntersectionAreaSqFt = overlap;
            result.IntersectingHoleCount = intersectingHoleCount;
            result.Percent = result.HasIntersection ? 100.0 * overlap / zoneArea : 0.0;
            return result;
        }

        /// <summary>
        /// A hole's bar-frame bounding box cut down to the zone's box; full-cut clustering and
        /// coverage use these limits.
        /// </summary>
        private sealed class ProjectedHoleInfo
        {
            public PlanarPolygonLoop Hole { get; set; }
            public double MinAlongFt { get; set; }
            public double MaxAlongFt { get; set; }
            public double MinAcrossFt { get; set; }
            public double MaxAcrossFt { get; set; }
        }

        /// <summary>
        /// Holes grouped because their along ranges overlap. The common along start and end are the
        /// intersection of the members' ranges and narrow as each hole joins.
        /// </summary>
        private sealed class FullCutHoleCluster
        {
            public List<ProjectedHoleInfo> Holes { get; } = new List<ProjectedHoleInfo>();
            public double CommonAlongStartFt { get; set; }
            public double CommonAlongEndFt { get; set; }
        }

        /// <summary>
        /// NotApplicable lets the per-strip opening split run next. Recovered and Rejected both end
        /// TryBuildOpeningStripRecovery with that outcome.
        /// </summary>
        private enum FullCutAttemptStatus
        {
            NotApplicable,
            Recovered,
            Rejected
        }

        /// <summary>
        /// Splits a zone around the slab holes it crosses into bent plans ending at hole faces,
        /// plus straight plans for clear strips. The zone must lie wholly inside the outer contour.
        /// It first tries a full-cut split where a cluster of holes spans most of the zone width.
        /// Otherwise it cuts the width at hole vertices, finds stable hole intervals along the bars
        /// strip by strip, and passes them to TryBuildBentPlansForIntervals. Any strip that cannot
        /// be handled fails the whole call.
        /// </summary>
        public static bool TryBuildOpeningStripRecovery(
            IList<UV> polygon,
            XYZ barDirection,
            SlabPlacementContext slab,
            double faceElevation,
            int faceCoverMm,
            int minimumAutoSubzoneWidthMm,
            double fullCutWidthPercent,
            int maxOpeningsAlongAutoStrip,
            out List<A101OuterEdgeStripPlan> plans,
            out A101OpeningRecoverySummary summary,
            out string failureText)
        {
            plans = new List<A101OuterEdgeStripPlan>();
            summary = new A101OpeningRecoverySummary();
            failureText = string.Empty;

            if (polygon == null || polygon.Count < 3 ||
                slab?.PlanarGeometry?.HoleLoops == null ||
                slab.PlanarGeometry.HoleLoops.Count == 0)
            {
                failureText = "test10/opening: недостаточно геометрии зоны/отверстий.";
                return false;
            }

            // A zone crossing the outer edge as well as a hole is refused, so only zones inside
            // the outer contour reach the hole analysis.
            if (!IsFullyInsideOuterBoundary(polygon, slab))
            {
                failureText = "test10/opening: зона одновременно пересекает отверстие и наружный край; комбинированный случай пока оставлен красным.";
                return false;
            }

            XYZ d = new XYZ(barDirection?.X ?? 0.0, barDirection?.Y ?? 0.0, 0.0);
            if (d.GetLength() < 1e-9)
            {
                failureText = "test10/opening: не определено направление стержней.";
                return false;
            }

            d = d.Normalize();
            XYZ across = new XYZ(d.Y, -d.X, 0.0).Normalize();
            double minAlong;
            double maxAlong;
            double minAcross;
            double maxAcross;
            // The frame is the same as in the other methods, and TryGetProjectedBounds also
            // rejects a zone with no extent in either direction.
            if (!TryGetProjectedBounds(polygon, d, across,
                                       out minAlong, out maxAlong, out minAcross, out maxAcross))
            {
                failureText = "test10/opening: не удалось вычислить локальные габариты зоны.";
                return false;
            }

            double length = maxAlong - minAlong;
            double width = maxAcross - minAcross;
            // The zone must be at least 150 mm along, the shortest allowed bent branch, and 20 mm
            // across.
            if (length < MmToFt(150.0) || width < MmToFt(20.0))
            {
                failureText = "test10/opening: зона слишком мала для автоматического обхода отверстия.";
                return false;
            }

            // Relevant holes pass the bounds prefilter and really intersect the zone; only these
            // feed the full-cut and strip analyses.
            List<PlanarPolygonLoop> relevantHoles = new List<PlanarPolygonLoop>();
            PlanarBounds2D zoneBounds = PlanarBounds2D.FromPoints(polygon);
            for (int i = 0; i < slab.PlanarGeometry.HoleLoops.Count; i++)
            {
                PlanarPolygonLoop hole = slab.PlanarGeometry.HoleLoops[i];
                if (hole?.Points == null || hole.Points.Count < 3)
                {
                    continue;
                }
                PlanarBounds2D holeBounds = i < slab.HoleBounds.Count
                    ? slab.HoleBounds[i]
                    : PlanarBounds2D.FromPoints(hole.Points);
                if (zoneBounds != null && holeBounds != null && !zoneBounds.Intersects(holeBounds, 1e-9))
                {
                    continue;
                }
                if (PolygonsIntersect(polygon, hole.Points))
                {
                    relevantHoles.Add(hole);
                }
            }

            if (relevantHoles.Count == 0)
            {
                failureText = "test10/opening: фактическое пересечение со значимым отверстием не найдено.";
                return false;
            }

            // B is the slab thickness less the cover at both faces. Example: top and bottom 200 mm
            // apart with 25 mm cover give 200 − 50 = 150 mm. A B of 10 mm or less is rejected.
            double maxBentBFt = System.Math.Abs(slab.TopElevation - slab.BottomElevation) -
                                2.0 * MmToFt(System.Math.Max(0, faceCoverMm));
            if (maxBentBFt <= MmToFt(10.0))
            {
                failureText = "test10/opening: некорректный габарит Б для 1201.";
                return false;
            }

            // The user settings are clamped: minimum strip width to at least 10 mm, full-cut
            // threshold to 0..100%, and openings per strip to 1..10.
            double autoMinWidthFt = MmToFt(System.Math.Max(10, minimumAutoSubzoneWidthMm));
            double fullCutThreshold = System.Math.Max(0.0, System.Math.Min(100.0, fullCutWidthPercent));
            int maxOpeningAlongCount = System.Math.Max(1, System.Math.Min(10, maxOpeningsAlongAutoStrip));

            List<A101OuterEdgeStripPlan> fullCutPlans;
            A101OpeningRecoverySummary fullCutSummary;
            string fullCutFailure;
            FullCutAttemptStatus fullCutStatus = TryBuildFullCutOpeningRecovery(
                polygon,
                relevantHoles,
                minAlong,
                maxAlong,
                minAcross,
                maxAcross,
                faceElevation,
                d,
                across,
                maxBentBFt,
                autoMinWidthFt,
                fullCutThreshold,
                out fullCutPlans,
                out fullCutSummary,
                out fullCutFailure);
            // The full-cut summary is copied whenever one was produced, so the caller sees the
            // full-cut figures whatever the attempt's outcome.
            if (fullCutSummary != null)
            {
                summary.FullCutApplied = fullCutSummary.FullCutApplied;
                summary.FullCutCoveragePercent = fullCutSummary.FullCutCoveragePercent;
                summary.FullCutCoveredWidthFt = fullCutSummary.FullCutCoveredWidthFt;
                summary.FullCutZoneWidthFt = fullCutSummary.FullCutZoneWidthFt;
                summary.FullCutLeftResidualFt = fullCutSummary.FullCutLeftResidualFt;
                summary.FullCutRightResidualFt = fullCutSummary.FullCutRightResidualFt;
                summary.FullCutHoleCount = fullCutSummary.FullCutHoleCount;
                summary.FullCutTrigger = fullCutSummary.FullCutTrigger;
            }

            // A recovered full cut replaces the strip analysis entirely. A rejected one fails the
            // call, since the zone was recognised as fully cut but the bent plans could not be
            // built.
            if (fullCutStatus == FullCutAttemptStatus.Recovered)
            {
                plans = fullCutPlans;
                failureText = "full-cut recovered: parts=" + plans.Count +
                              "; coverage=" + summary.FullCutCoveragePercent.ToString("F1") + "%" +
                              "; holes=" + summary.FullCutHoleCount +
                              "; trigger=" + summary.FullCutTrigger;
                return true;
            }
            if (fullCutStatus == FullCutAttemptStatus.Rejected)
            {
                failureText = "test10/full-cut: " + fullCutFailure;
                return false;
            }

            // Cuts come only from hole vertices within 20 mm of the zone's along range and more
            // than 2 mm inside its across sides.
            List<double> cuts = new List<double> { minAcross, maxAcross };
            double gapTolerance = MmToFt(2.0);
            foreach (PlanarPolygonLoop hole in relevantHoles)
            {
                foreach (UV p in hole.Points)
                {
                    double a = p.U * d.X + p.V * d.Y;
                    if (a < minAlong - MmToFt(20.0) || a > maxAlong + MmToFt(20.0))
                    {
                        continue;
                    }
                    double c = p.U * across.X + p.V * across.Y;
                    if (c > minAcross + gapTolerance && c < maxAcross - gapTolerance)
                    {
                        cuts.Add(c);
                    }
                }
            }

            // After sorting, a cut closer than 5 mm to the last kept one collapses into it.
            cuts.Sort();
            List<double> orderedCuts = new List<double>();
            double duplicateGap = MmToFt(5.0);
            foreach (double cut in cuts)
            {
                if (orderedCuts.Count == 0 || System.Math.Abs(cut - orderedCuts[orderedCuts.Count - 1]) > duplicateGap)
                {
                    orderedCuts.Add(cut);
                }
            }
            // More than 28 cuts, meaning over 27 strips, are refused.
            if (orderedCuts.Count > 28)
            {
                failureText = "test10/opening: слишком сложный набор отверстий (>27 поперечных полос).";
                return false;
            }

            List<A101OuterEdgeStripPlan> raw = new List<A101OuterEdgeStripPlan>();
            int clearStrips = 0;
            int openingStrips = 0;
            for (int i = 0; i < orderedCuts.Count - 1; i++)
            {
                double stripMin = orderedCuts[i];
                double stripMax = orderedCuts[i + 1];
                double stripWidth = stripMax - stripMin;
                if (stripWidth < MmToFt(5.0))
                {
                    continue;
                }

                // Three along lines sit at 20%, 50% and 80% of each strip width.
                double[] sampleOffsets = new double[] { stripWidth * 0.20, stripWidth * 0.50, stripWidth * 0.80 };
                List<OpeningLineAnalysis> analyses = new List<OpeningLineAnalysis>();
                foreach (double offset in sampleOffsets)
                {
                    analyses.Add(AnalyzeHolesAtAcross(
                        minAlong,
                        maxAlong,
                        stripMin + offset,
                        d,
                        across,
                        relevantHoles));
                }

                if (analyses.Any(x => !x.IsSupported))
                {
                    failureText = "test10/opening: полоса " + (i + 1) +
                                  " содержит повреждённую/неоднозначную геометрию отверстия.";
                    return false;
                }

                // Each line reports its number of separate hole intervals along the bars. The
                // strip is clear when all counts are zero; otherwise all three counts must match,
                // so a change in interval count between the lines fails the call.
                int[] counts = analyses.Select(x => x.Intervals == null ? 0 : x.Intervals.Count).ToArray();
                bool countsAreClear = counts.All(x => x == 0);
                if (!countsAreClear && counts.Distinct().Count() != 1)
                {
                    failureText = "test10/opening: число отверстий меняется внутри полосы " + (i + 1) + ".";
                    return false;
                }

                // The user minimum width applies to every strip, clear ones included, and a single
                // narrow strip fails the whole call.
                if (stripWidth < autoMinWidthFt)
                {
                    failureText = "test10/opening: авто-подзона " + (i + 1) +
                                  " имеет ширину " + FtToMmLocal(stripWidth).ToString("F0") +
                                  " мм < пользовательского минимума " + minimumAutoSubzoneWidthMm + " мм.";
                    return false;
                }

                if (countsAreClear)
                {
                    raw.Add(new A101OuterEdgeStripPlan
                    {
                        Polygon = BuildProjectedRectangle(minAlong, maxAlong, stripMin, stripMax, d, across),
                        FamilyKind = A101RebarFamilyKind.Straight1001,
                        MinAcrossFt = stripMin,
                        MaxAcrossFt = stripMax,
                        SourceBarLengthFt = length,
                        SourceKind = "opening-clear",
                        Diagnostic = "opening-clear"
                    });
                    clearStrips++;
                    continue;
                }

                // The largest interval count seen is recorded in the summary before the per-strip
                // limit is checked, so a failing strip still raises it.
                int openingCount = counts[0];
                if (summary != null)
                {
                    if (openingCount > summary.MaximumIntervalsAlongDetected)
                    {
                        summary.MaximumIntervalsAlongDetected = openingCount;
                    }
                }

                if (openingCount > maxOpeningAlongCount)
                {
                    failureText = "test10/opening: в полосе " + (i + 1) + " найдено " +
                                  openingCount + " раздельных отверстий вдоль стержня; пользовательский максимум = " +
                                  maxOpeningAlongCount + ".";
                    return false;
                }

                // The k-th interval of each line is compared with the k-th of the others, which
                // relies on AnalyzeHolesAtAcross returning intervals sorted by start. Starts and
                // ends may spread at most 35 mm and face angles may reach at most 7.5°. The stable
                // interval takes the median start and end and the largest angles.
                List<StableOpeningInterval> stableIntervals = new List<StableOpeningInterval>();
                for (int k = 0; k < openingCount; k++)
                {
                    List<HoleInterval> projected = analyses.Select(x => x.Intervals[k]).ToList();
                    double startMin = projected.Min(x => x.StartFt);
                    double startMax = projected.Max(x => x.StartFt);
                    double endMin = projected.Min(x => x.EndFt);
                    double endMax = projected.Max(x => x.EndFt);
                    if (startMax - startMin > MmToFt(35.0) || endMax - endMin > MmToFt(35.0))
                    {
                        failureText = "test10/opening: грань отверстия " + (k + 1) +
                                      " в полосе " + (i + 1) + " меняет положение более чем на 35 мм.";
                        return false;
                    }
                    double maxAngle = projected.Max(x => System.Math.Max(x.StartEdgeAngleToAcrossDeg,
                                                                       x.EndEdgeAngleToAcrossDeg));
                    if (maxAngle > 7.5)
                    {
                        failureText = "test10/opening: грань отверстия " + (k + 1) +
                                      " в полосе " + (i + 1) + " имеет угол " +
                                      maxAngle.ToString("F1") + "°; мод_Угол Грани остаётся 0°.";
                        return false;
                    }
                    stableIntervals.Add(new StableOpeningInterval
                    {
                        StartFt = Median(projected.Select(x => x.StartFt)),
                        EndFt = Median(projected.Select(x => x.EndFt)),
                        StartEdgeAngleToAcrossDeg = projected.Max(x => x.StartEdgeAngleToAcrossDeg),
                        EndEdgeAngleToAcrossDeg = projected.Max(x => x.EndEdgeAngleToAcrossDeg)
                    });
                }

                List<A101OuterEdgeStripPlan> bentPlans;
                string bentFailure;
                // The strip's along line is divided between its openings, and the source prefix
                // records whether it had one opening or several.
                bool bentOk = TryBuildBentPlansForIntervals(
                    minAlong,
                    maxAlong,
                    stripMin,
                    stripMax,
                    stableIntervals,
                    maxBentBFt,
                    faceElevation,
                    d,
                    across,
                    openingCount > 1 ? "opening-multi" : "opening-single",
                    out bentPlans,
                    out bentFailure);
                if (!bentOk)
                {
                    failureText = "test10/opening: полоса " + (i + 1) + ": " + bentFailure;
                    return false;
                }

                raw.AddRange(bentPlans);
                openingStrips++;
                if (openingCount > 1 && summary != null)
                {
                    summary.MultiOpeningStripCount++;
                }
            }

            // Clear strips alone are not a recovery: at least one strip must have produced bent
            // plans.
            if (raw.Count == 0 || openingStrips == 0)
            {
                failureText = "test10/opening: разбиение не сформировало ни одной 1201-подзоны.";
                return false;
            }

            plans = raw;
            // On success failureText carries a summary of strip and plan counts.
            failureText = "recovered: parts=" + raw.Count +
                          "; clearStrips=" + clearStrips +
                          "; openingStrips=" + openingStrips +
                          "; multiOpeningStrips=" + (summary == null ? 0 : summary.MultiOpeningStripCount) +
                          "; maxIntervalsAlong=" + (summary == null ? 0 : summary.MaximumIntervalsAlongDetected) +
                          "; straight=" + raw.Count(x => x.FamilyKind == A101RebarFamilyKind.Straight1001) +
                          "; bent=" + raw.Count(x => x.FamilyKind == A101RebarFamilyKind.Bent1201);
            return true;
        }

        /// <summary>
        /// Handles holes that cut through most of the zone width. Each hole's box is clipped to the
        /// zone, and holes are clustered by overlapping along ranges. A cluster qualifies when its
        /// merged across coverage reaches the threshold or every leftover width is below the
        /// minimum strip width. The qualifying cluster with the highest coverage becomes one stable
        /// interval over the full zone width, which TryBuildBentPlansForIntervals turns into bent
        /// plans on either side.
        /// </summary>
        private static FullCutAttemptStatus TryBuildFullCutOpeningRecovery(
            IList<UV> zonePolygon,
            IList<PlanarPolygonLoop> relevantHoles,
            double minAlong,
            double maxAlong,
            double minAcross,
            double maxAcross,
            double faceElevation,
            XYZ d,
            XYZ across,
            double bentBFt,
            double minAutoWidthFt,
            double fullCutThresholdPercent,
            out List<A101OuterEdgeStripPlan> plans,
            out A101OpeningRecoverySummary summary,
            out string failureText)
        {
            plans = new List<A101OuterEdgeStripPlan>();
            summary = new A101OpeningRecoverySummary();
            failureText = string.Empty;

            double zoneWidth = maxAcross - minAcross;
            if (zoneWidth <= MmToFt(5.0))
            {
                return FullCutAttemptStatus.NotApplicable;
            }

            List<ProjectedHoleInfo> projectedHoles = new List<ProjectedHoleInfo>();
            foreach (PlanarPolygonLoop hole in relevantHoles)
            {
                if (hole?.Points == null || hole.Points.Count < 3)
                {
                    continue;
                }
                double holeMinAlong;
                double holeMaxAlong;
                double holeMinAcross;
                double holeMaxAcross;
                if (!TryGetProjectedBounds(hole.Points,
                                           d,
                                           across,
                                           out holeMinAlong,
                                           out holeMaxAlong,
                                           out holeMinAcross,
                                           out holeMaxAcross))
                {
                    continue;
                }

                // The hole box is limited to the zone box, and overlaps of 2 mm or less in either
                // direction are ignored.
                double overlapMinAlong = System.Math.Max(minAlong, holeMinAlong);
                double overlapMaxAlong = System.Math.Min(maxAlong, holeMaxAlong);
                double overlapMinAcross = System.Math.Max(minAcross, holeMinAcross);
                double overlapMaxAcross = System.Math.Min(maxAcross, holeMaxAcross);
                if (overlapMaxAlong - overlapMinAlong <= MmToFt(2.0) ||
                    overlapMaxAcross - overlapMinAcross <= MmToFt(2.0))
                {
                    continue;
                }

                projectedHoles.Add(new ProjectedHoleInfo
                {
                    Hole = hole,
                    MinAlongFt = overlapMinAlong,
                    MaxAlongFt = overlapMaxAlong,
                    MinAcrossFt = overlapMinAcross,
                    MaxAcrossFt = overlapMaxAcross
                });
            }

            if (projectedHoles.Count == 0)
            {
                return FullCutAttemptStatus.NotApplicable;
            }

            // Holes are taken in order of along start. Each joins the existing cluster whose
            // common along range it overlaps most, if that overlap exceeds 10 mm, and narrows the
            // range; otherwise it starts a cluster. Example: common range 1000..1400 mm and a hole
            // at 1100..1500 mm overlap by 300 mm, so the range becomes 1100..1400 mm.
            List<FullCutHoleCluster> clusters = new List<FullCutHoleCluster>();
            double expandedGap = MmToFt(10.0);
            foreach (ProjectedHoleInfo hole in projectedHoles.OrderBy(x => x.MinAlongFt))
            {
                FullCutHoleCluster target = null;
                double bestOverlap = 0.0;
                foreach (FullCutHoleCluster cluster in clusters)
                {
                    double overlap = System.Math.Min(cluster.CommonAlongEndFt, hole.MaxAlongFt) -
                                     System.Math.Max(cluster.CommonAlongStartFt, hole.MinAlongFt);
                    if (overlap <= expandedGap || overlap <= bestOverlap)
                    {
                        continue;
                    }
                    target = cluster;
                    bestOverlap = overlap;
                }

                if (target == null)
                {
                    target = new FullCutHoleCluster
                    {
                        CommonAlongStartFt = hole.MinAlongFt,
                        CommonAlongEndFt = hole.MaxAlongFt
                    };
                    clusters.Add(target);
                }
                else
                {
                    target.CommonAlongStartFt = System.Math.Max(target.CommonAlongStartFt, hole.MinAlongFt);
                    target.CommonAlongEndFt = System.Math.Min(target.CommonAlongEndFt, hole.MaxAlongFt);
                }

                target.Holes.Add(hole);
            }

            FullCutHoleCluster bestCluster = null;
            List<Tuple<double, double>> bestCovered = null;
            double bestCoveragePercent = 0.0;
            bool bestHasNarrowResidual = false;
            foreach (FullCutHoleCluster cluster in clusters)
            {
                // Across ranges of the cluster's holes are merged where they touch or overlap, and
                // coverage is the merged width over the zone width.
                List<Tuple<double, double>> acrossIntervals = cluster.Holes
                    .Select(x => Tuple.Create(x.MinAcrossFt, x.MaxAcrossFt))
                    .OrderBy(x => x.Item1)
                    .ToList();
                List<Tuple<double, double>> covered = MergeScalarIntervals(acrossIntervals, 0.0);
                double coveredWidth = covered.Sum(x => System.Math.Max(0.0, x.Item2 - x.Item1));
                double coveragePercent = 100.0 * coveredWidth / zoneWidth;
                List<double> residualWidths = GetResidualWidths(minAcross, maxAcross, covered);
                // The narrow-residual trigger needs at least one leftover gap, and every gap must
                // be over 0.5 mm under the minimum width. Example: a 1000 mm zone with holes
                // covering 100..900 mm has 80% coverage and two 100 mm gaps. With a 90% threshold
                // and a 200 mm minimum, the gaps still trigger the full cut.
                bool hasNarrowResidual = residualWidths.Count > 0 &&
                                         residualWidths.All(x => x < minAutoWidthFt - MmToFt(0.5));
                bool shouldClassifyAsFullCut = coveragePercent + 1e-9 >= fullCutThresholdPercent ||
                                               hasNarrowResidual;
                if (!shouldClassifyAsFullCut)
                {
                    continue;
                }

                // Among qualifying clusters the highest coverage wins, and ties keep the first one
                // found.
                if (bestCluster == null || coveragePercent > bestCoveragePercent)
                {
                    bestCluster = cluster;
                    bestCovered = covered;
                    bestCoveragePercent = coveragePercent;
                    bestHasNarrowResidual = hasNarrowResidual;
                }
            }

            if (bestCluster == null)
            {
                return FullCutAttemptStatus.NotApplicable;
            }

            double coveredWidthFt = bestCovered.Sum(x => System.Math.Max(0.0, x.Item2 - x.Item1));
            // Residuals come from the merged coverage's outer limits only; gaps between merged
            // intervals are not included in these two figures.
            double leftResidualFt = System.Math.Max(0.0, bestCovered.First().Item1 - minAcross);
            double rightResidualFt = System.Math.Max(0.0, maxAcross - bestCovered.Last().Item2);
            summary.FullCutApplied = true;
            summary.FullCutCoveragePercent = bestCoveragePercent;
            summary.FullCutCoveredWidthFt = coveredWidthFt;
            summary.FullCutZoneWidthFt = zoneWidth;
            summary.FullCutLeftResidualFt = leftResidualFt;
            summary.FullCutRightResidualFt = rightResidualFt;
            summary.FullCutHoleCount = bestCluster.Holes.Count;
            summary.FullCutTrigger = bestCoveragePercent + 1e-9 >= fullCutThresholdPercent
                ? "coverage>=" + fullCutThresholdPercent.ToString("F0") + "%"
                : "all-residuals<" + FtToMmLocal(minAutoWidthFt).ToString("F0") + "mm";

            // Each hole of the chosen cluster is sampled once at its own across centre and must
            // give exactly one interval. The list named centers collects the interval starts, and
            // ends collects the interval ends.
            List<double> centers = new List<double>();
            List<double> ends = new List<double>();
            double maxCommonEdgeAngle = 0.0;
            foreach (ProjectedHoleInfo hole in bestCluster.Holes)
            {
                double centerAcross = 0.5 * (hole.MinAcrossFt + hole.MaxAcrossFt);
                OpeningLineAnalysis across_analysis = AnalyzeHolesAtAcross(
                    minAlong,
                    maxAlong,
                    centerAcross,
                    d,
                    across,
                    new List<PlanarPolygonLoop> { hole.Hole });
                if (!across_analysis.IsSupported || across_analysis.Intervals == null ||
                    across_analysis.Intervals.Count != 1)
                {
                    failureText = "полный разрез распознан, но границы одного из отверстий не удалось однозначно определить.";
                    return FullCutAttemptStatus.Rejected;
                }

                HoleInterval interval = across_analysis.Intervals[0];
                centers.Add(interval.StartFt);
                ends.Add(interval.EndFt);
                maxCommonEdgeAngle = System.Math.Max(
                    maxCommonEdgeAngle,
                    System.Math.Max(interval.StartEdgeAngleToAcrossDeg, interval.EndEdgeAngleToAcrossDeg));
            }

            // Hole faces in the cluster must agree within 35 mm at both start and end, and no face
            // may be tilted more than 7.5°.
            if (centers.Max() - centers.Min() > MmToFt(35.0) ||
                ends.Max() - ends.Min() > MmToFt(35.0))
            {
                failureText = "полный разрез распознан, но торцы группы отверстий отличаются по продольной координате более чем на 35 мм.";
                return FullCutAttemptStatus.Rejected;
            }

            if (maxCommonEdgeAngle > 7.5)
            {
                failureText = "полный разрез распознан, но грань отверстия имеет угол " +
                              maxCommonEdgeAngle.ToString("F1") + "°; мод_Угол Грани остаётся 0°.";
                return FullCutAttemptStatus.Rejected;
            }

            // One interval built from the median faces stands for the whole cluster, with the
            // largest angle used at both ends.
            StableOpeningInterval stable = new StableOpeningInterval
            {
                StartFt = Median(centers),
                EndFt = Median(ends),
                StartEdgeAngleToAcrossDeg = maxCommonEdgeAngle,
                EndEdgeAngleToAcrossDeg = maxCommonEdgeAngle
            };

            List<A101OuterEdgeStripPlan> bentPlans;
            string bentFailure;
            // The bent plans span the full zone width, not just the holes' across range, so any
            // narrow residual beside the holes lies inside the same plans.
            if (!TryBuildBentPlansForIntervals(minAlong,
                                               maxAlong,
                                               minAcross,
                                               maxAcross,
                                               new List<StableOpeningInterval> { stable },
                                               bentBFt,
                                               faceElevation,
                                               d,
                                               across,
                                               "opening-full-cut",
                                               out bentPlans,
                                               out bentFailure))
            {
                failureText = bentFailure;
                return FullCutAttemptStatus.Rejected;
            }

            plans = bentPlans;
            return FullCutAttemptStatus.Recovered;
        }

        /// <summary>
        /// Turns hole intervals along one strip into bent plans for the concrete segments before,
        /// between and after them. An end segment gets one bent plan whose edge is the adjacent
        /// hole face. A segment between two holes must be at least 300 mm and is halved into two
        /// plans facing opposite holes. Each plan must pass ValidateBentBudget.
        /// </summary>
        private static bool TryBuildBentPlansForIntervals(
            double minAlong,
            double maxAlong,
            double minAcross,
            double maxAcross,
            IList<StableOpeningInterval> inputIntervals,
            double bentBFt,
            double faceElevation,
            XYZ d,
            XYZ across,
            string sourcePrefix,
            out List<A101OuterEdgeStripPlan> plans,
            out string failureText)
        {
            plans = new List<A101OuterEdgeStripPlan>();
            failureText = string.Empty;
            if (inputIntervals == null || inputIntervals.Count == 0)
            {
                failureText = "не найдено интервалов отверстий.";
                return false;
            }

            // Intervals are sorted by start and clipped to the zone's along range, so a hole
            // reaching past a zone end starts or ends exactly at it.
            List<StableOpeningInterval> intervals = inputIntervals
                .OrderBy(x => x.StartFt)
                .Select(x => new StableOpeningInterval
                {
                    StartFt = System.Math.Max(minAlong, x.StartFt),
                    EndFt = System.Math.Min(maxAlong, x.EndFt),
                    StartEdgeAngleToAcrossDeg = x.StartEdgeAngleToAcrossDeg,
                    EndEdgeAngleToAcrossDeg = x.EndEdgeAngleToAcrossDeg
                })
                .ToList();

            // After clipping, each interval must be longer than 5 mm and may start at most 2 mm
            // before the previous one ends.
            for (int i = 0; i < intervals.Count; i++)
            {
                StableOpeningInterval opening = intervals[i];
                if (opening.EndFt - opening.StartFt <= MmToFt(5.0))
                {
                    failureText = "отверстие " + (i + 1) + " имеет нулевую/слишком малую продольную длину.";
                    return false;
                }
                if (i > 0 && opening.StartFt < intervals[i - 1].EndFt - MmToFt(2.0))
                {
                    failureText = "интервалы отверстий перекрываются/идут в неправильном порядке.";
                    return false;
                }
            }

            int openingCount = intervals.Count;
            // n intervals give n + 1 segments: minAlong to the first start, each end to the next
            // start, and the last end to maxAlong. Example: zone 0..3000 mm with one hole at
            // 1000..1400 gives segments 0..1000 and 1400..3000. Segments of 2 mm or less, such as
            // one cut off by a hole reaching the zone end, are skipped.
            for (int seg = 0; seg <= openingCount; seg++)
            {
                double segMin = seg == 0 ? minAlong : intervals[seg - 1].EndFt;
                double segMax = seg == openingCount ? maxAlong : intervals[seg].StartFt;
                double segWidth = segMax - segMin;
                if (segWidth <= MmToFt(2.0))
                {
                    continue;
                }

                StableOpeningInterval leftOpening = seg > 0 ? intervals[seg - 1] : null;
                StableOpeningInterval rightOpening = seg < openingCount ? intervals[seg] : null;

                if (leftOpening == null && rightOpening == null)
                {
                    continue;
                }

                // Between two holes the segment is halved. Example: faces at 1400 and 2000 mm give
                // a 600 mm segment split at 1700; the left half is 300 mm and bends at 1400, and
                // the right half bends at 2000. Both halves must pass the budget with their share
                // of each hole's length.
                if (leftOpening != null && rightOpening != null)
                {
                    if (segWidth < MmToFt(300.0))
                    {
                        failureText = "бетонный участок между отверстиями " + seg + " и " + (seg + 1) +
                                      " имеет длину " + FtToMmLocal(segWidth).ToString("F0") +
                                      " мм < 300 мм; две длинные ветви по 150 мм не помещаются.";
                        return false;
                    }

                    double splitAlong = 0.5 * (segMin + segMax);
                    double left = splitAlong - segMin;
                    double right = segMax - splitAlong;
                    double leftAllocation = GetOpeningLengthAllocation(leftOpening,
                                                                       minAlong, maxAlong,
                                                                       false);
                    double rightAllocation = GetOpeningLengthAllocation(rightOpening,
                                                                        minAlong, maxAlong,
                                                                        true);
                    string leftBudgetFailure;
                    if (!ValidateBentBudget(left, leftAllocation, bentBFt, out leftBudgetFailure))
                    {
                        failureText = "между отверстиями, левая 1201: " + leftBudgetFailure;
                        return false;
                    }
                    string rightBudgetFailure;
                    if (!ValidateBentBudget(right, rightAllocation, bentBFt, out rightBudgetFailure))
                    {
                        failureText = "между отверстиями, правая 1201: " + rightBudgetFailure;
                        return false;
                    }

                    // The left half lies past the left hole, so its edge is that hole's end at the
                    // half's min side: NegativeEnd, with the inside end at the split. Its bar
                    // length is the half plus its share of the hole length.
                    plans.Add(BuildOpeningBentPlan(
                        minAlong, maxAlong,
                        segMin, splitAlong,
                        minAcross, maxAcross, 0.5 * (minAcross + maxAcross),
                        leftOpening.EndFt, splitAlong,
                        A101OuterEdgeSide.NegativeEnd,
                        (left + leftAllocation),
                        faceElevation,
                        d,
                        across,
                        sourcePrefix + "-middle-from-left"));

                    plans.Add(BuildOpeningBentPlan(
                        minAlong, maxAlong,
                        splitAlong, segMax,
                        minAcross, maxAcross, 0.5 * (minAcross + maxAcross),
                        rightOpening.StartFt, splitAlong,
                        A101OuterEdgeSide.PositiveEnd,
                        (right + rightAllocation),
                        faceElevation,
                        d,
                        across,
                        sourcePrefix + "-middle-from-right"));
                }
                else
                {
                    // A segment with one adjacent hole gets one plan. A hole to its left gives a
                    // NegativeEnd plan bending at the hole end, and a hole to its right gives a
                    // PositiveEnd plan bending at the hole start. The bar length is the segment
                    // plus the allocated hole length.
                    StableOpeningInterval opening = leftOpening ?? rightOpening;
                    bool isLeft = leftOpening != null;
                    double allocation = GetOpeningLengthAllocation(opening,
                                                                   minAlong,
                                                                   maxAlong,
                                                                   !isLeft);
                    string budgetFailure;
                    if (!ValidateBentBudget(segWidth, allocation, bentBFt, out budgetFailure))
                    {
                        failureText = budgetFailure;
                        return false;
                    }

                    if (isLeft)
                    {
                        plans.Add(BuildOpeningBentPlan(
                            minAlong, maxAlong,
                            segMin, segMax,
                            minAcross, maxAcross, 0.5 * (minAcross + maxAcross),
                            opening.EndFt, segMax,
                            A101OuterEdgeSide.NegativeEnd,
                            segWidth + allocation,
                            faceElevation,
                            d,
                            across,
                            sourcePrefix + "-right-of-opening"));
                    }
                    else
                    {
                        plans.Add(BuildOpeningBentPlan(
                            minAlong, maxAlong,
                            segMin, segMax,
                            minAcross, maxAcross, 0.5 * (minAcross + maxAcross),
                            opening.StartFt, segMin,
                            A101OuterEdgeSide.PositiveEnd,
                            segWidth + allocation,
                            faceElevation,
                            d,
                            across,
                            sourcePrefix + "-left-of-opening"));
                    }
                }
            }

            // This is reached when every segment was skipped, for example when a hole covers the
            // whole along range.
            if (plans.Count == 0)
            {
                failureText = "после разбиения не осталось бетонных участков для 1201.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the share of an opening's along length that a neighbouring segment may use for
        /// the short branch. A segment before the opening gets the whole length when the opening
        /// reaches within 20 mm of maxAlong, leaving at most a sliver beyond it; a segment after it
        /// does likewise near minAlong. Otherwise each side gets half. Example: a 400 mm hole
        /// mid-zone allocates 200 mm to each side.
        /// </summary>
        private static double GetOpeningLengthAllocation(StableOpeningInterval opening,
                                                        double minAlong,
                                                        double maxAlong,
                                                        bool segmentIsOnNegativeSide)
        {
            if (opening == null)
            {
                return 0.0;
            }
            double shortAlong = System.Math.Max(0.0, opening.EndFt - opening.StartFt);
            bool touchesMin = opening.StartFt <= minAlong + MmToFt(20.0);
            bool touchesMax = opening.EndFt >= maxAlong - MmToFt(20.0);
            if (segmentIsOnNegativeSide && touchesMax) return shortAlong;
            if (!segmentIsOnNegativeSide && touchesMin) return shortAlong;
            return 0.5 * shortAlong;
        }

        /// <summary>
        /// Checks that a bent bar fits: the long branch must be at least 150 mm, and the allocated
        /// opening length must exceed B by at least 50 mm for the short branch. Example: B = 150 mm
        /// with a 200 mm allocation leaves 50 mm and passes; with 180 mm it leaves 30 mm and fails.
        /// </summary>
        private static bool ValidateBentBudget(double longSpanFt,
                                               double openingAllocationFt,
                                               double bentBFt,
                                               out string failureText)
        {
            failureText = string.Empty;
            if (longSpanFt < MmToFt(150.0))
            {
                failureText = "длинная ветвь " + FtToMmLocal(longSpanFt).ToString("F0") + " мм < 150 мм.";
                return false;
            }
            double shortLongest = openingAllocationFt - bentBFt;
            if (shortLongest < MmToFt(50.0))
            {
                failureText = "на короткую ветвь недостаточно длины: выделено " +
                              FtToMmLocal(openingAllocationFt).ToString("F0") +
                              " мм, B=" + FtToMmLocal(bentBFt).ToString("F0") +
                              " мм, требуется минимум ещё 50 мм.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sorts intervals by start, drops empty or reversed ones, and joins each to the previous
        /// when it starts no more than mergeGapFt past the previous end. Example with a zero gap:
        /// (0, 2), (1, 3), (5, 6) become (0, 3), (5, 6), and touching (0, 2), (2, 4) become (0, 4).
        /// </summary>
        private static List<Tuple<double, double>> MergeScalarIntervals(IList<Tuple<double, double>> intervals,
                                                                       double mergeGapFt)
        {
            List<Tuple<double, double>> merged = new List<Tuple<double, double>>();
            if (intervals == null)
            {
                return merged;
            }

            foreach (Tuple<double, double> raw in intervals.OrderBy(x => x.Item1))
            {
                double start = raw.Item1;
                double end = raw.Item2;
                if (end <= start)
                {
                    continue;
                }

                if (merged.Count == 0 || start > merged[merged.Count - 1].Item2 + mergeGapFt)
                {
                    merged.Add(Tuple.Create(start, end));
                }
                else
                {
                    Tuple<double, double> previous = merged[merged.Count - 1];
                    merged[merged.Count - 1] = Tuple.Create(previous.Item1, System.Math.Max(previous.Item2, end));
                }
            }

            return merged;
        }

        /// <summary>
        /// Returns the lengths of the parts of minValue..maxValue that the intervals leave
        /// uncovered. It walks a cursor that ends at the farthest covered point. Example: range
        /// 0..10 with (2, 4) and (6, 10) gives 2 and 2, and nothing after 10. Full coverage gives
        /// an empty list.
        /// </summary>
        private static List<double> GetResidualWidths(double minValue,
                                                       double maxValue,
                                                       IList<Tuple<double, double>> covered)
        {
            List<double> residuals = new List<double>();
            double cursor = minValue;
            if (covered != null)
            {
                foreach (Tuple<double, double> interval in covered.OrderBy(x => x.Item1))
                {
                    if (interval.Item1 > cursor)
                    {
                        residuals.Add(interval.Item1 - cursor);
                    }
                    cursor = System.Math.Max(cursor, interval.Item2);
                }
            }
            if (maxValue > cursor)
            {
                residuals.Add(maxValue - cursor);
            }
            return residuals;
        }
        /// <summary>
        /// Builds one bent plan for a segment. The rectangle spans the segment along and the given
        /// across range, the edge is the hole face at edgeAlong, and the inside end is the
        /// segment's far end. The overhang is the bar length beyond the inside span, clamped at
        /// zero, and the edge angle is recorded as 0°.
        /// </summary>
        private static A101OuterEdgeStripPlan BuildOpeningBentPlan(
            double originalMinAlong,
            double originalMaxAlong,
            double segmentMinAlong,
            double segmentMaxAlong,
            double minAcross,
            double maxAcross,
            double centerAcross,
            double edgeAlong,
            double insideEndAlong,
            A101OuterEdgeSide side,
            double sourceBarLengthFt,
            double faceElevation,
            XYZ d,
            XYZ across,
            string sourceKind)
        {
            double inside = System.Math.Abs(insideEndAlong - edgeAlong);
            UV edgePoint = ComposePoint(edgeAlong, centerAcross, d, across);
            UV insidePoint = ComposePoint(0.5 * (insideEndAlong + edgeAlong), centerAcross, d, across);
            A101OuterEdgeConflictInfo conflict = new A101OuterEdgeConflictInfo
            {
                Side = side,
                EdgeAlongFt = edgeAlong,
                InsideEndAlongFt = insideEndAlong,
                InsideSpanFt = inside,
                OutsideOverhangFt = System.Math.Max(0.0, sourceBarLengthFt - inside),
                OriginalMinAlongFt = originalMinAlong,
                OriginalMaxAlongFt = originalMaxAlong,
                CenterAcrossFt = centerAcross,
                EdgeAngleToAcrossDeg = 0.0,
                EdgePoint = new XYZ(edgePoint.U, edgePoint.V, faceElevation),
                InsideCenterPoint = new XYZ(insidePoint.U, insidePoint.V, faceElevation)
            };

            return new A101OuterEdgeStripPlan
            {
                Polygon = BuildProjectedRectangle(segmentMinAlong,
                                                  segmentMaxAlong,
                                                  minAcross,
                                                  maxAcross,
                                                  d,
                                                  across),
                FamilyKind = A101RebarFamilyKind.Bent1201,
                OuterEdgeConflict = conflict,
                MinAcrossFt = minAcross,
                MaxAcrossFt = maxAcross,
                SourceBarLengthFt = sourceBarLengthFt,
                SourceKind = sourceKind,
                Diagnostic = sourceKind
            };
        }

        /// <summary>
        /// A stretch of one sampled line that lies inside a hole, with the angles of the hole edges
        /// at its two ends; an end without a crossing within 3 mm gets 0°.
        /// </summary>
        private sealed class HoleInterval
        {
            public double StartFt { get; set; }
            public double EndFt { get; set; }
            public double StartEdgeAngleToAcrossDeg { get; set; }
            public double EndEdgeAngleToAcrossDeg { get; set; }
        }

        /// <summary>
        /// The holes met by one sampled line, as intervals sorted by start with touching ones
        /// merged.
        /// </summary>
        private sealed class OpeningLineAnalysis
        {
            public bool IsSupported { get; set; } = true;
            public List<HoleInterval> Intervals { get; set; } = new List<HoleInterval>();
        }

        /// <summary>
        /// A hole interval agreed across a strip's sample lines, or across a full-cut cluster.
        /// </summary>
        private sealed class StableOpeningInterval
        {
            public double StartFt { get; set; }
            public double EndFt { get; set; }
            public double StartEdgeAngleToAcrossDeg { get; set; }
            public double EndEdgeAngleToAcrossDeg { get; set; }
        }

        /// <summary>
        /// Finds the stretches of one along line that fall inside any of the given holes. For each
        /// hole, the line's crossings with its edges plus both line ends split the line into
        /// pieces, and a piece is inside when its midpoint is inside the hole. Pieces from all
        /// holes are then merged where they lie within 2 mm, so two adjoining holes read as one
        /// interval.
        /// </summary>
        private static OpeningLineAnalysis AnalyzeHolesAtAcross(
            double minAlong,
            double maxAlong,
            double sampleAcross,
            XYZ d,
            XYZ across,
            IList<PlanarPolygonLoop> holes)
        {
            List<HoleInterval> hit = new List<HoleInterval>();
            UV p0 = ComposePoint(minAlong, sampleAcross, d, across);
            UV p1 = ComposePoint(maxAlong, sampleAcross, d, across);

            foreach (PlanarPolygonLoop hole in holes)
            {
                if (hole?.Points == null || hole.Points.Count < 3)
                {
                    continue;
                }

                List<EdgeIntersectionCandidate> crossings = CollectCenterLineIntersections(
                    p0,
                    p1,
                    minAlong,
                    maxAlong,
                    d,
                    hole.Points);

                // Including minAlong and maxAlong as breakpoints lets a hole that covers a line
                // end produce an interval starting or ending there. Breakpoints within 1 mm of
                // each other are merged.
                List<double> breakpoints = new List<double> { minAlong, maxAlong };
                breakpoints.AddRange(crossings.Select(x => x.AlongFt));
                breakpoints.Sort();
                List<double> uniqueBreakpoints = new List<double>();
                foreach (double value in breakpoints)
                {
                    if (uniqueBreakpoints.Count == 0 || System.Math.Abs(value - uniqueBreakpoints[uniqueBreakpoints.Count - 1]) > MmToFt(1.0))
                    {
                        uniqueBreakpoints.Add(value);
                    }
                }

                for (int i = 0; i < uniqueBreakpoints.Count - 1; i++)
                {
                    double a = uniqueBreakpoints[i];
                    double b = uniqueBreakpoints[i + 1];
                    // Pieces shorter than 0.5 mm are ignored.
                    if (b - a < MmToFt(0.5))
                    {
                        continue;
                    }

                    // Testing the midpoint classifies each piece without counting crossings, so a
                    // grazing hit at a vertex does not flip the in/out state.
                    UV sample = ComposePoint(0.5 * (a + b), sampleAcross, d, across);
                    if (!IsPointInsideOrOnBoundary(sample, hole.Points))
                    {
                        continue;
                    }

                    hit.Add(new HoleInterval
                    {
                        StartFt = a,
                        EndFt = b,
                        StartEdgeAngleToAcrossDeg = FindBoundaryAngle(crossings, a, across),
                        EndEdgeAngleToAcrossDeg = FindBoundaryAngle(crossings, b, across)
                    });
                }
            }

            if (hit.Count == 0)
            {
                return new OpeningLineAnalysis
                {
                    IsSupported = true,
                    Intervals = new List<HoleInterval>()
                };
            }

            // When merging, the end grows to the later end and takes that piece's end angle, and
            // both angles are then raised to the larger of the two.
            List<HoleInterval> merged = new List<HoleInterval>();
            foreach (HoleInterval interval in hit.OrderBy(x => x.StartFt))
            {
                if (merged.Count == 0 || interval.StartFt > merged[merged.Count - 1].EndFt + MmToFt(2.0))
                {
                    merged.Add(new HoleInterval
                    {
                        StartFt = interval.StartFt,
                        EndFt = interval.EndFt,
                        StartEdgeAngleToAcrossDeg = interval.StartEdgeAngleToAcrossDeg,
                        EndEdgeAngleToAcrossDeg = interval.EndEdgeAngleToAcrossDeg
                    });
                }
                else
                {
                    HoleInterval target = merged[merged.Count - 1];
                    if (interval.EndFt > target.EndFt)
                    {
                        target.EndFt = interval.EndFt;
                        target.EndEdgeAngleToAcrossDeg = interval.EndEdgeAngleToAcrossDeg;
                    }
                    target.StartEdgeAngleToAcrossDeg = System.Math.Max(
                        target.StartEdgeAngleToAcrossDeg,
                        interval.StartEdgeAngleToAcrossDeg);
                    target.EndEdgeAngleToAcrossDeg = System.Math.Max(
                        target.EndEdgeAngleToAcrossDeg,
                        interval.EndEdgeAngleToAcrossDeg);
                }
            }

            return new OpeningLineAnalysis
            {
                IsSupported = true,
                Intervals = merged
            };
        }

        /// <summary>
        /// Returns the angle between the across axis and the hole edge crossed nearest to a
        /// boundary, using the same cosine formula as the outer edge checks. A boundary with no
        /// crossing within 3 mm, such as an interval end at the line end, or a degenerate edge
        /// gives 0°.
        /// </summary>
        private static double FindBoundaryAngle(IList<EdgeIntersectionCandidate> crossings,
                                                double boundaryAlong,
                                                XYZ across)
        {
            if (crossings == null || crossings.Count == 0)
            {
                return 0.0;
            }

            EdgeIntersectionCandidate nearest = crossings
                .OrderBy(x => System.Math.Abs(x.AlongFt - boundaryAlong))
                .FirstOrDefault();
            if (nearest == null || System.Math.Abs(nearest.AlongFt - boundaryAlong) > MmToFt(3.0))
            {
                return 0.0;
            }

            XYZ edgeDir = new XYZ(nearest.EdgeB.U - nearest.EdgeA.U,
                                  nearest.EdgeB.V - nearest.EdgeA.V,
                                  0.0);
            if (edgeDir.GetLength() < 1e-9)
            {
                return 0.0;
            }

            edgeDir = edgeDir.Normalize();
            double cross = System.Math.Abs(edgeDir.X * across.X + edgeDir.Y * across.Y);
            cross = System.Math.Max(-1.0, System.Math.Min(1.0, cross));
            return System.Math.Acos(cross) * 180.0 / System.Math.PI;
        }

        /// <summary>
        /// Computes the bar-frame bounds of a polygon, skipping null vertices. It returns false for
        /// a null polygon, no non-null vertex, or an extent of 1e-9 ft or less in either direction;
        /// the out values are still written.
        /// </summary>
        private static bool TryGetProjectedBounds(
            IList<UV> polygon,
            XYZ d,
            XYZ across,
            out double minAlong,
            out double maxAlong,
            out double minAcross,
            out double maxAcross)
        {
            minAlong = double.MaxValue;
            maxAlong = double.MinValue;
            minAcross = double.MaxValue;
            maxAcross = double.MinValue;
            if (polygon == null)
            {
                return false;
            }

            foreach (UV p in polygon)
            {
                if (p == null)
                {
                    continue;
                }
                double along = p.U * d.X + p.V * d.Y;
                double aside = p.U * across.X + p.V * across.Y;
                minAlong = System.Math.Min(minAlong, along);
                maxAlong = System.Math.Max(maxAlong, along);
                minAcross = System.Math.Min(minAcross, aside);
                maxAcross = System.Math.Max(maxAcross, aside);
            }

            return minAlong != double.MaxValue &&
                   maxAlong - minAlong > 1e-9 &&
                   maxAcross - minAcross > 1e-9;
        }

        /// <summary>
        /// Returns the area shared by a subject polygon and a convex clip polygon. A convex subject
        /// is clipped directly; a non-convex one is split into triangles, each clipped and
        /// measured, and the areas are summed. NaN signals a failed triangulation, which the caller
        /// treats as unknown overlap.
        /// </summary>
        private static double CalculatePolygonIntersectionAreaWithConvexClipLocal(
            IList<UV> subjectPolygon,
            IList<UV> clipPolygon)
        {
            if (subjectPolygon == null || subjectPolygon.Count < 3 ||
                clipPolygon == null || clipPolygon.Count < 3)
            {
                return 0.0;
            }
            if (IsConvexPolygonLocal(subjectPolygon))
            {
                List<UV> clippedDirect = ClipPolygonByConvexPolygonLocal(subjectPolygon, clipPolygon);
                return clippedDirect == null || clippedDirect.Count < 3
                    ? 0.0
                    : GetPolygonAreaAbsLocal(clippedDirect);
            }

            List<List<UV>> triangles;
            if (!TryTriangulateSimplePolygonLocal(subjectPolygon, out triangles))
            {
                return double.NaN;
            }

            double area = 0.0;
            foreach (List<UV> triangle in triangles)
            {
                List<UV> clipped = ClipPolygonByConvexPolygonLocal(triangle, clipPolygon);
                if (clipped == null || clipped.Count < 3)
                {
                    continue;
                }
                area += GetPolygonAreaAbsLocal(clipped);
            }
            return area;
        }

        /// <summary>
        /// Ear-clipping triangulation of a simple polygon, run on a copy of its non-null points
        /// with a repeated closing point removed. The sign of the signed area fixes the winding, so
        /// the convexity tests work in either direction. Each pass removes the first convex vertex
        /// whose triangle contains no other remaining vertex; a pass without an ear returns false.
        /// </summary>
        private static bool TryTriangulateSimplePolygonLocal(
            IList<UV> polygon,
            out List<List<UV>> triangles)
        {
            triangles = new List<List<UV>>();
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            List<UV> working = polygon
                .Where(x => x != null)
                .Select(x => new UV(x.U, x.V))
                .ToList();
            RemoveClosingDuplicateLocal(working);
            if (working.Count < 3)
            {
                return false;
            }

            double signedArea = GetPolygonSignedAreaLocal(working);
            if (System.Math.Abs(signedArea) <= 1e-12)
            {
                return false;
            }
            double orientation = signedArea >= 0.0 ? 1.0 : -1.0;

            List<int> indices = Enumerable.Range(0, working.Count).ToList();
            int guard = 0;
            // The loop is capped at 4·n² passes, while an ordinary run removes one vertex per pass
            // and needs n − 3.
            int maximumIterations = working.Count * working.Count * 4;
            while (indices.Count > 3 && guard++ < maximumIterations)
            {
                bool earFound = false;
                for (int position = 0; position < indices.Count; position++)
                {
                    int aIndex = indices[(position - 1 + indices.Count) % indices.Count];
                    int bIndex = indices[position];
                    int cIndex = indices[(position + 1) % indices.Count];
                    UV a = working[aIndex];
                    UV b = working[bIndex];
                    UV c = working[cIndex];
                    // A positive orientation × turn marks a convex vertex for the polygon's
                    // winding; straight and reflex vertices are skipped.
                    double cross = Cross2(b.U - a.U, b.V - a.V, c.U - b.U, c.V - b.V);
                    if (orientation * cross <= 1e-12)
                    {
                        continue;
                    }

                    bool containsOtherPoint = false;
                    for (int other = 0; other < indices.Count; other++)
                    {
                        int otherIndex = indices[other];
                        if (otherIndex == aIndex || otherIndex == bIndex || otherIndex == cIndex)
                        {
                            continue;
                        }
                        if (IsPointInsideTriangleLocal(working[otherIndex], a, b, c, orientation))
                        {
                            containsOtherPoint = true;
                            break;
                        }
                    }
                    if (containsOtherPoint)
                    {
                        continue;
                    }

                    triangles.Add(new List<UV>
                    {
                        new UV(a.U, a.V),
                        new UV(b.U, b.V),
                        new UV(c.U, c.V)
                    });
                    indices.RemoveAt(position);
                    earFound = true;
                    break;
                }

                if (!earFound)
                {
                    return false;
                }
            }

            // The last three remaining indices form the final triangle.
            if (indices.Count == 3)
            {
                UV a = working[indices[0]];
                UV b = working[indices[1]];
                UV c = working[indices[2]];
                triangles.Add(new List<UV> { new UV(a.U, a.V), new UV(b.U, b.V), new UV(c.U, c.V) });
            }
            return triangles.Count > 0;
        }

        /// <summary>
        /// A point is inside or on the triangle when it lies on the inner side of all three edges
        /// for the given winding. The 1e-10 tolerance makes points on an edge count as inside, so
        /// they block that ear.
        /// </summary>
        private static bool IsPointInsideTriangleLocal(
            UV p,
            UV a,
            UV b,
            UV c,
            double orientation)
        {
            double ab = orientation * Cross2(b.U - a.U, b.V - a.V, p.U - a.U, p.V - a.V);
            double bc = orientation * Cross2(c.U - b.U, c.V - b.V, p.U - b.U, p.V - b.V);
            double ca = orientation * Cross2(a.U - c.U, a.V - c.V, p.U - c.U, p.V - c.V);
            const double tolerance = -1e-10;
            return ab >= tolerance && bc >= tolerance && ca >= tolerance;
        }

        /// <summary>
        /// A polygon is convex when every non-collinear turn has the same sign; null vertices and
        /// turns with |cross| ≤ 1e-10 are skipped. A polygon whose turns are all collinear returns
        /// false. Example: a rectangle gives four turns of one sign, while an L shape has one turn
        /// of the opposite sign.
        /// </summary>
        private static bool IsConvexPolygonLocal(IList<UV> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            double expectedSign = 0.0;
            int count = polygon.Count;
            for (int i = 0; i < count; i++)
            {
                UV a = polygon[i];
                UV b = polygon[(i + 1) % count];
                UV c = polygon[(i + 2) % count];
                if (a == null || b == null || c == null)
                {
                    continue;
                }
                double cross = Cross2(b.U - a.U, b.V - a.V, c.U - b.U, c.V - b.V);
                if (System.Math.Abs(cross) <= 1e-10)
                {
                    continue;
                }
                double sign = System.Math.Sign(cross);
                if (System.Math.Abs(expectedSign) <= 1e-12)
                {
                    expectedSign = sign;
                }
                else if (sign != expectedSign)
                {
                    return false;
                }
            }
            return System.Math.Abs(expectedSign) > 1e-12;
        }

        /// <summary>
        /// Sutherland–Hodgman clipping: each clip edge's half-plane cuts the subject in turn,
        /// keeping points on the inner side and adding crossing points where the polygon passes
        /// between sides. The clip polygon's signed area fixes which side is inner, so either
        /// winding works, but the clip must be convex. An empty intermediate result stops early and
        /// returns empty.
        /// </summary>
        private static List<UV> ClipPolygonByConvexPolygonLocal(
            IList<UV> subjectPolygon,
            IList<UV> clipPolygon)
        {
            List<UV> output = (subjectPolygon ?? new List<UV>()).Where(x => x != null).Select(
                x => new UV(x.U, x.V)).ToList();
            if (output.Count < 3 || clipPolygon == null || clipPolygon.Count < 3)
            {
                return new List<UV>();
            }

            double clipArea = GetPolygonSignedAreaLocal(clipPolygon);
            if (System.Math.Abs(clipArea) <= 1e-12)
            {
                return new List<UV>();
            }
            double orientation = clipArea >= 0.0 ? 1.0 : -1.0;

            for (int i = 0; i < clipPolygon.Count; i++)
            {
                UV edgeA = clipPolygon[i];
                UV edgeB = clipPolygon[(i + 1) % clipPolygon.Count];
                if (edgeA == null || edgeB == null)
                {
                    continue;
                }

                List<UV> input = output;
                output = new List<UV>();
                if (input.Count == 0)
                {
                    break;
                }

                UV previous = input[input.Count - 1];
                bool previousInside = IsInsideConvexClipEdgeLocal(previous, edgeA, edgeB, orientation, 1e-9);
                foreach (UV current in input)
                {
                    bool currentInside = IsInsideConvexClipEdgeLocal(current, edgeA, edgeB, orientation, 1e-9);
                    if (currentInside)
                    {
                        if (!previousInside)
                        {
                            UV intersection;
                            if (TryIntersectInfiniteLinesLocal(previous, current, edgeA, edgeB, out intersection))
                            {
                                AddUniqueUvLocal(output, intersection);
                            }
                        }
                        AddUniqueUvLocal(output, current);
                    }
                    else if (previousInside)
                    {
                        UV intersection;
                        if (TryIntersectInfiniteLinesLocal(previous, current, edgeA, edgeB, out intersection))
                        {
                            AddUniqueUvLocal(output, intersection);
                        }
                    }
                    previous = current;
                    previousInside = currentInside;
                }
                RemoveClosingDuplicateLocal(output);
            }

            RemoveClosingDuplicateLocal(output);
            return output;
        }

        /// <summary>
        /// Inner-side test for one clip edge: the cross product of the edge and the point offset,
        /// times the winding sign, must be at least −tolerance, so points on the edge count as
        /// inside.
        /// </summary>
        private static bool IsInsideConvexClipEdgeLocal(
            UV point,
            UV edgeA,
            UV edgeB,
            double orientation,
            double tolerance)
        {
            if (point == null || edgeA == null || edgeB == null)
            {
                return false;
            }
            double cross = Cross2(edgeB.U - edgeA.U,
                                  edgeB.V - edgeA.V,
                                  point.U - edgeA.U,
                                  point.V - edgeA.V);
            return orientation * cross >= -tolerance;
        }

        /// <summary>
        /// Intersects the line through segmentA–segmentB with the clip edge's line and returns the
        /// point on the segment. t is clamped to 0..1 so rounding cannot push the point past the
        /// segment. Parallel lines return false, and no point is added.
        /// </summary>
        private static bool TryIntersectInfiniteLinesLocal(
            UV segmentA,
            UV segmentB,
            UV clipA,
            UV clipB,
            out UV intersection)
        {
            intersection = null;
            if (segmentA == null || segmentB == null || clipA == null || clipB == null)
            {
                return false;
            }
            double rx = segmentB.U - segmentA.U;
            double ry = segmentB.V - segmentA.V;
            double sx = clipB.U - clipA.U;
            double sy = clipB.V - clipA.V;
            double denominator = Cross2(rx, ry, sx, sy);
            if (System.Math.Abs(denominator) <= 1e-12)
            {
                return false;
            }

            double t = Cross2(clipA.U - segmentA.U,
                              clipA.V - segmentA.V,
                              sx,
                              sy) / denominator;
            t = System.Math.Max(0.0, System.Math.Min(1.0, t));
            intersection = new UV(segmentA.U + rx * t, segmentA.V + ry * t);
            return true;
        }

        /// <summary>
        /// Appends a copy of the point unless it coincides with the last point within 1e-9 ft, so
        /// clipped output gets no zero-length edges.
        /// </summary>
        private static void AddUniqueUvLocal(List<UV> points, UV point)
        {
            if (points == null || point == null)
            {
                return;
            }
            if (points.Count > 0)
            {
                UV last = points[points.Count - 1];
                double du = last.U - point.U;
                double dv = last.V - point.V;
                if (du * du + dv * dv <= 1e-18)
                {
                    return;
                }
            }
            points.Add(new UV(point.U, point.V));
        }

        /// <summary>
        /// Removes the last point when it repeats the first within 1e-9 ft, so a polygon listed
        /// with an explicit closing point is handled as an open ring.
        /// </summary>
        private static void RemoveClosingDuplicateLocal(List<UV> points)
        {
            if (points == null || points.Count < 2)
            {
                return;
            }
            UV first = points[0];
            UV last = points[points.Count - 1];
            double du = first.U - last.U;
            double dv = first.V - last.V;
            if (du * du + dv * dv <= 1e-18)
            {
                points.RemoveAt(points.Count - 1);
            }
        }

        /// <summary>
        /// Shoelace formula: half the sum of cross products of consecutive vertices, positive for
        /// counter-clockwise order. Example: (0,0), (2,0), (2,2), (0,2) gives +4, and the reverse
        /// order gives −4. Null vertices are skipped.
        /// </summary>
        private static double GetPolygonSignedAreaLocal(IList<UV> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return 0.0;
            }
            double value = 0.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                UV a = polygon[i];
                UV b = polygon[(i + 1) % polygon.Count];
                if (a == null || b == null)
                {
                    continue;
                }
                value += a.U * b.V - b.U * a.V;
            }
            return 0.5 * value;
        }

        /// <summary>
        /// Absolute shoelace area, used for the zone area and for clipped pieces.
        /// </summary>
        private static double GetPolygonAreaAbsLocal(IList<UV> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return 0.0;
            }
            double area = 0.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                UV a = polygon[i];
                UV b = polygon[(i + 1) % polygon.Count];
                area += a.U * b.V - b.U * a.V;
            }
            return System.Math.Abs(0.5 * area);
        }

        // ---------------------------------------------------------------------
        // Проверка пересечения полигонов: проверяем как вершины, так и
        // пересечения рёбер.
        // ---------------------------------------------------------------------
        public static bool IntersectsAnySignificantHole(
            IList<UV> polygon,
            SlabPlacementContext slab)
        {
            // Returns true on the first hole that really intersects the zone, after the same
            // bounds prefilter as CalculateSignificantHoleOverlap. A missing zone, missing holes
            // or missing zone bounds give false.
            if (polygon == null || polygon.Count < 3 ||
                slab?.PlanarGeometry?.HoleLoops == null ||
                slab.PlanarGeometry.HoleLoops.Count == 0)
            {
                return false;
            }

            PlanarBounds2D zoneBounds = PlanarBounds2D.FromPoints(polygon);
            if (zoneBounds == null)
            {
                return false;
            }

            for (int i = 0; i < slab.PlanarGeometry.HoleLoops.Count; i++)
            {
                PlanarPolygonLoop hole = slab.PlanarGeometry.HoleLoops[i];
                if (hole?.Points == null || hole.Points.Count < 3)
                {
                    continue;
                }

                PlanarBounds2D holeBounds = i < slab.HoleBounds.Count
                    ? slab.HoleBounds[i]
                    : PlanarBounds2D.FromPoints(hole.Points);
                if (holeBounds != null && !zoneBounds.Intersects(holeBounds, 1e-9))
                {
                    continue;
                }

                if (PolygonsIntersect(polygon, hole.Points))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two polygons intersect when a vertex of either lies in or on the other, or when any pair
        /// of edges crosses or touches. The vertex tests catch one polygon lying wholly inside the
        /// other, which no edge crossing would show.
        /// </summary>
        public static bool PolygonsIntersect(IList<UV> a, IList<UV> b)
        {
            foreach (UV p in a)
            {
                if (IsPointInsideOrOnBoundary(p, b))
                {
                    return true;
                }
            }

            foreach (UV p in b)
            {
                if (IsPointInsideOrOnBoundary(p, a))
                {
                    return true;
                }
            }

            for (int i = 0; i < a.Count; i++)
            {
                UV p1 = a[i];
                UV p2 = a[(i + 1) % a.Count];

                for (int j = 0; j < b.Count; j++)
                {
                    UV q1 = b[j];
                    UV q2 = b[(j + 1) % b.Count];

                    if (SegmentsIntersect(p1, p2, q1, q2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Point-in-polygon test with a boundary snap. A point within PointToleranceFt of any edge
        /// counts as inside; otherwise an even-odd ray cast toward increasing U toggles for each
        /// straddling edge to the point's right. A null point or polygon, or fewer than three
        /// vertices, gives false.
        /// </summary>
        private static bool IsPointInsideOrOnBoundary(UV point, IList<UV> polygon)
        {
            if (point == null || polygon == null || polygon.Count < 3)
            {
                return false;
            }

            for (int i = 0; i < polygon.Count; i++)
            {
                UV a = polygon[i];
                UV b = polygon[(i + 1) % polygon.Count];

                if (DistancePointToSegment(point, a, b) <= PointToleranceFt)
                {
                    return true;
                }
            }

            bool inside = false;

            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                UV xi = polygon[i];
                UV xj = polygon[j];

                // An edge counts only when exactly one of its ends lies strictly above the point's
                // V, so horizontal edges never toggle. The 1e-12 floor on the denominator only
                // matters for nearly horizontal straddling edges.
                bool intersects =
                    (xi.V > point.V) != (xj.V > point.V) &&
                    point.U < (xj.U - xi.U) * (point.V - xi.V) / ((Math.Abs(xj.V - xi.V) < 1e-12) ? 1e-12 : (xj.V - xi.V)) + xi.U;

                if (intersects)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Segments cross properly when each one's ends lie strictly on opposite sides of the
        /// other's line, with PointToleranceFt as margin. Otherwise they touch when an end is
        /// collinear with the other segment and inside its bounding box.
        /// </summary>
        private static bool SegmentsIntersect(UV p1, UV p2, UV q1, UV q2)
        {
            double o1 = Orientation(p1, p2, q1);
            double o2 = Orientation(p1, p2, q2);
            double o3 = Orientation(q1, q2, p1);
            double o4 = Orientation(q1, q2, p2);

            if (((o1 > PointToleranceFt && o2 < -PointToleranceFt) ||
                 (o1 < -PointToleranceFt && o2 > PointToleranceFt)) &&
                ((o3 > PointToleranceFt && o4 < -PointToleranceFt) ||
                 (o3 < -PointToleranceFt && o4 > PointToleranceFt)))
            {
                return true;
            }

            if (Math.Abs(o1) <= PointToleranceFt && IsOnSegment(q1, p1, p2)) return true;
            if (Math.Abs(o2) <= PointToleranceFt && IsOnSegment(q2, p1, p2)) return true;
            if (Math.Abs(o3) <= PointToleranceFt && IsOnSegment(p1, q1, q2)) return true;
            if (Math.Abs(o4) <= PointToleranceFt && IsOnSegment(p2, q1, q2)) return true;

            return false;
        }

        /// <summary>
        /// Twice the signed area of triangle abc; it is positive when c lies left of the directed
        /// line a→b.
        /// </summary>
        private static double Orientation(UV a, UV b, UV c)
        {
            return (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
        }

        /// <summary>
        /// Bounding-box test widened by the tolerance. It is only meaningful for a point already
        /// found collinear with a–b, which is how SegmentsIntersect calls it.
        /// </summary>
        private static bool IsOnSegment(UV p, UV a, UV b)
        {
            return
                p.U >= Math.Min(a.U, b.U) - PointToleranceFt &&
                p.U <= Math.Max(a.U, b.U) + PointToleranceFt &&
                p.V >= Math.Min(a.V, b.V) - PointToleranceFt &&
                p.V <= Math.Max(a.V, b.V) + PointToleranceFt;
        }

        /// <summary>
        /// Distance from p to the nearest point of segment a–b; the projection parameter is clamped
        /// to 0..1 so that point stays on the segment. A segment shorter than 1e-9 ft is treated as
        /// the point a. Example: p = (1, 1) and a–b from (0, 0) to (2, 0) give 1.
        /// </summary>
        private static double DistancePointToSegment(UV p, UV a, UV b)
        {
            double dx = b.U - a.U;
            double dy = b.V - a.V;
            double len2 = dx * dx + dy * dy;

            if (len2 < 1e-18)
            {
                return Math.Sqrt((p.U - a.U) * (p.U - a.U) + (p.V - a.V) * (p.V - a.V));
            }

            double t = ((p.U - a.U) * dx + (p.V - a.V) * dy) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));

            double projU = a.U + t * dx;
            double projV = a.V + t * dy;

            double ddx = p.U - projU;
            double ddy = p.V - projV;

            return Math.Sqrt(ddx * ddx + ddy * ddy);
        }

        /// <summary>
        /// Mean of the non-null vertices, not the area centroid, so a zone with extra vertices on
        /// one side shifts toward them. With no non-null vertex it returns (0, 0).
        /// </summary>
        private static UV ComputeAveragePoint(IList<UV> points)
        {
            double u = 0.0;
            double v = 0.0;
            int count = 0;

            foreach (UV p in points)
            {
                if (p == null)
                {
                    continue;
                }

                u += p.U;
                v += p.V;
                count++;
            }

            if (count == 0)
            {
                return new UV(0.0, 0.0);
            }

            return new UV(u / count, v / count);
        }
    }
}

/*
 * Plain data carriers that pass slab geometry and per-zone A101 placement results between
 * services, with plan coordinates held as Revit UV points and distances in feet. PlanarBounds2D is
 * the only type with logic: an axis-aligned box built from a point list and a tolerant overlap
 * test between two such boxes. The remaining classes only record what a placement step decided
 * about a strip or zone: its polygon, the family kind, outer-edge conflicts, opening overlap and
 * full-cut figures. A101PerformanceProfile accumulates timings and counters across one run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace SmartRebar.Models
{
    // The picked slab in plan (feet): its outer loops and openings, as A101ZoneGeometryService and the handler read them.
    public class SlabPlanarGeometry
    {
        public IList<PlanarPolygonLoop> OuterLoops { get; set; } = new List<PlanarPolygonLoop>();
        public IList<PlanarPolygonLoop> HoleLoops { get; set; } = new List<PlanarPolygonLoop>();
        public double Elevation { get; set; }
    }

    public class PlanarPolygonLoop
    {
        public List<UV> Points { get; set; } = new List<UV>();
    }

    public class PlanarBounds2D
    {
        public double MinU { get; set; }
        public double MinV { get; set; }
        public double MaxU { get; set; }
        public double MaxV { get; set; }

        /// <summary>
        /// Returns null for a null or empty list, so callers must handle a missing box. Otherwise
        /// it makes one pass, and each of the four limits ends at that axis's extreme. For example,
        /// points (1,2) and (4,-1) give MinU 1, MinV -1, MaxU 4, MaxV 2.
        /// </summary>
        public static PlanarBounds2D FromPoints(IList<UV> points)
        {
            if (points == null || points.Count == 0)
                return null;

            // The minimums start at double.MaxValue and the maximums at double.MinValue (the most
            // negative double), so the first point sets all four limits.
            var b = new PlanarBounds2D { MinU = double.MaxValue, MinV = double.MaxValue, MaxU = double.MinValue, MaxV = double.MinValue };
            foreach (UV p in points)
            {
                b.MinU = Math.Min(b.MinU, p.U);
                b.MinV = Math.Min(b.MinV, p.V);
                b.MaxU = Math.Max(b.MaxU, p.U);
                b.MaxV = Math.Max(b.MaxV, p.V);
            }

            return b;
        }

        /// <summary>
        /// Closed-interval overlap on both axes, with each interval widened by tol. Boxes that only
        /// touch count as intersecting even at tol 0, and a null other never intersects. For
        /// example, U ranges [0,1] and [1.05,2] with tol 0.1 give 0 ≤ 2.1 and 1.05 ≤ 1.1, so the U
        /// axis overlaps.
        /// </summary>
        public bool Intersects(PlanarBounds2D other, double tol)
        {
            if (other == null) return false;
            return MinU <= other.MaxU + tol && other.MinU <= MaxU + tol &&
                   MinV <= other.MaxV + tol && other.MinV <= MaxV + tol;
        }
    }

    // The slab as the A101 placement sees it: the host floor, its plan, the openings that count, its faces.
    public class SlabPlacementContext
    {
        public Floor Floor { get; set; }
        public SlabPlanarGeometry PlanarGeometry { get; set; }
        public IList<PlanarBounds2D> HoleBounds { get; set; } = new List<PlanarBounds2D>();
        public double TopElevation { get; set; }
        public double BottomElevation { get; set; }
    }

    public class A101OuterEdgeConflictInfo
    {
        public A101OuterEdgeSide Side { get; set; }
        public double EdgeAlongFt { get; set; }
        public double InsideEndAlongFt { get; set; }
        public double InsideSpanFt { get; set; }
        public double OutsideOverhangFt { get; set; }
        public double OriginalMinAlongFt { get; set; }
        public double OriginalMaxAlongFt { get; set; }
        public double CenterAcrossFt { get; set; }
        public double EdgeAngleToAcrossDeg { get; set; }
        public XYZ EdgePoint { get; set; }
        public XYZ InsideCenterPoint { get; set; }
    }

    public class A101OuterEdgeStripPlan
    {
        /// <summary>
        /// Unlike PlanarPolygonLoop.Points, this list has no initializer and stays null until a
        /// planner sets it.
        /// </summary>
        public List<UV> Polygon { get; set; }
        public A101RebarFamilyKind FamilyKind { get; set; }
        /// <summary>
        /// A strip counts as one to reinforce unless the planner sets another action.
        /// </summary>
        public A101OuterEdgeStripAction OuterEdgeAction { get; set; } = A101OuterEdgeStripAction.Reinforce;
        public A101OuterEdgeConflictInfo OuterEdgeConflict { get; set; }
        public double MinAcrossFt { get; set; }
        public double MaxAcrossFt { get; set; }
        public double SourceBarLengthFt { get; set; }
        public string Diagnostic { get; set; }
        public string LocalFailureReason { get; set; }
        public string SourceKind { get; set; }
    }

    public class A101OpeningOverlapInfo
    {
        public double ZoneAreaSqFt { get; set; }
        public double IntersectionAreaSqFt { get; set; }
        public double Percent { get; set; }
        public bool HasIntersection { get; set; }
        public int IntersectingHoleCount { get; set; }
    }

    public class A101OpeningRecoverySummary
    {
        public bool FullCutApplied { get; set; }
        public double FullCutCoveragePercent { get; set; }
        public double FullCutCoveredWidthFt { get; set; }
        public double FullCutZoneWidthFt { get; set; }
        public double FullCutLeftResidualFt { get; set; }
        public double FullCutRightResidualFt { get; set; }
        public int FullCutHoleCount { get; set; }
        public int MaximumIntervalsAlongDetected { get; set; }
        public int MultiOpeningStripCount { get; set; }
        public string FullCutTrigger { get; set; }
    }

    // One IFC rebar family instance to place for a zone (or a strip of it).
    public class A101PreparedZone
    {
        public A101RebarFamilyKind FamilyKind { get; set; }
        public RebarLayer Layer { get; set; }
        public RebarZone Zone { get; set; }
        public LayerGenerationMapping Mapping { get; set; }
        public string ZoneId { get; set; }
        /// <summary>
        /// Null until set, like the strip plan's Polygon.
        /// </summary>
        public List<UV> Polygon { get; set; }
        public XYZ BarDirection { get; set; }
        public A101OuterEdgeConflictInfo OuterEdgeConflict { get; set; }
        public double SourceBarLengthFt { get; set; }
    }

    public class A101PerformanceProfile
    {
        /// <summary>
        /// Each Stopwatch is created once and exposed get-only, so repeated Start/Stop pairs add up
        /// over the life of the profile; the int counters are bumped separately by whoever times
        /// the calls.
        /// </summary>
        public Stopwatch CreateAndSet { get; } = new Stopwatch();
        public Stopwatch Regenerate { get; } = new Stopwatch();
        public Stopwatch BoundingBoxAlign { get; } = new Stopwatch();
        public Stopwatch Commit { get; } = new Stopwatch();
        public int RegenerateCalls { get; set; }
        public int BoundingBoxAlignAttempts { get; set; }
        public int BoundingBoxAlignFailures { get; set; }
        public int BoundingBoxMoves { get; set; }
    }
}

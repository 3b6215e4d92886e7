/*
 * Turns a grid of required reinforcement areas into rectangular rebar zones for one layer, checks
 * the chosen rebar against each zone's demand, and builds a scene object for each zone.
 * GenerateZones keeps the cells whose demand exceeds the background reinforcement and groups them
 * into 8-connected components. It slices each component into bands across the layer direction and
 * runs along it, then passes the zone list through a fixed chain of merge, split, cover-removal
 * and spacing steps. Only then does it number, validate, label and render the zones. PlanCellRebar
 * picks a diameter and step for an area, and the status helpers choose materials, colours and
 * label text. Every rendered zone is appended to the shared `has` list, which
 * OnMergeZonesButtonClicked checks before starting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    /// <summary>
    /// Runs only with ZoneDebugLogging on and two or more zones, and checks every pair once (i &lt;
    /// j), so n zones give n(n-1)/2 checks. Each pair is measured two ways: by the intersection of
    /// world-axis bounding boxes, and by the product of interval overlaps in the rotated main and
    /// perpendicular coordinates.
    /// </summary>
    private void LogZoneOverlaps(List<RebarZoneData> a, LiraZoneLayer b)
    {
        if (!ZoneDebugLogging || a == null || a.Count <= 1)
            return;

        for (int i = 0; i < a.Count; i++)
        {
            for (int j = i + 1; j < a.Count; j++)
            {
                RebarZoneData first = a[i];
                RebarZoneData second = a[j];
                ComputeZoneBounds(first, out float ax0, out float ax1, out float az0, out float az1);
                ComputeZoneBounds(second, out float bx0, out float bx1, out float bz0, out float bz1);

                float intersectX = GetOverlapLength(ax0, ax1, bx0, bx1);
                float intersectZ = GetOverlapLength(az0, az1, bz0, bz1);
                float intersectArea = intersectX * intersectZ;

                // Example: main intervals [0,2] and [1.5,3] overlap by 0.5, and perp intervals
                // [0,1] and [0.5,1] overlap by 0.5, so the expected overlap area is 0.25.
                float mainOverlap = GetOverlapLength(first.MainMin, first.MainMax, second.MainMin, second.MainMax);
                float perp = GetOverlapLength(first.PerpMin, first.PerpMax, second.PerpMin, second.PerpMax);
                float expectedOverlap = mainOverlap * perp;
                if (expectedOverlap <= 0.000001f)
                    continue;

                // The 0.000001 floor keeps the division below finite when a zone has zero visual
                // length or width.
                float firstNominal = Mathf.Max(0.000001f, first.VisualLengthMeters * first.VisualWidthMeters);
                float secondNominal = Mathf.Max(0.000001f, second.VisualLengthMeters * second.VisualWidthMeters);
                float denominator = Mathf.Min(firstNominal, secondNominal);
                // The overlap is measured against the smaller zone. With nominal areas 2 and 1.5,
                // an expected overlap of 0.25 gives 0.25 / 1.5 ≈ 0.167.
                float relativeOverlap = expectedOverlap / denominator;
                // A pair below 10% is still logged if its world bounding boxes really intersect.
                if (relativeOverlap < 0.10f && intersectArea <= 0.000001f)
                    continue;

                // The severity text switches at a relative overlap of 35%.
                string severity = relativeOverlap >= 0.35f ? Localization.StringTable.cyv() : Localization.StringTable.cyu();
                DebugLog(string.Format(Localization.StringTable.cyw(), severity, b, first.Id, first.LabelShort, second.Id, second.LabelShort) +
                      Localization.StringTable.cyx() + FormatFloat(intersectArea) + Localization.StringTable.cyy() + FormatFloat(expectedOverlap) +
                      Localization.StringTable.cyz() + FormatFloat(relativeOverlap * 100f) + Localization.StringTable.cza() + string.Format(Localization.StringTable.czb(), first.BaseZoneLengthMm, first.BaseZoneWidthMm, first.VisualZoneLengthMm, first.VisualZoneWidthMm) + string.Format(Localization.StringTable.czc(), second.BaseZoneLengthMm, second.BaseZoneWidthMm, second.VisualZoneLengthMm, second.VisualZoneWidthMm));
            }
        }
    }

    /// <summary>
    /// Converts the values j, k, l, m, n, p and q from millimetres to metres. j is used both as the
    /// corner gap limit and as the final minimum zone width, and o is the minimum number of cells
    /// per run. The grid a is indexed [ix, iz] in step with GridX and GridZ.
    /// </summary>
    private void GenerateZones(double[,] a, GameObject b, LiraZoneLayer c, bool d, int e, List<int> f, List<int> g,
        List<int> h, LiraTableImporter.LayerBackgroundInfo i, int j, int k, int l, int m, int n, int o, int p,
        int q, float r, float s)
    {
        // Without the grid coordinate arrays no cell has a position, so the method does nothing.
        if (a == null || b == null || GridX == null || GridZ == null)
            return;

        int nx = a.GetLength(0);
        int nz = a.GetLength(1);
        if (nx == 0 || nz == 0)
            return;

        float step = (float)StepMeters;
        // Each limit is clamped so that a zero or negative setting cannot produce negative sizes.
        float cornerGapLimit = UnityEngine.Mathf.Max(0f, j / 1000f);
        // The band height and the minimum zone length never fall below one grid step. Example: k =
        // 100 with a 0.2 m step gives 0.2, not 0.1.
        float minGap = Mathf.Max(step, k / 1000f);
        float splitAcross = Mathf.Max(0f, l / 1000f);
        float minZoneMain = Mathf.Max(step, m / 1000f);
        float maxZoneMain = Mathf.Max(minZoneMain, n / 1000f);
        float minZonePerp = Mathf.Max(0f, p / 1000f);
        float maxZonePerp = Mathf.Max(0f, q / 1000f);
        // With o forced to at least 1, a single isolated cell can still form a zone.
        o = Mathf.Max(1, o);
        float mainDirection = GetLayerAngle(c);
        Vector2 axisBasis = AngleToDirection(mainDirection);
        // The perpendicular axis is the main axis turned +90°: (x, y) becomes (-y, x), so the axis
        // (1, 0) gives (0, 1).
        Vector2 perpDirection = new Vector2(-axisBasis.y, axisBasis.x);
        // These are half the size of one grid cell as seen along each axis. Later steps use them
        // to turn cell centres into interval edges.
        float halfMain = ComputeProjectedHalfExtent(step, axisBasis);
        float halfPerp = ComputeProjectedHalfExtent(step, perpDirection);
        float heightBaseY = ComputeZoneElevation(a, e);
        DebugLog(string.Format(Localization.StringTable.czd(), c, d, FormatFloat(mainDirection), FormatFloat(axisBasis.x), FormatFloat(axisBasis.y), FormatFloat(perpDirection.x), FormatFloat(perpDirection.y)));

        // The key ix * nz + iz is unique because iz < nz. For example, with nz = 10, cell (3, 4)
        // gets key 34. Only cells that carry demand are stored.
        Dictionary<int, ZoneActiveCell> active = new Dictionary<int, ZoneActiveCell>(nx * nz / 4);
        for (int ix = 0; ix < nx; ix++)
        {
            for (int iz = 0; iz < nz; iz++)
            {
                double theoreticalAs = a[ix, iz];
                if (double.IsNaN(theoreticalAs) || theoreticalAs <= 0d) continue;
                // Only demand above the background layer's reinforcement counts. Example: 5.2
                // required with a 3.9 background gives a net of 1.3; a net of 1e-9 or less drops
                // the cell.
                double net = theoreticalAs - i.AsCm2;
                if (net <= 1e-9) continue;
                float x = (float)GridX[ix], z = (float)GridZ[iz];
                Vector2 center = new Vector2(x, z);
                // Each cell also gets its own rebar plan for its net area.
                active[ix * nz + iz] = new ZoneActiveCell { Ix = ix, Iz = iz, X = x, Z = z, MainCoord = Vector2.Dot(center, axisBasis), PerpCoord = Vector2.Dot(center, perpDirection), MainHalfExtent = halfMain, PerpHalfExtent = halfPerp, TheoreticalAs = theoreticalAs, NetAs = net, Plan = PlanCellRebar(net, f, g) };
            }
        }

        if (active.Count == 0)
        {
            DebugLog(string.Format(Localization.StringTable.cze(), c));
            return;
        }

        DebugLog(string.Format(Localization.StringTable.czf(), c, active.Count));

        // These are the eight neighbour offsets, diagonals included, so cells touching only at a
        // corner join the same component.
        int[] dxs = { -1, 0, 1, -1, 1, -1, 0, 1 };
        int[] dzs = { -1, -1, -1, 0, 0, 1, 1, 1 };
        HashSet<int> visited = new HashSet<int>();
        List<RebarZoneData> schema = new List<RebarZoneData>();
        int zc = 0;

        // Seeds are taken in main-then-perpendicular order, so component discovery, and with it
        // the temporary zone ids, follows a fixed order.
        foreach (int seed in active.Keys.OrderBy(v => active[v].MainCoord).ThenBy(v => active[v].PerpCoord))
        {
            if (visited.Contains(seed)) continue;
            List<ZoneActiveCell> comp = new List<ZoneActiveCell>(); var queue = new Queue<int>(); queue.Enqueue(seed); visited.Add(seed);
            // This is a breadth-first flood fill. A cell is marked visited when it is enqueued, so
            // each active cell joins exactly one component.
            while (queue.Count > 0) { int cur = queue.Dequeue(); var cell = active[cur]; comp.Add(cell); for (int dir = 0; dir < dxs.Length; dir++) { int nix = cell.Ix + dxs[dir], nzi = cell.Iz + dzs[dir]; if (nix < 0 || nix >= nx || nzi < 0 || nzi >= nz) continue; int nk = nix * nz + nzi; if (!visited.Contains(nk) && active.TryGetValue(nk, out _)) { visited.Add(nk); queue.Enqueue(nk); } } }
            if (comp.Count == 0) continue;
            zc++;
            DebugLog(string.Format(Localization.StringTable.czg(), c, zc, comp.Count) + Localization.StringTable.czh() + FormatFloat(comp.Min(v => v.MainCoord)) + Localization.StringTable.cqy() + FormatFloat(comp.Max(v => v.MainCoord)) + Localization.StringTable.czi() + FormatFloat(comp.Min(v => v.PerpCoord)) + Localization.StringTable.cqy() + FormatFloat(comp.Max(v => v.PerpCoord)) + Localization.StringTable.czj());
            float perpMin = comp.Min(v => v.PerpCoord);
            float perpMax = comp.Max(v => v.PerpCoord);
            // Example: a perpendicular span of 0.5 with minGap 0.2 gives floor(2.5) + 1 = 3 bands.
            // The 1e-4 term keeps a span of exactly 0.4 at 3 bands, so a cell lying at perpMax
            // still gets a band.
            int bands = Mathf.Max(1, Mathf.FloorToInt((perpMax - perpMin) / minGap + 1e-4f) + 1);
            for (int band = 0; band < bands; band++)
            {
                float bandStart = perpMin + band * minGap;
                float bandEnd = bandStart + minGap;
                // Bands are half-open, so a cell on a band boundary belongs to the later band
                // only.
                List<ZoneActiveCell> sorted = comp.Where(can => can.PerpCoord >= bandStart && can.PerpCoord < bandEnd).OrderBy(can => can.MainCoord).ToList();
                if (sorted.Count == 0) continue;
                DebugLog(string.Format(Localization.StringTable.czk(), c, zc, band + 1, bands, sorted.Count, FormatFloat(bandStart), FormatFloat(bandEnd)));
                var segment = new List<ZoneActiveCell>();
                // Turns the run of cells into one zone (stretched to the minimum length), then starts a new run.
                void EmitZone()
                {
                    // A run with fewer than o cells is dropped outright, but the run is still
                    // cleared below.
                    if (segment.Count >= o)
                    {
                        float mn = segment.Min(v => v.MainCoord - v.MainHalfExtent), mx = segment.Max(v => v.MainCoord + v.MainHalfExtent);
                        float pn = segment.Min(v => v.PerpCoord - v.PerpHalfExtent), px = segment.Max(v => v.PerpCoord + v.PerpHalfExtent);
                        // A short zone is widened around its centre. Example: edges [1.0, 1.4]
                        // with a minimum of 0.6 become [0.9, 1.5].
                        if (mx - mn < minZoneMain) { float cm = (mn + mx) * 0.5f; mn = cm - minZoneMain * 0.5f; mx = cm + minZoneMain * 0.5f; }
                        double maxNet = segment.Max(v => v.NetAs);
                        // The zone's rebar is planned for the largest net area in the run, so the
                        // heaviest cell governs the whole zone.
                        RebarZoneData z = CreateZoneData(c, d, e, heightBaseY, i, mainDirection, axisBasis, perpDirection, mn, mx, pn, px, segment.Count,
                            segment.Max(v => v.TheoreticalAs), segment.Sum(v => v.TheoreticalAs), maxNet, segment.Sum(v => v.NetAs), PlanCellRebar(maxNet, f, g), h);
                        // This is a temporary id. Final ids are assigned after sorting.
                        z.Id = c + "-tmp" + (schema.Count + 1);
                        schema.Add(z);
                    }
                    segment.Clear();
                }
                float lastRetained = 0f;
                for (int si = 0; si < sorted.Count; si++)
                {
                    ZoneActiveCell next = sorted[si];
                    if (segment.Count == 0) { segment.Add(next); lastRetained = next.MainCoord; continue; }
                    ZoneActiveCell prior = segment[segment.Count - 1];
                    // This is the clear distance between the edges of the last kept cell and the
                    // next one. Example: centres 1.0 and 1.6 with half extents 0.1 give 0.4; with
                    // splitAcross 0.3, the current run is closed.
                    float mainGap = next.MainCoord - lastRetained - next.MainHalfExtent - prior.MainHalfExtent;
                    float segmentStart = segment.Min(v => v.MainCoord);
                    // The span is measured from the first cell's centre to the next cell's far
                    // edge. If it passes maxZoneMain, a new run begins.
                    float segmentSpan = next.MainCoord + next.MainHalfExtent - segmentStart;
                    if (mainGap > splitAcross + 1e-6f || segmentSpan > maxZoneMain + 1e-6f) EmitZone();
                    segment.Add(next); lastRetained = next.MainCoord;
                }
                // This closes the last run of the band.
                EmitZone();
            }
        }

        // The order of these steps is fixed. SplitLargeZones and RemoveCoveredZones each run
        // twice, and the counts taken between steps feed only the summary log.
        int recallBaseline = schema.Count;
        schema = MergeOverlappingZones(schema, d, e, heightBaseY, i, h, minZonePerp, minGap, maxZoneMain);
        int mergedCount = schema.Count;
        schema = SplitLargeZones(schema, a, d, e, heightBaseY, i, f, g, h, minGap, cornerGapLimit, minZoneMain, o);
        int afterSafetyMerge = schema.Count;
        schema = RemoveCoveredZones(schema, r);
        int afterMergeReserve = schema.Count;
        schema = ResolveZoneOverlaps(schema, a, d, e, heightBaseY, i, f, g, h, cornerGapLimit, minZoneMain, o);
        int recallApplied = schema.Count;
        schema = SplitLargeZones(schema, a, d, e, heightBaseY, i, f, g, h, minGap, cornerGapLimit, minZoneMain, o);
        int afterNeighborSecondMerge = schema.Count;
        schema = MergeAdjacentZones(schema, d, e, heightBaseY, i, h, minZonePerp, maxZonePerp, maxZoneMain);
        int afterCriticalTransformation = schema.Count;
        schema = RemoveCoveredZones(schema, r);
        int afterFinalReserve = schema.Count;
        // Without the toggle, adaptive neighbour gaps are off.
        bool enableAdaptiveNeighbor = ZoneUseNeighborGapsToggle != null && ZoneUseNeighborGapsToggle.isOn;
        // A logger is passed only when debug logging is on. The returned trace is used here only
        // for the log message.
        var adaptiveTrace = RebarSpacing.SolveLayout(schema, s, minZonePerp, cornerGapLimit, minGap, enableAdaptiveNeighbor, ZoneDebugLogging ? new Action<string>(DebugLog) : null);
        DebugLog(string.Format(Localization.StringTable.czl(), c, adaptiveTrace.WidthChangedZones) + string.Format(Localization.StringTable.czm(), adaptiveTrace.OverlapCount, adaptiveTrace.SelectedOverlapCount) + string.Format(Localization.StringTable.czn(), adaptiveTrace.ClusterCount, adaptiveTrace.ClusteredBarCount) + string.Format(Localization.StringTable.czo(), adaptiveTrace.GrowCount, adaptiveTrace.ShiftedBarCount) + string.Format(Localization.StringTable.czp(), adaptiveTrace.OverLimitBars, adaptiveTrace.RemainderBars) + string.Format(Localization.StringTable.czq(), adaptiveTrace.ApplyChanges ? Localization.StringTable.czs() : Localization.StringTable.czr(), adaptiveTrace.AppliedAdjustments) + string.Format(Localization.StringTable.czt(), adaptiveTrace.AdjustedBarCount, adaptiveTrace.UnresolvedCount));

        // With j > 0, zones whose BaseZoneWidthMm is under j are dropped after spacing is solved.
        // j = 0 keeps every zone.
        if (j > 0)
        {
            int beforeZoneFilter = schema.Count;
            schema = schema.Where(can => can.BaseZoneWidthMm >= j).ToList();
            DebugLog(string.Format(Localization.StringTable.czu(), c, j, schema.Count, beforeZoneFilter));
        }
        DebugLog(string.Format(Localization.StringTable.czv(), c, recallBaseline, mergedCount) + string.Format(Localization.StringTable.czw(), afterSafetyMerge, afterMergeReserve) + string.Format(Localization.StringTable.czx(), recallApplied, afterNeighborSecondMerge) + string.Format(Localization.StringTable.czy(), afterCriticalTransformation) + string.Format(Localization.StringTable.czz(), afterFinalReserve));

        // This step also changes zone statuses and error messages, so it must run before the
        // labels are built below.
        int totalSkippedByPolicy = CountRebarErrors(schema, string.Format(Localization.StringTable.daa(), c));
        if (totalSkippedByPolicy > 0)
            DebugLog(string.Format(Localization.StringTable.dab(), c, totalSkippedByPolicy));

        // Final numbering goes by ascending z, then x, so ordinal 1 is the zone with the smallest
        // z.
        schema = schema
            .OrderBy(can => can.Center.z).ThenBy(can => can.Center.x).ToList();

        int ordinal = 0;
        foreach (RebarZoneData zone in schema)
        {
            // Numbering restarts at 1 on each call and replaces the temporary ids.
            zone.Id = string.Format(Localization.StringTable.dac(), c, ++ordinal);
            zone.LabelShort = BuildZoneLabel(zone);
            // Zones are appended to the shared list. This method never clears it.
            this.has.Add(zone);
            CreateZoneObject(b.transform, zone);
        }
        LogZoneOverlaps(schema, c);
    }

    /// <summary>
    /// Takes the largest non-NaN grid value (never below 0, since m starts at 0), scales it by
    /// RebarScale (negative values count as 0) and stacks layers by ZoneLayerOffset. Example: a
    /// maximum of 12, scale 0.01 and b = 3 give base + 0.12 + ZoneYOffset + 2 × ZoneLayerOffset.
    /// </summary>
    private float ComputeZoneElevation(double[,] a, int b)
    {
        int nx = a.GetLength(0), nz = a.GetLength(1); double m = 0;
        for (int x = 0; x < nx; x++) for (int z = 0; z < nz; z++) { double v = a[x, z]; if (!double.IsNaN(v) && v > m) m = v; }
        return BaseElevationMeters + (float)m * Mathf.Max(0f, RebarScale) + ZoneYOffset + (b - 1) * ZoneLayerOffset;
    }

    /// <summary>
    /// Always refreshes AsProvided and ReserveRatio first. Returns true only when this call newly
    /// marks the zone as an error. A zone already in error, or one whose rebar covers the demand,
    /// returns false. b is context text added to the message.
    /// </summary>
    private bool ValidateRebarSelection(RebarZoneData a, string b)
    {
        if (a == null) return false;
        double provided = 0d;
        if (a.SelectedDiameterMm > 0 && a.SelectedStepMm > 0)
            provided = ComputeProvidedArea(a.SelectedDiameterMm, a.SelectedStepMm);

        a.AsProvided = provided;
        // The ratio is 0 when the required area is effectively zero, which avoids division by
        // zero.
        a.ReserveRatio = a.AsRequiredMax > 0.000000001 ? provided / a.AsRequiredMax : 0d;

        if (a.Status == LiraZoneStatus.Error)
            return false;

        bool hasSelectedRebar = a.SelectedDiameterMm > 0 && a.SelectedStepMm > 0;
        // A negative required area is treated as 0, and a 1e-6 tolerance absorbs rounding.
        bool covers = hasSelectedRebar && provided + 0.000001d >= Math.Max(0d, a.AsRequiredMax);
        if (covers)
            return false;

        // The previous status is captured before it is overwritten so that the message can show
        // it.
        string oldStatus = a.Status.ToString();
        a.Status = LiraZoneStatus.Error;
        a.ErrorMessageShort = Localization.StringTable.cwg();
        string providedInfo = hasSelectedRebar
            ? string.Format(Localization.StringTable.dae(), a.SelectedDiameterMm, a.SelectedStepMm, provided)
            : Localization.StringTable.dad();
        a.ErrorMessageFull =
            Localization.StringTable.daf() + string.Format(Localization.StringTable.dag(), a.AsRequiredMax, providedInfo) +
            Localization.StringTable.dah() + oldStatus + Localization.StringTable.dai() + b + Localization.StringTable.jq();

        DebugLog(
            string.Format(Localization.StringTable.daj(), a.Layer, a.AsRequiredMax) +
            string.Format(Localization.StringTable.dak(), provided, a.SelectedDiameterMm, a.SelectedStepMm) +
            Localization.StringTable.dal() + oldStatus + Localization.StringTable.dam() + b + Localization.StringTable.dan());

        return true;
    }

    /// <summary>
    /// Counts only the zones newly flagged in this pass. Zones already in error are not counted
    /// again.
    /// </summary>
    private int CountRebarErrors(List<RebarZoneData> a, string b)
    {
        if (a == null || a.Count == 0) return 0;
        int errors = 0;
        for (int i = 0; i < a.Count; i++)
            if (ValidateRebarSelection(a[i], b)) errors++;
        return errors;
    }

    /// <summary>
    /// Zones already in error are skipped. The rest count when IsAreaSufficient fails with a 1e-6
    /// tolerance.
    /// </summary>
    private int CountUnresolvedZones(IEnumerable<RebarZoneData> a)
    {
        if (a == null) return 0;
        int warnings = 0;
        foreach (RebarZoneData z in a)
        {
            if (z == null || z.Status == LiraZoneStatus.Error) continue;
            if (!IsAreaSufficient(z, 0.000001d)) warnings++;
        }
        return warnings;
    }

    private string BuildZoneLabel(RebarZoneData a)
    {
        // The area is formatted with the invariant culture, so the decimal separator does not
        // depend on the user's locale.
        string area = a.AsRequiredMax.ToString(Localization.StringTable.bfo(), CultureInfo.InvariantCulture);
        if (a.Status == LiraZoneStatus.Ok)
            return string.Format(Localization.StringTable.dao(), area, a.SelectedDiameterMm, a.SelectedStepMm);
        if (a.Status == LiraZoneStatus.CutLengthError)
        {
            if (a.SelectedDiameterMm > 0 && a.SelectedStepMm > 0)
                return string.Format(Localization.StringTable.dap(), area, a.SelectedDiameterMm, a.SelectedStepMm);
            return area + Localization.StringTable.daq();
        }
        // Diameter and step appear in the label only when both are positive.
        if (a.SelectedDiameterMm > 0 && a.SelectedStepMm > 0 && !string.IsNullOrWhiteSpace(a.ErrorMessageShort))
            return string.Format(Localization.StringTable.dar(), area, a.SelectedDiameterMm, a.SelectedStepMm, a.ErrorMessageShort);
        if (!string.IsNullOrWhiteSpace(a.ErrorMessageShort)) return area + Localization.StringTable.das() + a.ErrorMessageShort;
        return area + Localization.StringTable.dat();
    }

    /// <summary>
    /// Cut-length errors report the full bar length before the cut when it is known. Other zones
    /// fall back from the full message to the short message to a default.
    /// </summary>
    private string BuildErrorDetail(RebarZoneData a)
    {
        if (a == null) return Localization.StringTable.dau();
        if (a.Status == LiraZoneStatus.CutLengthError)
        {
            if (a.FullBarLengthBeforeCutMm > 0)
                return string.Format(Localization.StringTable.dav(), a.FullBarLengthBeforeCutMm);
            return Localization.StringTable.daw();
        }
        if (!string.IsNullOrWhiteSpace(a.ErrorMessageFull)) return a.ErrorMessageFull;
        if (!string.IsNullOrWhiteSpace(a.ErrorMessageShort)) return a.ErrorMessageShort;
        return Localization.StringTable.dau();
    }

    /// <summary>
    /// Returns the first element that is at least a, in list order; for an ascending list that is
    /// the smallest such value. On failure, c keeps the value a.
    /// </summary>
    private bool TryFindAtLeast(int a, List<int> b, out int c)
    {
        c = a;
        if (b == null || b.Count == 0) return false;
        for (int i = 0; i < b.Count; i++) if (b[i] >= a) { c = b[i]; return true; }
        return false;
    }

    private ZoneCellPlan PlanCellRebar(double a, List<int> b, List<int> c)
    {
        ZoneCellPlan best = ZoneCellPlan.kft;
        ZoneCellPlan worst = ZoneCellPlan.kft;
        bool hasBest = false;
        bool hasWorst = false;

        // Configured options take precedence. Otherwise every diameter is combined with every
        // step, and one index serves as both priorities. Example: {10, 12} × {100, 200} gives
        // (10,100) 0, (10,200) 1, (12,100) 2, (12,200) 3.
        List<ZoneRebarOption> options = rebarOptions;
        if (options == null || options.Count == 0)
        {
            options = new List<ZoneRebarOption>();
            int priorityIndex = 0;
            if (b != null && c != null)
            {
                for (int i = 0; i < b.Count; i++)
                {
                    for (int j = 0; j < c.Count; j++)
                    {
                        options.Add(new ZoneRebarOption
                        {
                            DiameterMm = b[i],
                            StepMm = c[j],
                            DiamPriority = priorityIndex,
                            StepPriority = priorityIndex,
                            GroupIndex = 1
                        });
                        priorityIndex++;
                    }
                }
            }
        }

        for (int i = 0; i < options.Count; i++)
        {
            ZoneRebarOption option = options[i];
            int d = option.DiameterMm;
            int s = option.StepMm;
            if (d <= 0 || s <= 0)
                continue;

            // Area in cm² per metre: π d²/4 mm², divided by 100 to get cm², times 1000/s bars per
            // metre. Example: d = 12, s = 200 gives 1.131 × 5 ≈ 5.65.
            double area = Math.PI * d * d / 4d / 100d * 1000d / s;
            double reserve = area - a;

            ZoneCellPlan plan = new ZoneCellPlan
            {
                Exists = true,
                IsResolved = reserve >= -0.000000001,
                DiameterMm = d,
                StepMm = s,
                AsRequired = a,
                AsProvided = area,
                Reserve = reserve,
                DiamPriority = option.DiamPriority,
                StepPriority = option.StepPriority,
                ErrorShort = reserve >= -0.000000001 ? Localization.StringTable.hf() : Localization.StringTable.cwg()
            };

            // Covering options are compared only with each other through cbc, and shortfalls only
            // through cbd.
            if (plan.IsResolved)
            {
                if (!hasBest || ZoneCellPlan.cbc(plan, best))
                {
                    best = plan;
                    hasBest = true;
                }
            }
            else if (!hasWorst || ZoneCellPlan.cbd(plan, worst))
            {
                worst = plan;
                hasWorst = true;
            }
        }

        // Any covering option wins over all shortfalls. With only shortfalls, the chosen one is
        // returned marked unresolved. With no valid option, the plan has AsRequired and no rebar.
        if (hasBest) return best;
        if (hasWorst)
        {
            worst.Exists = true;
            worst.IsResolved = false;
            worst.ErrorShort = Localization.StringTable.cwg();
            return worst;
        }
        return new ZoneCellPlan
        {
            Exists = true,
            IsResolved = false,
            AsRequired = a,
            ErrorShort = Localization.StringTable.cwg()
        };
    }

    private static List<int> ParseDiameterList(string a)
    {
        List<int> values = new List<int>();
        if (string.IsNullOrWhiteSpace(a)) return values;

        // Example: "16; 12,12 0 abc" splits into five tokens. Parsing drops 0 and "abc", and
        // deduplicating and sorting gives [12, 16].
        string[] parts = a.Split(new char[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            int value;
            // A token is first parsed with the invariant culture, then with a culture named in the
            // string table.
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ||
                int.TryParse(part, NumberStyles.Integer, CultureInfo.GetCultureInfo(Localization.StringTable.cve()), out value))
            {
                if (value > 0) values.Add(value);
            }
        }

        return values.Distinct().OrderBy(v => v).ToList();
    }

    /// <summary>
    /// A non-Ok status, an insufficient area or any error text counts as an issue.
    /// </summary>
    private bool HasIssue(RebarZoneData a)
    {
        if (a == null) return false;
        if (a.Status != LiraZoneStatus.Ok) return true;
        if (!IsAreaSufficient(a, 0.000001d)) return true;
        if (!string.IsNullOrWhiteSpace(a.ErrorMessageShort)) return true;
        if (!string.IsNullOrWhiteSpace(a.ErrorMessageFull)) return true;
        return false;
    }

    private bool IsCutLengthError(RebarZoneData a)
    {
        return a != null && a.Status == LiraZoneStatus.CutLengthError;
    }

    private Material GetFillMaterial(RebarZoneData a)
    {
        // Cut-length errors take priority over other issues and fall back to the error material
        // when no cut-length material is assigned.
        if (IsCutLengthError(a)) return cutLengthFillMaterial != null ? cutLengthFillMaterial : errorFillMaterial;
        return HasIssue(a) ? errorFillMaterial : layerMaterialOne;
    }

    private Material GetOutlineMaterial(RebarZoneData a)
    {
        if (IsCutLengthError(a)) return cutLengthOutlineMaterial != null ? cutLengthOutlineMaterial : errorOutlineMaterial;
        return HasIssue(a) ? errorOutlineMaterial : layerMaterialFour;
    }

    private Material GetSelectedOutlineMaterial(RebarZoneData a)
    {
        if (IsCutLengthError(a)) return cutLengthOutlineMaterial != null ? cutLengthOutlineMaterial : errorOutlineMaterial;
        return HasIssue(a) ? errorOutlineMaterial : layerMaterialEight;
    }

    private Color GetLabelColor(RebarZoneData a)
    {
        // The three colours are RGBA: orange-brown for cut-length errors, dark red for other
        // issues, and near-black otherwise.
        if (IsCutLengthError(a)) return new Color(0.78f, 0.39f, 0.04f, 0.98f);
        return HasIssue(a) ? new Color(0.55f, 0.00f, 0.00f, 0.98f) : new Color(0.08f, 0.08f, 0.08f, 0.95f);
    }

    /// <summary>
    /// The quad primitive is unit-sized and is scaled to the zone footprint. The outline is set in
    /// local space on the ±0.5 corners, so it matches the quad's shape.
    /// </summary>
    private void CreateZoneObject(Transform a, RebarZoneData b)
    {
        // ===== Материалы по текущему статусу зоны =====
        Material normalFill = GetFillMaterial(b);
        Material normalOutline = GetOutlineMaterial(b);
        Material selectedOutline = GetSelectedOutlineMaterial(b);
        bool hasCriticalAttention = HasIssue(b);

        // ===== Полигон зоны =====
        GameObject zone = GameObject.CreatePrimitive(PrimitiveType.Quad);
        zone.name = b.Id;
        zone.transform.SetParent(a, false);
        MeshRenderer fillRenderer = zone.GetComponent<MeshRenderer>();
        fillRenderer.sharedMaterial = normalFill;

        // ===== Контур зоны =====
        LineRenderer outline = zone.AddComponent<LineRenderer>();
        outline.useWorldSpace = false;
        outline.loop = true;
        outline.positionCount = 4;
        outline.alignment = LineAlignment.TransformZ;
        outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        outline.receiveShadows = false;
        outline.numCornerVertices = 0;
        outline.numCapVertices = 0;
        // The line is 5% of the grid step, but never thinner than 8 mm. Example: a 0.5 m step
        // gives 0.025.
        outline.startWidth = UnityEngine.Mathf.Max(0.008f, (float)StepMeters * 0.05f);
        outline.endWidth = outline.startWidth;
        outline.sharedMaterial = normalOutline;
        // The corners sit slightly off the quad's plane along its local z.
        outline.SetPosition(0, new UnityEngine.Vector3(-0.5f, -0.5f, -0.001f));
        outline.SetPosition(1, new UnityEngine.Vector3(-0.5f, 0.5f, -0.001f));
        outline.SetPosition(2, new UnityEngine.Vector3(0.5f, 0.5f, -0.001f));
        outline.SetPosition(3, new UnityEngine.Vector3(0.5f, -0.5f, -0.001f));
        // The 0.01 floor keeps the scale from reaching zero for degenerate zones.
        float footprintLength = UnityEngine.Mathf.Max(0.01f, b.VisualLengthMeters);
        float footprintWidth = UnityEngine.Mathf.Max(0.01f, b.VisualWidthMeters);

        zone.transform.position = b.Center;
        // The 90° pitch lays the quad flat in the XZ plane, and the yaw turns it to the zone
        // angle.
        zone.transform.rotation = UnityEngine.Quaternion.Euler(90f, b.AngleDeg, 0f);
        zone.transform.localScale = new UnityEngine.Vector3(footprintLength, footprintWidth, 1f);

        // ===== Подпись зоны =====
        GameObject labelObject = new GameObject(Localization.StringTable.dax());
        labelObject.transform.SetParent(a, false);
        labelObject.transform.position = b.Center + UnityEngine.Vector3.up * ZoneLabelYOffset;
        labelObject.transform.rotation = GetZoneRotation(b);
        labelObject.transform.localScale = UnityEngine.Vector3.one;
        TextMeshPro label = labelObject.AddComponent<TextMeshPro>();
        label.text = b.LabelShort;
        label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = false;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.fontSize = ReadZoneLabelSize();
        label.color = GetLabelColor(b);
        label.outlineWidth = 0.06f;
        label.outlineColor = new UnityEngine.Color(1f, 1f, 1f, 0.92f);

        // Without the toggle, the label stays active.
        if (ZoneShowLabelsToggle != null) labelObject.SetActive(ZoneShowLabelsToggle.isOn);

        // ZoneView gets every renderer and material before cbe is called.
        ZoneView zoneView = zone.AddComponent<ZoneView>();
        zoneView.Owner = this;
        zoneView.Data = b;
        zoneView.FillRenderer = fillRenderer;
        zoneView.Outline = outline;
        zoneView.Label = label;
        zoneView.NormalFill = normalFill;
        zoneView.NormalOutline = normalOutline;
        zoneView.HoverOutline = hoverOutlineMaterial;
        zoneView.SelectedOutline = selectedOutline;
        zoneView.LabelRoot = labelObject;
        zoneView.cbe();
    }

    /// <summary>
    /// Passing true includes inactive children, so labels hidden earlier can be turned back on.
    /// </summary>
    public void SetLabelsVisible(bool a)
    {
        if (labelsRoot == null) return;
        TextMeshPro[] labels = labelsRoot.GetComponentsInChildren<TextMeshPro>(true);
        for (int i = 0; i < labels.Length; i++) labels[i].gameObject.SetActive(a);
    }

    public void OnMergeZonesButtonClicked()
    {
        // Merging needs at least two generated zones.
        if (has == null || has.Count < 2)
        {
            Debug.LogWarning(Localization.StringTable.day());
            return;
        }

        ClearSelection(false);
        bza();
        isHighlightActive = true;
        highlightedZone = null;
        // Unscaled time is used, so the deadline still passes while the game is paused or time is
        // slowed.
        autoCloseDeadline = Time.unscaledTime + TenthStepFactor;
        bzb(Localization.StringTable.daz());
    }
}

/*
 * Post-processes lists of rectangular reinforcement zones. Each zone is bounded by an interval
 * along its main axis and one along its perpendicular axis, within one layer. The two merge passes
 * join qualifying pairs through MergeZones, modify the list in place, and restart the scan after
 * every join until a full pass changes nothing. Other passes drop zones covered by a stronger
 * zone, cut over-wide zones into strips, and cut the overlap out of the weaker of two zones; the
 * cut pieces are rebuilt from the value grid by TryBuildZone. The file also holds material and
 * opacity helpers for zone renderers, and a debug log whose message count is capped and shared by
 * all these passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    /// <summary>
    /// Joins pairs that AreZonesEquivalent accepts when four tests all pass: the main and
    /// perpendicular gaps are within mergeGapTolerance, the perpendicular overlap covers at least
    /// 80% of the narrower zone, and the union box fits both length limits. Example: perpendicular
    /// ranges [0,1] and [0.1,1.2] overlap by 0.9 against a narrower width of 1.0, so the ratio is
    /// 0.9 and passes.
    /// </summary>
    private List<RebarZoneData> MergeOverlappingZones(List<RebarZoneData> merged, bool makeTop, int minDiameterMm, float minRequiredArea, LayerBackgroundInfo layerBackground, List<int> availableRebarDiameters, float mergeGapTolerance, float maxUnionPerpLength, float maxUnionMainLength)
    {
        // A null list yields a new empty list, while a list of zero or one entries comes back
        // unchanged.
        if (merged == null || merged.Count <= 1)
            return merged ?? new List<RebarZoneData>();

        bool mergedSomething;

        // Every merge removes one entry, so at most Count-1 merges happen. The scan then restarts
        // because RemoveAt shifts indices and the merged zone may now match zones it missed
        // before.
        do
        {
            mergedSomething = false;

            for (int i = 0; i < merged.Count; i++)
            {
                for (int j = i + 1; j < merged.Count; j++)
                {
                    RebarZoneData zA = merged[i];
                    RebarZoneData zB = merged[j];

                    if (!AreZonesEquivalent(zA, zB))
                        continue;

                    float aMainMin, aMainMax, aPerpMin, aPerpMax;
                    ComputeZoneBounds(zA, out aMainMin, out aMainMax, out aPerpMin, out aPerpMax);
                    float bMainMin, bMainMax, bPerpMin, bPerpMax;
                    ComputeZoneBounds(zB, out bMainMin, out bMainMax, out bPerpMin, out bPerpMax);

                    float gapMain = ComputeIntervalGap(aMainMin, aMainMax, bMainMin, bMainMax);
                    float gapPerp = ComputeIntervalGap(aPerpMin, aPerpMax, bPerpMin, bPerpMax);
                    float perpLengthA = Mathf.Max(0f, aPerpMax - aPerpMin);
                    float perpLengthB = Mathf.Max(0f, bPerpMax - bPerpMin);
                    float perpOverlap = GetOverlapLength(aPerpMin, aPerpMax, bPerpMin, bPerpMax);
                    // The 1e-6 floor prevents division by zero when a zone has no perpendicular
                    // extent; such a zone then gets a ratio of 0.
                    float minPerpLength = Mathf.Max(1e-6f, Mathf.Min(perpLengthA, perpLengthB));
                    float overlapRatio = Mathf.Clamp01(perpOverlap / minPerpLength);

                    float unionMainMin = Mathf.Min(aMainMin, bMainMin);
                    float unionMainMax = Mathf.Max(aMainMax, bMainMax);
                    float unionPerpMin = Mathf.Min(aPerpMin, bPerpMin);
                    float unionPerpMax = Mathf.Max(aPerpMax, bPerpMax);
                    float unionMainLength = Mathf.Max(0f, unionMainMax - unionMainMin);
                    float unionPerpLength = Mathf.Max(0f, unionPerpMax - unionPerpMin);

                    bool overlapMatch = overlapRatio >= 0.8f;
                    // The 1e-6 slack lets a union exactly at a limit pass despite float rounding;
                    // the gap tests use the same slack.
                    bool perpMatch = unionPerpLength <= maxUnionPerpLength + 1e-6f;
                    bool mainMatch = unionMainLength <= maxUnionMainLength + 1e-6f;
                    bool gapsMatch = gapMain <= mergeGapTolerance + 1e-6f && gapPerp <= mergeGapTolerance + 1e-6f;

                    if (gapsMatch && overlapMatch && perpMatch && mainMatch)
                    {
                        DebugLog(
                            $"Zones merged by overlap: {zA.Id} + {zB.Id} ({zA.LabelShort} + {zB.LabelShort}) | " +
                            $"gapMain={FormatFloat(gapMain)} m, gapPerp={FormatFloat(gapPerp)} m, " +
                            $"overlap={FormatFloat(overlapRatio * 100f)}%, union={FormatFloat(unionMainLength)} x {FormatFloat(unionPerpLength)} m."
                        );

                        // The merged zone takes slot i and j is removed; the break exits the inner
                        // loop and the check below exits the outer one.
                        merged[i] = MergeZones(zA, zB, makeTop, minDiameterMm, minRequiredArea, layerBackground, availableRebarDiameters);
                        merged.RemoveAt(j);
                        mergedSomething = true;
                        break;
                    }

                    // Only near pairs (gaps within tolerance) that fail another test are logged,
                    // so the log explains rejections without listing every distant pair.
                    if (gapsMatch)
                    {
                        DebugLog(
                            $"Zones not merged by overlap: {zA.Id} + {zB.Id} | " +
                            string.Format("overlapOk={0}, perpLengthOk={1}, mainLengthOk={2}", overlapMatch, perpMatch, mainMatch) +
                            $" | overlap={FormatFloat(overlapRatio * 100f)}%, union={FormatFloat(unionMainLength)} x {FormatFloat(unionPerpLength)} m."
                        );
                    }
                }

                if (mergedSomething)
                    break;
            }
        }
        while (mergedSomething);

        return merged;
    }

    /// <summary>
    /// Allows an adjacent merge only when both zones exist, share a layer, have status Ok, pass
    /// IsAreaSufficient, have a positive selected diameter and step, and use the identical diameter
    /// and step.
    /// </summary>
    private static bool CanMergeZones(RebarZoneData a, RebarZoneData b)
    {
        if (a == null || b == null)
            return false;

        if (a.Layer != b.Layer)
            return false;

        if (a.Status != LiraZoneStatus.Ok || b.Status != LiraZoneStatus.Ok)
            return false;

        if (!IsAreaSufficient(a, 1e-6) || !IsAreaSufficient(b, 1e-6))
            return false;

        if (a.SelectedDiameterMm <= 0 || a.SelectedStepMm <= 0)
            return false;

        if (b.SelectedDiameterMm <= 0 || b.SelectedStepMm <= 0)
            return false;

        return a.SelectedDiameterMm == b.SelectedDiameterMm &&
               a.SelectedStepMm == b.SelectedStepMm;
    }

    /// <summary>
    /// Joins touching zones with identical rebar. The perpendicular gap must be within tolerance,
    /// and the main intervals must overlap or sit within tolerance. The main-axis centres must also
    /// lie within maxCenterOffset, and the union must not exceed maxUnionMainLength. Example: main
    /// ranges [0,2] and [0.1,2.1] have centres 1.0 and 1.1, an offset of 0.1.
    /// </summary>
    private List<RebarZoneData> MergeAdjacentZones(List<RebarZoneData> merged, bool makeTop, int minDiameterMm, float minRequiredArea, LayerBackgroundInfo layerBackground, List<int> availableRebarDiameters, float mergeGapTolerance, float maxCenterOffset, float maxUnionMainLength)
    {
        // A maxCenterOffset of 1e-6 or less disables the whole pass and returns the list
        // unchanged.
        if (merged == null || merged.Count <= 1 || maxCenterOffset <= 1e-6f)
            return merged ?? new List<RebarZoneData>();

        bool mergedSomething;

        do
        {
            mergedSomething = false;

            for (int i = 0; i < merged.Count; i++)
            {
                for (int j = i + 1; j < merged.Count; j++)
                {
                    RebarZoneData zA = merged[i];
                    RebarZoneData zB = merged[j];

                    if (!CanMergeZones(zA, zB))
                        continue;

                    float aMainMin, aMainMax, aPerpMin, aPerpMax;
                    ComputeZoneBounds(zA, out aMainMin, out aMainMax, out aPerpMin, out aPerpMax);
                    float bMainMin, bMainMax, bPerpMin, bPerpMax;
                    ComputeZoneBounds(zB, out bMainMin, out bMainMax, out bPerpMin, out bPerpMax);

                    float gapPerp = ComputeIntervalGap(aPerpMin, aPerpMax, bPerpMin, bPerpMax);
                    float gapMain = ComputeIntervalGap(aMainMin, aMainMax, bMainMin, bMainMax);
                    float mainOverlap = GetOverlapLength(aMainMin, aMainMax, bMainMin, bMainMax);

                    bool perpTouch = gapPerp <= mergeGapTolerance + 1e-6f;
                    // Any main overlap above 1e-6 counts as touching, whatever gapMain reports.
                    bool mainTouch = mainOverlap > 1e-6f || gapMain <= mergeGapTolerance + 1e-6f;

                    if (!perpTouch || !mainTouch)
                        continue;

                    // Only main-axis midpoints are compared, so zones lying side by side across
                    // the perpendicular axis join only when they are aligned lengthwise; the logs
                    // show the offset multiplied by 1000.
                    float centerA = (aMainMin + aMainMax) * 0.5f;
                    float centerB = (bMainMin + bMainMax) * 0.5f;
                    float centerOffset = Mathf.Abs(centerA - centerB);

                    if (centerOffset > maxCenterOffset + 1e-6f)
                        continue;

                    float unionMainMin = Mathf.Min(aMainMin, bMainMin);
                    float unionMainMax = Mathf.Max(aMainMax, bMainMax);
                    float unionPerpMin = Mathf.Min(aPerpMin, bPerpMin);
                    float unionPerpMax = Mathf.Max(aPerpMax, bPerpMax);
                    float unionMainLength = Mathf.Max(0f, unionMainMax - unionMainMin);
                    float unionPerpLength = Mathf.Max(0f, unionPerpMax - unionPerpMin);

                    // An over-long union is only logged; the pair is skipped and the scan moves on
                    // to the next j without restarting.
                    if (unionMainLength > maxUnionMainLength + 1e-6f)
                    {
                        DebugLog(
                            $"Adjacent zones not merged, union too long: {zA.Id} + {zB.Id} | " +
                            string.Format("d{0} / {1} mm", zA.SelectedDiameterMm, zA.SelectedStepMm) +
                            $" | centerOffset={FormatFloat(centerOffset * 1000f)} mm, union={FormatFloat(unionMainLength)} x {FormatFloat(unionPerpLength)} m."
                        );
                    }
                    else
                    {
                        DebugLog(
                            $"Adjacent zones merged: {zA.Id} + {zB.Id} | " +
                            string.Format("d{0} / {1} mm", zA.SelectedDiameterMm, zA.SelectedStepMm) +
                            $" | centerOffset={FormatFloat(centerOffset * 1000f)} mm (limit {FormatFloat(maxCenterOffset * 1000f)} mm), " +
                            $"gap={FormatFloat(gapPerp * 1000f)} mm, union={FormatFloat(unionMainLength)} x {FormatFloat(unionPerpLength)} m."
                        );

                        merged[i] = MergeZones(zA, zB, makeTop, minDiameterMm, minRequiredArea, layerBackground, availableRebarDiameters);
                        merged.RemoveAt(j);
                        mergedSomething = true;
                        break;
                    }
                }

                if (mergedSomething)
                    break;
            }
        }
        while (mergedSomething);

        return merged;
    }

    /// <summary>
    /// Two resolved plans are equal when diameter and step match. Two unresolved plans are equal
    /// when their ErrorShort texts match, with null counted as empty. A resolved and an unresolved
    /// plan are never equal.
    /// </summary>
    private static bool AreCellPlansEqual(ZoneCellPlan a, ZoneCellPlan b)
    {
        if (a.IsResolved != b.IsResolved)
            return false;

        if (a.IsResolved)
            return a.DiameterMm == b.DiameterMm && a.StepMm == b.StepMm;

        return (a.ErrorShort ?? "") == (b.ErrorShort ?? "");
    }

    /// <summary>
    /// Starts from a copy of the template, or from the Standard shader when there is none, and
    /// makes it transparent. The full colour c is written when there is no template, when forced,
    /// or when preserveAlpha is false; otherwise the template's colour stays and only its alpha
    /// becomes c.a. The parameter hides the field of the same name, so only the argument is read
    /// here.
    /// </summary>
    private Material CreateZoneMaterial(Color c, Material ZoneLineMaterialTemplate, bool forceNewMaterial = false, bool preserveAlpha = true)
    {
        Material m;

        if (ZoneLineMaterialTemplate != null)
        {
            m = new Material(ZoneLineMaterialTemplate);
        }
        else
        {
            m = new Material(Shader.Find("Standard"));
        }

        ConfigureTransparentMaterial(m);

        if (ZoneLineMaterialTemplate == null || forceNewMaterial || !preserveAlpha)
        {
            SetMaterialColor(m, c);
        }
        else
        {
            SetMaterialOpacity(m, c.a);
        }

        return m;
    }

    /// <summary>
    /// Uses the field template when set; otherwise it tries the Sprites/Default, UI/Default and
    /// Standard shaders in that order. Unlike CreateZoneMaterial, no transparency setup is done
    /// here.
    /// </summary>
    private Material CreateZoneLineMaterial(Color c, bool forceNewMaterial = false)
    {
        Shader shader = ZoneLineMaterialTemplate != null
            ? ZoneLineMaterialTemplate.shader
            : (Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Standard"));

        Material m = ZoneLineMaterialTemplate != null ? new Material(ZoneLineMaterialTemplate) : new Material(shader);

        // The template's own colour is kept only when a template exists, nothing is forced, and
        // UseZoneLineMaterialTemplateAsIs is true.
        if (ZoneLineMaterialTemplate == null || forceNewMaterial || !UseZoneLineMaterialTemplateAsIs)
        {
            SetMaterialColor(m, c);
        }

        return m;
    }

    /// <summary>
    /// Writes the clamped 0..1 value back into the field before pushing it to every ZoneView.
    /// </summary>
    private void ApplyClampedOpacity()
    {
        ZoneOpacity = Mathf.Clamp01(ZoneOpacity);
        RefreshZoneComponents();
    }

    /// <summary>
    /// Sets alpha through a MaterialPropertyBlock, so the shared material asset and other renderers
    /// using it are not changed. RGB comes from the shared material and alpha from ZoneOpacity
    /// clamped to 0..1.
    /// </summary>
    public void ApplyOpacityToRenderer(Renderer renderer, Material sharedMaterial)
    {
        if (renderer == null || sharedMaterial == null)
            return;

        float op = Mathf.Clamp01(ZoneOpacity);
        var block = new MaterialPropertyBlock();
        // Reading the current block first keeps any other per-renderer overrides already set on
        // this renderer.
        renderer.GetPropertyBlock(block);

        if (sharedMaterial.HasProperty("_Color"))
        {
            Color c = sharedMaterial.GetColor("_Color");
            c.a = op;
            block.SetColor("_Color", c);
        }
        // Both colour names are set when present, because different shaders read one or the other.
        if (sharedMaterial.HasProperty("_BaseColor"))
        {
            Color c = sharedMaterial.GetColor("_BaseColor");
            c.a = op;
            block.SetColor("_BaseColor", c);
        }
        renderer.SetPropertyBlock(block);
    }

    private void RefreshZoneComponents()
    {
        if (labelsRoot == null)
            return;

        // Passing true includes inactive children, so hidden views also pick up the opacity;
        // without labelsRoot nothing is refreshed.
        ZoneView[] views = labelsRoot.GetComponentsInChildren<ZoneView>(true);
        for (int i = 0; i < views.Length; i++)
        {
            views[i].ApplyOpacityNow();
        }
    }

    /// <summary>
    /// Reads alpha from _BaseColor first, then _Color, then the material's main colour; a null
    /// material counts as fully opaque (1).
    /// </summary>
    private static float GetMaterialOpacity(Material m)
    {
        if (m == null)
            return 1f;

        if (m.HasProperty("_BaseColor"))
            return m.GetColor("_BaseColor").a;

        if (m.HasProperty("_Color"))
            return m.GetColor("_Color").a;

        return m.color.a;
    }

    /// <summary>
    /// Writes the whole colour, including RGB, to the main colour and to whichever of the two named
    /// colour properties the shader exposes.
    /// </summary>
    private static void SetMaterialColor(Material m, Color c)
    {
        if (m == null)
            return;

        m.color = c;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
    }

    /// <summary>
    /// Changes only alpha, clamped to 0..1, on each colour slot and keeps each slot's existing RGB.
    /// </summary>
    private static void SetMaterialOpacity(Material m, float baseA)
    {
        if (m == null)
            return;

        baseA = Mathf.Clamp01(baseA);
        Color c = m.color;
        c.a = baseA;
        m.color = c;

        if (m.HasProperty("_BaseColor"))
        {
            Color bc = m.GetColor("_BaseColor");
            bc.a = baseA;
            m.SetColor("_BaseColor", bc);
        }

        if (m.HasProperty("_Color"))
        {
            Color cc = m.GetColor("_Color");
            cc.a = baseA;
            m.SetColor("_Color", cc);
        }
    }

    /// <summary>
    /// Shaders whose name contains "Standard" get alpha blending (SrcAlpha, OneMinusSrcAlpha), no
    /// depth writes, the alpha-blend keyword and the Transparent render queue. The property-driven
    /// settings below then apply to any shader that exposes those properties.
    /// </summary>
    private static void ConfigureTransparentMaterial(Material m)
    {
        if (m == null)
            return;

        if (m.shader != null && m.shader.name.Contains("Standard"))
        {
            m.SetFloat("_Surface", 2f);
            m.SetOverrideTag("RenderType", "Opaque");
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        if (m.HasProperty("_Mode"))
            m.SetFloat("_Mode", 1f);
        if (m.HasProperty("_Blend"))
            m.SetFloat("_Blend", 0f);
        if (m.HasProperty("_AlphaClip"))
            m.SetFloat("_AlphaClip", 0f);
        if (m.HasProperty("_ZWrite"))
            m.SetFloat("_ZWrite", 0f);
    }

    /// <summary>
    /// Length of the common part of two intervals, never negative: [0,3] and [2,5] give
    /// min(3,5)-max(0,2)=1, and disjoint intervals give 0.
    /// </summary>
    private static float GetOverlapLength(float aMin, float aMax, float bMin, float bMax)
    {
        return Mathf.Max(0f, Mathf.Min(aMax, bMax) - Mathf.Max(aMin, bMin));
    }

    /// <summary>
    /// Uses the stored MainMin..PerpMax fields directly rather than ComputeZoneBounds, and clamps
    /// reversed extents to 0.
    /// </summary>
    private static float GetZoneArea(RebarZoneData z)
    {
        if (z == null)
            return 0f;

        float mainLength = Mathf.Max(0f, z.MainMax - z.MainMin);
        float perpLength = Mathf.Max(0f, z.PerpMax - z.PerpMin);
        return mainLength * perpLength;
    }

    /// <summary>
    /// Decides whether big may absorb small. Big must share small's layer, not be Error, carry
    /// rebar, require strictly more, provide at least small's requirement, and be strictly larger
    /// in area. Coverage is the overlap area divided by small's area. Example: small [0,1]x[0,1]
    /// against big [0.5,3]x[0,2] overlaps 0.5x1, giving coverage 0.5.
    /// </summary>
    private bool TryGetCoverageRatio(RebarZoneData small, RebarZoneData big, float minCoverage, out float coverage)
    {
        // Early rejections leave coverage at 0.
        coverage = 0f;

        if (small == null || big == null)
            return false;

        if (ReferenceEquals(small, big))
            return false;

        if (small.Layer != big.Layer)
            return false;

        if (big.Status == LiraZoneStatus.Error)
            return false;

        if (big.SelectedDiameterMm <= 0 || big.SelectedStepMm <= 0)
            return false;

        // The strict requirement makes the relation one-way, so two zones with equal AsRequiredMax
        // never remove each other.
        if (big.AsRequiredMax <= small.AsRequiredMax + 1e-6)
            return false;

        if (big.AsProvided + 1e-6 < small.AsRequiredMax)
            return false;

        ZoneBaseRect rectSmall = new ZoneBaseRect
        {
            MainMin = small.MainMin,
            MainMax = small.MainMax,
            PerpMin = small.PerpMin,
            PerpMax = small.PerpMax
        };

        ZoneBaseRect rectBig = new ZoneBaseRect
        {
            MainMin = big.MainMin,
            MainMax = big.MainMax,
            PerpMin = big.PerpMin,
            PerpMax = big.PerpMax
        };

        // The 1e-6 floor keeps the division defined for a zone with no area.
        float smallArea = Mathf.Max(1e-6f, GetZoneArea(small));

        if (Mathf.Max(1e-6f, GetZoneArea(big)) <= smallArea + 1e-6f)
            return false;

        float overlapMain = GetOverlapLength(rectSmall.MainMin, rectSmall.MainMax, rectBig.MainMin, rectBig.MainMax);
        float overlapPerp = GetOverlapLength(rectSmall.PerpMin, rectSmall.PerpMax, rectBig.PerpMin, rectBig.PerpMax);
        float overlapArea = overlapMain * overlapPerp;

        coverage = Mathf.Clamp01(overlapArea / smallArea);
        return coverage + 1e-6f >= Mathf.Clamp01(minCoverage);
    }

    /// <summary>
    /// Visits candidate containers from the highest AsRequiredMax down, breaking ties by larger
    /// area. Each container still kept removes every other kept zone that it covers by at least
    /// minCoverage (clamped to 0..1). A zone already removed is never used as a container.
    /// </summary>
    private List<RebarZoneData> RemoveCoveredZones(List<RebarZoneData> zones, float minCoverage)
    {
        if (zones == null || zones.Count <= 1)
            return zones ?? new List<RebarZoneData>();

        minCoverage = Mathf.Clamp01(minCoverage);

        bool[] keep = new bool[zones.Count];
        // Null slots start as not kept, so they are never compared and never returned.
        for (int i = 0; i < keep.Length; i++)
            keep[i] = zones[i] != null;

        var order = Enumerable.Range(0, zones.Count)
            .Where(idx => zones[idx] != null)
            .OrderByDescending(idx => zones[idx].AsRequiredMax)
            .ThenByDescending(idx => GetZoneArea(zones[idx]))
            .ToList();

        for (int oi = 0; oi < order.Count; oi++)
        {
            int bi = order[oi];
            if (!keep[bi])
                continue;

            RebarZoneData big = zones[bi];

            for (int si = 0; si < zones.Count; si++)
            {
                if (si == bi || !keep[si])
                    continue;

                RebarZoneData small = zones[si];

                if (TryGetCoverageRatio(small, big, minCoverage, out float coverageFrac))
                {
                    DebugLog(
                        $"Zone removed as covered: {small.Id} {small.LabelShort} inside {big.Id} {big.LabelShort} | " +
                        $"coverage={FormatFloat(coverageFrac * 100f)}% (min {FormatFloat(minCoverage * 100f)}%), " +
                        $"AsRequired={small.AsRequiredMax.ToString("0.##", CultureInfo.InvariantCulture)} vs {big.AsRequiredMax.ToString("0.##", CultureInfo.InvariantCulture)}.");
                    keep[si] = false;
                }
            }
        }

        // Survivors keep their input order.
        return zones.Where((z, idx) => keep[idx] && z != null).ToList();
    }

    /// <summary>
    /// Unlike GetZoneArea, the rectangle comes from ComputeZoneBounds.
    /// </summary>
    private ZoneBaseRect GetBaseRect(RebarZoneData z)
    {
        float mainMin, mainMax, perpMin, perpMax;
        ComputeZoneBounds(z, out mainMin, out mainMax, out perpMin, out perpMax);

        return new ZoneBaseRect
        {
            MainMin = mainMin,
            MainMax = mainMax,
            PerpMin = perpMin,
            PerpMax = perpMax
        };
    }

    /// <summary>
    /// Intersects the two zones' bounding rectangles when they share a layer. The result is
    /// rejected if either side is at most perpTolerance or the area is at most its square. Example:
    /// with tolerance 0.01, an overlap of 0.5 x 0.005 fails on the perpendicular side.
    /// </summary>
    private bool TryGetIntersection(
        RebarZoneData a,
        RebarZoneData b,
        float perpTolerance,
        out ZoneBaseRect overlapRect)
    {
        overlapRect = default;

        if (a == null || b == null || a.Layer != b.Layer)
            return false;

        ZoneBaseRect rectA = GetBaseRect(a);
        ZoneBaseRect rectB = GetBaseRect(b);

        float mainMin = Mathf.Max(rectA.MainMin, rectB.MainMin);
        float mainMax = Mathf.Min(rectA.MainMax, rectB.MainMax);
        float perpMin = Mathf.Max(rectA.PerpMin, rectB.PerpMin);
        float perpMax = Mathf.Min(rectA.PerpMax, rectB.PerpMax);

        if (mainMax - mainMin <= perpTolerance || perpMax - perpMin <= perpTolerance)
            return false;

        overlapRect = new ZoneBaseRect
        {
            MainMin = mainMin,
            MainMax = mainMax,
            PerpMin = perpMin,
            PerpMax = perpMax
        };

        return overlapRect.Area > perpTolerance * perpTolerance;
    }

    /// <summary>
    /// A zone counts as usable only if it is not null, not Error, has a positive diameter and step,
    /// and passes IsAreaSufficient.
    /// </summary>
    private static bool IsUsableZone(RebarZoneData z)
    {
        return z != null &&
               z.Status != LiraZoneStatus.Error &&
               z.SelectedDiameterMm > 0 &&
               z.SelectedStepMm > 0 &&
               IsAreaSufficient(z, 1e-6);
    }

    /// <summary>
    /// A zone can dominate only if it is usable and its AsProvided reaches the other's
    /// AsRequiredMax; if neither does, it returns false. Example: a provides 5 and requires 4, b
    /// provides 3 and requires 2; a covers b (5 &gt;= 2) but b misses a (3 &lt; 4), so a dominates.
    /// </summary>
    private bool TryPickDominantZone(RebarZoneData a, RebarZoneData b, out RebarZoneData dominant, out RebarZoneData weaker)
    {
        dominant = null;
        weaker = null;

        if (a == null || b == null || a.Layer != b.Layer)
            return false;

        bool aCoversB = IsUsableZone(a) && a.AsProvided + 1e-6 >= b.AsRequiredMax;
        bool bCoversA = IsUsableZone(b) && b.AsProvided + 1e-6 >= a.AsRequiredMax;

        if (!aCoversB && !bCoversA)
            return false;

        if (aCoversB && !bCoversA)
        {
            dominant = a;
            weaker = b;
            return true;
        }

        if (bCoversA && !aCoversB)
        {
            dominant = b;
            weaker = a;
            return true;
        }

        // Reached only when each covers the other. The tie-breaks are larger AsProvided, then
        // larger AsRequiredMax, then larger base area, with a winning exact area ties.
        if (a.AsProvided > b.AsProvided + 1e-6)
        {
            dominant = a;
            weaker = b;
            return true;
        }

        if (b.AsProvided > a.AsProvided + 1e-6)
        {
            dominant = b;
            weaker = a;
            return true;
        }

        if (a.AsRequiredMax > b.AsRequiredMax + 1e-6)
        {
            dominant = a;
            weaker = b;
            return true;
        }

        if (b.AsRequiredMax > a.AsRequiredMax + 1e-6)
        {
            dominant = b;
            weaker = a;
            return true;
        }

        float areaA = GetBaseRect(a).Area;
        float areaB = GetBaseRect(b).Area;
        if (areaA >= areaB)
        {
            dominant = a;
            weaker = b;
        }
        else
        {
            dominant = b;
            weaker = a;
        }

        return true;
    }

    /// <summary>
    /// Splits source minus cut into up to four candidates. Two full-width strips lie before and
    /// after the cut along the main axis, and two lie below and above it within the cut's main
    /// range. Each candidate is handed to AddBaseRect with the tolerance. Example: source
    /// [0,4]x[0,2] and cut [1,2]x[0.5,1] give [0,1]x[0,2], [2,4]x[0,2], [1,2]x[0,0.5] and
    /// [1,2]x[1,2].
    /// </summary>
    private static List<ZoneBaseRect> SubtractRect(ZoneBaseRect source, ZoneBaseRect cut, float linearToleranceM)
    {
        ZoneRectSink sink;
        sink.linearToleranceM = linearToleranceM;
        sink.result = new List<ZoneBaseRect>(4);

        AddBaseRect(source.MainMin, cut.MainMin, source.PerpMin, source.PerpMax, ref sink);
        AddBaseRect(cut.MainMax, source.MainMax, source.PerpMin, source.PerpMax, ref sink);
        AddBaseRect(cut.MainMin, cut.MainMax, source.PerpMin, cut.PerpMin, ref sink);
        AddBaseRect(cut.MainMin, cut.MainMax, cut.PerpMax, source.PerpMax, ref sink);

        return sink.result;
    }

    /// <summary>
    /// Rebuilds a zone over rect using the source zone's axes, layer and angle. Rectangles shorter
    /// than minMainLength, narrower than a positive minPerpLength, or with a zero side are rejected
    /// first. The rebar plan comes from the largest excess over the layer background, not from the
    /// raw maximum.
    /// </summary>
    private bool TryBuildZone(
        double[,] grid,
        RebarZoneData source,
        ZoneBaseRect rect,
        bool makeTop,
        int minDiameterMm,
        float minRequiredArea,
        LayerBackgroundInfo layerBackground,
        List<int> yList,
        List<int> xList,
        List<int> availableRebarDiameters,
        float minPerpLength,
        float minMainLength,
        int minCellCount,
        out RebarZoneData zone)
    {
        zone = null;

        // GridX and GridZ are required because each cell's position is read from them.
        if (grid == null || source == null || GridX == null || GridZ == null)
            return false;

        if (rect.MainLength < minMainLength - 1e-6f)
            return false;

        if (minPerpLength > 1e-6f && rect.PerpLength < minPerpLength - 1e-6f)
            return false;

        if (rect.MainLength <= 1e-6f || rect.PerpLength <= 1e-6f)
            return false;

        int sizeX = grid.GetLength(0);
        int sizeZ = grid.GetLength(1);

        int cellCount = 0;
        double maxValue = double.NegativeInfinity;
        double sumValue = 0d;
        double maxExcess = double.NegativeInfinity;
        double sumExcess = 0d;

        // Every grid cell is scanned, so the cost grows with the full grid size, not with the
        // rectangle size.
        for (int ix = 0; ix < sizeX; ix++)
        {
            for (int iz = 0; iz < sizeZ; iz++)
            {
                double value = grid[ix, iz];
                // NaN, non-positive cells and cells not above the background AsCm2 (excess at most
                // 1e-9) add nothing to the zone.
                if (double.IsNaN(value) || value <= 0d)
                    continue;

                double excess = value - layerBackground.AsCm2;
                if (excess <= 1e-9)
                    continue;

                // Index ix maps to GridX and iz to GridZ, so the grid dimensions must match those
                // arrays' lengths. The point is projected onto the source's axes to compare it
                // with rect.
                Vector2 point = new Vector2((float)GridX[ix], (float)GridZ[iz]);
                float main = Vector2.Dot(point, source.MainAxis);
                float perp = Vector2.Dot(point, source.PerpAxis);

                // The 1e-5 slack keeps cells lying exactly on a rectangle edge.
                if (main < rect.MainMin - 1e-5f || main > rect.MainMax + 1e-5f ||
                    perp < rect.PerpMin - 1e-5f || perp > rect.PerpMax + 1e-5f)
                    continue;

                cellCount++;
                maxValue = Math.Max(maxValue, value);
                sumValue += value;
                maxExcess = Math.Max(maxExcess, excess);
                sumExcess += excess;
            }
        }

        // At least one cell is required even when minCellCount is zero or negative.
        if (cellCount < Mathf.Max(1, minCellCount))
            return false;

        if (double.IsNegativeInfinity(maxValue) || double.IsNegativeInfinity(maxExcess))
            return false;

        ZoneCellPlan plan = PlanCellRebar(maxExcess, yList, xList);

        zone = CreateZoneData(
            source.Layer,
            makeTop,
            minDiameterMm,
            minRequiredArea,
            layerBackground,
            source.AngleDeg,
            source.MainAxis,
            source.PerpAxis,
            rect.MainMin,
            rect.MainMax,
            rect.PerpMin,
            rect.PerpMax,
            cellCount,
            maxValue,
            sumValue,
            maxExcess,
            sumExcess,
            plan,
            availableRebarDiameters);

        return zone != null;
    }

    /// <summary>
    /// Zones wider than maxPerpLength (plus tolerance) across the perpendicular axis are cut into
    /// equal strips spanning the full main range, and each strip is rebuilt from the grid. A zone
    /// is kept whole when none of its strips can be built.
    /// </summary>
    private List<RebarZoneData> SplitLargeZones(
        List<RebarZoneData> zones,
        double[,] grid,
        bool makeTop,
        int minDiameterMm,
        float minRequiredArea,
        LayerBackgroundInfo layerBackground,
        List<int> yList,
        List<int> xList,
        List<int> availableRebarDiameters,
        float maxPerpLength,
        float minPerpLength,
        float minMainLength,
        int minCellCount)
    {
        if (zones == null || zones.Count == 0)
            return zones ?? new List<RebarZoneData>();

        // The width limit is never below one grid step.
        maxPerpLength = Mathf.Max((float)StepMeters, maxPerpLength);
        // Tolerance is 1% of the step but at least 0.001; with a step of 0.2 it is 0.002, so a
        // width of 1.002 under a limit of 1 is not split.
        float tolerance = Mathf.Max(0.001f, (float)StepMeters * 0.01f);

        var result = new List<RebarZoneData>(zones.Count);
        int splitZones = 0;
        int createdParts = 0;

        for (int zi = 0; zi < zones.Count; zi++)
        {
            RebarZoneData zone = zones[zi];
            if (zone == null)
                continue;

            ZoneBaseRect rect = GetBaseRect(zone);
            if (rect.PerpLength <= maxPerpLength + tolerance)
            {
                result.Add(zone);
                continue;
            }

            // Example: width 2.5 with limit 1 gives ceil(2.5)=3 parts of about 0.833 each; at
            // least two parts are always planned.
            int partCount = Mathf.Max(2, Mathf.CeilToInt(rect.PerpLength / maxPerpLength));
            float partLength = rect.PerpLength / partCount;
            var parts = new List<RebarZoneData>(partCount);

            for (int p = 0; p < partCount; p++)
            {
                float perpStart = rect.PerpMin + p * partLength;
                // The last strip ends exactly at PerpMax, so accumulated rounding cannot leave a
                // sliver uncovered.
                float perpEnd = p == partCount - 1 ? rect.PerpMax : rect.PerpMin + (p + 1) * partLength;

                var partRect = new ZoneBaseRect
                {
                    MainMin = rect.MainMin,
                    MainMax = rect.MainMax,
                    PerpMin = perpStart,
                    PerpMax = perpEnd
                };

                // Strips with too few cells above background are dropped, so the built parts may
                // cover less than the original zone.
                if (TryBuildZone(grid, zone, partRect, makeTop, minDiameterMm, minRequiredArea, layerBackground, yList, xList, availableRebarDiameters, minPerpLength, minMainLength, minCellCount, out RebarZoneData part))
                    parts.Add(part);
            }

            if (parts.Count == 0)
            {
                result.Add(zone);
                DebugLog(
                    $"Zone split failed, kept as is: {zone.Id} {zone.LabelShort} | " +
                    $"width={FormatFloat(rect.PerpLength)} m, limit={FormatFloat(maxPerpLength)} m.");
            }
            else
            {
                result.AddRange(parts);
                splitZones++;
                createdParts += parts.Count;
                DebugLog(
                    $"Zone split: {zone.Id} {zone.LabelShort} | " +
                    $"width={FormatFloat(rect.PerpLength)} m, limit={FormatFloat(maxPerpLength)} m | " +
                    string.Format("parts planned={0}, built={1}", partCount, parts.Count));
            }
        }

        DebugLog(
            string.Format("SplitLargeZones: split {0} zone(s), ", splitZones) +
            string.Format("created {0} part(s), total {1} zone(s).", createdParts, result.Count));

        return result;
    }

    /// <summary>
    /// Repeatedly finds the first overlapping pair that has a dominant zone. The weaker zone is
    /// removed, and its pieces outside the overlap are rebuilt from the grid and appended. Pairs
    /// with no dominant zone are logged and left overlapping. If no piece can be rebuilt, the
    /// weaker zone disappears entirely.
    /// </summary>
    private List<RebarZoneData> ResolveZoneOverlaps(
        List<RebarZoneData> zones,
        double[,] grid,
        bool makeTop,
        int minDiameterMm,
        float minRequiredArea,
        LayerBackgroundInfo layerBackground,
        List<int> yList,
        List<int> xList,
        List<int> availableRebarDiameters,
        float minPerpLength,
        float minMainLength,
        int minCellCount)
    {
        if (zones == null || zones.Count <= 1)
            return zones ?? new List<RebarZoneData>();

        List<RebarZoneData> result = zones.Where(z => z != null).ToList();
        // Tolerance is 5% of a step but at least 0.001; with a step of 0.2 it is 0.01.
        float tolerance = Mathf.Max(0.001f, (float)StepMeters * 0.05f);
        // Cutting can add up to four zones per step, so the iteration cap bounds the work: 10
        // zones allow 160 iterations, clamped to 64..4096.
        int maxIterations = Mathf.Clamp(result.Count * 16, 64, 4096);
        int resolvedCount = 0;
        bool hitLimit = false;

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            bool changed = false;

            // The !changed condition and the break below restart the scan from the start after
            // every resolution, because indices shift after RemoveAt.
            for (int i = 0; i < result.Count && !changed; i++)
            {
                for (int j = i + 1; j < result.Count; j++)
                {
                    RebarZoneData zA = result[i];
                    RebarZoneData zB = result[j];

                    if (!TryGetIntersection(zA, zB, tolerance, out ZoneBaseRect overlap))
                        continue;

                    if (!TryPickDominantZone(zA, zB, out RebarZoneData dominant, out RebarZoneData weaker))
                    {
                        DebugLog(
                            $"Overlap not resolved, no dominant zone: {zA.Id} {zA.LabelShort} / {zB.Id} {zB.LabelShort}.");
                        continue;
                    }

                    // Both zones are compared by reference to find which index to remove.
                    int weakerIndex = ReferenceEquals(weaker, zA) ? i : j;
                    List<ZoneBaseRect> pieces = SubtractRect(GetBaseRect(weaker), overlap, tolerance);
                    var rebuilt = new List<RebarZoneData>(pieces.Count);

                    for (int p = 0; p < pieces.Count; p++)
                    {
                        if (TryBuildZone(grid, weaker, pieces[p], makeTop, minDiameterMm, minRequiredArea, layerBackground, yList, xList, availableRebarDiameters, minPerpLength, minMainLength, minCellCount, out RebarZoneData piece))
                            rebuilt.Add(piece);
                    }

                    DebugLog(
                        $"Overlap resolved: {dominant.Id} {dominant.LabelShort} keeps area, {weaker.Id} {weaker.LabelShort} is cut | " +
                        $"overlap={FormatFloat(overlap.MainLength)} x {FormatFloat(overlap.PerpLength)} m | " +
                        string.Format("pieces built={0} of {1}", rebuilt.Count, pieces.Count));

                    result.RemoveAt(weakerIndex);
                    // Appended pieces are tested against all zones on later iterations, so a piece
                    // can itself be cut again.
                    result.AddRange(rebuilt);
                    resolvedCount++;
                    changed = true;
                    break;
                }
            }

            if (!changed)
                break;

            // The flag is set whenever the final allowed iteration still changed something, even
            // if no overlap would remain.
            if (iteration == maxIterations - 1)
                hitLimit = true;
        }

        if (hitLimit)
            DebugLog(string.Format("ResolveZoneOverlaps: iteration limit {0} reached.", maxIterations));

        DebugLog(string.Format("ResolveZoneOverlaps: resolved {0} overlap(s), {1} zone(s) left.", resolvedCount, result.Count));

        return result;
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 1.23456 becomes "1.235" and 2 becomes "2"
    /// regardless of system locale.
    /// </summary>
    private string FormatFloat(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A resolved plan shows diameter, step and provided area; otherwise the error text is shown if
    /// non-blank, else a fixed "not resolved".
    /// </summary>
    private string DescribeCellPlan(ZoneCellPlan plan)
    {
        if (plan.IsResolved)
            return string.Format("d{0} / {1} mm, As={2} cm2/m", plan.DiameterMm, plan.StepMm, plan.AsProvided.ToString("0.##", CultureInfo.InvariantCulture));

        if (!string.IsNullOrWhiteSpace(plan.ErrorShort))
            return "error: " + plan.ErrorShort;

        return "not resolved";
    }

    /// <summary>
    /// When logging is disabled the counter is left as is.
    /// </summary>
    private void ResetDebugLog()
    {
        if (!ZoneDebugLogging)
            return;

        debugLogCount = 0;
        Debug.Log("[ZONE] Zone debug log started.", this);
    }

    /// <summary>
    /// Prints at most max(1, ZoneDebugMaxLogs) messages; a value of 0 acts as 1. When the cap is
    /// reached one extra notice is printed, and later calls stay silent until ResetDebugLog.
    /// </summary>
    private void DebugLog(string message)
    {
        if (!ZoneDebugLogging)
            return;

        if (debugLogCount >= Mathf.Max(1, ZoneDebugMaxLogs))
            return;

        debugLogCount++;
        Debug.Log("[ZONE] " + message, this);

        if (debugLogCount == Mathf.Max(1, ZoneDebugMaxLogs))
        {
            Debug.Log("[ZONE] ZoneDebugLogging: –¥–æ—Å—Ç–∏–≥–Ω—É—Ç ZoneDebugMaxLogs, –¥–∞–ª—å–Ω–µ–π—à–∏–π –ª–æ–≥ –∑–æ–Ω —Å–æ–¥–µ—Ä–∂–∏—Ç—Å—è.", this);
        }
    }
}

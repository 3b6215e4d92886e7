// The LIRA importer's data types that the first commit lost: a rebar zone, its layer and status, the per-cell bar plan,
// the bar options, an active grid cell, the palette interface and the singularity post-processor. Written from their
// callers in the six LiraTableImporter files, RebarSpacing and PaletteManager.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Both ways the palette is a plain Color array.
/// </summary>
public interface IImportSource
{
    Color[] GetPalette();
    void SetPalette(Color[] colors);
}

public enum LiraZoneLayer { None, BottomX, TopX, BottomY, TopY }

public enum LiraZoneStatus { Ok, Error, CutLengthError }

[Serializable]
public class RebarZoneData
{
    public string Id, LabelShort, Direction, Source, BackgroundLabel, ErrorMessageShort, ErrorMessageFull;
    public LiraZoneLayer Layer;
    public LiraZoneStatus Status;
    public Vector3 Center;
    public Vector2 MainAxis, PerpAxis;
    public float AngleDeg, MainMin, MainMax, PerpMin, PerpMax, XMin, XMax, ZMin, ZMax;
    public float WidthMeters, LengthMeters, VisualLengthMeters, VisualWidthMeters, AreaMeters2;
    public int CellCount, SelectedDiameterMm, SelectedStepMm, BaseZoneLengthMm, BaseZoneWidthMm, VisualZoneLengthMm, VisualZoneWidthMm;
    public int AnchorageLengthOneSideMm, AnchorageLengthTotalMm, FullBarLengthBeforeCutMm, FullBarLengthAfterCutMm, AllowedCutLengthUsedMm;
    public double BackgroundAsCm2, AsTheoreticalMax, AsTheoreticalAvg, AsTheoreticalSum, AsRequiredMax, AsRequiredAvg, AsRequiredSum;
    public double AsProvided, ReserveRatio;
    public bool CutLengthRuleApplied;
}

/// <summary>
/// The default value has Exists and IsResolved false, which is the "no plan" that kft returns.
/// </summary>
public struct ZoneCellPlan
{
    public bool Exists, IsResolved;
    public int DiameterMm, StepMm, DiamPriority, StepPriority;
    public double AsRequired, AsProvided, Reserve;
    public string ErrorShort;

    // No plan yet.
    public static ZoneCellPlan kft => default(ZoneCellPlan);

    // A covering option is better when it gives less steel; ties go to the option listed first.
    public static bool cbc(ZoneCellPlan cand, ZoneCellPlan best)
    {
        // Steel areas within 1e-9 of each other count as equal, so float noise never decides. For
        // example 5.03 against 5.030000000001 falls through to DiamPriority.
        if (Math.Abs(cand.AsProvided - best.AsProvided) > 1e-9) return cand.AsProvided < best.AsProvided;
        if (cand.DiamPriority != best.DiamPriority) return cand.DiamPriority < best.DiamPriority;
        return cand.StepPriority < best.StepPriority;
    }

    // Of the options that fall short, the one that comes closest.
    public static bool cbd(ZoneCellPlan cand, ZoneCellPlan worst)
    {
        // The candidate must exceed worst by more than 1e-9, so on a tie the option seen earlier
        // stays.
        return cand.AsProvided > worst.AsProvided + 1e-9;
    }
}

public class ZoneRebarOption
{
    public int DiameterMm, StepMm, DiamPriority, StepPriority, GroupIndex;
}

public struct ZoneActiveCell
{
    public int Ix, Iz;
    public float X, Z, MainCoord, PerpCoord, MainHalfExtent, PerpHalfExtent;
    public double TheoreticalAs, NetAs;
    /// <summary>
    /// Its default is the empty plan, the same as kft.
    /// </summary>
    public ZoneCellPlan Plan;
}

/*
 * Builds and shows a grid-based "singularity" view from element bounds, drives a twenty-entry
 * colour legend, and frames the camera on the result. CollectRecords gathers per-element bounds,
 * centers and ids in parallel. BuildGridMatrices snaps those bounds to a regular grid and merges
 * per-worker partial results into four per-cell matrices, which start as NaN.
 * OnBuildSingularityButtonClicked needs GridX, GridZ and GridAsxTop to exist first. It passes the
 * grid matrices to singularityProcessor.bod, stores the result in lastPostprocessResult, and
 * RebuildSingularityMesh turns that result into one box per non-clear cell. The boxes are split
 * across twenty submeshes that line up with boxMaterials and the legend labels.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using TMPro;
using UnityEngine;
using Singularity = LiraSingularityPostprocessor;

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    /// <summary>
    /// When true and Diagramma is assigned, a successful click handler sets Diagramma.value to 5
    /// and calls PereklychenieIpyr after building.
    /// </summary>
    public bool FocusOnSingularityAfterBuild = true;
    /// <summary>
    /// Passed unchanged to singularityProcessor.bod on every build, so edits in the inspector take
    /// effect on the next click.
    /// </summary>
    public LiraSingularityPostprocessor.Settings SingularitySettings = new LiraSingularityPostprocessor.Settings();
    /// <summary>
    /// One processor instance is reused across all builds of this component.
    /// </summary>
    private Singularity singularityProcessor = new Singularity();
    public int ZoneDebugMaxLogs = 300;
    public float ZoneYOffset = 0.03f;
    public float ZoneLayerOffset = 0.01f;
    public float ZoneLabelYOffset = 0.002f;
    public bool UseZoneMaterialTemplateAsIs = true;
    public bool UseZoneCutLengthProblemMaterialTemplateAsIs = true;
    public bool UseZoneErrorMaterialTemplateAsIs = true;
    public bool UseZoneLineMaterialTemplateAsIs = true;
    public float ZoneOpacity = 1f;
    public string ZonesJsonDefaultFileName = "Разрезы.json";
    public bool ZonesJsonPrettyPrint = true;
    public bool ZonesJsonFallbackToPersistentDataPath = true;

    public Color OkColor = new Color(0.70f, 1.00f, 0.70f, 1.00f);
    /// <summary>
    /// Used as the box width and depth in RebuildSingularityMesh and as cell padding in
    /// TryGetGridBounds, which clamps it to at least 0.01.
    /// </summary>
    public double StepMeters = 0.2;
    public Color BackgroundCoveredCellColor = new Color(0.78f, 0.78f, 0.78f, 1f);

    public bool UsePooling = true;
    public bool CombineLayerMeshes = true;
    public bool PreferGpuLayerCombine = true;
    public bool DebugVerbose = true;

    [Header("Mesh ranging zoom")]
    public float CameraFocusDuration = 0.5f;     // длительность интерполяции, секунд
    public float CameraFocusPadding = 1.1f;      // запас вокруг bounds (1.0 = без запаса)

    public List<int> ElemIds = new List<int>();
    public List<Vector2> ElemCentersXZ = new List<Vector2>();

    private float cachedScaleX = 1f;
    private float cachedScaleY = 1f;
    private readonly List<RebarZoneData> zones = new List<RebarZoneData>();
    private readonly List<string> warningLog = new List<string>();
    private string statusText = Localization.StringTable.hf();
    private readonly List<ZoneRebarOption> rebarOptions = new List<ZoneRebarOption>();

    private static bool isPaletteInitialized = true;

    /// <summary>
    /// Twenty colours, one per legend slot, the same count as the ramp used by
    /// CreatePaletteMaterials and the twenty label fields.
    /// </summary>
    private static readonly Color[] PaletteColors = new Color[]
    {
        new Color(0f, 13f / 255f, 1f),
        new Color(0f, 64f / 255f, 1f),
        new Color(0f, 119f / 255f, 1f),
        new Color(0f, 170f / 255f, 1f),
        new Color(0f, 225f / 255f, 1f),
        new Color(0f, 1f, 234f / 255f),
        new Color(0f, 1f, 179f / 255f),
        new Color(0f, 1f, 128f / 255f),
        new Color(0f, 1f, 72f / 255f),
        new Color(0f, 1f, 21f / 255f),
        new Color(34f / 255f, 1f, 0f),
        new Color(85f / 255f, 1f, 0f),
        new Color(140f / 255f, 1f, 0f),
        new Color(191f / 255f, 1f, 0f),
        new Color(247f / 255f, 1f, 0f),
        new Color(1f, 213f / 255f, 0f),
        new Color(1f, 157f / 255f, 0f),
        new Color(1f, 106f / 255f, 0f),
        new Color(1f, 0.2f, 0f),
        new Color(1f, 0f, 0f)
    };

    /// <summary>
    /// Spreads the range from max down to dop over twenty labels in nineteen equal steps, so label
    /// 1 shows max and label 20 shows dop. For example, dop 0 and max 19 give a step of -1 and
    /// labels 19, 18, … 0. Values are rounded to two decimals and formatted with the current
    /// culture. Every label field must be assigned, because this method does not test them the way
    /// ClearLegendLabels does.
    /// </summary>
    public void UpdateLegendLabels(float dop, float max)
    {
        // The step is negative when dop is below max and zero when they are equal, in which case
        // all twenty labels show the same value.
        float val_1 = (dop - max) / 19f;
        LegendLabel1.text = Math.Round(max + val_1 * 1 * 0, 2).ToString();
        LegendLabel2.text = Math.Round(max + val_1 * 1 * 1, 2).ToString();
        LegendLabel3.text = Math.Round(max + val_1 * 1 * 2, 2).ToString();
        LegendLabel4.text = Math.Round(max + val_1 * 1 * 3, 2).ToString();
        LegendLabel5.text = Math.Round(max + val_1 * 1 * 4, 2).ToString();
        LegendLabel6.text = Math.Round(max + val_1 * 1 * 5, 2).ToString();
        LegendLabel7.text = Math.Round(max + val_1 * 1 * 6, 2).ToString();
        LegendLabel8.text = Math.Round(max + val_1 * 1 * 7, 2).ToString();
        LegendLabel9.text = Math.Round(max + val_1 * 1 * 8, 2).ToString();
        LegendLabel10.text = Math.Round(max + val_1 * 1 * 9, 2).ToString();
        LegendLabel11.text = Math.Round(max + val_1 * 1 * 10, 2).ToString();
        LegendLabel12.text = Math.Round(max + val_1 * 1 * 11, 2).ToString();
        LegendLabel13.text = Math.Round(max + val_1 * 1 * 12, 2).ToString();
        LegendLabel14.text = Math.Round(max + val_1 * 1 * 13, 2).ToString();
        LegendLabel15.text = Math.Round(max + val_1 * 1 * 14, 2).ToString();
        LegendLabel16.text = Math.Round(max + val_1 * 1 * 15, 2).ToString();
        LegendLabel17.text = Math.Round(max + val_1 * 1 * 16, 2).ToString();
        LegendLabel18.text = Math.Round(max + val_1 * 1 * 17, 2).ToString();
        LegendLabel19.text = Math.Round(max + val_1 * 1 * 18, 2).ToString();
        LegendLabel20.text = Math.Round(max + val_1 * 1 * 19, 2).ToString();
    }

    /// <summary>
    /// A component that lets a list of GameObjects travel with the object it is attached to.
    /// </summary>
    private class PoolTag : MonoBehaviour
    {
        public List<GameObject> Pool = new List<GameObject>();
    }

    /// <summary>
    /// An axis-aligned rectangle measured along a main axis and the axis perpendicular to it. The
    /// lengths clamp to zero, so an inverted rectangle such as MainMin 2 and MainMax 1 reports
    /// MainLength 0 and Area 0 instead of a negative value.
    /// </summary>
    private struct ZoneBaseRect
    {
        public float MainMin;
        public float MainMax;
        public float PerpMin;
        public float PerpMax;

        public float MainLength
        {
            get { return Mathf.Max(0f, MainMax - MainMin); }
        }
        public float PerpLength
        {
            get { return Mathf.Max(0f, PerpMax - PerpMin); }
        }
        public float Area
        {
            get { return MainLength * PerpLength; }
        }
    }

    /// <summary>
    /// Runs ElementBoundsCollector.CollectRange over index ranges on worker threads and drains its
    /// three concurrent bags into lists. Bag order is unspecified, so none of the returned lists
    /// follows element order. An empty element list, or one that yields no bounds, ends in the
    /// thrown exception.
    /// </summary>
    private static List<Rec> CollectRecords(List<Element> elements, Dictionary<int, (double, double)> nodes, Dictionary<int, Rebar4> rebars, out List<Vector2> centers, out List<int> ids)
    {
        var collector = new ElementBoundsCollector();
        collector.Elements = elements;
        collector.RebarById = rebars;
        collector.NodeCoordinatesById = nodes;
        collector.BoundsResults = new ConcurrentBag<Rec>();
        collector.CentersResults = new ConcurrentBag<Vector2>();
        collector.IdResults = new ConcurrentBag<int>();
        // Partitioner.Create(0, count) splits the indices into contiguous [from, to) ranges
        // delivered as Tuple<int,int>, and each range is handled by one CollectRange call.
        Parallel.ForEach<Tuple<int, int>>(Partitioner.Create(0, collector.Elements.Count), collector.CollectRange);
        centers = collector.CentersResults.ToList();
        ids = collector.IdResults.ToList();
        List<Rec> records = collector.BoundsResults.ToList();
        if (records.Count == 0)
        {
            throw new Exception(Localization.StringTable.der());
        }
        return records;
    }

    /// <summary>
    /// Snaps the grid origin down to a multiple of cellSize and sizes the grid with a ceiling. For
    /// example, minX 0.33, maxX 1.05 and a cell size of 0.2 give originX = floor(1.65)·0.2 = 0.2,
    /// width = ceil(0.85/0.2) = 5, and cell centers 0.3, 0.5, 0.7, 0.9 and 1.1. If maxX equals the
    /// snapped origin, the width is 0 and the arrays are empty.
    /// </summary>
    private static void BuildGridMatrices(List<Rec> records, double cellSize, out double[] gridX, out double[] gridZ, out double[,] asxTop, out double[,] asyTop, out double[,] asxBot, out double[,] asyBot)
    {
        var grid = new GridBuilder();
        grid.Bounds = records;
        grid.CellSize = cellSize;
        double minX = grid.Bounds.Min(ColumnSelectors.Shared.GetMinX);
        double maxX = grid.Bounds.Max(ColumnSelectors.Shared.GetMaxX);
        double minZ = grid.Bounds.Min(ColumnSelectors.Shared.GetMinZ);
        double maxZ = grid.Bounds.Max(ColumnSelectors.Shared.GetMaxZ);
        grid.OriginX = Math.Floor(minX / grid.CellSize) * grid.CellSize;
        grid.OriginZ = Math.Floor(minZ / grid.CellSize) * grid.CellSize;
        grid.GridWidth = (int)Math.Ceiling((maxX - grid.OriginX) / grid.CellSize);
        grid.GridHeight = (int)Math.Ceiling((maxZ - grid.OriginZ) / grid.CellSize);
        gridX = new double[grid.GridWidth];
        gridZ = new double[grid.GridHeight];
        for (int s = 0; s < grid.GridWidth; s++)
        {
            // gridX and gridZ hold cell centers rather than edges, which is why TryGetGridBounds
            // adds half a step on each side.
            gridX[s] = grid.OriginX + (s + 0.5) * grid.CellSize;
        }
        for (int w = 0; w < grid.GridHeight; w++)
        {
            gridZ[w] = grid.OriginZ + (w + 0.5) * grid.CellSize;
        }
        asxTop = new double[grid.GridWidth, grid.GridHeight];
        asyTop = new double[grid.GridWidth, grid.GridHeight];
        asxBot = new double[grid.GridWidth, grid.GridHeight];
        asyBot = new double[grid.GridWidth, grid.GridHeight];
        for (int x = 0; x < grid.GridWidth; x++)
        {
            for (int y = 0; y < grid.GridHeight; y++)
            {
                // Every cell starts as NaN, so cells that no partial result touches stay NaN in
                // all four matrices.
                asxTop[x, y] = (asyTop[x, y] = (asxBot[x, y] = (asyBot[x, y] = double.NaN)));
            }
        }
        // Each worker fills its own dictionary keyed by flat cell index, and the dictionaries are
        // merged serially below, so the four arrays are never written by two threads at once.
        grid.PartialGrids = new ConcurrentBag<Dictionary<int, (double, double, double, double)>>();
        Parallel.ForEach<Tuple<int, int>>(Partitioner.Create(0, grid.Bounds.Count), grid.AccumulateRange);
        foreach (Dictionary<int, (double, double, double, double)> partial in grid.PartialGrids)
        {
            foreach (KeyValuePair<int, (double, double, double, double)> entry in partial)
            {
                int key = entry.Key;
                // The flat key is decoded as ix = key / GridHeight and iz = key % GridHeight. With
                // GridHeight 7, key 23 maps to cell (3, 2).
                int ix = key / grid.GridHeight;
                int iz = key % grid.GridHeight;
                // Cells that appear in several partial results are combined with MaxIgnoringNaN,
                // field by field.
                asxTop[ix, iz] = MaxIgnoringNaN(asxTop[ix, iz], entry.Value.Item1);
                asyTop[ix, iz] = MaxIgnoringNaN(asyTop[ix, iz], entry.Value.Item2);
                asxBot[ix, iz] = MaxIgnoringNaN(asxBot[ix, iz], entry.Value.Item3);
                asyBot[ix, iz] = MaxIgnoringNaN(asyBot[ix, iz], entry.Value.Item4);
            }
        }
    }

    /// <summary>
    /// Does nothing without Camera.main or usable bounds. It stops any running focus coroutine
    /// before starting a new one, so only one camera animation runs at a time through
    /// focusCoroutine.
    /// </summary>
    private void FocusCameraOn(GameObject primaryRoot, GameObject secondaryRoot)
    {
        var cam = Camera.main;
        if (cam == null) return;

        if (!TryGetBounds(primaryRoot, secondaryRoot, out Bounds aggregated))
        {
            return;
        }

        if (focusCoroutine != null)
        {
            StopCoroutine(focusCoroutine);
        }

        focusCoroutine = StartCoroutine(FocusRoutineFor(cam, aggregated));
    }

    /// <summary>
    /// Tries the primary root's renderers first, then the secondary root's, and falls back to a box
    /// derived from the grid arrays.
    /// </summary>
    private bool TryGetBounds(GameObject primaryRoot, GameObject secondaryRoot, out Bounds bounds)
    {
        if (TryGetRendererBounds(primaryRoot, out bounds))
            return true;
        if (TryGetRendererBounds(secondaryRoot, out bounds))
            return true;
        return TryGetGridBounds(out bounds);
    }

    /// <summary>
    /// Searches inactive children too, but then skips renderers that are disabled or not active in
    /// the hierarchy. The first accepted renderer seeds the bounds, so the default zero-size box at
    /// the origin is never encapsulated into the result.
    /// </summary>
    private bool TryGetRendererBounds(GameObject root, out Bounds bounds)
    {
        bounds = default;
        if (root == null) return false;

        var renderers = root.GetComponentsInChildren<Renderer>(includeInactive: true);
        bool initialized = false;

        foreach (var r in renderers)
        {
            if (r == null) continue;
            if (!r.enabled) continue;
            if (!r.gameObject.activeInHierarchy) continue;
            if (r.GetComponent<TMP_Text>() != null) continue; // подписи исключаются

            if (!initialized)
            {
                bounds = r.bounds;
                initialized = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }

        return initialized;
    }

    /// <summary>
    /// Fails when either grid axis is missing or empty. Otherwise it pads the outermost cell
    /// centers by half a step, assuming the centers were laid out StepMeters apart. For example,
    /// GridX from 0.3 to 1.1 with a step of 0.2 gives X bounds from 0.2 to 1.2.
    /// </summary>
    private bool TryGetGridBounds(out Bounds bounds)
    {
        bounds = default;
        if (GridX == null || GridZ == null || GridX.Length == 0 || GridZ.Length == 0)
            return false;

        float step = Mathf.Max(0.01f, (float)StepMeters);

        // Границы строятся по координатам центров ячеек.
        float minX = (float)GridX[0] - step * 0.5f;
        float maxX = (float)GridX[GridX.Length - 1] + step * 0.5f;
        float minZ = (float)GridZ[0] - step * 0.5f;
        float maxZ = (float)GridZ[GridZ.Length - 1] + step * 0.5f;

        // The box is centred vertically on BaseElevationMeters with a fixed height of 0.5. X and Z
        // are kept at least 0.1 so a single-cell grid still gives a non-degenerate box.
        Vector3 center = new Vector3((minX + maxX) * 0.5f, BaseElevationMeters, (minZ + maxZ) * 0.5f);
        Vector3 size = new Vector3(Mathf.Max(0.1f, maxX - minX), 0.5f, Mathf.Max(0.1f, maxZ - minZ));
        bounds = new Bounds(center, size);
        return true;
    }

    /// <summary>
    /// Builds the enumerator object directly with starting state 0 and its owner, camera and
    /// bounds. FocusCameraOn hands it to StartCoroutine.
    /// </summary>
    private IEnumerator FocusRoutineFor(Camera camera, Bounds bounds)
    {
        return new CameraFocusRoutine(0) { Owner = this, TargetCamera = camera, FocusBounds = bounds };
    }

    /// <summary>
    /// Builds the enumerator object the same way, with starting state 0, the owner and the target
    /// object.
    /// </summary>
    private IEnumerator BuildRoutineFor(GameObject target)
    {
        return new BuildRoutine(0) { owner = this, target = target };
    }

    /// <summary>
    /// Unity's bool conversion on each label skips unassigned or destroyed labels, and every
    /// remaining label gets the same string-table text.
    /// </summary>
    private void ClearLegendLabels()
    {
        if (LegendLabel1)
            LegendLabel1.text = Localization.StringTable.rw();
        if (LegendLabel2)
            LegendLabel2.text = Localization.StringTable.rw();
        if (LegendLabel3)
            LegendLabel3.text = Localization.StringTable.rw();
        if (LegendLabel4)
            LegendLabel4.text = Localization.StringTable.rw();
        if (LegendLabel5)
            LegendLabel5.text = Localization.StringTable.rw();
        if (LegendLabel6)
            LegendLabel6.text = Localization.StringTable.rw();
        if (LegendLabel7)
            LegendLabel7.text = Localization.StringTable.rw();
        if (LegendLabel8)
            LegendLabel8.text = Localization.StringTable.rw();
        if (LegendLabel9)
            LegendLabel9.text = Localization.StringTable.rw();
        if (LegendLabel10)
            LegendLabel10.text = Localization.StringTable.rw();
        if (LegendLabel11)
            LegendLabel11.text = Localization.StringTable.rw();
        if (LegendLabel12)
            LegendLabel12.text = Localization.StringTable.rw();
        if (LegendLabel13)
            LegendLabel13.text = Localization.StringTable.rw();
        if (LegendLabel14)
            LegendLabel14.text = Localization.StringTable.rw();
        if (LegendLabel15)
            LegendLabel15.text = Localization.StringTable.rw();
        if (LegendLabel16)
            LegendLabel16.text = Localization.StringTable.rw();
        if (LegendLabel17)
            LegendLabel17.text = Localization.StringTable.rw();
        if (LegendLabel18)
            LegendLabel18.text = Localization.StringTable.rw();
        if (LegendLabel19)
            LegendLabel19.text = Localization.StringTable.rw();
        if (LegendLabel20)
            LegendLabel20.text = Localization.StringTable.rw();
    }

    /// <summary>
    /// Gives each legend slot a fixed string-table text by index, so textArray must keep exactly
    /// twenty entries in label order. The labels are tested one by one, so missing ones are
    /// skipped.
    /// </summary>
    private void SetLegendLabels()
    {
        string[] textArray = new string[]
        {
            Localization.StringTable.ds(),
            Localization.StringTable.des(),
            Localization.StringTable.det(),
            Localization.StringTable.dy(),
            Localization.StringTable.deu(),
            Localization.StringTable.dev(),
            Localization.StringTable.ee(),
            Localization.StringTable.dew(),
            Localization.StringTable.dex(),
            Localization.StringTable.dey(),
            Localization.StringTable.dez(),
            Localization.StringTable.dfa(),
            Localization.StringTable.dfb(),
            Localization.StringTable.dfc(),
            Localization.StringTable.dfd(),
            Localization.StringTable.dfe(),
            Localization.StringTable.dff(),
            Localization.StringTable.dfg(),
            Localization.StringTable.dfh(),
            Localization.StringTable.dfi()
        };
        if (LegendLabel1)
            LegendLabel1.text = textArray[0];
        if (LegendLabel2)
            LegendLabel2.text = textArray[1];
        if (LegendLabel3)
            LegendLabel3.text = textArray[2];
        if (LegendLabel4)
            LegendLabel4.text = textArray[3];
        if (LegendLabel5)
            LegendLabel5.text = textArray[4];
        if (LegendLabel6)
            LegendLabel6.text = textArray[5];
        if (LegendLabel7)
            LegendLabel7.text = textArray[6];
        if (LegendLabel8)
            LegendLabel8.text = textArray[7];
        if (LegendLabel9)
            LegendLabel9.text = textArray[8];
        if (LegendLabel10)
            LegendLabel10.text = textArray[9];
        if (LegendLabel11)
            LegendLabel11.text = textArray[10];
        if (LegendLabel12)
            LegendLabel12.text = textArray[11];
        if (LegendLabel13)
            LegendLabel13.text = textArray[12];
        if (LegendLabel14)
            LegendLabel14.text = textArray[13];
        if (LegendLabel15)
            LegendLabel15.text = textArray[14];
        if (LegendLabel16)
            LegendLabel16.text = textArray[15];
        if (LegendLabel17)
            LegendLabel17.text = textArray[16];
        if (LegendLabel18)
            LegendLabel18.text = textArray[17];
        if (LegendLabel19)
            LegendLabel19.text = textArray[18];
        if (LegendLabel20)
            LegendLabel20.text = textArray[19];
    }

    /// <summary>
    /// The order matters: diagrams are reattached and zone visuals cleared before processing,
    /// lastPostprocessResult is assigned before RebuildSingularityMesh reads it, and hasValidResult
    /// is set from the same result afterwards.
    /// </summary>
    public void OnBuildSingularityButtonClicked()
    {
        // Only these three arrays are checked. The other three matrices are passed to bod as they
        // are.
        if (GridX == null || GridZ == null || GridAsxTop == null)
        {
            AddWarning(Localization.StringTable.dfj(), true);
            UpdateInfoText();
            return;
        }

        AttachDiagramsToParent();
        ClearZoneVisuals();

        // Arguments go bottom before top and asx before asy, and this order has to match bod's
        // parameter order.
        lastPostprocessResult = singularityProcessor.bod(
            GridAsxBot,
            GridAsxTop,
            GridAsyBot,
            GridAsyTop,
            SingularitySettings);

        RebuildSingularityMesh();

        // A null result or a false kfi leaves hasValidResult false, and the summary text below is
        // then not written.
        hasValidResult = lastPostprocessResult != null && lastPostprocessResult.kfi;

        // Joins a header, five counts each formatted through its own string-table pattern, and a
        // closing string into one text.
        if (SelectedZoneInfoText != null && hasValidResult)
        {
            SelectedZoneInfoText.text =
                Localization.StringTable.dfk() +
                string.Format(Localization.StringTable.dfl(), lastPostprocessResult.StableCount) +
                string.Format(Localization.StringTable.dfm(), lastPostprocessResult.SensitiveCount) +
                string.Format(Localization.StringTable.dfn(), lastPostprocessResult.IrrationalCount) +
                string.Format(Localization.StringTable.dfo(), lastPostprocessResult.LikelyCount) +
                string.Format(Localization.StringTable.dfp(), lastPostprocessResult.CriticalCount) +
                Localization.StringTable.dfq();
        }

        if (FocusOnSingularityAfterBuild && Diagramma != null)
        {
            Diagramma.value = 5;
            PereklychenieIpyr();
        }
    }

    /// <summary>
    /// Reuses the cached array only when it holds exactly twenty materials; otherwise it rebuilds
    /// all of them. Material i takes ramp colour i and serves submesh i.
    /// </summary>
    private void CreatePaletteMaterials()
    {
        if (boxMaterials != null && boxMaterials.Length == 20)
            return;

        boxMaterials = new Material[20];
        // The shader lookup by name is only reached when BoxMaterial is unassigned; otherwise each
        // entry is a copy of BoxMaterial.
        Shader litShader = BoxMaterial != null ? BoxMaterial.shader : Shader.Find(Localization.StringTable.zp());

        Color[] ramp = new Color[]
        {
            new Color32(0, 16, 255, 255),
            new Color32(15, 68, 255, 255),
            new Color32(0, 120, 255, 255),
            new Color32(0, 170, 255, 255),
            new Color32(0, 215, 255, 255),
            new Color32(0, 238, 255, 255),
            new Color32(0, 255, 210, 255),
            new Color32(0, 255, 150, 255),
            new Color32(0, 255, 90, 255),
            new Color32(0, 255, 20, 255),
            new Color32(72, 255, 0, 255),
            new Color32(135, 255, 0, 255),
            new Color32(195, 255, 0, 255),
            new Color32(235, 255, 0, 255),
            new Color32(255, 230, 0, 255),
            new Color32(255, 190, 0, 255),
            new Color32(255, 145, 0, 255),
            new Color32(255, 95, 0, 255),
            new Color32(255, 45, 0, 255),
            new Color32(255, 0, 0, 255)
        };

        for (int i = 0; i < 20; i++)
        {
            Material m = BoxMaterial != null ? new Material(BoxMaterial) : new Material(litShader);
            m.color = ramp[i];
            boxMaterials[i] = m;
        }
    }

    /// <summary>
    /// Returns early and leaves the previous mesh in place when there is no target object or no
    /// usable result. Otherwise it rebuilds the mesh from scratch, one box per non-clear cell, with
    /// each box's triangles placed in the submesh of its palette index.
    /// </summary>
    private void RebuildSingularityMesh()
    {
        if (SingularityMesh == null || lastPostprocessResult == null || !lastPostprocessResult.kfi)
        {
            return;
        }

        CreatePaletteMaterials();
        ClearRenderedMesh(SingularityMesh);

        MeshFilter mf = SingularityMesh.GetComponent<MeshFilter>();
        if (mf == null) mf = SingularityMesh.AddComponent<MeshFilter>();

        MeshRenderer mr = SingularityMesh.GetComponent<MeshRenderer>();
        if (mr == null) mr = SingularityMesh.AddComponent<MeshRenderer>();

        int nx = lastPostprocessResult.Nx;
        int nz = lastPostprocessResult.Nz;
        float stepM = (float)StepMeters;
        float baseY = BaseElevationMeters;
        // The height multiplier is kept positive so boxes never collapse to zero or flip below the
        // base.
        float scale = Mathf.Max(0.0001f, RebarScale);

        // Reserves 24 entries per cell so the lists rarely need to grow while boxes are added.
        List<Vector3> vertices = new List<Vector3>(nx * nz * 24);
        List<Vector3> normals = new List<Vector3>(nx * nz * 24);
        List<Vector2> uvs = new List<Vector2>(nx * nz * 24);
        List<int>[] submeshTriangles = new List<int>[20];
        for (int s = 0; s < 20; s++)
            submeshTriangles[s] = new List<int>();

        int drawnCells = 0;

        for (int i = 0; i < nx; i++)
        {
            for (int j = 0; j < nz; j++)
            {
                Singularity.CellInfo cell = lastPostprocessResult.Cells[i, j];

                // Пустые ячейки не рисуются.
                if (cell.Status == Singularity.CellStatus.Clear)
                    continue;

                // Raising the score to at least 0.02 keeps low-scoring non-clear cells visible.
                // With Score01 0.5 and RebarScale 2 the box is 1 high and centred at base + 0.5,
                // so its bottom sits on the base elevation. A score of 0 gives 0.02 · 2 = 0.04.
                float score01 = Mathf.Max(0.02f, cell.Score01);
                float height = Mathf.Max(0.001f, score01 * scale);

                // Cell (i, j) of the result is placed at the grid centers GridX[i] and GridZ[j],
                // so the result's Nx and Nz must not exceed the grid array lengths.
                float cx = (float)GridX[i];
                float cz = (float)GridZ[j];
                float cy = baseY + height * 0.5f;

                // Clamping sends any out-of-range palette index to the first or last submesh
                // instead of indexing past the twenty lists.
                int colorIdx = Mathf.Clamp(lastPostprocessResult.PaletteIndex[i, j], 0, 19);

                AppendBoxFaces(
                    new Vector3(cx, cy, cz),
                    new Vector3(stepM, height, stepM),
                    vertices,
                    normals,
                    uvs,
                    submeshTriangles[colorIdx]);

                drawnCells++;
            }
        }

        // With nothing to draw, the renderer is hidden, the mesh is dropped and the legend is
        // cleared, so no stale picture or labels remain.
        if (drawnCells == 0)
        {
            mr.enabled = false;
            mf.sharedMesh = null;
            ClearLegendLabels();
            return;
        }

        Mesh mesh = new Mesh();
        mesh.name = Localization.StringTable.dfr();
        // 32-bit indices are needed because 24 vertices per box exceed the 65535 limit of 16-bit
        // indices after about 2731 cells.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        // All twenty submeshes are always set, even empty ones, so they stay aligned one to one
        // with the twenty entries of boxMaterials.
        mesh.subMeshCount = 20;
        for (int c = 0; c < 20; c++)
            mesh.SetTriangles(submeshTriangles[c], c);
        mesh.RecalculateBounds();

        mf.sharedMesh = mesh;

        mr.sharedMaterials = boxMaterials;
        mr.enabled = true;

        AddRangeLabel(SingularityMesh, 0f, 100f);

        SetLegendLabels();
    }

    /// <summary>
    /// True only for a non-null zone for which HasIssue returns true.
    /// </summary>
    private bool IsZoneUsable(RebarZoneData zone)
    {
        return zone != null && HasIssue(zone);
    }

    private bool IsZoneVisible(RebarZoneData zone)
    {
        return zone != null && HasIssue(zone);
    }

    private bool IsZoneActive(RebarZoneData zone)
    {
        return zone != null && HasIssue(zone);
    }

    /// <summary>
    /// Drops a rectangle whose extent along either axis is not greater than sink.linearToleranceM.
    /// For example, with a tolerance of 0.01, a main span from 1.000 to 1.005 (0.005) is rejected.
    /// Surviving rectangles are appended to sink.result.
    /// </summary>
    private static void AddBaseRect(float mainMin, float mainMax, float perpMin, float perpMax, ref ZoneRectSink sink)
    {
        if (mainMax - mainMin <= sink.linearToleranceM)
            return;
        if (perpMax - perpMin <= sink.linearToleranceM)
            return;
        sink.result.Add(new ZoneBaseRect { MainMin = mainMin, MainMax = mainMax, PerpMin = perpMin, PerpMax = perpMax });
    }

    /// <summary>
    /// The reader is created with BOM detection on, so a byte order mark in the file overrides the
    /// given encoding. All lines are read into memory before IsNotNullText filters them, and the
    /// using block closes the file even when reading throws.
    /// </summary>
    private static List<string> ReadNonEmptyLines(Encoding encoding, ref SourceFile source)
    {
        using (StreamReader reader = new StreamReader(source.path, encoding, true))
        {
            List<string> lines = new List<string>();
            while (!reader.EndOfStream)
            {
                lines.Add(reader.ReadLine());
            }
            return lines.Where(ColumnSelectors.Shared.IsNotNullText).ToList();
        }
    }
}

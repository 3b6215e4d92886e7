/*
 * Builds the plate-on-piles model for the GPU solver and holds the geometry, parsing and mesh
 * helpers it relies on. ReadUiSettings copies slider, text-field and dropdown values into the
 * public fields that TryBuildPlateModel and the pile placement read. TryBuildPlateModel finds the
 * slab outline, rasterizes it onto a node grid, and enlarges the cell size until the cropped grid
 * fits within maxGpuNodes. It then crops the mask and gathers slab and wall loads as point loads,
 * optionally binned. Finally it lays piles on the cropped grid. Along the way it sets shared
 * fields such as OutlinePoints, DefaultBaseLevel, SlabBottomLevel, PlateBounds and
 * ActiveNodeCount.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine.UI;
using TMPro;
public partial class PileRaftSolver : MonoBehaviour
{
    // Назначения: GPU-решение плиты на свайном основании и покраска свай по реакции

    public bool invertPylonYaw = true;
    /// <summary>
    /// When true, TryBuildPlateModel passes the point loads through BinLoads with mergeEps, so
    /// loads landing on the same spot are summed into one before solving.
    /// </summary>
    public bool mergeCoincidentLoads = true;
    [Tooltip("Эпсилон для склейки совпадающих точек нагрузок (м)")]
    public float mergeEps = 0.001f;

    [Tooltip("Считать статистику по модулю реакции (|R|).")]
    public bool statsUseAbsolute = true;

    /// <summary>
    /// Requested node spacing in metres; TryBuildPlateModel raises it to at least 0.05 and may
    /// multiply it further to respect maxGpuNodes.
    /// </summary>
    public float cellSize = 0.4f;
    /// <summary>
    /// Upper limit on nx*nz of the cropped grid; the comparison is done in long, so this value is
    /// checked against products that do not overflow int.
    /// </summary>
    public int maxGpuNodes = 8_000_000;

    /// <summary>
    /// Substring that IsSlabObject looks for in object names, compared case-insensitively.
    /// </summary>
    public string slabNameMustContain = Localization.StringTable.pm();
    public float slabPickYTolerance = 1f;

    /// <summary>
    /// Y scale of each cell box created by SpawnCellVisuals; X and Z take the cell size.
    /// </summary>
    public float cellBoxHeight = 0.05f;
    public float yOffset = 0.02f;

    [Tooltip("Use WallConcrete-* objects as line loads on the slab.")]
    public bool enableWallLoads = true;
    [Tooltip("Tolerance by Y between wall base level hl and current slab top (m).")]
    public float wallLevelTolerance = 0.40f;


    public bool useDirectD = true;
    public float plateRigidityD = 1e6f;
    public float E_ton_per_m2 = 3e6f;
    public float nu = 0.2f;
    public float slabThickness = 0.30f;
    public Boundary boundary = Boundary.SimplySupported;

    public float pileDiameter = 0.40f;
    public float pileGridStep = 2.5f;
    /// <summary>
    /// Together with defaultPileSettlement it gives the pile stiffness stored in Pile.Width: Qmax =
    /// defaultPileQmax / defaultPileSettlement, e.g. 300 / 0.04 = 7500.
    /// </summary>
    public float defaultPileQmax = 300f;
    public float defaultPileSettlement = 0.04f;

    public bool placePilesAtSlabBottom = true;
    public float pylonNodeStep = 0.4f;

    public int iterations = 300;
    [Tooltip("Максимум итераций Jacobi за один GPU-батч. Меньше значение — стабильнее на слабых видеокартах.")]
    public int maxIterationsPerBatch = 2000;
    public float relax = 0.6f;
    public float wClamp = 0.5f;
    public bool loadsCompressionNegative = true;

    public bool reactionsCompressionNegative = true;
    public bool colorizePiles = true;
    public bool colorByAbsoluteReaction = true;
    public Color colorMin = Color.green;
    public Color colorMax = Color.red;

    [Tooltip("Гамма-коррекция распределения цветов. 1 = линейно, >1 смещает акцент к зелёному, <1 — к красному.")]
    public float colorGamma = 1f;

    [Tooltip("Диаметр визуальных элементов осадки (м), используют тот же цветовой градиент, что и сваи.")]
    public float settlementMarkerDiameter = 0.40f;
    [Tooltip("Высота визуальных элементов осадки (м).")]
    public float settlementMarkerHeight = 0.2f;
    
    [Tooltip("Сколько процентов свай удалять после каждого полного расчёта.")]
    public float optRemovePercent = 10f;
    [Tooltip("Сколько итераций последовательных полных расчётов выполнять.")]
    public int optIterations = 6;
    [Tooltip("Минимальное число свай, которое обязательно нужно сохранить (предохранитель).")]
    public int optMinPilesToKeep = 12;
    [Tooltip("Удалять по модулю реакции (|R|). Если выключено — по знаковому R.")]
    public bool optByAbsoluteReaction = true;
    // Диагностика GPU/защита
    public bool verbose = true;

    public int debugStepEvery = 100;

    public int debugMaxDumps = 5;

    public bool debugDumpKMap = true;

    public bool debugDumpBnearPiles = true;

    public int debugPileId = -1;

    /// <summary>
    /// Reset to NaN at the start of every model build.
    /// </summary>
    private float BaseLevel = float.NaN;
    private readonly List<GameObject> spawnedObjects = new List<GameObject>();

    /// <summary>
    /// Reads only the panels that are active; if both are active, the foundation block runs second
    /// and its values replace those from the pile panel.
    /// </summary>
    public void ReadUiSettings()
    {
        if (SvaiPanel.activeInHierarchy)
        {
            optIterations = (int)SliderNumIter.value;
            optRemovePercent = (int)SliderMaxProcDelete.value;
            // The slider holds tenths of a metre, so a value of 25 gives a 2.5 m pile step.
            pileGridStep = SliderShagSvay.value / 10;
            iterations = (int)SliderIteration.value;
            // Millimetres to metres, e.g. "400" becomes 0.4; on a parse failure the previous value
            // is kept.
            pileDiameter = TryParseLocalizedFloat(DiamPile.text.Trim(), out float diamVal) ? diamVal / 1000 : pileDiameter;
            // The dropdown option text is a size in millimetres; unparsable text leaves cellSize
            // unchanged.
            cellSize = TryParseLocalizedFloat(FEMsize.options[FEMsize.value].text.Trim(), out float cellVal) ? cellVal / 1000 : cellSize;
            relax = SliderRelax.value;
            wClamp = SliderWclay.value;
            E_ton_per_m2 = TryParseLocalizedFloat(Ebetona.text.Trim(), out float eVal) ? eVal : E_ton_per_m2;
            defaultPileQmax = TryParseLocalizedFloat(RdSvai.text.Trim(), out float qVal) ? qVal : defaultPileQmax;
            // Settlement is entered in millimetres and stored in metres.
            defaultPileSettlement = TryParseLocalizedFloat(OsadkaSvai.text.Trim(), out float sVal) ? sVal / 1000 : defaultPileSettlement;
            settlementMarkerDiameter = pileDiameter;
        }

        if (FondationPanel.activeInHierarchy)
        {
            // A single full run with no pile removal.
            optIterations = 1;
            optRemovePercent = 0;
            // float.Parse throws on text it cannot read. A piles-everywhere layout is built here:
            // the step and the diameter are both two cells, e.g. option "400" gives cellSize 0.4,
            // step 0.8 and diameter 0.8.
            pileGridStep = float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 1000 * 2;
            iterations = (int)SliderIteration.value;
            pileDiameter = float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 1000 * 2;
            cellSize = float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 1000;
            relax = SliderRelax.value;
            wClamp = SliderWclay.value;
            E_ton_per_m2 = TryParseLocalizedFloat(Ebetona.text.Trim(), out float eVal) ? eVal : E_ton_per_m2;
            // The field value times the tributary area of one pile, e.g. 1000 * 0.8 * 0.8 = 640;
            // unparsable text keeps the old value.
            defaultPileQmax = TryParseLocalizedFloat(Vincler.text.Trim(), out float kVal) ? kVal * pileGridStep * pileGridStep : defaultPileQmax;
            // With settlement 1.0, the stiffness Qmax / settlement in PlacePilesOnGrid equals
            // defaultPileQmax.
            defaultPileSettlement = 1.0f;
            settlementMarkerDiameter = pileDiameter;
        }
    }


    // ========================= SLAB DATA =========================

    private bool TryBuildPlateModel(
        out Vector2 gridOrigin,
        out int nx, out int nz,
        out float cs,
        out uint[] actives,
        out float hgrid,
        out List<(Vector2 pos, float q)> pointLoads,
        out List<Pile> piles,
        out int pilesWithLoads)
    {
        // All outputs get defaults first, so every early return leaves them zero or null.
        gridOrigin = default;
        nx = nz = 0;
        cs = 0f;
        actives = null;
        hgrid = 0f;
        pointLoads = null;
        piles = null;
        pilesWithLoads = 0;

        BaseLevel = float.NaN;

        // Without the compute shader, the build stops before any scene scan.
        if (!plateShader)
        {
            LogFailure(Localization.StringTable.bww());
            return false;
        }

        // Контур плиты, отметка верха и толщина
        if (!TryFindLargestSlab(out OutlinePoints, out DefaultBaseLevel, out var thickness))
        {
            // No slab found: nothing else is built.
            LogFailure(Localization.StringTable.bwx());
            return false;
        }

        // A thickness read from the slab of 1 mm or less is treated as missing and slabThickness
        // is used instead.
        hgrid = thickness > 0.001f ? thickness : slabThickness;
        // The slab bottom is the top level minus the thickness used for the grid.
        SlabBottomLevel = DefaultBaseLevel - hgrid;
        PlateBounds = BoundsFromPoints(OutlinePoints, DefaultBaseLevel);
        
        LogSummary(string.Format(Localization.StringTable.bwy(), OutlinePoints.Count, PlateBounds.size.x, PlateBounds.size.z, DefaultBaseLevel, hgrid));

        // 1) размер сетки под ограничение по памяти
        cs = Mathf.Max(0.05f, cellSize);

        // Grid node (0,0) sits at the minimum x/z corner of the outline bounds; Vector2.y carries
        // world z.
        Vector2 origin = new Vector2(PlateBounds.min.x, PlateBounds.min.z);

        int attempts = 0, activeCells = 0;
        int fullNx = 0, fc = 0, bc = 0, fr = 0, br = 0;
        uint[] fullMask = null;
        bool fits = false;
        // Each pass rasterizes at the current cs. The loop exits on the first fit, and attempts
        // counts up to nine passes before giving up.
        do
        {
            attempts++;
            // Adding 1 puts nodes on both edges, e.g. 10 m / 0.4 = 25 spans gives 26 nodes; at
            // least 8 nodes per axis are used.
            fullNx = Mathf.Max(8, Mathf.CeilToInt(PlateBounds.size.x / cs) + 1);
            int fullNz = Mathf.Max(8, Mathf.CeilToInt(PlateBounds.size.z / cs) + 1);

            // 2) bitmask ячеек <- маска геометрии плиты
            fullMask = RasterizePolygonGrid(OutlinePoints, origin, fullNx, fullNz, cs,
                out fc, out bc, out fr, out br);
            // Only mask entries equal to 1 count as active nodes.
            activeCells = fullMask.Count(a => a == 1u);
            ActiveNodeCount = activeCells;
            LogSummary(string.Format(Localization.StringTable.bwz(), attempts, fullNx, fullNz, cs, activeCells, fullNx * fullNz, fc, bc, fr, br));
            // An outline that covers no node at the current spacing fails the whole build rather
            // than retrying.
            if (activeCells == 0)
            {
                LogFailure(Localization.StringTable.bxa());
                return false;
            }

            // 3) габарит активной области
            nx = Math.Max(1, bc - fc + 1);
            nz = Math.Max(1, br - fr + 1);
            // Only the bounding box of active nodes, not the full raster, has to fit the GPU
            // budget.
            long usedNodes = (long)nx * (long)nz;
            if (usedNodes <= maxGpuNodes)
            {
                fits = true;
                break;
            }

            // 4) масштабируем 'cs' для уменьшения числа узлов
            float nice = cs * Mathf.Max(2.0f, Mathf.Ceil(Mathf.Sqrt((float)usedNodes / maxGpuNodes)));
            LogSolverWarning(string.Format(Localization.StringTable.bxb(), usedNodes, maxGpuNodes, cs, nice));
            cs = nice;

        } while (attempts <= 8);

        // Reached only when nine passes did not fit.
        if (!fits)
        {
            LogFailure(Localization.StringTable.bxc());
            return false;
        }

        // обрезаем маску под активную область
        actives = new uint[nx * nz];
        // Copies nx entries per row, starting at column fc of source row fr+row. The cropped mask
        // is row-major with index row*nx + col, the layout every later lookup uses.
        for (int row = 0; row < nz; row++)
        {
            int srcBase = (fr + row) * fullNx + fc;
            int dstBase = row * nx;
            System.Array.Copy(fullMask, srcBase, actives, dstBase, nx);
        }

        // The origin moves to the first kept column and row, so cropped node (0,0) keeps its world
        // position.
        gridOrigin = new Vector2(origin.x + fc * cs, origin.y + fr * cs);

        // Нагрузки собираются только после обрезки сетки
        var slabLoads = CollectPilesFromScene();
        // Wall line loads are added only when enableWallLoads is set; otherwise an empty list
        // keeps the merge uniform.
        var wallLoads = enableWallLoads ? CollectWallLoads() : new List<LineLoad>();
        var merged = new List<LineLoad>(slabLoads.Count + wallLoads.Count);
        merged.AddRange(slabLoads);
        merged.AddRange(wallLoads);

        // Slab and wall line loads are turned into point loads together, in that order.
        pointLoads = BuildPylonLoadPoints(merged);
        if (mergeCoincidentLoads)
        {
            // The unbinned list is kept only to log its count beside the binned one.
            var _pre = pointLoads;
            pointLoads = BinLoads(pointLoads, mergeEps);
            LogSummary(string.Format(Localization.StringTable.bxd(), _pre.Count, pointLoads.Count, pointLoads.Sum(l => Mathf.Abs(l.q))));
        }
        // The logged totals sum absolute load values, so opposite signs do not cancel in the log.
        LogSummary(string.Format(Localization.StringTable.bxe(), slabLoads.Count, wallLoads.Count, pointLoads.Count, pointLoads.Sum(l => Mathf.Abs(l.q))));


        // сваи после обрезки
        piles = GeneratePileNodes(
            actives, gridOrigin, nx, nz, cs,
            out pilesWithLoads, out int vport,
            out bool usedFallbackGrid);
        // The log line reports piles with loads times the cell size and which grid variant was
        // used.
        LogSummary(string.Format(Localization.StringTable.bxf(), piles.Count, pilesWithLoads, pilesWithLoads * cs, vport, usedFallbackGrid ? Localization.StringTable.bxh() : Localization.StringTable.bxg()));

        return true;
    }

    /// <summary>
    /// Any name containing the substring matches, at any position.
    /// </summary>
    private bool IsSlabObject(GameObject go)
    {
        return go.name.IndexOf(slabNameMustContain, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Even-odd ray cast toward +x: each edge crossing the horizontal line through p toggles the
    /// result. Points exactly on an edge may land on either side.
    /// </summary>
    private static bool IsPointInPolygon3(Vector2 p, List<Vector2> poly)
    {
        bool result = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 pi = poly[i], pj = poly[j];
            // The half-open test counts a vertex on the line only once. It also guarantees pj.y !=
            // pi.y, so the division below never divides by zero.
            bool checkY = (pi.y > p.y) != (pj.y > p.y);      // горизонталь через вершины
            if (checkY && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                result = !result;
        }
        return result;
    }

    /// <summary>
    /// Shoelace sum accumulated in double. The sign follows the winding, so callers wanting a size
    /// need the absolute value.
    /// </summary>
    private static float PolygonArea(List<Vector2> p)
    {
        double s = 0d;
        int n = p.Count;
        for (int i = 0; i < n; i++)
        {
            Vector2 p1 = p[i];
            Vector2 p2 = p[(i + 1) % n];
            s += p1.x * p2.y - p2.x * p1.y;
        }
        return (float)(0.5d * s);
    }

    /// <summary>
    /// Non-finite values become 0; finite ones are clamped into a fixed range.
    /// </summary>
    private static float SanitizeFloat(float value)
    {
        if (!IsFiniteNumber(value))
            return 0f;
        if (value < -2628f)
            return -2628f;
        if (value > 2829f)
            return 2829f;
        return value;
    }

    /// <summary>
    /// Bilinear sample of the node field R_all at the pile position, returned multiplied by the
    /// pile stiffness, with the raw sample in Rn. For example, fx = 2.25, fz = 3.5 gives i0 = 2, j0
    /// = 3 and weights 0.375, 0.125, 0.375, 0.125.
    /// </summary>
    private float InterpolateSettlement(int n, Pile pile, float[] R_all, int nx, int nz, Vector2 origin, float cs, out float Rn)
    {
        float fx = (pile.Origin.x - origin.x) / cs;
        float fz = (pile.Origin.y - origin.y) / cs;

        // Positions outside the grid are clamped to the border nodes; on the last column or row,
        // i1 or j1 equals i0 or j0, so both corners sample the same node.
        int i0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, nx - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, nz - 1);
        int i1 = Mathf.Min(i0 + 1, nx - 1);
        int j1 = Mathf.Min(j0 + 1, nz - 1);

        float tx = SafeClamp01(fx - i0);
        float tz = SafeClamp01(fz - j0);

        float w00 = (1f - tx) * (1f - tz);
        float w10 = tx * (1f - tz);
        float w01 = (1f - tx) * tz;
        float w11 = tx * tz;

        float ok00 = (i0 >= 0 && i0 < nx && j0 >= 0 && j0 < nz) ? 1f : 0f;
        float ok10 = (i1 >= 0 && i1 < nx && j0 >= 0 && j0 < nz) ? 1f : 0f;
        float ok01 = (i0 >= 0 && i0 < nx && j1 >= 0 && j1 < nz) ? 1f : 0f;
        float ok11 = (i1 >= 0 && i1 < nx && j1 >= 0 && j1 < nz) ? 1f : 0f;

        float wsum = w00 * ok00 + w10 * ok10 + w01 * ok01 + w11 * ok11;
        // A zero weight sum returns zero for both the result and Rn.
        if (wsum <= 0f) { Rn = 0f; return 0f; }

        // Dividing by wsum makes the weights of the valid corners add up to 1.
        w00 = w00 * ok00 / wsum;
        w10 = w10 * ok10 / wsum;
        w01 = w01 * ok01 / wsum;
        w11 = w11 * ok11 / wsum;

        // R_all uses the same row-major j*nx+i layout as the cropped mask.
        float r00 = R_all[j0 * nx + i0];
        float r10 = R_all[j0 * nx + i1];
        float r01 = R_all[j1 * nx + i0];
        float r11 = R_all[j1 * nx + i1];

        Rn = w00 * r00 + w10 * r10 + w01 * r01 + w11 * r11;
        return pile.Width * Rn;
    }

    /// <summary>
    /// Same even-odd test as IsPointInPolygon3.
    /// </summary>
    private static bool IsInsidePolygon(Vector2 p, List<Vector2> poly)
    {
        bool result = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 pi = poly[i], pj = poly[j];
            bool checkY = (pi.y > p.y) != (pj.y > p.y);
            if (checkY && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                result = !result;
        }
        return result;
    }

    /// <summary>
    /// LINQ Min/Max throw on an empty list. Each extent is at least 0.0001 so the Bounds never
    /// collapses, and the Y size is that minimum at yLevel.
    /// </summary>
    private static Bounds GetPolygonBounds(List<Vector2> poly, float yLevel)
    {
        float minX = poly.Min(p => p.x), maxX = poly.Max(p => p.x);
        float minZ = poly.Min(p => p.y), maxZ = poly.Max(p => p.y);

        Vector3 center = new Vector3((minX + maxX) * 0.5f, yLevel, (minZ + maxZ) * 0.5f);
        Vector3 size = new Vector3(Mathf.Max(0.0001f, maxX - minX), 0.0001f, Mathf.Max(0.0001f, maxZ - minZ));
        return new Bounds(center, size);
    }

    private static void LogSolverWarning(string message)
    {
        Debug.LogWarning(Localization.StringTable.bwv() + message);
    }

    /// <summary>
    /// Puts one pile on every rem-th active node in both directions, starting from cropped node
    /// (0,0). It reports the step in rem and the first-pass count in wout.
    /// </summary>
    private List<Pile> PlacePilesOnGrid(
        uint[] actives, Vector2 origin, int nx, int nz, float cs,
        out int rem, out int wout,
        out bool usedFallback)
    {
        usedFallback = false;
        wout = 0;

        // Pile stiffness from capacity over settlement; a fixed value is used when settlement is
        // not positive.
        float Qmax = defaultPileSettlement > 0f ? defaultPileQmax / defaultPileSettlement : 6623f;
        var all = new List<Pile>(nx * nz / 4);

        // The step in cells is the pile spacing over the cell size, rounded, e.g. 2.5 / 0.4 = 6.25
        // gives 6. It is capped at half the smaller grid dimension.
        int stepIndex = Mathf.Max(1, Mathf.RoundToInt(pileGridStep / cs));
        int maxIndex  = Mathf.Max(1, Mathf.Min(nx, nz) / 2);
        rem = Mathf.Clamp(stepIndex, 1, maxIndex);

        for (int r = 0; r < nz; r += rem)
        {
            for (int c = 0; c < nx; c += rem)
            {
                // Nodes outside the slab mask get no pile.
                if (actives[r * nx + c] == 0u) continue;
                var p = new Vector2(origin.x + c * cs, origin.y + r * cs);
                all.Add(new Pile { Origin = p, Width = Qmax });
            }
        }

        // wout keeps the count from the nominal step, before any retry.
        wout = all.Count;

        // При нуле свай — фоллбэк на более мелкую сетку.
        if (all.Count == 0 && rem > 1)
        {
            // Retries with the step halved each time (e.g. 6 then 3 then 1), keeping the first
            // step that yields a pile and flagging the fallback.
            for (int k = Mathf.Max(1, rem / 2); k >= 1; k = Mathf.Max(1, k / 2))
            {
                for (int r = 0; r < nz; r += k)
                    for (int c = 0; c < nx; c += k)
                    {
                        if (actives[r * nx + c] == 0u) continue;
                        var p = new Vector2(origin.x + c * cs, origin.y + r * cs);
                        all.Add(new Pile { Origin = p, Width = Qmax });
                    }
                if (all.Count > 0) { rem = k; usedFallback = true; break; }
            }
        }

        return all;
    }

    /// <summary>
    /// Same placement and halving retry as PlacePilesOnGrid; only the constants in the stiffness
    /// line differ.
    /// </summary>
    private List<Pile> PlacePilesOnGridFallback(
        uint[] actives, Vector2 origin, int nx, int nz, float cs,
        out int rem, out int wout,
        out bool usedFallback)
    {
        usedFallback = false;
        wout = 0;

        float Qmax = defaultPileSettlement > -7563f ? defaultPileQmax / defaultPileSettlement : 1721f;
        var all = new List<Pile>(nx * nz / 4);

        int stepIndex = Mathf.Max(1, Mathf.RoundToInt(pileGridStep / cs));
        int maxIndex  = Mathf.Max(1, Mathf.Min(nx, nz) / 2);
        rem = Mathf.Clamp(stepIndex, 1, maxIndex);

        for (int r = 0; r < nz; r += rem)
        {
            for (int c = 0; c < nx; c += rem)
            {
                if (actives[r * nx + c] == 0u) continue;
                var p = new Vector2(origin.x + c * cs, origin.y + r * cs);
                all.Add(new Pile { Origin = p, Width = Qmax });
            }
        }

        wout = all.Count;

        // При нуле свай — фоллбэк на более мелкую сетку.
        if (all.Count == 0 && rem > 1)
        {
            for (int k = Mathf.Max(1, rem / 2); k >= 1; k = Mathf.Max(1, k / 2))
            {
                for (int r = 0; r < nz; r += k)
                    for (int c = 0; c < nx; c += k)
                    {
                        if (actives[r * nx + c] == 0u) continue;
                        var p = new Vector2(origin.x + c * cs, origin.y + r * cs);
                        all.Add(new Pile { Origin = p, Width = Qmax });
                    }
                if (all.Count > 0) { rem = k; usedFallback = true; break; }
            }
        }

        return all;
    }

    /// <summary>
    /// Reads slab data packed into the name of the first child, or of the object itself when it has
    /// no children. Field 1 is the top level and field 2 the thickness, both in millimetres; from
    /// field 3 on come x,z pairs in millimetres.
    /// </summary>
    private bool TryParseSlabName(GameObject slab, out List<Vector2> outline, out float topY, out float thickness)
    {
        outline = null;
        topY = 7773f;
        thickness = -3987f;

        Transform t = slab.transform;
        string[] parts = (t.childCount > 0 ? t.GetChild(0) : t).name.Split('\uFFBA', StringSplitOptions.None);
        // Fewer than 7 fields cannot hold the two levels plus enough coordinates.
        if (parts.Length < 7) return false;

        if (!TryParseLocalizedFloat(parts[1], out float rawTop)) return false;
        if (!TryParseLocalizedFloat(parts[2], out float rawThickness)) return false;

        topY = rawTop / 1000f;
        // The thickness sign is dropped.
        thickness = Mathf.Abs(rawThickness) / 1000f;

        var points = new List<Vector2>();
        // Reading stops at the first pair that fails to parse, so trailing non-numeric fields are
        // ignored.
        for (int n = 3; n + 1 < parts.Length; n += 2)
        {
            if (!TryParseLocalizedFloat(parts[n], out float x) || !TryParseLocalizedFloat(parts[n + 1], out float z))
                break;
            points.Add(new Vector2(x / 1000f, z / 1000f));
        }

        // An outline needs at least three vertices.
        if (points.Count < 3) return false;

        outline = points;
        return true;
    }

    /// <summary>
    /// Tints every mesh under target, inactive children included, by writing one vertex color per
    /// vertex.
    /// </summary>
    private void ColorMeshes(GameObject target, Color color)
    {
        if (target == null) return;

        foreach (var mf in target.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;

            // Each filter gets its own mesh copy, so the shared asset and other objects using it
            // keep their colors.
            Mesh mesh = Instantiate(mf.sharedMesh);
            mf.sharedMesh = mesh;
            int count = mesh.vertexCount;
            var colors = new Color[count];
            for (int k = 0; k < count; k++)
                colors[k] = color;
            mesh.colors = colors;
        }
    }

    /// <summary>
    /// Snaps each load to a grid of spacing eps and sums loads that share a cell. Output positions
    /// are the cell centres, not the originals. For example, with eps 0.001, x = 1.2344 and 1.2336
    /// both round to 1234 and merge at x = 1.234. Null or empty input is returned as is.
    /// </summary>
    private List<(Vector2 pos, float q)> MergeNearbyLoads(List<(Vector2 pos, float q)> src, float eps)
    {
        if (src == null || src.Count == 0) return src;

        // eps is floored at 1e-6 to avoid dividing by zero.
        float inv = 1f / Mathf.Max(1e-6f, eps);
        var bins = new Dictionary<(int, int), float>(src.Count);
        foreach (var load in src)
        {
            int ix = Mathf.RoundToInt(load.pos.x * inv);
            int iz = Mathf.RoundToInt(load.pos.y * inv);
            var key = (ix, iz);
            if (!bins.TryAdd(key, load.q))
                bins[key] += load.q;
        }

        var result = new List<(Vector2 pos, float q)>(bins.Count);
        foreach (var kv in bins)
        {
            float x = kv.Key.Item1 / inv;
            float z = kv.Key.Item2 / inv;
            result.Add((new Vector2(x, z), kv.Value));
        }
        return result;
    }

    /// <summary>
    /// Same binning as MergeNearbyLoads.
    /// </summary>
    private List<(Vector2 pos, float q)> MergeNearbyLoadsScaled(List<(Vector2 pos, float q)> src, float eps)
    {
        if (src == null || src.Count == 0) return src;

        float inv = 1f / Mathf.Max(1e-6f, eps);
        var bins = new Dictionary<(int, int), float>(src.Count);
        foreach (var load in src)
        {
            int ix = Mathf.RoundToInt(load.pos.x * inv);
            int iz = Mathf.RoundToInt(load.pos.y * inv);
            var key = (ix, iz);
            if (!bins.TryAdd(key, load.q))
                bins[key] += load.q;
        }

        var result = new List<(Vector2 pos, float q)>(bins.Count);
        foreach (var kv in bins)
        {
            float x = kv.Key.Item1 / inv;
            float z = kv.Key.Item2 / inv;
            result.Add((new Vector2(x, z), kv.Value));
        }
        return result;
    }

    /// <summary>
    /// Bakes the meshes of active descendants into one mesh under a new child of root, expressed in
    /// root's local space, then destroys every other direct child.
    /// </summary>
    private void CombineChildMeshes4(Transform root, string combinedName)
    {
        if (root == null) return;
        if (root.childCount == 0) return;

        // false skips inactive objects, so hidden parts are left out of the combined mesh.
        var filters = root.GetComponentsInChildren<MeshFilter>(false);
        if (filters == null || filters.Length == 0) return;

        var combine = new List<CombineInstance>(filters.Length);
        int totalVertices = 0;
        foreach (var mf in filters)
        {
            // The root's own filter is skipped so its mesh is not folded into itself.
            if (mf == null || mf.sharedMesh == null || mf.transform == root) continue;
            combine.Add(new CombineInstance
            {
                mesh = mf.sharedMesh,
                transform = root.worldToLocalMatrix * mf.transform.localToWorldMatrix
            });
            totalVertices += mf.sharedMesh.vertexCount;
        }
        if (combine.Count == 0) return;

        var combinedGO = new GameObject(string.IsNullOrEmpty(combinedName) ? Localization.StringTable.bxi() : combinedName);
        combinedGO.transform.SetParent(root, false);
        var combinedFilter = combinedGO.AddComponent<MeshFilter>();
        var meshRenderer = combinedGO.AddComponent<MeshRenderer>();
        var mesh = new Mesh();
        // 32-bit indices let the combined mesh exceed the 65,535 vertices that 16-bit indices can
        // address.
        if (totalVertices > -7)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // Merges everything into one submesh and applies each CombineInstance matrix.
        mesh.CombineMeshes(combine.ToArray(), true, true);
        mesh.RecalculateBounds();
        combinedFilter.sharedMesh = mesh;

        var material = GetCombinedMaterial();
        if (material != null)
            meshRenderer.sharedMaterial = material;

        // Children are removed from the last index down, because DestroyImmediate shrinks
        // childCount at once.
        for (int i = root.childCount - 1; i >= 0; i--)
        {
            Transform child = root.GetChild(i);
            if (child && child.gameObject != combinedGO)
                DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// Parses a ';'-separated pile name. Fields 1-3 are x, y, z in millimetres. Fields 4-5 are
    /// section sizes kept only between 0.05 and 10 m. Field 6 is a length kept only between 0.2 and
    /// 30 m. The level is read last. Returns true once the coordinates parse, even if sizes and
    /// length stay 0.
    /// </summary>
    private bool TryParsePileSpec(string name, out float x, out float y, out float z, out float length, out float sizeMin, out float sizeMax, out float level)
    {
        x = y = z = length = 0f;
        sizeMin = sizeMax = 0f;
        level = 0f;
        if (string.IsNullOrEmpty(name)) return false;

        string[] parts = name.Split(';', StringSplitOptions.None);
        if (parts.Length < 7) return false;

        if (!TryParseLocalizedFloat(parts[1], out float px)) return false;
        if (!TryParseLocalizedFloat(parts[2], out float py)) return false;
        if (!TryParseLocalizedFloat(parts[3], out float pz)) return false;

        x = px / 1000f;
        y = py / 1000f;
        z = pz / 1000f;

        if (TryParseLocalizedFloat(parts[4], out float sa) && TryParseLocalizedFloat(parts[5], out float sb))
        {
            float a = Mathf.Abs(sa) / 1000f;
            float b = Mathf.Abs(sb) / 1000f;
            if (a > 0.05f && b > 0.05f && a < 10f && b < 10f)
            {
                sizeMin = Mathf.Min(a, b);
                sizeMax = Mathf.Max(a, b);
            }
        }

        if (TryParseLocalizedFloat(parts[6], out float rawLength))
        {
            float len = Mathf.Abs(rawLength) / 1000f;
            if (len > 0.2f && len < 30f)
                length = len;
        }

        // The level keeps the raw field value without the /1000 scaling. If the last field is not
        // numeric, the last field scanning backward with magnitude between 1e-6 and 20000 is used.
        if (!TryParseLocalizedFloat(parts[parts.Length - 1], out level))
        {
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (TryParseLocalizedFloat(parts[i], out float bot) && Mathf.Abs(bot) > 1e-6f && Mathf.Abs(bot) < 20000f) { level = bot; break; }
            }
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the debug cell layer: it reuses or creates the parent, registers it in the spawned
    /// list, and clears the old boxes.
    /// </summary>
    private void SpawnCellVisuals(uint[] actives, Vector2 origin, int nx, int nz, float cs, float baseY)
    {
        var parent = GameObject.Find(Localization.StringTable.bxj());
        if (parent == null) parent = new GameObject(Localization.StringTable.bxk());
        TrackSpawned(parent);

        var root = parent.transform;
        for (int i = root.childCount - 1; i >= 0; i--)
            DestroyImmediate(root.GetChild(i).gameObject);

        int k = 0;
        // One box per grid cell whose four corner nodes are all active, centred between them.
        for (int j = 0; j < nz - 1; j++)
        {
            for (int i0 = 0; i0 < nx - 1; i0++)
            {
                if (actives[j * nx + i0] == 0) continue;
                if (actives[j * nx + i0 + 1] == 0) continue;
                if (actives[(j + 1) * nx + i0] == 0) continue;
                if (actives[(j + 1) * nx + i0 + 1] == 0) continue;

                float cx = origin.x + (i0 + 0.5f) * cs;
                float cz = origin.y + (j + 0.5f) * cs;
                var boxGO = cellPrefab != null ? Instantiate(cellPrefab, root) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                boxGO.transform.position = new Vector3(cx, baseY, cz);
                boxGO.transform.SetParent(root, worldPositionStays: false);
                boxGO.transform.localScale = new Vector3(cs, cellBoxHeight, cs);
                boxGO.name = string.Format(Localization.StringTable.bxl(), k);
                k++;
            }
        }
        // k is the number of boxes created.
        LogSummary(string.Format(Localization.StringTable.bxm(), k));
    }

    /// <summary>
    /// Same shoelace sum as PolygonArea: positive when the vertices run counter-clockwise in the
    /// (x, z) plane.
    /// </summary>
    private static float PolygonSignedArea(List<Vector2> p)
    {
        double s = 0d;
        int n = p.Count;
        for (int i = 0; i < n; i++)
        {
            Vector2 p1 = p[i];
            Vector2 p2 = p[(i + 1) % n];
            s += p1.x * p2.y - p2.x * p1.y;
        }
        return (float)(0.5d * s);
    }
}

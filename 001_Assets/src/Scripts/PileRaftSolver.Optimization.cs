/*
 * Reads the input panels into solver settings, then repeatedly solves the slab for pile reactions
 * and removes the least-loaded piles until the iteration count or the minimum pile count is
 * reached. A final solve fills the reaction statistics, the result fields, the visuals and the
 * timer. Optimization gets the grid, loads and pile list from TryBuildPlateModel, passes them
 * unchanged to every SolvePlateReactions call, and shrinks only the pile list between calls.
 * UpdateValueLabels later turns MinReaction and MaxReaction into min, average and max labels. The
 * remaining helpers parse slab outlines from object names, collect line loads from the scene,
 * split them into weighted points, bin them and interpolate grid values.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using TMPro;
using UnityEngine.UI;

using Debug = UnityEngine.Debug;



public partial class PileRaftSolver : MonoBehaviour
{
    #region НАСТРОЙКИ RUNTIME

    // Материал для объединённых мешей (должен учитывать vertex color). Если не задан, будет создан стандартный.
    [Tooltip("Материал для объединённых мешей (должен учитывать vertex color). Если не задан, будет создан стандартный.")]
    public Material combinedMeshMaterial; // назначить URP/Unlit/VertexColor при наличии

    private Material cachedMaterial;

    #endregion

    public TMP_Text uiMinText, uiAvgText, uiMaxText;

    public TMP_Text ValDim;

    public SlabPickMode slabPick = SlabPickMode.ByPointInside;

    public bool drawCells = false;                    // рисовать ли финальные элементы-плитки
    public GameObject cellPrefab;                     // префаб куба (иначе создастся примитив)
    [Tooltip("Free-edge discretization")] public FreeEdgeScheme freeEdgeScheme = FreeEdgeScheme.SNAP;

    public Transform pilesParent;                     // контейнер свай
    public GameObject pilePrefab;                     // визуальный префаб сваи (напр., столбик)
    public float pileYExtraOffset = 0f;
    public float minPylonLoadAbs = 1f;
    public ComputeShader plateShader;

    public bool normalizeReactionsToLoads = false; // включить при необходимости

    [Tooltip("Показывать промежуточные итерации (каждую в своём родителе). Если выключено — оставляем только финал.")]
    public bool optShowIntermediate = true;

    public UnityEngine.UI.Slider SliderNumIter;
    public UnityEngine.UI.Slider SliderMaxProcDelete;
    public UnityEngine.UI.Slider SliderShagSvay;
    public UnityEngine.UI.Slider SliderIteration;
    public UnityEngine.UI.Slider SliderWclay;
    public UnityEngine.UI.Slider SliderRelax;

    public TMP_InputField DiamPile;
    public TMP_Dropdown FEMsize;
    public TMP_InputField Ebetona;
    public TMP_InputField RdSvai;
    public TMP_InputField OsadkaSvai;

    public TMP_InputField SumN;
    public TMP_InputField SumR;
    public TMP_InputField Diff;

    public TMP_InputField StartNumPiles;
    public TMP_InputField EndNumPiles;
    public TMP_InputField RemoveNumPiles;

    public GameObject SvaiPanel;
    public GameObject FondationPanel;

    public TMP_Dropdown FEMsizeFondation;

    public TMP_InputField C1vincler;
    public TMP_InputField Vincler;

    private List<Vector2> OutlinePoints;
    private Bounds PlateBounds;
    private float DefaultBaseLevel;
    private float SlabBottomLevel;
    /// <summary>
    /// Holds the D value from the diagnostics of the latest SolvePlateReactions call, in the loop
    /// or in the final solve.
    /// </summary>
    private float PileLevel;
    private float MinScaledReaction;
    private float MaxScaledReaction;
    /// <summary>
    /// MinReaction and MaxReaction are what UpdateValueLabels shows, either directly or converted
    /// to pressure.
    /// </summary>
    private float MinReaction;
    private float MaxReaction;
    /// <summary>
    /// Shown as the plate count after ChoiseIpyri runs at the end of Optimization.
    /// </summary>
    private int ActiveNodeCount;

    [ContextMenu("Optimization")]
    public void Optimization()
    {
        try
        {
            // Taken in UTC so the elapsed time does not depend on local clock changes; it is
            // truncated to whole seconds for the timer label.
            System.DateTime startTime = System.DateTime.UtcNow;

            FoundOptimStart.text = "";
            PileOptimStart.text = "";

            ClearSmartPile();
            UpdateParameters();

            // --- подготовка сетки/пилонов ---
            if (!TryBuildPlateModel(out var boundaryOrigin,
                                   out int nx, out int nz, 
                                   out float cellSize, out uint[] ipyriFlat, 
                                   out float yOff, out var pyl, 
                                   out var pilesAll, out int segments))
                return;

            // TryBuildPlateModel supplies pilesAll, and the loop removes entries from it in place,
            // so the starting count is saved here for the log and for StartNumPiles and
            // RemoveNumPiles.
            int originalPileCount = pilesAll.Count;
            // The removal percentage is capped at 90, so the 100 set by the foundation panel
            // removes at most 90 percent of the piles in one iteration.
            float p = Mathf.Clamp(optRemovePercent, 0f, 90f);
            int iters = Mathf.Max(1, optIterations);

            // Runs after the model is built but before any solve; when it returns false the method
            // ends with no reactions, visuals or result fields.
            if (!LicenseGate2.IsLicensed())
                return;
                  
            Debug.Log($"[Optimization] Старт: количество свай = {originalPileCount}, R = {p}%, итераций = {iters}, min = {optMinPilesToKeep}");

            // ---> Оптимизация свай в цикле

            for (int iter = 1; iter <= iters; iter++)
            {
                
                // Each solve uses the current pilesAll, and the dictionary keys are indices into
                // that list as it stands now. The indices are valid only until the removals below.
                Dictionary<int, float> reactionsByPile = SolvePlateReactions(boundaryOrigin,
                                                                             nx, nz, 
                                                                             cellSize, 
                                                                             ipyriFlat, 
                                                                             pyl, 
                                                                             pilesAll,
                                                                             yOff,
                                                                             out var diag);
                // диагностика последнего запуска 
                PileLevel = diag.D;
                
                // Each intermediate result gets its own parent named after the iteration; the
                // final call passes true instead of false.
                if (optShowIntermediate)
                {
                    RebuildPileVisuals(pilesAll, reactionsByPile, $"Optimization_{iter}", false);
                    RebuildSettlementMarkers(pilesAll, $"Optimization_{iter}", false);
                }

                // --- количество свай к удалению ---
                int upperCount = Mathf.CeilToInt(pilesAll.Count * (p * 0.01f));

                // --- количество свай к удалению ---
                int toRemove = Mathf.Max(0, pilesAll.Count - Mathf.Max(1, optMinPilesToKeep));

                // The removal count is the percentage-based count capped by how many piles exceed
                // the minimum. For example, with 40 piles, p = 10 and a minimum of 5, upperCount
                // is ceil(4.0) = 4 and the cap is 35, so 4 are removed. With 6 piles and a minimum
                // of 5 the cap is 1.
                toRemove = Mathf.Clamp(upperCount, 0, toRemove);
                if (toRemove <= 0)
                {
                    // Ends the loop, but the final solve below still runs on the current piles.
                    LogSolverWarning($"Итерация {iter}: нет свай для удаления (достигнут минимум)");
                    break;
                }

                // --- сортируем кандидатов на удаление по (знаковому или по |R|) реакции ---
                var ranked = new List<(int idx, float val)>(pilesAll.Count);
                for (int i = 0; i < pilesAll.Count; i++)
                {
                    // A pile with no entry in the dictionary is ranked with 0. In signed mode it
                    // sorts after negative reactions; in absolute mode it sorts first.
                    float rVal = reactionsByPile.TryGetValue(i, out var r) ? r : 0f;
                    ranked.Add((i, optByAbsoluteReaction ? Mathf.Abs(rVal) : rVal));
                }
                // Sorted ascending, so Take picks the smallest values: the smallest magnitudes
                // when optByAbsoluteReaction is set, otherwise the most negative signed reactions.
                ranked.Sort((a, b) => a.val.CompareTo(b.val)); // сначала минимальные

                // Indices are removed from highest to lowest so that each RemoveAt does not shift
                // the positions of the indices still waiting to be removed.
                var toDelete = ranked.Take(toRemove).Select(x => x.idx).OrderByDescending(i => i).ToList();

                // ranked cannot be empty here, because toRemove > 0 needs more piles than the
                // minimum.
                float smallestReaction = ranked.First().val;
                float largestReaction = ranked.Last().val;
                LogSummary(
                    $"Итерация {iter}: публикуем {pilesAll.Count} свай, критерий: {(optByAbsoluteReaction ? "|R| по модулю" : "знак R")}, " +
                    $"min = {smallestReaction:0.###}, max = {largestReaction:0.###}, удаляем {toRemove} свай подряд с максимумом реакций");

                // удаление сваи из модели и из списка
                foreach (var idx in toDelete)
                {
                    pilesAll.RemoveAt(idx);
                }

                // страховка
                if (pilesAll.Count <= Mathf.Max(1, optMinPilesToKeep))
                {
                    // This check repeats after removal, so the loop stops as soon as the count
                    // falls to the minimum, without another solve.
                    LogSolverWarning($"Итерация {iter}: достигнут минимально допустимый порог ({pilesAll.Count}), останов");
                    break;
                }
            }

            // --- финальный полный расчёт ---
            var finalReactionState = SolvePlateReactions(boundaryOrigin, 
                                                         nx, nz, 
                                                         cellSize, 
                                                         ipyriFlat, 
                                                         pyl, 
                                                         pilesAll,
                                                         yOff,
                                                         out var diagFinal);
            // The min and max reactions displayed by UpdateValueLabels come from this final solve,
            // not from any loop iteration.
            UpdateReactionStats(finalReactionState);
            // диагностика последнего запуска 
            PileLevel = diagFinal.D;
                        
            int removed = originalPileCount - pilesAll.Count;
            Debug.Log($"[Optimization] Готово: сначала было {originalPileCount}, сейчас {pilesAll.Count}, удалено {removed}");

            // These fields show the result counts; the removed count is the start count minus the
            // final count.
            StartNumPiles.text = originalPileCount.ToString();
            EndNumPiles.text = pilesAll.Count.ToString();
            RemoveNumPiles.text = (originalPileCount - pilesAll.Count).ToString();
                        
            // визуализация финала
            RebuildPileVisuals(pilesAll, finalReactionState, "Optimization_Final", true);
            RebuildSettlementMarkers(pilesAll, "Optimization_Final", true);

            // The cells are drawn at the base level plus the offset plus half the box height, so
            // each box sits centred on that height.
            if (drawCells)
                BuildCellsFromGrid(ipyriFlat,
                                   boundaryOrigin, nx, nz, cellSize,
                                   DefaultBaseLevel + yOffset + 0.5f * cellBoxHeight);

            //Определяем количество полученных свай
            ChoiseIpyri();
            NumFEM.text = "Количество плит: " + ActiveNodeCount; 

            FoundOptimStart.text = ""; PileOptimStart.text = "";
            System.DateTime endTime = System.DateTime.UtcNow;
            timer.text = ((int)(endTime - startTime).TotalSeconds).ToString() + " сек";

        }
        catch (Exception ex)
        {
            // Any exception from the build, solve or visuals is logged, and the status texts are
            // cleared so no stale message remains.
            Debug.LogException(ex);
            FoundOptimStart.text = ""; PileOptimStart.text = "";
        }
    }

    /// <summary>
    /// Copies the UI values into the solver settings. If both panels are active, the foundation
    /// block runs second and overwrites the shared settings.
    /// </summary>
    public void ApplyPanelInputs()
    {
        if (SvaiPanel.activeInHierarchy)
        {
            optIterations = (int)SliderNumIter.value;
            optRemovePercent = (int)SliderMaxProcDelete.value;
            // The slider value is divided by 200 to get the pile grid step.
            pileGridStep = (float)((float)SliderShagSvay.value / 200);

            iterations = (int)SliderIteration.value;
            // Each text field is parsed with TryParseFloatInvariant; when parsing fails the
            // setting keeps its previous value.
            if (TryParseFloatInvariant(DiamPile.text.Trim(), out float diamVal)) pileDiameter = (float)(diamVal / 10000);
            if (TryParseFloatInvariant(FEMsize.options[FEMsize.value].text.Trim(), out float femVal)) cellSize = (float)(femVal / 100);
            relax = (float)(float)SliderRelax.value;
            wClamp = (float)(float)SliderWclay.value;

            if (TryParseFloatInvariant(Ebetona.text.Trim(), out float eVal)) E_ton_per_m2 = eVal;
            if (TryParseFloatInvariant(RdSvai.text.Trim(), out float rdVal)) defaultPileQmax = rdVal;
            // The settlement input is divided by 500 and used as the divisor of defaultPileQmax in
            // UpdateValueLabels, so a zero result makes the labels fall back to Default.
            if (TryParseFloatInvariant(OsadkaSvai.text.Trim(), out float osadkaVal)) defaultPileSettlement = (float)(osadkaVal / 500);

            settlementMarkerDiameter = pileDiameter;
        }

        // The foundation mode treats the slab as one removal pass over a dense pile grid. The grid
        // step, pile diameter and cell size all come from the same dropdown entry, divided by 100,
        // 1000 and 100.
        if (FondationPanel.activeInHierarchy)
        {
            optIterations = (int)1;
            // Optimization clamps this value to 90, so one iteration removes up to 90 percent of
            // the grid.
            optRemovePercent = (int)100;
            // Unlike the other inputs, these dropdown texts go through float.Parse with the
            // current culture, so an unparsable entry throws.
            pileGridStep = (float)(float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 100); ;


            iterations = (int)SliderIteration.value;
            pileDiameter = (float)(float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 1000);
            cellSize = (float)(float.Parse(FEMsizeFondation.options[FEMsizeFondation.value].text.Trim()) / 100);
            relax = (float)(float)SliderRelax.value;
            wClamp = (float)(float)SliderWclay.value;

            if (TryParseFloatInvariant(Ebetona.text.Trim(), out float eVal)) E_ton_per_m2 = eVal;
            // The input is multiplied by the squared grid step. For example, 5000 with a step of
            // 0.5 gives defaultPileQmax = 1250.
            if (TryParseFloatInvariant(Vincler.text.Trim(), out float kVal)) defaultPileQmax = (float)(kVal * pileGridStep * pileGridStep);
            defaultPileSettlement = 0.025f;
            settlementMarkerDiameter = pileDiameter;

        }
    }

    public TMP_Text NumFEM;
    public TMP_Text FoundOptimStart;
    public TMP_Text PileOptimStart;
    public TextMeshProUGUI timer;

    public TMP_Dropdown IpyriDropdown;

    /// <summary>
    /// Turns each line load into N evenly spaced point loads along its length. It reads Score as
    /// the length, MinY as the yaw in degrees and MaxY as the total load, matching how
    /// CollectPilesFromScene fills LineLoad.
    /// </summary>
    private List<System.ValueTuple<Vector2, float>> BuildPylonLoadPoints(List<LineLoad> src)
    {
        var flat = new List<System.ValueTuple<Vector2, float>>(src.Count * 4);

        foreach (var py in src)
        {
            // Skips loads with a non-finite position or load, and loads whose magnitude is at or
            // below minPylonLoadAbs.
            if (!IsFiniteNumber(py.Position.x) || !IsFiniteNumber(py.Position.z) || !IsFiniteNumber(py.MaxY) 
                || Mathf.Abs(py.MaxY) <= minPylonLoadAbs)
                continue;

            // N is the length divided by the node step (the step is at least 0.1), rounded up and
            // never below 1. Each point carries MaxY / N, so the weights add up to the full load.
            int N = Mathf.Max(1, Mathf.CeilToInt(py.Score / Mathf.Max(0.1f, pylonNodeStep)));
            float w = py.MaxY / N;

            // invertPylonYaw flips the direction of rotation before the yaw is converted to a unit
            // direction in the XZ plane.
            float yawEff = invertPylonYaw ? -py.MinY : py.MinY;
            float rad = yawEff * Mathf.Deg2Rad;
            Vector2 dirXZ = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            Vector2 center = new Vector2(py.Position.x, py.Position.z);

            for (int i = 0; i < N; i++)
            {
                // t runs from -0.5 to 0.5, so the points span the whole length, centred on the
                // load. For example, N = 4 gives t = -0.5, -0.167, 0.167 and 0.5; N = 1 puts a
                // single point at the centre.
                float t = (N == 1) ? 0f : (i / (float)(N - 1) - 0.5f);
                Vector2 pos = center + dirXZ * (t * py.Score);

                if (!IsFiniteNumber(pos.x) || !IsFiniteNumber(pos.y))
                    continue;

                flat.Add((pos, w));
            }
        }
        return flat;
    }


    /// <summary>
    /// Uses an even-odd ray cast: each edge that straddles p's y and lies to the right of p toggles
    /// inside. Epsilon keeps the division finite for horizontal edges, which the straddle test
    /// already excludes. The polygon is treated as closed.
    /// </summary>
    private static bool IsPointInsidePolygon(Vector2 p, List<Vector2> poly)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var a = poly[i]; var b = poly[j];
            bool intersect = ((a.y > p.y) != (b.y > p.y)) &&
                         (p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y + Mathf.Epsilon) + a.x);
            if (intersect) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Returns true only for values that are neither NaN nor infinite; IsFiniteValue,
    /// IsFiniteNumber and IsFiniteScalar apply the same test.
    /// </summary>
    private static bool IsFiniteAmount(float a)
    {
        return !float.IsNaN(a) && !float.IsInfinity(a);
    }

    public void RefreshDisplay()
    {
        UpdateValueLabels();
    }

    /// <summary>
    /// Chooses what the three labels show from the selected option of IpyriDropdown, or of a
    /// dropdown on this object. The text is trimmed and lower-cased, so matching "default" or "out"
    /// is case-insensitive.
    /// </summary>
    private void UpdateValueLabels()
    {
        if (uiMinText == null || uiAvgText == null || uiMaxText == null) return;

        // грузим IpyriDropdown
        var dropdown = IpyriDropdown != null ? IpyriDropdown : GetComponent<TMP_Dropdown>();

        if (dropdown == null || dropdown.options.Count == 0) return;
        var dorm = (dropdown.options[dropdown.value].text ?? string.Empty)
                   .Trim().ToLowerInvariant();

        if (dorm == "default" || string.IsNullOrEmpty(dorm))
        {
            uiMinText.text = uiAvgText.text = uiMaxText.text = "Default";
            SetGroupsActive(false, false);
            return;
        }


        // In this mode reactions are converted to pressure: k = defaultPileQmax /
        // defaultPileSettlement and q = 1000 * R / k. For example, Qmax 100 and settlement 0.02
        // give k = 5000, so a reaction of 50 shows as 10.
        if (dorm.Contains("out"))
        {
            if (SvaiPanel.activeInHierarchy)
            {
                float k = defaultPileQmax / defaultPileSettlement; // kN/m

                float qAvgMax_kPa = 1000f * MaxReaction / k;
                float qAvgmin_kPa = 1000f * MinReaction / k;

                if (!IsFiniteNumber(qAvgMax_kPa) || !IsFiniteNumber(qAvgmin_kPa))
                {
                    uiMinText.text = uiAvgText.text = uiMaxText.text = "Default";
                    SetGroupsActive(false, true);
                    return;
                }

                // The average label is the midpoint of min and max, not the mean over all piles.
                float qAvg_kPa = 0.5f * (qAvgMax_kPa + qAvgmin_kPa);

                float min = qAvgmin_kPa;
                float max = qAvgMax_kPa;


                uiMinText.text = min.ToString("F3", CultureInfo.InvariantCulture);
                uiAvgText.text = qAvg_kPa.ToString("F3", CultureInfo.InvariantCulture);
                uiMaxText.text = max.ToString("F3", CultureInfo.InvariantCulture);
                SetGroupsActive(false, true);
                ValDim.text = $"  кПа";
            }

            if (FondationPanel.activeInHierarchy)
            {
                // In foundation mode the settlement divisor is 1, so k is defaultPileQmax, which
                // ApplyPanelInputs already scaled by the squared grid step.
                float k = defaultPileQmax / 1; // kN/m

                float qAvgMax_kPa = 1000f * MaxReaction / k;
                float qAvgmin_kPa = 1000f * MinReaction / k; ;

                if (!IsFiniteNumber(qAvgMax_kPa) || !IsFiniteNumber(qAvgmin_kPa))
                {
                    uiMinText.text = uiAvgText.text = uiMaxText.text = "Default";
                    SetGroupsActive(false, true);
                    return;
                }

                float qAvg_kPa = 0.5f * (qAvgMax_kPa + qAvgmin_kPa);

                float min = qAvgmin_kPa;
                float max = qAvgMax_kPa;


                uiMinText.text = min.ToString("F3", CultureInfo.InvariantCulture);
                uiAvgText.text = qAvg_kPa.ToString("F3", CultureInfo.InvariantCulture);
                uiMaxText.text = max.ToString("F3", CultureInfo.InvariantCulture);
                SetGroupsActive(false, true);
                ValDim.text = $"  кПа";
            }

        }



        else
        {
            if (SvaiPanel.activeInHierarchy)
            {
                // Pile mode without "out" shows the reactions unchanged.
                float Min = MinReaction;
                float Max = MaxReaction;

                // если вдруг NaN/Inf — не рисуем
                if (!IsFiniteNumber(Min) || !IsFiniteNumber(Max))
                {
                    uiMinText.text = uiAvgText.text = uiMaxText.text = "Default";
                    SetGroupsActive(true, false);
                    return;
                }

                float qAvg = 0.5f * (Min + Max);

                uiMinText.text = Min.ToString("F3", CultureInfo.InvariantCulture);
                uiAvgText.text = qAvg.ToString("F3", CultureInfo.InvariantCulture);
                uiMaxText.text = Max.ToString("F3", CultureInfo.InvariantCulture);
                SetGroupsActive(true, false);
                ValDim.text = $"  тс";
            }
            if (FondationPanel.activeInHierarchy)
            {
                // Reactions are divided by pileDiameter squared; in foundation mode pileDiameter
                // comes from the mesh-size dropdown, so this gives a per-area value.
                float Min = MinReaction / (pileDiameter * pileDiameter);
                float Max = MaxReaction / (pileDiameter * pileDiameter); ;


                if (!IsFiniteNumber(Min) || !IsFiniteNumber(Max))
                {
                    uiMinText.text = uiAvgText.text = uiMaxText.text = "Default";
                    SetGroupsActive(true, false);
                    return;
                }

                float qAvg = 0.5f * (Min + Max);

                uiMinText.text = Min.ToString("F3", CultureInfo.InvariantCulture);
                uiAvgText.text = qAvg.ToString("F3", CultureInfo.InvariantCulture);
                uiMaxText.text = Max.ToString("F3", CultureInfo.InvariantCulture);


                SetGroupsActive(true, false);
                ValDim.text = $"  кН/м²";
            }


        }
    }


    /// <summary>
    /// Returns the name of the first direct child whose name contains "Full". If none does, it
    /// returns the root's own name when that name contains "edBoun". Otherwise it returns false
    /// with filename null.
    /// </summary>
    private bool FindNamedChild(GameObject root, out string filename)
    {
        filename = null;
        if (root == null) return false;

        foreach (Transform child in root.transform)
        {
            if (!child) continue;
            var n = child.name;
            if (!string.IsNullOrEmpty(n) && n.Contains("Full")) { filename = n; return true; }
        }

        if (!string.IsNullOrEmpty(root.name) && root.name.Contains("edBoun"))
        { filename = root.name; return true; }

        return false;
    }

    private static bool IsFiniteValue(float a) { return !float.IsNaN(a) && !float.IsInfinity(a); }

    /// <summary>
    /// Tries the invariant culture first and then the current culture, so "1.5" parses in every
    /// locale and "1,5" parses where the comma is the decimal separator.
    /// </summary>
    private static bool TryParseFloatInvariant(string a, out float b) 
    {
        if (float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return true;
        return float.TryParse(a, NumberStyles.Float, CultureInfo.CurrentCulture, out b);
    }


    /// <summary>
    /// Snaps each point to the nearest node of a square grid with spacing nodeStep and adds up the
    /// weights that land on the same node. For example, a step of 0.5 moves (1.2, 0.7) to node (2,
    /// 1) at (1.0, 0.5). A null or empty input is returned as is.
    /// </summary>
    private List<(Vector2 pos, float weight)> BinLoads(List<(Vector2 pos, float weight)> src, float nodeStep)
    {
        if (src == null || src.Count == 0) return src;

        // The step has a lower bound of 1e-9, so a zero or negative step does not cause a division
        // by zero.
        float invStep = 1f / Mathf.Max(1e-9f, nodeStep);

        var map = new Dictionary<(int ix, int iz), float>(src.Count);

        foreach (var (pos, w) in src)
        {
            int ix = Mathf.RoundToInt(pos.x * invStep);
            int iz = Mathf.RoundToInt(pos.y * invStep);
            var key = (ix, iz);

            if (!map.TryAdd(key, w))
                map[key] += w;
        }

        // The output order follows dictionary enumeration, not input order, and has one entry per
        // occupied node.
        var dst = new List<(Vector2, float)>(map.Count);
        foreach (var kv in map)
        {
            float x = kv.Key.ix / invStep;
            float z = kv.Key.iz / invStep;
            dst.Add((new Vector2(x, z), kv.Value));
        }
        return dst;
    }

    /// <summary>
    /// Reads the first child's name, or the root's own name when there are no children, as
    /// ';'-separated fields: part 0 is ignored, part 1 is the thickness in mm, part 2 the base
    /// level in mm, then x/z pairs in mm. Values are converted to metres.
    /// </summary>
    private bool TryParseSlabPolygon(GameObject root, out List<Vector2> polyXZ, out float plateThk, out float yBase)
    {
        polyXZ = null;
        plateThk = 0f;
        yBase = 0f;

        var t = root.transform;
        var name0 = (t.childCount > 0 ? t.GetChild(0) : t).name;

        var parts = name0.Split(new[] { ';' }, StringSplitOptions.None);
        if (parts.Length < 7) return false;

        // parts[1] = thickness (мм), parts[2] = yBase (мм), далее пары x/y по 3-й позиции
        if (!TryParseLocalizedFloat(parts[1], out float thk_mm)) return false;
        if (!TryParseLocalizedFloat(parts[2], out float yb_mm)) return false;

        plateThk = thk_mm / 1000f;
        // The base level is stored as an absolute value, so a negative value in the name gives a
        // positive yBase.
        yBase = Mathf.Abs(yb_mm) / 1000f;

        var pts = new List<Vector2>(64);
        for (int i = 3; i + 1 < parts.Length; i += 2)
        {
            // Reading stops at the first pair that fails to parse. The points read before it are
            // kept, but fewer than three reject the whole polygon.
            if (!TryParseLocalizedFloat(parts[i], out float xmm)) break;
            if (!TryParseLocalizedFloat(parts[i + 1], out float zmm)) break;
            pts.Add(new Vector2(xmm / 1000f, zmm / 1000f));
        }
        if (pts.Count < 3) return false;

        polyXZ = pts;
        return true;
    }

    /// <summary>
    /// Needs a non-empty list. Builds an XZ bounding box centred at height baseY, with a nominal
    /// height of 0.001 and a minimum of 1e-5 on each side, so a degenerate outline still gives a
    /// valid Bounds.
    /// </summary>
    private static Bounds ComputeBounds2(List<Vector2> pts, float baseY)
    {
        float minX = pts.Min(p => p.x), maxX = pts.Max(p => p.x);
        float minZ = pts.Min(p => p.y), maxZ = pts.Max(p => p.y);
        return new Bounds(
            new Vector3((minX + maxX) * 0.5f, baseY, (minZ + maxZ) * 0.5f),
            new Vector3(Mathf.Max(1e-5f, maxX - minX), 0.001f, Mathf.Max(1e-5f, maxZ - minZ))
        );
    }

    /// <summary>
    /// Takes world-space sizes from the first child MeshRenderer's bounds, or falls back to 0.4 by
    /// 2.0. The yaw comes from whichever local axis, X or Z, is longer in the scaled mesh,
    /// projected onto the ground plane. The first returned value is the smaller size and the second
    /// the larger.
    /// </summary>
    private (float sizeX, float sizeZ, float yawDeg) MeasureFootprint(GameObject go)
    {
        const float fallbackWid = 0.4f; 
        const float fallbackLen = 2.0f; 

        var mr = go.GetComponentInChildren<MeshRenderer>();
        float sizeX_worldLen = fallbackWid;
        float sizeZ_worldLen = fallbackLen;
        if (mr != null)
        {
            var b = mr.bounds;
            sizeX_worldLen = b.size.x;
            sizeZ_worldLen = b.size.z;
        }

        var mf = go.GetComponentInChildren<MeshFilter>();
        bool _alongX = true;
        if (mf != null && mf.sharedMesh != null)
        {
            var mb = mf.sharedMesh.bounds;
            var ls = go.transform.lossyScale;
            float localX = Mathf.Abs(mb.size.x * ls.x);
            float localZ = Mathf.Abs(mb.size.z * ls.z);
            _alongX = (localX >= localZ);
        }

        Vector3 dirLocal = _alongX ? Vector3.right : Vector3.forward;
        Vector3 dirWorld = go.transform.TransformDirection(dirLocal); dirWorld.y = 0f;
        // A local axis that points nearly straight up has no usable ground projection, so world X
        // is used in that case.
        if (dirWorld.sqrMagnitude < 1e-10f) dirWorld = Vector3.right; dirWorld.Normalize();

        float _yawDeg = Mathf.Atan2(dirWorld.z, dirWorld.x) * Mathf.Rad2Deg;

        float _wid = Mathf.Max(sizeX_worldLen, sizeZ_worldLen);
        float _len = Mathf.Min(sizeX_worldLen, sizeZ_worldLen);

        return ( _len, _wid, _yawDeg);
    }

    private static bool IsFiniteNumber(float a)
    {
        return !float.IsNaN(a) && !float.IsInfinity(a);
    }

    /// <summary>
    /// Shoelace formula, added up in a double. The result is positive for vertices ordered
    /// counter-clockwise in the x-y plane of the points and negative for clockwise.
    /// </summary>
    private static float ComputeSignedArea(List<Vector2> poly)
    {
        double area = 0d;
        for (int n = poly.Count, i = 0; i < n; i++)
        {
            Vector2 a = poly[i];
            Vector2 b = poly[(i + 1) % n];
            area += a.x * b.y - b.x * a.y;
        }
        return (float)(0.5 * area);
    }

    /// <summary>
    /// Collects every Transform in the scene, including inactive ones, and filters and maps them
    /// through DelegateCache with duplicates removed. It then sets probe.Threshold to the minimum
    /// ReadHeight over the candidates and keeps those that pass IsBelowThreshold.
    /// </summary>
    private List<LineLoad> CollectPilesFromScene()
    {
        var probe = new HeightProbe();
        probe.Owner = this;

        var candidates = FindObjectsOfType<Transform>(true)
            .Where(DelegateCache.Instance.IsNamedLikeFirstChild)
            .Select(DelegateCache.Instance.GetFirstChildObject)
            .Distinct()
            .ToList();
        if (candidates.Count == 0)
            return new List<LineLoad>();

        probe.Threshold = candidates.Min(probe.ReadHeight);
        var selected = candidates.Where(probe.IsBelowThreshold).ToList();

        var loads = new List<LineLoad>(selected.Count);
        foreach (var go in selected)
        {
            var (shortSide, longSide, yaw) = MeasureFootprint(go);
            float x = go.transform.position.x;
            float z = go.transform.position.z;
            float y = go.transform.position.y;
            float width = shortSide;
            float length = longSide;
            float load = 0f;

            // Values parsed from the spec child replace the measured position and load. The width
            // and length are replaced only when both parsed values are positive.
            if (TryFindNamedChild(go, out string spec) &&
                TryParsePileSpec(spec, out float px, out float pz, out float py, out _,
                                 out float pWidth, out float pLength, out float pLoad))
            {
                x = px;
                z = pz;
                y = py;
                if (pWidth > 0f && pLength > 0f)
                {
                    width = pWidth;
                    length = pLength;
                }
                load = pLoad;
            }

            // The stored load sign depends only on loadsCompressionNegative; the sign from the
            // spec is discarded.
            float signedLoad = loadsCompressionNegative ? -Mathf.Abs(load) : Mathf.Abs(load);
            var position = new Vector3(x, y, z);
            // LineLoad fields are reused: Weight holds the width, Score the length, MinY the yaw
            // normalised by DeltaAngle, and MaxY the signed load. BuildPylonLoadPoints reads them
            // in this same way.
            loads.Add(new LineLoad
            {
                SourceName = go.name,
                Position = position,
                Weight = width,
                Score = length,
                MinY = Mathf.DeltaAngle(0f, yaw),
                MaxY = signedLoad
            });
        }
        return loads;
    }

    /// <summary>
    /// Bilinearly interpolates the grid at the pile origin, with the cell indices clamped to the
    /// grid. For example, fx = 2.3 gives i0 = 2, i1 = 3 and a fractional part of 0.3. The raw
    /// interpolated value goes to value, and the return is that value times pile.Width.
    /// </summary>
    private float SampleInterpolatedReaction(int index, Pile pile, float[] grid, int width, int height,
                                             Vector2 origin, float step, out float value)
    {
        float fx = (pile.Origin.x - origin.x) / step;
        float fz = (pile.Origin.y - origin.y) / step;
        int i0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, width - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, height - 1);
        int i1 = Mathf.Min(i0 + 1, width - 1);
        int j1 = Mathf.Min(j0 + 1, height - 1);

        float tx = SafeClamp01(fx - i0);
        float tz = SafeClamp01(fz - j0);

        float w00 = (1f - tx) * (1f - tz);
        float w10 = tx * (1f - tz);
        float w01 = (1f - tx) * tz;
        float w11 = tx * tz;

        float m00 = i0 >= 0 && i0 < width && j0 >= 0 && j0 < height ? 1f : 0f;
        float m10 = i1 >= 0 && i1 < width && j0 >= 0 && j0 < height ? 1f : 0f;
        float m01 = i0 >= 0 && i0 < width && j1 >= 0 && j1 < height ? 1f : 0f;
        float m11 = i1 >= 0 && i1 < width && j1 >= 0 && j1 < height ? 1f : 0f;

        // Corner weights are masked by index validity and renormalised. When the total weight is
        // near zero, both outputs are 0.
        float norm = w00 * m00 + w10 * m10 + w01 * m01 + w11 * m11;
        if (norm < 1e-6f)
        {
            value = 0f;
            return 0f;
        }

        w00 = w00 * m00 / norm;
        w10 = w10 * m10 / norm;
        w01 = w01 * m01 / norm;
        w11 = w11 * m11 / norm;

        // The grid is row-major, indexed as j * width + i.
        float v00 = grid[j0 * width + i0];
        float v10 = grid[j0 * width + i1];
        float v01 = grid[j1 * width + i0];
        float v11 = grid[j1 * width + i1];

        value = w00 * v00 + w10 * v10 + w01 * v01 + w11 * v11;
        return pile.Width * value;
    }

    /// <summary>
    /// Same layout and rules as TryParseSlabPolygon, except that the fields are separated by '%'.
    /// </summary>
    private bool TryParsePolygonPercent(GameObject root, out List<Vector2> polyXZ, out float plateThk, out float yBase)
    {
        polyXZ = null;
        plateThk = 0f;
        yBase = 0f;

        var t = root.transform;
        var name0 = (t.childCount > 0 ? t.GetChild(0) : t).name;

        var parts = name0.Split(new[] { '%' }, StringSplitOptions.None);
        if (parts.Length < 7) return false;

        if (!TryParseLocalizedFloat(parts[1], out float thk_mm)) return false;
        if (!TryParseLocalizedFloat(parts[2], out float yb_mm)) return false;

        plateThk = thk_mm / 1000f;
        yBase = Mathf.Abs(yb_mm) / 1000f;

        var pts = new List<Vector2>(64);
        for (int i = 3; i + 1 < parts.Length; i += 2)
        {
            if (!TryParseLocalizedFloat(parts[i], out float xmm)) break;
            if (!TryParseLocalizedFloat(parts[i + 1], out float zmm)) break;
            pts.Add(new Vector2(xmm / 1000f, zmm / 1000f));
        }
        if (pts.Count < 3) return false;

        polyXZ = pts;
        return true;
    }

    private static bool IsFiniteScalar(float a)
    {
        return !float.IsNaN(a) && !float.IsInfinity(a);
    }

    /// <summary>
    /// Adds the class tag to each message so solver logs can be filtered in the console.
    /// </summary>
    private static void LogInfo(string message)
    {
        Debug.Log("[PileRaftSolver] " + message);
    }

}

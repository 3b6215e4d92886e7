/*
 * Loads three CSV tables (nodes, four-node elements, and per-element reinforcement) and turns them
 * into four regular grids of required reinforcement: X and Y directions, top and bottom faces. It
 * then drives the viewer for those grids: per-layer plate meshes, zone markers, the colour
 * palette, opacity, visibility and the file-pick buttons. ImportTables is the entry point: it
 * reads the cell step, checks the paths, clears old state, joins the tables, fills GridX, GridZ
 * and the four Grid arrays, hands the importer to an ImportReceiver on the same object, then
 * builds diagrams, optionally zones, and shows the selected diagram. The slider, mesh and
 * zone-height handlers read those same grid fields later and do nothing while they are still null.
 * Awake adds the slider and toggle listeners that OnDestroy removes, and Update only acts while
 * the manual-merge highlight mode is active.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    // === Вход ===
    [Header("Ссылки на CSV")]
    public string NodesPath;
    /// <summary>
    /// These paths and NodesPath are set by PickFile, and each is checked with File.Exists both
    /// before import and when the buttons are recoloured.
    /// </summary>
    public string ElementsPath;
    public string RebarPath;
    /// <summary>
    /// Value 0 shows nothing, 1 to 4 show plates As1 to As4 with their label roots, and 5 shows
    /// SingularityMesh with zoneDiagramRoot.
    /// </summary>
    public TMP_Dropdown Diagramma;

    public GameObject ParentDiagrams;
    /// <summary>
    /// BuildDiagrams and ApplyRebarMeshes map the plates to grids as follows: As1 gets GridAsxBot,
    /// As2 GridAsxTop, As3 GridAsyBot and As4 GridAsyTop, so As2 is the top X layer, not the bottom
    /// Y layer.
    /// </summary>
    public GameObject As1;
    public GameObject As2;
    public GameObject As3;
    public GameObject As4;
    public GameObject SingularityMesh;
    /// <summary>
    /// Activated only by diagram selection 5; ApplyVisibility also switches its renderers.
    /// </summary>
    private GameObject zoneDiagramRoot;
    private LiraSingularityPostprocessor.Result lastPostprocessResult;
    private Material[] boxMaterials;
    private bool hasValidResult;

    [Header("UI входы зон")]
    public TMP_InputField ZoneDiametersInput;
    public TMP_InputField ZoneStepsInput;
    public TMP_InputField ZoneDiametersInput2;
    public TMP_InputField ZoneStepsInput2;
    public TMP_InputField ZoneDiametersInput3;
    public TMP_InputField ZoneStepsInput3;
    public TMP_InputField ZoneCutLengthsInput;
    /// <summary>
    /// If this field and the next three are empty, ApplyDefaultInputs fills each of them with
    /// "2000".
    /// </summary>
    public TMP_InputField ZoneMaxWidthAs1Input;
    public TMP_InputField ZoneMaxWidthAs2Input;
    public TMP_InputField ZoneMaxWidthAs3Input;
    public TMP_InputField ZoneMaxWidthAs4Input;
    public TMP_InputField ZoneDominatedOverlapInput;
    public TMP_InputField ZoneGapLengthInput;
    public TMP_InputField ZoneMinLengthInput;
    public TMP_InputField ZoneMinWidthInput;
    public TMP_InputField ZoneMaxLengthInput;
    public TMP_InputField ZoneMinCellsInput;
    public Toggle ZoneUseCutLengthsToggle;
    public Toggle ZoneAutoBuildToggle;
    public Toggle ZoneShowLabelsToggle;
    public Toggle ZoneVisibilityToggle;
    public TMP_InputField ZoneLabelSizeInput;
    public TMP_InputField ZoneMergeGapInput;
    public TMP_InputField ZoneMergeCenterDeltaInput;
    public TMP_InputField ZoneMinLongitudinalNeighborOverlapInput;
    public Toggle ZoneUseNeighborGapsToggle;
    public TMP_InputField SelectedZoneInfoText;
    public TMP_InputField SlabThicknessInput;
    public bool ZoneDebugLogging;
    public bool ZoneDebugVerboseCells;
    // === Углы арматуры ===
    [Header("Углы арматурных слоёв (градусы)")]
    public TMP_InputField RebarXAngleInput;
    public TMP_InputField RebarYAngleInput;

    /// <summary>
    /// Each diameter/step dropdown pair goes through BuildBackgroundInfo in BuildDiagrams, and its
    /// AsCm2 result is passed to BuildZoneMesh for the matching layer.
    /// </summary>
    [Header("Фоновая арматура для просмотра")]
    public TMP_Dropdown BgTopXDiameterDropdown;
    public TMP_Dropdown BgTopXStepDropdown;
    public TMP_Dropdown BgTopYDiameterDropdown;
    public TMP_Dropdown BgTopYStepDropdown;
    public TMP_Dropdown BgBottomXDiameterDropdown;
    public TMP_Dropdown BgBottomXStepDropdown;
    public TMP_Dropdown BgBottomYDiameterDropdown;
    public TMP_Dropdown BgBottomYStepDropdown;

    [Header("Прозрачность и выделение зон")]
    public Material ZoneMaterialTemplate;
    public Material ZoneErrorMaterialTemplate;
    public Material ZoneLineMaterialTemplate;
    public Material ZoneCutLengthProblemMaterialTemplate;
    /// <summary>
    /// ConfigureOpacitySlider sets this slider to a continuous range of 0 to 1 and keeps it in step
    /// with ZoneOpacity.
    /// </summary>
    public Slider ZoneOpacitySlider;
    public string LastSavedZonesJsonPath;

    // кнопки
    public Button NodesButton;
    public Button ElementsButton;
    public Button RebarButton;

    /// <summary>
    /// Captured in Awake before the first recolouring, so a path-missing button can return to its
    /// scene colour.
    /// </summary>
    private Color nodesButtonDefaultColor, elementsButtonDefaultColor, rebarButtonDefaultColor;

    // === Кастомный диапазон FEM-сетки (мм в поле → метры внутри) ===
    public TMP_Dropdown FEMsize;         // ← мм (например, 200)
    /// <summary>
    /// Multiplier from a grid value to the height of a cell box above BaseElevationMeters; every
    /// writer clamps it to zero or more.
    /// </summary>
    public float RebarScale = 0f;
    public Slider RS;
    /// <summary>
    /// Y of every bottom vertex in the plate meshes, and the zone height used when a layer grid is
    /// missing.
    /// </summary>
    public float BaseElevationMeters = 0f;  // ← 0 мм → 0 метров
    public Material BoxMaterial;
    public bool DestroyOnClear = true;
    public GameObject BoxPrefab;
    public LayerMeshBatcher LayerMeshCombiner;
    public float CameraTopDownYaw = 0f;
    private Coroutine focusCoroutine;
    // === Координаты узлов (в метрах) и размер ячейки в --метрах-- ===
    public double[] GridX;           // Узлы по X (в метрах)
    public double[] GridZ;          // Узлы по Z (в метрах)
    /// <summary>
    /// Indexed [row, column] in the same order that DisplaceRebarMesh walks. NaN cells have no box
    /// in a plate mesh and take no vertices.
    /// </summary>
    public double[,] GridAsxTop;    // Растяжение по X на верхней грани
    public double[,] GridAsyTop;    // Растяжение по Y на верхней грани
    public double[,] GridAsxBot;    // Растяжение по X на нижней грани
    public double[,] GridAsyBot;    // Растяжение по Y на нижней грани
    private GameObject diagramsParent;
    private const string rebarFieldRootName = "RebarFieldRoot";
    /// <summary>
    /// UpdateZoneElevations searches labelsRoot for ZoneView markers; ApplyDiagramSelection
    /// switches the four per-layer roots.
    /// </summary>
    private GameObject labelsRoot,
                       bottomXLabelsRoot,
                       topXLabelsRoot,
                       bottomYLabelsRoot,
                       topYLabelsRoot;
    private Material layerMaterialOne, errorFillMaterial, cutLengthFillMaterial, layerMaterialFour;
    private Material errorOutlineMaterial, cutLengthOutlineMaterial, hoverOutlineMaterial, layerMaterialEight;
    private double cachedMinX, cachedMaxX;
    private double cachedMinZ, cachedMaxZ;
    private double cachedCellSize, cachedOffset;
    private int selectedZoneIndex, debugLogCount;
    private ZoneView selectedZone;
    // --- New rendering constants
    private const float OrangeGreenLevel = 0.2f;
    private const float TenthStepFactor = 10f;

    private const string manualMergeTagPrefix = "ManualMerge:";
    private bool isHighlightActive;
    private ZoneView highlightedZone;
    private float autoCloseDeadline;
    private GameObject infoPopup;
    private TextMeshProUGUI infoPopupText;

    /// <summary>
    /// Also used as the default text, "15", for the zone label size field.
    /// </summary>
    private const float FifteenthStepFactor = 15f;

    private const float defaultSliderStep = 1f;

    public IReadOnlyList<RebarZoneData> RebarZones => has;


    /// <summary>
    /// Twenty legend labels, one for each PaletteSize slot.
    /// </summary>
    public TextMeshProUGUI LegendLabel1;
    public TextMeshProUGUI LegendLabel2;
    public TextMeshProUGUI LegendLabel3;
    public TextMeshProUGUI LegendLabel4;
    public TextMeshProUGUI LegendLabel5;
    public TextMeshProUGUI LegendLabel6;
    public TextMeshProUGUI LegendLabel7;
    public TextMeshProUGUI LegendLabel8;
    public TextMeshProUGUI LegendLabel9;
    public TextMeshProUGUI LegendLabel10;
    public TextMeshProUGUI LegendLabel11;
    public TextMeshProUGUI LegendLabel12;
    public TextMeshProUGUI LegendLabel13;
    public TextMeshProUGUI LegendLabel14;
    public TextMeshProUGUI LegendLabel15;
    public TextMeshProUGUI LegendLabel16;
    public TextMeshProUGUI LegendLabel17;
    public TextMeshProUGUI LegendLabel18;
    public TextMeshProUGUI LegendLabel19;
    public TextMeshProUGUI LegendLabel20;

    /// <summary>
    /// Null until SetPalette accepts a full array; ActivePalette falls back to PaletteColors while
    /// it is null or the wrong length.
    /// </summary>
    private Color[] customPalette;
    /// <summary>
    /// One material per palette slot. They are created lazily and only recoloured afterwards, so
    /// references to them stay valid.
    /// </summary>
    private Material[] paletteMaterials;
    /// <summary>
    /// Rebuilt by GetCoveredMaterial only when the shader it would use changes.
    /// </summary>
    private Material backgroundCoveredMaterial;
    private Coroutine labelCoroutine;


    void Awake()
    {
        // Defaults are filled first, so handlers bound below never see empty zone fields.
        ApplyDefaultInputs();
        ConfigureInfoText();

        // The scene colours must be read before RefreshButtonColors runs; otherwise a button that
        // already shows OkColor would keep it as its "default".
        if (NodesButton && NodesButton.image)
            nodesButtonDefaultColor = NodesButton.image.color;
        if (ElementsButton && ElementsButton.image)
            elementsButtonDefaultColor = ElementsButton.image.color;
        if (RebarButton && RebarButton.image)
            rebarButtonDefaultColor = RebarButton.image.color;

        RefreshButtonColors();
        ConfigureOpacitySlider();
        BindRebarScaleSlider();
        BindVisibilityToggle();
    }

    void OnDestroy()
    {
        // Removes each listener that Awake's Bind methods added, so a destroyed importer gets no
        // slider or toggle callbacks.
        if (ZoneOpacitySlider != null)
        {
            ZoneOpacitySlider.onValueChanged.RemoveListener(OnOpacityChanged);
        }

        if (RS != null)
        {
            RS.onValueChanged.RemoveListener(OnRebarScaleChanged);
        }

        if (ZoneVisibilityToggle != null)
        {
            ZoneVisibilityToggle.onValueChanged.RemoveListener(OnVisibilityChanged);
        }

        // Leaves manual-merge mode with false, whereas Update passes true when it cancels.
        CancelManualMergeSelectionMode(false);
        DestroyIfExists(infoPopup);
        infoPopup = null;
        infoPopupText = null;
    }

    void Update()
    {
        // Outside highlight mode Update does nothing each frame.
        if (!isHighlightActive)
        {
            return;
        }

        UpdateCoveredAreaHintText();

        // Escape or a right click ends the mode at once, before the timeout check.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
        {
            CancelManualMergeSelectionMode(true);
            return;
        }

        // Unscaled time keeps the deadline running even if Time.timeScale is zero.
        if (Time.unscaledTime >= autoCloseDeadline)
        {
            CancelManualMergeSelectionMode(true);
            Debug.Log(Localization.StringTable.csa());
        }
    }

    private void BindRebarScaleSlider()
    {
        if (RS == null)
        {
            return;
        }

        RebarScale = Mathf.Max(0f, RebarScale);
        RS.wholeNumbers = false;
        // Removing before adding leaves exactly one listener when ImportTables calls this again;
        // SetValueWithoutNotify moves the handle without starting a mesh rebuild.
        RS.onValueChanged.RemoveListener(OnRebarScaleChanged);
        RS.SetValueWithoutNotify(RebarScale);
        RS.onValueChanged.AddListener(OnRebarScaleChanged);
    }

    private void OnRebarScaleChanged(float value)
    {
        RebarScale = Mathf.Max(0f, value);
        // Before the first import the grids are null, so only the scale is stored and nothing is
        // redrawn.
        if (GridX == null || GridZ == null || GridAsxTop == null)
        {
            return;
        }

        // Both steps read RebarScale, so the plates and the zone markers move to matching heights.
        ApplyRebarMeshes();
        UpdateZoneElevations();
    }

    private void ApplyRebarMeshes()
    {
        DisplaceRebarMesh(GridAsxBot, As1);
        DisplaceRebarMesh(GridAsxTop, As2);
        DisplaceRebarMesh(GridAsyBot, As3);
        DisplaceRebarMesh(GridAsyTop, As4);
    }

    /// <summary>
    /// Reshapes the existing shared mesh in place by changing only vertex Y values. Each non-NaN
    /// cell, taken row by row, owns 24 consecutive vertices, so the mesh must have been built in
    /// that same order and skipping the same cells.
    /// </summary>
    private void DisplaceRebarMesh(double[,] grid, GameObject plateObject)
    {
        if (grid == null || plateObject == null)
        {
            return;
        }

        MeshFilter filter = plateObject.GetComponent<MeshFilter>();
        Mesh mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null)
        {
            return;
        }

        // 4 vertices × 6 faces = 24 vertices per cell box.
        const int vertsPerQuad = 4 * 3 * 2;
        Vector3[] vertices = mesh.vertices;
        float baseHeight = BaseElevationMeters;
        float rebarScale = Mathf.Max(0f, RebarScale);
        int writeIndex = 0;
        int rows = grid.GetLength(0);
        int cols = grid.GetLength(1);
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                double thicknessM = grid[i, j];
                // A NaN cell uses no vertices, so writeIndex stays where it is for the next cell.
                if (double.IsNaN(thicknessM))
                {
                    continue;
                }

                // If the mesh has fewer vertices than the grid needs, the method returns before
                // assigning anything, and the mesh keeps its old heights.
                if (writeIndex + vertsPerQuad > vertices.Length)
                {
                    return;
                }

                // The top sits value × scale above the base; for example, 5.0 × 0.01 puts it 0.05
                // above BaseElevationMeters. Zero or negative results become 0.001 so the top and
                // bottom faces never coincide.
                float diameterMm = (float)thicknessM * rebarScale;
                if (diameterMm <= 0f)
                {
                    diameterMm = 0.001f;
                }
                float topHeight = baseHeight + diameterMm;

                for (int k = 0; k < vertsPerQuad; k++)
                {
                    // Faces 2 and 3 are the whole top and bottom faces. The other four are side
                    // faces, whose quad corners 1 and 2 form the upper edge.
                    int faceIndex = k / 4;
                    int vertexInFace = k % 4;
                    bool isTopFace;
                    switch (faceIndex)
                    {
                        case 2:
                            isTopFace = true;
                            break;
                        case 3:
                            isTopFace = false;
                            break;
                        default:
                            isTopFace = vertexInFace == 1 || vertexInFace == 2;
                            break;
                    }
                    Vector3 vertex = vertices[writeIndex + k];
                    vertex.y = isTopFace ? topHeight : baseHeight;
                    vertices[writeIndex + k] = vertex;
                }

                writeIndex += vertsPerQuad;
            }
        }

        // If the cells used fewer vertices than the mesh holds, the edited copy is thrown away and
        // the mesh is left as it was.
        if (writeIndex != vertices.Length)
        {
            return;
        }

        // Writing the array back applies the heights, and the bounds are recalculated so culling
        // and camera focus see the new top.
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Raises each zone marker to the height computed by ComputeZoneElevation for its layer's grid.
    /// Layers are matched as BottomX to index 1, TopX to 2, BottomY to 3 and TopY to 4, and a
    /// missing grid falls back to BaseElevationMeters.
    /// </summary>
    private void UpdateZoneElevations()
    {
        if (labelsRoot == null || has == null || has.Count == 0)
        {
            return;
        }

        float botXHeight = GridAsxBot != null ? ComputeZoneElevation(GridAsxBot, 1) : BaseElevationMeters;
        float topXHeight = GridAsxTop != null ? ComputeZoneElevation(GridAsxTop, 2) : BaseElevationMeters;
        float botYHeight = GridAsyBot != null ? ComputeZoneElevation(GridAsyBot, 3) : BaseElevationMeters;
        float topYHeight = GridAsyTop != null ? ComputeZoneElevation(GridAsyTop, 4) : BaseElevationMeters;

        // Inactive markers are included, so layers that are hidden now are also correct when
        // shown.
        ZoneView[] markers = labelsRoot.GetComponentsInChildren<ZoneView>(true);
        foreach (ZoneView marker in markers)
        {
            if (marker == null || marker.Data == null)
            {
                continue;
            }

            float targetHeight;
            switch (marker.Data.Layer)
            {
                case LiraZoneLayer.BottomX:
                    targetHeight = botXHeight;
                    break;
                case LiraZoneLayer.TopX:
                    targetHeight = topXHeight;
                    break;
                case LiraZoneLayer.BottomY:
                    targetHeight = botYHeight;
                    break;
                case LiraZoneLayer.TopY:
                    targetHeight = topYHeight;
                    break;
                // Markers of any other layer keep their current position.
                default:
                    continue;
            }

            Vector3 center = marker.Data.Center;
            center.y = targetHeight;
            // The stored centre is updated as well as the transform, so later code that reads
            // Data.Center sees the new height.
            marker.Data.Center = center;
            marker.transform.position = center;
            if (marker.LabelRoot != null)
            {
                marker.LabelRoot.transform.position = center + Vector3.up * ZoneLabelYOffset;
            }
        }
    }

    /// <summary>
    /// Runs on inspector edits in the editor, so empty fields are refilled there too.
    /// </summary>
    void OnValidate()
    {
        ApplyDefaultInputs();
    }

    private void ApplyDefaultInputs()
    {
        // Only blank fields are written, which means a value the user typed is never overwritten.
        if (ZoneLabelSizeInput != null)
        {
            if (string.IsNullOrWhiteSpace(ZoneLabelSizeInput.text))
            {
                ZoneLabelSizeInput.text = FifteenthStepFactor.ToString(CultureInfo.InvariantCulture);
            }
        }

        SetDefaultIfEmpty(ZoneMaxWidthAs1Input, "2000");
        SetDefaultIfEmpty(ZoneMaxWidthAs2Input, "2000");
        SetDefaultIfEmpty(ZoneMaxWidthAs3Input, "2000");
        SetDefaultIfEmpty(ZoneMaxWidthAs4Input, "2000");
        SetDefaultIfEmpty(ZoneDominatedOverlapInput, "20");
        SetDefaultIfEmpty(ZoneMergeCenterDeltaInput, "0.5");
        SetDefaultIfEmpty(ZoneMinLongitudinalNeighborOverlapInput, "50");
    }

    private static void SetDefaultIfEmpty(TMP_InputField field, string value)
    {
        if (field != null && string.IsNullOrWhiteSpace(field.text))
        {
            field.text = value;
        }
    }

    private void ConfigureOpacitySlider()
    {
        if (ZoneOpacitySlider == null)
        {
            return;
        }

        // The stored opacity is clamped first so the slider, whose range is 0 to 1, shows a value
        // it can hold; the remove-then-add order follows the same pattern as the rebar slider.
        ZoneOpacity = Mathf.Clamp01(ZoneOpacity);
        ZoneOpacitySlider.minValue = 0f;
        ZoneOpacitySlider.maxValue = 1f;
        ZoneOpacitySlider.wholeNumbers = false;
        ZoneOpacitySlider.onValueChanged.RemoveListener(OnOpacityChanged);
        ZoneOpacitySlider.SetValueWithoutNotify(ZoneOpacity);
        ZoneOpacitySlider.onValueChanged.AddListener(OnOpacityChanged);
    }

    private void OnOpacityChanged(float value)
    {
        ZoneOpacity = Mathf.Clamp01(value);
        ApplyClampedOpacity();
    }

    public void ImportTables()
    {
        // Summary and warnings are cleared first so a failed import shows only its own error.
        ResetSummary();
        ClearWarnings();
        selectedZone = null;
        UpdateInfoText();

        try
        {
            // The dropdown text is in millimetres, so "200" becomes 0.2 m. double.Parse uses the
            // current culture, and non-numeric text throws into the catch below.
            StepMeters = double.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000.0;

            // These checks run before ClearAll, so a bad path leaves the previous grids and
            // diagrams in place.
            if (string.IsNullOrEmpty(NodesPath) || !File.Exists(NodesPath)) throw new Exception("Выбери корректный путь к NodesPath CSV");
            if (string.IsNullOrEmpty(ElementsPath) || !File.Exists(ElementsPath)) throw new Exception("Выбери корректный путь к ElementsPath CSV");
            if (string.IsNullOrEmpty(RebarPath) || !File.Exists(RebarPath)) throw new Exception("Выбери корректный путь к RebarPath CSV");

            // A present slider overrides the serialized scale, and the rebind then puts the handle
            // on that clamped value.
            if (RS != null)
            {
                RebarScale = RS.value;
            }
            BindRebarScaleSlider();

            isPaletteInitialized = DebugVerbose;

            ClearAll();
            ResetSummary();
            ClearWarnings();

            // 1) Загружаем узлы: ID -> (XM, ZM) в метрах
            var nodes = LoadNodesMetersByIdFromNodCsv(NodesPath);

            // 2) Читаем Elements (конечные): для каждого Elem — 4 узла
            List<Element> elements = LoadElementsCsvWith4(ElementsPath);

            // 3) Читаем Rebar: для каждого Elem — Asx1..4, Asy1..4
            Dictionary<int, Rebar4> rebarByElem = LoadRebarCsvPerElem(RebarPath);

            // 4) Собираем рабочие записи и уникальные углы
            var recs = CollectRecords(elements, nodes, rebarByElem, out List<Vector2> centersXZ, out List<int> elemIds);
            // Centres and ids are stored even when no record survived and the next line throws.
            ElemCentersXZ = centersXZ;
            ElemIds = elemIds;
            if (recs.Count == 0) throw new Exception("Не удалось собрать ни одного элемента с 4 уникальными углами.");

            // 5) Строим решётку с шагом и заполняем значения по элементу
            BuildGridMatrices(recs, StepMeters,
                out GridX, out GridZ,
                out GridAsxTop, out GridAsyTop,
                out GridAsxBot, out GridAsyBot);

            // The receiver is called only after all four grids exist, and it is given this
            // importer.
            var baker = GetComponent<ImportReceiver>();
            if (baker != null) baker.UpdateAndBake(this);

            UpdateLoadInfo($"Сотовая сетка: nY={GridX.Length}, nX={GridZ.Length}, элементов={recs.Count}, шаг = {StepMeters} м");
            BuildDiagrams();
            // Zones are built automatically when there is no toggle or when it is on.
            if (ZoneAutoBuildToggle == null || ZoneAutoBuildToggle.isOn)
            {
                GenerateZones();
            }
            // The view is refreshed without moving the camera.
            ShowDiagram();
        }
        catch (Exception e)
        {
            // Every failure, parse errors included, becomes a warning in the info text and a
            // console error with its stack trace.
            string message = "Ошибка: " + e.Message;
            AddWarning(message, false);
            UpdateInfoText();

            Debug.LogError("Ошибка: " + e.Message + "\n" + e.StackTrace, this); // остаётся в консоли
        }
    }
     // === Выбор файлов кнопками === //
    public void PickNodesCsv()    => PickFile("NodesPath CSV");
    public void PickElementsCsv() => PickFile("ElementsPath CSV");
    public void PickRebarCsv()    => PickFile("RebarPath CSV");

    public void PickFile(string kind)
    {
        // The kind string is both the dialog title and the slot key. An empty result means the
        // dialog was cancelled, and all paths stay unchanged.
        string path = OpenSave.cwc("Выбери " + kind);
        if (string.IsNullOrEmpty(path)) return;
        // Matching ignores case, so "NodesPath CSV" is compared as "nodespath csv".
        switch (kind.ToLowerInvariant())
        {
            case "nodespath csv":    NodesPath    = path; break;
            case "elementspath csv": ElementsPath = path; break;
            case "rebarpath csv":    RebarPath    = path; break;
            // One more key, read from the localization table, also fills RebarPath.
            case string alias when alias == Localization.StringTable.csq(): RebarPath = path; break;
            // An unknown kind returns before the log and the recolouring.
            default: Debug.LogWarning("Unknown slot: " + kind); return;
        }
        Debug.Log("Выбран " + kind + ": " + path);
        RefreshButtonColors(); // ← перекрасить кнопки
    }

    /// <summary>
    /// Each button shows OkColor while its path points to an existing file, and otherwise the
    /// colour captured in Awake.
    /// </summary>
    private void RefreshButtonColors()
    {
        // Nodes
        if (NodesButton && NodesButton.image)
            NodesButton.image.color = (!string.IsNullOrEmpty(NodesPath) && File.Exists(NodesPath))
                ? OkColor : nodesButtonDefaultColor;

        // Elements
        if (ElementsButton && ElementsButton.image)
            ElementsButton.image.color = (!string.IsNullOrEmpty(ElementsPath) && File.Exists(ElementsPath))
                ? OkColor : elementsButtonDefaultColor;

        // Rebar
        if (RebarButton && RebarButton.image)
            RebarButton.image.color = (!string.IsNullOrEmpty(RebarPath) && File.Exists(RebarPath))
                ? OkColor : rebarButtonDefaultColor;
    }

    private void BindVisibilityToggle()
    {
        if (ZoneVisibilityToggle == null)
        {
            return;
        }

        ZoneVisibilityToggle.onValueChanged.RemoveListener(OnVisibilityChanged);
        ZoneVisibilityToggle.onValueChanged.AddListener(OnVisibilityChanged);
        ApplyVisibility();
    }

    private void OnVisibilityChanged(bool _)
    {
        ApplyVisibility();
    }

    /// <summary>
    /// With no toggle assigned, zones count as visible.
    /// </summary>
    private bool IsVisibilityOn()
    {
        return ZoneVisibilityToggle == null || ZoneVisibilityToggle.isOn;
    }

    private void ApplyVisibility()
    {
        bool show = IsVisibilityOn();
        SetRenderersEnabled(bottomXLabelsRoot, show);
        SetRenderersEnabled(topXLabelsRoot, show);
        SetRenderersEnabled(bottomYLabelsRoot, show);
        SetRenderersEnabled(topYLabelsRoot, show);
        SetRenderersEnabled(zoneDiagramRoot, show);
    }

    /// <summary>
    /// Switches renderers rather than GameObjects, so this works independently of the SetActive
    /// calls in ApplyDiagramSelection; inactive children are included.
    /// </summary>
    private static void SetRenderersEnabled(GameObject root, bool visible)
    {
        if (root == null)
        {
            return;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer != null)
            {
                renderer.enabled = visible;
            }
        }
    }

    /// <summary>
    /// Same selection as ShowDiagram, but it also focuses the camera on what is shown.
    /// </summary>
    public void PereklychenieIpyr()
    {
        ApplyDiagramSelection(true);
    }

    public void ShowDiagram()
    {
        ApplyDiagramSelection(false);
    }

    /// <summary>
    /// Hides every plate and label root, then enables only the pair for the dropdown index, so at
    /// most one layer is visible. An index above 5 leaves everything hidden.
    /// </summary>
    private void ApplyDiagramSelection(bool focusCamera)
    {
        if (Diagramma == null) return;

        GameObject visibleGrid = null;
        GameObject visibleLabels = null;

        // Спрятать все
        if (As1) As1.SetActive(false);
        if (As2) As2.SetActive(false);
        if (As3) As3.SetActive(false);
        if (As4) As4.SetActive(false);
        if (SingularityMesh) SingularityMesh.SetActive(false);

        if (bottomXLabelsRoot) bottomXLabelsRoot.SetActive(false);
        if (topXLabelsRoot) topXLabelsRoot.SetActive(false);
        if (bottomYLabelsRoot) bottomYLabelsRoot.SetActive(false);
        if (topYLabelsRoot) topYLabelsRoot.SetActive(false);
        if (zoneDiagramRoot) zoneDiagramRoot.SetActive(false);

        // Включить выбранный
        switch (Diagramma.value)
        {
            case 0: // Нет диаграммы - ставим прочерки
                // With nothing selected, the legend is cleared and no camera focus follows.
                ClearLegendLabels();

                break;
            case 1: // As1 = Арматура нижняя по Х
                if (As1)
                {
                    As1.SetActive(true);
                    // A BuildRoutineFor coroutine is started for the plate each time it is
                    // selected.
                    StartCoroutine(BuildRoutineFor(As1));
                    visibleGrid = As1;
                }
                if (bottomXLabelsRoot)
                {
                    bottomXLabelsRoot.SetActive(true);
                    visibleLabels = bottomXLabelsRoot;
                }
                break;
            case 2: // As2 = Арматура верхняя по Х
                if (As2)
                {
                    As2.SetActive(true);
                    StartCoroutine(BuildRoutineFor(As2));
                    visibleGrid = As2;
                }
                if (topXLabelsRoot)
                {
                    topXLabelsRoot.SetActive(true);
                    visibleLabels = topXLabelsRoot;
                }
                break;
            case 3: // As3 = Арматура нижняя по Y
                if (As3)
                {
                    As3.SetActive(true);
                    StartCoroutine(BuildRoutineFor(As3));
                    visibleGrid = As3;
                }
                if (bottomYLabelsRoot)
                {
                    bottomYLabelsRoot.SetActive(true);
                    visibleLabels = bottomYLabelsRoot;
                }
                break;
            case 4: // As4 = Арматура верхняя по Y
                if (As4)
                {
                    As4.SetActive(true);
                    StartCoroutine(BuildRoutineFor(As4));
                    visibleGrid = As4;
                }
                if (topYLabelsRoot)
                {
                    topYLabelsRoot.SetActive(true);
                    visibleLabels = topYLabelsRoot;
                }
                break;
            case 5:
                if (SingularityMesh)
                {
                    SingularityMesh.SetActive(true);
                    // In this method the legend is filled only for selection 5, and only when
                    // SingularityMesh is assigned.
                    SetLegendLabels();
                    visibleGrid = SingularityMesh;
                }
                if (zoneDiagramRoot)
                {
                    zoneDiagramRoot.SetActive(true);
                    visibleLabels = zoneDiagramRoot;
                }
                break;
        }

        // The camera focus receives whichever of the grid and label objects exist; either may be
        // null.
        if (focusCamera && Diagramma.value != 0)
        {
            FocusCameraOn(visibleGrid, visibleLabels);
        }
    }
    // === Построение диаграмм ===
    public void BuildDiagrams()
    {
        // Needs the grids filled by ImportTables; otherwise it warns and builds nothing.
        if (GridX == null || GridZ == null || GridAsxTop == null)
        {
            ShowLoadWarning("Сначала нажми baro");
            return;
        }

        AttachDiagramsToParent();
        // Without ParentDiagrams, every call creates a new root GameObject.
        diagramsParent = ParentDiagrams != null ? ParentDiagrams : new GameObject("RebarFieldRoot");
        // Palette materials are refreshed before the meshes are built.
        ApplyPaletteToMaterials();

        // 1) Диаметры ДИСКРЕТНЫМИ кнопками из Dropdown
        LayerBackgroundInfo topXSelection = BuildBackgroundInfo(BgTopXDiameterDropdown, BgTopXStepDropdown);
        LayerBackgroundInfo topYSelection = BuildBackgroundInfo(BgTopYDiameterDropdown, BgTopYStepDropdown);
        LayerBackgroundInfo botXSelection = BuildBackgroundInfo(BgBottomXDiameterDropdown, BgBottomXStepDropdown);
        LayerBackgroundInfo botYSelection = BuildBackgroundInfo(BgBottomYDiameterDropdown, BgBottomYStepDropdown);

        // BuildZoneMesh is given each layer's grid, its plate and the background area from the
        // matching dropdown pair.
        BuildZoneMesh(GridAsxBot, As1, botXSelection.AsCm2);
        BuildZoneMesh(GridAsxTop, As2, topXSelection.AsCm2);
        BuildZoneMesh(GridAsyBot, As3, botYSelection.AsCm2);
        BuildZoneMesh(GridAsyTop, As4, topYSelection.AsCm2);
    }

    /// <summary>
    /// Fixed at 20 slots; PaletteIndex hard-codes the same count.
    /// </summary>
    public int PaletteSize => 20;

    public Color[] GetPalette()
    {
        Color[] palette = new Color[PaletteSize];
        // The caller gets a copy, so editing it does not change the active palette.
        Array.Copy(ActivePalette(), palette, PaletteSize);
        return palette;
    }

    public void SetPalette(Color[] colors)
    {
        // An array of the wrong length or a null array is ignored, and the current palette stays.
        if (colors == null || colors.Length != PaletteSize)
        {
            return;
        }

        customPalette = new Color[PaletteSize];
        for (int i = 0; i < PaletteSize; i++)
        {
            Color color = colors[i];
            color.r = Mathf.Clamp01(color.r);
            color.g = Mathf.Clamp01(color.g);
            color.b = Mathf.Clamp01(color.b);
            // Channels are clamped to 0 to 1, and alpha is forced to opaque.
            color.a = 1f;
            customPalette[i] = color;
        }

        ApplyPaletteToMaterials();
    }

    private Color[] ActivePalette()
    {
        if (customPalette == null || customPalette.Length != PaletteSize)
        {
            return PaletteColors;
        }

        return customPalette;
    }

    private void ApplyPaletteToMaterials()
    {
        // The shader comes from BoxMaterial, or else from a shader name in the localization table.
        Shader shader = BoxMaterial != null ? BoxMaterial.shader : Shader.Find(Localization.StringTable.zp());
        if (paletteMaterials == null || paletteMaterials.Length != PaletteSize)
        {
            paletteMaterials = new Material[PaletteSize];
        }

        Color[] palette = ActivePalette();
        for (int i = 0; i < PaletteSize; i++)
        {
            // Existing materials are reused and only recoloured, so a later change to BoxMaterial
            // does not reach them.
            if (paletteMaterials[i] == null)
            {
                paletteMaterials[i] = BoxMaterial != null ? new Material(BoxMaterial) : new Material(shader);
            }
            paletteMaterials[i].color = palette[i];
        }
    }

    private Material GetCoveredMaterial()
    {
        Shader shader = BoxMaterial != null ? BoxMaterial.shader : Shader.Find(Localization.StringTable.zp());
        // The old material is destroyed before a new one is made, so at most one covered material
        // exists.
        if (backgroundCoveredMaterial == null || backgroundCoveredMaterial.shader != shader)
        {
            if (backgroundCoveredMaterial != null)
            {
                DestroyIfExists(backgroundCoveredMaterial);
            }
            backgroundCoveredMaterial = BoxMaterial != null ? new Material(BoxMaterial) : new Material(shader);
        }

        backgroundCoveredMaterial.color = BackgroundCoveredCellColor;
        return backgroundCoveredMaterial;
    }

    private static int PaletteIndex(float value, float min, float max)
    {
        // Maps a value to one of 20 bands. With min 0 and max 10, the value 5 gives floor(5 / 10 ×
        // 20) = 10, and the value 10 gives 20, which is clamped to 19. The 1e-6 floor keeps equal
        // min and max from dividing by zero; every value then lands in band 0 or is clamped.
        float range = Mathf.Max(1e-06f, max - min);
        return Mathf.Clamp((int)Mathf.Floor((value - min) / range * 20f), 0, 19);
    }

    public Color ColorForValue(float value, List<float> values)
    {
        // Enumerable.Min throws on an empty list, so values must hold at least one element. The
        // list is scanned twice on each call.
        float min = values.Min();
        float max = values.Max();
        return ActivePalette()[PaletteIndex(value, min, max)];
    }

    private void AttachDiagramsToParent()
    {
        // With a null ParentDiagrams the objects move to the scene root. Passing false keeps their
        // local transforms.
        Transform parent = ParentDiagrams != null ? ParentDiagrams.transform : null;
        if (As1 != null)
        {
            As1.transform.SetParent(parent, false);
            // Everything is activated so the meshes can be built; ApplyDiagramSelection hides the
            // unselected layers afterwards.
            As1.SetActive(true);
        }
        if (As2 != null)
        {
            As2.transform.SetParent(parent, false);
            As2.SetActive(true);
        }
        if (As3 != null)
        {
            As3.transform.SetParent(parent, false);
            As3.SetActive(true);
        }
        if (As4 != null)
        {
            As4.transform.SetParent(parent, false);
            As4.SetActive(true);
        }
        if (SingularityMesh != null)
        {
            SingularityMesh.transform.SetParent(parent, false);
            SingularityMesh.SetActive(true);
        }

        // The label roots are activated after EnsureZoneObjects, so roots set up by that call are
        // included.
        EnsureZoneObjects();

        if (bottomXLabelsRoot != null) bottomXLabelsRoot.SetActive(true);
        if (topXLabelsRoot != null) topXLabelsRoot.SetActive(true);
        if (bottomYLabelsRoot != null) bottomYLabelsRoot.SetActive(true);
        if (topYLabelsRoot != null) topYLabelsRoot.SetActive(true);
    }

}

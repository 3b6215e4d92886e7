/*
 * Shows the pylon design results of a PylonReportBuilder as a list of UI rows that can be
 * searched, filtered and sorted, and highlights the matching scene object when a row is clicked.
 * ShowWindow stores the report, rewires the input listeners, rebuilds the dropdown options and
 * then calls RefreshList. Every search, filter or sort change also calls RefreshList, which
 * destroys the old rows, filters and sorts a copy of the results, writes a summary and creates at
 * most MaxVisibleRows rows. Clicking a row runs SelectResult, which finds the scene object by
 * name, by ID or by position, saves each renderer's shared materials in _activeRenderers and puts
 * a highlight material in their place. RestoreMaterials puts the saved materials back and empties
 * that list, and ClearSelection, Close and OnDisable all pass through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Unity component whose public fields are assigned in the Inspector; any of the UI references may
/// be left null, and each use checks for that.
/// </summary>
public class PylonListWindow : MonoBehaviour
{
    /// <summary>
    /// Shown and hidden as a whole; Update reads its activeSelf to decide whether Escape should
    /// close the window.
    /// </summary>
    public GameObject WindowRoot;
    /// <summary>
    /// Parent of the generated rows; ClearRows destroys every child here except RowPrefab itself,
    /// so the prefab can sit under this transform as a template.
    /// </summary>
    public Transform RowsRoot;
    /// <summary>
    /// Expected to hold TMP_Text children named by StringTable.jeg() to jej(), and optionally an
    /// Image for the row colour and a Button.
    /// </summary>
    public GameObject RowPrefab;

    public TMP_InputField SearchInput;

    /// <summary>
    /// Option order must match the StatusFilter enum, because ApplyFilters casts the selected index
    /// straight to that enum.
    /// </summary>
    public TMP_Dropdown StatusFilterDropdown;
    public TMP_Dropdown FloorFilterDropdown;
    public TMP_Dropdown SectionFilterDropdown;
    /// <summary>
    /// Option order must match SortMode for the same reason: ApplySort casts the selected index to
    /// that enum.
    /// </summary>
    public TMP_Dropdown SortDropdown;

    public TMP_Text SummaryText;
    public TMP_Text SelectedInfoText;

    /// <summary>
    /// When set, it is used as the highlight; otherwise GetHighlightMaterial creates one material
    /// and caches it.
    /// </summary>
    public Material SelectedPylonMaterial;

    public SelectionManager SelectionManager;

    public bool UseSelectionManager = true;

    [Tooltip("Очищать выделение пилонов при закрытии интерактивной ведомости.")]
    public bool ClearSelectionOnClose = true;

    [Tooltip("Допуск поиска пилона по координатам, м. Нужен потому что после успешного подбора объект CombinePylon может быть пересоздан с новым ID.")]
    public float CoordinateSearchTolerance = 0.15f;

    /// <summary>
    /// RefreshList clamps this to at least 1, so a value of 0 or below still shows one row.
    /// </summary>
    public int MaxVisibleRows = 2000;

    public bool CloseOnEscape = true;

    /// <summary>
    /// Row instances created by CreateRow; ClearRows destroys them and empties the list.
    /// </summary>
    private readonly List<GameObject> _rows = new List<GameObject>();
    /// <summary>
    /// Renderers whose materials are currently replaced, each paired with the material array it had
    /// before; CollectRenderers keeps at most one entry per renderer.
    /// </summary>
    private readonly List<RendererMaterialState> _activeRenderers = new List<RendererMaterialState>();

    /// <summary>
    /// Set only by ShowWindow; while it is null or has no results, RefreshList only shows the empty
    /// summary.
    /// </summary>
    private PylonReportBuilder _report;
    private Material _highlightMaterial;
    /// <summary>
    /// Holds the text of the selected floor option, or StringTable.hf() when no floor is chosen;
    /// ApplyFilters applies the floor filter only when this value is not null or whitespace.
    /// </summary>
    private string _floorFilter = Localization.StringTable.hf();
    private string _sectionFilter = Localization.StringTable.hf();

    /// <summary>
    /// Hides the window and prepares the controls before any report arrives; ShowWindow repeats
    /// both steps, and WireFilterEvents is built so that repeating it does not stack listeners.
    /// </summary>
    private void Awake()
    {
        if (WindowRoot != null)
        {
            WindowRoot.SetActive(false);
        }

        WireFilterEvents();
        SetupDropdowns();
    }

    private void Update()
    {
        if (!CloseOnEscape)
        {
            return;
        }

        if (WindowRoot == null || !WindowRoot.activeSelf)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    /// <summary>
    /// Restores the replaced scene materials when the component is disabled, so objects do not stay
    /// highlighted after the window is gone.
    /// </summary>
    private void OnDisable()
    {
        if (ClearSelectionOnClose)
        {
            ClearSelection();
        }
    }

    /// <summary>
    /// PopulateFilterDropdowns must run before RefreshList: it resets the floor and section
    /// filters, so text left over from an earlier report cannot hide every row of the new one.
    /// </summary>
    public void ShowWindow(PylonReportBuilder report)
    {
        _report = report;

        if (WindowRoot != null)
        {
            WindowRoot.SetActive(true);
        }

        WireFilterEvents();
        SetupDropdowns();
        PopulateFilterDropdowns();
        RefreshList();
    }

    public void RefreshList()
    {
        ClearRows();

        // A missing or empty report clears the selection info and shows the jlp() summary without
        // creating any rows.
        if (_report == null || _report.Results == null || _report.Results.Count == 0)
        {
            SetSummary(Localization.StringTable.jlp());
            SetSelectedInfo(Localization.StringTable.hf());
            return;
        }

        // Works on a copy so that filtering and sorting never reorder the report's own list.
        List<PylonReportBuilder.PylonDesignResult> results = _report.Results.ToList();
        results = ApplyFilters(results);
        results = ApplySort(results);

        // The counts use the full report, not the filtered list. A result counts as highlighted
        // when it succeeded and its StatusText equals ige(). Example: 10 results, 2 failed and 3
        // successful with that status give normal 5, highlighted 3, failed 2.
        int total = _report.Results.Count;
        int shown = results.Count;
        int normal = _report.Results.Count(result => result.IsSuccess && result.StatusText != Localization.StringTable.ige());
        int highlighted = _report.Results.Count(result => result.IsSuccess && result.StatusText == Localization.StringTable.ige());
        int failed = _report.Results.Count(result => !result.IsSuccess);

        SetSummary(
            Localization.StringTable.jlq() + total.ToString() +
            Localization.StringTable.jlr() + shown.ToString() +
            Localization.StringTable.jls() + normal.ToString() +
            Localization.StringTable.jlt() + highlighted.ToString() +
            Localization.StringTable.jlu() + failed.ToString());

        // Without a row parent or prefab, the jlv() note is appended to the summary already shown,
        // and no rows are built.
        if (RowsRoot == null || RowPrefab == null)
        {
            SetSummary(
                (SummaryText != null
                    ? SummaryText.text + Localization.StringTable.bet()
                    : Localization.StringTable.hf()) +
                Localization.StringTable.jlv());
            return;
        }

        // Example: 2500 filtered results with MaxVisibleRows 2000 give 2000 rows, and the summary
        // below then reports 2000 of 2500.
        int visibleCount = Mathf.Min(results.Count, Mathf.Max(1, MaxVisibleRows));

        for (int i = 0; i < visibleCount; i++)
        {
            CreateRow(results[i], i);
        }

        if (results.Count > visibleCount)
        {
            SetSummary(
                (SummaryText != null ? SummaryText.text : Localization.StringTable.hf()) +
                Localization.StringTable.jlw() + visibleCount.ToString() +
                Localization.StringTable.jlx() + results.Count.ToString() +
                Localization.StringTable.jly());
        }
    }

    /// <summary>
    /// Uses the WithoutNotify setters so that no change handler fires for each control; the cached
    /// floor and section strings are reset by hand because their handlers do not run, and a single
    /// RefreshList follows.
    /// </summary>
    public void ClearFilters()
    {
        if (SearchInput != null)
        {
            SearchInput.SetTextWithoutNotify(Localization.StringTable.hf());
        }

        if (StatusFilterDropdown != null)
        {
            StatusFilterDropdown.SetValueWithoutNotify(0);
        }

        if (FloorFilterDropdown != null)
        {
            FloorFilterDropdown.SetValueWithoutNotify(0);
        }

        if (SectionFilterDropdown != null)
        {
            SectionFilterDropdown.SetValueWithoutNotify(0);
        }

        if (SortDropdown != null)
        {
            SortDropdown.SetValueWithoutNotify(0);
        }

        _floorFilter = Localization.StringTable.hf();
        _sectionFilter = Localization.StringTable.hf();
        RefreshList();
    }

    /// <summary>
    /// When ClearSelectionOnClose is false, only the scene materials are restored; the
    /// SelectionManager selection and the info text are left as they are.
    /// </summary>
    public void Close()
    {
        if (ClearSelectionOnClose)
        {
            ClearSelection();
            SetSelectedInfo(Localization.StringTable.hf());
        }
        else
        {
            RestoreMaterials();
        }

        if (WindowRoot != null)
        {
            WindowRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Exceptions from SelectionManager are caught and ignored, so RestoreMaterials and the
    /// EventSystem deselect below still run.
    /// </summary>
    public void ClearSelection()
    {
        if (UseSelectionManager && SelectionManager != null)
        {
            try
            {
                SelectionManager.ClearSelection();
            }
            catch
            {
            }
        }

        RestoreMaterials();

        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Each handler is removed before it is added, so calls from Awake and from every ShowWindow
    /// leave one subscription per control. Status and sort share OnFilterChanged because both only
    /// need a refresh, while floor and section also cache the option text.
    /// </summary>
    private void WireFilterEvents()
    {
        if (SearchInput != null)
        {
            SearchInput.onValueChanged.RemoveListener(OnSearchChanged);
            SearchInput.onValueChanged.AddListener(OnSearchChanged);
        }

        if (StatusFilterDropdown != null)
        {
            StatusFilterDropdown.onValueChanged.RemoveListener(OnFilterChanged);
            StatusFilterDropdown.onValueChanged.AddListener(OnFilterChanged);
        }

        if (FloorFilterDropdown != null)
        {
            FloorFilterDropdown.onValueChanged.RemoveListener(OnFloorFilterChanged);
            FloorFilterDropdown.onValueChanged.AddListener(OnFloorFilterChanged);
        }

        if (SectionFilterDropdown != null)
        {
            SectionFilterDropdown.onValueChanged.RemoveListener(OnSectionFilterChanged);
            SectionFilterDropdown.onValueChanged.AddListener(OnSectionFilterChanged);
        }

        if (SortDropdown != null)
        {
            SortDropdown.onValueChanged.RemoveListener(OnFilterChanged);
            SortDropdown.onValueChanged.AddListener(OnFilterChanged);
        }
    }

    /// <summary>
    /// Option indices 0 to 3 match the StatusFilter and SortMode values, so the lists and the enums
    /// must be reordered together.
    /// </summary>
    private void SetupDropdowns()
    {
        if (StatusFilterDropdown != null)
        {
            StatusFilterDropdown.ClearOptions();
            StatusFilterDropdown.AddOptions(new List<string>
            {
                Localization.StringTable.jhp(),
                Localization.StringTable.igf(),
                Localization.StringTable.iiv(),
                Localization.StringTable.iiw()
            });

            StatusFilterDropdown.SetValueWithoutNotify(0);
        }

        if (SortDropdown != null)
        {
            SortDropdown.ClearOptions();
            SortDropdown.AddOptions(new List<string>
            {
                Localization.StringTable.jhq(),
                Localization.StringTable.jhr(),
                Localization.StringTable.jhs(),
                Localization.StringTable.jht()
            });

            SortDropdown.SetValueWithoutNotify(0);
        }
    }

    private void PopulateFilterDropdowns()
    {
        if (_report == null || _report.Results == null)
        {
            return;
        }

        if (FloorFilterDropdown != null)
        {
            FloorFilterDropdown.ClearOptions();

            // Distinct floors are ordered by their own value before being turned into text, and
            // formatted with the invariant culture just as MatchesFloor formats FloorNumber, so
            // the two strings can be compared.
            List<string> floors = _report.Results
                .Select(result => result.FloorNumber)
                .Distinct()
                .OrderBy(floor => floor)
                .Select(floor => floor.ToString(CultureInfo.InvariantCulture))
                .ToList();

            // The option at index 0 is the one OnFloorFilterChanged treats as no filter.
            floors.Insert(0, Localization.StringTable.jmp());
            FloorFilterDropdown.AddOptions(floors);
            FloorFilterDropdown.SetValueWithoutNotify(0);
            _floorFilter = Localization.StringTable.hf();
        }

        if (SectionFilterDropdown != null)
        {
            SectionFilterDropdown.ClearOptions();

            // Blank SizeKey values are dropped so that no empty section option appears; the rest
            // are ordered with the default string comparer.
            List<string> sections = _report.Results
                .Select(result => result.SizeKey)
                .Where(section => !string.IsNullOrWhiteSpace(section))
                .Distinct()
                .OrderBy(section => section)
                .ToList();

            sections.Insert(0, Localization.StringTable.jmq());
            SectionFilterDropdown.AddOptions(sections);
            SectionFilterDropdown.SetValueWithoutNotify(0);
            _sectionFilter = Localization.StringTable.hf();
        }
    }

    private void OnSearchChanged(string value)
    {
        RefreshList();
    }

    private void OnFilterChanged(int value)
    {
        RefreshList();
    }

    /// <summary>
    /// Index 0, or an index outside the option list, clears the filter; any other index stores that
    /// option's text for MatchesFloor.
    /// </summary>
    private void OnFloorFilterChanged(int index)
    {
        _floorFilter = Localization.StringTable.hf();

        if (FloorFilterDropdown != null && index > 0 && index < FloorFilterDropdown.options.Count)
        {
            _floorFilter = FloorFilterDropdown.options[index].text;
        }

        RefreshList();
    }

    private void OnSectionFilterChanged(int index)
    {
        _sectionFilter = Localization.StringTable.hf();

        if (SectionFilterDropdown != null && index > 0 && index < SectionFilterDropdown.options.Count)
        {
            _sectionFilter = SectionFilterDropdown.options[index].text;
        }

        RefreshList();
    }

    /// <summary>
    /// Search, status, floor and section are applied in turn, and each narrows the previous result.
    /// A status index outside 1 to 3 matches no branch and therefore acts as All.
    /// </summary>
    private List<PylonReportBuilder.PylonDesignResult> ApplyFilters(
        List<PylonReportBuilder.PylonDesignResult> results)
    {
        string search = SearchInput != null ? SearchInput.text.Trim() : Localization.StringTable.hf();
        StatusFilter status = (StatusFilter)(StatusFilterDropdown != null ? StatusFilterDropdown.value : 0);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is lowercased once here, and ContainsIgnoreCase lowercases each
            // field, so matching ignores case under invariant-culture rules.
            string searchText = search.ToLowerInvariant();
            results = results.Where(result => MatchesSearch(result, searchText)).ToList();
        }

        if (status == StatusFilter.Ok)
        {
            results = results
                .Where(result => result.IsSuccess && result.StatusText != Localization.StringTable.ige())
                .ToList();
        }
        else if (status == StatusFilter.Warning)
        {
            results = results
                .Where(result => result.IsSuccess && result.StatusText == Localization.StringTable.ige())
                .ToList();
        }
        else if (status == StatusFilter.Failed)
        {
            results = results.Where(result => !result.IsSuccess).ToList();
        }

        if (!string.IsNullOrWhiteSpace(_floorFilter))
        {
            results = results.Where(MatchesFloor).ToList();
        }

        if (!string.IsNullOrWhiteSpace(_sectionFilter))
        {
            results = results.Where(MatchesSection).ToList();
        }

        return results;
    }

    /// <summary>
    /// The two descending modes break ties by floor and then by column. The default mode sorts by
    /// the numeric ID, where a non-numeric ID maps to int.MaxValue and goes last, ordered by its
    /// text. Example: "10", "A3", "2" become 2, 10, A3.
    /// </summary>
    private List<PylonReportBuilder.PylonDesignResult> ApplySort(
        List<PylonReportBuilder.PylonDesignResult> results)
    {
        SortMode mode = (SortMode)(SortDropdown != null ? SortDropdown.value : 0);

        if (mode == SortMode.UtilizationDesc)
        {
            return results
                .OrderByDescending(result => GetUtilization(result))
                .ThenBy(result => result.FloorNumber)
                .ThenBy(result => result.ColumnNumber)
                .ToList();
        }

        if (mode == SortMode.NAbsDesc)
        {
            return results
                .OrderByDescending(result => Mathf.Abs(GetAxialForce(result)))
                .ThenBy(result => result.FloorNumber)
                .ThenBy(result => result.ColumnNumber)
                .ToList();
        }

        if (mode == SortMode.FloorColumn)
        {
            return results
                .OrderBy(result => result.FloorNumber)
                .ThenBy(result => result.ColumnNumber)
                .ThenBy(result => ParsePylonNumber(result.PylonId))
                .ToList();
        }

        return results
            .OrderBy(result => ParsePylonNumber(result.PylonId))
            .ThenBy(result => result.PylonId)
            .ToList();
    }

    /// <summary>
    /// Numbers are formatted exactly as in the row cells, so text typed as it is shown will match.
    /// Example: utilization 0.8765 shows as 0.877, and searching "0.87" finds it.
    /// </summary>
    private static bool MatchesSearch(PylonReportBuilder.PylonDesignResult result, string searchText)
    {
        return ContainsIgnoreCase(result.PylonId, searchText) ||
            ContainsIgnoreCase(result.ObjectName, searchText) ||
            ContainsIgnoreCase(result.SizeKey, searchText) ||
            ContainsIgnoreCase(result.RebarKey, searchText) ||
            ContainsIgnoreCase(result.StatusText, searchText) ||
            ContainsIgnoreCase(result.Comment, searchText) ||
            ContainsIgnoreCase(result.FailureReason, searchText) ||
            ContainsIgnoreCase(FormatNumber(GetAxialForce(result), 3), searchText) ||
            ContainsIgnoreCase(FormatNumber(GetUtilization(result), 3), searchText);
    }

    private bool MatchesFloor(PylonReportBuilder.PylonDesignResult result)
    {
        return result.FloorNumber.ToString(CultureInfo.InvariantCulture) == _floorFilter;
    }

    private bool MatchesSection(PylonReportBuilder.PylonDesignResult result)
    {
        return result.SizeKey == _sectionFilter;
    }

    /// <summary>
    /// Labels are found by child name, and a label that is missing is skipped. A Button is added
    /// when the prefab has none, and the lambda captures this row's result for the click.
    /// </summary>
    private void CreateRow(PylonReportBuilder.PylonDesignResult result, int index)
    {
        GameObject row = Instantiate(RowPrefab, RowsRoot);
        row.SetActive(true);
        row.name = Localization.StringTable.jef() + result.PylonId;
        _rows.Add(row);

        SetRowText(row, Localization.StringTable.jeg(), result.PylonId);
        SetRowText(row, Localization.StringTable.jeh(), FormatNumber(GetAxialForce(result), 3));
        SetRowText(row, Localization.StringTable.jei(), FormatNumber(GetUtilization(result), 3));
        SetRowText(row, Localization.StringTable.jej(), BuildStatusText(result));

        Image background = row.GetComponent<Image>();

        if (background != null)
        {
            background.color = GetRowColor(result, index);
        }

        Button button = row.GetComponent<Button>();

        if (button == null)
        {
            button = row.AddComponent<Button>();
        }

        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => SelectResult(result));
    }

    /// <summary>
    /// ClearSelection runs first so the previous highlight is restored before CollectRenderers
    /// reads materials again; otherwise the highlight material would be saved as the original. If
    /// no object is found, only the info text is updated.
    /// </summary>
    private void SelectResult(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return;
        }

        ClearSelection();

        GameObject sceneObject = FindSceneObject(result);
        string statusText = BuildStatusText(result);
        string info =
            Localization.StringTable.dbr() + result.PylonId +
            Localization.StringTable.jeb() + FormatNumber(GetAxialForce(result), 3) +
            Localization.StringTable.jec() + FormatNumber(GetUtilization(result), 3) +
            Localization.StringTable.btz() + statusText;

        if (sceneObject == null)
        {
            SetSelectedInfo(info + Localization.StringTable.jed());
            return;
        }

        SetSelectedInfo(info + Localization.StringTable.jee() + sceneObject.name);
        CollectRenderers(sceneObject);

        if (UseSelectionManager && SelectionManager != null)
        {
            try
            {
                SelectionManager.ClearSelection();
                SelectionManager.SelectGameObject(sceneObject);
            }
            catch
            {
            }
        }

        ApplyHighlightMaterial();
    }

    /// <summary>
    /// Searches active objects in three ways: an exact ObjectName match, the part of the name after
    /// 12 characters equal to PylonId, and then the nearest object by position. The name and ID
    /// checks share one loop, so the first candidate in InstanceID order that passes either check
    /// is returned.
    /// </summary>
    private GameObject FindSceneObject(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return null;
        }

        GameObject[] candidates = FindObjectsByType<GameObject>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.InstanceID);

        string objectName = result.ObjectName;
        string pylonId = result.PylonId;

        foreach (GameObject candidate in candidates)
        {
            if (!IsPylonObject(candidate))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(objectName) && candidate.name == objectName)
            {
                return candidate;
            }

            // IsPylonObject has already required a name longer than 12 characters, so
            // Substring(12) has at least one character to compare.
            if (!string.IsNullOrWhiteSpace(pylonId) && candidate.name.Substring(12) == pylonId)
            {
                return candidate;
            }
        }

        GameObject closest = null;
        float closestDistance = float.MaxValue;
        Vector3 target = new Vector3(result.X, result.Y, result.Z);

        foreach (GameObject candidate in candidates)
        {
            if (!IsPylonObject(candidate))
            {
                continue;
            }

            Vector3 delta = candidate.transform.position - target;

            // Each axis is tested on its own against the tolerance before the squared distance
            // picks the closest. Example with 0.15: an offset of (0.1, 0.2, 0) is rejected because
            // of y.
            if (Mathf.Abs(delta.x) > CoordinateSearchTolerance ||
                Mathf.Abs(delta.y) > CoordinateSearchTolerance ||
                Mathf.Abs(delta.z) > CoordinateSearchTolerance)
            {
                continue;
            }

            float distance = delta.sqrMagnitude;

            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = candidate;
            }
        }

        return closest;
    }

    /// <summary>
    /// A name counts only if it is longer than 12 characters and starts with qa() under ordinal
    /// comparison.
    /// </summary>
    private static bool IsPylonObject(GameObject candidate)
    {
        if (candidate == null)
        {
            return false;
        }

        if (candidate.name.Length <= 12)
        {
            return false;
        }

        return candidate.name.StartsWith(Localization.StringTable.qa(), StringComparison.Ordinal);
    }

    private void CollectRenderers(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        // Passing true includes renderers on inactive children; if none are found, the object's
        // own renderer is tried.
        Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);

        if (renderers == null || renderers.Length == 0)
        {
            Renderer ownRenderer = target.GetComponent<Renderer>();

            if (ownRenderer != null)
            {
                renderers = new[] { ownRenderer };
            }
        }

        if (renderers == null)
        {
            return;
        }

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            // A renderer already saved is skipped, so its recorded originals are never overwritten
            // with a highlight material that is already applied.
            if (_activeRenderers.Any(state => state != null && state.Renderer == renderer))
            {
                continue;
            }

            _activeRenderers.Add(new RendererMaterialState
            {
                Renderer = renderer,
                OriginalMaterials = renderer.sharedMaterials
            });
        }
    }

    /// <summary>
    /// Fills every material slot with the one highlight material and keeps the slot count, with at
    /// least one slot. Example: a renderer with 3 sub-materials gets 3 copies. Setting
    /// sharedMaterials avoids creating a material instance for each renderer.
    /// </summary>
    private void ApplyHighlightMaterial()
    {
        Material material = GetHighlightMaterial();

        if (material == null)
        {
            return;
        }

        foreach (RendererMaterialState state in _activeRenderers)
        {
            if (state == null || state.Renderer == null)
            {
                continue;
            }

            Material[] current = state.Renderer.sharedMaterials;
            Material[] replaced = new Material[Mathf.Max(1, current != null ? current.Length : 0)];

            for (int i = 0; i < replaced.Length; i++)
            {
                replaced[i] = material;
            }

            state.Renderer.sharedMaterials = replaced;
        }
    }

    /// <summary>
    /// The Inspector material takes precedence. Otherwise a material is built once from shader
    /// zp(), or from jlc() when zp() is not found, and its colour is set only if it has property
    /// buo().
    /// </summary>
    private Material GetHighlightMaterial()
    {
        if (SelectedPylonMaterial != null)
        {
            return SelectedPylonMaterial;
        }

        if (_highlightMaterial == null)
        {
            Shader shader = Shader.Find(Localization.StringTable.zp());
            _highlightMaterial = shader != null
                ? new Material(shader)
                : new Material(Shader.Find(Localization.StringTable.jlc()));
            _highlightMaterial.name = Localization.StringTable.jld();

            if (_highlightMaterial.HasProperty(Localization.StringTable.buo()))
            {
                _highlightMaterial.color = new Color(0f, 0.85f, 1f, 1f);
            }
        }

        return _highlightMaterial;
    }

    /// <summary>
    /// Entries whose renderer has been destroyed are skipped, and the list is emptied either way,
    /// so the next selection starts with no saved state.
    /// </summary>
    private void RestoreMaterials()
    {
        for (int i = _activeRenderers.Count - 1; i >= 0; i--)
        {
            RendererMaterialState state = _activeRenderers[i];

            if (state != null && state.Renderer != null && state.OriginalMaterials != null)
            {
                state.Renderer.sharedMaterials = state.OriginalMaterials;
            }
        }

        _activeRenderers.Clear();
    }

    /// <summary>
    /// Destroys the tracked rows and then any other child of RowsRoot except RowPrefab, so rows not
    /// created by CreateRow are removed as well.
    /// </summary>
    private void ClearRows()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rows[i] != null)
            {
                Destroy(_rows[i]);
            }
        }

        _rows.Clear();

        if (RowsRoot == null)
        {
            return;
        }

        for (int i = RowsRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = RowsRoot.GetChild(i);

            if (child != null && child.gameObject != RowPrefab)
            {
                Destroy(child.gameObject);
            }
        }
    }

    private void SetRowText(GameObject row, string objectName, string value)
    {
        TMP_Text label = FindRowText(row, objectName);

        if (label != null)
        {
            label.text = value ?? Localization.StringTable.hf();
        }
    }

    /// <summary>
    /// Returns the first TMP_Text in hierarchy order whose GameObject name matches, searching
    /// inactive children too.
    /// </summary>
    private TMP_Text FindRowText(GameObject row, string objectName)
    {
        if (row == null)
        {
            return null;
        }

        TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>(true);

        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] != null && texts[i].name == objectName)
            {
                return texts[i];
            }
        }

        return null;
    }

    private void SetSummary(string text)
    {
        if (SummaryText != null)
        {
            SummaryText.text = text ?? Localization.StringTable.hf();
        }
    }

    private void SetSelectedInfo(string text)
    {
        if (SelectedInfoText != null)
        {
            SelectedInfoText.text = text ?? Localization.StringTable.hf();
        }
    }

    /// <summary>
    /// Failed results are tinted red and results whose status equals ige() amber; the others
    /// alternate white and light grey by their position in the filtered, sorted list, with even
    /// indices white.
    /// </summary>
    private Color GetRowColor(PylonReportBuilder.PylonDesignResult result, int index)
    {
        if (result == null)
        {
            return Color.white;
        }

        if (!result.IsSuccess)
        {
            return new Color(1f, 0.58f, 0.58f, 1f);
        }

        if (result.StatusText == Localization.StringTable.ige())
        {
            return new Color(1f, 0.78f, 0.28f, 1f);
        }

        if (index % 2 == 0)
        {
            return new Color(1f, 1f, 1f, 1f);
        }

        return new Color(0.96f, 0.96f, 0.96f, 1f);
    }

    /// <summary>
    /// Builds the note list in order: the trimmed Comment; for a failure, jik() with the reason or
    /// jij(); for a successful ige() result, arm and utilization warnings, or ioq() if neither
    /// applies. The notes are joined with cuq(); with no notes, StatusText or hf() is returned.
    /// </summary>
    private string BuildStatusText(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return Localization.StringTable.hf();
        }

        List<string> notes = new List<string>();

        if (!string.IsNullOrWhiteSpace(result.Comment))
        {
            AddUnique(notes, result.Comment.Trim());
        }

        if (!result.IsSuccess)
        {
            string reason = !string.IsNullOrWhiteSpace(result.FailureReason)
                ? result.FailureReason.Trim()
                : Localization.StringTable.jij();
            string failureNote = Localization.StringTable.jik() + reason;
            AddUnique(notes, failureNote);
        }
        else if (result.StatusText == Localization.StringTable.ige())
        {
            string comment = result.Comment != null ? result.Comment : Localization.StringTable.hf();

            // Warns when the arm percentage reaches 90 % of a positive limit. Example: a limit of
            // 4 gives a threshold of 3.6, so an ArmPercent of 3.7 adds the note.
            if (_report != null &&
                _report.ArmLimitPercent > 0.001f &&
                result.ArmPercent >= _report.ArmLimitPercent * 0.9f)
            {
                AddNote(
                    notes,
                    comment,
                    Localization.StringTable.jil(),
                    Localization.StringTable.jim() + FormatNumber(result.ArmPercent, 3) +
                    Localization.StringTable.iop() + FormatNumber(_report.ArmLimitPercent, 3) +
                    Localization.StringTable.jq());
            }

            float utilization = GetUtilization(result);

            if (utilization >= 0.95f)
            {
                AddNote(
                    notes,
                    comment,
                    Localization.StringTable.jin(),
                    Localization.StringTable.jio() + FormatNumber(utilization, 3) +
                    Localization.StringTable.jip() + GetGoverningCheck(result) +
                    Localization.StringTable.jq());
            }

            if (notes.Count == 0)
            {
                notes.Add(Localization.StringTable.ioq());
            }
        }

        if (notes.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(result.StatusText))
            {
                return result.StatusText;
            }

            return Localization.StringTable.hf();
        }

        return string.Join(Localization.StringTable.cuq(), notes);
    }

    /// <summary>
    /// Notes are compared after NormalizeText and without regard to case, and the normalized form
    /// is the one stored, so a comment and a failure text that differ only in spacing or case
    /// appear once.
    /// </summary>
    private static void AddUnique(List<string> notes, string text)
    {
        if (notes == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string normalized = NormalizeText(text);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        for (int i = 0; i < notes.Count; i++)
        {
            if (string.Equals(NormalizeText(notes[i]), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        notes.Add(normalized);
    }

    /// <summary>
    /// The note is dropped when the comment already contains both jjs() and the keyword, which
    /// avoids repeating a warning the comment already gives.
    /// </summary>
    private static void AddNote(List<string> notes, string comment, string keyword, string text)
    {
        if (notes == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(keyword) && !string.IsNullOrWhiteSpace(comment))
        {
            string lowerComment = comment.ToLowerInvariant();

            if (lowerComment.Contains(Localization.StringTable.jjs()) &&
                lowerComment.Contains(keyword.ToLowerInvariant()))
            {
                return;
            }
        }

        AddUnique(notes, text);
    }

    /// <summary>
    /// Trims the text and repeats the replacement of jea() with cuq() while any jea() is still
    /// present in the text.
    /// </summary>
    private static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Localization.StringTable.hf();
        }

        string result = text.Trim();

        while (result.Contains(Localization.StringTable.jea()))
        {
            result = result.Replace(Localization.StringTable.jea(), Localization.StringTable.cuq());
        }

        return result;
    }

    /// <summary>
    /// The Result force takes precedence over Initial, and 0 is returned when neither exists.
    /// </summary>
    private static float GetAxialForce(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return 0f;
        }

        if (result.Result != null)
        {
            return result.Result.AxialForce;
        }

        if (result.Initial != null)
        {
            return result.Initial.AxialForce;
        }

        return 0f;
    }

    /// <summary>
    /// NaN or infinite values become 0 and negative values become positive, so sorting, search and
    /// the 0.95 check all use the magnitude. Example: -0.97 becomes 0.97 and triggers the
    /// utilization note.
    /// </summary>
    private static float GetUtilization(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return 0f;
        }

        if (float.IsNaN(result.Utilization) || float.IsInfinity(result.Utilization))
        {
            return 0f;
        }

        return Mathf.Abs(result.Utilization);
    }

    /// <summary>
    /// Picks the check with the largest absolute value among the five. Starting at -1 lets a finite
    /// value of 0 still win; when all five are non-finite, jlf() is returned.
    /// </summary>
    private static string GetGoverningCheck(PylonReportBuilder.PylonDesignResult result)
    {
        if (result == null)
        {
            return Localization.StringTable.jlf();
        }

        float maxValue = -1f;
        string check = Localization.StringTable.jlf();

        UpdateMax(ref maxValue, ref check, result.ForceNUtilization, Localization.StringTable.jlg());
        UpdateMax(ref maxValue, ref check, result.StrainCompressedRebar, Localization.StringTable.jlh());
        UpdateMax(ref maxValue, ref check, result.StrainCompressedConcrete, Localization.StringTable.jli());
        UpdateMax(ref maxValue, ref check, result.PunchingConcrete, Localization.StringTable.jlj());
        UpdateMax(ref maxValue, ref check, result.StabilityUtilization, Localization.StringTable.jlk());

        return check;
    }

    /// <summary>
    /// The strict greater-than keeps the earlier check on ties, so the order of the calls above
    /// decides equal values.
    /// </summary>
    private static void UpdateMax(ref float maxValue, ref string maxName, float value, string name)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return;
        }

        if (value < 0f)
        {
            value = Mathf.Abs(value);
        }

        if (value > maxValue)
        {
            maxValue = value;
            maxName = name;
        }
    }

    /// <summary>
    /// The filter must already be lowercase; a null or empty field never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string value, string filter)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        return value.ToLowerInvariant().Contains(filter);
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 12 " gives 12,
    /// while "P12" gives int.MaxValue.
    /// </summary>
    private static int ParsePylonNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return int.MaxValue;
        }

        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
        {
            return number;
        }

        return int.MaxValue;
    }

    /// <summary>
    /// The float is widened to double and rounded to the given number of digits; the invariant
    /// culture keeps '.' as the decimal separator. Example: 1.23456 with 3 digits gives "1.235".
    /// </summary>
    private static string FormatNumber(float value, int digits)
    {
        return Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pairs a renderer with the material array saved before highlighting, so RestoreMaterials can
    /// put it back.
    /// </summary>
    private class RendererMaterialState
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
    }

    /// <summary>
    /// Values must stay in step with the SortDropdown options built in SetupDropdowns.
    /// </summary>
    private enum SortMode
    {
        PylonId = 0,
        UtilizationDesc = 1,
        NAbsDesc = 2,
        FloorColumn = 3
    }

    /// <summary>
    /// Values must stay in step with the StatusFilterDropdown options built in SetupDropdowns.
    /// </summary>
    private enum StatusFilter
    {
        All = 0,
        Ok = 1,
        Warning = 2,
        Failed = 3
    }
}

/*
 * Runs a legend palette panel that keeps a 20-color palette ordered from minimum to maximum and
 * pushes it to legend images and target components. The user either picks a preset from a dropdown
 * or, when the custom preset is selected, types RGB values into one row per slot. State has three
 * layers: the selected preset, the custom colors edited through the rows, and the active colors
 * derived from those two. A separate committed copy of all three is what Cancel restores. Every
 * public action except HidePanel first calls EnsureInitialized, which seeds colors from the first
 * target, overrides them from the JSON settings file, and takes the first snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Панель выбора палитры легенды.
/// Хранит 20 цветов в порядке: минимум -> максимум.
/// Предустановки: Стандартная, Контрастная, Светлая, Тёмная, Монохром, Дальтоник-дружественная, Viridis, Plasma, Inferno, Turbo, Cool-Warm, Своя.
/// Кнопка «Сохранить и закрыть»: сохраняет значения в файл, применяет палитру и закрывает панель.
/// Кнопка «Отменить»: возвращает последнее сохранённое состояние и закрывает панель.
/// </summary>
public class PaletteManager : MonoBehaviour
{
    /// <summary>
    /// The numeric values are what the settings file stores, and they differ from dropdown
    /// positions (Custom is 6 here but the last dropdown entry). LoadSettings clamps stored values
    /// to 0..11, so the values must stay contiguous.
    /// </summary>
    public enum PalettePreset
    {
        Standard = 0,
        Contrast = 1,
        Light = 2,
        Dark = 3,
        Monochrome = 4,
        ColorBlindFriendly = 5,
        Custom = 6,
        Viridis = 7,
        Plasma = 8,
        Inferno = 9,
        Turbo = 10,
        CoolWarm = 11
    }

    /// <summary>
    /// Shown and hidden by the open, hide and toggle methods. When it is null, those visibility
    /// changes are skipped.
    /// </summary>
    public GameObject PanelRoot;
    public TMP_Dropdown PalettePresetDropdown;
    /// <summary>
    /// Only elements that are IImportSource receive palettes or supply the starting palette. Any
    /// other non-null element logs a warning on each apply.
    /// </summary>
    [Tooltip("Компоненты должны реализовывать IColorPaletteTarget. Например LiraTableImporter.")]
    public MonoBehaviour[] PaletteTargets;

    /// <summary>
    /// Holds the UI for one palette slot. Any field may be left unassigned, because every use
    /// checks for null.
    /// </summary>
    [Serializable]
    public class ColorRow
    {
        /// <summary>
        /// The three inputs are editable only while the Custom preset is selected.
        /// </summary>
        public TMP_InputField RedInput;
        public TMP_InputField GreenInput;
        public TMP_InputField BlueInput;
        public RawImage PreviewImage;
    }

    /// <summary>
    /// Every palette array, row list and stored color list must have exactly this length, and
    /// CleanPalette and ParseStoredColors reject any other length. BuildPaletteFromStops divides by
    /// the literal 19f, and GetDefaultPalette lists 20 colors, so both are tied to this value.
    /// </summary>
    public const int PaletteSize = 20;

    /// <summary>
    /// EnsureRows pads or trims this list to PaletteSize in the editor and in Awake, so index i
    /// always means palette slot i.
    /// </summary>
    public List<ColorRow> Rows = new List<ColorRow>(PaletteSize);

    /// <summary>
    /// Index i shows palette slot i. Images beyond PaletteSize are never written.
    /// </summary>
    public RawImage[] MainLegendImages;

    /// <summary>
    /// When true, dropdown changes and row edits reach the targets as they happen. The Apply and
    /// Save buttons push colors whether or not it is set.
    /// </summary>
    public bool ApplyImmediately = true;
    public bool ClosePanelAfterSave = true;
    public bool OpenPanelOnStart = false;
    public string SettingsFileName = "legend_palette_settings.json";

    /// <summary>
    /// Set while the code itself writes to the dropdown or rows, so listener callbacks triggered by
    /// those writes are ignored.
    /// </summary>
    private bool _isApplyingUiState;
    private bool _initialized;
    private PalettePreset _selectedPreset = PalettePreset.Standard;
    /// <summary>
    /// Keeps the user's custom colors even while another preset is selected, so switching back to
    /// Custom restores them.
    /// </summary>
    private Color[] _customColors = new Color[PaletteSize];
    /// <summary>
    /// The colors actually shown and sent to targets: either a copy of the custom colors or the
    /// selected preset's colors.
    /// </summary>
    private Color[] _activeColors = new Color[PaletteSize];
    private PalettePreset _committedPreset = PalettePreset.Standard;
    /// <summary>
    /// The committed fields are null until CaptureCommittedState first runs, and
    /// RestoreCommittedState falls back to the default palette in that case.
    /// </summary>
    private Color[] _committedCustomColors;
    private Color[] _committedActiveColors;

    /// <summary>
    /// Folder under Application.persistentDataPath, two levels deep, whose names come from the
    /// string table.
    /// </summary>
    private string DataFolder => Path.Combine(Application.persistentDataPath, Localization.StringTable.xf(), Localization.StringTable.cbd());
    private string SettingsFilePath => Path.Combine(DataFolder, SettingsFileName);

    /// <summary>
    /// One palette entry in the settings file, stored as 0..255 channel integers without alpha.
    /// </summary>
    [Serializable]
    private class StoredColor
    {
        public int r;
        public int g;
        public int b;

        public StoredColor() { }
        public StoredColor(Color32 color)
        {
            r = color.r;
            g = color.g;
            b = color.b;
        }

        /// <summary>
        /// Clamps values edited by hand in the file, so 300 becomes 255 and -5 becomes 0, and
        /// always returns an opaque color.
        /// </summary>
        public Color32 ToColor32()
        {
            return new Color32((byte)Mathf.Clamp(r, 0, 255), (byte)Mathf.Clamp(g, 0, 255), (byte)Mathf.Clamp(b, 0, 255), 255);
        }
    }

    [Serializable]
    private class StoredSettings
    {
        /// <summary>
        /// Written as 1 on save and not checked on load.
        /// </summary>
        public int schemaVersion = 1;
        public int selectedPreset;
        public List<StoredColor> customColors = new List<StoredColor>();
    }

    /// <summary>
    /// Position i is dropdown option i, so the order must match the label list in SetupDropdown.
    /// </summary>
    private static readonly PalettePreset[] _dropdownPresets =
    {
        PalettePreset.Standard,
        PalettePreset.Contrast,
        PalettePreset.Light,
        PalettePreset.Dark,
        PalettePreset.Monochrome,
        PalettePreset.ColorBlindFriendly,
        PalettePreset.Viridis,
        PalettePreset.Plasma,
        PalettePreset.Inferno,
        PalettePreset.Turbo,
        PalettePreset.CoolWarm,
        PalettePreset.Custom
    };

    /// <summary>
    /// Rows are normalized before initialization so that SubscribeRowEvents finds all 20 entries to
    /// wire.
    /// </summary>
    private void Awake()
    {
        EnsureRows();
        EnsureInitialized();
    }

    /// <summary>
    /// EnsureInitialized is a no-op here when Awake already ran; Start only applies the initial
    /// panel visibility.
    /// </summary>
    private void Start()
    {
        EnsureInitialized();
        if (PanelRoot != null)
            PanelRoot.SetActive(OpenPanelOnStart);
    }

    /// <summary>
    /// Editor callback that gives a freshly added component its full set of empty rows.
    /// </summary>
    private void Reset()
    {
        EnsureRows();
    }

    /// <summary>
    /// Editor callback that restores the row count after inspector edits change it.
    /// </summary>
    private void OnValidate()
    {
        EnsureRows();
    }

    /// <summary>
    /// Forces exactly PaletteSize entries. For example, 17 rows get 3 empty rows appended, and 23
    /// rows lose their last 3.
    /// </summary>
    private void EnsureRows()
    {
        if (Rows == null)
            Rows = new List<ColorRow>(PaletteSize);

        while (Rows.Count < PaletteSize)
            Rows.Add(new ColorRow());

        while (Rows.Count > PaletteSize)
            Rows.RemoveAt(Rows.Count - 1);
    }

    /// <summary>
    /// The _initialized flag makes listeners subscribe only once.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        _initialized = true;
        SetupDropdown();
        SubscribeRowEvents();

        // The order matters. The target's current palette seeds both color arrays, then
        // LoadSettings may replace them. When no settings file exists, only the active colors
        // switch to Standard, so the custom rows start from the target's existing palette. The
        // final capture makes the loaded state what Cancel returns to.
        Color[] current = GetCurrentTargetPalette();
        _customColors = ClonePalette(current);
        _activeColors = ClonePalette(current);
        LoadSettings();
        RefreshUiFromState();
        ApplyToTargets();
        CaptureCommittedState();
    }

    /// <summary>
    /// Кнопка «Применить»: применяет значения к графику без сохранения.
    /// </summary>
    public void OnApplyButtonClicked()
    {
        EnsureInitialized();
        ReadCustomColorsFromRows();
        UpdateActiveColors();
        ApplyToTargets();
    }

    /// <summary>
    /// Кнопка «Сохранить и закрыть»: сохраняет значения в файл, применяет их к графику и закрывает панель.
    /// </summary>
    public void OnSaveAndCloseButtonClicked()
    {
        // Rows are read before the active colors are rebuilt so that typed values are included.
        // The snapshot is taken only after saving, so Cancel afterwards returns to exactly what
        // was written.
        EnsureInitialized();

        ReadCustomColorsFromRows();
        UpdateActiveColors();
        ApplyToTargets();
        SaveSettings();
        CaptureCommittedState();

        if (ClosePanelAfterSave)
            HidePanel();
    }

    /// <summary>
    /// Кнопка «Отменить»: возвращает последнее сохранённое состояние и закрывает панель.
    /// </summary>
    public void OnCancelButtonClicked()
    {
        // State is restored before applying and refreshing, so the targets and the UI both receive
        // the committed colors rather than the edited ones.
        EnsureInitialized();

        RestoreCommittedState();
        ApplyToTargets();
        RefreshUiFromState();
        HidePanel();
    }

    /// <summary>
    /// Кнопка сброса: выбирает стандартную палитру, применяет и сохраняет её.
    /// </summary>
    public void OnResetDefaultButtonClicked()
    {
        // _customColors is left untouched, so custom edits survive in memory and are still written
        // by SaveSettings. The rows are locked because Standard is not Custom.
        EnsureInitialized();
        _selectedPreset = PalettePreset.Standard;
        _activeColors = GetPresetColors(PalettePreset.Standard);
        SetDropdownValue(_selectedPreset);
        SetRowsFromColors(_activeColors);
        SetRowsInteractable(false);
        ApplyToTargets();
        SaveSettings();
        CaptureCommittedState();
    }

    /// <summary>
    /// The snapshot is taken at open time, so Cancel reverts to whatever was active when the panel
    /// opened. This includes colors applied but never saved before an earlier close.
    /// </summary>
    public void OpenPanel()
    {
        EnsureInitialized();
        CaptureCommittedState();
        if (PanelRoot != null)
            PanelRoot.SetActive(true);
    }

    public void HidePanel()
    {
        if (PanelRoot != null)
            PanelRoot.SetActive(false);
    }

    /// <summary>
    /// A null PanelRoot counts as closed, so every call then goes through OpenPanel and retakes the
    /// snapshot.
    /// </summary>
    public void TogglePanelOnce()
    {
        EnsureInitialized();
        bool shouldOpen = PanelRoot == null || !PanelRoot.activeSelf;

        if (shouldOpen)
        {
            OpenPanel();
            return;
        }

        HidePanel();
    }

    /// <summary>
    /// Returns a cleaned copy, so callers cannot change the manager's colors.
    /// </summary>
    public Color[] GetActiveColors()
    {
        EnsureInitialized();
        return ClonePalette(_activeColors);
    }

    private void SetupDropdown()
    {
        if (PalettePresetDropdown == null)
            return;

        // Label order must match _dropdownPresets, because the selected index is mapped through
        // that array.
        PalettePresetDropdown.ClearOptions();
        PalettePresetDropdown.AddOptions(new List<string>
        {
            "Стандартная",
            "Контрастная",
            "Светлая",
            "Тёмная",
            "Монохром",
            "Дальтоник-дружественная",
            "Viridis",
            "Plasma",
            "Inferno",
            "Turbo",
            "Cool-Warm",
            "Своя"
        });
    }

    /// <summary>
    /// For example, Custom maps to 11. A preset missing from the array maps to 0, which is
    /// Standard.
    /// </summary>
    private static int PresetToIndex(PalettePreset preset)
    {
        for (int i = 0; i < _dropdownPresets.Length; i++)
            if (_dropdownPresets[i] == preset) return i;
        return 0;
    }

    /// <summary>
    /// Out-of-range indices are clamped, so -1 gives Standard and 15 gives Custom.
    /// </summary>
    private static PalettePreset IndexToPreset(int index)
    {
        int safe = Mathf.Clamp(index, 0, _dropdownPresets.Length - 1);
        return _dropdownPresets[safe];
    }

    private void SubscribeRowEvents()
    {
        if (PalettePresetDropdown != null)
            PalettePresetDropdown.onValueChanged.AddListener(OnPaletteDropdownChanged);

        int count = Mathf.Min(PaletteSize, Rows != null ? Rows.Count : 0);
        for (int i = 0; i < count; i++)
        {
            // Copied into a loop-local variable so each lambda captures its own slot rather than
            // the final loop value.
            int index = i;
            ColorRow row = Rows[i];
            if (row == null)
                continue;

            if (row.RedInput != null)
            {
                // Accepts up to three integer characters, so values such as 999 or -12 can still
                // be typed. ReadByteFromInput clamps them.
                row.RedInput.contentType = TMP_InputField.ContentType.IntegerNumber;
                row.RedInput.characterLimit = 3;
                // Typing updates the color live without rewriting the text. Ending the edit also
                // rewrites the field with the clamped value.
                row.RedInput.onValueChanged.AddListener(_ => OnRowChanged(index));
                row.RedInput.onEndEdit.AddListener(_ => OnRowEndEdit(index));
            }

            if (row.GreenInput != null)
            {
                row.GreenInput.contentType = TMP_InputField.ContentType.IntegerNumber;
                row.GreenInput.characterLimit = 3;
                row.GreenInput.onValueChanged.AddListener(_ => OnRowChanged(index));
                row.GreenInput.onEndEdit.AddListener(_ => OnRowEndEdit(index));
            }

            if (row.BlueInput != null)
            {
                row.BlueInput.contentType = TMP_InputField.ContentType.IntegerNumber;
                row.BlueInput.characterLimit = 3;
                row.BlueInput.onValueChanged.AddListener(_ => OnRowChanged(index));
                row.BlueInput.onEndEdit.AddListener(_ => OnRowEndEdit(index));
            }
        }
    }

    /// <summary>
    /// Only the dropdown listener is removed here.
    /// </summary>
    private void OnDestroy()
    {
        if (PalettePresetDropdown != null)
            PalettePresetDropdown.onValueChanged.RemoveListener(OnPaletteDropdownChanged);
    }

    /// <summary>
    /// Changes are ignored while the code itself is setting the dropdown.
    /// </summary>
    private void OnPaletteDropdownChanged(int index)
    {
        if (_isApplyingUiState)
            return;

        PalettePreset selected = IndexToPreset(index);
        // When leaving Custom, the rows still hold the user's values, so they are saved into
        // _customColors before the rows are overwritten with the new preset. For example, going
        // from Custom to Viridis and back to Custom restores the typed colors.
        if (_selectedPreset == PalettePreset.Custom)
            ReadCustomColorsFromRows();

        _selectedPreset = selected;
        UpdateActiveColors();
        SetRowsFromColors(_activeColors);
        // The rows become editable only for Custom. For every other preset they just display that
        // preset's colors.
        SetRowsInteractable(_selectedPreset == PalettePreset.Custom);

        if (ApplyImmediately)
            ApplyToTargets();
    }

    private void OnRowEndEdit(int rowIndex)
    {
        EditCustomRow(rowIndex, true);
    }

    private void OnRowChanged(int rowIndex)
    {
        EditCustomRow(rowIndex, false);
    }

    /// <summary>
    /// The echo guard applies only to live typing. End-edit events always pass, and nothing happens
    /// unless Custom is selected. For example, typing 300 into red stores 255, and on end-edit the
    /// field text becomes "255". An empty field keeps the previous channel value.
    /// </summary>
    private void EditCustomRow(int rowIndex, bool refreshText)
    {
        if ((!refreshText && _isApplyingUiState) || _selectedPreset != PalettePreset.Custom)
            return;

        if (rowIndex < 0 || rowIndex >= PaletteSize)
            return;

        _customColors[rowIndex] = ReadColorFromRow(rowIndex, _customColors[rowIndex]);
        // Only this slot of the active palette changes, so the other slots keep their values
        // without a full rebuild.
        _activeColors[rowIndex] = _customColors[rowIndex];

        if (refreshText)
            SetRow(rowIndex, _customColors[rowIndex]);

        SetPreview(rowIndex, _customColors[rowIndex]);
        UpdateMainLegendPreview(rowIndex, _customColors[rowIndex]);

        if (ApplyImmediately)
            ApplyToTargets();
    }

    private void UpdateActiveColors()
    {
        // Custom colors are copied rather than shared, so later edits to one array do not silently
        // change the other.
        _activeColors = _selectedPreset == PalettePreset.Custom ? ClonePalette(_customColors) : GetPresetColors(_selectedPreset);
    }

    private void RefreshUiFromState()
    {
        // Resyncs the dropdown, rows, interactivity and legend images from the in-memory state. It
        // is called after loading and after Cancel.
        SetDropdownValue(_selectedPreset);
        SetRowsFromColors(_activeColors);
        SetRowsInteractable(_selectedPreset == PalettePreset.Custom);
        UpdateMainLegendPreview(_activeColors);
    }

    private void SetDropdownValue(PalettePreset preset)
    {
        if (PalettePresetDropdown == null)
            return;

        // The flag is cleared in finally, so an exception cannot leave the listeners permanently
        // muted.
        _isApplyingUiState = true;
        try
        {
            PalettePresetDropdown.SetValueWithoutNotify(PresetToIndex(preset));
            PalettePresetDropdown.RefreshShownValue();
        }
        finally
        {
            _isApplyingUiState = false;
        }
    }

    private void SetRowsFromColors(Color[] colors)
    {
        _isApplyingUiState = true;
        try
        {
            for (int i = 0; i < PaletteSize; i++)
            {
                // A missing or short array fills the remaining rows with black instead of failing.
                Color color = colors != null && i < colors.Length ? colors[i] : Color.black;
                SetRow(i, color);
                SetPreview(i, color);
            }
        }
        finally
        {
            _isApplyingUiState = false;
        }
    }

    private void ApplyToTargets()
    {
        // Legend images update even when there are no targets.
        UpdateMainLegendPreview(_activeColors);

        if (PaletteTargets == null)
            return;

        for (int i = 0; i < PaletteTargets.Length; i++)
        {
            MonoBehaviour target = PaletteTargets[i];
            if (target == null)
                continue;

            if (target is IImportSource paletteTarget)
                paletteTarget.SetPalette(ClonePalette(_activeColors));
            else
                Debug.LogWarning("PaletteManager: target '" + target.name + "' не реализует IColorPaletteTarget. Предпросмотр для него пропущен.", target);
        }
    }

    /// <summary>
    /// Rows with missing inputs are skipped field by field.
    /// </summary>
    private void SetRowsInteractable(bool interactable)
    {
        int count = Mathf.Min(PaletteSize, Rows != null ? Rows.Count : 0);
        for (int i = 0; i < count; i++)
        {
            ColorRow row = Rows[i];
            if (row == null)
                continue;

            if (row.RedInput != null)
                row.RedInput.interactable = interactable;
            if (row.GreenInput != null)
                row.GreenInput.interactable = interactable;
            if (row.BlueInput != null)
                row.BlueInput.interactable = interactable;
        }
    }

    private void SetRow(int index, Color color)
    {
        if (Rows == null || index < 0 || index >= Rows.Count || Rows[index] == null)
            return;

        // The conversion to Color32 turns 0..1 float channels into the 0..255 numbers shown in the
        // inputs.
        Color32 c = color;
        ColorRow row = Rows[index];
        SetInputText(row.RedInput, c.r.ToString());
        SetInputText(row.GreenInput, c.g.ToString());
        SetInputText(row.BlueInput, c.b.ToString());
    }

    private void SetPreview(int index, Color color)
    {
        if (Rows == null || index < 0 || index >= Rows.Count || Rows[index] == null)
            return;

        if (Rows[index].PreviewImage != null)
            Rows[index].PreviewImage.color = color;
    }

    private void UpdateMainLegendPreview(int rowIndex, Color color)
    {
        // Indices outside the image array are ignored, and so are null image slots.
        if (MainLegendImages == null || rowIndex < 0 || rowIndex >= MainLegendImages.Length)
            return;

        if (MainLegendImages[rowIndex] != null)
            MainLegendImages[rowIndex].color = color;
    }

    private void UpdateMainLegendPreview(Color[] colors)
    {
        if (MainLegendImages == null || colors == null)
            return;

        // Limited by the smallest of PaletteSize, the image count and the color count.
        int count = Mathf.Min(PaletteSize, Mathf.Min(MainLegendImages.Length, colors.Length));
        for (int i = 0; i < count; i++)
            UpdateMainLegendPreview(i, colors[i]);
    }

    /// <summary>
    /// Each channel falls back on its own. For example, red text "abc" keeps the fallback red while
    /// valid green and blue are used. Alpha is always 255.
    /// </summary>
    private Color ReadColorFromRow(int index, Color fallback)
    {
        if (Rows == null || index < 0 || index >= Rows.Count || Rows[index] == null)
            return fallback;

        Color32 fb = fallback;
        ColorRow row = Rows[index];
        int r = ReadByteFromInput(row.RedInput, fb.r);
        int g = ReadByteFromInput(row.GreenInput, fb.g);
        int b = ReadByteFromInput(row.BlueInput, fb.b);
        return new Color32((byte)r, (byte)g, (byte)b, 255);
    }

    /// <summary>
    /// For example, "-12" gives 0, "999" gives 255, and unparsable or empty text gives the clamped
    /// fallback.
    /// </summary>
    private static int ReadByteFromInput(TMP_InputField input, int fallback)
    {
        if (input != null && int.TryParse(input.text, out int value))
            return Mathf.Clamp(value, 0, 255);

        return Mathf.Clamp(fallback, 0, 255);
    }

    private static void SetInputText(TMP_InputField input, string value)
    {
        // Sets the text without notification, so writing the text does not re-enter the row-change
        // handlers.
        if (input != null)
            input.SetTextWithoutNotify(value);
    }

    private void ReadCustomColorsFromRows()
    {
        // Limited to Custom, because otherwise the rows display preset colors, and reading them
        // would overwrite the custom palette with those preset values.
        if (_selectedPreset != PalettePreset.Custom)
            return;

        for (int i = 0; i < PaletteSize; i++)
            _customColors[i] = ReadColorFromRow(i, _customColors[i]);
    }

    /// <summary>
    /// The first IImportSource target whose palette has exactly PaletteSize entries wins. Targets
    /// returning null or a wrong-length palette are skipped, and with none usable the default
    /// palette is used.
    /// </summary>
    private Color[] GetCurrentTargetPalette()
    {
        if (PaletteTargets != null)
        {
            for (int i = 0; i < PaletteTargets.Length; i++)
            {
                IImportSource paletteTarget = PaletteTargets[i] as IImportSource;
                if (paletteTarget != null)
                {
                    Color[] palette = CleanPalette(paletteTarget.GetPalette());
                    if (palette != null)
                        return palette;
                }
            }
        }

        return GetDefaultPalette();
    }

    private void CaptureCommittedState()
    {
        // Colors are stored as copies, so later edits cannot change the snapshot.
        _committedPreset = _selectedPreset;
        _committedCustomColors = ClonePalette(_customColors);
        _committedActiveColors = ClonePalette(_activeColors);
    }

    private void RestoreCommittedState()
    {
        // Restores copies, so the snapshot stays intact for repeated cancels.
        _selectedPreset = _committedPreset;
        _customColors = ClonePalette(_committedCustomColors ?? GetDefaultPalette());
        _activeColors = ClonePalette(_committedActiveColors ?? GetDefaultPalette());
    }

    private void LoadSettings()
    {
        try
        {
            // With no file, Standard becomes active while _customColors keeps the palette seeded
            // by EnsureInitialized.
            if (!File.Exists(SettingsFilePath))
            {
                _selectedPreset = PalettePreset.Standard;
                _activeColors = GetPresetColors(_selectedPreset);
                return;
            }

            StoredSettings settings = JsonUtility.FromJson<StoredSettings>(File.ReadAllText(SettingsFilePath));
            if (settings == null)
                throw new InvalidDataException(Localization.StringTable.ccp());

            // An out-of-range stored preset is clamped. For example, 42 becomes CoolWarm (11) and
            // -3 becomes Standard.
            _selectedPreset = (PalettePreset)Mathf.Clamp(settings.selectedPreset, 0, 11);
            // A color list that is not exactly 20 valid entries leaves the previous custom colors
            // in place.
            Color[] storedColors = ParseStoredColors(settings.customColors);
            if (storedColors != null)
                _customColors = storedColors;

            UpdateActiveColors();
        }
        catch (Exception ex)
        {
            // Unreadable or invalid JSON, or a null result, lands here and resets the preset and
            // both palettes to the defaults.
            Debug.LogWarning(Localization.StringTable.ccq() + ex.Message, this);
            _selectedPreset = PalettePreset.Standard;
            _customColors = GetDefaultPalette();
            _activeColors = GetDefaultPalette();
        }
    }

    private void SaveSettings()
    {
        try
        {
            // The folder is created first, so the first save works on a fresh install.
            Directory.CreateDirectory(DataFolder);
            StoredSettings settings = new StoredSettings
            {
                schemaVersion = 1,
                selectedPreset = (int)_selectedPreset,
                customColors = new List<StoredColor>(PaletteSize)
            };

            // The custom colors are always written, even when another preset is selected, so
            // custom edits persist across sessions.
            Color[] colors = CleanPalette(_customColors) ?? GetDefaultPalette();
            for (int i = 0; i < PaletteSize; i++)
                settings.customColors.Add(new StoredColor(colors[i]));

            string json = JsonUtility.ToJson(settings, true);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception ex)
        {
            // Errors are only logged. Callers continue, so Save still commits the state and closes
            // the panel even when writing fails.
            Debug.LogError(Localization.StringTable.ccm() + ex.Message, this);
        }
    }

    /// <summary>
    /// All or nothing: a wrong count or any null entry returns null rather than a partial palette.
    /// </summary>
    private static Color[] ParseStoredColors(List<StoredColor> storedColors)
    {
        if (storedColors == null || storedColors.Count != PaletteSize)
            return null;

        Color[] colors = new Color[PaletteSize];
        for (int i = 0; i < PaletteSize; i++)
        {
            if (storedColors[i] == null)
                return null;

            colors[i] = storedColors[i].ToColor32();
        }

        return colors;
    }

    /// <summary>
    /// Returns a new array with channels clamped to 0..1 and alpha forced to 1. Null or
    /// wrong-length input gives null.
    /// </summary>
    private static Color[] CleanPalette(Color[] colors)
    {
        if (colors == null || colors.Length != PaletteSize)
            return null;

        Color[] result = new Color[PaletteSize];
        for (int i = 0; i < PaletteSize; i++)
        {
            Color c = colors[i];
            c.r = Mathf.Clamp01(c.r);
            c.g = Mathf.Clamp01(c.g);
            c.b = Mathf.Clamp01(c.b);
            c.a = 1f;
            result[i] = c;
        }

        return result;
    }

    /// <summary>
    /// Never returns null: invalid input is replaced by the default palette, so callers always
    /// receive 20 colors.
    /// </summary>
    private static Color[] ClonePalette(Color[] colors)
    {
        return CleanPalette(colors) ?? GetDefaultPalette();
    }

    /// <summary>
    /// Each call builds a new array. Custom has no case and falls through to the default palette,
    /// because callers take custom colors from _customColors instead.
    /// </summary>
    private static Color[] GetPresetColors(PalettePreset preset)
    {
        switch (preset)
        {
            case PalettePreset.Contrast:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(0, 0, 100, 255),       // тёмно-синий
                    new Color32(0, 90, 255, 255),      // синий
                    new Color32(0, 255, 255, 255),     // циан
                    new Color32(0, 255, 40, 255),      // зелёный
                    new Color32(255, 255, 0, 255),     // жёлтый
                    new Color32(255, 80, 0, 255),      // оранжево-красный
                    new Color32(180, 0, 0, 255)        // тёмно-красный
                });

            case PalettePreset.Light:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(170, 195, 255, 255),   // светло-синий
                    new Color32(160, 235, 255, 255),   // светло-голубой
                    new Color32(175, 255, 220, 255),   // светло-зелёный
                    new Color32(205, 255, 165, 255),   // мягкий зелёно-жёлтый
                    new Color32(255, 245, 150, 255),   // светло-жёлтый
                    new Color32(255, 195, 150, 255),   // светлый персиковый
                    new Color32(255, 155, 155, 255)    // светло-красный
                });

            case PalettePreset.Dark:
                // Darkens the standard palette by scaling each channel by 0.58. For example, pure
                // red 255 becomes about 148.
                Color[] dark = GetDefaultPalette();
                for (int i = 0; i < dark.Length; i++)
                {
                    Color c = dark[i];
                    dark[i] = new Color(c.r * 0.58f, c.g * 0.58f, c.b * 0.58f, 1f);
                }
                return dark;

            case PalettePreset.Monochrome:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(25, 30, 40, 255),      // почти чёрный синевато-серый
                    new Color32(70, 85, 105, 255),     // тёмный слате
                    new Color32(125, 145, 165, 255),   // средний серо-голубой
                    new Color32(185, 200, 215, 255),   // светлый серо-голубой
                    new Color32(245, 248, 252, 255)    // почти белый
                });

            case PalettePreset.ColorBlindFriendly:
                // Базируется на Cividis: синий -> серо-охровый -> золотисто-жёлтый.
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(0, 34, 78, 255),       // deep blue / navy
                    new Color32(18, 53, 112, 255),     // blue-grey
                    new Color32(87, 93, 109, 255),     // muted grey-blue
                    new Color32(165, 156, 116, 255),   // muted ochre
                    new Color32(253, 231, 55, 255)     // golden yellow
                });

            case PalettePreset.Viridis:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(68, 1, 84, 255),       // тёмно-фиолетовый
                    new Color32(59, 82, 139, 255),     // сине-фиолетовый
                    new Color32(33, 145, 140, 255),    // сине-зелёный
                    new Color32(94, 201, 98, 255),     // зелёный
                    new Color32(253, 231, 37, 255)     // жёлтый
                });

            case PalettePreset.Plasma:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(13, 8, 135, 255),      // сине-фиолетовый
                    new Color32(114, 1, 168, 255),     // фиолетовый
                    new Color32(189, 55, 134, 255),    // розово-фиолетовый
                    new Color32(237, 121, 83, 255),    // оранжевый
                    new Color32(240, 249, 33, 255)     // жёлтый
                });

            case PalettePreset.Inferno:
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(0, 0, 4, 255),         // почти чёрный
                    new Color32(66, 10, 104, 255),     // тёмно-фиолетовый
                    new Color32(147, 38, 103, 255),    // пурпурный
                    new Color32(221, 81, 58, 255),     // оранжево-красный
                    new Color32(252, 165, 10, 255),    // оранжевый
                    new Color32(252, 255, 164, 255)    // светло-жёлтый
                });

            case PalettePreset.Turbo:
                // Фиолетовый -> синий -> циан -> зелёный -> жёлтый -> оранжевый -> красный.
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(48, 18, 59, 255),      // фиолетово-синий
                    new Color32(65, 69, 171, 255),     // индиго
                    new Color32(42, 122, 185, 255),    // синий
                    new Color32(26, 228, 182, 255),    // циан/морская волна
                    new Color32(164, 252, 60, 255),    // ярко-зелёный
                    new Color32(249, 201, 50, 255),    // жёлтый
                    new Color32(243, 107, 33, 255),    // оранжевый
                    new Color32(122, 4, 3, 255)        // тёмно-красный
                });

            case PalettePreset.CoolWarm:
                // Дивергентная палитра: холодный синий -> светлый нейтральный -> тёплый красный.
                return BuildPaletteFromStops(new Color32[]
                {
                    new Color32(59, 76, 192, 255),     // холодный синий
                    new Color32(119, 154, 247, 255),   // светло-синий
                    new Color32(183, 201, 242, 255),   // очень светлый синевато-белый
                    new Color32(247, 247, 247, 255),   // нейтральный светлый
                    new Color32(246, 191, 166, 255),   // светлый розово-оранжевый
                    new Color32(217, 88, 71, 255),     // красный
                    new Color32(180, 4, 38, 255)       // тёмно-красный
                });

            case PalettePreset.Standard:
            default:
                return GetDefaultPalette();
        }
    }

    /// <summary>
    /// Returns a new array on every call, so callers such as the Dark preset may modify it in
    /// place.
    /// </summary>
    private static Color[] GetDefaultPalette()
    {
        return new Color[]
        {
            new Color32(0, 13, 255, 255),
            new Color32(0, 64, 255, 255),
            new Color32(0, 119, 255, 255),
            new Color32(0, 170, 255, 255),
            new Color32(0, 225, 255, 255),
            new Color32(0, 255, 234, 255),
            new Color32(0, 255, 179, 255),
            new Color32(0, 255, 128, 255),
            new Color32(0, 255, 72, 255),
            new Color32(0, 255, 21, 255),
            new Color32(34, 255, 0, 255),
            new Color32(85, 255, 0, 255),
            new Color32(140, 255, 0, 255),
            new Color32(191, 255, 0, 255),
            new Color32(247, 255, 0, 255),
            new Color32(255, 213, 0, 255),
            new Color32(255, 157, 0, 255),
            new Color32(255, 106, 0, 255),
            new Color32(255, 51, 0, 255),
            new Color32(255, 0, 0, 255)
        };
    }

    /// <summary>
    /// Empty or null stop arrays give the default palette, and a single stop fills all slots with
    /// that color.
    /// </summary>
    private static Color[] BuildPaletteFromStops(Color32[] stops)
    {
        if (stops == null || stops.Length == 0)
            return GetDefaultPalette();

        if (stops.Length == 1)
        {
            Color[] single = new Color[PaletteSize];
            for (int i = 0; i < PaletteSize; i++)
                single[i] = stops[0];
            return single;
        }

        Color[] result = new Color[PaletteSize];
        int segments = stops.Length - 1;
        for (int i = 0; i < PaletteSize; i++)
        {
            // Spreads the 20 slots evenly across the stop segments. With 7 stops there are 6
            // segments: slot 0 sits at position 0, slot 10 at 10/19*6 ≈ 3.16 (stop 3 blended 16%
            // toward stop 4), and slot 19 at exactly 6.
            float position = i / 19f * segments;
            // Clamps the last slot into the final segment, so position 6 with 6 segments uses
            // segment 5 with a blend of 1, which lands exactly on the last stop instead of
            // indexing past it.
            int segment = Mathf.Min(segments - 1, Mathf.FloorToInt(position));
            float local = position - segment;
            result[i] = Color.Lerp(stops[segment], stops[segment + 1], local);
            // Alpha is forced to fully opaque regardless of the interpolated value.
            result[i].a = 1f;
        }

        return result;
    }
}

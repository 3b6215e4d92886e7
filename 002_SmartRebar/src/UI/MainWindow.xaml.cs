/*
 * Modeless window that edits the shared session state and queues Revit jobs. The constructor fills
 * the enum combos, loads the persisted settings (falling back to defaults), copies them into the
 * state and mirrors the state into the controls, with _loading set so the change handlers stay
 * quiet meanwhile. Field edits flow back into the state through OnSettingChanged and
 * OnTypeChanged. Each button goes through Raise, which first pulls every field into the state,
 * then sets the handler's request and raises the external event. The handler calls back AppendLog
 * and OnRequestCompleted, and after LoadGenerationTypes the type combos are refilled from its
 * GenerationTypes. On close, the state and the chosen type names are saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using SmartRebar.Infrastructure;
using SmartRebar.Models;

namespace SmartRebar.UI
{
    // The modeless window: each button sets the handler's request and raises the external event; Revit then runs the
    // job. JSON loading, the type choices and the settings go straight into the session state.
    public partial class MainWindow : Window, ISmartRebarWindow
    {
        private readonly ExternalEvent _externalEvent;
        private readonly SmartRebarExternalEventHandler _handler;
        private readonly SmartRebarSessionState _state;
        /// <summary>
        /// Lives as long as the window: its saved display names seed Fill, and SaveSettings
        /// rewrites it on close.
        /// </summary>
        private readonly PersistedUiSettings _settings;
        /// <summary>
        /// True while the code itself fills controls, so OnSettingChanged and OnTypeChanged return
        /// at once instead of writing half-filled values into the state.
        /// </summary>
        private bool _loading;

        public MainWindow(ExternalEvent externalEvent, SmartRebarExternalEventHandler handler, SmartRebarSessionState state)
        {
            _externalEvent = externalEvent;
            _handler = handler;
            _state = state;
            InitializeComponent();

            // Set before the enum combos get their items, so any selection events they raise are
            // ignored.
            _loading = true;
            foreach (ComboBox box in new[] { As1Face, As2Face, As3Face, As4Face })
                box.ItemsSource = Enum.GetValues(typeof(ReinforcementFaceKind));
            foreach (ComboBox box in new[] { As1Direction, As2Direction, As3Direction, As4Direction })
                box.ItemsSource = Enum.GetValues(typeof(ReinforcementDirectionKind));
            OpeningModeBox.ItemsSource = Enum.GetValues(typeof(A101OpeningConflictMode));

            try
            {
                // A settings file that can't be read does not stop the window from opening:
                // defaults are used and the reason is logged.
                _settings = UiSettingsStore.Load(UiSettingsStore.DefaultPath);
            }
            catch (Exception ex)
            {
                _settings = new PersistedUiSettings();
                AppendLog("Настройки не прочитаны: " + ex.Message);
            }

            // The order matters: settings go into the state first, and ShowState then mirrors the
            // state into the controls. Reversed, the controls would show the values from before
            // loading.
            UiSettingsStore.ApplyTo(_settings, _state);
            ShowState();
            // From here on every edit by the user is written back into the state.
            _loading = false;
            Closed += (s, e) => SaveSettings();
        }

        public void AppendLog(string text)
        {
            // Callers may reach this from outside the window's thread, so the call re-enters
            // through the dispatcher. Dispatcher.Invoke blocks the caller until the text is
            // appended.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AppendLog(text));
                return;
            }

            LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine);
            LogBox.ScrollToEnd();
        }

        public void OnRequestCompleted(SmartRebarRequestId request)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnRequestCompleted(request));
                return;
            }

            // Only the type-loading request changes the window; every other request needs no
            // refresh here.
            if (request == SmartRebarRequestId.LoadGenerationTypes)
            {
                // Fill changes SelectedIndex on ten boxes. With _loading set, none of those
                // changes reach the state; the single OnTypeChanged call afterwards pushes all ten
                // selections at once.
                _loading = true;
                Fill(AreaTypeBox, SmartRebarExternalEventHandler.AreaTypesKey, _state.SelectedAreaReinforcementTypeId, _settings.SelectedAreaTypeDisplayName);
                Fill(PathTypeBox, SmartRebarExternalEventHandler.PathTypesKey, _state.SelectedPathReinforcementTypeId, _settings.SelectedPathTypeDisplayName);
                Fill(HookTypeBox, SmartRebarExternalEventHandler.HookTypesKey, _state.SelectedHookTypeId, _settings.SelectedHookTypeDisplayName);
                Fill(AreaTagBox, SmartRebarExternalEventHandler.AreaTagTypesKey, _state.SelectedAreaReinforcementTagTypeId, _settings.SelectedAreaTagTypeDisplayName);
                Fill(SpanSymbolBox, SmartRebarExternalEventHandler.AreaSpanSymbolTypesKey, _state.SelectedAreaReinforcementSpanSymbolTypeId, _settings.SelectedSpanSymbolTypeDisplayName);
                Fill(PathTagBox, SmartRebarExternalEventHandler.PathTagTypesKey, _state.SelectedPathReinforcementTagTypeId, _settings.SelectedPathTagTypeDisplayName);
                Fill(PathSpanSymbolBox, SmartRebarExternalEventHandler.PathSpanSymbolTypesKey, _state.SelectedPathReinforcementSpanSymbolTypeId, _settings.SelectedPathSpanSymbolTypeDisplayName);
                Fill(DimensionTypeBox, SmartRebarExternalEventHandler.DimensionTypesKey, _state.SelectedDimensionTypeId, _settings.SelectedDimensionTypeDisplayName);
                Fill(StraightFamilyBox, SmartRebarExternalEventHandler.StraightFamilyKey, _state.A101StraightFamilySymbolId, _settings.SelectedStraightFamilyTypeDisplayName);
                Fill(BentFamilyBox, SmartRebarExternalEventHandler.BentFamilyKey, _state.A101BentFamilySymbolId, _settings.SelectedBentFamilyTypeDisplayName);
                _loading = false;
                OnTypeChanged(null, null);
            }
        }

        /// <summary>
        /// Picks a selection for a refreshed box by display name first and element id second, and
        /// leaves the box empty (index -1) when neither matches. For example, if a family box shows
        /// nothing, has no saved name and the state holds InvalidElementId, the placeholder at
        /// index 0 is chosen. If the box showed "B" but the new list lacks it, the item whose id
        /// equals the state's id wins. With duplicate names, FindIndex takes the first.
        /// </summary>
        private void Fill(ComboBox box, string key, ElementId selected, string savedName)
        {
            List<KeyValuePair<ElementId, string>> items;
            if (!_handler.GenerationTypes.TryGetValue(key, out items))
                items = new List<KeyValuePair<ElementId, string>>();
            // The handler's list is copied, so inserting the placeholder below does not change the
            // cached list in GenerationTypes.
            items = items.ToList();
            // Без семейств A101 армирование идёт типами Revit (Area/Path).
            if (key == SmartRebarExternalEventHandler.StraightFamilyKey || key == SmartRebarExternalEventHandler.BentFamilyKey)
                items.Insert(0, new KeyValuePair<ElementId, string>(ElementId.InvalidElementId, "— (Revit Area/Path)"));
            // This must be read before ItemsSource is replaced, because the current selection is
            // lost then. What the user picked in this session wins over the name saved on disk.
            savedName = SelectedName(box) ?? savedName;
            box.ItemsSource = items;
            int index = items.FindIndex(x => x.Value == savedName);
            if (index < 0)
                index = items.FindIndex(x => x.Key == selected);
            box.SelectedIndex = index;
        }

        private static ElementId Selected(ComboBox box)
        {
            // An empty box maps to InvalidElementId, the same value as the family placeholder.
            return box.SelectedItem is KeyValuePair<ElementId, string> item ? item.Key : ElementId.InvalidElementId;
        }

        private static string SelectedName(ComboBox box)
        {
            return box.SelectedItem is KeyValuePair<ElementId, string> item ? item.Value : null;
        }

        /// <summary>
        /// All ten ids are rewritten whichever box changed, so the state always matches every box
        /// at once.
        /// </summary>
        private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            _state.SelectedAreaReinforcementTypeId = Selected(AreaTypeBox);
            _state.SelectedPathReinforcementTypeId = Selected(PathTypeBox);
            _state.SelectedHookTypeId = Selected(HookTypeBox);
            _state.SelectedAreaReinforcementTagTypeId = Selected(AreaTagBox);
            _state.SelectedAreaReinforcementSpanSymbolTypeId = Selected(SpanSymbolBox);
            _state.SelectedPathReinforcementTagTypeId = Selected(PathTagBox);
            _state.SelectedPathReinforcementSpanSymbolTypeId = Selected(PathSpanSymbolBox);
            _state.SelectedDimensionTypeId = Selected(DimensionTypeBox);
            _state.A101StraightFamilySymbolId = Selected(StraightFamilyBox);
            _state.A101BentFamilySymbolId = Selected(BentFamilyBox);
        }

        /// <summary>
        /// Numbers are written with the invariant culture, so that ReadDouble, which parses with
        /// the same culture, reads them back unchanged.
        /// </summary>
        private void ShowState()
        {
            As1Enabled.IsChecked = _state.As1Mapping.Enabled;
            As1Face.SelectedItem = _state.As1Mapping.Face;
            As1Direction.SelectedItem = _state.As1Mapping.Direction;
            As2Enabled.IsChecked = _state.As2Mapping.Enabled;
            As2Face.SelectedItem = _state.As2Mapping.Face;
            As2Direction.SelectedItem = _state.As2Mapping.Direction;
            As3Enabled.IsChecked = _state.As3Mapping.Enabled;
            As3Face.SelectedItem = _state.As3Mapping.Face;
            As3Direction.SelectedItem = _state.As3Mapping.Direction;
            As4Enabled.IsChecked = _state.As4Mapping.Enabled;
            As4Face.SelectedItem = _state.As4Mapping.Face;
            As4Direction.SelectedItem = _state.As4Mapping.Direction;
            OpeningModeBox.SelectedItem = _state.A101OpeningConflictMode;
            OpeningsIgnoreBox.Text = _state.OpeningsIgnoreThresholdMm.ToString(CultureInfo.InvariantCulture);
            PathOpeningsBox.Text = _state.PathOpeningsUseThresholdMm.ToString(CultureInfo.InvariantCulture);
            PathCutoffBox.Text = _state.PathAreaCutoffPercent.ToString(CultureInfo.InvariantCulture);
            PathCutAreaBox.Text = _state.PathCutAreaThresholdSqM.ToString(CultureInfo.InvariantCulture);
            TagOffsetBox.Text = _state.AreaTagRightOffsetMm.ToString(CultureInfo.InvariantCulture);
            ConcreteClassBox.Text = _state.A101ConcreteClass.ToString(CultureInfo.InvariantCulture);
            DetailedLogBox.IsChecked = _state.DetailedLogEnabled;
            FaceCoverBox.Text = _state.A101FaceCoverMm.ToString(CultureInfo.InvariantCulture);
            EndCoverBox.Text = _state.A101EndCoverMm.ToString(CultureInfo.InvariantCulture);
            OpeningAreaIgnoreBox.Text = _state.A101OpeningAreaIgnorePercent.ToString(CultureInfo.InvariantCulture);
            MinSubzoneBox.Text = _state.A101MinimumAutoSubzoneWidthMm.ToString(CultureInfo.InvariantCulture);
            FullCutBox.Text = _state.A101OpeningFullCutWidthPercent.ToString(CultureInfo.InvariantCulture);
            MaxOpeningsBox.Text = _state.A101MaxOpeningsAlongAutoStrip.ToString(CultureInfo.InvariantCulture);
            BatchSizeBox.Text = _state.A101BatchSize.ToString(CultureInfo.InvariantCulture);
            RotationCorrectionBox.Text = _state.A101PhysicalRotationCorrectionDeg.ToString(CultureInfo.InvariantCulture);
        }

        private static double ReadDouble(TextBox box, double current)
        {
            // Text that doesn't parse keeps the current value rather than failing.
            // NumberStyles.Float accepts exponents, so "1e3" gives 1000, while "12,5" fails under
            // the invariant culture and the old value stays.
            return double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : current;
        }

        /// <summary>
        /// Rereads every field on each call; each field is parsed on its own, so one bad text box
        /// keeps its old value without blocking the rest.
        /// </summary>
        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            ReadMapping(_state.As1Mapping, As1Enabled, As1Face, As1Direction);
            ReadMapping(_state.As2Mapping, As2Enabled, As2Face, As2Direction);
            ReadMapping(_state.As3Mapping, As3Enabled, As3Face, As3Direction);
            ReadMapping(_state.As4Mapping, As4Enabled, As4Face, As4Direction);
            if (OpeningModeBox.SelectedItem is A101OpeningConflictMode mode)
                _state.A101OpeningConflictMode = mode;
            if (int.TryParse(OpeningsIgnoreBox.Text, out int openings)) _state.OpeningsIgnoreThresholdMm = openings;
            if (int.TryParse(PathOpeningsBox.Text, out int pathOpenings)) _state.PathOpeningsUseThresholdMm = pathOpenings;
            if (int.TryParse(PathCutoffBox.Text, out int cutoff)) _state.PathAreaCutoffPercent = cutoff;
            if (double.TryParse(PathCutAreaBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double cutArea)) _state.PathCutAreaThresholdSqM = cutArea;
            if (int.TryParse(TagOffsetBox.Text, out int tagOffset)) _state.AreaTagRightOffsetMm = tagOffset;
            if (int.TryParse(ConcreteClassBox.Text, out int concrete)) _state.A101ConcreteClass = concrete;
            _state.DetailedLogEnabled = DetailedLogBox.IsChecked == true;
            // Casting to int truncates toward zero, so "25.9" is stored as 25.
            _state.A101FaceCoverMm = (int)ReadDouble(FaceCoverBox, _state.A101FaceCoverMm);
            _state.A101EndCoverMm = (int)ReadDouble(EndCoverBox, _state.A101EndCoverMm);
            _state.A101OpeningAreaIgnorePercent = ReadDouble(OpeningAreaIgnoreBox, _state.A101OpeningAreaIgnorePercent);
            _state.A101MinimumAutoSubzoneWidthMm = (int)ReadDouble(MinSubzoneBox, _state.A101MinimumAutoSubzoneWidthMm);
            _state.A101OpeningFullCutWidthPercent = ReadDouble(FullCutBox, _state.A101OpeningFullCutWidthPercent);
            _state.A101MaxOpeningsAlongAutoStrip = (int)ReadDouble(MaxOpeningsBox, _state.A101MaxOpeningsAlongAutoStrip);
            _state.A101BatchSize = (int)ReadDouble(BatchSizeBox, _state.A101BatchSize);
            _state.A101PhysicalRotationCorrectionDeg = ReadDouble(RotationCorrectionBox, _state.A101PhysicalRotationCorrectionDeg);
        }

        private static void ReadMapping(LayerGenerationMapping mapping, CheckBox enabled, ComboBox face, ComboBox direction)
        {
            // An unchecked or indeterminate box both count as disabled. Face and direction change
            // only when the combo actually holds a value of that enum.
            mapping.Enabled = enabled.IsChecked == true;
            if (face.SelectedItem is ReinforcementFaceKind f) mapping.Face = f;
            if (direction.SelectedItem is ReinforcementDirectionKind d) mapping.Direction = d;
        }

        /// <summary>
        /// Runs from Closed, so by now the window is gone and a failure is shown in a message box
        /// instead of the log pane.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                UiSettingsStore.CaptureFrom(_state, _settings);
                // Display names are stored rather than ids; a box with nothing selected saves
                // null, and Fill then falls back to matching by id.
                _settings.SelectedAreaTypeDisplayName = SelectedName(AreaTypeBox);
                _settings.SelectedPathTypeDisplayName = SelectedName(PathTypeBox);
                _settings.SelectedHookTypeDisplayName = SelectedName(HookTypeBox);
                _settings.SelectedAreaTagTypeDisplayName = SelectedName(AreaTagBox);
                _settings.SelectedSpanSymbolTypeDisplayName = SelectedName(SpanSymbolBox);
                _settings.SelectedPathTagTypeDisplayName = SelectedName(PathTagBox);
                _settings.SelectedPathSpanSymbolTypeDisplayName = SelectedName(PathSpanSymbolBox);
                _settings.SelectedDimensionTypeDisplayName = SelectedName(DimensionTypeBox);
                _settings.SelectedStraightFamilyTypeDisplayName = SelectedName(StraightFamilyBox);
                _settings.SelectedBentFamilyTypeDisplayName = SelectedName(BentFamilyBox);
                UiSettingsStore.Save(UiSettingsStore.DefaultPath, _settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Настройки не сохранены: " + ex.Message, "SmartRebar");
            }
        }

        private void Raise(SmartRebarRequestId request)
        {
            // Pulls the values now in the text boxes into the state, whichever change events have
            // fired, so the job runs with what the user sees.
            OnSettingChanged(null, null);
            // The request is set before the event is raised, because the handler reads it only
            // when Revit later runs it.
            _handler.SetRequest(request);
            _externalEvent.Raise();
        }

        private void OnLoadJson(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "JSON зон (*.json)|*.json|Все файлы|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Loading the JSON does not go through the external event; it runs directly, and
                // any failure is only logged. The path box shows the path the handler stored in
                // the state.
                _handler.LoadZonesJson(dialog.FileName);
                JsonPathBox.Text = _state.LoadedJsonPath;
            }
            catch (Exception ex)
            {
                AppendLog("JSON не загружен: " + ex.Message);
            }
        }

        /// <summary>
        /// Each of these buttons only queues its request; nothing runs until Revit calls the
        /// handler.
        /// </summary>
        private void OnValidateView(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.ValidateActiveView);
        private void OnPickSlab(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.PickSlab);
        private void OnCreatePreview(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.CreatePreviewContour);
        private void OnApplyPreview(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.ApplyPreviewTransform);
        private void OnDeletePreview(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.DeletePreviewContour);
        private void OnCreateZonesPreview(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.CreateZonesPreview);
        private void OnDeleteZonesPreview(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.DeleteZonesPreview);
        private void OnLoadTypes(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.LoadGenerationTypes);
        private void OnGenerate(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.GenerateAreaReinforcement);
        private void OnDeleteGenerated(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.DeleteGeneratedAreaReinforcement);
        private void OnDiagnose(object sender, RoutedEventArgs e) => Raise(SmartRebarRequestId.DiagnoseGeneratedAreaReinforcement);
    }
}

// The editor scene's LIRA tools: the table importer with its file buttons, zone inputs, diagram switch and legend,
// and the palette panel that recolours its diagrams.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static partial void BimLira()
    {
        var lira = Add<LiraTableImporter>();
        // Each row gives a child button name, the method it triggers and that method's delegate.
        foreach (var (field, method, action) in new (string, string, System.Action)[]
        {
            ("NodesButton", "PickNodesCsv", lira.PickNodesCsv), ("ElementsButton", "PickElementsCsv", lira.PickElementsCsv),
            ("RebarButton", "PickRebarCsv", lira.PickRebarCsv), ("ImportButton", "ImportTables", lira.ImportTables),
            ("DiagramsButton", "BuildDiagrams", lira.BuildDiagrams), ("ZonesButton", "OnGenerateZonesButtonClicked", lira.OnGenerateZonesButtonClicked),
            ("SingularityButton", "OnBuildSingularityButtonClicked", lira.OnBuildSingularityButtonClicked),
            ("SaveJsonButton", "OnSaveZonesJsonButtonClicked", lira.OnSaveZonesJsonButtonClicked),
            ("MergeButton", "OnMergeZonesButtonClicked", lira.OnMergeZonesButtonClicked), ("ClearButton", "ClearAll", lira.ClearAll),
        })
        {
            Button button = Child<Button>(lira, field);
            // Each button object gets an Image component.
            button.gameObject.AddComponent<Image>();
            // GetField uses the null-conditional call, so buttons without a matching public field
            // are not stored but are still wired.
            typeof(LiraTableImporter).GetField(field)?.SetValue(lira, button);
            Wire(button, lira, method, action);
        }

        lira.FEMsize = Options(lira, "FEMsize", "100", "200", "250", "500");
        // Index 2 selects "250", and no change listeners are called.
        lira.FEMsize.SetValueWithoutNotify(2);
        lira.Diagramma = Options(lira, "Diagramma", "Нет", "As1", "As2", "As3", "As4", "Сингулярности");
        lira.Diagramma.onValueChanged.AddListener(_ => lira.PereklychenieIpyr());
        // Every background diameter and step dropdown has "-" as its first option.
        foreach (string field in new[] { "BgTopXDiameterDropdown", "BgTopYDiameterDropdown", "BgBottomXDiameterDropdown", "BgBottomYDiameterDropdown" })
            typeof(LiraTableImporter).GetField(field).SetValue(lira, Options(lira, field, "-", "8", "10", "12", "16"));
        foreach (string field in new[] { "BgTopXStepDropdown", "BgTopYStepDropdown", "BgBottomXStepDropdown", "BgBottomYStepDropdown" })
            typeof(LiraTableImporter).GetField(field).SetValue(lira, Options(lira, field, "-", "100", "150", "200"));

        lira.ZoneDiametersInput = Child<TMP_InputField>(lira, "ZoneDiametersInput");
        lira.ZoneDiametersInput.text = "10,12,16,20";
        lira.ZoneStepsInput = Child<TMP_InputField>(lira, "ZoneStepsInput");
        lira.ZoneStepsInput.text = "100,150,200";
        foreach (var (field, on) in new[] { ("ZoneAutoBuildToggle", true), ("ZoneShowLabelsToggle", true), ("ZoneVisibilityToggle", true),
                                              ("ZoneUseCutLengthsToggle", false), ("ZoneUseNeighborGapsToggle", false) })
        {
            Toggle toggle = Child<Toggle>(lira, field);
            // Initial states are set without notify, and the labels listener is added only
            // afterwards. The starting "on" value therefore does not call SetLabelsVisible.
            toggle.SetIsOnWithoutNotify(on);
            typeof(LiraTableImporter).GetField(field).SetValue(lira, toggle);
        }
        lira.ZoneShowLabelsToggle.onValueChanged.AddListener(lira.SetLabelsVisible);
        lira.RS = Child<Slider>(lira, "RS");
        // The slider's range ends at 0.1, and it starts at 0.02 without calling listeners.
        lira.RS.maxValue = 0.1f;
        lira.RS.SetValueWithoutNotify(0.02f);

        var palette = Add<PaletteManager>();
        palette.PanelRoot = Child<Image>(palette, "PanelRoot").gameObject;
        palette.PalettePresetDropdown = Child<TMP_Dropdown>(palette, "PalettePresetDropdown");
        // LiraTableImporter is the only component the palette recolours.
        palette.PaletteTargets = new MonoBehaviour[] { lira };
        palette.Rows = new List<PaletteManager.ColorRow>();
        // One colour row is built for each index from 1 to PaletteSize, from children named R1,
        // G1, B1 and Preview1, then R2 and so on.
        for (int i = 1; i <= PaletteManager.PaletteSize; i++)
            palette.Rows.Add(new PaletteManager.ColorRow
            {
                RedInput = Child<TMP_InputField>(palette, "R" + i), GreenInput = Child<TMP_InputField>(palette, "G" + i),
                BlueInput = Child<TMP_InputField>(palette, "B" + i), PreviewImage = Child<RawImage>(palette, "Preview" + i),
            });
        // The palette has no main legend images.
        palette.MainLegendImages = new RawImage[0];
        // Each button's child name is the action name plus "Button"; for example,
        // "OpenPanelButton" calls OpenPanel.
        foreach (var (name, action) in new (string, System.Action)[] { ("OpenPanel", palette.OpenPanel), ("OnApplyButtonClicked", palette.OnApplyButtonClicked),
            ("OnSaveAndCloseButtonClicked", palette.OnSaveAndCloseButtonClicked), ("OnCancelButtonClicked", palette.OnCancelButtonClicked),
            ("OnResetDefaultButtonClicked", palette.OnResetDefaultButtonClicked) })
            Wire(Child<Button>(palette, name + "Button"), palette, name, action);
    }
}

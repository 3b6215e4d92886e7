/*
 * Drives the table importer end to end by feeding Program.Run text commands that set fields, click
 * handlers and advance frames, then asserts on the info text, generated meshes, zones and saved
 * files. Each test builds its own instance, so the constructor starts the scene and the field
 * initializer asks Play.NewProfile for a profile before every test. Import loads the three CSV
 * tables from the data folder, and most tests call it before acting. Run returns the info panel
 * text only after its last command. The final test calls the spacing solver directly on two
 * hand-built strips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's LIRA jobs on the hand-written tables in Data/lira (a 6 x 4 m slab of 1 m plates), begun behind the
// licence gate as RunBIM would open the scene.
public class LiraTests
{
    /// <summary>
    /// xUnit creates one class instance per test, so every test gets its own profile path and
    /// writes its output and palette settings under it.
    /// </summary>
    readonly string profile = Play.NewProfile();
    /// <summary>
    /// Resolved once for the test run; if no ancestor holds a tests folder, FindUp throws during
    /// type initialization.
    /// </summary>
    static readonly string Data = Path.Combine(FindUp("tests"), "Assets.Tests", "Data", "lira");

    static string FindUp(string name)
    {
        // Walks up from the assembly's base directory and returns the first ancestor's child with
        // that name: from repo/tests/Assets.Tests/bin/Debug it passes Debug, bin, Assets.Tests and
        // tests, then stops at repo and returns repo/tests.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, name))) return Path.Combine(d.FullName, name);
        throw new DirectoryNotFoundException(name);
    }

    public LiraTests()
    {
        Play.Start(ST.dor());
    }

    /// <summary>
    /// An expression-bodied property, so the lookup runs on every access and always reaches the
    /// importer in the current scene.
    /// </summary>
    static LiraTableImporter Lira => Play.Find<LiraTableImporter>();
    static string Info() => Lira.SelectedZoneInfoText.text;

    static void Import()
    {
        // Pairs each importer path field with its CSV file; every set command is built as "set
        // Type.Field value" before the single ImportTables click.
        foreach (var (field, file) in new[] { ("NodesPath", "nodes.csv"), ("ElementsPath", "elements.csv"), ("RebarPath", "rebar.csv") })
            Program.Run("set LiraTableImporter." + field + " " + Path.Combine(Data, file));
        Program.Run("click LiraTableImporter.ImportTables");
    }

    static string Run(params string[] lines)
    {
        // Lines run in order, and only the info text after the last line is returned; earlier
        // texts are not kept.
        foreach (string line in lines) Program.Run(line);
        return Info();
    }

    static ZoneView Zone(string id) => Play.Object(id).GetComponent<ZoneView>();

    [Fact]
    public void ImportBuildsTheGridTheBoxDiagramsAndTheZones()
    {
        // The environment variable is process-wide, so it is set only around the pick click and
        // cleared right after it.
        Environment.SetEnvironmentVariable("FEMNET_OPEN_PATH", Path.Combine(Data, "nodes.csv"));
        Program.Run("click LiraTableImporter.PickNodesCsv");
        Environment.SetEnvironmentVariable("FEMNET_OPEN_PATH", null);
        Assert.Equal(Lira.OkColor, Lira.NodesButton.image.color);
        Import();
        Assert.Equal(new[] { 24, 16 }, new[] { Lira.GridX.Length, Lira.GridZ.Length });
        Assert.Equal(6.5, Lira.GridAsxBot[4, 6]);
        Assert.Equal("As1_ReinforcementBoxes", Lira.As1.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("2-6.5", Lira.As1.transform.GetChild(0).name);
        Assert.Equal("6.5 | Ø12/150", Zone("BottomX-1").Label.text);
    }

    [Fact]
    public void DiagramSwitchShowsOneLayerWithItsLegend()
    {
        Import();
        Run("set LiraTableImporter.Diagramma 2", "frames 2");
        Assert.True(Lira.As2.activeSelf);
        Assert.False(Lira.As1.activeSelf);
        // Diagram 2 leaves only As2 active and fills the first and twentieth legend labels with
        // 9.8 and 1.5; diagram 0 resets the first label to a dash.
        Assert.Equal(new[] { "9.8", "1.5" }, new[] { Lira.LegendLabel1.text, Lira.LegendLabel20.text });
        Run("set LiraTableImporter.Diagramma 0");
        Assert.Equal("-", Lira.LegendLabel1.text);
    }

    [Fact]
    public void ZonesSubtractTheBackgroundAndTakeTheCutLength()
    {
        Import();
        // The background bar from these dropdowns shows up as Ø10 at 200 mm, which is 3.93 cm²/m
        // and is subtracted from the 6.5 peak: 6.5 − 3.93 = 2.57. The 6000 mm zone plus 2x400
        // anchorage needs 6800 mm, so 9000 is the shortest listed length that fits.
        string info = Run("set LiraTableImporter.BgBottomXDiameterDropdown 2", "set LiraTableImporter.BgBottomXStepDropdown 3",
            "set LiraTableImporter.ZoneUseCutLengthsToggle true", "set LiraTableImporter.ZoneCutLengthsInput 6000,9000,11700",
            "click LiraTableImporter.OnGenerateZonesButtonClicked", "frames 2", "click BottomX-1.OnMouseDown");
        Assert.Equal("Зона BottomX-1 (BottomX, Ось Y)\nAs треб.: 2.57 см²/м, As факт.: 3.93 см²/м\nØ10 шаг 200 мм\n"
            + "Размер: 6000 x 2000 мм, анкеровка 2x400 мм, стержень 9000 мм", info);
        // With 6000 as the only cut length, no bar can cover 6800 mm, so every BottomX zone is
        // marked CutLengthError.
        Run("set LiraTableImporter.ZoneCutLengthsInput 6000", "click LiraTableImporter.OnGenerateZonesButtonClicked", "frames 2");
        Assert.All(Lira.RebarZones.Where(z => z.Layer == LiraZoneLayer.BottomX), z => Assert.Equal(LiraZoneStatus.CutLengthError, z.Status));
    }

    [Fact]
    public void SingularityAnalysisFlagsTheSpikeOverTheSupport()
    {
        // Runs before Import, so the analysis has no tables and reports the string-table message
        // instead.
        string info = Run("click LiraTableImporter.OnBuildSingularityButtonClicked");
        Assert.Contains(ST.dfj(), info);
        Import();
        info = Run("click LiraTableImporter.OnBuildSingularityButtonClicked");
        Assert.StartsWith("Анализ сингулярностей:", info);
        Assert.DoesNotContain("Критических: 0", info);
        // A successful build switches the diagram selector to index 5 and shows the singularity
        // mesh.
        Assert.Equal(5, Lira.Diagramma.value);
        Assert.True(Lira.SingularityMesh.activeSelf);
        Assert.Equal(ST.dfr(), Lira.SingularityMesh.GetComponent<MeshFilter>().sharedMesh.name);
    }

    [Fact]
    public void SavedZonesJsonHoldsTheLayersSmartRebarReads()
    {
        // The test never creates the out folder, so the save handler must create it for the file
        // to be read back.
        string file = Path.Combine(profile, "out", "zones.json");
        Import();
        Run("set LiraTableImporter.LastSavedZonesJsonPath " + file, "click LiraTableImporter.OnSaveZonesJsonButtonClicked");
        var doc = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
        Assert.Equal(new[] { "As1", "As2", "As3", "As4" }, doc["Layers"].Select(l => (string)l["Layer"]));
        var zone = doc["Layers"][0]["Zones"][0];
        Assert.Equal(("BottomX-1", 12, 150), ((string)zone["Id"], (int)zone["SelectedDiameterMm"], (int)zone["SelectedStepMm"]));
        Assert.Equal(4, zone["Contour"]["CornersXZ"].Count());
        // The X span of the four contour corners is compared to three decimal places.
        Assert.Equal(6.96, zone["Contour"]["CornersXZ"].Max(p => (double)p["X"]) - zone["Contour"]["CornersXZ"].Min(p => (double)p["X"]), 3);

        // A second, different path keeps the file from the first save from satisfying the "not
        // written" check.
        Run("click LiraTableImporter.ClearAll", "frames 1", "set LiraTableImporter.LastSavedZonesJsonPath " + file + "2");
        Assert.Contains("Нет зон: сохранять нечего.", Run("click LiraTableImporter.OnSaveZonesJsonButtonClicked"));
        Assert.False(File.Exists(file + "2"));
    }

    [Fact]
    public void MergeModeJoinsTwoPickedZonesOfOneLayer()
    {
        Import();
        // The BottomY pick is refused with a warning while TopX-1 stays pending, so the next TopX
        // pick completes the merge.
        Run("click LiraTableImporter.OnMergeZonesButtonClicked", "click TopX-1.OnMouseDown", "click BottomY-1.OnMouseDown");
        Assert.Contains("Warning: Зоны из разных слоёв не объединяются.", Play.Log);
        Run("click TopX-2.OnMouseDown", "frames 1");
        Assert.Equal(new[] { "TopX-1" }, Lira.RebarZones.Where(z => z.Layer == LiraZoneLayer.TopX).Select(z => z.Id));
        // The merged zone keeps the first id and records both source ids.
        Assert.Equal("ManualMerge:TopX-1+TopX-2", Lira.RebarZones.First(z => z.Id == "TopX-1").Source);
        Assert.False(Play.Object("MergeHint").activeSelf);
    }

    [Fact]
    public void OpacityScaleAndVisibilityControlsReachTheZonesAndBoxes()
    {
        Import();
        Run("set LiraTableImporter.ZoneOpacitySlider 0.3", "set LiraTableImporter.RS 0.05", "set LiraTableImporter.ZoneVisibilityToggle false");
        var block = new MaterialPropertyBlock();
        Zone("BottomX-1").FillRenderer.GetPropertyBlock(block);
        Assert.Equal(0.3f, block.GetColor("_Color").a);
        // Box height scales linearly with the scale value: the 6.5 peak times 0.05 gives a tallest
        // vertex at 0.325.
        Assert.Equal(6.5f * 0.05f, Lira.As1.GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.y), 4);
        Assert.False(Zone("BottomX-1").FillRenderer.enabled);
    }

    [Fact]
    public void TotalsSummaryAndClear()
    {
        Import();
        string info = Run("click LiraTableImporter.RefreshTotals 24");
        Assert.StartsWith("НОРМАТИВНЫЕ ДАННЫЕ:\nПлощадь узловой сетки: 24.00 м²\nПлощадь узловой сетки Кх: 24.00 м²\nЭлементов диафрагмы APlateT/APlateB: 5", info);
        // ClearAll empties the info text, drops the grid and removes the zone objects, so looking
        // up BottomX-1 throws.
        Assert.Equal("", Run("click LiraTableImporter.ClearAll", "frames 1"));
        Assert.Null(Lira.GridX);
        Assert.Throws<InvalidOperationException>(() => Play.Object("BottomX-1"));
    }

    [Fact]
    public void PaletteScreenAppliesSavesCancelsAndResets()
    {
        Import();
        // Re-reads the renderer's first material on each call, so every assertion sees the current
        // state.
        Material first() => Lira.As1.GetComponent<MeshRenderer>().sharedMaterials[0];
        Color standard = first().color;
        Run("click PaletteManager.OpenPanel", "set PaletteManager.PalettePresetDropdown 11", "set R1.text 255", "set G1.text 0", "set B1.text 255",
            "click PaletteManager.OnApplyButtonClicked");
        Assert.Equal(new Color(1, 0, 1), first().color);
        // Apply changed the colour without saving, so Cancel brings back the standard colour.
        Run("click PaletteManager.OnCancelButtonClicked");
        Assert.Equal(standard, first().color);
        Run("click PaletteManager.OpenPanel", "set PaletteManager.PalettePresetDropdown 11", "set R1.text 255", "set G1.text 0", "set B1.text 255",
            "click PaletteManager.OnSaveAndCloseButtonClicked");
        Assert.Contains("\"r\": 255", File.ReadAllText(Path.Combine(profile, "Settings", "Palettes", "legend_palette_settings.json")));
        Assert.False(Play.Object("PanelRoot").activeSelf);
        // Reset returns the standard colour even after the custom palette was saved.
        Run("click PaletteManager.OnResetDefaultButtonClicked");
        Assert.Equal(standard, first().color);
    }

    [Fact]
    public void BrokenTablesAreReportedNotImported()
    {
        string dir = Path.Combine(profile, "bad");
        Directory.CreateDirectory(dir);
        // Holds only a header row and a unit row, so the import fails on the missing data rows and
        // names this file.
        File.WriteAllText(Path.Combine(dir, "headers.csv"), "Узел;X;Y\nшт;м;м\n");
        File.WriteAllText(Path.Combine(dir, "triangles.csv"), "1;1;2;9;9\n2;1;2;3\n");
        Run("set LiraTableImporter.NodesPath " + Path.Combine(dir, "headers.csv"), "set LiraTableImporter.ElementsPath " + Path.Combine(Data, "elements.csv"),
            "set LiraTableImporter.RebarPath " + Path.Combine(Data, "rebar.csv"));
        Assert.Contains("Ошибка: Нет строк данных в таблице headers.csv", Run("click LiraTableImporter.ImportTables"));
        Run("set LiraTableImporter.NodesPath " + Path.Combine(Data, "nodes.csv"), "set LiraTableImporter.ElementsPath " + Path.Combine(dir, "triangles.csv"));
        Assert.Contains("Ошибка: " + ST.der(), Run("click LiraTableImporter.ImportTables"));
        // After both failures the grid is still null; nothing from the broken tables is kept.
        Assert.Null(Lira.GridX);
    }

    [Fact]
    public void NarrowBandsKeepTheOutermostRowAndJoinAlikeNeighbours()
    {
        Run("set LiraTableImporter.ZoneMaxWidthAs1Input 750");
        Import();
        var bottomX = Lira.RebarZones.Where(z => z.Layer == LiraZoneLayer.BottomX).ToList();
        // With the 750 mm limit on As1, the three BottomX widths add up to 800 + 2250 + 1000 =
        // 4050 mm.
        Assert.Equal(new[] { 800, 2250, 1000 }, bottomX.Select(z => z.BaseZoneWidthMm));
        Assert.Equal(4.025f, bottomX.Max(z => z.ZMax), 3);
    }

    /// <summary>
    /// Builds a 6000 mm strip along X that spans perpMin to perpMax metres in Z; for example, 1 to
    /// 2.1 gives a 1100 mm width centred at Z 1.55.
    /// </summary>
    static RebarZoneData Strip(string id, float perpMin, float perpMax, int step) => new RebarZoneData
    {
        Id = id, MainAxis = new Vector2(1, 0), PerpAxis = new Vector2(0, 1), Center = new Vector3(3, 0, (perpMin + perpMax) / 2),
        BaseZoneLengthMm = 6000, BaseZoneWidthMm = Mathf.RoundToInt((perpMax - perpMin) * 1000), SelectedStepMm = step, SelectedDiameterMm = 12,
    };

    [Fact]
    public void SpacingPacksNeighboursToWholeBarsAndShrinksOnlyWhenAsked()
    {
        // Runs the same layout with apply off and then on. B grows from 1100 to 1200 mm (six bars
        // at 200) in both runs. A becomes 1050 mm (seven bars at 150), or 900 mm (six bars) and
        // one recorded adjustment only when apply is true.
        foreach (bool apply in new[] { false, true })
        {
            var zones = new List<RebarZoneData> { Strip("A", 0f, 1f, 150), Strip("B", 1f, 2.1f, 200) };
            RebarSpacing.Result r = RebarSpacing.SolveLayout(zones, 0.7f, 0.1f, 0f, 2f, apply);
            Assert.Equal((2, 1, apply ? 1 : 0), (r.WidthChangedZones, r.OverlapCount, r.AppliedAdjustments));
            Assert.Equal(new[] { apply ? 900 : 1050, 1200 }, zones.Select(z => z.BaseZoneWidthMm));
        }
    }
}

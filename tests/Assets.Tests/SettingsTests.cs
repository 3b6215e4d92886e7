using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ST = Localization.StringTable;

public class SettingsTests
{
    public SettingsTests()
    {
        Play.NewProfile();
        Play.Start(ST.dop());
    }

    static string Text(GameObject field) => field.GetComponent<Text>().text;

    [Fact]
    public void SettingsSavedAreLoadedBack()
    {
        SettingsPanel panel = Play.Find<SettingsPanel>();
        // Starting the settings scene writes the defaults file.
        Assert.True(File.Exists(Application.persistentDataPath + ST.mt()));
        panel.IncreaseFloors();
        panel.IncreaseHeightBy100();
        // Saved with one floor and 100 mm more. LoadSettings undoes the two decreases that follow,
        // giving 11 and 3100.
        panel.SaveDefaultSettingsAlt();
        panel.DecreaseFloors();
        panel.DecreaseFloors();
        panel.LoadSettings();
        Assert.Equal("11", Text(panel.NumFloors));
        Assert.Equal("3100", Text(panel.Height));
        Assert.Equal(0.5f, panel.slider.value);
    }

    [Fact]
    public void SettingsButtonsKeepTheirMinimum()
    {
        SettingsPanel panel = Play.Find<SettingsPanel>();
        // More presses than the range holds, so each field stops at its minimum: 1, 100, 10, 10.
        for (int i = 0; i < 12; i++) panel.DecreaseFloors();
        for (int i = 0; i < 40; i++) panel.DecreaseHeightHundred();
        for (int i = 0; i < 40; i++) panel.DecreaseFloorHeight();
        for (int i = 0; i < 20; i++) panel.ResetLoad1();
        Assert.Equal("1", Text(panel.NumFloors));
        Assert.Equal("100", Text(panel.Height));
        Assert.Equal("10", Text(panel.FloorH));
        Assert.Equal("10", Text(panel.Load1));
    }

    [Fact]
    public void FrameRateDropsWhenIdleAndRisesOnInput()
    {
        // Any input raises the rate to 60 on the next frame.
        Input.anyKey = true;
        Engine.Frame();
        Assert.Equal(60, Application.targetFrameRate);
        Input.anyKey = false;
        // After 30 x 60 idle frames plus one, the rate drops to 15 with vSync off.
        Engine.Frames(30 * 60 + 1);
        Assert.Equal(15, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
    }

    [Fact]
    public void BenchmarkCpuRunsShowTheirTime()
    {
        ComputeBenchmark bench = Play.Find<ComputeBenchmark>();
        bench.RunCpuLoop();
        Assert.True(int.TryParse(bench.TimerCPU.text, out _));
    }

    [Fact]
    public void GraphicsSwitcherShowsTheApiAndKeepsTheCurrentOne()
    {
        GraphicsApiSwitcher switcher = Play.Find<GraphicsApiSwitcher>();
        Assert.Equal(string.Format(ST.eqw(), "Vulkan", ST.hf()), switcher.currentApiText.text);
        // Choosing the API already in use only logs. The program does not restart or quit.
        switcher.OnClick_SwitchToVulkan();
        Assert.Contains("RestartWithArgs: текущий=Vulkan, выбран=Vulkan", Play.Log);
        Assert.DoesNotContain(Play.Log, l => l.StartsWith(ST.esd()));
        Assert.False(Engine.quitting);
    }

    [Fact]
    public void UiStateIsSavedOnQuitAndLoadedInTheEditor()
    {
        Play.Start(ST.dor());
        Play.Object("Floors").GetComponent<TMP_InputField>().text = "25";
        Play.Object("Concrete").GetComponent<TMP_Dropdown>().value = 2;
        // Quitting saves the editor's fields, and the next start loads them back.
        Engine.Quit();
        Play.Start(ST.dor());
        Assert.Equal("25", Play.Object("Floors").GetComponent<TMP_InputField>().text);
        Assert.Equal(2, Play.Object("Concrete").GetComponent<TMP_Dropdown>().value);
    }
}

using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using ST = Localization.StringTable;

/// <summary>
/// Each test starts from a fresh profile. Dispose stops any stub server and clears the GPU and
/// update overrides so they don't carry into the next test's startup.
/// </summary>
public class StartupCheckTests : IDisposable
{
    /// <summary>
    /// This path is relative; the refused-licence test joins it under the profile home.
    /// </summary>
    static readonly string LicensePath = Path.Combine(": ФАНДОЛЫОВАДНАЦЬ", "BIM", "License2026", "ФАНДОЛЫОВАДНАЦЬ", "license.dat");
    readonly string home = Play.NewProfile();
    StubServer server;

    void StartMenu(string licenceUrl)
    {
        // The variable is set before the menu scene starts, so the licence request started with
        // the scene goes to this URL.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", licenceUrl);
        Play.Start(ST.dpf());
    }

    public void Dispose()
    {
        server?.Dispose();
        foreach (string v in new[] { "FEMNET_GPU_API", "FEMNET_GPU_NAME", "FEMNET_GPU_MEMORY_MB", "FEMNET_UPDATE_URL" })
            Environment.SetEnvironmentVariable(v, null);
    }

    [Fact]
    public void RefusedLicenceKeepsTheEditorShut()
    {
        string license = Path.Combine(home, LicensePath);
        Directory.CreateDirectory(Path.GetDirectoryName(license));
        // A stale licence file is seeded so that a refusal can be seen: the stub's answer must
        // delete it, which is what the next wait checks.
        File.WriteAllText(license, "old");
        server = StubServer.Licence(Play.FreePort());
        StartMenu(server.Url);
        LicenseGate gate = Play.Find<LicenseGate>();
        Assert.True(Engine.FramesUntil(() => !File.Exists(license)));
        Assert.Equal(Color.red, gate.ButtonLic.GetComponent<Image>().color);
        Assert.False(gate.RunBIM.GetComponent<Button>().interactable);
        Assert.False(gate.FemnNetPro.interactable);
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, gate.serialIDUI.text);

        LicenseGate2.IsLicensed();
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
    }

    [Fact]
    public void EditorOpensOnlyFromTheMenuPastTheLicence()
    {
        server = StubServer.Licence(Play.FreePort());
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", server.Url);
        var output = new StringWriter();
        Console.SetOut(output);
        // This script loads the editor scene directly and then clicks the editor button while
        // unlicensed. The refusal message is expected twice, and the menu must stay the active
        // scene.
        Console.SetIn(new StringReader("load BIM\nframes 30\nclick MenuController.RunEdotor\nframes 2\n"));
        Engine.Clear(true);
        Program.Main(new[] { ST.dor() });
        // Restores real standard output; otherwise every later write would go on filling this
        // StringWriter.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Assert.Equal(2, output.ToString().Split('\n').Count(l => l.StartsWith("! BIM opens only from the menu")));
        Assert.Contains("! the button of MenuController.RunEdotor is not interactable", output.ToString());
        Assert.Equal(ST.dpf(), SceneManager.activeScene);
    }

    [Fact]
    public void UnreachableLicenceServerLeavesTheEditorShut()
    {
        // Nothing listens on port 1 of the loopback, so the request fails with a connection error
        // rather than a refusal. The button stays shut but is not turned red.
        StartMenu("http://127.0.0.1:1/");
        Assert.True(Engine.FramesUntil(() => Play.Log.Any(l => l.StartsWith("Connection error"))));
        Assert.False(Play.Find<LicenseGate>().RunBIM.GetComponent<Button>().interactable);
        Assert.NotEqual(Color.red, Play.Find<LicenseGate>().ButtonLic.GetComponent<Image>().color);
    }

    [Fact]
    public void EditionTogglesActAsOneRadioGroup()
    {
        StartMenu("http://127.0.0.1:1/");
        LicenseGate gate = Play.Find<LicenseGate>();
        // A change counts as the user's only while the toggle is the selected object. Then
        // switching it off is undone and the edition stays 2. With nothing selected,
        // ReapplyToggleSelection falls back to edition 1.
        EventSystem.current.SetSelectedGameObject(gate.FemnNetMini.gameObject);
        gate.FemnNetMini.isOn = true;
        Assert.Equal(2, BuildInfo.hqq);
        Assert.False(gate.FemnNet.isOn);
        gate.FemnNetMini.isOn = false;
        Assert.True(gate.FemnNetMini.isOn);
        Assert.Equal(2, BuildInfo.hqq);
        EventSystem.current.SetSelectedGameObject(null);
        gate.FemnNetMini.SetIsOnWithoutNotify(false);
        gate.ReapplyToggleSelection();
        Assert.Equal(1, BuildInfo.hqq);
        Assert.True(gate.FemnNet.isOn);
    }

    [Fact]
    public void SmallVideoMemoryLocksTheProEdition()
    {
        // At 6144 MB the Pro toggle is locked, the edition drops to 1, and the info panel opens
        // with its message.
        Environment.SetEnvironmentVariable("FEMNET_GPU_MEMORY_MB", "6144");
        StartMenu("http://127.0.0.1:1/");
        LicenseGate gate = Play.Find<LicenseGate>();
        gate.CheckVideoMemory();
        Assert.False(gate.FemnNetPro.interactable);
        Assert.Equal(1, BuildInfo.hqq);
        Assert.True(gate.InfoPanel.activeSelf);
        Assert.StartsWith("Чтобы", gate.InfoText.text);
    }

    /// <summary>
    /// Only the 16376 MB card under Vulkan keeps Run with no warning. Under Direct3D11 it keeps Run
    /// but warns. The other two names and the 2048 MB card lose Run and warn.
    /// </summary>
    [Theory]
    [InlineData("Vulkan", "NVIDIA GeForce RTX 4080", "16376", true, false)]
    [InlineData("Direct3D11", "NVIDIA GeForce RTX 4080", "16376", true, true)]
    [InlineData("Vulkan", "Intel(R) UHD Graphics 770", "16376", false, true)]
    [InlineData("Vulkan", "AMD Radeon(TM) Graphics", "16376", false, true)]
    [InlineData("Vulkan", "NVIDIA GeForce GT 1030", "2048", false, true)]
    public void GpuCheckRemovesTheRunButtonOnWeakGraphics(string api, string gpu, string memory, bool runStays, bool warned)
    {
        Environment.SetEnvironmentVariable("FEMNET_GPU_API", api);
        Environment.SetEnvironmentVariable("FEMNET_GPU_NAME", gpu);
        Environment.SetEnvironmentVariable("FEMNET_GPU_MEMORY_MB", memory);
        StartMenu("http://127.0.0.1:1/");
        GpuCompatibilityChecker checker = Play.Find<GpuCompatibilityChecker>();
        // The cast uses Unity's object truthiness, so it is false once the button has been
        // destroyed.
        Assert.Equal(runStays, (bool)checker.RunButton);
        Assert.Equal(warned, checker.InfoPanel.activeSelf);
        checker.CloseInfoPanel();
        Assert.False(checker.InfoPanel.activeSelf);
    }

    [Fact]
    public void NewerVersionShowsTheUpdateDialog()
    {
        string file = Path.Combine(home, "version.json");
        File.WriteAllText(file, "{\"version\":\"1.2.0\",\"url\":\"https://femnet.ru/download\"}");
        server = StubServer.Update(Play.FreePort(), file);
        Environment.SetEnvironmentVariable("FEMNET_UPDATE_URL", server.Url);
        StartMenu("http://127.0.0.1:1/");
        UpdateDialog dialog = Play.Find<UpdateDialog>();
        Assert.True(Engine.FramesUntil(() => dialog.dialogPanel.activeSelf));
        Assert.Equal("Доступно обновление: версия 1.2.0", dialog.versionText.text);
        dialog.downloadButton.onClick.Invoke();
        Assert.Equal("https://femnet.ru/download", Application.openedUrls.Single());
        Assert.False(dialog.dialogPanel.activeSelf);
        dialog.ShowUpdateAvailable("1.2.0", "https://femnet.ru/download");
        // After reopening, cancel must close the dialog without opening a second URL.
        dialog.cancelButton.onClick.Invoke();
        Assert.False(dialog.dialogPanel.activeSelf);
        Assert.Single(Application.openedUrls);

        File.WriteAllText(file, "{\"version\":\"1.0.0\",\"url\":\"https://femnet.ru/download\"}");
        StartMenu("http://127.0.0.1:1/");
        // The dialog must not appear for an older version, and FramesUntil can't wait on something
        // that never happens. The sleep and frames give the request time to complete first.
        System.Threading.Thread.Sleep(500);
        Engine.Frames(5);
        Assert.False(Play.Find<UpdateDialog>().dialogPanel.activeSelf);
    }

    [Fact]
    public void VideoMemoryMonitorsShowNoNvidiaData()
    {
        StartMenu("http://127.0.0.1:1/");
        Play.Start(ST.dop());
        VramMonitor monitor = Play.Find<VramMonitor>();
        Assert.Equal("VRAM: N/A", monitor.VRAM.text);
        monitor.gpuGraphToggle.isOn = true;
        Assert.True(monitor.graphRoot.activeSelf);
        Engine.Frames(60);
        Assert.True(monitor.graph.verticesDirty > 1);
    }
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The slab analysis by neural network (FemNetController) in the editor scene, begun behind the licence gate as
// RunBIM opens it; the language file is the menu's. Its calculation on a model is in tests/FemNet.Tests.
public class FemNetTests
{
    readonly string profile;
    readonly FemNetController fem;

    public FemNetTests()
    {
        profile = Play.NewProfile();
        // The licence request goes to port 1 on loopback, as in FemMeshTests.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        // The menu starts first, then the editor, so the editor reads the language file the menu
        // left.
        Play.Start(ST.dpf());
        Play.Start(ST.dor());
        fem = Play.Find<FemNetController>();
    }

    [Fact]
    public void StartUpMakesTheModelAndNetworkFolders()
    {
        Assert.True(Directory.Exists(Path.Combine(profile, "ModelsFEM")));
        Assert.True(Directory.Exists(Path.Combine(profile, "FEMnet")));
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
    }

    [Fact]
    public void DownloadReadsTheNetworkWorkbooksAndUnlocksTheCalculation()
    {
        Program.Run("click FemNetController.DownloadNetworkData");
        Assert.True(Engine.FramesUntil(() => fem.progressBar.color == Color.green, 100));
        Assert.Equal(1f, fem.progressBar.fillAmount);
        Assert.True(File.Exists(Path.Combine(profile, "FEMnet", "WeightsMx.xlsx")));
        // Sizes read from the workbooks: 19 × 2 first-layer weights and 62 fourth-layer biases.
        Assert.Equal(new[] { 19, 2 }, new[] { fem.weights1My.GetLength(0), fem.weights1My.GetLength(1) });
        Assert.Equal(62, fem.bias4.Length);
        // Download stays locked once it has succeeded.
        Assert.False(fem.downloadButton.interactable);
    }

    [Fact]
    public void DownloadWithoutTheSourceSaysSoAndStaysLocked()
    {
        // A folder that does not exist. It is reset in finally because environment variables are
        // process-wide and later tests must see the default source.
        Environment.SetEnvironmentVariable("FEMNET_NETWORK_DATA", Path.Combine(profile, "nowhere"));
        try
        {
            Program.Run("click FemNetController.DownloadNetworkData");
            Engine.Frames(10);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FEMNET_NETWORK_DATA", null);
        }
        Assert.NotEqual(Color.green, fem.progressBar.color);
        Assert.StartsWith(ST.NetworkDataFailed0(), fem.statusText.text);
        Assert.True(fem.downloadButton.interactable);
    }

    [Fact]
    public void CalculateWithoutTheNetworkDataAsksForIt()
    {
        Program.Run("click FemNetController.RunAnalysis");
        Assert.True(fem.InfoPanel.activeSelf);
        Assert.Equal(ST.bdz(), fem.InfoPanel.GetComponentInChildren<TMP_Text>(true).text);
        Assert.Equal("", fem.NumFEM.text);
    }

    // An L-shaped slab (the 2 x 2 m corner at x, z > 4 m cut off) with two pylons and a wall along x: grid points lie on
    // their points and in line with them, and each still gets the angle to its nearest support, so no network answers -1.
    [Fact]
    public void GridPointsOnAndInLineWithSupportsGetAClass()
    {
        // x, z pairs in m; the marker below scales them to mm.
        float[] outline = { 0, 0, 6, 0, 6, 4, 4, 4, 4, 6, 0, 6 };
        var corners = Enumerable.Range(0, 6).Select(i => new GameObject { transform = { position = new Vector3(outline[2 * i], 3f, outline[2 * i + 1]) } }).ToList();
        GameObject slab = Play.Find<OpenSave>().NewWall(corners, 0.2f, ST.pm() + "_202612101200");
        new GameObject(slab.name + ";3000;200;" + string.Join(";", outline.Select(v => v * 1000)) + ";").transform.SetParent(slab.transform);
        foreach (string z in new[] { "1000", "5000" })
        {
            var pylon = new GameObject(ST.qa() + "_" + z);
            new GameObject("body").transform.SetParent(pylon.transform);
            // Pylons at x = 1000 and z = 1000 and 5000 mm.
            new GameObject("pylon;1000;" + z + ";0;400;400;2950;0;0;0;0;0;0").transform.SetParent(pylon.transform);
        }
        // A wall from (2000, 2000) to (5000, 2000) mm.
        new GameObject("wall;0;200;2950;2000;2000;5000;2000;0;0;0;0;0").transform.SetParent(new GameObject(ST.qc() + "_202612101200").transform);
        Program.Run("click FemNetController.DownloadNetworkData");
        Engine.FramesUntil(() => fem.progressBar.color == Color.green, 100);
        Program.Run("click FemNetController.RunAnalysis");
        fem.RunAnalysis3(); // the grid and support points again (Calculate clears them when done)
        object Private(string name) => typeof(FemNetController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fem);
        // A private method reached by reflection with (first index, count, groups); renaming it
        // fails at run time, not at build.
        var inputs = (double[][])typeof(FemNetController).GetMethod("ComputeLoadsParallel", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(fem, new[] { 0, ((List<Vector3>)Private("GridPoints")).Count, Private("pointGroups") });
        var network = new SampleNetwork { LayerOneWeights = fem.weights1My, LayerTwoWeights = fem.weights2My, LayerThreeWeights = fem.weights3My, LayerFourWeights = fem.weights4My, InputRows = inputs };
        network.RunParallel();
        // 819 grid points cover the L.
        Assert.Equal(819, inputs.Length);
        Assert.DoesNotContain(network.Outputs, o => o[0] < 0);
    }

    [Fact]
    public void BinaryExportHoldsHeaderAndScaledPoints()
    {
        string dir = Path.Combine(profile, "bin");
        var points = new[] { new Vector3(1, 7, 2), new Vector3(3, 4, 5) };
        // The two kinds go to differently named files, so the second call does not overwrite the
        // first.
        Assert.True(FemNetController.SaveFemBinary(points, dir, "m", ST.ry(), 2f, 3f, false));
        Assert.True(FemNetController.SaveFemBinary(points, dir, "m", ST.rx(), 2f, 3f, false));
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(dir, "m@FEM.DataModel(#$%).cs"))))
        {
            // The third int differs between the kinds; the fourth is the point count, 2.
            Assert.Equal(new[] { 89, 1, 1, 2 }, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
            // The first two floats are the first point's x and z, unscaled.
            Assert.Equal(new[] { 1f, 2f, 2 * 20 * 3f }, new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle() });
        }
        using (var r = new BinaryReader(File.OpenRead(Path.Combine(dir, "m@FEM.DataModel(#$).cs"))))
        {
            Assert.Equal(new[] { 89, 1, 0, 2 }, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
            Assert.Equal(new[] { 1f, 2f, 2 * 40 * 2f }, new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle() });
        }
    }
}

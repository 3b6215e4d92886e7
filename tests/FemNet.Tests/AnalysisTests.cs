using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using ST = Localization.StringTable;

// One session of the editor: the model, the network data, one Calculate; then the jobs on its results, in order.
[TestCaseOrderer("ByName", "FemNet.Tests")]
public class AnalysisTests : IClassFixture<AnalysisTests.Session>
{
    public class Session
    {
        public readonly string Profile = Play.NewProfile();
        public readonly FemNetController Fem;
        public readonly GameObject Slab;

        public Session()
        {
            Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
            // The menu scene starts first, since the editor opens only past it.
            Play.Start(ST.dpf());
            Play.Start(ST.dor());
            // A one-row file from an earlier run has to be overwritten: Step1 expects 900 rows of
            // 3 fields.
            File.WriteAllText(Path.Combine(Profile, "ModelsFEM", "model_dataFEM" + ST.rx() + ".txt"), "0;0;0\n"); // an earlier run's export
            Slab = Model.Build();
            Fem = Play.Find<FemNetController>();
            Program.Run("set FemNetController.CreateFEMNETdata true");
            Program.Run("set FemNetController.SeismicToggle true");
            Program.Run("click FemNetController.DownloadNetworkData");
            // Waits up to 100 frames for the green bar. The wait is not asserted, so a download
            // that never finishes shows up only in the later steps.
            Engine.FramesUntil(() => Fem.progressBar.color == Color.green, 100);
            Program.Run("click FemNetController.RunAnalysis");
            Engine.Frames(20);
        }
    }

    readonly Session s;
    public AnalysisTests(Session s) { this.s = s; }

    [Fact]
    public void Step1_CalculateDrawsTheDiagramsAndLoadsThePylons()
    {
        FemNetController fem = s.Fem;
        Assert.Equal("900", fem.NumFEM.text);
        Assert.False(s.Slab.activeSelf);
        Assert.True(fem.ClearButton.interactable);
        Transform fz = fem.displasment.transform.GetChild(0);
        float[] range = fz.name.Split(';').Select(float.Parse).ToArray();
        // Both ends of the range are at or below zero, so deflection only goes downward.
        Assert.True(range[0] < range[1] && range[1] <= 0, fz.name);
        // That is 24 vertices for each of the 900 elements.
        Assert.Equal(900 * 24, fz.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        Assert.Single(fem.MomentXDiagram.transform);
        Assert.Single(fem.MomentYDiagram.transform);
        Assert.True(float.Parse(fem.ConcreteCoefficientLabel.text) > 0);
        Assert.Matches(@"^\d+\.\d\d$", fem.SpanX.text);
        Assert.True(float.Parse(fem.SpanX.text) > 0, fem.SpanX.text + " " + fem.SpanY.text + " " + fem.ElasticModulus.text);
        Assert.Contains(ST.ber(), fem.timer.text);
        // The pylon's record has 13 fields when built; Calculate adds one, making 14.
        Assert.Equal(14, Play.Object(ST.qa() + "_1").transform.GetChild(1).name.Split(';').Length);
        string[] rows = File.ReadAllLines(Path.Combine(s.Profile, "ModelsFEM", "model_dataFEM" + ST.rx() + ".txt"));
        Assert.Equal(900, rows.Length);
        Assert.Equal(3, rows[0].Split(';').Length);
    }

    [Fact]
    public void Step1b_DeflectionGrowsWithTheDistanceToTheSupports()
    {
        float[][] rows = File.ReadAllLines(Path.Combine(s.Profile, "ModelsFEM", "model_dataFEM" + ST.rx() + ".txt"))
            .Select(r => r.Split(';').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
        // Takes the deflection of the row nearest to (x, z) by Manhattan distance. Values are zero
        // or below, so "greater" means less deflection. A pylon stands at (1, 1) and the wall
        // along x = 5.
        float At(float x, float z) => rows.OrderBy(r => Math.Abs(r[0] - x) + Math.Abs(r[1] - z)).First()[2];
        Assert.True(At(1, 1) > At(3, 3), At(1, 1) + " " + At(3, 3));
        Assert.True(At(4.8f, 3) > At(3, 3));
        Assert.True(rows.All(r => r[2] <= 0));
    }

    [Fact]
    public void Step2_ZonesShareTheSlabAreaAmongTheSupports()
    {
        Transform csm = s.Fem.CsmRoot.transform;
        Assert.Equal(2, csm.childCount);
        List<float> areas = s.Fem.allZoneAreas;
        Assert.Equal(3, areas.Count);
        // The 6 × 6 m slab covers 36 m². The three zones, two pylons and one wall, must share
        // nearly all of it.
        Assert.InRange(areas.Sum(), 34f, 36.5f);
        Assert.Equal(areas.Min() + ";" + areas.Max(), csm.GetChild(0).name);
        Assert.Equal(3, csm.GetChild(1).GetComponentsInChildren<TextMeshPro>(true).Length);
    }

    [Fact]
    public void Step3_DiagramSwitchShowsOneDiagramAndItsLegend()
    {
        Program.Run("set FemNetController.Diagramma 2");
        Engine.Frames(20);
        FemNetController fem = s.Fem;
        Assert.True(fem.MomentXDiagram.activeSelf);
        Assert.False(fem.displasment.activeSelf || fem.MomentYDiagram.activeSelf || fem.CsmRoot.activeSelf);
        string[] range = fem.MomentXDiagram.transform.GetChild(0).name.Split(';');
        Assert.Equal(Math.Round(float.Parse(range[0]), 2).ToString(), fem.ResultLabel1.text);
        Assert.Equal(Math.Round(float.Parse(range[1]), 2).ToString(), fem.ResultLabel20.text);
    }

    [Fact]
    public void Step4_CopyFloorsStacksThePylonsAndWallsAFloorApart()
    {
        Program.Run("set FemNetController.NumEtagey 3");
        Program.Run("click FemNetController.DuplicateSelectedObjects");
        List<GameObject> pylons = Engine.RootObjects.Where(g => g.name.StartsWith(ST.qa())).ToList();
        Assert.Equal(6, pylons.Count);
        // Three floors of 2 pylons make 6, stacked 3.15 m apart.
        Assert.Equal(new[] { 0f, 3.15f, 6.3f }, pylons.Select(p => (float)Math.Round(p.transform.position.y, 2)).Distinct().OrderBy(y => y));
        Assert.Equal(3, Engine.RootObjects.Count(g => g.name.StartsWith(ST.qc())));
    }

    [Fact]
    public void Step5_ClearRemovesTheResultsAndShowsTheSlab()
    {
        Program.Run("click FemNetController.ClearFemNet");
        Engine.Frames(1);
        FemNetController fem = s.Fem;
        Assert.Empty(fem.displasment.transform);
        Assert.Empty(fem.CsmRoot.transform);
        Assert.True(s.Slab.activeSelf);
        Assert.False(fem.ClearButton.interactable);
    }

    [Fact]
    public void Step6_CalculateAfterTheLicenceServerRefusedComputesNothing()
    {
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
        Program.Run("click FemNetController.RunAnalysis");
        Engine.Frames(20);
        Assert.True(s.Slab.activeSelf);
        Assert.Empty(s.Fem.displasment.transform);
        Assert.False(s.Fem.ClearButton.interactable);
    }
}

// Runs the tests of a class in the order of their names.
public class ByName : ITestCaseOrderer
{
    /// <summary>
    /// The comparison is ordinal, so "Step1_" sorts before "Step1b", because '_' comes before 'b',
    /// and both sort before "Step2".
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

// A model as the app's tools name and describe them: a 6 x 6 m slab 200 mm thick at 3 m, two pylons, one wall.
public static class Model
{
    public static GameObject Build()
    {
        // The slab lies at y = 3 m. Its record holds the level 3000 mm, thickness 200 mm, then its
        // corners in mm.
        var slab = new GameObject(ST.pm() + "_202612101200");
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(0, 3, 0), new Vector3(6, 3, 0), new Vector3(6, 3, 6), new Vector3(0, 3, 6) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        slab.AddComponent<MeshFilter>().sharedMesh = mesh;
        slab.AddComponent<MeshRenderer>();
        slab.AddComponent<MeshCollider>().sharedMesh = mesh;
        new GameObject("Coordinatesvarrep;3000;200;0;0;6000;0;6000;6000;0;6000;").transform.SetParent(slab.transform);
        Pylon("_1", 1000, 1000);
        Pylon("_2", 1000, 5000);
        var wall = new GameObject(ST.qc() + "_202612101200");
        wall.transform.position = new Vector3(5, 0, 3);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2.95f, 4f);
        new GameObject("wall;0;200;2950;5000;1000;5000;5000;0;0;0;0;0").transform.SetParent(wall.transform);
        return slab;
    }

    static void Pylon(string id, float x, float z)
    {
        var pylon = new GameObject(ST.qa() + id);
        // Record coordinates are in mm and positions in metres, so 1000 becomes 1 m.
        pylon.transform.position = new Vector3(x / 1000, 0, z / 1000);
        pylon.AddComponent<BoxCollider>().size = new Vector3(0.4f, 2.95f, 0.4f);
        new GameObject("body").transform.SetParent(pylon.transform);
        new GameObject("pylon;" + x + ";" + z + ";0;400;400;2950;0;0;0;0;0;0").transform.SetParent(pylon.transform);
    }
}

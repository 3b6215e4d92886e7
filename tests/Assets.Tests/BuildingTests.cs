using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The slab and building panel (BuildingCalculator) and the training-sample tool (GeometryBuilder) in the editor scene,
// begun behind the licence gate as RunBIM opens it, played with the Player's typed commands.
public class BuildingTests
{
    readonly BuildingCalculator calc;

    public BuildingTests()
    {
        Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        calc = Play.Find<BuildingCalculator>();
    }

    static string PanelText(GameObject panel) => panel.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void CalculateWithNoSlabAsksForOne()
    {
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(calc.InfoPanel.activeSelf);
        Assert.Equal(ST.hvf(), PanelText(calc.InfoPanel));
        Assert.False(calc.SolverFon.activeSelf);
    }

    // A 6 x 6 m slab 200 mm thick with its contour record, and pylons under it, as the modelling tools leave them.
    static GameObject Slab()
    {
        GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = ST.pm() + "01_01_2026_10_00" + "17";
        slab.transform.position = new Vector3(3, 3, 3);
        slab.transform.localScale = new Vector3(6, 0.2f, 6);
        new GameObject(slab.name + ";200;0;0;0;6000;0;6000;6000;0;6000").transform.SetParent(slab.transform);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.transform.position = slab.transform.position;
        body.transform.localScale = slab.transform.localScale;
        body.transform.SetParent(slab.transform);
        new GameObject("Corners").transform.SetParent(slab.transform);
        return slab;
    }

    static GameObject Pylon(float x, float z)
    {
        GameObject pylon = new GameObject(ST.qa() + "01_01_2026_10_00" + (int)(x * 10 + z));
        pylon.transform.position = new Vector3(x, 1.45f, z);
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.transform.position = pylon.transform.position;
        mesh.transform.localScale = new Vector3(0.4f, 2.9f, 0.4f);
        mesh.transform.SetParent(pylon.transform);
        new GameObject(pylon.name + ";400;400;0;400;400;2900;0;12;4;12;4;30;50").transform.SetParent(pylon.transform);
        return pylon;
    }

    [Fact]
    public void CalculateSlabDrawsItsDiagramsAndPylonLoads()
    {
        Slab();
        foreach (var (x, z) in new[] { (1f, 1f), (5f, 1f), (1f, 5f), (5f, 5f) })
            Pylon(x, z);
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(calc.SolverFon.activeSelf);
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 3000));

        Assert.True(calc.displasment.activeSelf);
        string[] range = calc.displasment.transform.GetChild(1).name.Split(';');
        Assert.True(float.Parse(range[0], System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.Equal(range[0], calc.ResultLabel20.text.Replace(',', '.'));
        Assert.Equal(169, calc.displasment.transform.GetChild(0).childCount);
        float[] loads = calc.LoadPylon1stFloor.transform.Cast<Transform>().Select(t => float.Parse(t.name)).ToArray();
        Assert.Equal(4, loads.Length);
        Assert.Equal(36 * (0.2 * 1.2 + 0.5 * 1.1 + 2.5 * 0.2), loads.Sum(), 1);
        Assert.True(calc.MomentXDiagram.transform.GetChild(0).childCount > 0);
        Assert.True(calc.Axverh.transform.GetChild(0).childCount > 0);
    }

    static GameObject Wall(float n)
    {
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = ST.qc() + "01_01_2026_10_00" + "5";
        wall.transform.position = new Vector3(3, 1.4f, 5);
        wall.transform.localScale = new Vector3(4, 2.8f, 0.2f);
        new GameObject(wall.name + ";0;2800;200;0;0;0;0;0;0;0;0;" + n).transform.SetParent(wall.transform);
        return wall;
    }

    [Fact]
    public void WallRebarCagesFollowTheWallLoad()
    {
        GameObject wall = Wall(300);
        Program.Run("click BuildingCalculator.BuildRebarCages");
        Engine.Frame();
        Assert.Equal(2, wall.transform.childCount);
        Transform cage = wall.transform.GetChild(1);
        string[] groups = cage.name.Split('/');
        Assert.Equal(2, groups.Length);
        Assert.StartsWith("0.01-", groups[0]);
        Assert.True(cage.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 100);
        Assert.Equal(18, cage.gameObject.layer);
    }

    [Fact]
    public void BuildingIsAssembledWithItsSummary()
    {
        Slab();
        Pylon(1, 1);
        Wall(100);
        calc.Sbuilding.text = "36";
        Program.Run("click BuildingCalculator.CombineToBuilding");
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 500));
        GameObject building = Engine.RootObjects.First(g => g.name.StartsWith(ST.ggl()));
        Assert.True(building.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0);
        Assert.StartsWith("36" + ST.hzd(), building.GetComponentInChildren<TextMesh>().text);
        Assert.Equal(1f, calc.SizeRangeSlider.HighValue);
    }

    [Fact]
    public void SlabRebarFillsTheBoundBox()
    {
        calc.BoundBox.transform.position = new Vector3(3, 3, 3);
        calc.BoundBox.transform.localScale = new Vector3(6, 0.2f, 6);
        Program.Run("click BuildingCalculator.BuildScaledRebarFromBounds");
        Transform[] bars = calc.BoundBox.transform.Cast<Transform>().ToArray();
        Assert.Equal(4 * 30, bars.Length);
        Assert.All(bars, b => Assert.InRange(b.position.y, 2.9f, 3.1f));
        Assert.Equal("10-5.94", bars[0].name);
    }

    static void Line(string name, Vector3 a, Vector3 b)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, a);
        line.SetPosition(1, b);
    }

    [Fact]
    public void WallsAndPylonAreasAreBuiltFromTheDrawnLines()
    {
        Line(ST.jm() + "1", new Vector3(0, 0, 0), new Vector3(4, 0, 0));
        new GameObject(ST.hs()).transform.position = new Vector3(2, 0, 2);
        Program.Run("click GeometryBuilder.BuildWallsFromLines");
        GameObject wall = Play.Object(ST.frg());
        Assert.Equal(new Vector3(4, 3, 0.2f), wall.transform.localScale);
        Assert.Equal(new Vector3(2, 0, 0), wall.transform.position);
        Assert.Equal(0.6f, Play.Object(ST.frh()).transform.localScale.x, 3);
    }

    [Fact]
    public void PylonIsPlacedAtTheAgentAndBoundsAreRead()
    {
        Play.Object(ST.gam()).transform.position = new Vector3(1, 0, 2);
        Program.Run("click GeometryBuilder.CreatePilon2");
        GameObject pylon = Play.Object(ST.fxj());
        Assert.Equal(new Vector3(1, 0, 2), pylon.transform.position);
        Assert.Equal(0.6f, pylon.transform.localScale.x, 3);
        new GameObject(ST.fxh()).transform.position = new Vector3(-1, 0, 5);
        new GameObject(ST.fxh()).transform.position = new Vector3(3, 0, -2);
        Program.Run("click GeometryBuilder.UpdateBoundsLabels");
        GeometryBuilder geo = Play.Find<GeometryBuilder>();
        Assert.Equal(new[] { "3", "-1", "5", "-2" }, new[] { geo.Xmax.text, geo.Xmin.text, geo.YMaxLabel.text, geo.Ymin.text });
    }

    [Fact]
    public void PylonSnapsToADrawnWallWithMagnetOn()
    {
        Camera.main.transform.position = new Vector3(0, 50, 0);
        Camera.main.transform.rotation = Quaternion.Euler(90, 0, 0);
        Program.Run("set WallEditor.WallType true");
        Program.Run("click WallEditor.OnEditWall");
        foreach (Vector3 p in new[] { new Vector3(1, 0, 5), new Vector3(5, 0, 5) })
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(p);
            Program.Run($"mouse {screen.x} {screen.y} click");
            Engine.Frame();
        }
        Play.Object(ST.gam()).transform.position = new Vector3(3, 1, 4);
        Program.Run("set GeometryBuilder.Magnet true");
        Program.Run("click GeometryBuilder.CreatePilon2");
        Assert.True(Vector3.Distance(new Vector3(3, 1, 4.9f), Play.Object(ST.fxj()).transform.position) < 1e-3f);
    }

    [Fact]
    public void TrainingSampleIsAppendedWithItsDirection()
    {
        GameObject marker = new GameObject(ST.fzh());
        Line(ST.fxl(), Vector3.zero, new Vector3(0, 0, 2.5f));
        Program.Run("click EarthEast.SaveLayout");
        string[] sample = System.IO.File.ReadAllLines(Application.persistentDataPath + "/Data2/input_data2.txt")[0].Trim().Split(' ');
        Assert.Equal(49, sample.Length);
        Assert.Equal("2.5", sample[0]);
        Assert.Equal("2", sample[48]);
        Assert.Equal(1f, marker.transform.position.x);
    }

    void Solve()
    {
        Slab();
        foreach (var (x, z) in new[] { (1f, 1f), (5f, 1f), (1f, 5f), (5f, 5f) })
            Pylon(x, z);
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 3000));
    }

    [Fact]
    public void DiagramSwitchShowsOneDiagramWithItsLegend()
    {
        Solve();
        Program.Run("set BuildingCalculator.Diagramma 2");
        Assert.True(calc.MomentXDiagram.activeSelf);
        Assert.False(calc.displasment.activeSelf);
        Assert.Equal(calc.MomentXDiagram.transform.GetChild(1).name.Split(';')[1], calc.ResultLabel1.text.Replace(',', '.'));
    }

    [Fact]
    public void ClearDiagramsEmptiesEveryRoot()
    {
        Solve();
        Program.Run("click BuildingCalculator.ClearDiagramma");
        Assert.Equal(0, calc.displasment.transform.childCount);
        Assert.Equal(0, calc.Ayverh.transform.childCount);
        Assert.Equal(0, calc.LoadPylon1stFloor.transform.childCount);
    }

    // The records of the copies of one pylon, lowest first.
    static string[][] Storeys(float x, float z) => Engine.RootObjects
        .Where(g => g.name.StartsWith(ST.qa()) && g.transform.position.x == x && g.transform.position.z == z)
        .OrderBy(g => g.transform.position.y).Select(g => g.transform.GetChild(1).name.Split(';')).ToArray();

    [Fact]
    public void StoreysAreReplicatedWithTheirElevationsAndLoads()
    {
        Solve();
        Wall(90);
        Program.Run("click BuildingCalculator.CreateStoriesFromPylons");
        string[][] pylon = Storeys(1, 1);
        Assert.Equal(new[] { 0f, 4450f, 7450f }, pylon.Select(r => (float)Math.Round(float.Parse(r[3]))));
        Assert.Equal(new[] { 50f, 33.3f, 16.7f }, pylon.Select(r => (float)Math.Round(float.Parse(r[13]), 1)));
        string[] wall = Engine.RootObjects.Where(g => g.name.StartsWith(ST.qc())).OrderBy(g => g.transform.position.y).Last().transform.GetChild(0).name.Split(';');
        Assert.Equal(new[] { 7400f, 30f }, new[] { (float)Math.Round(float.Parse(wall[1])), float.Parse(wall[12]) });
        Assert.Equal(3, Engine.RootObjects.Count(g => g.name.StartsWith(ST.pm())));
    }

    [Fact]
    public void DatasetIsSavedAndTheResultsCleared()
    {
        Solve();
        Program.Run("set BuildingCalculator.CreateDataSet true");
        Program.Run("click BuildingCalculator.SaveDataSet");
        string[] sample = System.IO.File.ReadAllText(Application.persistentDataPath + "/Data/FEMnet_" + ST.ry() + ".txt").Split(':');
        Assert.Equal(4 * 2, sample[0].Split('|')[1].Trim().Split(' ').Length);
        Assert.Equal(169 * 3, sample[1].Trim().Split(' ').Length);
        Engine.Frame();
        Assert.Null(GameObject.Find(ST.bw()));
    }

    [Fact]
    public void ClearResultsRemovesTheSolvedSlab()
    {
        Solve();
        Program.Run("click BuildingCalculator.ClearScene");
        Engine.Frame();
        Assert.Null(GameObject.Find(ST.qi()));
        Assert.Null(GameObject.Find(ST.pz()));
        Assert.Null(GameObject.Find(ST.bw()));
    }

    [Fact]
    public void StoreysDatasetAndClearDoNothingOnceTheLicenceIsRefused()
    {
        Solve();
        LicenseGate2.IsLicensed();
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
        Program.Run("click BuildingCalculator.CreateStoriesFromPylons");
        Program.Run("click BuildingCalculator.SaveDataSet");
        Program.Run("click BuildingCalculator.ClearScene");
        Engine.Frame();
        Assert.Single(Storeys(1, 1));
        Assert.NotNull(GameObject.Find(ST.qi()));
        Assert.NotNull(GameObject.Find(ST.pz()));
    }

    [Fact]
    public void RandomPlacementStaysInsideTheWalls()
    {
        foreach (var (x, z) in new[] { (0f, 0f), (4f, 0f), (4f, 4f), (0f, 4f) })
        {
            new GameObject("WallLine").transform.position = new Vector3(x, 0, z);
            new GameObject(ST.fxh()).transform.position = new Vector3(x, 0, z);
        }
        Program.Run("click GeometryBuilder.UpdateBoundsLabels");
        Program.Run("click GeometryBuilder.BeginRandomize");
        Engine.Frames(60);
        Vector3 p = Play.Object(ST.gam()).transform.position;
        Assert.InRange(p.x, 0.1f, 3.9f);
        Assert.InRange(p.z, 0.1f, 3.9f);
        Assert.Equal("3", Play.Find<GeometryBuilder>().IterNum.text);
    }

    [Fact]
    public void MoveAgentWalksTheAgentInsideTheWalls()
    {
        foreach (var (x, z) in new[] { (0f, 0f), (4f, 0f), (4f, 4f), (0f, 4f) })
            new GameObject("WallLine").transform.position = new Vector3(x, 0, z);
        GameObject agent = Play.Object(ST.gam());
        agent.transform.position = new Vector3(2, 0, 2);
        GeometryBuilder geo = Play.Find<GeometryBuilder>();
        Program.Run("click GeometryBuilder.MoveAgent");
        Assert.True(Engine.FramesUntil(() => geo.iter.text == "6", 500));
        Assert.Equal("3", geo.IterNum.text);
        Assert.NotEqual(new Vector3(2, 0, 2), agent.transform.position);
        Assert.InRange(agent.transform.position.x, 0f, 4f);
        Assert.InRange(agent.transform.position.z, 0f, 4f);
    }
}

/*
 * Drives the scene through Program.Run commands, which set a field, move the mouse or click a
 * method. Each test then checks the objects and ';'-separated records that the tools leave behind.
 * The helpers Slab, Pylon, Wall and Line build inputs in the record layouts that
 * PylonController.changeLink parses. Solve runs the calculation on a 6 x 6 m slab and waits for
 * SolverFon to close. Results are read from child names, such as node deflections under the
 * displacement root, loads under LoadPylon1stFloor and legend values in child 1 of a diagram root.
 */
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

    /// <summary>
    /// Each test starts from a fresh profile. The licence variable is set before Play.Start so the
    /// started scene reads it, and the last test waits under this setting for IsLicensed to turn
    /// false.
    /// </summary>
    public BuildingTests()
    {
        Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        calc = Play.Find<BuildingCalculator>();
    }

    /// <summary>
    /// Returns the text of the first TMP_Text under the panel, inactive children included.
    /// </summary>
    static string PanelText(GameObject panel) => panel.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void CalculateWithNoSlabAsksForOne()
    {
        // With no slab in the scene, the calculation stops before the solver: the info panel shows
        // the StringTable.hvf() text and SolverFon stays hidden.
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(calc.InfoPanel.activeSelf);
        Assert.Equal(ST.hvf(), PanelText(calc.InfoPanel));
        Assert.False(calc.SolverFon.activeSelf);
    }

    // A slab 200 mm thick, its top at 3.1 m, through the corners (x, z in m; a 6 x 6 m square by default) with its contour
    // record, and pylons under it, as the modelling tools leave them.
    static GameObject Slab(params float[] outline)
    {
        // Corners are flat x, z pairs in metres. The record lists them in mm after the level 3100
        // and thickness 200 and ends with ';', the layout that changeLink's StringTable.pm()
        // branch parses.
        outline = outline.Length > 0 ? outline : new float[] { 0, 0, 6, 0, 6, 6, 0, 6 };
        var corners = Enumerable.Range(0, outline.Length / 2).Select(i => new GameObject { transform = { position = new Vector3(outline[2 * i], 3.1f, outline[2 * i + 1]) } }).ToList();
        GameObject slab = Play.Find<OpenSave>().NewWall(corners, 0.2f, ST.pm() + "01_01_2026_10_00" + "17");
        new GameObject(slab.name + ";3100;200;" + string.Join(";", outline.Select(v => v * 1000)) + ";").transform.SetParent(slab.transform);
        // NewWall has already read the corner positions, so the helper objects can go.
        corners.ForEach(UnityEngine.Object.Destroy);
        return slab;
    }

    // A pylon placed with the pylon tool at the ground point x, z (m), of the panel's size (mm) and angle, its defaults otherwise.
    static void Pylon(float x, float z, int size = 400, int angle = 0)
    {
        Program.Run("set PylonController.widthPilon " + size);
        Program.Run("set PylonController.lengthPilon " + size);
        Program.Run("set PylonController.angleOfRotation " + angle);
        // The ground point is converted to screen coordinates so that the mouse command puts the
        // cursor over it before the pylon tool is clicked.
        Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(x, 0f, z));
        Program.Run(FormattableString.Invariant($"mouse {p.x} {p.y}"));
        Program.Run("click PylonController.GreatePylonRebar");
    }

    /// <summary>
    /// Returns field i of a diagram root's child-1 legend, parsed with the invariant culture.
    /// </summary>
    static float Legend(GameObject root, int i) => float.Parse(root.transform.GetChild(1).name.Split(';')[i], System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void CalculateSlabDrawsItsDiagramsAndPylonLoads()
    {
        // an L-shaped slab (the 2 x 2 m corner at x, z > 4 m cut off), the pylon in that corner outside it
        Slab(0, 0, 6, 0, 6, 4, 4, 4, 4, 6, 0, 6);
        foreach (var (x, z) in new[] { (1f, 1f), (5f, 1f), (1f, 5f), (5f, 5f) })
            Pylon(x, z);
        float[] last = null;
        for (int run = 0; run < 2; run++)
        {
            Program.Run("click BuildingCalculator.PreProcessor");
            Assert.True(calc.SolverFon.activeSelf);
            Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 3000));

            Assert.True(calc.displasment.activeSelf);
            string[] range = calc.displasment.transform.GetChild(1).name.Split(';');
            Assert.True(float.Parse(range[0], System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.Equal(range[0], calc.ResultLabel20.text.Replace(',', '.'));
            // The 6 m square meshed at 0.5 m has 13 x 13 = 169 nodes. The cut corner removes those
            // with x and z both in 4.5, 5, 5.5 and 6, which is 4 x 4 = 16 nodes.
            Assert.Equal(169 - 16, calc.displasment.transform.GetChild(0).childCount);
            float[] loads = calc.LoadPylon1stFloor.transform.Cast<Transform>().Select(t => float.Parse(t.name)).OrderBy(n => n).ToArray();
            Assert.Equal(4, loads.Length);
            // The pylon outside the slab carries nothing, so it gives the smallest load, 0.
            Assert.Equal(0f, loads[0]);
            // 32 m² is the L-shaped area, the 36 m² square less the 4 m² corner; the sum is
            // checked to whole units.
            Assert.Equal(32 * (0.2 * 1.2 + 0.5 * 1.1 + 2.5 * 0.2), loads.Sum(), 0);
            // As of the top bars along x (cm²/m) from the largest hogging moment: M / (0.9 h0 Rs), h0 = 200 - 30 mm, A400 (Rs 35000 t/m²)
            Assert.Equal(-Legend(calc.MomentXDiagram, 1) / (0.9 * 0.17 * 35000) * 1e4, Legend(calc.Axverh, 0), 1);
            // the second calculation gives the same result in place of the first
            if (last != null) Assert.Equal(last, loads);
            last = loads;
            Engine.Frame();
            // After each run every result root exists once, so a new calculation replaces the old
            // one rather than adding to it.
            Assert.Single(Engine.RootObjects, g => g.name == ST.qi());
            Assert.Single(Engine.RootObjects, g => g.name == ST.pz());
            Assert.Single(Engine.RootObjects, g => g.name == ST.bw());
        }
    }

    /// <summary>
    /// Builds a 4 x 2.8 x 0.2 m wall cube centred at (3, 1.4, 5), with a child record whose field
    /// 12 holds n; the tests below read that field as the wall load.
    /// </summary>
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
        // As = (0.85 N - A Rb) / Rs over both faces of the 4 m wall, 5 bars a metre: 2200 t needs bars of 18 mm
        GameObject wall = Wall(2200);
        Program.Run("click BuildingCalculator.BuildRebarCages");
        Engine.Frame();
        // Child 0 is the record and child 1 the new cage. The cage name holds one '/'-separated
        // group per face, each starting with the bar diameter in metres.
        Assert.Equal(2, wall.transform.childCount);
        Transform cage = wall.transform.GetChild(1);
        string[] groups = cage.name.Split('/');
        Assert.Equal(2, groups.Length);
        Assert.StartsWith("0.018-", groups[0]);
        Assert.True(cage.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 100);
        Assert.Equal(18, cage.gameObject.layer);

        // B45 (Rb 2500 t/m²) carries the 2200 t alone: the least diameter of the panel, 10 mm
        Program.Run("set BuildingCalculator.BetonKlassVert 6");
        Program.Run("click BuildingCalculator.BuildRebarCages");
        Engine.Frame();
        // A second build adds its cage as child 2 alongside the first.
        Assert.StartsWith("0.01-", wall.transform.GetChild(2).name);
    }

    [Fact]
    public void BuildingIsAssembledWithItsSummary()
    {
        // With nothing in the scene, this first click does not show SolverFon.
        Program.Run("click BuildingCalculator.CombineToBuilding");
        Assert.False(calc.SolverFon.activeSelf);
        Slab();
        Pylon(1, 1);
        Wall(100);
        calc.Sbuilding.text = "36";
        Program.Run("click BuildingCalculator.CombineToBuilding");
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 500));
        GameObject building = Engine.RootObjects.First(g => g.name.StartsWith(ST.ggl()));
        Assert.True(building.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0);
        // The "36" typed into Sbuilding comes back at the start of the building's label, followed
        // by StringTable.hzd().
        Assert.StartsWith("36" + ST.hzd(), building.GetComponentInChildren<TextMesh>().text);
        Assert.Equal(1f, calc.SizeRangeSlider.HighValue);
    }

    [Fact]
    public void SlabRebarFillsTheBoundBox()
    {
        // A 6 x 0.2 x 6 m box centred at height 3, so its thickness spans 2.9–3.1 m.
        calc.BoundBox.transform.position = new Vector3(3, 3, 3);
        calc.BoundBox.transform.localScale = new Vector3(6, 0.2f, 6);
        Program.Run("click BuildingCalculator.BuildScaledRebarFromBounds");
        Transform[] bars = calc.BoundBox.transform.Cast<Transform>().ToArray();
        // 120 bars, checked as 4 x 30, all lying within the box's thickness.
        Assert.Equal(4 * 30, bars.Length);
        Assert.All(bars, b => Assert.InRange(b.position.y, 2.9f, 3.1f));
        Assert.Equal("10-5.94", bars[0].name);
    }

    /// <summary>
    /// Builds a two-point LineRenderer from a to b, the kind of drawn line the tools read.
    /// </summary>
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
        // A 4 m line along x gives a wall 4 m long, 3 m high and 0.2 m thick, centred on the
        // line's midpoint (2, 0, 0). The StringTable.hs() marker gives an object 0.6 m wide.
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
        // CreatePilon2 places the StringTable.fxj() pylon, 0.6 m wide, exactly where the
        // StringTable.gam() object stands.
        Play.Object(ST.gam()).transform.position = new Vector3(1, 0, 2);
        Program.Run("click GeometryBuilder.CreatePilon2");
        GameObject pylon = Play.Object(ST.fxj());
        Assert.Equal(new Vector3(1, 0, 2), pylon.transform.position);
        Assert.Equal(0.6f, pylon.transform.localScale.x, 3);
        // Two StringTable.fxh() markers bound the area. The labels report x as Xmin and Xmax and z
        // as Ymin and YMaxLabel, so z values 5 and -2 appear there.
        new GameObject(ST.fxh()).transform.position = new Vector3(-1, 0, 5);
        new GameObject(ST.fxh()).transform.position = new Vector3(3, 0, -2);
        Program.Run("click GeometryBuilder.UpdateBoundsLabels");
        GeometryBuilder geo = Play.Find<GeometryBuilder>();
        Assert.Equal(new[] { "3", "-1", "5", "-2" }, new[] { geo.Xmax.text, geo.Xmin.text, geo.YMaxLabel.text, geo.Ymin.text });
    }

    [Fact]
    public void PylonSnapsToADrawnWallWithMagnetOn()
    {
        // The camera looks straight down from 50 m, so each screen click maps to a ground point on
        // the drawn wall.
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
        // The agent at z 4 is pulled toward the wall along z 5 and lands at z 4.9, 0.1 m short of
        // it, keeping its x and height.
        Play.Object(ST.gam()).transform.position = new Vector3(3, 1, 4);
        Program.Run("set GeometryBuilder.Magnet true");
        Program.Run("click GeometryBuilder.CreatePilon2");
        Assert.True(Vector3.Distance(new Vector3(3, 1, 4.9f), Play.Object(ST.fxj()).transform.position) < 1e-3f);
        // a pylon area drawn beside that place: the next pylon placed there overlaps it and is removed
        new GameObject(ST.hs()).transform.position = new Vector3(3.4f, 1, 4.9f);
        Program.Run("click GeometryBuilder.BuildWallsFromLines");
        Program.Run("click GeometryBuilder.CreatePilon2");
        // Only the first pylon remains.
        Assert.Single(Engine.RootObjects, g => g.name == ST.fxj());
    }

    [Fact]
    public void PylonStaysAtTheAgentWithMagnetOnAndNoWallDrawn()
    {
        Play.Object(ST.gam()).transform.position = new Vector3(1, 0, 2);
        Program.Run("set GeometryBuilder.Magnet true");
        Program.Run("click GeometryBuilder.CreatePilon2");
        // Without a drawn wall, the magnet leaves the pylon at the agent's position.
        Assert.Equal(new Vector3(1, 0, 2), Play.Object(ST.fxj()).transform.position);
    }

    [Fact]
    public void TrainingSampleIsAppendedWithItsDirection()
    {
        GameObject marker = new GameObject(ST.fzh());
        Line(ST.fxl(), Vector3.zero, new Vector3(0, 0, 2.5f));
        Program.Run("click EarthEast.SaveLayout");
        string[] sample = System.IO.File.ReadAllLines(Application.persistentDataPath + "/Data2/input_data2.txt")[0].Trim().Split(' ');
        Assert.Equal(49, sample.Length);
        // The saved line has 49 values, with the line length 2.5 first and 2 last; saving also
        // moves the marker to x 1.
        Assert.Equal("2.5", sample[0]);
        Assert.Equal("2", sample[48]);
        Assert.Equal(1f, marker.transform.position.x);
        Program.Run("click SkyPier.SaveCoordinatesToFile");
        // The second save writes the next line with 2.5, then 47 zeros and a final 1 where the
        // first line had 2.
        Assert.EndsWith("2.5 " + string.Concat(Enumerable.Repeat("0 ", 47)) + "1", System.IO.File.ReadAllLines(Application.persistentDataPath + "/Data2/input_data2.txt")[1].Trim());
    }

    // The 6 x 6 m slab on four pylons, three of 500 mm (the mesh size), the one at (5, 5) of the given size and angle.
    void Solve(int size = 400, int angle = 0)
    {
        // Three pylons match the mesh size; only the one at (5, 5) takes the given size and angle.
        Slab();
        foreach (var (x, z) in new[] { (1f, 1f), (5f, 1f), (1f, 5f) })
            Pylon(x, z, 500);
        Pylon(5, 5, size, angle);
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 3000));
    }

    [Fact]
    public void AWidePylonHoldsTheSlabOverItsWholeSection()
    {
        // the deflection (mm) of nodes off a pylon's centre: 1 m along z, in the corner of the 1500 mm pylon turned 45°; 1 m along
        // x and z, outside it (inside its bounding box); 0.5 m, beside a 500 mm one (their cells only touch)
        Solve(1500, 45);
        // Finds the node at (x, z) by |dx| + |dz| < 0.01 and parses its name as the deflection.
        Func<float, float, float> w = (x, z) => float.Parse(calc.displasment.transform.GetChild(0).Cast<Transform>()
            .Single(t => Math.Abs(t.position.x - x) + Math.Abs(t.position.z - z) < 0.01f).name);
        // A 1.5 m square turned 45° reaches 1.5 / √2 ≈ 1.06 m from its centre along x and z, so
        // (5, 4), 1 m away, lies inside it. (4, 4) has |dx| + |dz| = 2 > 1.06, so it lies outside
        // the turned square though inside its ±1.06 m box.
        Assert.Equal(0f, w(5f, 4f));
        Assert.True(w(4f, 4f) > 0.1f);
        Assert.True(w(1.5f, 1f) > 0.1f);
    }

    [Fact]
    public void DiagramSwitchShowsOneDiagramWithItsLegend()
    {
        // before any calculation the empty diagram shows without a legend
        Program.Run("set BuildingCalculator.Diagramma 3");
        Assert.True(calc.MomentYDiagram.activeSelf);
        Solve();
        Program.Run("set BuildingCalculator.Diagramma 2");
        Assert.True(calc.MomentXDiagram.activeSelf);
        Assert.False(calc.displasment.activeSelf);
        // ResultLabel1 shows legend field 1 of the moment diagram; ',' is turned into '.' so
        // cultures with a decimal comma compare equal.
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

    // The records of the pylon's copies, lowest first.
    static string[][] Storeys() => Engine.RootObjects
        .Where(g => g.name.StartsWith(ST.qa()))
        .OrderBy(g => g.transform.position.y).Select(g => g.transform.GetChild(1).name.Split(';')).ToArray();

    [Fact]
    public void StoreysAreReplicatedWithTheirElevationsAndLoads()
    {
        // no calculation first: the storey height is the one picked (3000 mm)
        Slab();
        Pylon(1, 1);
        Wall(90);
        Program.Run("set BuildingCalculator.HeightDropdown 1");
        Program.Run("click BuildingCalculator.CreateStoriesFromPylons");
        string[][] pylon = Storeys();
        // Elevations 0, 3000 and 6000 mm mean three storeys. Field 13 falls by thirds (2000,
        // 1333.3, 666.7), and the top wall copy likewise carries 30 of the 90 in its field 12.
        Assert.Equal(new[] { 0f, 3000f, 6000f }, pylon.Select(r => (float)Math.Round(float.Parse(r[3]))));
        Assert.Equal(new[] { 2000f, 1333.3f, 666.7f }, pylon.Select(r => (float)Math.Round(float.Parse(r[13]), 1)));
        string[] wall = Engine.RootObjects.Where(g => g.name.StartsWith(ST.qc())).OrderBy(g => g.transform.position.y).Last().transform.GetChild(0).name.Split(';');
        Assert.Equal(new[] { 7400f, 30f }, new[] { (float)Math.Round(float.Parse(wall[1])), float.Parse(wall[12]) });
        // Each storey also gets its own StringTable.pm() slab copy.
        Assert.Equal(3, Engine.RootObjects.Count(g => g.name.StartsWith(ST.pm())));
    }

    [Fact]
    public void DatasetIsSavedAndTheResultsCleared()
    {
        Solve();
        Program.Run("set BuildingCalculator.CreateDataSet true");
        Program.Run("click BuildingCalculator.SaveDataSet");
        // The file's first part, after '|', holds 2 values for each of the 4 pylons. The second
        // part holds 3 values for each of the 169 nodes of the 13 x 13 mesh.
        string[] sample = System.IO.File.ReadAllText(Application.persistentDataPath + "/Data/FEMnet_" + ST.ry() + ".txt").Split(':');
        Assert.Equal(4 * 2, sample[0].Split('|')[1].Trim().Split(' ').Length);
        Assert.Equal(169 * 3, sample[1].Trim().Split(' ').Length);
        Engine.Frame();
        // Saving removes the StringTable.bw() root one frame later.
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
        // The first call starts the check, and FramesUntil then waits for it to report no licence.
        LicenseGate2.IsLicensed();
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
        Program.Run("click BuildingCalculator.CreateStoriesFromPylons");
        Program.Run("click BuildingCalculator.SaveDataSet");
        Program.Run("click BuildingCalculator.ClearScene");
        Engine.Frame();
        // Four records remain, the four pylons of Solve, with no storey copies added.
        Assert.Equal(4, Storeys().Length);
        Assert.NotNull(GameObject.Find(ST.qi()));
        Assert.NotNull(GameObject.Find(ST.pz()));
    }

    [Fact]
    public void RandomPlacementStaysInsideTheWalls()
    {
        // a triangle of walls (its corners) and a wall as WallEditor names them mark the bounds; random points outside the triangle are not taken
        foreach (var (x, z) in new[] { (0f, 0f), (4f, 0f), (0f, 4f) })
            new GameObject("WallLine").transform.position = new Vector3(x, 0, z);
        // Wall(0) is centred at z 5, which gives YMaxLabel 5, while the triangle gives Xmax 4.
        Wall(0);
        Program.Run("click GeometryBuilder.BuildAnchorsForPoints");
        Program.Run("click GeometryBuilder.UpdateBoundsLabels");
        Assert.Equal(new[] { "4", "5" }, new[] { Play.Find<GeometryBuilder>().Xmax.text, Play.Find<GeometryBuilder>().YMaxLabel.text });
        Program.Run("set GeometryBuilder.Num 20");
        Program.Run("click GeometryBuilder.BeginRandomize");
        for (int i = 0; i < 150; i++)
        {
            Engine.Frame();
            Vector3 p = Play.Object(ST.gam()).transform.position;
            // Keeping x + z within 0..4 keeps the agent on the triangle's side of its hypotenuse
            // from (4, 0) to (0, 4).
            Assert.InRange(p.x + p.z, 0f, 4f);
        }
        Assert.NotEqual(Vector3.zero, Play.Object(ST.gam()).transform.position);
        // IterNum reports the Num value set above.
        Assert.Equal("20", Play.Find<GeometryBuilder>().IterNum.text);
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
        // Waits up to 500 frames for iter to show 6, after which IterNum reads 3.
        Assert.True(Engine.FramesUntil(() => geo.iter.text == "6", 500));
        Assert.Equal("3", geo.IterNum.text);
        Assert.NotEqual(new Vector3(2, 0, 2), agent.transform.position);
        Assert.InRange(agent.transform.position.x, 0f, 4f);
        Assert.InRange(agent.transform.position.z, 0f, 4f);
    }
}

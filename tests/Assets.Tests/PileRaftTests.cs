using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The pile-raft tool of the editor scene, on a slab, pylons and walls named as the app's own creators name them.
public class PileRaftTests
{
    /// <summary>
    /// Looked up once after the scene starts. Every test constructs a fresh instance, so each test
    /// has its own solver.
    /// </summary>
    readonly PileRaftSolver solver;

    public PileRaftTests()
    {
        Play.NewProfile();
        // Set before Play.Start, so the licence gate of the scene reads this loopback address.
        // OptimizationStopsOnceTheLicenceIsRefused waits for the gate to refuse.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        solver = Play.Find<PileRaftSolver>();
    }

    // A slab as the polygon editor leaves it: its record child "name;elevation;thickness;x1;z1;…" in mm.
    static void Slab(float elevation, float thickness, params float[] xz)
    {
        // Every slab gets the same name, so each test builds at most one.
        string name = ST.pm() + "20261210120000";
        var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = name;
        slab.transform.position = new Vector3(0, elevation / 1000f, 0);
        // The coordinates are written with the invariant culture so they keep "." as the decimal
        // mark whatever the system culture is.
        new GameObject(name + ";" + elevation + ";" + thickness + ";" + string.Join(";", xz.Select(v => v.ToString(CultureInfo.InvariantCulture))))
            .transform.SetParent(slab.transform, false);
    }

    // A pylon as PylonController makes it: the root qa()+date, a mesh child, the data child "name;x;z;Z;w;l;h;…;N".
    static void Pylon(float x, float z, float load)
    {
        // The name suffix comes from the position so the four pylons of Raft get distinct names,
        // e.g. x 1200, z 3600 gives 8400 + 46800 + 100 = 55300.
        string name = ST.qa() + "10_12_2026_12_00_" + (int)(x * 7 + z * 13 + 100);
        var pylon = new GameObject(name);
        pylon.transform.position = new Vector3(x / 1000f, 0, z / 1000f);
        var column = GameObject.CreatePrimitive(PrimitiveType.Cube);
        column.transform.SetParent(pylon.transform, false);
        // The column is 0.4 x 3 x 0.4 m, the same as the record's 400 x 400 x 3000 mm.
        column.transform.localScale = new Vector3(0.4f, 3f, 0.4f);
        new GameObject(name + ";" + x + ";" + z + ";0;400;400;3000;0;0;4;16;8;200;" + load).transform.SetParent(pylon.transform, false);
    }

    // A wall as WallEditor makes it: the root WallConcrete+date, its data child "name;z;width;height;ax;az;bx;bz;4 tags;N".
    static void Wall(float ax, float az, float bx, float bz, float load)
    {
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The suffix is ax + az, so two walls with the same sum would share a name. Each test
        // builds one.
        wall.name = "WallConcrete20261210120000000" + (int)(ax + az);
        // Centred between the ends in metres: (600 + 3600) / 2000 = 2.1 and (2400 + 2400) / 2000 =
        // 2.4.
        wall.transform.position = new Vector3((ax + bx) / 2000f, 1.5f, (az + bz) / 2000f);
        wall.transform.localScale = new Vector3(Math.Abs(bx - ax) / 1000f, 3f, 0.2f);
        new GameObject(wall.name + ";0;200;3000;" + ax + ";" + az + ";" + bx + ";" + bz + ";0;0;0;0;" + load).transform.SetParent(wall.transform, false);
    }

    static void Click(string method) => Program.Run("click PileRaftSolver." + method);
    /// <summary>
    /// GetField finds only a public field by this exact name. Any other name throws here.
    /// </summary>
    static string Text(string field) => ((TMP_InputField)typeof(PileRaftSolver).GetField(field).GetValue(Play.Find<PileRaftSolver>())).text;
    /// <summary>
    /// Parsed with the invariant culture, so the panel must show "." as its decimal mark.
    /// </summary>
    static float Value(string field) => float.Parse(Text(field), CultureInfo.InvariantCulture);

    // A 4.8 m square slab on a 0.6 m grid, four pylons of 100 t.
    static void Raft()
    {
        Slab(0, 300, 0, 0, 4800, 0, 4800, 4800, 0, 4800);
        foreach (float x in new[] { 1200f, 3600f })
            foreach (float z in new[] { 1200f, 3600f })
                Pylon(x, z, 100);
        // Cells of 0.6 m give 4.8 / 0.6 = 8 per side, which is the 64 plates asserted in the
        // optimisation test.
        Program.Run("set PileRaftSolver.FEMsize 4");
    }

    [Fact]
    public void WithoutASlabRunStopsAndSaysSo()
    {
        Click("RUN");
        // With no slab, the run only logs the error: it writes no sums and builds no result group.
        Assert.Contains("Error: [SetSmartPile] " + ST.bwx(), Play.Log);
        Assert.Equal("", Text("SumN"));
        Assert.Null(GameObject.Find(ST.bug() + ST.bwu()));
    }

    [Fact]
    public void RunSolvesTheRaftAndItsPilesCarryTheLoads()
    {
        Raft();
        Wall(600, 2400, 3600, 2400, 50);
        Click("RUN");
        // The second run must replace the first, so the sums below are those of one run.
        Click("RUN");
        // The loads point down: 4 pylons x 100 + wall 50 = 450.
        Assert.Equal(-450f, Value("SumN"));
        // The reactions balance the loads within 5 t.
        Assert.InRange(Value("SumR"), -455f, -445f);
        Assert.InRange(Value("Diff"), -5f, 5f);
        Transform piles = GameObject.Find(ST.bug() + ST.bwu()).transform;
        // The piles of a group are merged into one "Combined " child with a real mesh.
        Assert.StartsWith("Combined ", piles.GetChild(0).name);
        Assert.True(piles.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Assert.NotNull(GameObject.Find(ST.bxw() + ST.bwu()));
    }

    // The piles of a result group: position (x, z) and |R| read from their names "Pile_j_R=…".
    static List<(float x, float z, float r)> Piles(string suffix) =>
        GameObject.Find(ST.bug() + suffix).transform.Cast<Transform>()
            .Select(t => (t.position.x, t.position.z, Math.Abs(float.Parse(t.name.Substring(t.name.IndexOf("R=") + 2), CultureInfo.InvariantCulture))))
            .ToList();

    [Fact]
    public void RunWithAnEmptyPanelFieldStillSolves()
    {
        Raft();
        // A "set" with no value leaves the field empty, and the run must still solve.
        Program.Run("set PileRaftSolver.RdSvai");
        Click("RUN");
        // There is no wall here, so the load is 4 x 100 = 400.
        Assert.Equal(-400f, Value("SumN"));
    }

    [Fact]
    public void OptimizationRemovesTheLeastLoadedPilesDownToTheMinimum()
    {
        Raft();
        Program.Run("set PileRaftSolver.SliderShagSvay 10");
        Click("Optimization");
        Assert.Equal(("16", "12", "4"), (Text("StartNumPiles"), Text("EndNumPiles"), Text("RemoveNumPiles")));
        var first = Piles("Optimization_1");
        var second = Piles("Optimization_2");
        // Piles are matched by exact position, since the passes share one grid.
        var removed = first.Where(p => !second.Any(q => q.x == p.x && q.z == p.z)).ToList();
        Assert.Equal(2, removed.Count);
        // Only the piles with the smallest |R| of the first pass are dropped.
        Assert.True(removed.Max(p => p.r) <= first.Except(removed).Min(p => p.r));
        Assert.StartsWith("Combined ", GameObject.Find(ST.bug() + "Optimization_Final").transform.GetChild(0).name);
        Assert.Equal("  тс", solver.ValDim.text);
        Assert.Equal("Количество плит: 64", solver.NumFEM.text);
        Assert.EndsWith(" сек", solver.timer.text);
    }

    [Fact]
    public void OptimizationOnSubgradeKeepsEverySpringAndShowsPressure()
    {
        Raft();
        // Switches to subgrade springs: nothing is removed, and the display shows pressure instead
        // of reactions.
        Program.Run("click FondationPanel.SetActive");
        Click("Optimization");
        Assert.Equal("25", Text("StartNumPiles"));
        Assert.Equal("0", Text("RemoveNumPiles"));
        // The springs carry the 400 t within 1 %.
        Assert.InRange(Value("SumR"), -404f, -396f);
        Assert.Equal("  кН/м²", solver.ValDim.text);
        Assert.NotNull(GameObject.Find(ST.bug() + "Optimization_Final"));
    }

    [Fact]
    public void OptimizationStopsOnceTheLicenceIsRefused()
    {
        Raft();
        // The first call starts the check. FramesUntil steps frames until the gate reports a
        // refusal.
        LicenseGate2.IsLicensed();
        Assert.True(Engine.FramesUntil(() => !LicenseGate2.IsLicensed()));
        Click("Optimization");
        Assert.Equal("", Text("EndNumPiles"));
        Assert.Null(GameObject.Find(ST.bug() + "Optimization_Final"));
    }

    [Fact]
    public void DisplaySwitchShowsReactionsOrSoilPressure()
    {
        Raft();
        Click("Optimization");
        // The maximum is read before switching, to compare it with the pressure view.
        float maxR = float.Parse(solver.uiMaxText.text, CultureInfo.InvariantCulture);
        Program.Run("set PileRaftSolver.IpyriDropdown 2");
        Assert.Equal("  кПа", solver.ValDim.text);
        // Pressure is maxR x 1000 / 7500, compared to 2 decimals, e.g. 150 gives 20.
        Assert.Equal(maxR * 1000f / 7500f, float.Parse(solver.uiMaxText.text, CultureInfo.InvariantCulture), 2);
        // The pressure view shows the bxw() group and hides the bug() group.
        Assert.False(GameObject.Find(ST.bxw() + "Optimization_Final") == null);
        Assert.Null(GameObject.Find(ST.bug() + "Optimization_Final"));
        Program.Run("set PileRaftSolver.IpyriDropdown 0");
        Assert.Equal("Default", solver.uiMaxText.text);
        Program.Run("set PileRaftSolver.IpyriDropdown 1");
        Assert.Equal("  тс", solver.ValDim.text);
        Assert.NotNull(GameObject.Find(ST.bug() + "Optimization_Final"));
    }

    [Fact]
    public void ClearRemovesTheResults()
    {
        Raft();
        Click("RUN");
        Click("ClearSmartPile");
        Assert.Null(GameObject.Find(ST.bug() + ST.bwu()));
        Assert.Null(GameObject.Find(ST.bxw() + ST.bwu()));
        Assert.Equal("", solver.timer.text);
    }

    [Fact]
    public void EverySettingsReaderTakesThePanelInTheSameUnits()
    {
        Program.Run("set PileRaftSolver.DiamPile 500");
        Program.Run("set PileRaftSolver.FEMsize 1");
        Program.Run("set PileRaftSolver.OsadkaSvai 20");
        foreach (string reader in new[] { "UpdateParameters", "ReadUiSettings", "ReadSettingsFromPanels" })
        {
            // Zeroed before each reader, so a reader that leaves a value untouched fails the
            // assert.
            solver.pileDiameter = solver.cellSize = solver.pileGridStep = solver.defaultPileSettlement = 0f;
            Click(reader);
            // Millimetre fields come back in metres: 500 gives 0.5 and 20 gives 0.02.
            Assert.Equal((0.5f, 0.3f, 2.5f, 0.02f), (solver.pileDiameter, solver.cellSize, solver.pileGridStep, solver.defaultPileSettlement));
        }
        Program.Run("click FondationPanel.SetActive");
        foreach (string reader in new[] { "UpdateParameters", "ReadUiSettings", "ReadSettingsFromPanels" })
        {
            Click(reader);
            // In subgrade mode the readers give this grid and these limits, whatever the pile
            // fields hold.
            Assert.Equal((0.5f, 1f, 0f, 1000f), (solver.cellSize, solver.pileGridStep, solver.optRemovePercent, solver.defaultPileQmax));
        }
    }

    [Fact]
    public void FreeEdgesLeaveTheLoadToThePilesSupportedEdgesTakeSome()
    {
        Raft();
        // With free edges copied from the centre, the piles take nearly all 400 t.
        solver.freeEdgeScheme = PileRaftSolver.FreeEdgeScheme.CopyCenter;
        Click("RUN");
        Assert.InRange(Value("SumR"), -420f, -380f);
        // Simply supported edges carry part of the load, so the piles get less but not zero.
        solver.boundary = PileRaftSolver.Boundary.Simply;
        Click("RUN");
        Assert.InRange(Value("SumR"), -300f, -1f);
    }
}

using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The pile-raft tool of the editor scene, on a slab, pylons and walls named as the app's own creators name them.
public class PileRaftTests
{
    readonly PileRaftSolver solver;

    public PileRaftTests()
    {
        Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        solver = Play.Find<PileRaftSolver>();
    }

    // A slab as the polygon editor leaves it: its record child "name;elevation;thickness;x1;z1;…" in mm.
    static void Slab(float elevation, float thickness, params float[] xz)
    {
        string name = ST.pm() + "20261210120000";
        var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = name;
        slab.transform.position = new Vector3(0, elevation / 1000f, 0);
        new GameObject(name + ";" + elevation + ";" + thickness + ";" + string.Join(";", xz.Select(v => v.ToString(CultureInfo.InvariantCulture))))
            .transform.SetParent(slab.transform, false);
    }

    // A pylon as PylonController makes it: the root qa()+date, a mesh child, the data child "name;x;z;Z;w;l;h;…;N".
    static void Pylon(float x, float z, float load)
    {
        string name = ST.qa() + "10_12_2026_12_00_" + (int)(x * 7 + z * 13 + 100);
        var pylon = new GameObject(name);
        pylon.transform.position = new Vector3(x / 1000f, 0, z / 1000f);
        var column = GameObject.CreatePrimitive(PrimitiveType.Cube);
        column.transform.SetParent(pylon.transform, false);
        column.transform.localScale = new Vector3(0.4f, 3f, 0.4f);
        new GameObject(name + ";" + x + ";" + z + ";0;400;400;3000;0;0;4;16;8;200;" + load).transform.SetParent(pylon.transform, false);
    }

    static void Click(string method) => Program.Run("click PileRaftSolver." + method);
    static string Text(string field) => ((TMP_InputField)typeof(PileRaftSolver).GetField(field).GetValue(Play.Find<PileRaftSolver>())).text;
    static float Value(string field) => float.Parse(Text(field), CultureInfo.InvariantCulture);

    [Fact]
    public void WithoutASlabRunStopsAndSaysSo()
    {
        Click("RUN");
        Assert.Contains("Error: [SetSmartPile] " + ST.bwx(), Play.Log);
        Assert.Equal("", Text("SumN"));
        Assert.Null(GameObject.Find(ST.bug() + ST.bwu()));
    }
}
public class PileRaftExperiment
{
    [Theory]
    [InlineData(0, 20000)]
    [InlineData(1, 20000)]
    [InlineData(2, 20000)]
    [InlineData(3, 20000)]
    [InlineData(3, 60000)]
    public void Try(int scheme, int iters)
    {
        Play.NewProfile();
        Play.Start(ST.dor());
        var solver = Play.Find<PileRaftSolver>();
        solver.freeEdgeScheme = (PileRaftSolver.FreeEdgeScheme)scheme;
        solver.SliderIteration.value = iters;
        solver.debugStepEvery = 0;
        var t = typeof(PileRaftTests);
        t.GetMethod("Slab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { 0f, 300f, new float[] { 0, 0, 6000, 0, 6000, 6000, 0, 6000 } });
        foreach (var (x, z) in new[] { (1500f, 1500f), (4500f, 1500f), (1500f, 4500f), (4500f, 4500f) })
            t.GetMethod("Pylon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { x, z, 100f });
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Program.Run("click PileRaftSolver.RUN");
        Console.WriteLine($"scheme {scheme} iters {iters}: SumR {solver.SumR.text} Diff {solver.Diff.text} time {sw.ElapsedMilliseconds}");
    }
}

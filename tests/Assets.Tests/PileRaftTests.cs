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

    // A 4.8 m square slab on a 0.6 m grid, four pylons of 100 t.
    static void Raft()
    {
        Slab(0, 300, 0, 0, 4800, 0, 4800, 4800, 0, 4800);
        foreach (float x in new[] { 1200f, 3600f })
            foreach (float z in new[] { 1200f, 3600f })
                Pylon(x, z, 100);
        Program.Run("set PileRaftSolver.FEMsize 4");
    }

    [Fact]
    public void WithoutASlabRunStopsAndSaysSo()
    {
        Click("RUN");
        Assert.Contains("Error: [SetSmartPile] " + ST.bwx(), Play.Log);
        Assert.Equal("", Text("SumN"));
        Assert.Null(GameObject.Find(ST.bug() + ST.bwu()));
    }

    [Fact]
    public void RunSolvesTheRaftAndItsPilesCarryTheLoads()
    {
        Raft();
        Click("RUN");
        Assert.Equal(-400f, Value("SumN"));
        Assert.InRange(Value("SumR"), -404f, -396f);
        Assert.InRange(Value("Diff"), -4f, 4f);
        Transform piles = GameObject.Find(ST.bug() + ST.bwu()).transform;
        Assert.StartsWith("Combined ", piles.GetChild(0).name);
        Assert.True(piles.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Assert.NotNull(GameObject.Find(ST.bxw() + ST.bwu()));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's slab-analysis tools (FemMeshController), begun behind the licence gate as the menu opens the editor.
// The model (slabs, pylons, walls) is made here as the modelling tools name it: a slab mesh with its marker, pylons and
// walls with their markers and labels, in mm.
public class FemMeshTests
{
    public FemMeshTests()
    {
        Play.NewProfile();
        // The licence request goes to port 1 on the loopback address; the gate test relies on it
        // not being granted there.
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
    }

    static FemMeshController Fem => Play.Find<FemMeshController>();
    static string Info() => Fem.InfoPanel.GetComponentInChildren<TMP_Text>(true).text;
    /// <summary>
    /// These are field names of FemMeshController, spelled exactly as declared; Layer looks each
    /// one up by this name.
    /// </summary>
    static readonly string[] Layers = { "displasment", "MomentXGroup", "MomentYGroup", "CsmRoot", "AxBottomView", "Ayniz", "Axverh", "Ayverh", "Cracks" };
    /// <summary>
    /// A renamed field makes GetField return null, and this line then throws.
    /// </summary>
    static GameObject Layer(string name) => (GameObject)typeof(FemMeshController).GetField(name).GetValue(Fem);

    // A 6 x 6 m slab whose top is at `level` mm.
    static GameObject Slab(int level, int thickness = 200)
    {
        var slab = new GameObject("slab" + level);
        // Level 3000 with thickness 200 gives a top at 3.0 m and a bottom at 2.8 m.
        float top = level / 1000f, bottom = (level - thickness) / 1000f;
        var v = new List<Vector3>();
        // For corner i, bit 0 picks x = 0 or 6, bit 1 picks bottom or top, and bit 2 picks z = 0
        // or 6.
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) * 6f, (i & 2) == 0 ? bottom : top, (i & 4) == 0 ? 0f : 6f));
        // Two triangles for each of the six sides.
        var mesh = new Mesh { vertices = v.ToArray(), triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 } };
        slab.AddComponent<MeshFilter>().sharedMesh = mesh;
        slab.AddComponent<MeshRenderer>();
        slab.AddComponent<MeshCollider>().sharedMesh = mesh;
        // The marker holds prefix; level; thickness; then the outline as x, z pairs in mm, ending
        // with ';'. It is child 0, and results come after it.
        new GameObject(ST.pm() + ";" + level + ";" + thickness + ";0;0;6000;0;6000;6000;0;6000;").transform.SetParent(slab.transform);
        return slab;
    }

    // A 4 m wall along X at z = 5 m, from `level` mm up to the slab above (2800 mm high, 200 mm thick).
    static GameObject Wall(int level, string name = "_W")
    {
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = ST.qc() + name + level;
        // The centre sits half the 2.8 m height above the level. A 4 m width about x = 3 runs from
        // 1 to 5 m, matching the marker's 1000, 5000 to 5000, 5000.
        wall.transform.position = new Vector3(3f, level / 1000f + 1.4f, 5f);
        wall.transform.localScale = new Vector3(4f, 2.8f, 0.2f);
        new GameObject(ST.qc() + ";" + level + ";200;2800;1000;5000;5000;5000;0;0;0;0").transform.SetParent(wall.transform, false);
        return wall;
    }

    // A 400 x 400 mm pylon at (1, 1) m from `level` mm up, 2800 mm high.
    static GameObject Pylon(int level)
    {
        var pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pylon.name = ST.qa() + "_P" + level;
        pylon.transform.position = new Vector3(1f, level / 1000f + 1.4f, 1f);
        new GameObject(ST.qa() + ";1000;1000;" + level + ";400;400;2800;0;0;").transform.SetParent(pylon.transform, false);
        // Added second, so this is child 1, the marker whose field 13 the load checks read.
        new GameObject("P;1000;1000;" + level + ";400;400;2800;0;0;0;0;0;0").transform.SetParent(pylon.transform, false);
        return pylon;
    }

    // The run of each slab past the licence check (RunLoadRoutine's part).
    static FemMeshController Loads()
    {
        FemMeshController fem = Play.Find<FemMeshController>();
        // Groups are ordered by their first slab's name so they run in the same order every time:
        // "slab3000" before "slab6000".
        foreach (List<GameObject> group in new SupportGroupFinder().CollectSlabGroupsShort(50f).OrderBy(g => g[0].name))
            fem.RunRebarCalculation(group);
        return fem;
    }

    static string Field(GameObject label, int i) => label.name.Split(';')[i];

    [Fact]
    public void StartUpReadsTheLanguageChosenInTheMenu()
    {
        Play.Start(ST.dpf());
        Play.Find<LanguageController>().Langvich.value = 1;
        Play.Start(ST.dor());
        Program.Run("click FemMeshController.RunSmartCity");
        Assert.Equal(ST.StateMessage1(), Info());
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
    }

    [Fact]
    public void RunStaysBehindTheLicence()
    {
        Play.Start(ST.dor());
        Slab(3000);
        Wall(0);
        Program.Run("click FemMeshController.RunSmartCity");
        Assert.Equal(ST.StateMessage0(), Info());
        Assert.False(Fem.SolveFon.activeSelf);
        Assert.Equal(0, Fem.CsmRoot.transform.childCount);
    }

    [Fact]
    public void RunAfterTheNetworkDataWritesTheSupportLoadsShowsThePickedLayerAndPlacesZoneBars()
    {
        Play.Start(ST.dor());
        GameObject slab = Slab(3000), wall = Wall(0), pylon = Pylon(0);
        FemMeshController fem = Fem;
        fem.ClearButton.interactable = false;
        Program.Run("click FemNetController.DownloadNetworkData");
        // The bar turning green marks the download as done; this waits up to 100 frames.
        Assert.True(Engine.FramesUntil(() => Play.Find<FemNetController>().progressBar.color == Color.green, 100));
        Program.Run("click FemMeshController.RunSmartCity");
        Engine.Frames(3);
        Assert.True(fem.ClearButton.interactable);
        Assert.True(int.Parse(fem.NumFEM.text) > 500);
        // Support loads come out negative: field 12 of the wall marker and field 13 of the pylon's
        // second marker.
        Assert.InRange(float.Parse(Field(wall.transform.GetChild(0).gameObject, 12)), -200f, -5f);
        Assert.InRange(float.Parse(Field(pylon.transform.GetChild(1).gameObject, 13)), -200f, -1f);
        Assert.Equal(2, fem.CsmRoot.transform.childCount);
        foreach (string layer in new[] { "displasment", "MomentXGroup", "MomentYGroup", "AxBottomView", "Ayniz", "Axverh", "Ayverh", "Cracks" })
            Assert.Equal(1, Layer(layer).transform.childCount);
        Mesh bars = slab.transform.GetChild(1).GetComponent<MeshFilter>().sharedMesh;
        Assert.True(bars.vertices.Length > 100);
        Assert.Equal(2, slab.transform.childCount);
        Assert.DoesNotContain(Layers, l => Layer(l).activeSelf); // as the switch shows "-"
        // the layer picked then shows; the heat-map probe over the slab's middle reads its value
        Program.Run("set FemMeshController.Diagramma 1");
        // The camera sits 20 m above the slab's middle, looking straight down. 960, 540 must be
        // the screen centre for the probe to land at (3, 3).
        Camera.main.transform.position = new Vector3(3, 20, 3);
        Camera.main.transform.rotation = Quaternion.Euler(90, 0, 0);
        Program.Run("mouse 960 540");
        Program.Run("frames 1");
        // The layer's first child is named min;max, the range the probed value must fall in.
        float[] range = fem.displasment.transform.GetChild(0).name.Split(';').Select(float.Parse).ToArray();
        // The value is the third word of the probe text, with its 'f' suffix trimmed.
        Assert.InRange(float.Parse(Play.Find<HeatmapInspector>().infoText.text.Split(' ')[2].TrimEnd('f')), range[0], range[1]);
    }

    [Fact]
    public void BackgroundMeshFillsTheSlabWithinTheCover()
    {
        Play.Start(ST.dor());
        GameObject slab = Slab(3000);
        Wall(0);
        Program.Run("set FemMeshController.BackgroundAsToggle true");
        Program.Run("set FemMeshController.BottomAsXToggle false");
        Program.Run("set FemMeshController.BottomAsYToggle false");
        Loads();
        Engine.Frame();
        Transform mesh = slab.transform.GetChild(1);
        Vector3[] points = mesh.GetComponent<MeshFilter>().sharedMesh.vertices.Select(mesh.TransformPoint).ToArray();
        Bounds b = new Bounds(points[0], Vector3.zero);
        foreach (Vector3 v in points) b.Encapsulate(v);
        Assert.InRange(b.size.x, 5.9f, 6.1f);
        // The slab runs from 2.8 m to 3.0 m; the mesh stays within 3 cm of each face, kept inside
        // by the cover.
        Assert.InRange(b.min.y, 2.8f, 2.83f);
        Assert.InRange(b.max.y, 2.97f, 3.0f);
        // Background bars take the colour of diameter 10.
        Assert.Equal(Fem.GetRebarColor(10), mesh.GetComponent<MeshFilter>().sharedMesh.colors[0]);
    }

    [Fact]
    public void ClearRemovesTheResults()
    {
        Play.Start(ST.dor());
        Slab(3000);
        Wall(0);
        Loads();
        Program.Run("click FemMeshController.ClearSnartCity");
        Assert.Equal(0, Fem.CsmRoot.transform.childCount);
        Assert.Equal(ST.ds(), Play.Find<FemMeshController>().NumFEM.text);
        Assert.False(Play.Find<FemMeshController>().ClearButton.interactable);
    }

    [Theory]
    [InlineData(1, "displasment")]
    [InlineData(4, "CsmRoot")]
    [InlineData(9, "Cracks")]
    public void OnlyTheChosenResultLayerIsShown(int index, string layer)
    {
        Play.Start(ST.dor());
        Program.Run("set FemMeshController.Diagramma " + index);
        // Diagramma i shows Layers[i - 1] alone and hides every other layer; 0 shows none.
        Assert.Equal(new[] { layer }, Layers.Where(l => Layer(l).activeSelf));
    }

    [Theory]
    [InlineData("RebuildRebarMeshes")]
    [InlineData("GenerateRebarCages")]
    [InlineData("bcy")]
    public void WallCagesAreBuiltFromTheWallLoads(string button)
    {
        Play.Start(ST.dor());
        Slab(3000);
        GameObject wall = Wall(0);
        Loads();
        Program.Run("click FemMeshController." + button);
        Transform cage = wall.transform.GetChild(1);
        Assert.Equal(2, wall.transform.childCount);
        Assert.Equal(new[] { "0.012", "16" }, cage.name.Split(';').Where((_, i) => i == 0 || i == 2));
        Assert.True(cage.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 100);
    }

    [Fact]
    public void WallCagesFromBoundsAreMergedUnderTheWall()
    {
        Play.Start(ST.dor());
        Slab(3000);
        GameObject wall = Wall(0);
        Loads();
        Program.Run("click FemMeshController.RebuildAllWallsLog");
        Assert.Equal(2, wall.transform.childCount);
        Mesh cage = wall.transform.GetChild(1).GetComponent<MeshFilter>().sharedMesh;
        Assert.InRange(cage.bounds.size.x, 3.8f, 4.2f);
        Assert.InRange(cage.bounds.size.y, 2.5f, 3.5f);
        // Only two bar colours appear: diameters 12 and 8.
        Assert.Equal(new[] { Fem.GetRebarColor(12), Fem.GetRebarColor(8) }, cage.colors.Distinct());
    }

    [Fact]
    public void StackedSupportsGetOneLoad()
    {
        Play.Start(ST.dor());
        Slab(3000);
        Slab(6000);
        GameObject low = Wall(0), high = Wall(3000), p1 = Pylon(0), p2 = Pylon(3000);
        Loads();
        // These values are read before the stacked supports are tagged.
        string[] walls = { Field(low.transform.GetChild(0).gameObject, 12), Field(high.transform.GetChild(0).gameObject, 12) };
        Program.Run("click FemMeshController.UpdateWallNames");
        Program.Run("click FemMeshController.GroupAndTagPylons");
        // Both walls then hold the larger of the two values. With negative loads, that is the one
        // nearer zero.
        Assert.Equal(walls.Max(float.Parse), float.Parse(Field(low.transform.GetChild(0).gameObject, 12)));
        Assert.Equal(Field(low.transform.GetChild(0).gameObject, 12), Field(high.transform.GetChild(0).gameObject, 12));
        Assert.Equal(Field(p1.transform.GetChild(1).gameObject, 13), Field(p2.transform.GetChild(1).gameObject, 13));
    }

    [Fact]
    public void MomentsNeedBottomBarsWhenPositiveTopBarsWhenNegativeAndCrackWhenTooLarge()
    {
        Play.Start(ST.dor());
        // Each row is a moment followed by two values carried through; the x moments are 3, -3 and
        // 40.
        double[][] mx = { new double[] { 3, 1, 1 }, new double[] { -3, 2, 1 }, new double[] { 40, 3, 1 } };
        double[][] my = { new double[] { 0, 1, 1 }, new double[] { 1, 2, 1 }, new double[] { 0, 3, 1 } };
        var (bottomX, bottomY, topX, topY, cracks) = Fem.ComputeAsFromMoments(mx, my, 43500f, 1f, 1450f, 0.15f, 0.2f, 1000f, 2.0394E6f,
            1.7f, 0.8f, 5f, 1f, 43500f, 0.0003f, 0.2f, 0.9f, 0.3f);
        Assert.InRange(bottomX[0][0], 4.7e-4, 4.9e-4);
        // A negative moment needs the same top area that the positive one needs at the bottom.
        Assert.Equal(bottomX[0][0], topX[1][0], 9);
        Assert.Equal(0, topX[0][0]);
        Assert.Equal(0, bottomX[1][0]);
        Assert.True(bottomY[1][0] > 0 && topY[1][0] == 0);
        // Only the moment of 40 cracks.
        Assert.Equal(new double[] { 0, 0, 1 }, cracks.Select(c => c[0]));
        Assert.Equal(new double[] { 2, 1 }, topX[1].Skip(1));
    }

    [Fact]
    public void ZoneBarsCoverOnlyWhereTheMeshIsNotEnough()
    {
        Play.Start(ST.dor());
        GameObject slab = Slab(3000);
        var areas = new List<float[]>();
        // Cells of 0.1 m centred at 0.05 … 5.95 make a 60 × 60 grid. The middle 2 × 2 m needs
        // 0.0012 and the rest 0.0002.
        for (float x = 0.05f; x < 6f; x += 0.1f)
            for (float z = 0.05f; z < 6f; z += 0.1f)
                areas.Add(new[] { x > 2f && x < 4f && z > 2f && z < 4f ? 0.0012f : 0.0002f, x, z });
        // The background is Ø10 at 0.2 m: 3.14 · 0.01² / 4 = 7.85e-5 m² per bar, and / 0.2 gives
        // 3.93e-4 per m. That covers 0.0002 but not 0.0012, so bars belong only to the middle
        // square.
        Fem.BinAndBuildZones(slab, areas.ToArray(), 0.1f, 3.14f * 0.01f * 0.01f / 4f / 0.2f, true, 1f, 1.5f, 0f, 4);
        // Direct children other than the marker, which is child 0.
        Transform[] bars = slab.GetComponentsInChildren<Transform>().Where(t => t.parent == slab.transform && t.name != slab.transform.GetChild(0).name).ToArray();
        Assert.NotEmpty(bars);
        Assert.All(bars, b => Assert.InRange(b.position.z, 1.5f, 4.5f));
        // Each bar is named by its diameter.
        Assert.All(bars, b => Assert.Equal(Fem.GetRebarColor(int.Parse(b.name)), b.GetComponent<Renderer>().material.color));
        Assert.All(bars, b => Assert.Equal(2.84f, b.position.y, 3));
    }

    [Fact]
    public void CameraFliesAroundAndComesBack()
    {
        Play.Start(ST.dor());
        Transform cam = Camera.main.transform;
        Vector3 start = cam.position;
        Program.Run("click FemMeshController.CaptureCameraAndStart");
        // Partway through, the camera has moved; after 400 frames in all, it is back exactly where
        // it started.
        Engine.Frames(100);
        Assert.True(Vector3.Distance(start, cam.position) > 1f);
        Engine.Frames(300);
        Assert.Equal(start, cam.position);
    }
}

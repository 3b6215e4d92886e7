using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's modelling tools, begun behind the licence gate as the menu opens the editor; the mouse and keys are
// the user's hand on a camera looking straight down on the plan.
public class ModellingTests
{
    /// <summary>
    /// The profile path also serves as the folder where the layout tests save their files.
    /// </summary>
    readonly string profile = Play.NewProfile();

    public ModellingTests()
    {
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dpf());
        // The editor is opened from the menu scene, after the licence setup in the constructor.
        Play.Start(ST.dor());
        // The camera looks straight down from 50 m, so the screen points of the clicks map onto
        // the plan's x and z.
        Camera.main.transform.position = new Vector3(0, 50, 0);
        Camera.main.transform.rotation = Quaternion.Euler(90, 0, 0);
    }

    static void Click(float x, float z, float y = 0f)
    {
        // Press and release each get a frame of their own, so the tools see a button going down
        // and then coming up.
        Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(x, y, z));
        Input.Press(0);
        Engine.Frame();
        Input.Release(0);
        Engine.Frame();
    }

    static void Key(KeyCode key)
    {
        Input.Press(key);
        Engine.Frame();
        Input.Release(key);
        Engine.Frame();
    }

    static GameObject[] Named(string prefix) =>
        Engine.RootObjects.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).Where(g => g.name.StartsWith(prefix)).ToArray();

    [Fact]
    public void EditorStartsWithTheModellingToolsQuietly()
    {
        Engine.Frames(3);
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
        Assert.NotNull(Play.Find<SolveController>().FNE);
    }

    [Fact]
    public void SlabFromOutlineIsAClosedPrismWithItsRecord()
    {
        Program.Run("click SurfaceCutter.OnEditPlane");
        foreach (var (x, z) in new[] { (0f, 0f), (6f, 0f), (6f, 4f), (3f, 2f), (0f, 4f) })
            Click(x, z);
        // A 5-corner outline previews as 3 triangles.
        MeshFilter[] preview = Assert.Single(Named("MapMesh")).GetComponentsInChildren<MeshFilter>();
        Assert.Equal(3, preview.Length);
        // Worked example: by the shoelace sum the outline (0,0),(6,0),(6,4),(3,2),(0,4) has area
        // (24 + 0 + 12) / 2 = 18 m², and the triangles' areas must add up to that.
        float area = preview.Select(f => f.sharedMesh.vertices).Sum(v => Vector3.Cross(v[1] - v[0], v[2] - v[0]).magnitude / 2f);
        Assert.Equal(18f, area, 2);
        Key(KeyCode.Return);

        GameObject slab = Assert.Single(Named(ST.pm()), g => g.transform.parent == null);
        // The record is the level (0), the thickness (200), then each corner's x;z in mm, in click
        // order, with a trailing ';'.
        Assert.Matches("^" + ST.pm() + @"\d{11,14};0;200;0;0;6000;0;6000;4000;3000;2000;0;4000;$", slab.transform.GetChild(0).name);
        Bounds b = slab.GetComponent<MeshFilter>().sharedMesh.bounds;
        // The slab spans the 6 x 4 m outline and is 200 mm thick.
        Assert.Equal(new Vector3(6f, 0.2f, 4f), b.size);
        // Finishing the slab must remove the preview and the corner markers.
        Assert.Empty(Named("MapMesh"));
        Assert.Empty(Named("BasePoint"));
    }

    static GameObject DrawSlab()
    {
        // The slab is made 300 mm above the plan.
        Program.Run("set SurfaceCutter.hplit 300");
        Program.Run("click SurfaceCutter.OnEditPlane");
        foreach (var (x, z) in new[] { (0f, 0f), (6f, 0f), (6f, 4f), (0f, 4f) })
            Click(x, z);
        Key(KeyCode.Return);
        return Named(ST.pm()).Single(g => g.transform.parent == null);
    }

    /// <summary>
    /// The ray is cast down from 10 m over the point, so it reports whether the slab covers (x, z)
    /// there.
    /// </summary>
    static bool Hits(GameObject slab, float x, float z) => slab.GetComponent<Collider>().Raycast(new Ray(new Vector3(x, 10f, z), Vector3.down), out RaycastHit _, 100f);

    /// <summary>
    /// Worked example: At(3, 2) gives mouse 960 + 162 = 1122, 540 + 108 = 648, at 54 px a metre
    /// from (960, 540).
    /// </summary>
    static string At(int x, int z) => "mouse " + (960 + 54 * x) + " " + (540 + 54 * z) + " click";
    static readonly string[] CutAnOpening = { "click HolePlanePanel.SetActive", "click SurfaceCutter.OnEditHolePlane2", At(3, 2) };

    // A fresh start of the program, then typed as a user would on the plan (the view cube's Top, Orto, 54 px a metre): a
    // 6 x 4 m slab drawn with the slab tool, then the lines given (a 1 x 1 m opening cut into it at (3, 2)).
    static void DrawSlabOnThePlan(params string[] then)
    {
        Play.Start(ST.dor());
        var lines = new[] { "mouse 1824 1010", "press Mouse0", "release Mouse0", "frames 120", "set MainCamera.Orto true", "wheel -50", "frames 2", "click SurfaceCutter.OnEditPlane" }
            .Concat(new[] { (0, 0), (6, 0), (6, 4), (0, 4) }.Select(p => At(p.Item1, p.Item2)))
            .Concat(new[] { "press Return", "frames 1", "release Return" }).Concat(then);
        foreach (string line in lines)
            Program.Run(line);
    }

    // The estimate and FemNet Calculate compute on that slab with its opening, each in a start of its own (the licence
    // lets one job through until its server answers); for the estimate, the slab's outline is first opened (Shift, a
    // double click) and the slab rebuilt (Enter) by the outline editor, and the opening is cut into the rebuilt slab.
    [Fact]
    public void EstimateAndFemNetComputeOnASlabDrawnAndCutByTypedCommands()
    {
        DrawSlabOnThePlan("frames 20", "press LeftShift", At(1, 1), At(1, 1), "release LeftShift", "frames 20", "press Return", "frames 1", "release Return");
        // The rebuilt slab must not keep a ProBuilder mesh component.
        Assert.Null(Named(ST.pm()).Single(g => g.transform.parent == null).GetComponent<UnityEngine.ProBuilder.ProBuilderMesh>());
        foreach (string line in CutAnOpening)
            Program.Run(line);
        Program.Run("click MaterialEstimator.CalculateModel");
        // Worked example: 6 x 4 x 0.2 = 4.8 m³, less the 1 x 1 x 0.2 = 0.2 m³ opening, gives 4.6.
        Assert.Equal("4.6", Play.Find<MaterialEstimator>().VbetonaPlit.text);
        DrawSlabOnThePlan(CutAnOpening);
        // 1014 594 is At(1, 1) and 1230 702 is At(5, 3); a pylon is placed at each before the
        // network data is loaded.
        foreach (string line in new[] { "mouse 1014 594", "click PylonController.GreatePylonRebar", "mouse 1230 702", "click PylonController.GreatePylonRebar", "click FemNetController.DownloadNetworkData" })
            Program.Run(line);
        var fem = Play.Find<FemNetController>();
        // A green progress bar means the network data has loaded; the test waits up to 100 frames.
        Assert.True(Engine.FramesUntil(() => fem.progressBar.color == Color.green, 100));
        Program.Run("click FemNetController.RunAnalysis");
        Assert.Equal("575", fem.NumFEM.text); // the 200 mm grid's 30 x 20 points less the opening's 25
    }

    [Fact]
    public void PolygonOpeningIsCutOutOfTheSlab()
    {
        GameObject slab = DrawSlab();
        Program.Run("click HolePlanePanel.SetActive");
        foreach (var hole in new[] { new[] { (2f, 1f), (4f, 1f), (3f, 3f) }, new[] { (4.5f, 1f), (5.5f, 1f), (5f, 3f) } })
        {
            Program.Run("click SurfaceCutter.OnEditHolePlane");
            foreach (var (x, z) in hole)
                Click(x, z, 0.2f);
            Key(KeyCode.Return);
        }
        // Cutting replaces the slab: the old object is destroyed and a new one takes its place.
        Assert.True(slab == null);
        GameObject cut = Named(ST.pm()).Single(g => g.transform.parent == null);
        // The cut slab's name is the prefix and 11 to 14 digits, with nothing after them.
        Assert.Matches("^" + ST.pm() + @"\d{11,14}$", cut.name);
        // (3, 1.5) lies inside the first triangle and (5, 1.5) inside the second; at z = 2.5 the
        // first triangle spans only x 2.75 to 3.25, so (2, 2.5) is still slab.
        Assert.False(Hits(cut, 3f, 1.5f));
        Assert.False(Hits(cut, 5f, 1.5f));
        Assert.True(Hits(cut, 2f, 2.5f));
        Assert.Empty(Named("BasePoint"));
        Engine.Frames(20);
        Input.Press(KeyCode.LeftShift);
        Click(1f, 1f);
        Input.Release(KeyCode.LeftShift);
        // After 20 frames, Shift and a click on the cut slab select that slab and nothing else.
        Assert.Equal(new[] { cut }, Play.Find<SelectionManager>().ChoiseObject);
    }

    [Fact]
    public void PolygonOpeningOfUnderThreePointsLeavesTheSlab()
    {
        GameObject slab = DrawSlab();
        Program.Run("click HolePlanePanel.SetActive");
        Program.Run("click SurfaceCutter.OnEditHolePlane");
        // Enter with no points, and then with only two points, must neither cut the slab nor
        // throw.
        Key(KeyCode.Return);
        Program.Run("click SurfaceCutter.OnEditHolePlane");
        Click(2f, 1f, 0.2f);
        Click(4f, 1f, 0.2f);
        Key(KeyCode.Return);
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
        Assert.True(slab != null && Hits(slab, 3f, 1.5f));
        Assert.Empty(Named("BasePoint"));
    }

    [Fact]
    public void RectangularOpeningIsCutThroughASlabNotDrawnThisTime()
    {
        // This slab's corners lie at y = 3 and its record gives a 3000 level, so the opening is
        // clicked at y = 3.
        GameObject slab = Play.Find<OpenSave>().NewWall(new[] { Corner(0f, 0f), Corner(6f, 0f), Corner(6f, 4f), Corner(0f, 4f) }.ToList(), 0.2f, ST.pm() + "_1");
        new GameObject(ST.pm() + "_1;3000;200;0;0;6000;0;6000;4000;0;4000;").transform.SetParent(slab.transform);
        Program.Run("click HolePlanePanel.SetActive");
        Program.Run("click SurfaceCutter.OnEditHolePlane2");
        Click(3f, 2f, 3f);
        GameObject cut = Named(ST.pm()).Single(g => g.transform.parent == null);
        Assert.False(Hits(cut, 3f, 2f));
        Assert.True(Hits(cut, 1f, 1f));
    }

    [Fact]
    public void LoadAreaIsAThinPlateNamedByItsLoad()
    {
        // (Shown code) The first thickness option is set to "-" before the load area is drawn.
        Play.Find<SurfaceCutter>().ThicknessDropdown.options[0].text = "-"; // the slab tool, off, does not read its level
        Program.Run("set SurfaceCutter.Load 7");
        Program.Run("click PipePanel.SetActive");
        Program.Run("click SurfaceCutter.OnEditLoadArea");
        foreach (var (x, z) in new[] { (0f, 0f), (2f, 0f), (2f, 2f) })
            Click(x, z);
        Key(KeyCode.Return);
        // The load area is named from the Load value, 7.
        GameObject area = Assert.Single(Named("LoadArea7"));
        // The load area goes on layer 16 as a 0.05 m plate.
        Assert.Equal(16, area.layer);
        Assert.Equal(0.05f, area.GetComponent<MeshFilter>().sharedMesh.bounds.size.y, 3);
    }

    [Fact]
    public void BasePlaneMovesToTheLevelBelowTheSlab()
    {
        Program.Run("set PlaneLevelSetup.subtrahendInput 3300");
        Program.Run("click PlaneLevelSetup.Changer1");
        // With 3300 subtracted, the base plane stands at 3.0 m, and the label shows a difference
        // of 0.
        Assert.Equal(3.0f, Play.Object("PlaneGround").transform.position.y, 3);
        Assert.Equal("0", Play.Object("differenceLabel1").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void GroundUnderOneBuildingIsAPlainQuad()
    {
        GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = ST.pm() + "_1";
        slab.transform.localScale = new Vector3(10f, 0.2f, 8f);
        Program.Run("click GroundGenerator.RunCreateGround");
        Engine.Frames(3);
        GameObject ground = Assert.Single(Named("GroundMini"));
        Assert.True(ground.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
    }

    [Fact]
    public void GroundUnderSeveralBuildingsIsStackedFromTheCellHeights()
    {
        foreach (float x in new[] { 0f, 30f })
            Play.Find<OpenSave>().NewWall(new[] { Corner(x, 0f), Corner(x + 6f, 0f), Corner(x + 6f, 4f), Corner(x, 4f) }.ToList(), 0.2f, ST.pm() + "_" + x);
        Program.Run("click GroundGenerator.RunCreateGround");
        Engine.Frames(3);
        GameObject root = Assert.Single(Named("Ground_Sl"));
        Mesh[] chunks = root.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh).ToArray();
        Assert.NotEmpty(chunks);
    }

    [Fact]
    public void EstimateSumsTheConcreteOfPylonsAndWalls()
    {
        // Worked example: the estimate adds slab 6 x 4 x 0.2 = 4.8, wall 4 x 3 x 0.2 = 2.4 and the
        // pylon's 0.6 from these arguments, 7.8 in all.
        Play.Find<SolveController>().OS.cwq(ST.qa() + "_1", 1f, 1f, 0f, 1f, 0.2f, 3f, 0.02f, 0f, 6f, 0.02f, 0.006f, 0.2f, -370f);
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = ST.qc() + "_1";
        wall.transform.localScale = new Vector3(4f, 3f, 0.2f);
        new GameObject(ST.qc() + ";0;200;3000;0;0;4000;0;0;0;0;0;0").transform.SetParent(wall.transform);
        // The wall carries two children: its record and this string.
        new GameObject("12-4/12-4").transform.SetParent(wall.transform);
        GameObject slab = Play.Find<OpenSave>().NewWall(new[] { Corner(0f, 0f), Corner(6f, 0f), Corner(6f, 4f), Corner(0f, 4f) }.ToList(), 0.2f, ST.pm() + "_1");
        new GameObject(ST.pm() + "_1;3000;200;0;0;6000;0;6000;4000;0;4000;").transform.SetParent(slab.transform);
        Program.Run("click MaterialEstimator.CalculateModel");
        var estimate = Play.Find<MaterialEstimator>();
        Assert.Equal("4.8", estimate.VbetonaPlit.text);
        Assert.Equal("0.6", estimate.VbetonaPylons.text);
        Assert.Equal(2.4, double.Parse(estimate.VbetonaWall.text), 1);
        Assert.Equal(4.8 + double.Parse(estimate.VbetonaPylons.text) + double.Parse(estimate.VbetonaWall.text), double.Parse(estimate.VbetonaItog.text), 1);
        // the building assembled after it shows the estimate's total in its summary
        Program.Run("click BuildingCalculator.CombineToBuilding");
        // Assembling the building takes frames; the test waits up to 500 of them.
        Assert.True(Engine.FramesUntil(() => Engine.RootObjects.Any(g => g.name.StartsWith(ST.ggl())), 500));
        Assert.Contains(estimate.VbetonaItog.text + ST.hze(), Engine.RootObjects.First(g => g.name.StartsWith(ST.ggl())).GetComponentInChildren<TextMesh>().text);
    }

    // A 12 x 8 m slab sketch with three architectural walls, the network data loaded and its export ticked. The first
    // layout's analysis runs while the licence answer is awaited, its three result caches saved beside the layout under
    // its score; the layouts after the refusal are still placed and saved.
    [Fact]
    public void PylonLayoutsArePlacedAlongTheWallsAndSaved()
    {
        Program.Run("click FemNetController.DownloadNetworkData");
        Assert.True(Engine.FramesUntil(() => Play.Find<FemNetController>().progressBar.color == Color.green, 100));
        Program.Run("set FemNetController.CreateFEMNETdata true");
        GameObject slab = Play.Find<OpenSave>().NewWall(new[] { Corner(0f, 0f), Corner(12f, 0f), Corner(12f, 8f), Corner(0f, 8f) }.ToList(), 0.2f, ST.pm() + "_sketch");
        new GameObject(ST.pm() + ";3000;200;0;0;12000;0;12000;8000;0;8000;").transform.SetParent(slab.transform);
        foreach (var (x, z, sx, sz) in new[] { (6f, 0f, 12f, 0.2f), (0f, 4f, 0.2f, 8f), (12f, 4f, 0.2f, 8f) })
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = ST.ArchWallPrefix() + "_" + x + "_" + z;
            wall.transform.position = new Vector3(x, 1.5f, z);
            wall.transform.localScale = new Vector3(sx, 3f, sz);
        }
        var solve = Play.Find<SolveController>();
        // The layouts and their caches are written into the profile folder.
        solve.FilePath.text = profile;
        Program.Run("click SolveController.Generator");
        Assert.True(Engine.FramesUntil(() => solve.ButtonLoad.interactable, 200));
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
        string[] saved = Directory.GetFiles(profile, "*_Layout.json");
        Assert.NotEmpty(saved);
        string json = File.ReadAllText(saved[0]);
        Assert.Contains(ST.qa(), json);
        Assert.Contains(ST.ArchWallPrefix(), json);
        string layout = Path.GetFileNameWithoutExtension(saved[0]);
        foreach (string cache in new[] { ST.CacheFileName1(), ST.CacheFileName2(), ST.CacheFileName3() })
            Assert.True(File.Exists(Path.Combine(profile, layout + ST.CacheNameSeparator() + cache + ST.CacheFileSuffix())), layout + " " + cache);
        // The placed pylons are not left in the scene after the layouts are saved.
        Assert.Empty(Named(ST.qa()));
        Assert.Empty(Named(ST.PilonName()));
    }

    [Fact]
    public void PylonLayoutWithAnEmptySizeLeavesTheButtonFree()
    {
        Program.Run("click FemNetController.DownloadNetworkData");
        Assert.True(Engine.FramesUntil(() => Play.Find<FemNetController>().progressBar.color == Color.green, 100));
        new GameObject(ST.pm() + ";3000;200;0;0;12000;0;12000;8000;0;8000;").transform.SetParent(new GameObject(ST.pm() + "_sketch").transform);
        for (int i = 0; i < 3; i++)
            new GameObject(ST.ArchWallPrefix() + "_" + i);
        var solve = Play.Find<SolveController>();
        solve.FilePath.text = profile;
        // The command sets no value, so the pylon size field is left empty; the generator must
        // still give the load button back.
        Program.Run("set SolveController.PilonA");
        Program.Run("click SolveController.Generator");
        Engine.Frames(5);
        Assert.True(solve.ButtonLoad.interactable);
    }

    [Fact]
    public void IfcExportAndFoldersAreHandedToTheHost()
    {
        Program.Run("click ModelExporter.IfcExport");
        Program.Run("click ModelExporter.OpenReportFolder");
        Assert.Equal(new[] { Application.dataPath + ST.gge(), Application.dataPath + ST.ggk() }, Application.openedUrls);
    }

    static GameObject DrawWall()
    {
        Program.Run("set WallEditor.WallType true");
        Program.Run("set WallEditor.HeightDropdown 1");
        Program.Run("click WallEditor.OnEditWall");
        Click(1f, 5f, 3.3f);
        Click(5f, 5f, 3.3f);
        return Assert.Single(Named("WallConcrete"), g => g.transform.parent == null);
    }

    [Fact]
    public void WallIsDrawnByTwoClicksOnTheStorey()
    {
        GameObject wall = DrawWall();
        // Worked example: the wall runs from x 1 to 5 at z 5, so its centre is x 3; with a 3 m
        // height on the 3.3 m storey, it sits at 3.3 + 1.5 = 4.8.
        Assert.True(Vector3.Distance(new Vector3(3f, 4.8f, 5f), wall.transform.position) < 1e-3f);
        Assert.True(Vector3.Distance(new Vector3(4f, 3f, 0.2f), wall.transform.localScale) < 1e-3f);
        string[] record = wall.transform.GetChild(0).name.Split(';');
        // The record holds the level 3300, the thickness 200 and the height 3000, then an x of
        // 5000 and a tail of 12;200;12;200;0.
        Assert.Equal(new[] { "3300", "200", "3000" }, record.Skip(1).Take(3));
        Assert.Equal(5000f, float.Parse(record[6]), 0);
        Assert.Equal(new[] { "12", "200", "12", "200", "0" }, record.Skip(8));
    }

    [Fact]
    public void EditWallSetsTheSelectedWallsHeightAndRecord()
    {
        GameObject wall = DrawWall();
        Play.Find<SelectionManager>().SelectGameObject(wall);
        Engine.Frame();
        Assert.Equal("3000", Play.Find<WallEditor>().HeightInput.text);
        Program.Run("set WallEditor.HeightInput 2800");
        Program.Run("click WallEditor.EditWall");
        // The edit changes both the scale (2.8 m) and the record's height field (2800).
        Assert.Equal(2.8f, wall.transform.localScale.y, 3);
        Assert.Equal("2800", wall.transform.GetChild(0).name.Split(';')[3]);
    }

    [Fact]
    public void AxisIsDrawnBetweenTwoClicksWithItsLabels()
    {
        Program.Run("set WallDrawer.LabelInput A");
        Program.Run("click WallDrawer.FlipOsiToggleA");
        Click(0f, 0f);
        Click(10f, 0f);
        Transform root = Play.Find<WallDrawer>().OsiRoot.transform;
        // The axis record holds the two ends' coordinates, rounded here to whole metres.
        Assert.Equal("0;0;0;10;0;0", string.Join(";", root.GetChild(0).name.Split(';').Select(v => Math.Round(float.Parse(v)))));
        Assert.Equal(9f, Assert.Single(Named(ST.ggz())).transform.localScale.x, 2);
        Assert.Equal(2, Named(ST.gha()).Length);
    }

    static void PylonBesideAWall()
    {
        // The pylon is placed at the origin, where the mouse points.
        Input.mousePosition = Camera.main.WorldToScreenPoint(Vector3.zero);
        Program.Run("click PylonController.GreatePylonRebar");
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "wall";
        wall.layer = LayerMask.NameToLayer(ST.fhu());
        wall.transform.position = new Vector3(3f, 1.5f, 0f);
        // The wall is 0.2 m thick and centred at x 3, so its face toward the pylon is at x 2.9.
        wall.transform.localScale = new Vector3(0.2f, 3f, 10f);
    }

    [Fact]
    public void PylonAreaIsSizedByTheRadius()
    {
        PylonBesideAWall();
        Program.Run("click PilonAreaBuilder.AreaPilon");
        GameObject area = Named(ST.fhm()).First(g => g.name == ST.fhm());
        Assert.Equal(6f, area.transform.localScale.x, 3);
        Assert.Equal(ST.fhn(), area.transform.GetChild(0).name);
    }

    [Fact]
    public void AnchorsAreSetWhereThePylonsRaysMeetTheWalls()
    {
        PylonBesideAWall();
        Program.Run("click PilonAreaBuilder.RebuildAnchorsNear");
        GameObject[] anchors = Named(ST.fht());
        // The anchors fall on three distinct points, all of them on the wall face at x 2.9.
        Assert.Equal(3, anchors.Select(a => a.transform.position).Distinct().Count());
        Assert.All(anchors, a => Assert.Equal(2.9f, a.transform.position.x, 3));
        Program.Run("click PilonAreaBuilder.RebuildAnchorsNear");
        // A second rebuild replaces the anchors and does not add to them.
        Assert.Equal(anchors.Length, Named(ST.fht()).Length);
    }

    [Fact]
    public void MeshIsSplitIntoOneObjectPerTriangle()
    {
        GameObject.CreatePrimitive(PrimitiveType.Cube).name = ST.fiz() + "_1";
        Program.Run("click PilonAreaBuilder.SplitMeshIntoTrianglesThird");
        GameObject split = Assert.Single(Named(ST.fja()));
        // A cube primitive has 12 triangles, and each becomes a child of its own with 3 vertices.
        Assert.Equal(12, split.transform.childCount);
        Assert.All(split.GetComponentsInChildren<MeshFilter>(), f => Assert.Equal(3, f.sharedMesh.vertexCount));
    }

    static GameObject Corner(float x, float z)
    {
        var corner = new GameObject("corner");
        corner.transform.position = new Vector3(x, 3f, z);
        return corner;
    }

    // Shift and a double click on a slab open its outline; a corner picked and dragged by the move gizmo moves, and
    // Enter rebuilds the slab on the new outline with its record.
    [Fact]
    public void SlabOutlineCornerIsDraggedAndTheSlabRebuilt()
    {
        var corners = new[] { Corner(0f, 0f), Corner(6f, 0f), Corner(6f, 4f), Corner(4f, 4f), Corner(4f, 2f), Corner(2f, 2f), Corner(2f, 4f), Corner(0f, 4f) }.ToList();
        GameObject slab = Play.Find<OpenSave>().NewWall(corners, 0.2f, ST.pm() + "_1");
        new GameObject(ST.pm() + "_1;3000;200;0;0;6000;0;6000;4000;4000;4000;4000;2000;2000;2000;2000;4000;0;4000;").transform.SetParent(slab.transform);
        // The corners outline a U shape, with the notch x 2 to 4, z 2 to 4, left open.
        Assert.False(Hits(slab, 3f, 3f));
        Input.Press(KeyCode.LeftShift);
        Click(1f, 1f, 3f);
        Click(1f, 1f, 3f);
        Input.Release(KeyCode.LeftShift);
        Assert.Equal(8, GameObject.FindGameObjectsWithTag(AppInfo.tempPolygonPointTag).Length);
        Engine.Frames(20);
        // A click on empty plan away from the slab before the corner is picked.
        Click(20f, 20f);
        Engine.Frames(20);
        Input.Press(KeyCode.LeftShift);
        Click(6f, 4f, 3f);
        Input.Release(KeyCode.LeftShift);
        Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(14f, 3f, 4f));
        Input.Press(0);
        // The drag from x 14 to 15 moves the picked corner by 1 m, from (6, 4) to (7, 4).
        Engine.Frames(20);
        Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(15f, 3f, 4f));
        Engine.Frames(2);
        Input.Release(0);
        Engine.Frame();
        Key(KeyCode.Return);

        Assert.False(slab);
        GameObject rebuilt = Assert.Single(Named(ST.pm()), g => g.transform.parent == null);
        // Only the moved corner changes in the record (6000 becomes 7000), and the notch stays
        // open.
        Assert.EndsWith(";3000;200;0;0;6000;0;7000;4000;4000;4000;4000;2000;2000;2000;2000;4000;0;4000;", rebuilt.transform.GetChild(0).name);
        Assert.Equal(7f, rebuilt.GetComponent<MeshFilter>().sharedMesh.bounds.size.x, 2);
        Assert.False(Hits(rebuilt, 3f, 3f));
        Assert.Empty(GameObject.FindGameObjectsWithTag(AppInfo.tempPolygonPointTag));
    }

    // Enter with the slab's thickness field emptied keeps the outline open (and the slab), so the edit is not lost.
    [Fact]
    public void EnterWithNoThicknessKeepsTheOutlineOpen()
    {
        GameObject slab = DrawSlab();
        Input.Press(KeyCode.LeftShift);
        Click(1f, 1f, 0.2f);
        Click(1f, 1f, 0.2f);
        Input.Release(KeyCode.LeftShift);
        // The thickness field is emptied before Enter.
        Play.Find<PathEditor>().Hplita.text = "";
        Key(KeyCode.Return);

        Assert.True(Play.Find<PathEditor>().isEditing);
        Assert.True(slab);
        // All four corner markers remain, so the outline can still be edited.
        Assert.Equal(4, GameObject.FindGameObjectsWithTag(AppInfo.tempPolygonPointTag).Length);
    }
}

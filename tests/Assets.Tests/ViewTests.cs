using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's view and HUD tools, played with the Player's typed commands in the editor scene (behind the gate).
public class ViewTests
{
    /// <summary>
    /// Each test starts the editor scene directly and parks the mouse at the screen origin before
    /// any tool reads it.
    /// </summary>
    public ViewTests()
    {
        Play.NewProfile();
        Play.Start(ST.dor());
        Input.mousePosition = Vector3.zero;
    }

    static Camera Main => Camera.main;

    // A 10 x 10 m slab on the "Object" layer, its top at y = 0.
    static GameObject Slab(string name = "CombinePlane_1")
    {
        GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = name;
        slab.layer = LayerMask.NameToLayer("Object");
        // Centre y of -0.1 with height 0.2 puts the top face at y = 0, and the slab spans x and z
        // from 0 to 10.
        slab.transform.position = new Vector3(5, -0.1f, 5);
        slab.transform.localScale = new Vector3(10, 0.2f, 10);
        // DestroyImmediate removes the box collider at once, so only the mesh collider is hit.
        // RaycastHit.textureCoord, which the heat-map probe needs, is filled only for a
        // MeshCollider.
        Object.DestroyImmediate(slab.GetComponent<BoxCollider>());
        slab.AddComponent<MeshCollider>();
        return slab;
    }

    static void LookDownAt(Vector3 point)
    {
        // Pitching 90° about X looks straight down from 20 m, with +Z toward the top of the
        // screen.
        Main.transform.position = point + Vector3.up * 20f;
        Main.transform.rotation = Quaternion.Euler(90, 0, 0);
    }

    [Fact]
    public void OrbitCirclesTheSlabsAndLooksAtTheirCentre()
    {
        Slab();
        Program.Run("click MainCamera.StartOrbit");
        Engine.Frames(400);
        // The orbit's centre is the slab's top centre, (5, 0, 5).
        Vector3 toCentre = new Vector3(5, 0, 5) - Main.transform.position;
        Assert.True(toCentre.magnitude > 5f);
        Assert.True(Vector3.Angle(Main.transform.forward, toCentre) < 5f);
        Vector3 before = Main.transform.position;
        Engine.Frames(60);
        Assert.True(Vector3.Distance(before, Main.transform.position) > 0.5f);
    }

    [Fact]
    public void OrthoToggleAndWheelZoom()
    {
        Program.Run("set MainCamera.Orto true");
        Assert.True(Main.orthographic);
        float size = Main.orthographicSize;
        Program.Run("wheel 10");
        // A wheel of 10 takes exactly 1 off the orthographic size. In perspective the same wheel
        // must leave the position unchanged.
        Assert.Equal(size - 1f, Main.orthographicSize, 3);
        Program.Run("set MainCamera.Orto false");
        // The switch back to perspective only shows after a frame.
        Program.Run("frames 1");
        Assert.False(Main.orthographic);
        Vector3 before = Main.transform.position;
        Program.Run("wheel 10");
        Assert.Equal(before, Main.transform.position);
    }

    [Fact]
    public void ViewCubeFaceTurnsTheCameraToThatView()
    {
        ViewController view = Play.Find<ViewController>();
        Program.Run("mouse 1824 1010");
        Program.Run("frames 2");
        // The raycast asserts that the chosen screen point really lies on a face of the view cube
        // before the click.
        Assert.True(Physics.Raycast(view.camera2.ScreenPointToRay(Input.mousePosition), out RaycastHit face, 1000, LayerMask.GetMask("MainCube")));
        Program.Run("press Mouse0");
        Program.Run("release Mouse0");
        Program.Run("frames 120");
        // Each face name maps to the Euler x and y the camera must settle on within 0.5° after 120
        // frames.
        var views = new[] { (ST.jrb(), 90f, 0f), (ST.jrc(), 0f, 0f), (ST.jrd(), 0f, 90f), (ST.jre(), 0f, 270f), (ST.jrf(), 0f, 180f) };
        var (_, x, y) = views.Single(v => v.Item1 == face.transform.name);
        Assert.True(Quaternion.Angle(Quaternion.Euler(x, y, 0), Main.transform.rotation) < 0.5f);
    }

    [Fact]
    public void FocusFramesTheRootObjectsFromAbove()
    {
        Slab();
        Program.Run("click MainCamera.FocusOnRootObjects");
        Engine.Frames(200);
        Assert.True(Vector3.Distance(new Vector3(5, 9.9f, 5), Main.transform.position) < 1e-3f);
        Assert.True(Quaternion.Angle(Quaternion.Euler(90, 0, 0), Main.transform.rotation) < 0.1f);
    }

    [Fact]
    public void DoubleMiddleClickFocuses()
    {
        Slab();
        Vector3 before = Main.transform.position;
        Program.Run("press Mouse2");
        Program.Run("release Mouse2");
        // Only the second press is made; the double click is registered without its release.
        Program.Run("press Mouse2");
        Program.Run("frames 200");
        Assert.NotEqual(before, Main.transform.position);
    }

    [Fact]
    public void WireframeOnAndOff()
    {
        Program.Run("click WireframeController.EnableWireframeA");
        Assert.True(GL.wireframe);
        Program.Run("click WireframeController.DisableWireframeA");
        Assert.False(GL.wireframe);
    }

    [Fact]
    public void CursorCoordinatesAreThePointUnderTheMouse()
    {
        Slab();
        LookDownAt(new Vector3(5, 0, 5));
        // With the camera over (5, 0, 5), the ray through the screen centre hits the slab top
        // there. The text reads x, z, y, hence 5, 5, 0.
        Program.Run("mouse 960 540");
        Program.Run("frames 1");
        float[] xzy = Play.Object("cursorPositionText").GetComponent<TMP_Text>().text.Split(", ").Select(float.Parse).ToArray();
        Assert.Equal(new[] { 5f, 5f, 0f }, xzy.Select(v => (float)System.Math.Round(v, 3)));
    }

    [Fact]
    public void HeatMapProbeReadsTheValueOfTheColourUnderTheMouse()
    {
        GameObject map = Slab("0;190");
        var texture = new Texture2D(2, 2);
        // A uniform texture makes the probe read the same colour wherever the ray hits the slab.
        texture.SetPixels(Enumerable.Repeat(new Color(0.0f, 1.0f, 0.5f), 4).ToArray());
        texture.Apply();
        map.GetComponent<Renderer>().material.mainTexture = texture;
        LookDownAt(new Vector3(5, 0, 5));
        Program.Run("mouse 960 540");
        Program.Run("frames 1");
        Assert.Equal("높이 : 70fff", Play.Find<HeatmapInspector>().infoText.text);
        // Off the slab, nothing is hit and the text must be emptied.
        Program.Run("mouse 0 0");
        Program.Run("frames 1");
        Assert.Equal("", Play.Find<HeatmapInspector>().infoText.text);
    }

    [Fact]
    public void TooltipShowsAfterItsDelayAndHidesOnLeave()
    {
        Program.Run("hover HelpButton");
        Assert.False(Play.Object("tooltip").activeSelf);
        Program.Run("frames 90");
        Assert.True(Play.Object("tooltip").activeSelf);
        Assert.Equal("Help", Play.Object("tooltip").GetComponentInChildren<TMP_Text>().text);
        Program.Run("hover none");
        Assert.False(Play.Object("tooltip").activeSelf);
    }

    [Fact]
    public void ClickingAPartDestroysItsGroup()
    {
        GameObject group = new GameObject("Group");
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        part.transform.SetParent(group.transform, false);
        part.AddComponent<DestroyOnClick>();
        LookDownAt(Vector3.zero);
        Program.Run("mouse 960 540");
        Program.Run("press Mouse0");
        // Unity objects compare false once destroyed. The press alone destroys the group without a
        // release.
        Assert.False(group);
    }

    [Fact]
    public void GraphicsHelpersStartOnTheirUnsupportedBranch()
    {
        Assert.Contains("slInit result eErrorFeatureNotSupported", Play.Log);
        Assert.Contains(Play.Log, l => l.StartsWith("Error: [SL] SL initialization failed: 1"));
    }

    [Fact]
    public void ShiftClickSelectsAPylonAndDeleteRemovesIt()
    {
        GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pylon.name = ST.qa() + "_1";
        pylon.layer = LayerMask.NameToLayer(ST.ghg());
        LookDownAt(new Vector3(8, 0, 0));
        Vector3 at = Main.WorldToScreenPoint(new Vector3(0, 0.5f, 0));
        Program.Run("mouse " + (int)at.x + " " + (int)at.y);
        Program.Run("press LeftShift");
        Program.Run("press Mouse0");
        Program.Run("release Mouse0");
        Program.Run("release LeftShift");
        Assert.Equal(new[] { pylon }, Play.Find<SelectionManager>().ChoiseObject);
        Program.Run("mouse 100 100");
        Program.Run("press Delete");
        // Destroy takes effect at the end of the frame, so frames pass before the check.
        Program.Run("frames 2");
        Assert.False(pylon);
    }

    [Fact]
    public void CtrlBoxRemovesThePylonsInItFromTheSelection()
    {
        GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pylon.name = ST.qa() + "_1";
        pylon.layer = LayerMask.NameToLayer(ST.ghg());
        LookDownAt(new Vector3(8, 0, 0));
        // The control-drag box runs from (-2, -2) to (2, 2) on the ground, which encloses the
        // pylon at the origin.
        Vector3 at = Main.WorldToScreenPoint(new Vector3(0, 0.5f, 0)), from = Main.WorldToScreenPoint(new Vector3(-2, 0, -2)), to = Main.WorldToScreenPoint(new Vector3(2, 0, 2));
        Program.Run("mouse " + (int)at.x + " " + (int)at.y);
        Program.Run("press LeftShift");
        Program.Run("press Mouse0");
        Program.Run("release Mouse0");
        Program.Run("release LeftShift");
        Assert.Equal(new[] { pylon }, Play.Find<SelectionManager>().ChoiseObject);
        Program.Run("mouse " + (int)from.x + " " + (int)from.y);
        Program.Run("press LeftControl");
        Program.Run("press Mouse0");
        Program.Run("mouse " + (int)to.x + " " + (int)to.y);
        Program.Run("release Mouse0");
        Program.Run("release LeftControl");
        Assert.Empty(Play.Find<SelectionManager>().ChoiseObject);
    }

    [Fact]
    public void GizmoDragAlongXMovesTheWallAndTheSlabWithTheirRecords()
    {
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Wallarch_1";
        wall.layer = LayerMask.NameToLayer(ST.ghg());
        wall.transform.position = new Vector3(0, 0.5f, 0);
        // This child name is the wall's record. Field 4 starts at 0 and field 6 at 4000 (mm); a 3
        // m move along X makes them about 3000 and 7000.
        new GameObject("Wallarch_1;0;3000;200;0;0;4000;0;0;0;0;0;0").transform.SetParent(wall.transform, false);
        var corners = new[] { (-2, -2), (2, -2), (2, 2), (-2, 2) }.Select(c => new GameObject { transform = { position = new Vector3(c.Item1, 0, c.Item2) } }).ToList();
        GameObject slab = Play.Find<OpenSave>().NewWall(corners, 0.2f, ST.pm() + "_1");
        // This is the slab's record. Field 3 is -2000 mm, and after the move it becomes about
        // 1000.
        new GameObject(ST.pm() + "_1;0;200;-2000;-2000;2000;-2000;2000;2000;-2000;2000;").transform.SetParent(slab.transform);
        LookDownAt(new Vector3(8, 0, 0));
        Program.Run("press LeftShift");
        // Holding shift, the wall top and then a point on the slab are clicked, so both are
        // selected before the drag.
        foreach (Vector3 point in new[] { new Vector3(0, 1, 0), new Vector3(1.5f, 0, 1.5f) })
        {
            Vector3 at = Main.WorldToScreenPoint(point);
            Program.Run("mouse " + (int)at.x + " " + (int)at.y);
            Program.Run("press Mouse0");
            Program.Run("release Mouse0");
            Program.Run("frames 20");
        }
        Program.Run("release LeftShift");
        // The drag from x = 6 to x = 9 is a 3 m move along X.
        Vector3 from = Main.WorldToScreenPoint(new Vector3(6, 1, 0)), to = Main.WorldToScreenPoint(new Vector3(9, 1, 0));
        Program.Run("mouse " + (int)from.x + " " + (int)from.y);
        Program.Run("press Mouse0");
        Program.Run("frames 20");
        Program.Run("mouse " + (int)to.x + " " + (int)to.y);
        Program.Run("frames 2");
        Program.Run("release Mouse0");
        Assert.InRange(wall.transform.position.x, 2.8f, 3.2f);
        string[] record = wall.transform.GetChild(0).name.Split(';');
        Assert.StartsWith("Wallarch_", record[0]);
        Assert.InRange(float.Parse(record[4]), 2800f, 3200f);
        Assert.InRange(float.Parse(record[6]), 6800f, 7200f);
        // the slab is rebuilt where it was moved, with its record
        Assert.False(slab);
        GameObject moved = Engine.RootObjects.Single(g => g.name.StartsWith(ST.pm()));
        string[] outline = moved.transform.GetChild(0).name.Split(';');
        Assert.Equal(moved.name, outline[0]);
        Assert.InRange(float.Parse(outline[3]), 800f, 1200f);
        Assert.InRange(moved.GetComponent<MeshFilter>().sharedMesh.bounds.center.x, 2.8f, 3.2f);
        Program.Run("click MaterialEstimator.CalculateModel"); // the estimate computes on it
        // The rebuilt 4 × 4 m slab, 0.2 m thick, holds 3.2 m³.
        Assert.Equal("3.2", Play.Find<MaterialEstimator>().VbetonaPlit.text);
    }
}

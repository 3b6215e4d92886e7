using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's DXF jobs, begun behind the licence gate as RunBIM would open the scene.
public class DxfTests
{
    readonly string profile = Play.NewProfile();

    public DxfTests()
    {
        Play.Start(ST.dor());
    }

    static string Info() => Play.Find<DxfExporter>().InfoPanel.GetComponentInChildren<TMP_Text>(true).text;

    static GameObject Box(string name, Transform parent, Vector3 position, Vector3 scale)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = position;
        box.transform.localScale = scale;
        return box;
    }

    // An AutoCAD 2000 drawing in mm: a 6 x 4 m room, a column, a label, and a line in paper space.
    static string Drawing(string version = "AC1015") => string.Join("\n", new[]
    {
        "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", version, "9", "$DWGCODEPAGE", "3", "ANSI_1251", "0", "ENDSEC",
        "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER", "0", "LAYER", "2", "Walls", "70", "0", "62", "1", "0", "ENDTAB", "0", "ENDSEC",
        "0", "SECTION", "2", "ENTITIES",
        "0", "LINE", "8", "Walls", "10", "1000", "20", "2000", "30", "0", "11", "7000", "21", "2000", "31", "0",
        "0", "LINE", "8", "Walls", "10", "7000", "20", "2000", "30", "0", "11", "7000", "21", "6000", "31", "0",
        "0", "LINE", "8", "Walls", "10", "7000", "20", "6000", "30", "0", "11", "1000", "21", "6000", "31", "0",
        "0", "CIRCLE", "8", "Columns", "10", "4000", "20", "4000", "30", "0", "40", "200",
        "0", "TEXT", "8", "Text", "10", "2000", "20", "3000", "30", "0", "40", "250", "1", "\\U+041A1", "50", "90",
        "0", "TEXT", "8", "Text", "10", "5000", "20", "3000", "30", "0", "40", "250", "1", "Стена", "72", "1", "11", "5500", "21", "3500", "31", "0",
        "0", "LINE", "67", "1", "8", "0", "10", "0", "20", "0", "30", "0", "11", "99000", "21", "0", "31", "0",
        "0", "ENDSEC", "0", "EOF", ""
    });

    // A drawing with no lines: one column (a circle of r = 200 mm at 4, 4 m).
    static string Column() => string.Join("\n", "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1015", "0", "ENDSEC",
        "0", "SECTION", "2", "ENTITIES", "0", "CIRCLE", "8", "Columns", "10", "4000", "20", "4000", "30", "0", "40", "200", "0", "ENDSEC", "0", "EOF", "");

    // Drawings of AutoCAD 2000 are written in the code page their header names.
    static void Write(string file, string version = "AC1015")
    {
        // Code page 1251 is not built into .NET Core; without registering the provider,
        // GetEncoding(1251) throws.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The file is written in the code page its header names in $DWGCODEPAGE, so the Cyrillic
        // label reads back as the same text.
        File.WriteAllText(file, Drawing(version), System.Text.Encoding.GetEncoding(1251));
    }

    [Fact]
    public void ImportBuildsOneLineMeshAtTheChosenLevelAndDeleteRemovesIt()
    {
        string file = Path.Combine(profile, "plan.dxf");
        Write(file);
        // The importer takes its path from this variable where a file dialog would be; null means
        // no file was chosen.
        Environment.SetEnvironmentVariable("FEMNET_OPEN_FILE", file);
        Program.Run("set DxfImporter.ScaleDropdown 1");
        Program.Run("click DxfImporter.DXFimport");
        Program.Run("frames 1");

        GameObject plan = GameObject.Find(ST.gbq());
        Vector3[] vertices = plan.GetComponent<MeshFilter>().sharedMesh.vertices;
        // Three model-space lines at 24 vertices each. The fourth LINE carries group 67 = 1 (paper
        // space) and must add none.
        Assert.Equal(3 * 24, vertices.Length);
        Assert.Equal(17, plan.layer);
        Assert.Equal(3.3f, vertices.Average(v => plan.transform.TransformPoint(v).y), 3);
        // The room runs from x = 1000 to 7000 mm, a 6 m span, which the mesh must reproduce as 100
        // to 106.
        Assert.Equal(100f, vertices.Min(v => v.x), 2);
        Assert.Equal(106f, vertices.Max(v => v.x), 2);
        Assert.Equal(103f, vertices.Max(v => v.z), 2);
        Assert.Single(Engine.RootObjects, g => g.name == ST.gbq());

        Program.Run("click DxfImporter.DeleteDXF");
        // Destroy takes effect at the end of the frame; without this frame, Find would still
        // return the plan.
        Program.Run("frames 1");
        Assert.Null(GameObject.Find(ST.gbq()));

        // a drawing without lines gives an empty line mesh
        File.WriteAllText(file, Column());
        // Importing again after the delete must build a new plan object. When there are no lines,
        // that object holds an empty mesh rather than being absent.
        Program.Run("click DxfImporter.DXFimport");
        Assert.Empty(GameObject.Find(ST.gbq()).GetComponent<MeshFilter>().sharedMesh.vertices);
    }

    [Fact]
    public void ImportSaysWhenNoFileIsChosenOrItIsMissingAndRefusesOldOrBinaryDrawings()
    {
        TMP_Text info = Play.Find<DxfImporter>().InfoPanel.GetComponentInChildren<TMP_Text>(true);
        Environment.SetEnvironmentVariable("FEMNET_OPEN_FILE", null);
        Program.Run("click DxfImporter.DXFimport");
        Assert.Equal(ST.gca(), info.text);
        Environment.SetEnvironmentVariable("FEMNET_OPEN_FILE", Path.Combine(profile, "none.dxf"));
        Program.Run("click DxfImporter.DXFimport");
        Assert.Equal(ST.gby(), info.text);

        string file = Path.Combine(profile, "old.dxf");
        Environment.SetEnvironmentVariable("FEMNET_OPEN_FILE", file);
        // AC1009 is older than the AutoCAD 2000 format, and the refusal must name AC1015.
        Write(file, "AC1009");
        Assert.Contains("AC1015", Assert.ThrowsAny<Exception>(() => Program.Run("click DxfImporter.DXFimport")).Message);
        // This is the fixed sentinel that opens a binary DXF; the importer must refuse it by name
        // rather than parse it as text.
        File.WriteAllText(file, "AutoCAD Binary DXF\r\n\u001a\0");
        Assert.Contains("binary", Assert.ThrowsAny<Exception>(() => Program.Run("click DxfImporter.DXFimport")).Message);
        // Neither refused file may leave a plan object behind.
        Assert.Null(GameObject.Find(ST.gbq()));

        // in the language chosen on the menu
        Play.Start(ST.dpf());
        Play.Find<LanguageController>().Langvich.value = 1;
        Play.Start(ST.dor());
        Environment.SetEnvironmentVariable("FEMNET_OPEN_FILE", null);
        Program.Run("click DxfImporter.DXFimport");
        Assert.Equal(ST.gcb(), Play.Find<DxfImporter>().InfoPanel.GetComponentInChildren<TMP_Text>(true).text);
    }

    [Fact]
    public void BoundingBoxExportWritesSixFacesAColouredLayerForEachPart()
    {
        GameObject building = new GameObject(ST.dr() + "20260101");
        Box("14", building.transform, new Vector3(1, 1.5f, 2), new Vector3(2, 3, 4));
        Box(ST.cs(), building.transform, Vector3.zero, Vector3.one);
        Program.Run("set DxfExporter.NameSaveFile plan");
        Program.Run("click DxfExporter.ExportDxfBatch");

        string file = Path.Combine(profile, ST.eng(), ST.egv(), "plan" + ST.bo());
        string[] lines = File.ReadAllLines(file).Select(l => l.Trim()).ToArray();
        // There are six faces in all, so only one of the two boxes is written.
        Assert.Equal(6, lines.Count(l => l == "3DFACE"));
        // Finds the layer record named "14": i is the name's group code and i + 1 its value.
        // Starting at 1 and stopping at Length - 2 keeps i - 1 and i + 1 in range.
        int layer = Enumerable.Range(1, lines.Length - 2).First(i => lines[i - 1] == "AcDbLayerTableRecord" && lines[i + 1] == "14") + 1;
        // After the name come flags 70 = 0, colour index 62 = 30, and true colour 420 packed as R
        // << 16 | G << 8 | B: 255, 127, 39 gives 16744231.
        Assert.Equal(new[] { "14", "70", "0", "62", "30", "420", (255 << 16 | 127 << 8 | 39).ToString() }, lines.Skip(layer).Take(7));
        // The first box is centred at 2 with scale 4, so it spans 0 to 4 and a 4.0 coordinate must
        // appear.
        Assert.Contains("4.0", lines);
        Assert.Equal(netDxf.DxfVersion.AutoCad2000, netDxf.DxfDocument.CheckDxfFileVersion(file, out bool binary));
        Assert.Equal(ST.gcl() + profile + ST.gcm(), Info());
    }

    [Fact]
    public void MeshExportWritesThePylonAsAPolyfaceMeshOrSaysNothingIsSelected()
    {
        Program.Run("click DxfExporter.GeometryToDXF");
        // With no pylon in the scene, the export only reports.
        Assert.Equal(ST.gcg(), Info());

        GameObject pylon = new GameObject(ST.qa() + "_20260101");
        Box("body", pylon.transform, new Vector3(0, 1.5f, 0), new Vector3(0.4f, 3, 0.4f));
        // This object stands apart from the pylon, with every vertex coloured red.
        Mesh heatmap = Box(ST.geb(), null, Vector3.zero, Vector3.one).GetComponent<MeshFilter>().sharedMesh;
        heatmap.colors = Enumerable.Repeat(new Color(1, 0, 0), heatmap.vertexCount).ToArray();
        Program.Run("set DxfExporter.NameSaveFile tower");
        Program.Run("click DxfExporter.GeometryToDXF");
        // The export runs over several frames; the progress and background checks below hold only
        // after these.
        Program.Run("frames 3");

        string[] lines = File.ReadAllLines(Path.Combine(profile, ST.eng(), ST.egv(), "tower" + ST.bo())).Select(l => l.Trim()).ToArray();
        int mesh = Array.IndexOf(lines, "AcDbPolyFaceMesh");
        // Nine lines past the subclass marker: flag 70 = 64 marks a polyface mesh, 71 = 36
        // vertices (12 triangles × 3 corners), and 72 = 12 faces.
        Assert.Equal(new[] { "70", "64", "71", "36", "72", "12" }, lines.Skip(mesh + 9).Take(6));
        // These are the 36 vertices of the mesh checked above plus 12 triangles × 3 more.
        Assert.Equal(36 + 12 * 3, lines.Count(l => l == "AcDbPolyFaceMeshVertex"));
        int red = Array.IndexOf(lines, ST.gec(), mesh);
        // The red layer has colour index 1 and true colour 255 << 16 = 16711680.
        Assert.Equal(new[] { ST.gec(), "62", "1", "420", (255 << 16).ToString() }, lines.Skip(red).Take(5));
        // When the export finishes, progress ends at 1 and the background panel is hidden again.
        Assert.Equal(1f, Play.Find<DxfExporter>().ProgressSlider.HighValue);
        Assert.False(Play.Find<DxfExporter>().SolverFon.activeSelf);
        Assert.Equal(ST.gcl() + profile + ST.gcm(), Info());
    }

    [Fact]
    public void LayoutImportDrawsTheDrawingAndItsSaveReadsBackTheSameCirclesAndTexts()
    {
        Directory.CreateDirectory(Path.Combine(profile, "ProjectsDXF"));
        Write(Path.Combine(profile, "ProjectsDXF", "room.dxf"));
        Program.Run("set DxfLayoutExporter.DXFnameFile room");
        Program.Run("click DxfLayoutExporter.ImportDxfToScene");

        LineRenderer[] lines = Engine.RootObjects.Where(g => g.name == "NewObject").Select(g => g.GetComponent<LineRenderer>()).ToArray();
        // Three LINEs of two points each, then the circle as 361 points. The paper-space line is
        // not drawn.
        Assert.Equal(new[] { 2, 2, 2, 361 }, lines.Select(l => l.positionCount));
        Assert.Equal(173f, lines.Take(3).Min(l => l.GetPosition(0).x), 3);
        Assert.Equal(263f, lines.Take(3).Min(l => l.GetPosition(0).z), 3);
        TextMesh[] labels = Engine.RootObjects.Where(g => g.name == "NewText_").Select(g => g.GetComponent<TextMesh>()).ToArray();
        // The second text has horizontal justification (72 = 1), so it is placed by its alignment
        // point 5500, 3500. That puts it 3.5 m right of the first text at 2000, and 0.5 m further
        // along the other axis once saved.
        Assert.Equal(new[] { ("К1", 250, 174f), ("Стена", 250, 177.5f) }, labels.Select(l => (l.text, l.fontSize, l.transform.position.x)));

        // Added by hand: the save writes a NewCircle_ object as a circle at its x and z, and a
        // NewMesh_ object as a face.
        new GameObject("NewCircle_1").transform.position = new Vector3(175, 0, 264);
        Box("NewMesh_1", null, Vector3.zero, Vector3.one);
        Program.Run("set SaveText.text room-out");
        Program.Run("click DxfLayoutExporter.SaveSceneGeometryDxf");
        // The save goes to the profile's DXF folder under the name in SaveText.
        string file = Path.Combine(profile, "DXF", "room-out.dxf");
        netDxf.DxfDocument saved = netDxf.DxfDocument.Load(file);
        netDxf.Entities.Circle circle = Assert.Single(saved.Circles);
        // Scene x and z become DXF X and Y. The radius, layer name and colour index 5 are set by
        // the save.
        Assert.Equal((175.0, 264.0, 0.2, "Object - PilonsPoint", (short)5), (circle.Center.X, circle.Center.Y, circle.Radius, circle.Layer.Name, circle.Layer.Color.Index));
        Assert.Equal(new[] { ("К1", 174.0, 264.0), ("Стена", 177.5, 264.5) }, saved.Texts.Select(t => (t.Value, Math.Round(t.Position.X, 3), Math.Round(t.Position.Y, 3))));
        string[] written = File.ReadAllLines(file).Select(l => l.Trim()).ToArray();
        // The three lines and the imported circle go out as 3D polylines.
        Assert.Equal(4, written.Count(l => l == "AcDb3dPolyline"));
        Assert.Single(written, l => l == "AcDbFace");
        Assert.Contains("Objects0", written);
    }

    [Fact]
    public void LayoutOfAColumnOnlyIsDrawnAndItsCircleSavedWholeAtItsPlace()
    {
        Directory.CreateDirectory(Path.Combine(profile, "ProjectsDXF"));
        File.WriteAllText(Path.Combine(profile, "ProjectsDXF", "column.dxf"), Column());
        Program.Run("set DxfLayoutExporter.DXFnameFile column");
        Program.Run("click DxfLayoutExporter.ImportDxfToScene");
        Program.Run("set SaveText.text column-out");
        Program.Run("click DxfLayoutExporter.SaveSceneGeometryDxf");
        string[] written = File.ReadAllLines(Path.Combine(profile, "DXF", "column-out.dxf")).Select(l => l.Trim()).ToArray();
        int[] vertices = Enumerable.Range(0, written.Length).Where(i => written[i] == "AcDb3dPolylineVertex").ToArray();
        // The imported circle comes back as a 361-point polyline, not as a circle entity.
        Assert.Equal(361, vertices.Length);
        // X sits two lines after the vertex marker (group 10, then its value) and is parsed with
        // the invariant culture. 177.2 is the far edge, r = 200 mm beyond the centre.
        Assert.Equal(177.2, vertices.Max(i => double.Parse(written[i + 2], System.Globalization.CultureInfo.InvariantCulture)), 3);
    }

    [Fact]
    public void FaceGroupAndAiExportsWriteEachBoxOnItsWorkLayerWithItsLabel()
    {
        GameObject floor = new GameObject("workFloor");
        Box("14", floor.transform, new Vector3(2, 0.5f, 3), new Vector3(4, 1, 6));
        // The one label under the floor must go out as the file's only text.
        new GameObject("TextGenerator1").AddComponent<TextMesh>().text = "Kitchen";
        GameObject.Find("TextGenerator1").transform.SetParent(floor.transform, false);
        Program.Run("set DxfLayoutExporter.Export floor");
        Program.Run("click DxfLayoutExporter.ExportFaceGroupsWithTextDxf");
        string[] written = File.ReadAllLines(Path.Combine(profile, "DXF", "floor.dxf")).Select(l => l.Trim()).ToArray();
        // Six faces for the one box.
        Assert.Equal(6, written.Count(l => l == "AcDbFace"));
        Assert.Contains(Play.Find<DxfLayoutExporter>().GetColorLayer("14").Name, written);
        Assert.Equal("Kitchen", Assert.Single(netDxf.DxfDocument.Load(Path.Combine(profile, "DXF", "floor.dxf")).Texts).Value);

        // The AI export is run on the same floor under this name.
        floor.name = ST.dr() + "1";
        Program.Run("set DxfLayoutExporter.AIexport tower");
        Program.Run("click DxfLayoutExporter.ExportAiGeometryDxf");
        Assert.Equal(6, File.ReadAllLines(profile + ST.dq() + "tower_AI.dxf").Count(l => l.Trim() == "AcDbFace"));
    }
}

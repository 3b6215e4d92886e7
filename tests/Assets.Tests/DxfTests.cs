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
        Assert.Equal(6, lines.Count(l => l == "3DFACE"));
        int layer = Enumerable.Range(1, lines.Length - 2).First(i => lines[i - 1] == "AcDbLayerTableRecord" && lines[i + 1] == "14") + 1;
        Assert.Equal(new[] { "14", "70", "0", "62", "30", "420", (255 << 16 | 127 << 8 | 39).ToString() }, lines.Skip(layer).Take(7));
        Assert.Contains("4.0", lines);
        Assert.Equal(netDxf.DxfVersion.AutoCad2000, netDxf.DxfDocument.CheckDxfFileVersion(file, out bool binary));
        Assert.Equal(ST.gcl() + profile + ST.gcm(), Info());
    }

    [Fact]
    public void MeshExportWritesThePylonAsAPolyfaceMeshOrSaysNothingIsSelected()
    {
        Program.Run("click DxfExporter.GeometryToDXF");
        Assert.Equal(ST.gcg(), Info());

        GameObject pylon = new GameObject(ST.qa() + "_20260101");
        Box("body", pylon.transform, new Vector3(0, 1.5f, 0), new Vector3(0.4f, 3, 0.4f));
        Program.Run("set DxfExporter.NameSaveFile tower");
        Program.Run("click DxfExporter.GeometryToDXF");
        Program.Run("frames 3");

        string[] lines = File.ReadAllLines(Path.Combine(profile, ST.eng(), ST.egv(), "tower" + ST.bo())).Select(l => l.Trim()).ToArray();
        int mesh = Array.IndexOf(lines, "AcDbPolyFaceMesh");
        Assert.Equal(new[] { "70", "64", "71", "36", "72", "12" }, lines.Skip(mesh + 9).Take(6));
        Assert.Equal(36, lines.Count(l => l == "AcDbPolyFaceMeshVertex"));
        Assert.Equal(1f, Play.Find<DxfExporter>().ProgressSlider.HighValue);
        Assert.False(Play.Find<DxfExporter>().SolverFon.activeSelf);
        Assert.Equal(ST.gcl() + profile + ST.gcm(), Info());
    }
}

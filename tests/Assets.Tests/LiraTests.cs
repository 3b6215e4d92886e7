using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's LIRA jobs on the hand-written tables in Data/lira (a 6 x 4 m slab of 1 m plates), begun behind the
// licence gate as RunBIM would open the scene.
public class LiraTests
{
    readonly string profile = Play.NewProfile();
    static readonly string Data = Path.Combine(FindUp("tests"), "Assets.Tests", "Data", "lira");

    static string FindUp(string name)
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, name))) return Path.Combine(d.FullName, name);
        throw new DirectoryNotFoundException(name);
    }

    public LiraTests()
    {
        Play.Start(ST.dor());
    }

    static LiraTableImporter Lira => Play.Find<LiraTableImporter>();
    static string Info() => Lira.SelectedZoneInfoText.text;

    static void Import()
    {
        foreach (var (field, file) in new[] { ("NodesPath", "nodes.csv"), ("ElementsPath", "elements.csv"), ("RebarPath", "rebar.csv") })
            Program.Run("set LiraTableImporter." + field + " " + Path.Combine(Data, file));
        Program.Run("click LiraTableImporter.ImportTables");
    }

    [Fact]
    public void ImportBuildsTheGridTheBoxDiagramsAndTheZones()
    {
        Import();
        Assert.Equal(new[] { 24, 16 }, new[] { Lira.GridX.Length, Lira.GridZ.Length });
        Assert.Equal(6.5, Lira.GridAsxBot[4, 6]);
        Assert.Equal("As1_ReinforcementBoxes", Lira.As1.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("2-6.5", Lira.As1.transform.GetChild(0).name);
        Assert.Equal("6.5 | Ø12/150", Play.Object("BottomX-1").GetComponent<ZoneView>().Label.text);
    }
}

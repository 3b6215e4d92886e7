using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's pylon jobs, begun behind the licence gate as RunBIM would open the scene.
public class PylonTests
{
    readonly string profile = Play.NewProfile();

    public PylonTests()
    {
        Play.Start(ST.dor());
    }

    static PylonController Pylon => Play.Find<PylonController>();
    static string Info() => Pylon.InfoPanel.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void StartUpReadsTheLanguageTheMenuSaved()
    {
        Play.Start(ST.dpf());
        Program.Run("set LanguageController.Langvich 1");
        Play.Start(ST.dor());
        Program.Run("click PylonController.SaveDesignReport");

        Assert.Equal(ST.hah(), Info());
        Assert.False(Pylon.SolverFon.activeSelf);
    }

    static GameObject[] Pylons() => Engine.RootObjects.Where(g => g.name.StartsWith(ST.qa())).ToArray();
    static string Record(GameObject pylon) => pylon.transform.GetChild(1).name.Substring(pylon.name.Length);

    // The mouse over a point of the ground, as the scene's camera sees it.
    static void Mouse(float x, float z, string click = "")
    {
        Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(x, 0f, z));
        Program.Run(FormattableString.Invariant($"mouse {p.x} {p.y} {click}"));
    }

    static GameObject Place(float x)
    {
        Mouse(x, 2f);
        Program.Run("click PylonController.GreatePylonRebar");
        return Pylons().Single(p => p.name == Pylon.namePylon.GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void PlacingBuildsThePylonWithItsRecordAtTheMouse()
    {
        GameObject pylon = Place(0f);

        Assert.Equal(";0;2000;0;400;400;3000;30;0;3;16;8;200;2000", Record(pylon));
        Assert.Equal(14, pylon.layer);
        Assert.True(pylon.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.vertexCount > 24);
    }

    [Fact]
    public void ClickingAPylonFillsTheFieldsFromItsRecord()
    {
        GameObject first = Place(0f);
        Program.Run("set PylonController.widthPilon 600");
        Program.Run("set PylonController.NormalForceInput 1500");
        Place(6f);

        Mouse(0f, 2f, "click");

        Assert.Equal(first.name, Pylon.namePylon.GetComponent<TMP_Text>().text);
        Assert.Equal("400", Pylon.widthPilon.text);
        Assert.Equal("2000", Pylon.NormalForceInput.text);
    }

    [Fact]
    public void RebuildingReplacesTheSelectedPylonInPlace()
    {
        GameObject old = Place(6f);
        Program.Run("set PylonController.widthPilon 600");
        Program.Run("click PylonController.ApplyPylonParameters");
        Program.Run("frames 10");

        GameObject rebuilt = Pylons().Single();
        Assert.NotEqual(old.name, rebuilt.name);
        Assert.Equal(";6000;2000;0;600;400;3000;30;0;3;16;8;200;2000", Record(rebuilt));
    }

    // 400 x 400, B25 (Rb 14.5 MPa), 2 x 3 bars of 16 mm A500 (Rsc limited to 400 MPa): N ult = 14500 x 0.16 + 400000 x
    // 0.0012064 = 2803 kN, so 2000 kN uses 0.714 of it; reinforcement 0.0012064 / 0.16 = 0.75 %.
    [Fact]
    public void SectionCheckShowsTheUtilisations()
    {
        Place(0f);
        Program.Run("click PylonController.CalculatePylon");

        string[] lines = Info().Split('\n');
        Assert.Equal(ST.hbl() + "0.714", lines[0]);
        Assert.Equal(ST.hbo().Trim('\n') + "0.75", lines[3]);
        Assert.Equal(6, lines.Length);
    }
}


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
}

using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The editor's slab-analysis tools (FemMeshController), begun behind the licence gate as the menu opens the editor.
public class FemMeshTests
{
    public FemMeshTests()
    {
        Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
    }

    static string Info() => Play.Object("InfoPanel").GetComponentInChildren<TMP_Text>(true).text;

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
}

using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The slab and building panel (BuildingCalculator) and the training-sample tool (GeometryBuilder) in the editor scene,
// begun behind the licence gate as RunBIM opens it, played with the Player's typed commands.
public class BuildingTests
{
    readonly BuildingCalculator calc;

    public BuildingTests()
    {
        Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dor());
        calc = Play.Find<BuildingCalculator>();
    }

    static string PanelText(GameObject panel) => panel.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void CalculateWithNoSlabAsksForOne()
    {
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(calc.InfoPanel.activeSelf);
        Assert.Equal(ST.hvf(), PanelText(calc.InfoPanel));
        Assert.False(calc.SolverFon.activeSelf);
    }
}

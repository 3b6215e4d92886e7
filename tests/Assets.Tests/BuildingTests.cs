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

    // A 6 x 6 m slab 200 mm thick with its contour record, and pylons under it, as the modelling tools leave them.
    static GameObject Slab()
    {
        GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        slab.name = ST.pm() + "01_01_2026_10_00" + "17";
        slab.transform.position = new Vector3(3, 3, 3);
        slab.transform.localScale = new Vector3(6, 0.2f, 6);
        new GameObject(slab.name + ";200;0;0;0;6000;0;6000;6000;0;6000").transform.SetParent(slab.transform);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.transform.position = slab.transform.position;
        body.transform.localScale = slab.transform.localScale;
        body.transform.SetParent(slab.transform);
        new GameObject("Corners").transform.SetParent(slab.transform);
        return slab;
    }

    static GameObject Pylon(float x, float z)
    {
        GameObject pylon = new GameObject(ST.qa() + "01_01_2026_10_00" + (int)(x * 10 + z));
        pylon.transform.position = new Vector3(x, 1.45f, z);
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.transform.position = pylon.transform.position;
        mesh.transform.localScale = new Vector3(0.4f, 2.9f, 0.4f);
        mesh.transform.SetParent(pylon.transform);
        new GameObject(pylon.name + ";400;400;0;400;400;2900;0;12;4;12;4;30;50").transform.SetParent(pylon.transform);
        return pylon;
    }

    [Fact]
    public void CalculateSlabDrawsItsDiagramsAndPylonLoads()
    {
        Slab();
        foreach (var (x, z) in new[] { (1f, 1f), (5f, 1f), (1f, 5f), (5f, 5f) })
            Pylon(x, z);
        Program.Run("click BuildingCalculator.PreProcessor");
        Assert.True(calc.SolverFon.activeSelf);
        Assert.True(Engine.FramesUntil(() => !calc.SolverFon.activeSelf, 3000));

        Assert.True(calc.displasment.activeSelf);
        string[] range = calc.displasment.transform.GetChild(1).name.Split(';');
        Assert.True(float.Parse(range[0], System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.Equal(range[0], calc.ResultLabel20.text.Replace(',', '.'));
        Assert.Equal(169, calc.displasment.transform.GetChild(0).childCount);
        float[] loads = calc.LoadPylon1stFloor.transform.Cast<Transform>().Select(t => float.Parse(t.name)).ToArray();
        Assert.Equal(4, loads.Length);
        Assert.Equal(36 * (0.2 * 1.2 + 0.5 * 1.1 + 2.5 * 0.2), loads.Sum(), 1);
        Assert.True(calc.MomentXDiagram.transform.GetChild(0).childCount > 0);
        Assert.True(calc.Axverh.transform.GetChild(0).childCount > 0);
    }
}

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
    readonly string profile = Play.NewProfile();

    public ModellingTests()
    {
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dpf());
        Play.Start(ST.dor());
        Camera.main.transform.position = new Vector3(0, 50, 0);
        Camera.main.transform.rotation = Quaternion.Euler(90, 0, 0);
    }

    static void Click(float x, float z, float y = 0f)
    {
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
        Assert.Single(Named("MapMesh"));
        Key(KeyCode.Return);

        GameObject slab = Assert.Single(Named("Hole_"), g => g.transform.parent == null);
        Assert.Matches(@"_0_200_0_0_6000_0_6000_4000_3000_2000_0_4000_$", slab.transform.GetChild(0).name);
        Bounds b = slab.GetComponent<MeshFilter>().sharedMesh.bounds;
        Assert.Equal(new Vector3(6f, 0.2f, 4f), b.size);
        Assert.Empty(Named("MapMesh"));
        Assert.Empty(Named("BasePoint"));
    }
}

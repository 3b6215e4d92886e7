using System;
using System.IO;
using UnityEngine;
using Xunit;
using ST = Localization.StringTable;

// The slab analysis by neural network (FemNetController) in the editor scene, begun behind the licence gate as
// RunBIM opens it; the language file is the menu's.
public class FemNetTests
{
    readonly string profile;

    public FemNetTests()
    {
        profile = Play.NewProfile();
        Environment.SetEnvironmentVariable("FEMNET_LICENSE_URL", "http://127.0.0.1:1/");
        Play.Start(ST.dpf());
        Play.Start(ST.dor());
    }

    [Fact]
    public void StartUpMakesTheModelAndNetworkFolders()
    {
        Assert.True(Directory.Exists(Path.Combine(profile, "ModelsFEM")));
        Assert.True(Directory.Exists(Path.Combine(profile, "FEMnet")));
        Assert.DoesNotContain(Play.Log, l => l.StartsWith("Exception"));
    }
}

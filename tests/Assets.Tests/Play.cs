using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the program as the Player does: a fresh profile, the scenes it registers, the frame loop.
static class Play
{
    /// <summary>
    /// Static and shared by every test class. It is cleared only in Start, and parallel runs are
    /// disabled so lines of different tests never mix.
    /// </summary>
    public static readonly List<string> Log = new List<string>();
    static Play() { Debug.Logged += Log.Add; }

    public static string NewProfile()
    {
        // A new GUID folder each call, so no test reads files another test wrote.
        string dir = Path.Combine(Path.GetTempPath(), "femnet-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("FEMNET_DATA", dir);
        // HOME points there too, so paths built from the user's home also land in the profile.
        Environment.SetEnvironmentVariable("HOME", dir);
        return dir;
    }

    // Starts the program anew (the profile stays) and opens the scene; the licence gate of the working scenes is as a new
    // process has it: no answer from its server yet.
    public static void Start(string scene)
    {
        Engine.Clear(true);
        // These fields are static and outlive the previous test, so they are reset by reflection.
        typeof(LicenseGate2).GetField("LicenseOk", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        typeof(LicenseGate2).GetField("NextLicencyaPingTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        Log.Clear();
        Application.openedUrls.Clear();
        Scenes.Register();
        SceneManager.LoadScene(scene);
        Engine.Frames(2);
    }

    // A port no other run on this machine holds.
    public static int FreePort()
    {
        // Port 0 lets the system pick a free port.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Searches inactive objects too. First throws if none is found.
    /// </summary>
    public static T Find<T>() => Engine.RootObjects.SelectMany(g => g.GetComponentsInChildren<T>(true)).First();
    /// <summary>
    /// The first match by name in root order wins. Throws if nothing matches.
    /// </summary>
    public static GameObject Object(string name) =>
        Engine.RootObjects.SelectMany(g => g.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).First(g => g.name == name);
}

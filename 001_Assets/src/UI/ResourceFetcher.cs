using System;
using System.IO;
using UnityEngine;

// A resource asked for by name: kai is its path under Resources, kaj its variant (0 = the plain one).
public class LoadRequest
{
    public string kai;
    public int kaj;
}

// Finds where a requested resource can be loaded from and hands that address on.
public class ResourceFetcher
{
    public void gcc(LoadRequest request, Action<string> onReady)
    {
        onReady(new Uri(Path.Combine(Application.dataPath, "Resources", request.kai)).AbsoluteUri);
    }
}

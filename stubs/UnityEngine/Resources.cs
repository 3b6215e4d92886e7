// Stand-in for the Unity engine (not Unity's code): Resources.LoadAll reads 001_Assets/Resources/<path> (copied beside
// the program). A material is a file holding its colour "r g b a".
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (typeof(T) != typeof(Material) || !Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            {
                float[] c = File.ReadAllText(f).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return (T)(Object)new Material((Shader)null) { name = Path.GetFileNameWithoutExtension(f), color = new Color(c[0], c[1], c[2], c[3]) };
            }).ToArray();
        }

        // Nothing is loaded into a graphics device here, so unloading unused assets is done at once.
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }
}

// Stand-in for the Unity engine (not Unity's code): scene loading clears the scene and runs the builder the host
// registered for that name, at the end of the frame as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string pending;
        public static string activeScene { get; private set; }

        public static void Register(string name, Action builder) => builders[name] = builder;

        public static void LoadScene(string sceneName)
        {
            if (!builders.ContainsKey(sceneName))
                throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
            pending = sceneName;
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            Engine.Clear();
            activeScene = name;
            Debug.Log("Scene loaded: " + name);
            Engine.Build(builders[name]);
        }
    }
}

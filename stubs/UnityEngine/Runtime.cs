// Stand-in for the Unity engine (not Unity's code): time, logging, application, saved preferences, the device's
// settings and JSON, as the scripts rely on them. The device's values are settings (environment variables).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float timeScale = 1f;
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        // Each frame of the stand-in lasts 1/60 s of game time.
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = 1f / 60f;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        static void Write(string kind, object message)
        {
            string line = kind + message;
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Write("Exception: ", e.GetType().Name + ": " + e.Message);
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                // The folder comes from the FEMNET_DATA setting or .femnet under the user's home,
                // and is created on each read, unlike Unity's per-company and per-product folder.
                string path = Environment.GetEnvironmentVariable("FEMNET_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".femnet");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string version => "1.0.0";
        public static string productName => "FemNet";
        public static bool isEditor => false;
        public static int targetFrameRate = -1;
        public static readonly List<string> openedUrls = new List<string>();

        // No browser here: the URL is logged and kept.
        public static void OpenURL(string url)
        {
            openedUrls.Add(url);
            Debug.Log("OpenURL " + url);
        }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            Engine.Quit();
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    // The user's hand: the host (the Player's typed commands, the tests) sets the state for the next frames;
    // what was pressed or released in a frame is "Down"/"Up" for that frame only.
    public static class Input
    {
        public static bool anyKey;
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static Touch[] touches = new Touch[0];
        static Vector3 lastMouse;
        static readonly HashSet<object> held = new HashSet<object>(), down = new HashSet<object>(), up = new HashSet<object>();

        public static void Press(object buttonOrKey) { if (held.Add(buttonOrKey)) down.Add(buttonOrKey); anyKey = true; }
        public static void Release(object buttonOrKey) { if (held.Remove(buttonOrKey)) up.Add(buttonOrKey); anyKey = held.Count > 0; }

        /// <summary>
        /// Mouse buttons are kept by number and keys by KeyCode, so Press(0) does not make
        /// GetKey(KeyCode.Mouse0) true, while Unity treats the two as one button.
        /// </summary>
        public static bool GetMouseButton(int b) => held.Contains(b);
        public static bool GetMouseButtonDown(int b) => down.Contains(b);
        public static bool GetMouseButtonUp(int b) => up.Contains(b);
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int i) => touches[i];

        public static float GetAxis(string axis)
        {
            // Keys give only -1, 0 or 1 at once, without the smoothing Unity's axes apply, and an
            // axis name not listed gives 0 here, where Unity throws an ArgumentException.
            switch (axis)
            {
                case "Mouse X": return (mousePosition.x - lastMouse.x) * 0.1f;
                case "Mouse Y": return (mousePosition.y - lastMouse.y) * 0.1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                case "Horizontal": return (held.Contains(KeyCode.D) || held.Contains(KeyCode.RightArrow) ? 1f : 0f) - (held.Contains(KeyCode.A) || held.Contains(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (held.Contains(KeyCode.W) || held.Contains(KeyCode.UpArrow) ? 1f : 0f) - (held.Contains(KeyCode.S) || held.Contains(KeyCode.DownArrow) ? 1f : 0f);
                default: return 0f;
            }
        }

        // A fresh start: nothing held.
        internal static void Reset()
        {
            held.Clear();
            anyKey = false;
            mousePosition = Vector3.zero;
            EndFrame();
        }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseScrollDelta = Vector2.zero;
            lastMouse = mousePosition;
        }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position, deltaPosition;
        public TouchPhase phase;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // Saved to a file under persistentDataPath, so values hold across runs.
    public static class PlayerPrefs
    {
        /// <summary>
        /// Only ints are kept, and each call reads or rewrites the whole file at once, whereas
        /// Unity holds values in memory until Save or quit.
        /// </summary>
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, int> Load() =>
            System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<Dictionary<string, int>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Load().TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value)
        {
            var all = Load();
            all[key] = value;
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(all));
        }
    }

    // The device: each value a setting (environment variable) so that every branch of a check can be tried.
    public static class SystemInfo
    {
        static string Get(string name, string def) => Environment.GetEnvironmentVariable(name) ?? def;
        public static string deviceUniqueIdentifier => Get("FEMNET_DEVICE_ID", Environment.MachineName);
        public static string graphicsDeviceName => Get("FEMNET_GPU_NAME", "NVIDIA GeForce RTX 4080");
        public static string graphicsDeviceVendor => Get("FEMNET_GPU_VENDOR", "NVIDIA");
        public static string graphicsDeviceVersion => Get("FEMNET_GPU_VERSION", "Vulkan 1.3.260 [NVIDIA 591.59]");
        /// <summary>
        /// A name that is not a member of GraphicsDeviceType makes Enum.Parse throw, as does a
        /// non-number for the memory sizes below; the GPU and memory defaults are fixed values, not
        /// the machine's hardware.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Enum.Parse<Rendering.GraphicsDeviceType>(Get("FEMNET_GPU_API", "Vulkan"));
        public static int graphicsMemorySize => int.Parse(Get("FEMNET_GPU_MEMORY_MB", "16376"));
        public static int systemMemorySize => int.Parse(Get("FEMNET_RAM_MB", "32768"));
        public static string processorType => Get("FEMNET_CPU", Environment.ProcessorCount + " cores");
        public static string operatingSystem => Environment.OSVersion.VersionString;
    }

    // Over Newtonsoft: the public and [SerializeField] fields, as Unity's JsonUtility serialises them.
    public static class JsonUtility
    {
        /// <summary>
        /// Unlike Unity's JsonUtility, public readonly fields, dictionaries and nested classes
        /// without [Serializable] are written and read here too.
        /// </summary>
        class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var list = new List<MemberInfo>();
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                JsonProperty p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj, bool prettyPrint = false) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }

    public static class GUI
    {
        public static void Label(Rect position, string text) { }
        public static Color color = Color.white;
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Texture2D background;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }


    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type t0) { m_Type0 = t0; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        public byte[] data;
        public FilterMode filterMode;
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// An x or y outside the texture throws here, where Unity clamps or repeats it by the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        /// <summary>
        /// Each read gives a new 4 by 4 texture whose pixels are all transparent black, while
        /// Unity's is one shared white texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
    }

    // A compute shader asset keeps its buffers and values; Dispatch runs the kernel that the project gives in C# (a
    // subclass beside its callers, in place of the lost .compute asset). The plain asset holds no kernel.
    public class ComputeShader : Object
    {
        public readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly Dictionary<string, ComputeBuffer> buffers = new Dictionary<string, ComputeBuffer>();
        protected virtual string[] Kernels => new string[0];
        public int FindKernel(string name)
        {
            int i = Array.IndexOf(Kernels, name);
            if (i < 0) throw new ArgumentException("Kernel '" + name + "' not found: the compute shader asset is lost");
            return i;
        }
        /// <summary>
        /// The kernel index is ignored, so a buffer set for one kernel is seen by every kernel,
        /// unlike Unity's per-kernel binding.
        /// </summary>
        public void SetBuffer(int kernel, string name, ComputeBuffer buffer) => buffers[name] = buffer;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        /// <summary>
        /// Always 64, 1, 1 here, whatever the kernel; Unity reports the thread group size that the
        /// kernel declares.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernel, out uint x, out uint y, out uint z) { x = 64; y = 1; z = 1; }
        /// <summary>
        /// The group counts are ignored: Run is called once for the whole dispatch.
        /// </summary>
        public void Dispatch(int kernel, int x, int y, int z) => Run(kernel);
        protected virtual void Run(int kernel) { }
        protected ComputeBuffer Buffer(string name) => buffers.TryGetValue(name, out ComputeBuffer b) ? b : null;
        protected float Value(string name) => values.TryGetValue(name, out float v) ? v : 0f;
    }

    public sealed class ComputeBuffer : IDisposable
    {
        readonly byte[] data;
        public ComputeBuffer(int count, int stride) { data = new byte[Math.Max(0, count * stride)]; }
        public void SetData(Array values) => Copy(values, true);
        public void SetData<T>(List<T> values) where T : struct => Copy(values.ToArray(), true);
        public void GetData(Array values) => Copy(values, false);

        // The bytes of the array's elements, as the GPU buffer holds them.
        void Copy(Array values, bool into)
        {
            int n = Math.Min(values.Length * System.Runtime.InteropServices.Marshal.SizeOf(values.GetType().GetElementType()), data.Length);
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(values, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                if (into) System.Runtime.InteropServices.Marshal.Copy(pin.AddrOfPinnedObject(), data, 0, n);
                else System.Runtime.InteropServices.Marshal.Copy(data, 0, pin.AddrOfPinnedObject(), n);
            }
            finally { pin.Free(); }
        }
        // What a kernel reads and writes: the buffer's words as floats or ints.
        public float[] Floats() { var f = new float[data.Length / 4]; System.Buffer.BlockCopy(data, 0, f, 0, f.Length * 4); return f; }
        public int[] Ints() { var f = new int[data.Length / 4]; System.Buffer.BlockCopy(data, 0, f, 0, f.Length * 4); return f; }
        public void Write(Array words) => System.Buffer.BlockCopy(words, 0, data, 0, Math.Min(System.Buffer.ByteLength(words), data.Length));
        public void Release() { }
        public void Dispose() { }
    }

    namespace Rendering
    {
        public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    }

    namespace Profiling { internal static class ProfilingNamespace { } }
    namespace PlayerLoop { internal static class PlayerLoopNamespace { } }
}

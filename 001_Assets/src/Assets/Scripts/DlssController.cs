/*
 * Turns inspector toggles into calls to native upscaling and frame-generation functions in
 * sl.interposer through P/Invoke. OnEnable initializes the native layer and OnDisable shuts it
 * down. Each frame, Update compares the public fields with the last values it sent and calls a
 * native setter only when one has changed. Start logs the OS and GPU details; those diagnostics do
 * not affect any later call.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class DlssController : MonoBehaviour
{
    /// <summary>
    /// These numeric values are what SL_SetDLSSMode receives, so renumbering them changes the mode
    /// sent to the native side.
    /// </summary>
    public enum DLSSQuality
    {
        UltraPerformance = 0,
        Performance = 1,
        Balanced = 2,
        Quality = 3
    }

    // DLSS Control: Add quality picker in inspector
    [Tooltip("Выбор режима качества DLSS")]
    public DLSSQuality dlssQuality = DLSSQuality.Quality;

    // P/Invoke declarations for DLSS control
    [DllImport("sl.interposer", EntryPoint = "SL_SetDLSSMode")]
    private static extern int SL_SetDLSSMode(bool enable, int qualityMode);

    // NVIDIA Reflex + Frame Generation Declarations
    [DllImport("sl.interposer", EntryPoint = "SL_SetFrameGenerationMode")]
    private static extern int SL_SetFrameGenerationMode(bool enable);

    // DLSS DLL name
    private const string dllName = "sl.interposer";

    // Inspector-exposed control for enabling/disabling DLSS
    public bool enableUpscaling = false;

    // Frame Generation Mode
    public bool enableFrameGeneration = false;

    // Flag to track if SL has been initialized
    private bool slInitialized = false;

    // Track last state to avoid spamming logs
    private bool lastUpscaling = false;
    private bool lastFrameGen = false;
    /// <summary>
    /// Starts at the enum default (UltraPerformance) and is not reset on shutdown; Update compares
    /// it only while upscaling is on.
    /// </summary>
    private DLSSQuality lastQuality;

    // Function to enable or disable DLSS

    void SetDLSSState(bool enable)
    {
        // The currently selected quality is read at call time, so turning upscaling on also
        // applies any quality chosen while it was off.
        int result = SL_SetDLSSMode(enable, (int)dlssQuality);
        Debug.Log($"[DLSS] SL_SetDLSSMode(enable={enable}, quality={dlssQuality}) => {result}");
        if (result == 0) // NVSDK_STATUS_SUCCESS
        {
            Debug.Log($"[DLSS] DLSS {(enable ? "enabled" : "disabled")} successfully (Quality: {dlssQuality})");
        }
        else
        {
            Debug.LogError($"[DLSS] Failed to set DLSS mode: {result} (NVSDK status code), enable={enable}, quality={dlssQuality}");
        }
    }

    // Frame Generation Control
    void SetFrameGenerationState(bool enable)
    {
        int result = SL_SetFrameGenerationMode(enable);
        Debug.Log($"[FrameGen] SL_SetFrameGenerationMode(enable={enable}) => {result}");
        if (result == 0)
        {
            Debug.Log($"[FrameGen] Frame Generation {(enable ? "enabled" : "disabled")} successfully");
        }
        else
        {
            Debug.LogError($"[FrameGen] Failed to set Frame Generation mode: {result}, enable={enable}");
        }
    }

    /// <summary>
    /// Unity calls OnEnable before Start, so these diagnostics are logged after the first
    /// initialization attempt.
    /// </summary>
    private void Start()
    {
        PrintHardwareDiagnostics();
    }

    void OnEnable()
    {
        InitializeSL();
    }

    void OnDisable()
    {
        ShutdownSL();
    }

    [DllImport("sl.interposer", EntryPoint = "SL_Shutdown")]
    private static extern int SL_Shutdown();

    [DllImport("sl.interposer", EntryPoint = "SL_Initialize")]
    private static extern int SL_Initialize();

    private void PrintHardwareDiagnostics()
    {
        Debug.Log($"[DIAG] OS: {SystemInfo.operatingSystem}");
        Debug.Log($"[DIAG] GPU: {SystemInfo.graphicsDeviceName}");
        Debug.Log($"[DIAG] Graphics API: {SystemInfo.graphicsDeviceType.ToString()}");
        Debug.Log($"[DIAG] Graphics Driver: {SystemInfo.graphicsDeviceVersion}");
        // Detection relies only on a case-sensitive match in the device name and only chooses
        // which message to log.
        if (SystemInfo.graphicsDeviceName.Contains("NVIDIA"))
            Debug.Log("[DIAG] NVIDIA GPU detected. DLSS/Reflex should be supported.");
        else
            Debug.LogWarning("[DIAG] Not an NVIDIA GPU. DLSS/Frame Generation may NOT be available.");
    }

    private void InitializeSL()
    {
        if (slInitialized)
            return;
        // Check for sl.interposer.dll loaded
        if (!IsModuleLoaded(dllName))
            Debug.LogError("[SL] sl.interposer.dll is NOT loaded! Frame Gen will not work.");
        int result = SL_Initialize();
        Debug.Log($"[SL] SL_Initialize() => {result}");
        if (result == 0)
        {
            slInitialized = true;
            Debug.Log("[SL] SL initialized successfully.");
        }
        else
        {
            // While this stays false, Update returns early and no mode is ever sent.
            slInitialized = false;
            Debug.LogError($"[SL] SL initialization failed: {result} (NVSDK status code). Frame Generation will NOT work.");
        }
    }

    private void ShutdownSL()
    {
        // Shutdown is skipped if initialization never succeeded, so disabling the component after
        // a failed init makes no native call.
        if (!slInitialized)
            return;
        int result = SL_Shutdown();
        Debug.Log($"[SL] SL_Shutdown() => {result}");
        if (result == 0)
        {
            slInitialized = false;
            // Resetting these means that after the next successful initialization, any feature
            // left enabled in the inspector differs from false and is sent again.
            lastUpscaling = false;
            lastFrameGen = false;
            Debug.Log("[SL] SL shutdown successfully.");
        }
        else
        {
            // The flag stays true here, so Update keeps sending changes and the next OnEnable will
            // not call SL_Initialize again.
            Debug.LogWarning($"[SL] SL failed to shutdown: {result} (NVSDK status code). Multiple initializations? Possible conflicts!");
        }
    }

    [DllImport("kernel32.dll")]
    private static extern System.IntPtr GetModuleHandle(string lpModuleName);
    private bool IsModuleLoaded(string moduleName)
    {
        // GetModuleHandle only checks modules already loaded in the process and does not load one;
        // the ".dll" suffix is added here because dllName has none.
        return GetModuleHandle(moduleName + ".dll") != System.IntPtr.Zero;
    }

    // --- DLSS control (triggered by state change) ---
    void Update()
    {
        if (!slInitialized)
            return;
        // A quality change triggers a call only while upscaling is on; e.g. switching from Quality
        // to Balanced while it is off sends nothing until it is turned on.
        if (lastUpscaling != enableUpscaling || (enableUpscaling && lastQuality != dlssQuality))
        {
            SetDLSSState(enableUpscaling);
            lastUpscaling = enableUpscaling;
            // The recorded state is updated even when the native call reports failure, so a failed
            // setting is not retried until the field changes again.
            lastQuality = dlssQuality;
        }
        if (lastFrameGen != enableFrameGeneration)
        {
            SetFrameGenerationState(enableFrameGeneration);
            lastFrameGen = enableFrameGeneration;
        }
    }
}

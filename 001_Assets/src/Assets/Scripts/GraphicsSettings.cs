/*
 * On Start, initializes Streamline once and marks DLSS and frame generation as loaded or unloaded
 * according to the two public toggles. For each enabled feature it then looks up that feature's
 * options function by name, wraps the pointer as a delegate, and sends one set of options for
 * viewport 0, sized to the current screen. The streamlineReady flag records whether initialization
 * returned eOk. It gates every later step in Start and decides whether OnDestroy calls slShutdown.
 * Options are sent only once, so changing the public fields or the screen size after Start has no
 * effect through this code.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Starts NVIDIA Streamline and configures DLSS and DLSS Frame Generation.
public class DlssController2 : MonoBehaviour
{
    // Application id issued by NVIDIA for Streamline.
    private const ulong StreamlineAppId = 0UL;

    /// <summary>
    /// Read once in Start: decides whether the DLSS feature is marked loaded and whether its
    /// options are sent.
    /// </summary>
    public bool dlssEnabled = true;
    public SL.DLSSMode dlssMode = SL.DLSSMode.eBalanced;
    /// <summary>
    /// Passed unchanged into the DLSS options as sharpness.
    /// </summary>
    public float dlssSharpness = 0.5f;

    /// <summary>
    /// Bound in Start from pointers returned by slGetFeatureFunction; each stays null when its
    /// feature is disabled or the lookup fails.
    /// </summary>
    SL.PFun_slDLSSSetOptions dlss;
    SL.PFun_slDLSSGSetOptions dlssg;
    /// <summary>
    /// True only between a slInit that returned eOk and the shutdown in OnDestroy.
    /// </summary>
    bool streamlineReady;
    /// <summary>
    /// Plays the same role as dlssEnabled for frame generation; it defaults to false, so frame
    /// generation stays unloaded unless it is set before Start.
    /// </summary>
    public bool frameGenEnabled;

    void Start()
    {
        // Allows over-the-air updates and loading of downloaded plugins; every callback pointer is
        // left as IntPtr.Zero.
        var pref = new SL.Preferences
        {
            structVersion = 1,
            flags = SL.PreferenceFlags.eAllowOTA | SL.PreferenceFlags.eLoadDownloadedPlugins,
            logMessageCallback = IntPtr.Zero,
            allocateCallback = IntPtr.Zero,
            releaseCallback = IntPtr.Zero,
            onAPIErrorCallback = IntPtr.Zero,
            engineType = SL.EngineType.eUnity,
            engineVersion = 2022,
            showConsole = false
        };
        var ret = SL.Load.slInit(ref pref, StreamlineAppId);
        Debug.Log("slInit result " + ret);
        streamlineReady = ret == SL.SlResult.eOk;
        // A failed init stops here, so neither feature is touched and OnDestroy skips shutdown.
        if (!streamlineReady) return;

        // The results of both calls are only logged, so a failure here does not stop the options
        // steps below.
        var setDLSS = SL.Load.slSetFeatureLoaded(SL.Feature.kFeatureDLSS, dlssEnabled);
        Debug.Log("slSetFeatureLoaded kFeatureDLSS " + dlssEnabled + " result " + setDLSS);
        var setDLSSG = SL.Load.slSetFeatureLoaded(SL.Feature.kFeatureDLSS_G, frameGenEnabled);
        Debug.Log("slSetFeatureLoaded kFeatureDLSS_G " + frameGenEnabled + " result " + setDLSSG);

        if (dlssEnabled)
        {
            IntPtr fn;
            // Options are sent only when the lookup returns eOk and also yields a non-null
            // pointer; otherwise nothing further happens for DLSS.
            if (SL.Load.slGetFeatureFunction(SL.Feature.kFeatureDLSS, "slDLSSSetOptions", out fn) == SL.SlResult.eOk && fn != IntPtr.Zero)
            {
                dlss = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<SL.PFun_slDLSSSetOptions>(fn);
                Debug.Log("Acquired slDLSSSetOptions delegate");

                var viewport = new SL.ViewportHandle();
                // Viewport 0 is the only viewport this code configures, for both features.
                viewport.handle = 0;

                var options = new SL.DLSSOptions();
                options.structVersion = 3;
                options.mode = (SL.DLSSMode)( dlssEnabled ? dlssMode : SL.DLSSMode.eOff );
                // Output size is the screen size at Start; for example, a 1920x1080 screen gives
                // outputWidth 1920 and outputHeight 1080.
                options.outputWidth = (UInt32)UnityEngine.Screen.width;
                options.outputHeight = (UInt32)UnityEngine.Screen.height;
                options.sharpness = dlssSharpness;
                options.preExposure = 1.0f;
                options.exposureScale = 1.0f;
                options.colorBuffersHDR = 0;
                options.indicatorInvertAxisX = 0;
                options.indicatorInvertAxisY = 0;
                // Every per-mode preset stays at eDefault.
                options.dlaaPreset = SL.DLSSPreset.eDefault;
                options.qualityPreset = SL.DLSSPreset.eDefault;
                options.balancedPreset = SL.DLSSPreset.eDefault;
                options.performancePreset = SL.DLSSPreset.eDefault;
                options.ultraPerformancePreset = SL.DLSSPreset.eDefault;
                options.ultraQualityPreset = SL.DLSSPreset.eDefault;
                options.useAutoExposure = 0;
                options.alphaUpscalingEnabled = 0;

                var setResult = dlss(ref viewport, ref options);
                Debug.Log("slDLSSSetOptions result " + setResult);
            }
        }

        if (frameGenEnabled)
        {
            IntPtr fg;
            if (SL.Load.slGetFeatureFunction(SL.Feature.kFeatureDLSS_G, "slDLSSGSetOptions", out fg) == SL.SlResult.eOk && fg != IntPtr.Zero)
            {
                dlssg = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<SL.PFun_slDLSSGSetOptions>(fg);
                Debug.Log("Acquired slDLSSGSetOptions delegate");

                var viewport = new SL.ViewportHandle();
                viewport.handle = 0;

                var options = new SL.DLSSGOptions();
                options.structVersion = 3;
                options.mode = frameGenEnabled ? SL.DLSSGMode.eOn : SL.DLSSGMode.eOff;
                // One generated frame and two back buffers are fixed values; the
                // dynamic-resolution sizes and all buffer formats are 0.
                options.numFramesToGenerate = 1;
                options.flags = 0;
                options.dynamicResWidth = 0;
                options.dynamicResHeight = 0;
                options.numBackBuffers = 2;
                // Motion-vector/depth and color sizes both equal the screen size, matching the
                // DLSS output size set above.
                options.mvecDepthWidth = (UInt32)UnityEngine.Screen.width;
                options.mvecDepthHeight = (UInt32)UnityEngine.Screen.height;
                options.colorWidth = (UInt32)UnityEngine.Screen.width;
                options.colorHeight = (UInt32)UnityEngine.Screen.height;
                options.colorBufferFormat = 0;
                options.mvecBufferFormat = 0;
                options.depthBufferFormat = 0;
                options.hudLessBufferFormat = 0;
                options.uiBufferFormat = 0;
                options.onErrorCallback = IntPtr.Zero;
                options.bReserved15 = 0;
                options.queueParallelismMode = SL.DLSSGQueueParallelismMode.eBlockPresentingClientQueue;

                var setResult = dlssg(ref viewport, ref options);
                Debug.Log("slDLSSGSetOptions result " + setResult);
            }
        }
    }

    void OnDestroy()
    {
        // Shutdown runs only after a successful init, and clearing the flag prevents a second
        // shutdown call.
        if (streamlineReady)
        {
            var shut = SL.Load.slShutdown();
            Debug.Log("slShutdown result " + shut);
            streamlineReady = false;
        }
    }
}

// Stand-in for NVIDIA Streamline's C# binding (not NVIDIA's code): the SDK and its driver are not on this machine, so
// every call answers that the feature is not supported, as Streamline does on hardware without it.
using System;

public static class SL
{
    public enum SlResult { eOk, eErrorFeatureNotSupported }
    public enum Feature { kFeatureDLSS, kFeatureDLSS_G }
    public enum EngineType { eCustom, eUnreal, eUnity }
    [Flags] public enum PreferenceFlags { eAllowOTA = 1, eLoadDownloadedPlugins = 2 }
    public enum DLSSMode { eOff, eMaxPerformance, eBalanced, eMaxQuality, eUltraPerformance, eUltraQuality, eDLAA }
    public enum DLSSPreset { eDefault }
    public enum DLSSGMode { eOff, eOn }
    public enum DLSSGQueueParallelismMode { eBlockPresentingClientQueue }

    public struct Preferences
    {
        public uint structVersion;
        public PreferenceFlags flags;
        public IntPtr logMessageCallback, allocateCallback, releaseCallback, onAPIErrorCallback;
        public EngineType engineType;
        public int engineVersion;
        public bool showConsole;
    }

    public struct ViewportHandle { public uint handle; }

    public struct DLSSOptions
    {
        public uint structVersion, outputWidth, outputHeight;
        public DLSSMode mode;
        public float sharpness, preExposure, exposureScale;
        public byte colorBuffersHDR, indicatorInvertAxisX, indicatorInvertAxisY, useAutoExposure, alphaUpscalingEnabled;
        public DLSSPreset dlaaPreset, qualityPreset, balancedPreset, performancePreset, ultraPerformancePreset, ultraQualityPreset;
    }

    public struct DLSSGOptions
    {
        public uint structVersion, numFramesToGenerate, flags, dynamicResWidth, dynamicResHeight, numBackBuffers;
        public uint mvecDepthWidth, mvecDepthHeight, colorWidth, colorHeight;
        public uint colorBufferFormat, mvecBufferFormat, depthBufferFormat, hudLessBufferFormat, uiBufferFormat;
        public DLSSGMode mode;
        public IntPtr onErrorCallback;
        public byte bReserved15;
        public DLSSGQueueParallelismMode queueParallelismMode;
    }

    public delegate SlResult PFun_slDLSSSetOptions(ref ViewportHandle viewport, ref DLSSOptions options);
    public delegate SlResult PFun_slDLSSGSetOptions(ref ViewportHandle viewport, ref DLSSGOptions options);

    public static class Load
    {
        public static SlResult slInit(ref Preferences pref, ulong appId) => SlResult.eErrorFeatureNotSupported;
        public static SlResult slSetFeatureLoaded(Feature feature, bool loaded) => SlResult.eErrorFeatureNotSupported;
        public static SlResult slGetFeatureFunction(Feature feature, string name, out IntPtr fn)
        {
            fn = IntPtr.Zero;
            return SlResult.eErrorFeatureNotSupported;
        }
        public static SlResult slShutdown() => SlResult.eOk;
    }
}

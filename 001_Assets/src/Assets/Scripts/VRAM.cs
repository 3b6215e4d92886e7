/*
 * Reads GPU memory use through a native NVIDIA stats call, shows it as text, pops up a warning
 * when usage passes 90%, and can feed a usage graph. Start loads a saved index that picks the
 * warning message, wires the graph toggle, and takes a first reading. Update then polls again
 * every textUpdateInterval seconds of unscaled time. The graph runs on its own coroutine every
 * graphSampleInterval seconds, started and stopped by the toggle. Both paths read through
 * TryGetNvidiaVRAM, which reuses one shared StringBuilder for the driver text.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class VramMonitor : MonoBehaviour
{
    public TextMeshProUGUI VRAM;

    public GameObject InfoPanel;

    public float textUpdateInterval = 2f;
    public Toggle gpuGraphToggle;
    public GameObject graphRoot;
    public VramUsageGraph graph;
    public float graphSampleInterval = 0.25f;

    /// <summary>
    /// Index read from the selection file: 0 and 1 each pick a warning message, and any other value
    /// shows no popup.
    /// </summary>
    private int imfor = 0;

    public string driverVersion { get; private set; } = "NVML";
    public ulong usedMB { get; private set; } = 0;
    public ulong totalMB { get; private set; } = 0;

    public uint deviceIndex = 0;

    private float _timer;

    private Coroutine _graphSamplingCoroutine;

    private readonly System.Text.StringBuilder _driverVerSb = new System.Text.StringBuilder(64);

    /// <summary>
    /// Starts far in the past so the first over-limit reading can warn at once.
    /// </summary>
    private float _lastWarnTime = -9999f;

    private void Start() 
    {
        LoadRadioButtonSelection();

        if (gpuGraphToggle != null)
            gpuGraphToggle.onValueChanged.AddListener(SetGraphVisible);

        // At startup the graph follows the toggle's current state; with no toggle it stays hidden.
        bool show = gpuGraphToggle != null && gpuGraphToggle.isOn;

        if (graphRoot != null)
            graphRoot.SetActive(show);

        if (show)
            StartGraphRuntime();

        PollUsageAndWarnDefault();
    }

    /// <summary>
    /// A return value of 1 is treated as success by TryGetNvidiaVRAM, with the driver text written
    /// into the buffer up to driverVerBytes.
    /// </summary>
    [DllImport("QuaveZoGpuMem", EntryPoint = "QuaveZo_GetNvidiaStatsMB",
        CallingConvention = CallingConvention.Cdecl)]
    static extern int QuaveZo_GetNvidiaStatsMB(
        uint deviceIndex,
        out ulong usedMB,
        out ulong totalMB,
        out ulong freeMB,
        System.Text.StringBuilder driverVer,
        int driverVerBytes);

    public void PollUsageAndWarnDefault()
    {
        if (TryGetNvidiaVRAM(out ulong used, out ulong total, out string provider))
        {
            usedMB = used;
            totalMB = total;
            driverVersion = provider;

            // For example, 7200 of 8192 MB gives about 87.9%. A total of 0 yields 0 so there is no
            // division by zero.
            double usagePercent = (totalMB > 0) ? (double)usedMB / totalMB * 100.0 : 0;

            if (VRAM != null)
            {
                VRAM.text = string.Format(
                    "VRAM: {0} / {1} MB ({2:F1}%)\nGPU: {3}",
                    usedMB,
                    totalMB,
                    usagePercent,
                    driverVersion);
            }

            // Warns at most once per 5 seconds of unscaled time while usage stays above 90%.
            if (usagePercent > 90f && Time.unscaledTime - _lastWarnTime >= 5f)
            {
                _lastWarnTime = Time.unscaledTime;

                MessagePopup _swp = new MessagePopup();

                if (imfor == 0)
                    StartCoroutine(_swp.ShowMessage(InfoPanel, "警告! VRAM 使用量達到上限:", 5000f));

                if (imfor == 1)
                    StartCoroutine(_swp.ShowMessage(InfoPanel, "警告! VRAM 使用量達到上限", 5000f));
            }
        }
        else
        {
            if (VRAM != null)
                VRAM.text = "VRAM: N/A";
        }
    }

    /// <summary>
    /// A missing file, any read or cast failure, or an empty array all leave imfor at 0. Otherwise
    /// only the first saved element is used.
    /// </summary>
    private void LoadRadioButtonSelection()
    {
        try
        {
            string savePath = Application.persistentDataPath + "/radiobutton_selection.dat";

            if (!File.Exists(savePath))
            {
                imfor = 0;
                return;
            }

            using (FileStream stream = new FileStream(savePath, FileMode.Open))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new NoTypesBinder();
                int[] selectedIndex = (int[])formatter.Deserialize(stream);
                imfor = (selectedIndex != null && selectedIndex.Length > 0) ? selectedIndex[0] : 0;
            }
        }
        catch
        {
            imfor = 0;
        }
    }

    /// <summary>
    /// Throws on any type the formatter asks it to resolve, which sends LoadRadioButtonSelection
    /// into its catch.
    /// </summary>
    private sealed class NoTypesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            throw new SerializationException("Unexpected type in selection file: " + typeName);
        }
    }

    private void StartGraphRuntime()
    {
        if (graph == null)
            return;

        graph.ResetGraph();
        // Stopping any running loop before starting a new one keeps at most one sampling coroutine
        // alive.
        StopGraphRuntime();
        _graphSamplingCoroutine = StartCoroutine(GraphSamplingLoop());
    }

    private void StopGraphRuntime()
    {
        if (_graphSamplingCoroutine != null)
        {
            StopCoroutine(_graphSamplingCoroutine);
            _graphSamplingCoroutine = null;
        }
    }

    private IEnumerator GraphSamplingLoop()
    {
        // The interval is clamped to at least 0.1 s and read only once, so later changes apply
        // only when the loop restarts.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(Mathf.Max(0.1f, graphSampleInterval));

        while (true)
        {
            if (TryGetNvidiaVRAM(out ulong used, out ulong total, out string provider))
            {
                double usagePercent = (total > 0) ? (double)used / total * 100.0 : 0;
                graph.AddSample((float)(usagePercent / 100.0));
            }
            else
            {
                // A failed reading is plotted as zero usage.
                graph.AddSample(0f);
            }

            yield return wait;
        }
    }

    private void OnDestroy()
    {
        // Removes the listener so the toggle no longer calls into this destroyed component.
        if (gpuGraphToggle != null)
            gpuGraphToggle.onValueChanged.RemoveListener(SetGraphVisible);
    }

    private void Update()
    {
        _timer += Time.unscaledDeltaTime;
        if (_timer >= textUpdateInterval)
        {
            // The timer is set to zero rather than reduced, so leftover time past the interval is
            // dropped.
            _timer = 0;
            PollUsageAndWarnDefault();
        }
    }

    private void SetGraphVisible(bool visible)
    {
        if (graphRoot != null)
            graphRoot.SetActive(visible);

        if (visible)
            StartGraphRuntime();
        else
            StopGraphRuntime();
    }

    public double UsagePercent
    {
        get
        {
            // Returns -1 when no total has been recorded, unlike the text display, which shows 0%.
            if (totalMB <= 0)
                return -1;

            return (double)usedMB / totalMB * 100.0;
        }
    }

    private bool TryGetNvidiaVRAM(out ulong usedMB, out ulong totalMB, out string provider)
    {
        usedMB = 0;
        totalMB = 0;
        provider = "NVML";

        try
        {
            // Cleared first so a failed call cannot leave old driver text behind. The buffer's
            // capacity is passed as its size.
            _driverVerSb.Clear();
            ulong freeMB = 0;
            int ok = QuaveZo_GetNvidiaStatsMB(
                deviceIndex,
                out usedMB,
                out totalMB,
                out freeMB,
                _driverVerSb,
                _driverVerSb.Capacity);

            if (ok == 1)
            {
                // On success the trimmed driver text replaces the "NVML" default. Any other return
                // value falls through to false.
                provider = _driverVerSb.ToString().Trim();
                return true;
            }
        }
        catch (Exception ex)
        {
            // A failure such as a missing native library is logged, and false makes the caller
            // show "VRAM: N/A".
            Debug.LogWarning("NVML call failed: " + ex.Message);
        }

        return false;
    }
}

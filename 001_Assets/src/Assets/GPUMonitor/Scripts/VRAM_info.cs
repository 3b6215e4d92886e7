/*
 * Polls a native GPU memory function every `updateInterval` seconds of unscaled time and stores
 * the used and total MB. It writes the driver string and usage into the `VRAM` label, then shows
 * one of three indicator objects and fills the `Info` label. `Start` reads a binary-serialized int
 * array from persistent data once. Its first element, `useROM`, chooses between two sets of
 * localized messages: with a value other than 0 or 1, `Info` stays empty unless the final green
 * case applies. Any exception in a poll is caught and logged, so a bad poll leaves the labels
 * partly updated.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;
using TMPro;
using System.Globalization;

public class VramMonitor2 : MonoBehaviour
{
    public TextMeshProUGUI VRAM;
    public TextMeshProUGUI Info;
    /// <summary>
    /// Each branch in `UpdateVramText` turns on exactly one of these three indicator objects and
    /// turns off the other two.
    /// </summary>
    public GameObject Green;
    public GameObject Yelow;
    public GameObject Red;

    /// <summary>
    /// Seconds of unscaled time gathered since the last poll.
    /// </summary>
    private float timer = 0f;
    public float updateInterval = 2f;

    /// <summary>
    /// Passed straight to the native call to choose which GPU is queried.
    /// </summary>
    public uint deviceIndex = 0;

    /// <summary>
    /// Chooses the message set: 0 and 1 are the only values the branches check.
    /// </summary>
    private int useROM;

    /// <summary>
    /// A return value of 1 is treated as success. The function also writes a text string into
    /// `driverVer`, limited by `driverVerBytes`.
    /// </summary>
    [DllImport("QuaveZoGpuMem", EntryPoint = "QuaveZo_GetNvidiaStatsMB", CallingConvention = CallingConvention.Cdecl)]
    private static extern int QuaveZo_GetNvidiaStatsMB(uint deviceIndex, out ulong usedMB, out ulong totalMB, out ulong freeMB, StringBuilder driverVer, int driverVerBytes);

    // --- VRAM properties (MB) ---
    public string GpuTemperatureText { get; private set; } = "—";

    /// <summary>
    /// Set only on a successful poll, so it reads 0 until the first poll succeeds.
    /// </summary>
    public ulong UsedMB
    {
        get; private set;
    }
    public ulong TotalMB
    {
        get; private set;
    }

    // ---------- Update Loop ----------
    void Update()
    {
        // Unscaled time keeps polling while `Time.timeScale` is 0. The first poll comes after one
        // full interval, not at startup.
        timer += Time.unscaledDeltaTime;
        if (timer < updateInterval) return;
        // The timer resets to zero rather than subtracting the interval, so any overshoot is
        // dropped. With an interval of 0 or less, every frame polls.
        timer = 0f;
        UpdateVramText();
    }

    // ---------------- Start ----------------
    void Start()
    {
        int[] data = new int[1];
        // Plain concatenation adds no separator, so the appended table string must supply its own.
        string path = Application.persistentDataPath + Localization.StringTable.he();
        // `FileMode.Open` throws when the file is missing. An exception anywhere in `Start` leaves
        // `useROM` at its default of 0.
        System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open);
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        // The binder accepts only `int[]` and `int` and throws for any other type named in the
        // stream.
        formatter.Binder = new IntArrayBinder();
        data = (int[])formatter.Deserialize(stream);
        stream.Close();
        // An empty array makes this index throw.
        useROM = data[0];
    }

    private sealed class IntArrayBinder : System.Runtime.Serialization.SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName) return typeof(int[]);
            if (typeName == typeof(int).FullName) return typeof(int);
            throw new System.Runtime.Serialization.SerializationException(typeName);
        }
    }

    // --- calculated percentage ---
    public double UsagePercent
    {
        get
        {
            // `TotalMB` is unsigned, so this test only catches 0, which returns the -1 sentinel.
            // Example: 3072 used of 12288 gives 25.0.
            if (TotalMB <= 0) return -1.0;
            return (double)UsedMB / (double)TotalMB * 100.0;
        }
    }

    // ---------- Core logic ----------
    void UpdateVramText()
    {
        try
        {
            StringBuilder verSb = new StringBuilder(64);
            ulong used, total, free;

            // The buffer's capacity, 64, is passed as its size limit.
            int ok = QuaveZo_GetNvidiaStatsMB(deviceIndex, out used, out total, out free, verSb, verSb.Capacity);

            if (ok == 1) // SUCCESS
            {
                UsedMB = used;
                TotalMB = total;
                // Despite the property's name, it holds the trimmed driver string the native call
                // returned.
                GpuTemperatureText = verSb.ToString().Trim();

                // Example: 10240 of 16384 MB gives 62.5. A total of 0 gives 0 here rather than -1
                // as in `UsagePercent`.
                double pct = TotalMB > 0 ? (UsedMB / (double)TotalMB) * 100.0 : 0.0;

                // The `0` format rounds to a whole number, so 62.5 shows as "62%" or "63%"
                // depending on midpoint rounding.
                VRAM.text = $"DRIVER: {GpuTemperatureText}\nVRAM: {UsedMB} / {TotalMB} MB ({pct:0}%)";

                // A driver string that is not a plain number throws `FormatException`. That
                // happens after `VRAM.text` is set and before any indicator changes.
                float version = float.Parse(GpuTemperatureText.Trim(), CultureInfo.InvariantCulture);

                // Cleared on every poll so that the appended messages do not pile up across polls.
                Info.text = string.Empty;

                // The usage bands below run afterwards and set the indicators again, so this block
                // only adds its message to `Info`.
                if (version < 591.44f )
                {
                    Green.SetActive(false);
                    Yelow.SetActive(true);  
                    Red.SetActive(false);    
                    if (useROM == 0)
                    {
                        Info.text = Localization.StringTable.fbn();
                    }
                    if (useROM == 1)
                    {
                        Info.text = Localization.StringTable.fbo();
                    }
                }

                // Below 20% the indicator is yellow, and both message sets append the same string.
                if (pct < 20.0f)
                {
                    Green.SetActive(false);
                    Yelow.SetActive(true);  
                    Red.SetActive(false);    
                    if (useROM == 0)
                    {
                        Info.text = Info.text + Localization.StringTable.fbp();
                    }
                    if (useROM == 1)
                    {
                        Info.text = Info.text + Localization.StringTable.fbp();
                    }
                }

                // Usage from 20% to 50% inclusive shows yellow.
                if (pct <= 50.0 && pct >= 20.0)
                {
                    Green.SetActive(false);
                    Yelow.SetActive(true);  
                    Red.SetActive(false);    
                    if (useROM == 0)
                    {
                        Info.text = Info.text + Localization.StringTable.fbq();
                    }
                    if (useROM == 1)
                    {
                        Info.text = Info.text + Localization.StringTable.fbr();
                    }
                }

                // Above 50% shows red. Set 1 reuses the message from the 20–50% band.
                if (pct > 50.0f)
                {
                    Green.SetActive(false);
                    Yelow.SetActive(false);  
                    Red.SetActive(true);    
                    if (useROM == 0)
                    {
                        Info.text = Info.text + Localization.StringTable.fbs();
                    }
                    if (useROM == 1)
                    {
                        Info.text = Info.text + Localization.StringTable.fbr();
                    }
                }

                // This check runs last and overrides the rest: it turns on green and replaces
                // `Info` outright. A version exactly equal to the threshold is neither below nor
                // above it, so it gets no version message and never shows green.
                if (pct < 20.0f && version > 591.44f)
                {
                    Green.SetActive(true);
                    Yelow.SetActive(false);  
                    Red.SetActive(false);    
                    if (useROM == 0)
                    {
                        Info.text = Localization.StringTable.cuq();
                    }
                    if (useROM == 1)
                    {
                        Info.text = Localization.StringTable.cuq();
                    }
                }

            }
            else
            {
                // A failed native call leaves the properties and labels as they were after the
                // last successful poll.
                Debug.LogWarning(Localization.StringTable.fbt());
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning(Localization.StringTable.eqh() + ex.Message);
        }
    }
}

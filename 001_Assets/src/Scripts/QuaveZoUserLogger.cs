/*
 * Collects the device identifier, the OS user name and hardware details from Unity's `SystemInfo`
 * and sends them to `endpoint`. The data goes as a JSON POST, with a bearer header added only when
 * `apiKey` is set. Sending starts once in `Start` when `sendOnStart` is true, and again on each
 * `SendLog` call. Every call starts its own coroutine, so repeated calls send repeated requests. A
 * failure is only logged and never retried, and the `DefaultExecutionOrder` value makes `Start`
 * run before components with a higher order.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

[DefaultExecutionOrder(-10000)] // ensure early
[DisallowMultipleComponent]
public class QuaveZoUserLogger : MonoBehaviour
{
    /// <summary>
    /// When blank, nothing is sent.
    /// </summary>
    [SerializeField] private string endpoint = "";
    [SerializeField] private string apiKey = "";
    [SerializeField] private bool sendOnStart = true;
    /// <summary>
    /// Copied to `req.timeout`. In `UnityWebRequest`, 0 means no timeout.
    /// </summary>
    [SerializeField] private int timeoutSeconds = 5;

    /// <summary>
    /// `JsonUtility` uses the field names as JSON keys, so renaming a field changes what the
    /// endpoint receives.
    /// </summary>
    [Serializable]
    private class Payload
    {
        public string UserID;
        public string Username;
        public string GPU_name;
        public int GPU_Gb;
        public string GPU_type;
        public int RAM_Gb;
        public string CPU_name;
        public string OS_name;
    }

    private void Start()
    {
        if (sendOnStart)
            StartCoroutine(SendUserDataWhenReady());
    }

    /// <summary>
    /// Can be called from a UI Button or Events.
    /// </summary>
    public void SendLog()
    {
        StartCoroutine(SendUserDataWhenReady());
    }

    private IEnumerator SendUserDataWhenReady()
    {
        // Checked first, so no system data is gathered without an endpoint.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            Debug.LogWarning("[QuaveZoUserLogger] endpoint is empty.");
            yield break;
        }

        string userId = SystemInfo.deviceUniqueIdentifier;
        // This only logs a warning: `UserID` is still sent empty, and `Username` is always sent
        // separately.
        if (string.IsNullOrEmpty(userId))
        {
            Debug.LogWarning("[QuaveZoUserLogger] deviceUniqueIdentifier was empty. Using Username.");
        }

        string gpuName = SystemInfo.graphicsDeviceName;
        string gpuType = DetermineGpuType(SystemInfo.graphicsDeviceVendor, gpuName);

        // When `Environment.UserName` is null, `Username` falls back to a localized table string.
        var payload = new Payload
        {
            UserID = userId,
            Username = Environment.UserName ?? Localization.StringTable.fba(),

            // Fills 'GPU_name' from Unity graphics device name (e.g., "NVIDIA GeForce RTX 4080")
            GPU_name = gpuName,

            // Fills 'GPU_Gb' (rounded to GB). Note: Unity usually reports VRAM conservatively (e.g., 15GB instead of 16GB).
            GPU_Gb = BytesToGbRounded(SystemInfo.graphicsMemorySize),

            // Fills 'GPU_type'
            GPU_type = gpuType,

            // Fills 'RAM_Gb' (rounded to GB)
            RAM_Gb = BytesToGbRounded(SystemInfo.systemMemorySize),

            // Fills 'CPU_name'
            CPU_name = SystemInfo.processorType,

            // Fills 'OS_name'
            OS_name = SystemInfo.operatingSystem
        };

        string json = JsonUtility.ToJson(payload);

        var req = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST);
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");

        // Optional basic API key (only if your backend uses it)
        if (!string.IsNullOrEmpty(apiKey))
            req.SetRequestHeader("Authorization", "Bearer " + apiKey);

        req.timeout = timeoutSeconds;

        // Suspends the coroutine until the request finishes or times out.
        yield return req.SendWebRequest();

        // A successful response body is ignored. On failure, the status code, error and body are
        // all logged.
        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning($"[QuaveZoUserLogger] Insert failed HTTP {req.responseCode}: {req.error}\n{req.downloadHandler.text}");
        }
    }

    /// <summary>
    /// `SystemInfo` reports memory in MB, so dividing by 1024 gives GB. Examples: 16384 gives 16,
    /// 15999 rounds to 16, and 300 rounds to 0, which the floor raises to 1.
    /// </summary>
    private static int BytesToGbRounded(int bytes)
    {
        // rounded to nearest whole GB
        return Mathf.Max(1, Mathf.RoundToInt(bytes / 1024f));
    }

    /// <summary>
    /// Both inputs are lowercased and null becomes empty, so any table string with uppercase
    /// letters can never match. The first, second and final paths all return the same value. The
    /// other result comes only when the vendor contains `oh()` and none of the earlier markers
    /// match.
    /// </summary>
    private static string DetermineGpuType(string vendor, string deviceName)
    {
        string v = vendor?.ToLowerInvariant() ?? "";
        string d = deviceName?.ToLowerInvariant() ?? "";

        if (v.Contains(Localization.StringTable.oh()) && d.Contains(Localization.StringTable.fbe()))
            return Localization.StringTable.op();

        if (v.Contains(Localization.StringTable.om()) || v.Contains(Localization.StringTable.fbf()) ||
            v.Contains(Localization.StringTable.fbg()) ||
            d.Contains(Localization.StringTable.oo()) || d.Contains(Localization.StringTable.fbh()) ||
            d.Contains(Localization.StringTable.on()) || d.Contains(Localization.StringTable.fbi()))
            return Localization.StringTable.op();

        if (v.Contains(Localization.StringTable.oh()))
            return Localization.StringTable.ol();

        return Localization.StringTable.op();
    }
}

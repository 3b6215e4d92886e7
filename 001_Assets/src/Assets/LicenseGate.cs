using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class LicenseGate : MonoBehaviour
{
    public string apiUrl;
    private string serialID;
    public GameObject RunBIM;
    public GameObject StatusConnect;
    public Dropdown Langvich;
    public TMPro.TMP_InputField serialIDUI;
    public GameObject InfoDate;
    public GameObject ButtonLic;
    public GameObject TextButton;
    public Toggle FemnNetPro;
    public Toggle FemnNet;
    public Toggle FemnNetMini;
    int languageIndex;
    public TMPro.TextMeshProUGUI InfoText;
    public GameObject InfoPanel;


    List<string> Connect = new List<string>
    {
        Encoding.UTF8.GetString(Convert.FromBase64String("0J/QvtC00LrQu9GO0YfQtdC90LUg0Log0LTQuNCw0LPQvdC+0YHRgtC40LrQtQ==")) + Encoding.UTF8.GetString(Convert.FromBase64String("4oCm")),
        Encoding.UTF8.GetString(Convert.FromBase64String("Q29ubmVjdGluZyB0byBkaWFnbm9zaXMgc2VydmVy")) + Encoding.UTF8.GetString(Convert.FromBase64String("4oCm"))
    };
    List<string> InfoNotConnect = new List<string>
    {
        Encoding.UTF8.GetString(Convert.FromBase64String("0JTQuNCw0LPQvdC+0YHRgtC40LrQsCDQvdC1INC/0LXRgNC10LTQsNC90LA=")),
        Encoding.UTF8.GetString(Convert.FromBase64String("RGlhZ25vc3RpY3MgTk9UIHRyYW5zZmVyZWQ="))
    };
    List<string> InfoDateTrue = new List<string>
    {
        Encoding.UTF8.GetString(Convert.FromBase64String("0JjQvdGE0L4g0YHRg9GJ0LXRgdGC0LLRg9C10YI=")),
        Encoding.UTF8.GetString(Convert.FromBase64String("SW5mbyBleGlzdHM="))
    };
    List<string> InfoDateFalse = new List<string>
    {
        Encoding.UTF8.GetString(Convert.FromBase64String("0JjQvdGE0L4g0L3QtSDQvdCw0LnQtNC10L3QvtCz0L4=")),
        Encoding.UTF8.GetString(Convert.FromBase64String("SW5mbyBub3QgZm91bmQ="))
    };
    List<string> TextButtons = new List<string>
    {
        Encoding.UTF8.GetString(Convert.FromBase64String("0KDQsNGB0YfQtdGC")),
        Encoding.UTF8.GetString(Convert.FromBase64String("Q2FsY3VsYXRl"))
    };

    private const int LicenseTag = 827150928;
    private const int LicenseVersion = 1;
    private const string StateFileName = "state.dat";

    private void SetMode(int mode)
    {
        FemnNetPro.SetIsOnWithoutNotify(mode == 0);
        FemnNet.SetIsOnWithoutNotify(mode == 1);
        FemnNetMini.SetIsOnWithoutNotify(mode == 2);
        BuildInfo.hqq = mode;
    }

    void Start()
    {
        int[] dir = new int[1];
        var binaryFormatter = new BinaryFormatter();
        binaryFormatter.Binder = new IntArrayBinder();
        var fileStream = new FileStream(Application.persistentDataPath + Localization.StringTable.he(), FileMode.Open);
        dir = (int[])binaryFormatter.Deserialize(fileStream);
        fileStream.Close();       
        languageIndex = dir[0];
        BuildInfo.hqq = 1;
        TextButton.GetComponent<TMPro.TextMeshProUGUI>().text = TextButtons[Langvich.value];
        serialIDUI.text = SystemInfo.deviceUniqueIdentifier;
        StartCoroutine(StartProcess());
    }

    private sealed class IntArrayBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName)
                return typeof(int[]);
            throw new SerializationException("Unexpected type: " + typeName);
        }
    }

    private IEnumerator StartProcess()
    {
        StatusConnect.GetComponent<TMPro.TextMeshProUGUI>().text = Connect[Langvich.value] + Encoding.UTF8.GetString(Convert.FromBase64String("4oCm"));
        serialID = SystemInfo.deviceUniqueIdentifier;

        yield return StartCoroutine(CheckInternet());

        yield return StartCoroutine(ValidateLicenseCoroutine(serialID));
    }

    private IEnumerator CheckInternet()
    {
        UnityWebRequest www = new UnityWebRequest("http://clients3.google.com/generate_204");
        yield return www;

        if (www.result == UnityWebRequest.Result.ConnectionError ||
            www.result == UnityWebRequest.Result.ProtocolError)
        {
            StatusConnect.GetComponent<TMPro.TextMeshProUGUI>().text = Connect[Langvich.value] + Encoding.UTF8.GetString(Convert.FromBase64String("4oCm"));
        }
        else
        {
            StatusConnect.GetComponent<TMPro.TextMeshProUGUI>().text = InfoNotConnect[Langvich.value];
        }
    }

    private static readonly byte[] EncryptionKey = Convert.FromBase64String("ENCRYPTIONKEYPLACEHOLDER");
    private static readonly byte[] MacKey = Convert.FromBase64String("HMACKEYPLACEHOLDER000000");

    public void CheckGraphicsMemoryMinimal()
    {
        if (SystemInfo.graphicsMemorySize <= -2)
        {
            FemnNetPro.GetComponent<Toggle>().interactable = false;
            SetMode(1);
            UnityEngine.Debug.Log(Encoding.UTF8.GetString(Convert.FromBase64String("0JLQsNC8INC90LUg0YXQstCw0YLQsNC10YIg0L/QsNC80Y/RgtC4")));

            InfoPanel.SetActive(true);
            if (languageIndex == 0)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("0KfRgtC+0LHRiyDQstC60LvRjtGH0LjRgtGMINGA0LXQttC40Lwgwqtt0L3QtdC50YDQvtGB0LXRgtC4wrsg0L3QtdC+0LHRhdC+0LTQuNC80L4gMiDQk9CUINGB0LLQvtCx0L7QtNC90L7QuSDQv9Cw0LzRj9GC0Lgu"));
            }
            if (languageIndex == 1)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("VG8gdXNlIG5ldXJvbmV0IHJlcXVpcmVkIGF0IGxlYXN0IDIgR0IgZnJlZSBtZW1vcnkuIEZlbU5ldCBtb2RlIGlzIGF2YWlsYWJsZS4="));
            }
        }
    }
    private IEnumerator ValidateLicenseCoroutine(string sid)
    {
        string jsonData = "{\"deviceUniqueIdentifier\":\"" + sid + "\"}";
        using (UnityWebRequest request = UnityWebRequest.PostWwwForm(apiUrl, ""))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.Log("Connection error " + request.error);
            }
            else
            {
                string responseText = request.downloadHandler.text;
                LicenseResponse response = null;

                try
                {
                    response = JsonUtility.FromJson<LicenseResponse>(responseText);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("JSON error " + ex.Message);
                }

                if (response != null && response.status == "valid" && response.days > 0)
                {
                    ButtonLic.GetComponent<UnityEngine.UI.Image>().color = Color.green;
                    InfoDate.GetComponent<TMPro.TextMeshProUGUI>().text = response.days.ToString() + InfoDateTrue[Langvich.value];
                    RunBIM.GetComponent<Button>().interactable = true;
                    if (response.days > 8) { FemnNetPro.GetComponent<Toggle>().interactable = true; }

                    // ✅ сохраняем license.dat из хедера X-License-Issued-At
                    string issuedHeader = request.GetResponseHeader("X-License-Issued-At");
                    var issuedAtUtc = ParseServerUtc(issuedHeader);

                    if (!WriteLicenseFile(issuedAtUtc, response.days))
                    {
                        UnityEngine.Debug.LogWarning("Failed to write license.dat (license check will still work, but offline lock is skipped).");
                    }
                }
                else
                {
                    DeleteLicenseFile();
                    ButtonLic.GetComponent<UnityEngine.UI.Image>().color = Color.red;
                    InfoDate.GetComponent<TMPro.TextMeshProUGUI>().text = InfoDateFalse[Langvich.value];
                    RunBIM.GetComponent<Button>().interactable = false;
                    FemnNetPro.GetComponent<Toggle>().interactable = false;
                }
            }
        }
    }
    public void EnforceSingleToggle()
    {
        // 1) кто сейчас фактчиески выбран в UI 
        GameObject go = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        var toggle = go ? go.GetComponentInParent<Toggle>() : null;

        // 3) если что-то не тогл - просто синхронизируем из текущего состояния
        if (toggle == null)
        {
            if (!FemnNetPro.isOn && !FemnNet.isOn && !FemnNetMini.isOn) { SetMode(1); }
            else { BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2; }
            return;
        }

        // радиокнопка: нельзя выключить вручную, всегда один включён
        if (!toggle.isOn)
        {
            toggle.SetIsOnWithoutNotify(true);
            BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
            return;
        }


        // обязательно выключить остальные в группе
        if (toggle != FemnNetPro) FemnNetPro.SetIsOnWithoutNotify(false);
        if (toggle != FemnNet) FemnNet.SetIsOnWithoutNotify(false);
        if (toggle != FemnNetMini) FemnNetMini.SetIsOnWithoutNotify(false);

        BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
    }

    void DeleteLicenseFile()
    {
        try
        {
            string path = GetLicensePath();
            if (!File.Exists(path)) return;

            // Пытаемся атрибуты сбросить и удалить напрямую.
            ResetFileAttributes(path);

            File.Delete(path);
            UnityEngine.Debug.Log("License deleted: " + path);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("License delete failed: " + ex.Message);
        }
    }

    bool WriteLicenseFile(DateTime issuedAtUtc, int days)
    {
        try
        {
            if (days <= 0)
            {
                DeleteLicenseFile();
                return false;
            }

            byte[] key = MachineKey();
            DateTime expiry = issuedAtUtc.AddDays(7);

            byte[] plainPayload;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(1);
                bw.Write(key.Length);
                bw.Write(key);
                bw.Write(issuedAtUtc.Ticks);
                bw.Write(days);
                bw.Write(expiry.Ticks);
                bw.Flush();
                plainPayload = ms.ToArray();
            }

            // encrypt
            byte[] iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(iv);

            byte[] encKey = DeriveKey(EncryptionKey, "ENCRYPTION_SALT_PLACEHOLDER");
            byte[] hmacKey = DeriveKey(MacKey, "MAC_SALT_PLACEHOLDER");

            byte[] cipher = AesEncrypt(plainPayload, encKey, iv);

            // innerPayload = tag + version + ivlen + iv + cipherlen + cipher
            byte[] innerPayload;
            using (var ms2 = new MemoryStream())
            using (var bw2 = new BinaryWriter(ms2, Encoding.UTF8))
            {
                bw2.Write(LicenseTag);
                bw2.Write(1);
                bw2.Write(iv.Length);
                bw2.Write(iv);
                bw2.Write(cipher.Length);
                bw2.Write(cipher);
                bw2.Flush();
                innerPayload = ms2.ToArray();
            }

            // mac over FULL innerPayload
            byte[] mac = HmacSha256(innerPayload, hmacKey);

            // outer = innerPayload + maclen + mac
            byte[] outer;

            using (var ms3 = new MemoryStream())
            using (var bw3 = new BinaryWriter(ms3, Encoding.UTF8))
            {
                bw3.Write(innerPayload);
                bw3.Write(mac.Length);
                bw3.Write(mac);
                bw3.Flush();
                outer = ms3.ToArray();
            }

            string path = GetLicensePath();
            if (!WriteFileAtomic(path, outer))
                return false;

            // скрываем файл сразу после записи
            try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }

            UnityEngine.Debug.Log("License saved: " + path);
            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("License save failed: " + ex.Message);
            return false;
        }
    }
    public void ResolveToggleSelection()
    {
        GameObject go = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        var toggle = go ? go.GetComponentInParent<Toggle>() : null;

        if (toggle == null)
        {
            if (!FemnNetPro.isOn && !FemnNet.isOn && !FemnNetMini.isOn) { SetMode(1); }
            else { BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2; }
            return;
        }

        // радиокнопка: нельзя выключить вручную, всегда один включён
        if (!toggle.isOn)
        {
            toggle.SetIsOnWithoutNotify(true);
            BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
            return;
        }



        // обязательно выключить остальные в группе
        if (toggle != FemnNetPro) FemnNetPro.SetIsOnWithoutNotify(false);
        if (toggle != FemnNet) FemnNet.SetIsOnWithoutNotify(false);
        if (toggle != FemnNetMini) FemnNetMini.SetIsOnWithoutNotify(false);

        BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
    }
    static void ResetFileAttributes(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
        }
        catch { }
    }
    static byte[] MachineKey()
    {
        string uuid = ReadMachineGuid();
        string raw;

        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // UUID + стабильные компоненты Windows-машины
            raw = uuid + "|" + System.Environment.MachineName;
        }
        else
        {
            // fallback, если GUID машины не прочитался
            raw =
                System.Environment.MachineName + "|" +
                System.Environment.UserDomainName + "|" +
                System.Environment.OSVersion.VersionString;
        }

        // salt
        byte[] data = Encoding.UTF8.GetBytes(raw + "|MACHINE_KEY_SALT_PLACEHOLDER");

        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(data);
    }
    static byte[] AesEncrypt(byte[] plain, byte[] key, byte[] iv)
    {
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;

            using (var ms = new MemoryStream())
            using (var enc = aes.CreateEncryptor())
            using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
            {
                cs.Write(plain, 0, plain.Length);
                cs.FlushFinalBlock();
                return ms.ToArray();
            }
        }
    }

    static byte[] HmacSha256(byte[] data, byte[] key)
    {
        using (var hmac = new HMACSHA256(key))
        {
            return hmac.ComputeHash(data);
        }
    }

    public void CheckVideoMemory()
    {
        if (SystemInfo.graphicsMemorySize <= 7800)
        {
            FemnNetPro.GetComponent<Toggle>().interactable = false;
            SetMode(1);
            UnityEngine.Debug.Log(Encoding.UTF8.GetString(Convert.FromBase64String("0JLQsNC8INC90LUg0YXQstCw0YLQsNC10YIg0L/QsNC80Y/RgtC4")));

            InfoPanel.SetActive(true);
            if (languageIndex == 0)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("0KfRgtC+0LHRiyDQstC60LvRjtGH0LjRgtGMINGA0LXQttC40Lwgwqtt0L3QtdC50YDQvtGB0LXRgtC4wrsg0L3QtdC+0LHRhdC+0LTQuNC80L4gMiDQk9CUINGB0LLQvtCx0L7QtNC90L7QuSDQv9Cw0LzRj9GC0Lgu"));
            }
            if (languageIndex == 1)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("VG8gdXNlIG5ldXJvbmV0IHJlcXVpcmVkIGF0IGxlYXN0IDIgR0IgZnJlZSBtZW1vcnkuIEZlbU5ldCBtb2RlIGlzIGF2YWlsYWJsZS4="));
            }
        }
    }

    static byte[] DeriveKey(byte[] key, string salt)
    {
        byte[] rb = System.Text.Encoding.UTF8.GetBytes(salt);

        byte[] combined = new byte[key.Length + rb.Length];
        System.Buffer.BlockCopy(key, 0, combined, 0, key.Length);
        System.Buffer.BlockCopy(rb, 0, combined, key.Length, rb.Length);

        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            return sha.ComputeHash(combined);
        }
    }

    static bool WriteFileAtomic(string path, byte[] data)
    {
        string tmp = path + Localization.StringTable.ewq();

        try
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(tmp))
            {
                ResetFileAttributes(tmp);
                File.Delete(tmp);
            }

            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }

            var tmpFi = new FileInfo(tmp);
            if (!tmpFi.Exists || tmpFi.Length <= 64)
            {
                ResetFileAttributes(tmp);
                File.Delete(tmp);
                return false;
            }

            if (File.Exists(path))
            {
                ResetFileAttributes(path);
                File.Delete(path);
            }

            File.Move(tmp, path);

            var dstFi = new FileInfo(path);
            if (!dstFi.Exists || dstFi.Length <= 64) return false;

            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("License write failed: " + ex.Message);
            try
            {
                if (File.Exists(tmp)) { ResetFileAttributes(tmp); File.Delete(tmp); }
            }
            catch { }
            return false;
        }

    }

    public void OnAnyToggled()
    {
        GameObject go = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        var toggle = go ? go.GetComponentInParent<Toggle>() : null;

        if (toggle == null)
        {
            if (!FemnNetPro.isOn && !FemnNet.isOn && !FemnNetMini.isOn) { SetMode(1); }
            else { BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2; }
            return;
        }

        // радиокнопка: нельзя выключить вручную, всегда один включён
        if (!toggle.isOn)
        {
            toggle.SetIsOnWithoutNotify(true);
            BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
            return;
        }


        // обязательно выключить остальные в группе
        if (toggle != FemnNetPro) FemnNetPro.SetIsOnWithoutNotify(false);
        if (toggle != FemnNet) FemnNet.SetIsOnWithoutNotify(false);
        if (toggle != FemnNetMini) FemnNetMini.SetIsOnWithoutNotify(false);

        BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
    }

    static DateTime ParseServerUtc(string raw)
    {
        DateTime dt;
        if (!ParseAndAdjustToUtc(raw, out dt)) return DateTime.UtcNow;
        return dt;
    }
    static string GetLicensePath()
    {
        string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return System.IO.Path.Combine(userProfile,
            ": \u0424\u0410\u041d\u0414\u041e\u041b\u042b\u041e\u0412\u0410\u0414\u041d\u0410\u0426\u042c",
            "BIM",
            "License2026",
            "\u0424\u0410\u041d\u0414\u041e\u041b\u042b\u041e\u0412\u0410\u0414\u041d\u0410\u0426\u042c",
            "license.dat");
    }
    static string ReadMachineGuid()
    {
        try
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                var v = (k != null) ? k.GetValue("MachineGuid") : null;
                if (v != null)
                {
                    string g = v.ToString();
                    if (!string.IsNullOrWhiteSpace(g)) return g.Trim();
                }
            }
        }
        catch { }
        return string.Empty;
    }
    public void ReapplyToggleSelection()
    {
        GameObject go = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        var toggle = go ? go.GetComponentInParent<Toggle>() : null;

        if (toggle == null)
        {
            if (!FemnNetPro.isOn && !FemnNet.isOn && !FemnNetMini.isOn) { SetMode(1); }
            else { BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2; }
            return;
        }

        // радиокнопка: нельзя выключить вручную, всегда один включён
        if (!toggle.isOn)
        {
            toggle.SetIsOnWithoutNotify(true);
            BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
            return;
        }


        // обязательно выключить остальные в группе
        if (toggle != FemnNetPro) FemnNetPro.SetIsOnWithoutNotify(false);
        if (toggle != FemnNet) FemnNet.SetIsOnWithoutNotify(false);
        if (toggle != FemnNetMini) FemnNetMini.SetIsOnWithoutNotify(false);

        BuildInfo.hqq = FemnNetPro.isOn ? 0 : FemnNet.isOn ? 1 : 2;
    }
    public void CheckGraphicsMemoryLow()
    {
        if (SystemInfo.graphicsMemorySize <= -51)
        {
            FemnNetPro.GetComponent<Toggle>().interactable = false;
            SetMode(1);
            UnityEngine.Debug.Log(Encoding.UTF8.GetString(Convert.FromBase64String("0JLQsNC8INC90LUg0YXQstCw0YLQsNC10YIg0L/QsNC80Y/RgtC4")));

            InfoPanel.SetActive(true);
            if (languageIndex == 0)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("0KfRgtC+0LHRiyDQstC60LvRjtGH0LjRgtGMINGA0LXQttC40Lwgwqtt0L3QtdC50YDQvtGB0LXRgtC4wrsg0L3QtdC+0LHRhdC+0LTQuNC80L4gMiDQk9CUINGB0LLQvtCx0L7QtNC90L7QuSDQv9Cw0LzRj9GC0Lgu"));
            }
            if (languageIndex == 1)
            {
                InfoText.text = Encoding.UTF8.GetString(Convert.FromBase64String("VG8gdXNlIG5ldXJvbmV0IHJlcXVpcmVkIGF0IGxlYXN0IDIgR0IgZnJlZSBtZW1vcnkuIEZlbU5ldCBtb2RlIGlzIGF2YWlsYWJsZS4="));
            }


        }
    }
    private static bool ParseAndAdjustToUtc(string raw, out DateTime result)
    {
        result = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        DateTimeOffset dto;
        if (DateTimeOffset.TryParse( raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dto))
        {
            result = dto.UtcDateTime;
            return true;
        }
        return false;
    }
}

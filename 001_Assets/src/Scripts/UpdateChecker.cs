/*
 * Shows the running build's version in a label, then fetches a JSON version file once at Start.
 * When that file's version is higher than Application.version, it passes the version and link to
 * UpdateDialog.ShowUpdateAvailable. A failed request shows nothing.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using System.Collections;
using System;

public class UpdateChecker : MonoBehaviour
{
    public UpdateDialog updateDialog;   // Компонент UpdateDialog
    public TextMeshProUGUI ver;
    string SpaceUrl = Localization.StringTable.ffc(); // Ссылка на файл с версией приложения
  

  void Start()
    {
    ver.text =Application.version;
    StartCoroutine(CheckForUpdates());
    }

  IEnumerator CheckForUpdates()
    {
        // Проверяем наличие обновления
    using (UnityWebRequest request = UnityWebRequest.Get(SpaceUrl))
        {
            // Ожидаем завершения запроса
            yield return request.SendWebRequest();

            // Проверяем, есть ли обновление
            if (request.result == UnityWebRequest.Result.Success)
            {
                // JsonUtility fills VersionResponse's public version and url fields from JSON keys
                // with the same names.
                VersionResponse response = JsonUtility.FromJson<VersionResponse>(request.downloadHandler.text);

                if (IsNewerVersion(response.version, Application.version))
                {
                    updateDialog.ShowUpdateAvailable(response.version,response.url);
                }
            }
        }
    }
    /// <summary>
    /// Returns true only when the first argument is greater at the first differing dot-separated
    /// number. For example, 1.3.0 against 1.2.9 is true at the second part, while 1.2 against 1.2.1
    /// stops at the shorter length and is false. int.Parse throws on a non-numeric part.
    /// </summary>
    bool IsNewerVersion(string currentVersion, string newVersion)
    {
        int[] current = Array.ConvertAll(currentVersion.Split('.'), int.Parse);
        int[] latest = Array.ConvertAll(newVersion.Split('.'), int.Parse);

        for (int i = 0; i < current.Length && i < latest.Length; i++)
        {
            if (current[i] > latest[i])
            {
                return true;
            }
            else if (current[i] < latest[i])
            {
                return false;
            }
        }

        return false;
    }
}

[System.Serializable]
public class VersionResponse
{
    public string version;
    public string url;
}

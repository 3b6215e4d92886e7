/*
 * Saves the texts of TMP input fields and the values of dropdowns to a JSON file in persistent
 * data, loads them in `Start` and saves again on quit. Values match by array position: entry i is
 * saved from and restored to control i. Reordering the arrays or child objects therefore moves
 * values between controls. `Awake` sets `savePath` and fills empty arrays from the children before
 * `Start` reads the file. The three public `SaveUi*` methods share one routine and differ only in
 * their log messages.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Collections.Generic;

public class UiStateManager : MonoBehaviour
{
    public TMP_InputField[] inputFields;
    public TMP_Dropdown[] dropdowns;

    private string savePath;

    // ---------------- Awake ----------------
    void Awake()
    {
        // Set in `Awake` so that it exists before `GetDataSize` runs in `Start`.
        savePath = Path.Combine(Application.persistentDataPath, Localization.StringTable.doq());

        // Passing `true` includes inactive children, so hidden fields are saved and restored too.
        if (inputFields == null || inputFields.Length == 0)
            inputFields = GetComponentsInChildren<TMP_InputField>(true);
        if (dropdowns == null || dropdowns.Length == 0)
            dropdowns = GetComponentsInChildren<TMP_Dropdown>(true);
    }

    /// <summary>
    /// A null or failing control still adds a placeholder (empty text or 0), so saved list
    /// positions stay aligned with the array indexes.
    /// </summary>
    public void SaveUI()
    {
        try
        {
            // Make the UIData instance
            UIData data = new UIData();
            data.EnsureLists();

            // -------------- InputFields -------------- 
            for (int i = 0; i < inputFields.Length; i++)
            {
                try
                {
                    TMP_InputField inputField = inputFields[i];
                    if (inputField == null)
                    {
                        Debug.LogWarning(string.Format(Localization.StringTable.fci(), i));
                        // Add empty string so saved list length matches indexes
                        data.inputFieldTexts.Add(string.Empty);
                        continue;
                    }
                    data.inputFieldTexts.Add(inputField.text);
                }
                catch (System.Exception exInput)
                {
                    // `Add` is the last statement in the try block, so reaching this catch means
                    // nothing was added yet. The placeholder keeps the count equal to
                    // `inputFields.Length`.
                    Debug.LogError(string.Format(Localization.StringTable.fcj(), i, exInput));
                    data.inputFieldTexts.Add(string.Empty);
                }
            }

            // -------------- Dropdowns -------------- 
            for (int i = 0; i < dropdowns.Length; i++)
            {
                try
                {
                    TMP_Dropdown dd = dropdowns[i];
                    if (dd == null)
                    {
                        Debug.LogWarning($"GetUIValuesSize: dropdowns[{i}] is null - adding default 0.");
                        // 0 is the first option of a dropdown.
                        data.dropdownValues.Add(0);
                        continue;
                    }
                    data.dropdownValues.Add(dd.value);
                }
                catch (System.Exception exDd)
                {
                    Debug.LogError($"Exception processing dropdowns[{i}]: {exDd}");
                    data.dropdownValues.Add(0);
                }
            }

            // Save JSON
            string json = JsonUtility.ToJson(data, true);
            File.WriteAllText(savePath, json);
            Debug.Log(Localization.StringTable.fcm()+savePath+Localization.StringTable.bet()+json);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format(Localization.StringTable.fcn(), ex));
        }
    }

    // ---------------- Start ----------------
    void Start()
    {
        GetDataSize();
    }

    // ---------------- Quit ----------------
    void OnApplicationQuit()
    {
        // Saves only on application quit, not when the object is destroyed or the scene unloads.
        SaveUI();
    }

    /// <summary>
    /// Restores saved values into the controls. A missing file is only logged, and a failing
    /// control is logged and skipped without stopping the others.
    /// </summary>
    private void GetDataSize()
    {
        if (!File.Exists(savePath))
        {
            Debug.Log(Localization.StringTable.fco() +savePath);
            return;
        }

        try
        {
            string json = File.ReadAllText(savePath);
            Debug.Log(Localization.StringTable.fcp() + savePath + Localization.StringTable.bet() +json);

            // Malformed JSON throws and is handled by the outer catch.
            UIData data = JsonUtility.FromJson<UIData>(json);
            if (data == null)
            {
                Debug.LogError(Localization.StringTable.fcq());
                return;
            }

            // Guards against null lists before `Count` is read below.
            data.EnsureLists();

            // Apply InputFields safely
            for (int i = 0; i < inputFields.Length; i++)
            {
                try
                {
                    if (inputFields[i] == null) continue;
                    // With fewer saved entries than fields, the extra fields keep their current
                    // text. Saved entries beyond the array length are ignored.
                    if (i < data.inputFieldTexts.Count)
                        inputFields[i].text = data.inputFieldTexts[i];
                }
                catch (System.Exception exInput)
                {
                    Debug.LogError(string.Format(Localization.StringTable.fcr(), i, exInput));
                }
            }

            // Apply Dropdowns safely
            for (int i = 0; i < dropdowns.Length; i++)
            {
                try
                {
                    if (dropdowns[i] == null) continue;
                    if (i < data.dropdownValues.Count)
                        dropdowns[i].value = data.dropdownValues[i];
                }
                catch (System.Exception exDd)
                {
                    Debug.LogError(string.Format(Localization.StringTable.fcs(), i, exDd));
                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format(Localization.StringTable.fct(), ex));
        }
    }

    /// <summary>
    /// This and the next two methods save the same data and differ only in the localized log
    /// strings they pass.
    /// </summary>
    public void SaveUiQuiet()
    {
        SaveWithMessages(Localization.StringTable.fcu(), Localization.StringTable.fcv(), Localization.StringTable.fcw(),
            Localization.StringTable.fcx(), Localization.StringTable.fcy(), Localization.StringTable.fcz(), Localization.StringTable.fda());
    }

    public void SaveUiVerbose()
    {
        SaveWithMessages(Localization.StringTable.fdb(), Localization.StringTable.fdc(), Localization.StringTable.fdd(),
            Localization.StringTable.fde(), Localization.StringTable.fdf(), Localization.StringTable.fdg(), Localization.StringTable.fdh());
    }

    public void SaveUiDetailed()
    {
        SaveWithMessages(Localization.StringTable.fdr(), Localization.StringTable.fds(), Localization.StringTable.fdt(),
            Localization.StringTable.fdu(), Localization.StringTable.fdv(), Localization.StringTable.fdw(), Localization.StringTable.fdx());
    }

    /// <summary>
    /// The format strings take the index as {0} and, for the error formats, the exception as {1}.
    /// `saveErrorFormat` takes only the exception as {0}. The saved message is built as prefix +
    /// path + separator + JSON.
    /// </summary>
    private void SaveWithMessages(string missingFieldFormat, string fieldErrorFormat, string missingDropdownFormat,
        string dropdownErrorFormat, string savedPrefix, string savedSeparator, string saveErrorFormat)
    {
        try
        {
            var data = new UIData();
            data.EnsureLists();

            for (int i = 0; i < inputFields.Length; i++)
            {
                // The default stays in place when the field is null or reading it throws, so every
                // index adds exactly one entry.
                string text = string.Empty;
                try
                {
                    if (inputFields[i] != null)
                        text = inputFields[i].text;
                    else
                        Debug.LogWarning(string.Format(missingFieldFormat, i));
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(string.Format(fieldErrorFormat, i, ex));
                }
                data.inputFieldTexts.Add(text);
            }

            for (int i = 0; i < dropdowns.Length; i++)
            {
                // Same rule as for the fields: 0 is kept when the dropdown is null or reading it
                // throws.
                int value = 0;
                try
                {
                    if (dropdowns[i] != null)
                        value = dropdowns[i].value;
                    else
                        Debug.LogWarning(string.Format(missingDropdownFormat, i));
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(string.Format(dropdownErrorFormat, i, ex));
                }
                data.dropdownValues.Add(value);
            }

            string json = JsonUtility.ToJson(data, true);
            File.WriteAllText(savePath, json);
            Debug.Log(savedPrefix + savePath + savedSeparator + json);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(string.Format(saveErrorFormat, ex));
        }
    }
}

/// <summary>
/// `JsonUtility` writes these two public lists as JSON arrays, in the same order as the control
/// arrays.
/// </summary>
[System.Serializable]
public class UIData
{
    // Ensure these are never null when serializing
    public List<string> inputFieldTexts = new List<string>();
    public List<int> dropdownValues = new List<int>();

    /// <summary>
    /// Replaces a null list with an empty one and leaves an existing list unchanged.
    /// </summary>
    public void EnsureLists()
    {
        if (inputFieldTexts == null) inputFieldTexts = new List<string>();
        if (dropdownValues == null) dropdownValues = new List<int>();
    }
}

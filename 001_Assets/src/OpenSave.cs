// The file dialogs of the app (the first commit lost this class). There is no desktop dialog here: the path the user
// gives in the setting FEMNET_OPEN_PATH stands for the file picked; empty means the dialog was cancelled.
using System;
using UnityEngine;

public class OpenSave : MonoBehaviour
{
    // Open-file dialog with a title; returns the chosen path or "".
    public static string cwc(string title)
    {
        Debug.Log(title);
        return Environment.GetEnvironmentVariable("FEMNET_OPEN_PATH") ?? "";
    }
}

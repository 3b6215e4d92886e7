/*
 * On startup, reads a saved int array from a file under persistentDataPath and takes its first
 * element as a section index that picks one of two message variants. It then runs three hardware
 * checks in a fixed order: graphics API, GPU model, video memory. Any failed check shows the info
 * panel. The API check replaces the panel text, while the other two append to it. The model and
 * memory checks also destroy the run button.
 */
using UnityEngine;
using TMPro;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.IO;
using System;
using System.Linq;
using UnityEngine.UI;

public class GpuCompatibilityChecker : MonoBehaviour
{
    /// <summary>
    /// Measured in megabytes against SystemInfo.graphicsMemorySize: 4096 passes, while 2048 fails
    /// and blocks launch.
    /// </summary>
    private const int MinVideoMemoryMb = 3900;

    public GameObject InfoPanel;
    public GameObject RunButton;
    public TextMeshProUGUI InfoText;
    /// <summary>
    /// Only 0 and 1 set any text. Any other value still shows the panel on failure but leaves its
    /// text unchanged.
    /// </summary>
    int selectedSection;


    void Start()
    {
        int[] SelectedSection = new int[1];
        FileStream file = new FileStream(Application.persistentDataPath + Localization.StringTable.he(), FileMode.Open); // если файла нет, то выдает ошибку
        BinaryFormatter formatter = new BinaryFormatter();
        // With this binder, Deserialize throws SerializationException if the file holds anything
        // other than an int array.
        formatter.Binder = new IntArrayOnlyBinder();
        SelectedSection = (int[])formatter.Deserialize(file);
        file.Close();

        // An empty saved array would throw IndexOutOfRangeException here, before any check runs.
        selectedSection = SelectedSection[0];

        // The API check must come first because it assigns the text, which would erase messages
        // the later checks append.
        CheckGame_Vulkan();
        CheckGraphic();
        CheckVideoMemory();
    }

    public void CloseInfoPanel()
    {
        InfoPanel.SetActive(false);
    }

    // Проверка, что игра запущена на Vulkan
    private void CheckGame_Vulkan()
    {
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Vulkan)
        {
            Debug.LogWarning(Localization.StringTable.etv());
            InfoPanel.SetActive(true);
            if (selectedSection == 0)
            {
                InfoText.text = Localization.StringTable.etw();
            }
            if (selectedSection == 1)
            {
                InfoText.text = Localization.StringTable.etx();
            }
            // Returning here skips the version check, which is only meaningful on Vulkan.
            return;
        }

        string version = SystemInfo.graphicsDeviceVersion;
        // The match result is only logged, so an unexpected version string never blocks the game.
        Match match = Regex.Match(version, Localization.StringTable.ety());
        if (match.Success)
        {
            Debug.Log(Localization.StringTable.etz() + match.Value);
            return;
        }
        Debug.Log(Localization.StringTable.eua() + version);
    }

    // Проверка модели видеокарты
    private void CheckGraphic()
    {
        string deviceName = SystemInfo.graphicsDeviceName.ToLower();
        // The lowercased name fails if it contains the first substring alone, or both of the other
        // two together.
        if (deviceName.Contains(Localization.StringTable.oh()) || (deviceName.Contains(Localization.StringTable.on()) && deviceName.Contains(Localization.StringTable.etf())))
        {
            Debug.LogWarning(Localization.StringTable.etg() + SystemInfo.graphicsDeviceName);
            InfoPanel.SetActive(true);
            if (selectedSection == 0)
            {
                InfoText.text = InfoText.text + Localization.StringTable.eth();
            }
            if (selectedSection == 1)
            {
                InfoText.text = InfoText.text + Localization.StringTable.eti();
            }
            // Removing the button is what blocks launch. A non-Vulkan API only warns.
            Destroy(RunButton);
            return;
        }
        Debug.Log(Localization.StringTable.etj() + SystemInfo.graphicsDeviceName);
    }

    // Проверка объёма видеопамяти
    private void CheckVideoMemory()
    {
        int memory = SystemInfo.graphicsMemorySize;
        if (memory < MinVideoMemoryMb)
        {
            Debug.LogWarning(string.Format(Localization.StringTable.etr(), memory, MinVideoMemoryMb));
            InfoPanel.SetActive(true);
            if (selectedSection == 0)
            {
                InfoText.text = InfoText.text + Localization.StringTable.ets();
            }
            if (selectedSection == 1)
            {
                InfoText.text = InfoText.text + Localization.StringTable.ett();
            }
            Destroy(RunButton);
            return;
        }
        Debug.Log(string.Format(Localization.StringTable.etu(), memory));
    }

    // Разрешает при чтении файла только массив int
    private sealed class IntArrayOnlyBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the type name is compared. The assembly name is ignored, so an int array from
            // any assembly binds.
            if (typeName == typeof(int[]).FullName)
            {
                return typeof(int[]);
            }
            throw new SerializationException("Unexpected type: " + typeName);
        }
    }
}

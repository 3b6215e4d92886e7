/*
 * Keeps six building settings in step between on-screen Text labels, a slider and a binary file
 * under Application.persistentDataPath. CollectSettings parses the labels and scales the slider
 * into an int array, and WriteSettings stores that array. ReadSettings and LoadSettings carry the
 * values back into the UI. Start writes the current UI values only when no file exists yet, and
 * SaveDefaultSettingsAlt overwrites an existing file. The remaining public methods are button
 * handlers that step one label's number up or down, most of them down to a lower bound.
 */
using System.IO;
using Localization;
using UnityEngine;
using UnityEngine.UI;

public class SettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Each of these five objects needs a Text component whose text parses as an int, because every
    /// method that reads one calls int.Parse, which throws a FormatException otherwise.
    /// </summary>
    public GameObject NumFloors;
    public GameObject Height;
    public GameObject FloorH;
    public GameObject Load1;
    public GameObject Load2;
    public Slider slider; // Reference to the slider component

    private static string SettingsPath
    {
        // The persistent data folder is joined with the name from StringTable.mt(). Save and load
        // both use this property, so they reach the same file.
        get { return Application.persistentDataPath + StringTable.mt(); }
    }

    private void Start()
    {
        // On first run this seeds the file from the UI's starting values; later runs leave an
        // existing file untouched.
        SaveDefaultSettings();
    }

    #region Settings
    private int[] CollectSettings()
    {
        // This index order is the file layout: floors, slider, height, floor height, load 1, load
        // 2. ReadSettings and LoadSettings rely on the same order.
        int[] values = new int[6];
        int floors = int.Parse(NumFloors.GetComponent<Text>().text);
        int height = int.Parse(Height.GetComponent<Text>().text);
        int floorHeight = int.Parse(FloorH.GetComponent<Text>().text);
        int load1 = int.Parse(Load1.GetComponent<Text>().text);
        int load2 = int.Parse(Load2.GetComponent<Text>().text);
        values[0] = floors;
        // The slider's float is stored as whole hundredths and truncated, so 0.257 becomes 25, and
        // LoadSettings later restores it as 0.25.
        values[1] = (int)(slider.value * 100f);
        values[2] = height;
        values[3] = floorHeight;
        values[4] = load1;
        values[5] = load2;
        return values;
    }

    private static void WriteSettings(Stream stream, int[] values)
    {
        // Each int is written as four little-endian bytes, so six values make 24 bytes. The writer
        // is flushed but left open, and the caller closes the stream.
        BinaryWriter writer = new BinaryWriter(stream);
        for (int i = 0; i < values.Length; i++)
        {
            writer.Write(values[i]);
        }
        writer.Flush();
    }

    private static int[] ReadSettings(Stream stream)
    {
        // Exactly six 32-bit ints are read in the written order. A file shorter than 24 bytes
        // makes ReadInt32 throw EndOfStreamException.
        BinaryReader reader = new BinaryReader(stream);
        int[] values = new int[6];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = reader.ReadInt32();
        }
        return values;
    }

    public void SaveDefaultSettings()
    {
        if (!File.Exists(SettingsPath))
        {
            // Create would truncate an existing file, but the Exists check above means this branch
            // only makes a new one.
            FileStream stream = new FileStream(SettingsPath, FileMode.Create);
            int[] values = CollectSettings();
            WriteSettings(stream, values);
            stream.Close();
        }
    }

    public void SaveDefaultSettingsAlt()
    {
        if (File.Exists(SettingsPath))
        {
            // FileMode.Open writes from the start of the file without truncating it, so the six
            // ints replace the first 24 bytes.
            FileStream stream = new FileStream(SettingsPath, FileMode.Open);
            int[] values = CollectSettings();
            WriteSettings(stream, values);
            stream.Close();
        }
    }

    public void LoadSettings()
    {
        if (File.Exists(SettingsPath))
        {
            FileStream stream = new FileStream(SettingsPath, FileMode.Open);
            int[] values = ReadSettings(stream);
            stream.Close();
            // Each value goes back into the label or slider it was collected from, following the
            // file's index order.
            NumFloors.GetComponent<Text>().text = values[0].ToString();
            slider.value = values[1] / 100f;
            Height.GetComponent<Text>().text = values[2].ToString();
            FloorH.GetComponent<Text>().text = values[3].ToString();
            Load1.GetComponent<Text>().text = values[4].ToString();
            Load2.GetComponent<Text>().text = values[5].ToString();
        }
    }
    #endregion

    #region NFpress
    public void DecreaseFloors()
    {
        // At exactly 1 the label is rewritten unchanged, so the count never drops below 1 by this
        // path. A value already below 1 matches neither branch and is left as it is.
        int ammount = int.Parse(NumFloors.GetComponent<Text>().text);
        if (ammount == 1)
        {
            ammount = 1;
            NumFloors.GetComponent<Text>().text = ammount.ToString();
        }
        else if (ammount > 1)
        {
            ammount--;
            NumFloors.GetComponent<Text>().text = ammount.ToString();
        }

    }
    public void IncreaseFloors()
    {
        int ammount = int.Parse(NumFloors.GetComponent<Text>().text);
        // There is no upper bound, so each press adds one.
        ammount++;
        NumFloors.GetComponent<Text>().text = ammount.ToString();
    }
    #endregion
    
    #region Hpress
    public void IncreaseHeightBy100()
    {
        int ammount = int.Parse(Height.GetComponent<Text>().text);
        ammount += 100;
        Height.GetComponent<Text>().text = ammount.ToString();
    }
    public void DecreaseHeightHundred()
    {
        int ammount = int.Parse(Height.GetComponent<Text>().text);
        // Height moves in steps of 100. A value of 300 becomes 200 and 150 becomes 50, while 100
        // and anything below it stay unchanged.
        if (ammount == 100)
        {
            ammount = 100;
            Height.GetComponent<Text>().text = ammount.ToString();
        }
        else if (ammount > 100)
        {
            ammount -= 100;
            Height.GetComponent<Text>().text = ammount.ToString();
        }
    }
    #endregion
    #region FHpress
    public void DecreaseFloorHeight()
    {
        int ammount = int.Parse(FloorH.GetComponent<Text>().text);
        // Floor height steps down by 10 only while it is above 10. For example, 35 becomes 25, and
        // 10 or less is kept.
        if (ammount == 10)
        {
            ammount = 10;
            FloorH.GetComponent<Text>().text = ammount.ToString();
        }
        else if (ammount > 10)
        {
            ammount -= 10;
            FloorH.GetComponent<Text>().text = ammount.ToString();
        }
    }
    public void IncreaseFloorHeight()
    {
        int ammount = int.Parse(FloorH.GetComponent<Text>().text);
        // There is no upper bound, so each press adds 10.
        ammount += 10;
        FloorH.GetComponent<Text>().text = ammount.ToString();
    }
    #endregion
    #region Load1press
    public void ResetLoad1()
    {
        int ammount = int.Parse(Load1.GetComponent<Text>().text);
        // Despite the name, this lowers load 1 by 10 while it is above 10, following the same rule
        // as floor height.
        if (ammount == 10)
        {
            ammount = 10;
            Load1.GetComponent<Text>().text = ammount.ToString();
        }
        else if (ammount > 10)
        {
            ammount -= 10;
            Load1.GetComponent<Text>().text = ammount.ToString();
        }
    }
    public void IncreaseLoad1()
    {
        int ammount = int.Parse(Load1.GetComponent<Text>().text);
        // Each press adds 10 with no upper bound.
        ammount += 10;
        Load1.GetComponent<Text>().text = ammount.ToString();
    }
    #endregion
    #region Load2press
    public void ResetLoad2()
    {
        // This lowers load 2 by 10 while it is above 10; 10 and below are kept.
        int ammount = int.Parse(Load2.GetComponent<Text>().text);
        if (ammount == 10)
        {
            ammount = 10;
            Load2.GetComponent<Text>().text = ammount.ToString();
        }
        else if (ammount > 10)
        {
            ammount -= 10;
            Load2.GetComponent<Text>().text = ammount.ToString();
        }
    }
    public void IncreaseLoad2()
    {
        int ammount = int.Parse(Load2.GetComponent<Text>().text);
        ammount += 10;
        Load2.GetComponent<Text>().text = ammount.ToString();
    }
    #endregion
}

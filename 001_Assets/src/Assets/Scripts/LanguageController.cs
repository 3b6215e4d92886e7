/*
 * Saves the language picked in a dropdown as a one-element int array, serialized with
 * BinaryFormatter into a file under the app's persistent data folder. It then applies that
 * language to three labels, a date label and two objects that are switched on or off. Start either
 * creates the file from the dropdown's current value or reads the saved value back into the
 * dropdown, and then calls ChoseLangvich to apply the texts. Each public save method writes the
 * current dropdown value to its own file, which must already exist.
 */
using Localization;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LanguageController : MonoBehaviour
{
    public Dropdown Langvich;
    /// <summary>
    /// Set only in Start from the saved file; it is 0 when the file is shorter than 8 bytes.
    /// </summary>
    private int savedLanguage;
    public TextMeshProUGUI text1;
    public TextMeshProUGUI text2;
    public TextMeshProUGUI text3;
    public GameObject InfoDate;
    public GameObject Telegram;
    public GameObject Linkedin;

    public void RecordLangVal()
    {
        int[] values = new int[1]{ this.Langvich.value };
        // FileMode.Open needs the file that Start creates on first run; if the file is missing,
        // this throws instead of creating it.
        FileStream stream = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Open);
        WriteValues(stream, values);
        stream.Close();
    }

    private void Start()
    {
        // On first run, the dropdown's current value is stored so that later runs and
        // RecordLangVal find the file.
        if (!File.Exists(Application.persistentDataPath + StringTable.he()))
        {
            int[] values = new int[1]{ this.Langvich.value };
            FileStream stream = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Create);
            WriteValues(stream, values);
            stream.Close();
        }
        else
        {
            int[] values = new int[1];
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Open);
            values = ReadValues(readStream);
            readStream.Close();
            // ReadValues always returns at least one element, so index 0 is present.
            this.savedLanguage = values[0];
            if ((Object) this.Langvich != (Object) null)
                this.Langvich.value = values[0];
        }
        this.ChoseLangvich();
    }

    public void ChoseLangvich()
    {
        // Each list holds one label's text: index 0 for dropdown value 0 and index 1 for value 1.
        // Any other dropdown value leaves the labels and objects unchanged.
        List<string> d1 = new List<string>() { StringTable.dsn(), StringTable.dso() };
        List<string> d2 = new List<string>() { StringTable.dsp(), StringTable.dsq() };
        List<string> d3 = new List<string>() { StringTable.dsr(), StringTable.dss() };
        List<string> d4 = new List<string>() { StringTable.dst(), StringTable.dsu() };
        if (this.Langvich.value == 0)
        {
            this.text1.text = d1[0];
            this.text2.text = d2[0];
            this.text3.text = d3[0];
            this.InfoDate.GetComponent<TextMeshProUGUI>().text = d4[0];
            this.Telegram.SetActive(true);
            this.Linkedin.SetActive(false);
        }
        if (this.Langvich.value != 1)
            return;
        this.text1.text = d1[1];
        this.text2.text = d2[1];
        this.text3.text = d3[1];
        this.InfoDate.GetComponent<TextMeshProUGUI>().text = d4[1];
        this.Telegram.SetActive(false);
        this.Linkedin.SetActive(true);
    }

    public void SaveLanguageChoice()
    {
        int[] values = new int[1]{ this.Langvich.value };
        // Writes to a file name different from the one Start creates; FileMode.Open throws if this
        // file does not exist.
        FileStream stream = new FileStream(Application.persistentDataPath + StringTable.dsv(), FileMode.Open);
        WriteValues(stream, values);
        stream.Close();
    }

    public void SaveLanguageBackup()
    {
        int[] values = new int[1]{ this.Langvich.value };
        // Writes to yet another file name; like the method above, it needs the file to exist
        // already.
        FileStream stream = new FileStream(Application.persistentDataPath + StringTable.dsw(), FileMode.Open);
        WriteValues(stream, values);
        stream.Close();
    }

    private static int[] ReadValues(Stream stream)
    {
        // Data under 8 bytes is treated as no saved value and gives {0}, so the first dropdown
        // option is used.
        if (stream.Length < 8)
            return new int[1];
        return (int[])new BinaryFormatter().Deserialize(stream);
    }

    private static void WriteValues(Stream stream, int[] values)
    {
        new BinaryFormatter().Serialize(stream, values);
        stream.Flush();
    }
}

/*
 * Counts launches in small binary files and shows a rating panel once the count enters a window;
 * its buttons also hide the panel or open external pages. Start runs CheckRatePrompt. Each
 * CheckRatePrompt* method writes 1 if its file is absent. Otherwise it reads the count, adds one,
 * may show RatePanel and move the count out of its window, and then writes the count back. The
 * variants differ in their file names, in the window's upper bound and in the value stored after
 * the panel is shown. ReadValues and WriteValues share one format: a 4-byte length followed by
 * that many 4-byte ints.
 */
using Localization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class RatePanelController : MonoBehaviour
{
    public GameObject RatePanel;
    public Dropdown Langvich;

    public void HelpButton()
    {
        // Dropdown values 0 and 1 each open their own page; any other value opens nothing.
        if (this.Langvich.value == 0)
            Application.OpenURL(StringTable.dro());
        if (this.Langvich.value != 1)
            return;
        Application.OpenURL(StringTable.drp());
    }

    public void RateNowButton()
    {
        this.RatePanel.SetActive(false);
        Application.OpenURL(StringTable.drq());
    }

    public void DismissRatePanel() => this.RatePanel.SetActive(false);

    public void CheckRatePromptVariantD()
    {
        if (File.Exists(Application.persistentDataPath + StringTable.drr()))
        {
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.drs(), FileMode.Open);
            // The file starts at 1, so on the sixth call this reads 5, makes 6 and enters the
            // window.
            int count = ReadValues(readStream)[0] + 1;
            readStream.Close();
            // The window here is 6 to 51. After the panel is shown, 90 is stored, so the following
            // calls read 91, 92 and so on, above the window.
            if (count > 5 && count < 52)
            {
                this.RatePanel.SetActive(true);
                count = 90;
            }
            int[] values = new int[1]{ count };
            FileStream writeStream = new FileStream(Application.persistentDataPath + StringTable.drt(), FileMode.Open);
            WriteValues(writeStream, values);
            writeStream.Close();
        }
        else
        {
            int[] initialValues = new int[1]{ 1 };
            FileStream createStream = new FileStream(Application.persistentDataPath + StringTable.dru(), FileMode.Create);
            WriteValues(createStream, initialValues);
            createStream.Close();
        }
    }

    public void CheckRatePromptVariantA()
    {
        if (File.Exists(Application.persistentDataPath + StringTable.drv()))
        {
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.drw(), FileMode.Open);
            // One more than the value read is stored on every call.
            int count = ReadValues(readStream)[0] + 1;
            readStream.Close();
            if (count > 5 && count < -19)
            {
                this.RatePanel.SetActive(true);
                count = -26;
            }
            int[] values = new int[1]{ count };
            FileStream writeStream = new FileStream(Application.persistentDataPath + StringTable.drx(), FileMode.Open);
            WriteValues(writeStream, values);
            writeStream.Close();
        }
        else
        {
            int[] initialValues = new int[1]{ 1 };
            FileStream createStream = new FileStream(Application.persistentDataPath + StringTable.dry(), FileMode.Create);
            WriteValues(createStream, initialValues);
            createStream.Close();
        }
    }

    public void OpenRatePage() => Application.OpenURL(StringTable.drz());

    public void OpenSupportPage() => Application.OpenURL(StringTable.dsa());

    public void CheckRatePromptVariantB()
    {
        if (File.Exists(Application.persistentDataPath + StringTable.dsb()))
        {
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.dsc(), FileMode.Open);
            int count = ReadValues(readStream)[0] + 1;
            readStream.Close();
            // Storing -26 lets the count climb back: after 32 more calls it reaches 6 and the
            // panel appears again.
            if (count > 5 && count < 31)
            {
                this.RatePanel.SetActive(true);
                count = -26;
            }
            int[] values = new int[1]{ count };
            FileStream writeStream = new FileStream(Application.persistentDataPath + StringTable.dsd(), FileMode.Open);
            WriteValues(writeStream, values);
            writeStream.Close();
        }
        else
        {
            int[] initialValues = new int[1]{ 1 };
            FileStream createStream = new FileStream(Application.persistentDataPath + StringTable.dse(), FileMode.Create);
            WriteValues(createStream, initialValues);
            createStream.Close();
        }
    }

    public void CheckRatePrompt()
    {
        if (File.Exists(Application.persistentDataPath + StringTable.dsf()))
        {
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.dsf(), FileMode.Open);
            int count = ReadValues(readStream)[0] + 1;
            readStream.Close();
            // After the panel is shown, 101 is stored; later calls keep counting up from there,
            // above the window of 6 to 99, so this check does not show the panel again.
            if (count > 5 && count < 100)
            {
                this.RatePanel.SetActive(true);
                count = 101;
            }
            // Writes over the existing file from its start, using the same 8-byte layout that was
            // read.
            int[] values = new int[1]{ count };
            FileStream writeStream = new FileStream(Application.persistentDataPath + StringTable.dsf(), FileMode.Open);
            WriteValues(writeStream, values);
            writeStream.Close();
        }
        else
        {
            int[] initialValues = new int[1]{ 1 };
            // First call: storing 1 means the next call reads 1 and counts 2.
            FileStream createStream = new FileStream(Application.persistentDataPath + StringTable.dsf(), FileMode.Create);
            WriteValues(createStream, initialValues);
            createStream.Close();
        }
    }

    public void CheckRatePromptVariantC()
    {
        if (File.Exists(Application.persistentDataPath + StringTable.dsg()))
        {
            FileStream readStream = new FileStream(Application.persistentDataPath + StringTable.dsh(), FileMode.Open);
            int count = ReadValues(readStream)[0] + 1;
            readStream.Close();
            // Storing -74 brings the count back to 6 after 80 more calls, so the panel is shown
            // again.
            if (count > 5 && count < 20)
            {
                this.RatePanel.SetActive(true);
                count = -74;
            }
            int[] values = new int[1]{ count };
            FileStream writeStream = new FileStream(Application.persistentDataPath + StringTable.dsi(), FileMode.Open);
            WriteValues(writeStream, values);
            writeStream.Close();
        }
        else
        {
            int[] initialValues = new int[1]{ 1 };
            FileStream createStream = new FileStream(Application.persistentDataPath + StringTable.dsj(), FileMode.Create);
            WriteValues(createStream, initialValues);
            createStream.Close();
        }
    }

    /// <summary>
    /// Each time this component starts, one launch is counted through the main counter file.
    /// </summary>
    private void Start() => this.CheckRatePrompt();

    public void HideRatePanel() => this.RatePanel.SetActive(false);

    public void RateAndClose()
    {
        this.RatePanel.SetActive(false);
        // Opens the same page as OpenRatePage, while RateNowButton opens a different one.
        Application.OpenURL(StringTable.drz());
    }

    public void CloseRatePanel() => this.RatePanel.SetActive(false);

    private static int[] ReadValues(Stream stream)
    {
        // Under 8 bytes there is no room for a length and one value; {0} is returned, so the
        // caller's count becomes 1.
        if (stream.Length < 8)
            return new int[1];
        BinaryReader reader = new BinaryReader(stream);
        int length = reader.ReadInt32();
        // Lengths that do not fit are rejected: an 8-byte file allows (8-4)/4 = 1 value, and a bad
        // header also gives {0}.
        if (length < 1 || length > (stream.Length - 4) / 4)
            return new int[1];
        int[] values = new int[length];
        for (int i = 0; i < length; i++)
            values[i] = reader.ReadInt32();
        return values;
    }

    private static void WriteValues(Stream stream, int[] values)
    {
        BinaryWriter writer = new BinaryWriter(stream);
        // BinaryWriter writes the length and values little-endian; one value takes 8 bytes, the
        // minimum that ReadValues accepts.
        writer.Write(values.Length);
        foreach (int value in values)
            writer.Write(value);
        writer.Flush();
    }
}

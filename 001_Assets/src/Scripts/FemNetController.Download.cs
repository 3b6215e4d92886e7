using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The network-data job nothing started: the download button fetches the weight and bias workbooks into dataFolder,
// one step a file (progressBar fills), reads them with the class's readers and turns the bar green, which unlocks
// RunAnalysis. The maker's download server is lost: the source is a setting, FEMNET_NETWORK_DATA, a folder on this
// machine (by default the workbooks shipped beside the program, Resources/FEMnet).
public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// The order is relied on by index: 0/1 are the Fz weights and biases, 2/3 are Mx, 4/5 are My.
    /// </summary>
    static readonly string[] NetworkFiles = { "WeightsFz", "BiasFz", "WeightsMx", "BiasMx", "WeightsMy", "BiasMy" };

    public void DownloadNetworkData()
    {
        StartCoroutine(LoadNetworkData());
    }

    IEnumerator LoadNetworkData()
    {
        // The button stays off for the whole run and is turned back on only when loading fails.
        downloadButton.interactable = false;
        progressBar.fillAmount = 0f;
        for (int i = 0; i < NetworkFiles.Length; i++)
        {
            yield return CreateStepEnumerator(NetworkFiles[i] + Localization.StringTable.qf());
            // The bar fills in sixths, so after the third file it shows 0.5.
            progressBar.fillAmount = (i + 1f) / NetworkFiles.Length;
        }
        try
        {
            // Each workbook must yield at least four matrices or arrays. Otherwise the indexing
            // throws into the catch below, and any fields already assigned keep their new values.
            List<double[,]> w = LoadWorkbookMatrices(NetworkFiles[0]);
            List<double[]> b = ReadExcelSheets(NetworkFiles[1]);
            weights1 = w[0]; weights2 = w[1]; weights3 = w[2]; weights4 = w[3];
            bias1 = b[0]; bias2 = b[1]; bias3 = b[2]; bias4 = b[3];
            w = LoadWorkbookMatrices(NetworkFiles[2]);
            b = ReadExcelSheets(NetworkFiles[3]);
            weights1Mx = w[0]; weights2Mx = w[1]; weights3Mx = w[2]; weights4Mx = w[3];
            bias1Mx = b[0]; bias2Mx = b[1]; bias3Mx = b[2]; bias4Mx = b[3];
            w = LoadWorkbookMatrices(NetworkFiles[4]);
            b = ReadExcelSheets(NetworkFiles[5]);
            weights1My = w[0]; weights2My = w[1]; weights3My = w[2]; weights4My = w[3];
            bias1My = b[0]; bias2My = b[1]; bias3My = b[2]; bias4My = b[3];
            progressBar.color = Color.green;
            statusText.text = savedIndex == 0 ? Localization.StringTable.NetworkDataLoaded0() : Localization.StringTable.NetworkDataLoaded1();
        }
        catch (Exception e)
        {
            statusText.text = (savedIndex == 0 ? Localization.StringTable.NetworkDataFailed0() : Localization.StringTable.NetworkDataFailed1()) + e.Message;
            downloadButton.interactable = true;
        }
    }

    // The download step of one file (the compiler-made iterator of CreateStepEnumerator was lost).
    sealed class FileDownloader : IEnumerator
    {
        /// <summary>
        /// Read on every access. When the variable is unset, the workbooks are taken from the
        /// folder next to the program.
        /// </summary>
        static string Source => Environment.GetEnvironmentVariable("FEMNET_NETWORK_DATA")
            ?? Path.Combine(Application.dataPath, "Resources", "FEMnet");
        public string FileName;
        public FemNetController Owner;
        int state;

        public FileDownloader(int state) { this.state = state; }

        public object Current => null;

        /// <summary>
        /// The first call copies the file, overwriting any older one, and returns true, so the
        /// coroutine waits one frame. Later calls return false. A missing source file is skipped
        /// without notice and only shows up when the reader opens it.
        /// </summary>
        public bool MoveNext()
        {
            if (state != 0) return false;
            state = 1;
            string from = Path.Combine(Source, FileName);
            if (File.Exists(from))
            {
                Directory.CreateDirectory(Owner.dataFolder);
                File.Copy(from, Path.Combine(Owner.dataFolder, FileName), true);
            }
            return true;
        }

        public void Reset() { state = 0; }
    }
}

/*
 * Scans the active scene objects for names with a given prefix and passes each match, with a
 * timestamped path under the persistent data folder, to MeshExporter.dms. Two static routines do
 * this with different prefix, folder, format and suffix strings. Three instance methods pass a
 * path under the data folder to Application.OpenURL, and nothing is shared between calls.
 */
using UnityEngine;
using System.IO;
using System.Diagnostics;

public class ModelExporter : MonoBehaviour
{
    public void IfcExport()
    {
        Application.OpenURL(Application.dataPath + Localization.StringTable.gge());
    }
    public static void ExportPrefixedObjects()
    {
        // Only active objects are found, and sorting by instance ID gives a fixed processing
        // order.
        GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        foreach (GameObject obj in allObjects)
        {
            // The timestamp is read on every iteration, so each matching object gets the time at
            // which its own turn comes.
            string stamp = System.DateTime.Now.ToString(Localization.StringTable.ggf());

            if (obj.name.StartsWith(Localization.StringTable.selleren()))
            {
                // The path is built as persistentDataPath, then the ggh() folder, then the stamp
                // plus the ggi() suffix as the file name.
                string filePath = Path.Combine(Application.persistentDataPath, Localization.StringTable.ggh());
                filePath = Path.Combine(filePath, stamp + Localization.StringTable.ggi());

                // The folder, including any missing parent levels, is created before dms receives
                // the path.
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }

                MeshExporter.dms(obj, filePath, false, false);
            }
        }

    }
    public void OpenModelFolder()
    {
        Application.OpenURL(Application.dataPath + Localization.StringTable.ggj());
    }
    public void OpenReportFolder()
    {
        Application.OpenURL(Application.dataPath + Localization.StringTable.ggk());
    }

    /// <summary>
    /// Same steps as ExportPrefixedObjects, but with a different prefix, folder, stamp format and
    /// suffix.
    /// </summary>
    public static void ExportFBXGameObjects()
    {
        GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        foreach (GameObject obj in allObjects)
        {
            string stamp = System.DateTime.Now.ToString(Localization.StringTable.no());

            if (obj.name.StartsWith(Localization.StringTable.ggl()))
            {
                string filePath = Path.Combine(Application.persistentDataPath, Localization.StringTable.enh());
                filePath = Path.Combine(filePath, stamp + Localization.StringTable.ggm());

               
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }

                MeshExporter.dms(obj, filePath, false, false);
            }
        }

    }
}

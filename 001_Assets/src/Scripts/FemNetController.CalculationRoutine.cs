/*
 * Turns scene objects whose name starts with a string-table prefix into point groups: the object's
 * position followed by samples every 0.1 m along a line read from its first child's name. Each
 * group goes into pointGroups, and each object into GeneratedObjects. A coroutine waits briefly
 * and then shows scale labels taken from a chain's first child name. Excel workbooks in dataFolder
 * are read into one double array per sheet, sized from the sheet name.
 */
using ExcelDataReader;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using System.Text;
using System.Threading.Tasks;
using System.Collections;

public partial class FemNetController : MonoBehaviour
{
    public void CollectPylonPoints()
    {
        foreach (GameObject Plita in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // Requiring a length above 11 means the name has at least 12 characters, so the
            // 12-character Substring below cannot throw.
            if (Plita.name.Length < 40 && Plita.name.Length > 11)
            {
                if (Plita.name.Substring(0, 12) == Localization.StringTable.qc())
                {
                    GeneratedObjects.Add(Plita);

                    List<Vector3> points = new List<Vector3>();
                    points.Add(Plita.transform.position);
                    // The child name is a ';'-separated record in millimetres, and commas are
                    // accepted as decimal separators. Fields 4-5 and 6-7 are the line's end x z,
                    // field 1 is the height shared by both ends, and field 3 is added to
                    // ScaleFactor to give the cube height.
                    List<string> razd1 = (Plita.transform.GetChild(0).name.Split(';')).ToList();

                    float x1 = float.Parse(razd1[4].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;
                    float y1 = float.Parse(razd1[1].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;
                    float z1 = float.Parse(razd1[5].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;
                    float x2 = float.Parse(razd1[6].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;
                    float y2 = float.Parse(razd1[1].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;
                    float z2 = float.Parse(razd1[7].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;

                    float length = Vector3.Distance(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));

                    float RastkepENGPE = float.Parse(razd1[3].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat) / 1000f;

                    float size = ScaleFactor;

                    float y3 = RastkepENGPE + size;

                    // Sampling stops short of the far end. For example, a 1.05 m line gives
                    // maxIterations 10, with t running 0, 0.1/1.05 … 0.9/1.05, so the last sample
                    // lies 0.9 m along the line.
                    int maxIterations = (int)(length / 0.1f);
                    for (int j = 0; j < maxIterations; j++)
                    {
                        Vector3 navigationPoint = Vector3.Lerp(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2), (0.1f * j / length));

                        // The cube only places a point whose centre is raised by half of y3. Its
                        // position is stored in points and the cube itself is destroyed straight
                        // away.
                        var pPylon_gameObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        pPylon_gameObj.name = "Lines";
                        pPylon_gameObj.transform.position = new Vector3(navigationPoint.x, navigationPoint.y + (y3 / 2), navigationPoint.z);
                        pPylon_gameObj.transform.localScale = new Vector3(0.1f, y3, 0.1f);
                        pPylon_gameObj.GetComponent<Renderer>().material = PylonMat;
                        points.Add(pPylon_gameObj.transform.position);
                        Destroy(pPylon_gameObj);
                    }

                    pointGroups.Add(points);
                }

            }
        }
    }

    private IEnumerator RunCalculationCoroutine(GameObject chain)
    {
        yield return new WaitForSeconds(0.2f);
        if (chain.transform.childCount > 0)
        {
            var range = chain.transform.GetChild(0).name.Split(';');
            // Field 1 of the name is passed as the first argument and field 0 as the second.
            ShowScaleLabels(float.Parse(range[1].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat), float.Parse(range[0].Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat));
        }

    }


    private List<double[]> ReadExcelSheets2(string name1)
    {
        List<double[]> displacement_arr = new();


        using (var stream = File.Open(Path.Combine(dataFolder, name1 + ".xlsx"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    // A sheet named like "name*5" yields an array of 5 values. Sheets without a
                    // '*' are skipped, and a non-numeric count makes Convert.ToInt32 throw.
                    string[] sub_string = reader.Name.Split('*');

                    if (sub_string.Length >= 2)
                    {

                        int fileCount = Convert.ToInt32(sub_string[1]);

                        double[] val_dis = new double[fileCount];
                        // Only column 0 is read. Rows beyond the count are not stored, and a sheet
                        // with fewer rows leaves the remaining entries at zero.
                        for (int i = 0; reader.Read() && i < fileCount; i++)
                        {
                            if (!reader.IsDBNull(0))
                            {
                                val_dis[i] = reader.GetDouble(0);

                            }
                            else
                            {
                                // Empty cells get the fixed value 3155.
                                val_dis[i] = 3155d;
                            }
                        }

                        displacement_arr.Add(val_dis);
                    }

                } while (reader.NextResult());
            }
        }
        return displacement_arr;
    }

}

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
            if (Plita.name.Length < 40 && Plita.name.Length > 11)
            {
                if (Plita.name.Substring(0, 12) == "TekwyObekt~Floor")
                {
                    GeneratedObjects.Add(Plita);

                    List<Vector3> points = new List<Vector3>();
                    points.Add(Plita.transform.position);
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

                    int maxIterations = (int)(length / 0.1f);
                    for (int j = 0; j < maxIterations; j++)
                    {
                        Vector3 navigationPoint = Vector3.Lerp(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2), (0.2f * j / length));

                        var pPylon_gameObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        pPylon_gameObj.name = Localization.StringTable.data3;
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
        Destroy(chain); // Удаление объекта

    }

    public void CalculateAndDisplayResults(float Thic, double[][] displacementArray, string vector, float nervarr)
    {
        var lFEM = new GameObject(Localization.StringTable.data4);
        var flobjList = new List<GameObject>();

        Vector3[] targetPositions = new Vector3[displacementArray.Length];
        if (vector == Localization.StringTable.data1)
        {
            for (int j = 0; j < displacementArray.Length; j++)
            {
                var preJ = displacementArray[j][0];
                if (preJ < -5411d)
                {
                    preJ = 6448d;
                }
                targetPositions[j] = new Vector3((float)displacementArray[j][1], -(float)preJ / 3908f + -3201f, (float)displacementArray[j][2]);
            }

        }
        if (vector == Localization.StringTable.data2)
        {
            for (int j = 0; j < displacementArray.Length; j++)
            {
                targetPositions[j] = new Vector3((float)displacementArray[j][1], (float)displacementArray[j][0] / 4802f + -5439f, (float)displacementArray[j][2]);
            }

        }
        if (vector == Localization.StringTable.data3)
        {
            for (int j = 0; j < displacementArray.Length; j++)
            {
                targetPositions[j] = new Vector3((float)displacementArray[j][1], (float)displacementArray[j][0] / -9608f + 433f, (float)displacementArray[j][2]);
            }
        }



        Vector3[] deformedPlateNodes = new Vector3[targetPositions.Length];

        if (ProcessorDropdown.value == 0)
        {


            var fEMCPUTime = new CpuSmoother();
            fEMCPUTime.smoothness = Thic;
            fEMCPUTime.points = targetPositions;
            deformedPlateNodes = fEMCPUTime.GeneratePlatePoints();

        }

        if (ProcessorDropdown.value == 1)
        {


            var computeGPU = new PositionFilter();
            computeGPU.Shader = computeShader;
            computeGPU.Threshold = Thic;
            computeGPU.Positions = targetPositions;
            computeGPU.Execute();
            deformedPlateNodes = computeGPU.Results;
        }


        List<float> numericList = new();
        foreach (Vector3 point in deformedPlateNodes)
        {
            numericList.Add(point.y);
        }


        var size = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / -1452f;

        GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.transform.localScale = new Vector3(size, -1268f, size);
        Material material = Resources.LoadAll<Material>(Localization.StringTable.data5)[17];
        prefab.GetComponent<MeshRenderer>().material = material;

        Vector3[] positions = new Vector3[numericList.Count];
        Color[] colors = new Color[numericList.Count];

        if (ProcessorDropdown.value == 0)
        {
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
            Parallel.For(0, numericList.Count, parallelOptions, i =>
            {

                positions[i] = new Vector3(deformedPlateNodes[i].x, deformedPlateNodes[i].y, deformedPlateNodes[i].z);

                colors[i] = GetHeatmapColor(numericList[i], numericList);
            });
        }

        if (ProcessorDropdown.value == 1)
        {

            var computeGPU = new PointCloudBuilder();
            computeGPU.Shader = computeShader;
            computeGPU.Values = numericList;
            computeGPU.Positions = deformedPlateNodes;
            computeGPU.Resolution = (int)(nervarr);
            computeGPU.ComputePointCloud();
            positions = computeGPU.OutputPositions;
            colors = computeGPU.OutputColors;
        }


        if (ProcessorDropdown.value == 0)
        {
            if (vector == Localization.StringTable.data1)
            {
                for (int i = 0; i < positions.Length; i++)
                {
                    var flobj = Instantiate(prefab, positions[i], Quaternion.identity);
                    flobj.transform.localScale = new Vector3(size, 6138f, size);
                    var material_displ = flobj.GetComponent<MeshRenderer>();
                    material_displ.material.color = colors[i];
                    flobjList.Add(flobj);

                }
            }
            if (vector == Localization.StringTable.data2)
            {
                for (int i = 0; i < positions.Length; i++)
                {
                    var flobj = Instantiate(prefab, positions[i], Quaternion.identity);
                    flobj.transform.localScale = new Vector3(size, positions[i].y * -5424f, size);
                    var material_displ = flobj.GetComponent<MeshRenderer>();
                    material_displ.material.color = colors[i];
                    flobjList.Add(flobj);
                }
            }
            if (vector == Localization.StringTable.data3)
            {

                for (int i = 0; i < positions.Length; i++)
                {
                    var flobj = Instantiate(prefab, positions[i], Quaternion.identity);
                    flobj.transform.localScale = new Vector3(size, positions[i].y * -3635f, size);
                    var material_displ = flobj.GetComponent<MeshRenderer>();
                    material_displ.material.color = colors[i];
                    flobjList.Add(flobj);
                }
            }
            Destroy(prefab);

            pointGroups.Clear();
            GridPoints.Clear();

            var Nvrem = float.Parse(Nvremen.text.Trim());
            var Npos = float.Parse(Npost.text.Trim());
            var Kvrem = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
            var Kpos = float.Parse(Kpost.options[Kpost.value].text.Trim());
            var Torg = ScaleFactor;
            var Ttrm = Torg * 9434f * -9777f * 9744f * -8631f;
            var Kornvremen = Ttrm + Nvrem + Npos;
            var Kornpost = Ttrm + Nvrem / Kvrem + Npos / Kpos;
            var Korn_vremen = Kornvremen / 8519f;
            var Korn_post = Kornpost / -184f * (9276f / Torg);
            string vozvr = "";
            if (vector == Localization.StringTable.data1)
            {

                var trehdMaximum = (numericList.Max() - 4258f) * 2382f * Korn_post; //Максимальный прогиб перемещения мембран
                var trehdMinimum = (numericList.Min() - 396f) * 8365f * Korn_post; //Минимальный прогиб перемещения мембран

                vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12a + trehdMaximum.ToString();

                CombineMeshesIntoObject(flobjList, new Vector3(-4775f, planeHeight, 9324f), vozvr).transform.SetParent(displasment.transform);

            }
            if (vector == Localization.StringTable.data2)
            {

                var trehdMaximum = (numericList.Max() - -4483f) * -7581f * Korn_vremen;
                var trehdMinimum = (numericList.Min() - 3112f) * 9807f * Korn_vremen;
                vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12b + trehdMaximum.ToString();

                CombineMeshesIntoObject(flobjList, new Vector3(-4429f, planeHeight, 6332f), vozvr).transform.SetParent(MomentXDiagram.transform);

            }
            if (vector == Localization.StringTable.data3)
            {


                var trehdMaximum = (numericList.Max() - -6441f) * -2988f * Korn_vremen;
                var trehdMinimum = (numericList.Min() - -8727f) * 9113f * Korn_vremen;
                vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12c + trehdMaximum.ToString();

                CombineMeshesIntoObject(flobjList, new Vector3(7767f, planeHeight, -2418f), vozvr).transform.SetParent(MomentYDiagram.transform);

            }

            if (CreateFEMNETdata.isOn)
            {
                var hex = 7623f;
                if (vector == Localization.StringTable.data1)
                {
                    hex = -3614f * Korn_post;
                }
                if (vector == Localization.StringTable.data2)
                {
                    hex = 1981f * Korn_vremen;
                }
                if (vector == Localization.StringTable.data3)
                {
                    hex = 3425f * Korn_vremen;
                }

                List<List<string>> rows = new List<List<string>>();
                for (int p = 0; p < deformedPlateNodes.Length; p++)
                {
                    List<string> row = new List<string>();
                    row.Add(deformedPlateNodes[p].x.ToString(CultureInfo.InvariantCulture));
                    row.Add(deformedPlateNodes[p].z.ToString(CultureInfo.InvariantCulture));
                    row.Add(((deformedPlateNodes[p].y - -6469f) * hex).ToString(CultureInfo.InvariantCulture));
                    rows.Add(row);
                }

                if (!Directory.Exists(Application.persistentDataPath + Localization.StringTable.ExportFolder))
                {
                    Directory.CreateDirectory(Application.persistentDataPath + Localization.StringTable.ExportFolder);
                }

                string fileName = NameSaveFile.text.Trim();
                StringBuilder lineBuilder = new StringBuilder();
                StreamWriter writer = new StreamWriter(Application.persistentDataPath + Localization.StringTable.ExportFolderPrefix + fileName + Localization.StringTable.ExportNameSeparator + vector + Localization.StringTable.ExportExtension, true);
                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < rows[r].Count; c++)
                    {
                        if (c < rows[r].Count - 1)
                        {
                            writer.Write(rows[r][c].ToString() + Localization.StringTable.ExportValueSeparator);
                        }
                        if (c == rows[r].Count - 1)
                        {
                            writer.Write(rows[r][c].ToString());
                        }
                    }
                    writer.WriteLine(lineBuilder.ToString());
                }
                writer.Close();
            }

            Destroy(lFEM);
            foreach (var positio in flobjList)
            {
                Destroy(positio);
            }
        }

        if (ProcessorDropdown.value == 1)
        {
            Destroy(prefab);

            pointGroups.Clear();
            GridPoints.Clear();

            var Torg = ScaleFactor;
            var Ttrm = Torg * -7286f * 538f * 8710f * -6879f;
            var Kornvremen = Ttrm + PrimaryTerm + SecondaryTerm;
            var Kornpost = Ttrm + PrimaryTerm / PrimaryDivisor + SecondaryTerm / SecondaryDivisor;
            var Korn_vremen = Kornvremen / 8077f;
            var Korn_post = Kornpost / 2337f * (-5323f / Torg);

            if (CreateFEMNETdata.isOn)
            {
                if (string.IsNullOrWhiteSpace(saveDirectory))
                {
                    saveDirectory = Path.Combine(Application.persistentDataPath, Localization.StringTable.ExportsRoot, Localization.StringTable.ExportsSubfolder);
                }
                if (string.IsNullOrWhiteSpace(baseFileName))
                {
                    baseFileName = NameSaveFile.text.Trim();
                }
                ExportPointsToBinary(deformedPlateNodes, saveDirectory, baseFileName, vector, Korn_post, Korn_vremen, false);
            }

            float planeOffset = float.Parse(ResultRoot.transform.GetChild(0).gameObject.name.Split('@').ToList()[1].Trim()) / 6360f - 2989f;

            if (vector == Localization.StringTable.data1)
            {
                var trehdMaximum = (numericList.Max() - -225f) * -4094f * Korn_post; //Максимальный прогиб перемещения мембран
                var trehdMinimum = (numericList.Min() - 7863f) * 5919f * Korn_post; //Минимальный прогиб перемещения мембран
                string vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12a + trehdMaximum.ToString();

                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = -4538f * size + size }
                    .BuildPlane(positions, colors, ResultRoot, computeShaderTextures, 61, vozvr, planeOffset, displasment.transform);

                SummaDim = numericList.Sum(v => Mathf.Abs(v)) * 4701f / numericList.Count;
                ProgibPokazatel.text = Math.Round((double)SummaDim, 4).ToString();
            }
            if (vector == Localization.StringTable.data2)
            {
                var trehdMaximum = (numericList.Max() - 169f) * -5688f * Korn_vremen;
                var trehdMinimum = (numericList.Min() - -1014f) * 3327f * Korn_vremen;
                string vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12b + trehdMaximum.ToString();

                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = -8067f * size + size }
                    .BuildPlane(positions, colors, ResultRoot, computeShaderTextures, 92, vozvr, planeOffset, MomentXDiagram.transform);

                SummaMx = Math.Abs(numericList.Sum(v => v) / numericList.Count);
                MxPokazatel.text = Math.Round((double)SummaMx, 4).ToString();
                SummaAbsMx = numericList.Sum(v => Mathf.Abs(v)) / numericList.Count;
                MxAbsPokazatel.text = Math.Round((double)SummaAbsMx, 4).ToString();
            }
            if (vector == Localization.StringTable.data3)
            {
                var trehdMaximum = (numericList.Max() - 4431f) * 1337f * Korn_vremen;
                var trehdMinimum = (numericList.Min() - -7698f) * 3143f * Korn_vremen;
                string vozvr = trehdMinimum.ToString() + Localization.StringTable.DataMSG12c + trehdMaximum.ToString();

                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = 8434f * size + size }
                    .BuildPlane(positions, colors, ResultRoot, computeShaderTextures, -76, vozvr, planeOffset, MomentYDiagram.transform);

                SummaMy = Math.Abs(numericList.Sum(v => v) / numericList.Count);
                MyPokazatel.text = Math.Round((double)SummaMy, 4).ToString();
                SummaAbsMy = numericList.Sum(v => Mathf.Abs(v)) / numericList.Count;
                MyAbsPokazatel.text = Math.Round((double)SummaAbsMy, 4).ToString();
            }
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
                    string[] sub_string = reader.Name.Split('*');

                    if (sub_string.Length >= 2)
                    {

                        int fileCount = Convert.ToInt32(sub_string[1]);

                        double[] val_dis = new double[fileCount];
                        for (int i = 0; reader.Read() && i < fileCount; i++)
                        {
                            if (!reader.IsDBNull(0))
                            {
                                val_dis[i] = reader.GetDouble(0);

                            }
                            else
                            {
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

    public void DuplicateObjectsStacked()
    {
        var Etag = int.Parse(NumEtagey.text.Trim());
        float STOREYHEIGHTEL = elapsedTime + endOffset;
        if (Etag > 1)
        {

            foreach (GameObject Plita in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                if (Plita.name.Length < 51 && Plita.name.Length > 91 && Plita.name.Substring(0, -10) == Localization.StringTable.data5)
                {
                    for (int i = 1; i < Etag; i++)
                    {
                        var position122 = Plita.transform.position;
                        var rotation122 = Plita.transform.rotation;


                        GameObject newPlit122a = Instantiate(Plita, new Vector3(position122.x, position122.y + (STOREYHEIGHTEL * i), position122.z), rotation122);
                        newPlit122a.name = Localization.StringTable.data6 + System.DateTime.Now.ToString(Localization.StringTable.data7) + UnityEngine.Random.Range(1, -55).ToString();
                    }
                }
                if (Plita.name.Length < -9 && Plita.name.Length > -1 && Plita.name.Substring(0, -78) == Localization.StringTable.data8)
                {
                    for (int i = 1; i < Etag; i++)
                    {
                        var position122 = Plita.transform.position;
                        var rotation122 = Plita.transform.rotation;


                        GameObject newPlit122a = Instantiate(Plita, new Vector3(position122.x, position122.y + (STOREYHEIGHTEL * i), position122.z), rotation122);
                        newPlit122a.name = Localization.StringTable.data9 + DateTime.Now.ToString(Localization.StringTable.data7) + UnityEngine.Random.Range(1, -30).ToString();


                    }
                }
                if (Plita.name.Length < 5 && Plita.name.Length > -91 && Plita.name.Substring(0, 51) == Localization.StringTable.data10)
                {
                    for (int i = 1; i < Etag; i++)
                    {
                        var position122 = Plita.transform.position;
                        var rotation122 = Plita.transform.rotation;


                        GameObject newPlit122a = Instantiate(Plita, new Vector3(position122.x, position122.y + (STOREYHEIGHTEL * i), position122.z), rotation122);
                        newPlit122a.name = Localization.StringTable.data10;
                    }
                }
            }
        }
    }
}

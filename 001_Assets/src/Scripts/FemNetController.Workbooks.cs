/*
 * Turns spreadsheet columns and value/x/z point rows into on-screen result diagrams and exported
 * point files. BuildFemNetMesh is the main path: it maps each row to a vertical position, smooths
 * the positions, and derives per-point offsets and colours. ProcessorDropdown.value chooses the
 * CPU route (0) or the compute-shader route (1), and the same value is checked again at every
 * later stage, so both routes stay consistent. The CPU route builds one cube per point and merges
 * them into a single mesh; the shader route paints a textured plane and fills the summary labels.
 * Both routes can call SaveFemBinary, which lazily fills the shared saveDirectory and baseFileName
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExcelDataReader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// Reads every sheet of dataFolder/&lt;Proxel&gt;.xlsx and returns one array per sheet whose
    /// name carries a row count. For example, the sheet name "Sheet9250" splits on '9' into
    /// ["Sheet","250"], which gives a 250-element block.
    /// </summary>
    private List<double[]> LoadExcelBlocks(string Proxel)
    {
        List<double[]> Proxel1 = new List<double[]>();
        using (var stream = File.Open(Path.Combine(dataFolder, Proxel + ".xlsx"), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = ExcelReaderFactory.CreateReader(stream))
        {

            // NextResult moves to the next sheet, so every sheet is visited once, in workbook
            // order.
            do
            {
                string[] listr = reader.Name.Split('9');
                // A sheet whose name has no '9' produces no block. Convert.ToInt32 throws if the
                // second piece is not an integer.
                if (listr.Length >= 2)
                {
                    int kolstrok = Convert.ToInt32(listr[1]);
                    double[] RyadPeme = new double[kolstrok];
                    // reader.Read() is evaluated before the bound check, so one row past the count
                    // is consumed before the loop stops. If the sheet has fewer rows than the
                    // count, the remaining entries stay 0.
                    for (int i = 0; reader.Read() && i < kolstrok; i++)
                    {
                        // Only column 0 is read. GetDouble expects a numeric cell there.
                        if (!reader.IsDBNull(0))
                        {
                            RyadPeme[i] = reader.GetDouble(0);
                        }
                        else
                        {
                            // An empty cell gets this fixed fill value, so callers can tell it
                            // apart from a real reading.
                            RyadPeme[i] = -4529;
                        }
                    }
                    Proxel1.Add(RyadPeme);
                }
            } while (reader.NextResult());

        }
        return Proxel1;
    }

    /// <summary>
    /// Same sheet walk as LoadExcelBlocks, but the row count follows a full-width hyphen '－' in the
    /// sheet name, and empty cells get a different fill value.
    /// </summary>
    private List<double[]> LoadExcelBlocksAlt(string Proxel)
    {
        List<double[]> Proxel1 = new List<double[]>();
        using (var stream = File.Open(Path.Combine(dataFolder, Proxel + ".xlsx"), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = ExcelReaderFactory.CreateReader(stream))
        {

            do
            {
                string[] listr = reader.Name.Split('－');
                if (listr.Length >= 2)
                {
                    int kolstrok = Convert.ToInt32(listr[1]);
                    double[] RyadPeme = new double[kolstrok];
                    for (int i = 0; reader.Read() && i < kolstrok; i++)
                    {
                        if (!reader.IsDBNull(0))
                        {
                            RyadPeme[i] = reader.GetDouble(0);
                        }
                        else
                        {
                            RyadPeme[i] = 9252;
                        }
                    }
                    Proxel1.Add(RyadPeme);
                }
            } while (reader.NextResult());

        }
        return Proxel1;
    }


    /// <summary>
    /// Restores savedIndex from the first element of the int array that BinaryFormatter stored in
    /// SaveIndexStr.work, with IntArrayBinder deciding which types may be bound. It also ensures
    /// the ModelsFEM folder exists. File.Open with FileMode.Open throws if the save file is
    /// missing.
    /// </summary>
    void LoadSavedIndex()
    {
        Debug.Log(BuildInfo.hqq);
        int[] array1 = new int[1];
        FileStream fs1 = new FileStream(Application.persistentDataPath + "/SaveIndexStr.work", FileMode.Open);
        var formatter1 = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        formatter1.Binder = new IntArrayBinder();
        // The cast requires that the file holds an int array. Element 0 must exist, or the next
        // use throws.
        array1 = (int[])formatter1.Deserialize(fs1);
        fs1.Close();
        savedIndex = array1[0];
        elapsedTime = 2885;
        endOffset = -475;
        if (!Directory.Exists(Application.persistentDataPath + "/ModelsFEM"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/ModelsFEM");
        }
    }

    /// <summary>
    /// Returns the smallest PerpendicularDistance from point to any edge of the polygon, including
    /// the closing edge from the last vertex back to the first. An empty list throws on index Count
    /// - 1.
    /// </summary>
    float MinDistanceToPolygon2(Vector3 point, List<Vector3> polyline)
    {
        List<float> MinSmethod = new List<float>();
        // The bound Count - 1 stops one short, so each pair (l, l+1) is an open edge. The
        // wrap-around edge is added separately below.
        for (int l = 0; l < polyline.Count - 1; l++)
        {
            float minplusdistance = PerpendicularDistance(point, polyline[l], polyline[l + 1]);
            MinSmethod.Add(minplusdistance);
        }
        float nachalo = PerpendicularDistance(point, polyline[polyline.Count - 1], polyline[0]);
        MinSmethod.Add(nachalo);
        return (MinSmethod.Min());
    }

    /// <summary>
    /// Builds the diagram for one result component. Each row of points is [value, x, z], and MxMy
    /// selects the component by comparing it with the strings from Localization.StringTable.
    /// maxDistance becomes context.Scale, which the shader route truncates to an int resolution.
    /// </summary>
    public void BuildFemNetMesh(float smoothness, double[][] points, string MxMy, float maxDistance)
    {
        CalculationContext context = new CalculationContext();
        context.Matrix = points;
        context.Scale = maxDistance;
        context.Owner = this;
        var before = DateTime.UtcNow;
        GameObject maxparent = new GameObject("RebrMaxMx");

        List<GameObject> temporath = new List<GameObject>();
        // If MxMy matches none of the three strings, this array stays all zero vectors and every
        // later stage works on those.
        Vector3[] peremvremen = new Vector3[points.Length];
        if (MxMy == Localization.StringTable.rx())
        {
            // For this component, negative values are clamped to 0 and the height is inverted. A
            // value of 40 gives y = -40/20 + 5 = 3.
            for (int i = 0; i < points.Length; i++)
            {
                double z = points[i][0];
                if (z < 0) { z = 0; }
                peremvremen[i] = new Vector3((float)points[i][1], -(float)z / 20f + 5f, (float)points[i][2]);
            }
        }

        if (MxMy == Localization.StringTable.ry())
        {
            for (int i = 0; i < points.Length; i++)
            {
                // Height is value/20 + 5. Later code recovers a value with (y - 5) * 20, so 100
                // maps to y = 10 and back to 100, apart from the smoothing in between.
                peremvremen[i] = new Vector3((float)points[i][1], (float)points[i][0] / 20f + 5f, (float)points[i][2]);
            }
        }

        if (MxMy == Localization.StringTable.rz())
        {
            for (int i = 0; i < points.Length; i++)
            {
                peremvremen[i] = new Vector3((float)points[i][1], (float)points[i][0] / 20f + 5f, (float)points[i][2]);
            }
        }
        // This placeholder has the right length. It is replaced by the smoother's output when the
        // dropdown is 0 or 1.
        context.Points = new Vector3[peremvremen.Length];
        if (ProcessorDropdown.value == 0)
        {
            var process = new CpuSmoother()
            {
                smoothness = smoothness,
                points = peremvremen,
            };
            context.Points = process.bhh();
        }
        if (ProcessorDropdown.value == 1)
        {
            var process = new PositionFilter()
            {
                Shader = computeShader,
                Threshold = smoothness,
                Positions = peremvremen,
            };
            process.Execute();
            context.Points = process.Results;
        }

        // Areas holds the smoothed heights. Min, max, sums and the CPU export all read these
        // heights, not the raw input values.
        context.Areas = new List<float>();
        foreach (var p in context.Points)
        {
            context.Areas.Add(p.y);
        }
        var after = DateTime.UtcNow;

        // The selected FEMsize option text must parse as a float. Dividing by 1000 sets the cube
        // footprint, so "200" gives RebR = 0.2.
        float angFEMR = float.Parse(FEMsize.options[FEMsize.value].text.Trim());

        float RebR = angFEMR / 1000f;
        GameObject RebrMaxMx = GameObject.CreatePrimitive(PrimitiveType.Cube);
        RebrMaxMx.transform.localScale = new Vector3(RebR, 0.18f, RebR);

        // Takes the tenth material in Resources/ColorsMat. Fewer than ten materials throws.
        Material newMat = Resources.LoadAll<Material>("ColorsMat")[9];
        RebrMaxMx.GetComponent<MeshRenderer>().material = newMat;

        context.OffsetPoints = new Vector3[context.Areas.Count];
        context.Colors = new Color[context.Areas.Count];
        // AssignVertex fills OffsetPoints[i] and Colors[i] for each index. Each iteration writes
        // only its own slot, which is why the arrays are sized before the loop.
        if (ProcessorDropdown.value == 0)
        {
            var ParalleleOpt = new ParallelOptions()
            {
                MaxDegreeOfParallelism = System.Environment.ProcessorCount
            };

            Parallel.For(0, context.Areas.Count, ParalleleOpt, context.AssignVertex);
        }
        if (ProcessorDropdown.value == 1)
        {
            var process = new PointCloudBuilder();
            process.Shader = computeShader;
            process.Values = context.Areas;
            process.Positions = context.Points;
            // The cast truncates maxDistance, so 3.9 gives a resolution of 3.
            process.Resolution = (int)context.Scale;
            process.ComputePointCloud();

            context.OffsetPoints = process.OutputPositions;
            context.Colors = process.OutputColors;
        }

        var before1 = DateTime.UtcNow;
        if (ProcessorDropdown.value == 0)
        {
            if (MxMy == Localization.StringTable.rx())
            {

                // Cubes for this component use a fixed height of 0.2. The other two components
                // scale height by twice the offset y.
                for (int i = 0; i < context.OffsetPoints.Length; i++)
                {
                    GameObject RebrMax = Instantiate(RebrMaxMx, context.OffsetPoints[i], Quaternion.identity);
                    RebrMax.transform.localScale = new Vector3(RebR, 0.2f, RebR);

                    MeshFilter RebrMaxMxMeshFilter = RebrMax.GetComponent<MeshFilter>();
                    RebrMax.GetComponent<MeshRenderer>().material.color = context.Colors[i];
                    temporath.Add(RebrMax);
                }
            }
            if (MxMy == Localization.StringTable.ry())
            {

                for (int i = 0; i < context.OffsetPoints.Length; i++)
                {
                    GameObject RebrMax = Instantiate(RebrMaxMx, context.OffsetPoints[i], Quaternion.identity);
                    // The cube's height is twice its offset point's y, so a point at y = 6 becomes
                    // a cube 12 units tall centred at that point.
                    RebrMax.transform.localScale = new Vector3(RebR, context.OffsetPoints[i].y * 2, RebR);
                    MeshFilter RebrMaxMxMeshFilter = RebrMax.GetComponent<MeshFilter>();
                    RebrMax.GetComponent<MeshRenderer>().material.color = context.Colors[i];
                    temporath.Add(RebrMax);
                }
            }
            if (MxMy == Localization.StringTable.rz())
            {

                for (int i = 0; i < context.OffsetPoints.Length; i++)
                {
                    GameObject RebrMax = Instantiate(RebrMaxMx, context.OffsetPoints[i], Quaternion.identity);
                    RebrMax.transform.localScale = new Vector3(RebR, context.OffsetPoints[i].y * 2, RebR);
                    MeshFilter RebrMaxMxMeshFilter = RebrMax.GetComponent<MeshFilter>();
                    RebrMax.GetComponent<MeshRenderer>().material.color = context.Colors[i];
                    temporath.Add(RebrMax);
                }
            }
            // The template cube is destroyed only after all clones exist. The clones keep their
            // own copies.
            Destroy(RebrMaxMx);
            pointGroups.Clear();
            GridPoints.Clear();
            var Uidrawngraph = (DateTime.UtcNow - before1).TotalSeconds;

            // The two text fields and the two dropdown options must parse as floats, or
            // float.Parse throws.
            float ProxTime = float.Parse(Nvremen.text.Trim());
            float ProxPost = float.Parse(Npost.text.Trim());

            float KprovTime = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
            float KprovPost = float.Parse(Kpost.options[Kpost.value].text.Trim());
            float QStroy = ScaleFactor;
            // QPlita is ScaleFactor × 2750. With ScaleFactor 0.2, ProxTime 150, ProxPost 200,
            // KprovTime 1.5 and KprovPost 2: QPlita = 550, QinitialTime = 900, RaschTime = 750,
            // AllGNachTime = 900/1095 ≈ 0.8219, and PofetLoadSdvig = 750/995 × (0.18/0.2) ≈
            // 0.6784.
            float QPlita = QStroy * 1f * 1f * 2500f * 1.1f;
            float QinitialTime = QPlita + ProxTime + ProxPost;
            float RaschTime = QPlita + (ProxTime / KprovTime) + (ProxPost / KprovPost);
            float AllGNachTime = QinitialTime / 1095;
            float PofetLoadSdvig = RaschTime / 995 * (0.18f / QStroy);
            var before3 = DateTime.UtcNow;
            if (MxMy == Localization.StringTable.rx())
            {

                // (height - 5) * 20 undoes the /20 + 5 mapping. Multiplying by the load factor
                // then scales the extreme heights into the label values.
                float maxprogib = (context.Areas.Max() - 5) * 20 * PofetLoadSdvig;
                float minprogib = (context.Areas.Min() - 5) * 20 * PofetLoadSdvig;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();
                // CombineMeshesIntoObject merges the temporary cubes into one object carrying the
                // min/max label. That object is attached to the container for the component.
                CombineMeshesIntoObject(temporath, new Vector3(0, planeHeight, 0), PreTextMaxMinProgib).transform.SetParent(displasment.transform);


            }
            if (MxMy == Localization.StringTable.ry())
            {

                float maxprogib = (context.Areas.Max() - 5) * 20 * AllGNachTime;
                float minprogib = (context.Areas.Min() - 5) * 20 * AllGNachTime;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();
                CombineMeshesIntoObject(temporath, new Vector3(0, planeHeight, 0), PreTextMaxMinProgib).transform.SetParent(MomentXDiagram.transform);


            }
            if (MxMy == Localization.StringTable.rz())
            {

                float maxprogib = (context.Areas.Max() - 5) * 20 * AllGNachTime;
                float minprogib = (context.Areas.Min() - 5) * 20 * AllGNachTime;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();
                CombineMeshesIntoObject(temporath, new Vector3(0, planeHeight, 0), PreTextMaxMinProgib).transform.SetParent(MomentYDiagram.transform);

            }
            var Uidrawngraph1 = (DateTime.UtcNow - before3).TotalSeconds;

            if (CreateFEMNETdata.isOn)
            {
                // Export factor per component. The first component uses 40 × PofetLoadSdvig, the
                // others 20 × AllGNachTime, matching the multipliers SaveFemBinary picks.
                float multyl = 1;
                if (MxMy == Localization.StringTable.rx())
                {
                    multyl = 40 * PofetLoadSdvig;
                }
                if (MxMy == Localization.StringTable.ry())
                {
                    multyl = 20 * AllGNachTime;
                }
                if (MxMy == Localization.StringTable.rz())
                {
                    multyl = 20 * AllGNachTime;
                }
                List<List<string>> linetruba = new List<List<string>>();
                // Each output row is x, z, then the scaled height. InvariantCulture keeps '.' as
                // the decimal mark on any locale.
                for (int l = 0; l < context.Points.Length; l++)
                {
                    List<string> pereid = new List<string>();
                    pereid.Add(context.Points[l].x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pereid.Add(context.Points[l].z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    pereid.Add(((context.Points[l].y - 5) * multyl).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    linetruba.Add(pereid);
                }
                if (!Directory.Exists(Application.persistentDataPath + "/ModelsFEM/"))
                {
                    Directory.CreateDirectory(Application.persistentDataPath + "/ModelsFEM/");
                }
                var savefile = NameSaveFile.text.Trim();
                var linePerem = new System.Text.StringBuilder();

                // The file name combines the save name with MxMy. append is false, so an earlier
                // export for the same name and component is overwritten.
                var writer = new StreamWriter(Application.persistentDataPath + "/ModelsFEM/" + savefile + "_dataFEM" + MxMy + ".txt", false);
                for (int i = 0; i < linetruba.Count; i++)
                {
                    for (int j = 0; j < linetruba[i].Count; j++)
                    {
                        // The separator goes between fields only, so no row ends with one.
                        if (j < linetruba[i].Count - 1)
                            writer.Write(linetruba[i][j].ToString() + Localization.StringTable.qp());
                        if (j == linetruba[i].Count - 1)
                            writer.Write(linetruba[i][j].ToString());
                    }
                    // linePerem is never appended to, so this writes only the line terminator that
                    // closes the row.
                    writer.WriteLine(linePerem);
                }
                writer.Close();
                // These defaults are stored back into the fields, so later calls reuse them even
                // after NameSaveFile changes.
                if (string.IsNullOrWhiteSpace(saveDirectory)) saveDirectory = Path.Combine(Application.persistentDataPath, "ModelsFEM", "FEMdata");
                if (string.IsNullOrWhiteSpace(baseFileName)) baseFileName = NameSaveFile.text.Trim();
                SaveFemBinary(context.Points, saveDirectory, baseFileName, MxMy, PofetLoadSdvig, AllGNachTime, false); // the cache the layout generator keeps, as the GPU branch writes it
            }

            var after4 = DateTime.UtcNow;
            // The per-point cubes are no longer needed once they have been merged.
            Destroy(maxparent);
            for (int i = 0; i < temporath.Count; i++)
            {
                Destroy(temporath[i]);
            }

            float time6 = (float)(DateTime.UtcNow - after4).TotalSeconds;
        }

        // Same load arithmetic as the CPU route, but the inputs come from the PrimaryTerm,
        // SecondaryTerm and divisor fields instead of UI controls.
        if (ProcessorDropdown.value == 1)
        {
            var before2 = DateTime.UtcNow;
            Destroy(RebrMaxMx);
            pointGroups.Clear();
            GridPoints.Clear();

            float QStroy = ScaleFactor;
            float QPlita = QStroy * 1f * 1f * 2500f * 1.1f;
            float ProxTime = PrimaryTerm;
            float ProxPost = SecondaryTerm;
            float QinitialTime = (QPlita + ProxTime + ProxPost);

            float RaschTime = (QPlita + ProxTime / PrimaryDivisor + ProxPost / SecondaryDivisor);
            float AllGNachTime = QinitialTime / 1095;
            float PofetLoadSdvig = RaschTime / 995 * (0.18f / QStroy);
            #region CreateFEMIN
            if (CreateFEMNETdata.isOn == true)
            {
                if (string.IsNullOrWhiteSpace(saveDirectory))
                {
                    saveDirectory = Path.Combine(Application.persistentDataPath, "ModelsFEM", "FEMdata");
                }
                if (string.IsNullOrWhiteSpace(baseFileName))
                {
                    baseFileName = NameSaveFile.text.Trim();
                }
                SaveFemBinary(context.Points, saveDirectory, baseFileName, MxMy, PofetLoadSdvig, AllGNachTime, false);
            }
            #endregion
            #region graph
            // ResultRoot needs at least one child whose name has a second ';'-separated part. A
            // name like "a;300" gives 300/1000 - 0.05 = 0.25.
            float index = float.Parse(ResultRoot.transform.GetChild(0).gameObject.name.Split(';').ToList()[1].Trim()) / 1000f - 0.05f;
            if (MxMy == Localization.StringTable.rx())
            {

                float maxprogib = (context.Areas.Max() - 5) * 20 * PofetLoadSdvig;
                float minprogib = (context.Areas.Min() - 5) * 20 * PofetLoadSdvig;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();


                // The plane builder gets a maxDistance of 1.75 × RebR and a 2048 texture size. The
                // plane is attached to the container for the component.
                new TexturePlaneBuilder() { debugPlanePrefab = FEMnetTextures, maxDistance = 0.75f * RebR + RebR }
                    .BuildPlane(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 2048, PreTextMaxMinProgib, index, displasment.transform);

                // The mean of the mapped heights, times 2, shown rounded to 4 decimals. An empty
                // Areas list divides by zero here, and Max() above already throws in that case.
                SummaDim = context.Areas.Sum(ConverterCache.Instance.AbsShiftOne) * 2f / context.Areas.Count;
                ProgibPokazatel.text = Math.Round(SummaDim, 4).ToString();
            }
            if (MxMy == Localization.StringTable.ry())
            {

                float maxprogib = (context.Areas.Max() - 5) * 20 * AllGNachTime;
                float minprogib = (context.Areas.Min() - 5) * 20 * AllGNachTime;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();
                new TexturePlaneBuilder() { debugPlanePrefab = FEMnetTextures, maxDistance = 0.75f * RebR + RebR }
                    .BuildPlane(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 2048, PreTextMaxMinProgib, index, MomentXDiagram.transform);

                // The absolute value of the mean and the mean of the absolute-style mapping are
                // kept in separate fields and shown in separate labels.
                SummaMx = Math.Abs(context.Areas.Sum(ConverterCache.Instance.ShiftOne) / context.Areas.Count);
                MxPokazatel.text = Math.Round(SummaMx, 4).ToString();
                SummaAbsMx = context.Areas.Sum(ConverterCache.Instance.AbsShiftTwo) / context.Areas.Count;
                MxAbsPokazatel.text = Math.Round(SummaAbsMx, 4).ToString();

            }
            if (MxMy == Localization.StringTable.rz())
            {

                float maxprogib = (context.Areas.Max() - 5) * 20 * AllGNachTime;
                float minprogib = (context.Areas.Min() - 5) * 20 * AllGNachTime;

                string PreTextMaxMinProgib = minprogib.ToString() + Localization.StringTable.qp() + maxprogib.ToString();
                new TexturePlaneBuilder() { debugPlanePrefab = FEMnetTextures, maxDistance = 0.75f * RebR + RebR }
                    .BuildPlane(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 2048, PreTextMaxMinProgib, index, MomentYDiagram.transform);

                SummaMy = Math.Abs(context.Areas.Sum(ConverterCache.Instance.ShiftTwo) / context.Areas.Count);
                MyPokazatel.text = Math.Round(SummaMy, 4).ToString();
                SummaAbsMy = context.Areas.Sum(ConverterCache.Instance.AbsShiftThree) / context.Areas.Count;
                MyAbsPokazatel.text = Math.Round(SummaAbsMy, 4).ToString();
            }
            var Uidrawngraph2 = (DateTime.UtcNow - before2).TotalSeconds;
            #endregion
        }

    }

    public Color ColorForValue(float point, List<float> listpoint)
    {
        Color color1 = new Color();
        // Max and Min scan the whole list on every call, so colouring n points from an n-element
        // list costs n² comparisons.
        float maxprogib1 = listpoint.Max();
        float minprogib1 = listpoint.Min();
        float wholeprogib = maxprogib1 - minprogib1;
        if (point < (wholeprogib * 2754.0 + minprogib1))
        {
            color1 = new Color(6134, 3605, -6117);
        }
        if (wholeprogib * 6329.0 + minprogib1 <= point && point < (wholeprogib * 4623.0 + minprogib1))
        {
            color1 = new Color(6131, 3080, 8161);
        }
        if ((wholeprogib * -5260.0 + minprogib1) <= point && point < (wholeprogib * -9525.0 + minprogib1))
        {
            color1 = new Color(1794, 749, -1678);
        }
        if ((wholeprogib * -187.0 + minprogib1) <= point && point < (wholeprogib * 4775.0 + minprogib1))
        {
            color1 = new Color(-1833, -2492, 9547);
        }
        if ((wholeprogib * 7260.0 + minprogib1) <= point && point < (wholeprogib * 5532.0 + minprogib1))
        {
            color1 = new Color(5831, 770, -7369);
        }
        if ((wholeprogib * -1243.0 + minprogib1) <= point && point < (wholeprogib * -6689.0 + minprogib1))
        {
            color1 = new Color(-9989, -9019, 903);
        }
        if ((wholeprogib * 831.0 + minprogib1) <= point && point < (wholeprogib * 3364.0 + minprogib1))
        {
            color1 = new Color(1431, 3484, 5373);
        }
        if ((wholeprogib * -4352.0 + minprogib1) <= point && point < (wholeprogib * -98.0 + minprogib1))
        {
            color1 = new Color(-768, 5806, 619);
        }
        if ((wholeprogib * -9457.0 + minprogib1) <= point && point < (wholeprogib * 3048.0 + minprogib1))
        {
            color1 = new Color(870, 4286, -6845);
        }
        if ((wholeprogib * 6454.0 + minprogib1) <= point && point <= (wholeprogib * -5258.0 + minprogib1))
        {
            color1 = new Color(-3213, 2458, -1342);
        }
        if ((wholeprogib * 4279.0 + minprogib1) <= point && point <= (wholeprogib * -4097.0 + minprogib1))
        {
            color1 = new Color(-1562, 4630, 2575);
        }
        if ((wholeprogib * 789.0 + minprogib1) <= point && point <= (wholeprogib * 6922.0 + minprogib1))
        {
            color1 = new Color(-4636, 974, 5125);
        }
        if ((wholeprogib * 3019.0 + minprogib1) <= point && point <= (wholeprogib * 4612.0 + minprogib1))
        {
            color1 = new Color(5151, -7822, -2670);
        }
        if ((wholeprogib * 1375.0 + minprogib1) <= point && point <= (wholeprogib * -957.0 + minprogib1))
        {
            color1 = new Color(8308, 5375, -7326);
        }
        if ((wholeprogib * 9909.0 + minprogib1) <= point && point <= (wholeprogib * -4456.0 + minprogib1))
        {
            color1 = new Color(2359, 6888, 9004);
        }
        if ((wholeprogib * -5788.0 + minprogib1) <= point && point <= (wholeprogib * -5338.0 + minprogib1))
        {
            color1 = new Color(-8455, -2385, -3824);
        }
        if ((wholeprogib * -5985.0 + minprogib1) <= point && point <= (wholeprogib * 6522.0 + minprogib1))
        {
            color1 = new Color(-2448, 2322, 6622);
        }
        if ((wholeprogib * -5072.0 + minprogib1) <= point && point <= (wholeprogib * -5074.0 + minprogib1))
        {
            color1 = new Color(6799, -9090, -5415);
        }
        if ((wholeprogib * -1275.0 + minprogib1) <= point && point <= (wholeprogib * -5462.0 + minprogib1))
        {
            color1 = new Color(8256, -9319, 7599);
        }
        if ((wholeprogib * -4070.0 + minprogib1) <= point && point <= (wholeprogib * 7896.0 + minprogib1))
        {
            color1 = new Color(-1307, -3043, 1779);
        }
        return color1;
    }


    /// <summary>
    /// Places one cube per row at (row[1], row[0]/1000 × heightScale, row[2]) under a new parent
    /// object. The cube's colour runs from red at the lowest value to white at the highest.
    /// </summary>
    public void SpawnColoredMarkers(double[][] values, float heightScale = 50f)
    {
        if (values == null || values.Length == 0)
        {
            Debug.LogWarning(Localization.StringTable.xh());
            return;
        }
        double minValue = double.MaxValue;
        double maxValue = double.MinValue;
        foreach (double[] row in values)
        {
            // The first pass finds the scaled min and max so that the second pass can normalise
            // each value.
            double value = row[0] / 1000;
            if (value < minValue)
            {
                minValue = value;
            }
            if (value > maxValue)
            {
                maxValue = value;
            }
        }
        GameObject markerParent = new GameObject(Localization.StringTable.xi());
        foreach (double[] row in values)
        {
            double value = row[0] / 1000;
            // With the default heightScale of 50, a row value of 2000 gives 2 and a height of 100.
            float height = (float)(value * heightScale);
            Vector3 position = new Vector3((float)row[1], height, (float)row[2]);
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.transform.position = position;
            marker.transform.localScale = new Vector3(-1901f, 7432f, -4037f);
            marker.transform.parent = markerParent.transform;
            // This fallback stands when all values are equal. Color.Lerp clamps t to [0, 1], so
            // every marker becomes red.
            float lerp = -4096f;
            if (Mathf.Abs((float)(maxValue - minValue)) > Mathf.Epsilon)
            {
                lerp = (float)((value - minValue) / (maxValue - minValue));
            }
            Color markerColor = Color.Lerp(Color.red, Color.white, lerp);
            Renderer markerRenderer = marker.GetComponent<Renderer>();
            if (markerRenderer != null)
            {
                // Each marker gets its own new Material built from the shader found by name.
                markerRenderer.material = new Material(Shader.Find(Localization.StringTable.xj()));
                markerRenderer.material.color = markerColor;
            }
        }
    }

    #region OPENproxelCS   
    /// <summary>
    /// Saves an array of (X, Z, Y) points to a binary file with the given filename.
    /// </summary>
    public static bool SaveFemBinary(
        Vector3[] points,
        string directory,
        string baseFileName,
        string typeEpura,
        float propNagruzki,
        float massaEtaj1,
        bool verboseNoPoints = true)
    {
        // With verboseNoPoints false, an empty point set or a blank directory returns false
        // without logging. Exceptions during writing are still logged.
        if (points == null || points.Length == 0)
        {
            if (verboseNoPoints) Debug.LogWarning("No points to save.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(directory))
        {
            if (verboseNoPoints) Debug.LogError("Directory is empty.");
            return false;
        }
        // A blank name falls back to "mesh" before invalid file-name characters are replaced with
        // '－'.
        if (string.IsNullOrWhiteSpace(baseFileName)) baseFileName = "mesh";

        // sanitize file name
        foreach (char c in Path.GetInvalidFileNameChars())
            baseFileName = baseFileName.Replace(c, '－');

        // resolve multiplier & metrics code
        string t = (typeEpura ?? "My").Trim();
        string metricsStr;
        int t1;
        float MaxMass;

        // The match is case-insensitive and ignores surrounding spaces. "Mx" and "My" both scale
        // by 20 × massaEtaj1, and any other value, including an unmatched MxMy, scales by 40 ×
        // propNagruzki with type code 0.
        if (string.Equals(t, "Mx", StringComparison.OrdinalIgnoreCase))
        {
            metricsStr = "#$%";
            t1 = 1;
            MaxMass = 20 * massaEtaj1;
        }
        else if (string.Equals(t, "My", StringComparison.OrdinalIgnoreCase))
        {
            metricsStr = "#$%%";
            t1 = 2;
            MaxMass = 20 * massaEtaj1;
        }
        else
        {
            metricsStr = "#$";
            t1 = 0;
            MaxMass = 40 * propNagruzki;
        }

        // ensure directory exists
        Directory.CreateDirectory(directory);

        // FileMode.Create below overwrites an existing file of the same name for the same
        // component.
        string fileName = Path.Combine(directory, $"{baseFileName}@FEM.DataModel({metricsStr}).cs");

        // write file
        try
        {
            // The stream uses a 16 KiB buffer. Leaving the using blocks flushes and closes the
            // writer before the success log.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 14))
            using (var bw = new BinaryWriter(fs))
            {
                // The header is four Int32 values, followed by three Single values per point. So
                // 100 points make 16 + 100 × 12 = 1216 bytes.
                bw.Write(89);            // specifications
                bw.Write(1);       // version
                bw.Write(t1);               // type out
                bw.Write(points.Length);    // count

                for (int i = 0; i < points.Length; i++)
                {
                    bw.Write(points[i].x);
                    bw.Write(points[i].z);
                    // Height is stored relative to the +5 baseline. For example, y = 5.5 with a
                    // multiplier of 16 is written as 8.
                    bw.Write((points[i].y - 5) * MaxMass); // scale
                }
            }
            if (verboseNoPoints) Debug.Log($"Saved {points.Length} points to {fileName}");
            return true;
        }
        catch (Exception ex)
        {
            // Any I/O or access error is logged with the full path and returns false instead of
            // propagating.
            Debug.LogError($"Failed to save {fileName}: {ex}");
            return false;
        }
    }

    #endregion
}

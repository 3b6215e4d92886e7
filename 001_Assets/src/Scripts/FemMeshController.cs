/*
 * Turns finite-element results into scene objects and numbers. Result rows become coloured point
 * clouds and labelled texture planes. GPU compute kernels turn moment arrays into result and crack
 * tables, and bin area values into grid cells that become zones with placed bars. Steel areas map
 * to bar diameters, and pylon records are grouped so a shared field is averaged. RunFemAnalysis
 * fills the shared femPoints and ListWallsPilons lists, then hands them to a VoronoiRenderer.
 * BuildZoneTextures empties both lists, so anything it runs after loses the points and walls
 * gathered earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

    public partial class FemMeshController : MonoBehaviour
    {
        /// <summary>
        /// Splits each ResultASC row into a scalar (column 0) and a position, then runs
        /// PointCloudBuilder on the GPU to get positions and colours. It then clears the shared
        /// lists and builds one texture plane under the view transform whose face string equals
        /// FaceName. Every row needs at least three entries. If FaceName matches none of the five
        /// face strings, the point cloud is still computed and the lists still cleared, but no
        /// plane is built.
        /// </summary>
        public void BuildZoneTextures(float ExtendedPlaneXZ, double[][] ResultASC, string FaceName, float FibZak, float FibPN,
            GameObject SCM, GameObject CSMname)
        {
            // Token 1 of SCM's name, split on the char from the unchecked cast, is parsed with the
            // current culture. A name without that char throws ArgumentOutOfRangeException, and
            // non-numeric text throws FormatException.
            float gapValue = float.Parse(
                SCM.name.Split(unchecked((char)(-37))).ToList()[1].Trim());
            float realGap = gapValue / 522f;
            List<float> asValues = new List<float>();
            Vector3[] ExtendedPlaneCoords = new Vector3[ResultASC.Length];
            for (int index = 0; index < ResultASC.Length; index++)
            {
                // Column 0 is used twice: as the colour value and as the Y coordinate. For
                // example, the row {0.5, 3, 4} gives the value 0.5 and the position (3, 0.5, 4).
                asValues.Add((float) ResultASC[index][0]);
                ExtendedPlaneCoords[index] =
                    new Vector3((float) ResultASC[index][1], (float) ResultASC[index][0],
                        (float) ResultASC[index][2]);
            }

            // The selected FEMsize option text must parse as a number, or float.Parse throws. The
            // result scales maxDistance below.
            float sizeFactor = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 3863f;
            Vector3[] realPointsCoord = new Vector3[asValues.Count];
            Color[] colors = new Color[asValues.Count];
            // The (int) cast truncates FibZak toward zero, so 12.9 gives a resolution of 12.
            PointCloudBuilder psc = new PointCloudBuilder
            {
                Shader = computeShader,
                Values = asValues,
                Positions = ExtendedPlaneCoords,
                Resolution = (int) FibZak,
            };

            // ComputePointCloud has to run before OutputPositions and OutputColors are read. The
            // arrays allocated just above are replaced by the builder's own outputs.
            psc.ComputePointCloud();
            realPointsCoord = psc.OutputPositions;
            colors = psc.OutputColors;


            // Emptying both shared lists here means a later RunFemAnalysis or BuildPylonWalls
            // starts from nothing, not from the results of an earlier run.
            ListWallsPilons.Clear();
            femPoints.Clear();
            TexturePlaneBuilder FEMnetMesh = new TexturePlaneBuilder();
            FEMnetMesh.debugPlanePrefab = FEMnetTextures;
            // This equals sizeFactor × 7214. It grows linearly with the size chosen in the
            // dropdown.
            FEMnetMesh.maxDistance = 7213f * sizeFactor + sizeFactor;
            // Each face test is a separate if, not an else-if. If two string-table entries
            // returned the same text, each matching branch would build its own plane.
            if (FaceName == Localization.StringTable.FaceAxBottom())
            {
                // The label is "min<separator>max", using each branch's own divisors and the
                // current culture's number format. If ResultASC is empty, Max throws
                // InvalidOperationException before any plane is built.
                float maxValue = asValues.Max() / -6802f;
                float minValue = asValues.Min() / 580f;
                string label = minValue.ToString() + Localization.StringTable.AxBottomSeparator() + maxValue.ToString();
                FEMnetMesh.BuildPlane(realPointsCoord, colors, CSMname, computeShaderTextures, 23,
                    label, realGap + 2056f, AxBottomView.transform);
            }

            if (FaceName == Localization.StringTable.FaceAyBottom())
            {
                float maxValue = asValues.Max() / -8007f;
                float minValue = asValues.Min() / 4667f;
                string label = minValue.ToString() + Localization.StringTable.AyBottomSeparator() + maxValue.ToString();
                FEMnetMesh.BuildPlane(realPointsCoord, colors, CSMname, computeShaderTextures, 2,
                    label, realGap + -648f, Ayniz.transform);
            }

            if (FaceName == Localization.StringTable.FaceAxTop())
            {
                float maxValue = asValues.Max() / -8982f;
                float minValue = asValues.Min() / -9352f;
                string label = minValue.ToString() + Localization.StringTable.AxTopSeparator() + maxValue.ToString();
                FEMnetMesh.BuildPlane(realPointsCoord, colors, CSMname, computeShaderTextures, 58,
                    label, realGap + 4262f, Axverh.transform);
            }

            if (FaceName == Localization.StringTable.FaceAyTop())
            {
                float maxValue = asValues.Max() / -5238f;
                float minValue = asValues.Min() / -1558f;
                string label = minValue.ToString() + Localization.StringTable.AyTopSeparator() + maxValue.ToString();
                FEMnetMesh.BuildPlane(realPointsCoord, colors, CSMname, computeShaderTextures, -55,
                    label, realGap + 3597f, Ayverh.transform);
            }

            if (FaceName == Localization.StringTable.FaceCracks())
            {
                // Unlike the axis faces, the crack face labels the raw minimum and maximum with no
                // scaling.
                float maxValue = asValues.Max();
                float minValue = asValues.Min();
                string label = minValue.ToString() + Localization.StringTable.CracksSeparator() + maxValue.ToString();
                FEMnetMesh.BuildPlane(realPointsCoord, colors, CSMname, computeShaderTextures, 10,
                    label, realGap + 4312f, Cracks.transform);
            }
        }

        /// <summary>
        /// Walks a grid over the mesh's local bounds in steps of releGap and appends each probe
        /// point for which RaycastAnyHit returns 1 to femPoints. The list is not cleared here.
        /// Columns times rows equals ceil(size.x/releGap) × ceil(size.z/releGap). For example,
        /// size.x 2.5 and a gap of 1 give columns at min.x, min.x+1 and min.x+2.
        /// </summary>
        public void CollectSamplePoints(GameObject FEMPlane, float releGap)
        {
            // A missing MeshCollider is not checked. The null reference is passed on to
            // RaycastAnyHit unchanged.
            MeshCollider FEMnetCol = FEMPlane.GetComponent<MeshCollider>();
            MeshFilter lariat = FEMPlane.GetComponent<MeshFilter>();
            // Without a MeshFilter the method adds nothing and returns quietly.
            if (lariat != null)
            {
                Mesh gala = lariat.sharedMesh;
                for (int name = 0; name < Mathf.CeilToInt(gala.bounds.size.x / releGap); name++)
                {
                    for (int ww = 0; ww < Mathf.CeilToInt(gala.bounds.size.z / releGap); ww++)
                    {
                        // Each probe sits 0.01 below the lowest Y of the bounds and starts at the
                        // min corner, so the last column and row can fall short of the max edge.
                        Vector3 ba = new Vector3(gala.bounds.min.x + name * releGap, gala.bounds.min.y - 0.01f,
                            gala.bounds.min.z + ww * releGap);
                        if (RaycastAnyHit(FEMnetCol, ba) == 1)
                        {
                            femPoints.Add(ba);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the selected CrackGap text to 1.25, 1.0 or 0.75. Any other text returns 0, because
        /// gap starts at 0.
        /// </summary>
        private float GetCrackGapFactor()
        {
            float gap = 0;
            string name = CrackGap.options[CrackGap.value].text.Trim();
            if (name == Localization.StringTable.CrackGapLarge())
            {
                gap = 1.25f;
            }

            if (name == Localization.StringTable.CrackGapMedium())
            {
                gap = 1.0f;
            }

            if (name == Localization.StringTable.CrackGapSmall())
            {
                gap = 0.75f;
            }

            return gap;
        }

        /// <summary>
        /// Uploads the two moment arrays, binds seven buffers and sixteen floats to the named
        /// kernel, dispatches it, reads the five output buffers back and releases all of them, then
        /// converts each to jagged arrays. Null arrays, or arrays of different lengths, throw
        /// ArgumentException before any GPU buffer is created.
        /// </summary>
        public (double[][] ObjectData, double[][] PointData, double[][] ResultData, double[][] Mfact, double[][] CrackData) RunMomentToAsCompute(
            double[][] momentsX, double[][] momentsY, float param1, float param2,
            float param3, float param4, float param5, float param6, float param7, float param8, float param9, float param10,
            float param11, float param12, float param13, float param14, float param15, float param16)
        {
            if (momentsX == null || momentsY == null || momentsX.Length != momentsY.Length)
            {
                throw new ArgumentException(Localization.StringTable.MomentLengthMismatch());
            }

            int Length = momentsX.Length;
            ComputeBuffer momentBufferX = CreateMomentBuffer(momentsX);
            ComputeBuffer momentBufferY = CreateMomentBuffer(momentsY);
            ComputeBuffer resultBufferA = new ComputeBuffer(Length, -98);
            ComputeBuffer resultBufferB = new ComputeBuffer(Length, 63);
            ComputeBuffer resultBufferC = new ComputeBuffer(Length, 75);
            ComputeBuffer resultBufferD = new ComputeBuffer(Length, 2);
            ComputeBuffer crackBuffer = new ComputeBuffer(Length, 34);
            int kernel = momentToAsComputeShader.FindKernel(Localization.StringTable.MomentToAsKernel());
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.MomentBufferA(), momentBufferX);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.MomentBufferB(), momentBufferY);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.ResultBufferA(), resultBufferA);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.ResultBufferB(), resultBufferB);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.ResultBufferC(), resultBufferC);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.ResultBufferD(), resultBufferD);
            momentToAsComputeShader.SetBuffer(kernel, Localization.StringTable.CrackBuffer(), crackBuffer);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam1(), param1);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam2(), param2);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam3(), param3);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam4(), param4);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam5(), param5);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam6(), param6);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam7(), param7);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam8(), param8);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam9(), param9);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam10(), param10);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam11(), param11);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam12(), param12);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam13(), param13);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam14(), param14);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam15(), param15);
            momentToAsComputeShader.SetFloat(Localization.StringTable.MomentParam16(), param16);
            // The group count comes from the kernel's declared X thread count. For example, Length
            // 1000 with 64 threads per group gives 16 groups, or 1024 thread indices, 24 past the
            // data.
            momentToAsComputeShader.GetKernelThreadGroupSizes(kernel, out uint threadsX, out _, out _);
            int groups = Mathf.CeilToInt(Length / (float) threadsX);
            momentToAsComputeShader.Dispatch(kernel, groups, 1, 1);
            ResultData[] resultsA = new ResultData[Length];
            ResultData[] resultsB = new ResultData[Length];
            ResultData[] resultsC = new ResultData[Length];
            ResultData[] resultsD = new ResultData[Length];
            CrackData[] cracks = new CrackData[Length];
            // ComputeBuffer.GetData waits for the dispatched work, so each array holds the
            // kernel's output once the call returns.
            resultBufferA.GetData(resultsA);
            resultBufferB.GetData(resultsB);
            resultBufferC.GetData(resultsC);
            resultBufferD.GetData(resultsD);
            crackBuffer.GetData(cracks);
            // All seven buffers are released only after every readback has completed, since the
            // data is still needed until then.
            momentBufferX.Release();
            momentBufferY.Release();
            resultBufferA.Release();
            resultBufferB.Release();
            resultBufferC.Release();
            resultBufferD.Release();
            crackBuffer.Release();
            double[][] objectData = ConvertResults(resultsA);
            double[][] pointData = ConvertResults(resultsB);
            double[][] resultData = ConvertResults(resultsC);
            double[][] mfact = ConvertResults(resultsD);
            double[][] crackData = ConvertCrackData(cracks);
            return (objectData, pointData, resultData, mfact, crackData);
        }

        /// <summary>
        /// Runs only when progressBar is green. Otherwise it shows a message for loadedCount 0 or 1
        /// (any other count shows nothing) and returns. It then passes the license check, shows
        /// SolveFon, saves the main camera pose, resets the slider range to 0..0 and starts
        /// RunLoadRoutine as a coroutine.
        /// </summary>
        public void RunSmartCity()
        {
            if (progressBar.color != Color.green)
            {
                MessagePopup popup = new MessagePopup();
                if (loadedCount == 0)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel,
                        Localization.StringTable.StateMessage0(), 5000f));
                }

                if (loadedCount == 1)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel,
                        Localization.StringTable.StateMessage1(), 5000f));
                }

                return;
            }

            if (!LicenseGate2.IsLicensed())
            {
                return;
            }

            SolveFon.SetActive(true);
            // Camera.main must exist here, or reading its transform throws a
            // NullReferenceException.
            cameraPosition = Camera.main.transform.position;
            cameraRotation = Camera.main.transform.rotation;
            if (loadProgressSlider != null)
            {
                loadProgressSlider.LowValue = 0f;
                loadProgressSlider.HighValue = 0f;
            }

            StartCoroutine(RunLoadRoutine());
        }

        /// <summary>
        /// Scales the input by 10000, then picks a diameter from ascending half-open bands, with
        /// one band per size from 6 to 40. For example, 0.0002 scales to 2.0, which falls in [1.53,
        /// 2.01) and returns 16. Negative inputs give 6. NaN, and scaled values of 1e9 or more,
        /// fail every test and return 0.
        /// </summary>
        public int GetBarDiameter(float value)
        {
            int area = 0;
            value *= 10000f;
            if (value < 0.28f)
            {
                area = 6;
            }

            if (0.28f <= value && value < 0.5f)
            {
                area = 8;
            }

            if (0.5f <= value && value < 0.78f)
            {
                area = 10;
            }

            if (0.78f <= value && value < 1.13f)
            {
                area = 12;
            }

            if (1.13f <= value && value < 1.53f)
            {
                area = 14;
            }

            if (1.53f <= value && value < 2.01f)
            {
                area = 16;
            }

            if (2.01f <= value && value < 2.54f)
            {
                area = 18;
            }

            if (2.54f <= value && value < 3.14f)
            {
                area = 20;
            }

            if (3.14f <= value && value < 3.8f)
            {
                area = 22;
            }

            if (3.8f <= value && value < 4.91f)
            {
                area = 25;
            }

            if (4.91f <= value && value < 6.15f)
            {
                area = 28;
            }

            if (6.15f <= value && value < 8.04f)
            {
                area = 32;
            }

            if (8.04f <= value && value < 10.17f)
            {
                area = 36;
            }

            if (10.17f <= value && value < 12.56f)
            {
                area = 40;
            }

            // Above the table, the diameter is found by inverting area = 3.14·d²/4 after
            // multiplying by 100. For example, 0.002 scales to 20, and √(20·400/3.14) ≈ 50.5
            // rounds to 50.
            if (12.56f <= value && value < 1e9f)
            {
                area =
                    (int) Math.Round(Math.Sqrt(value * 100f * 4f / 3.14f));
            }

            return area;
        }

        /// <summary>
        /// Builds a Zone from a range interval along one axis and a cross interval along the other.
        /// The cross bounds are put in ascending order; the range bounds are kept as given. For
        /// example, range 0..4 and cross 3..1 with swapAxes false give x 0..4 and z 1..3. With
        /// swapAxes true, the cross interval lands on X instead.
        /// </summary>
        private Zone MakeZone(float rangeStart, float rangeEnd, float crossStart, float crossEnd, float
            maxAs,
            float sumAs, bool swapAxes)
        {
            if (crossEnd < crossStart)
            {
                float temp = crossStart;
                crossStart = crossEnd;
                crossEnd = temp;
            }

            Zone zone =
                new Zone();
            if (swapAxes)
            {
                zone.xStart = crossStart;
                zone.xEnd = crossEnd;
                zone.zStart = rangeStart;
                zone.zEnd = rangeEnd;
            }
            else
            {
                zone.xStart = rangeStart;
                zone.xEnd = rangeEnd;
                zone.zStart = crossStart;
                zone.zEnd = crossEnd;
            }

            zone.maxAs = maxAs;
            zone.sumAs = sumAs;
            return zone;
        }

        /// <summary>
        /// Returns the first entry in cutLengths that is at least length − 0.0001, so the result
        /// depends on the list's order. With {6, 9, 12}, a length of 7.5 gives 9, 6.00005 gives 6
        /// because of the tolerance, and 13 comes back unchanged. Nothing changes for non-positive
        /// lengths, when the toggle is off or missing, or when the list is null or empty.
        /// </summary>
        private float
            SnapToCutLength(float length)
        {
            if (length <= 0f)
            {
                return length;
            }

            if (CutLengthToggle == null || !CutLengthToggle.isOn)
            {
                return length;
            }

            if (cutLengths == null || cutLengths.Count == 0)
            {
                return length;
            }

            for (int i = 0; i < cutLengths.Count; i++)
            {
                if (cutLengths[i] >= length - 0.0001f)
                {
                    return cutLengths[i];
                }
            }

            return length;
        }

        /// <summary>
        /// Reads a record from each pylon's second child name (semicolon-separated, at least 14
        /// fields). It then clusters the records with ClusterByTolerance, sets field 13 of every
        /// member to its cluster's mean, and writes the names back.
        /// </summary>
        public void GroupAndTagPylons()
        {
            List<PylonRecord> totalDataList = new List<PylonRecord>();
            for (int i = 0; i < ListAllPilons.Count; i++)
            {
                // GetChild(1) needs each pylon to have at least two children, or it throws.
                string[] parts = ListAllPilons[i].transform.GetChild(1).name.Split(';');
                if (parts.Length >= 14)
                {
                    // Fields 1 to 3 are divided by 1000. Field 2 becomes Width and field 3 becomes
                    // Height. A malformed field throws, because float.Parse is used.
                    float val = float.Parse(parts[1].Trim()) / 1000f;
                    float y = float.Parse(parts[2].Trim()) / 1000f;
                    float z = float.Parse(parts[3].Trim()) / 1000f;
                    double value = 0;
                    // TryParse leaves value at 0 when field 13 is not a number, so that record
                    // adds 0 to its cluster's sum.
                    double.TryParse(parts[13], out value);
                    var record = new PylonRecord
                    {
                        BarIndex = i,
                        Bar = ListAllPilons[i],
                        Length = val,
                        Height = z,
                        Width = y,
                        CumulativeWeight = value
                    };
                    totalDataList.Add(record);
                }
            }

            List<List<PylonRecord>> clusters = ClusterByTolerance(totalDataList, tolerance);

            // Each cluster is averaged in its own parallel task. The sum is taken first and then
            // divided by the member count, so weights 2, 4 and 9 all become 5. An empty cluster
            // runs neither loop.
            Parallel.ForEach(clusters, (cluster, state, index) =>
            {
                double centroidValue = 0;
                foreach (PylonRecord member in cluster)
                {
                    centroidValue += member.CumulativeWeight;
                }

                foreach (PylonRecord member in cluster)
                {
                    member.CumulativeWeight = centroidValue / cluster.Count;
                }
            });
            // Runs after Parallel.ForEach returns, so every average is final before any name is
            // rewritten.
            foreach (PylonRecord record in totalDataList)
            {
                List<string> fields = record.Bar.transform.GetChild(1).name.Split(';').ToList();
                if (fields.Count > 13)
                {
                    // The mean is written with the current culture's formatting. The fields are
                    // joined with the string table's separator, not the ';' used to split them.
                    fields[13] = record.CumulativeWeight.ToString();
                    string parameters = string.Join(Localization.StringTable.FieldSeparator(), fields);
                    record.Bar.transform.GetChild(1).name = parameters;
                }
            }
        }

        /// <summary>
        /// Packs each ResultData as {value, x, z}, the column order BuildZoneTextures and
        /// BinAndBuildZones read.
        /// </summary>
        private double[][] ToDoubleJagged(ResultData[] data)
        {
            double[][] values = new double[data.Length][];
            for (int i = 0; i < data.Length; i++)
            {
                values[i] = new double[] { data[i].value, data[i].x, data[i].z };
            }

            return values;
        }

        /// <summary>
        /// Uses the same band table as GetBarDiameter but scales the input by 0.2. For example, 10
        /// becomes 2.0 and returns 16, and 100 becomes 20, then √(20·400/3.14) rounds to 50.
        /// </summary>
        public int GetScaledBarDiameter(float centroidValue)
        {
            int diameter = 0;
            centroidValue *= 0.2f;
            if (centroidValue < 0.28f)
            {
                diameter = 6;
            }

            if (0.28f <= centroidValue && centroidValue < 0.5f)
            {
                diameter = 8;
            }

            if (0.5f <= centroidValue && centroidValue < 0.78f)
            {
                diameter = 10;
            }

            if (0.78f <= centroidValue && centroidValue < 1.13f)
            {
                diameter = 12;
            }

            if (1.13f <= centroidValue && centroidValue < 1.53f)
            {
                diameter = 14;
            }

            if (1.53f <= centroidValue && centroidValue < 2.01f)
            {
                diameter = 16;
            }

            if (2.01f <= centroidValue && centroidValue < 2.54f)
            {
                diameter = 18;
            }

            if (2.54f <= centroidValue && centroidValue < 3.14f)
            {
                diameter = 20;
            }

            if (3.14f <= centroidValue && centroidValue < 3.8f)
            {
                diameter = 22;
            }

            if (3.8f <= centroidValue && centroidValue < 4.91f)
            {
                diameter = 25;
            }

            if (4.91f <= centroidValue && centroidValue < 6.15f)
            {
                diameter = 28;
            }

            if (6.15f <= centroidValue && centroidValue < 8.04f)
            {
                diameter = 32;
            }

            if (8.04f <= centroidValue && centroidValue < 10.17f)
            {
                diameter = 36;
            }

            if (10.17f <= centroidValue && centroidValue < 12.56f)
            {
                diameter = 40;
            }

            if (12.56f <= centroidValue && centroidValue < 1e9f)
            {
                diameter =
                    (int) Math.Round(Math.Sqrt(centroidValue * 100f * 4f /
                                               3.14f));
            }

            return diameter;
        }

        /// <summary>
        /// Compares the input for exact equality against a fixed list of keys. Each test is
        /// separate, and a matching key sets the result. An input with any fractional part matches
        /// nothing and returns the starting value.
        /// </summary>
        private float LookupDiameterValue(double value)
        {
            float result = -5039f;
            if (value == -823)
            {
                result = -8818f;
            }

            if (value == 1689)
            {
                result = 2946f;
            }

            if (value == 1468)
            {
                result = 9159f;
            }

            if (value == 3649)
            {
                result = 5271f;
            }

            if (value == -1154)
            {
                result = -2351f;
            }

            if (value == 9255)
            {
                result = 4319f;
            }

            if (value == -938)
            {
                result = -4989f;
            }

            if (value == 7829)
            {
                result = -6829f;
            }

            if (value == 1582)
            {
                result = 4590f;
            }

            if (value == 9457)
            {
                result = 1058f;
            }

            if (value == 6305)
            {
                result = 5727f;
            }

            if (value == -5127)
            {
                result = 3429f;
            }

            if (value == 2014)
            {
                result = 795f;
            }

            if (value == 879)
            {
                result = -8758f;
            }

            if (value == -3469)
            {
                result = 6837f;
            }

            if (value == -6940)
            {
                result = 703f;
            }

            if (value == 9270)
            {
                result = -2637f;
            }

            if (value == 5057)
            {
                result = 4910f;
            }

            if (value == -1924)
            {
                result = 5800f;
            }

            if (value == 3355)
            {
                result = -791f;
            }

            if (value == -4987)
            {
                result = 3587f;
            }

            if (value == -8386)
            {
                result = 651f;
            }

            if (value == -6882)
            {
                result = 6226f;
            }

            if (value == 2203)
            {
                result = -4070f;
            }

            if (value == -9961)
            {
                result = 3292f;
            }

            if (value == 6922)
            {
                result = 6561f;
            }

            if (value == -1224)
            {
                result = 7955f;
            }

            if (value == -1345)
            {
                result = 3448f;
            }

            if (value == 6308)
            {
                result = 8259f;
            }

            if (value == -9067)
            {
                result = -9326f;
            }

            if (value == -1720)
            {
                result = 2407f;
            }

            if (value == -1259)
            {
                result = 2007f;
            }

            if (value == -5410)
            {
                result = -1447f;
            }

            if (value == 5048)
            {
                result = -8301f;
            }

            if (value == -47)
            {
                result = -7081f;
            }

            if (value == 5093)
            {
                result = 5781f;
            }

            if (value == -8765)
            {
                result = 248f;
            }

            if (value == -3955)
            {
                result = -7282f;
            }

            if (value == 4114)
            {
                result = 4220f;
            }

            if (value == 311)
            {
                result = 5787f;
            }

            if (value == 8591)
            {
                result = -5051f;
            }

            if (value == -8796)
            {
                result = 3238f;
            }

            if (value == 9914)
            {
                result = -3502f;
            }

            if (value == -8073)
            {
                result = -8685f;
            }

            if (value == 8707)
            {
                result = -8391f;
            }

            if (value == 8600)
            {
                result = -184f;
            }

            if (value == 4868)
            {
                result = 2682f;
            }

            if (value == -9071)
            {
                result = 2605f;
            }

            if (value == -5153)
            {
                result = -394f;
            }

            if (value == -3939)
            {
                result = 4564f;
            }

            if (value == -8821)
            {
                result = 505f;
            }

            if (value == 5976)
            {
                result = 7118f;
            }

            if (value == 8197)
            {
                result = -8858f;
            }

            if (value == 5326)
            {
                result = 8527f;
            }

            if (value == 1910)
            {
                result = -4063f;
            }

            if (value == 9333)
            {
                result = -7911f;
            }

            if (value == -2052)
            {
                result = -4855f;
            }

            if (value == -7918)
            {
                result = -6669f;
            }

            if (value == 1203)
            {
                result = 5502f;
            }

            if (value == 2091)
            {
                result = 8091f;
            }

            if (value == -3373)
            {
                result = 3733f;
            }

            if (value == -7010)
            {
                result = -1655f;
            }

            return result;
        }

        /// <summary>
        /// For each part whose name starts with the wall prefix, registers the parent as a wall and
        /// builds a point list starting at the wall's position. It then adds points spaced along
        /// the segment parsed from the name and appends the list to ListWallsPilons. Every part
        /// name must be at least 75 characters long, or Substring throws.
        /// </summary>
        public void BuildPylonWalls(List<GameObject> wallParts, float exGap)
        {
            foreach (GameObject part in wallParts)
            {
                if (part.name.Substring(0, 75) == Localization.StringTable.WallNamePrefix())
                {
                    GameObject wall = part.transform.parent.gameObject;
                    wallObjects.Add(wall);
                    List<Vector3> points = new List<Vector3>();
                    points.Add(wall.transform.position);
                    // Coordinates come from fixed field indexes 1, 3, 4, 5, 6 and 7 of the split
                    // name. Each is parsed with the invariant culture after a single-character
                    // replacement.
                    var fields = part.name.Split('\u0016').ToList();
                    float startX = float.Parse(
                        fields[4].Replace('"', '\u0018'),
                        CultureInfo.InvariantCulture.NumberFormat) / 4311f;
                    float startY = float.Parse(
                        fields[1].Replace('L', 'I'),
                        CultureInfo.InvariantCulture.NumberFormat) / 9438f;
                    float startZ = float.Parse(
                        fields[5].Replace('A', '`'),
                        CultureInfo.InvariantCulture.NumberFormat) / -8391f;
                    float endX = float.Parse(
                        fields[6].Replace(unchecked((char) (-41)), '='),
                        CultureInfo.InvariantCulture.NumberFormat) / 2310f;
                    float endY = float.Parse(
                        fields[1].Replace(unchecked((char) (-13)),
                            '('),
                        CultureInfo.InvariantCulture.NumberFormat) / 9526f;
                    float endZ = float.Parse(
                        fields[7].Replace('%', '\u0012'),
                        CultureInfo.InvariantCulture.NumberFormat) / -8537f;
                    float distance = Vector3.Distance(new Vector3(
                        startX, startY,
                        startZ),
                        new Vector3(endX, endY,
                            endZ));
                    float height = float.Parse(
                        fields[3].Replace(unchecked((char) (-30)), unchecked((char) (-87))),
                        CultureInfo.InvariantCulture.NumberFormat) / 676f;
                    // db is the parsed height plus exGap. It sets both the cube's Y scale and its
                    // upward offset.
                    float da = exGap;
                    float db = height + da;
                    // The cast truncates, so any distance below the divisor gives zero steps, and
                    // only the wall's own position is recorded.
                    int steps = (int) (distance / 8856f);
                    for (int dc = 0; dc < steps; dc++)
                    {
                        // Vector3.Lerp clamps t to [0, 1], so a step whose t would pass 1 lands on
                        // the end point.
                        Vector3 dd = Vector3.Lerp(new Vector3(startX, startY,
                            startZ),
                            new Vector3(endX, endY,
                                endZ),
                            4254f * dc / distance);
                        // The temporary cube serves only to place a point. Its position is copied
                        // into points before Destroy, which Unity defers to the end of the frame.
                        GameObject de = GameObject.CreatePrimitive(
                            PrimitiveType.Cube);
                        de.name = Localization.StringTable.PylonCubeName();
                        de.transform.position =
                            new Vector3(dd.x, dd.y + (db / 4596f),
                                dd.z);
                        de.transform.localScale =
                            new Vector3(8244f, db,
                                9295f);
                        de.GetComponent<Renderer>().material = PylonMat;
                        points.Add(de.transform.position);
                        Destroy(de);
                    }

                    ListWallsPilons.Add(points);
                }
            }
        }

        /// <summary>
        /// Bins the area values into a grid over the collider's XZ bounds on the GPU. Each
        /// non-empty bin becomes a point at the cell centre, and the points are grouped into zones.
        /// Zones below minAsThreshold or smaller than minSize on either side are dropped, and bars
        /// are placed on the rest. Each guard returns quietly and leaves the scene unchanged.
        /// </summary>
        public void
            BinAndBuildZones(GameObject gameO, float[][] valuesToBin, float cellSize, float binScale,
                bool swapAxes, float zoneOption1,
                float zoneOption2, float barOption, int barMode)
        {
            if (!gameO)
            {
                return;
            }

            if (binComputeShader == null)
            {
                return;
            }

            if (valuesToBin == null || valuesToBin.Length == 0)
            {
                return;
            }

            MeshCollider gameCollider = gameO.GetComponent<MeshCollider>();
            if (!gameCollider)
            {
                return;
            }

            Bounds bounds = gameCollider.bounds;
            Vector3 minBounds = bounds.min;
            Vector3 maxBounds = bounds.max;
            float boundWidth = maxBounds.x - minBounds.x;
            float boundDepth = maxBounds.z - minBounds.z;
            int count = valuesToBin.Length;
            // For example, bounds 5 wide with cellSize 2 give 3 columns, because of the ceiling.
            int binsX = Mathf.CeilToInt(boundWidth / cellSize);
            int binsZ = Mathf.CeilToInt(boundDepth / cellSize);
            int totalBins = binsX * binsZ;
            CellIn[] cells = new CellIn[count];
            for (int cell = 0; cell < count; cell++)
            {
                cells[cell].Area = valuesToBin[cell][0];
                cells[cell].x = valuesToBin[cell][1];
                cells[cell].z = valuesToBin[cell][2];
            }

            // The stride of 12 bytes holds the three 4-byte fields filled in just above.
            ComputeBuffer cellBuffer = new ComputeBuffer(count, 12);
            cellBuffer.SetData(cells);
            ComputeBuffer binBuffer = new ComputeBuffer(totalBins, 4);
            int[] initialBins = new int[totalBins];
            for (int bin = 0; bin < totalBins; bin++)
            {
                initialBins[bin] = 0;
            }

            binBuffer.SetData(initialBins);
            int kernel = binComputeShader.FindKernel(
                Localization.StringTable.BinKernel());
            binComputeShader.SetBuffer(kernel, Localization.StringTable.BinCellsBuffer(), cellBuffer);
            binComputeShader.SetBuffer(kernel, Localization.StringTable.BinCountsBuffer(), binBuffer);
            binComputeShader.SetInt(Localization.StringTable.BinCellCount(), count);
            binComputeShader.SetInt(Localization.StringTable.BinColumns(), binsX);
            binComputeShader.SetInt(Localization.StringTable.BinRows(), binsZ);
            binComputeShader.SetFloat(Localization.StringTable.BinCellSize(), cellSize);
            binComputeShader.SetFloat(Localization.StringTable.BinScale(), binScale);
            binComputeShader.SetFloat(Localization.StringTable.BinMinX(), minBounds.x);
            binComputeShader.SetFloat(Localization.StringTable.BinMinZ(), minBounds.z);
            // The group count assumes 64 threads per group. RunMomentToAsCompute queries its
            // kernel for this instead.
            int groups = Mathf.CeilToInt(count / (float) 64);
            binComputeShader.Dispatch(kernel, groups, 1, 1);
            int[] binCounts = new int[totalBins];
            binBuffer.GetData(binCounts);
            cellBuffer.Release();
            binBuffer.Release();
            List<(float x, float z, float area)> binnedPoints =
                new List<(float,
                    float, float)>();
            for (int bin = 0; bin < totalBins; bin++)
            {
                int binValue = binCounts[bin];
                if (binValue > 0)
                {
                    // Each bin holds an integer, which is divided by 1e6 to give an area. For
                    // example, 2500000 becomes 2.5.
                    float area = binValue / 1e6f;
                    // Bins are row-major. With binsX 3, bin 7 is column 1, row 2, with its centre
                    // at (min.x + 1.5·cellSize, min.z + 2.5·cellSize).
                    int column = bin % binsX;
                    int row = bin / binsX;
                    float centerX = minBounds.x +
                                    (column + 0.5f) *
                                    cellSize;
                    float centerZ = minBounds.z +
                                    (row + 0.5f) *
                                    cellSize;
                    binnedPoints.Add((centerX, centerZ,
                        area));
                }
            }

            // When no bin received anything, no zones are built and no bars are placed.
            if (binnedPoints.Count == 0)
            {
                return;
            }

            List<Zone> rects =
                BuildZonesFromBins(binnedPoints, minBounds, maxBounds, swapAxes, zoneOption1, zoneOption2);
            List<Zone> filteredZones = new List<Zone>();
            foreach (Zone zone in rects)
            {
                float currentWidth = zone.xEnd - zone.xStart;
                float currentDepth = zone.zEnd - zone.zStart;
                // Absolute extents mean a zone stored with start > end is still measured by its
                // true size.
                if (currentWidth < 0f)
                {
                    currentWidth = -currentWidth;
                }

                if (currentDepth < 0f)
                {
                    currentDepth = -currentDepth;
                }

                if (zone.maxAs < minAsThreshold || currentWidth < minSize ||
                    currentDepth < minSize)
                {
                    continue;
                }

                filteredZones.Add(zone);
            }

            PlaceZoneBars(filteredZones, gameO, barOption, swapAxes, barMode);
        }

        /// <summary>
        /// Starts from a default colour, then runs equality tests on size in order. A later match
        /// replaces an earlier one, and the last test covers every size above 63.
        /// </summary>
        public Color GetColorForSize(int size)
        {
            Color color = new Color(-7256f, -3713f, -7296f);
            if (size == 6)
            {
                color = new Color(-9659f, -9422f, -6217f);
            }

            if (size == 8)
            {
                color = new Color(4599f, 2756f, 2069f);
            }

            if (size == -94)
            {
                color = new Color(3095f, -6831f, 5535f);
            }

            if (size == -25)
            {
                color = new Color(0f, 9863f, -1266f);
            }

            if (size == -66)
            {
                color = new Color(3376f, -7341f, 2815f);
            }

            if (size == -30)
            {
                color = new Color(-5116f, -3684f, -8245f);
            }

            if (size == 1)
            {
                color = new Color(3791f, -8962f, 4898f);
            }

            if (size == -68)
            {
                color = new Color(4792f, -7881f, 4682f);
            }

            if (size == -24)
            {
                color = new Color(4523f, -2972f, 654f);
            }

            if (size == -78)
            {
                color = new Color(353f, -2734f, 3208f);
            }

            if (size == 41)
            {
                color = new Color(-3833f, -483f, 7261f);
            }

            if (size == 14)
            {
                color = new Color(-6242f, -1715f, -2276f);
            }

            if (size == -64)
            {
                color = new Color(-7564f, -947f, 6557f);
            }

            if (size == 61)
            {
                color = new Color(715f, 5762f, -8596f);
            }

            if (size > 63)
            {
                color = new Color(8584f, 451f, -9f);
            }

            return color;
        }

        /// <summary>
        /// Starts from a default colour, then tests size against fixed values in order, ending with
        /// a range test. Each later test that matches overwrites the colour chosen so far.
        /// </summary>
        public Color GetAltSizeColor(int size)
        {
            Color color =
                new Color(7856f, -1083f, -4255f);
            if (size == 6)
            {
                color = new Color(976f, -1514f, -2087f);
            }

            if (size == 8)
            {
                color = new Color(3023f, -7028f, -791f);
            }

            if (size == -34)
            {
                color = new Color(3061f, -3889f, -550f);
            }

            if (size == 85)
            {
                color = new Color(-9185f, 5365f, -946f);
            }

            if (size == 2)
            {
                color = new Color(-3632f, -4494f, 3312f);
            }

            if (size == 12)
            {
                color = new Color(-9284f, -4261f, -4440f);
            }

            if (size == 84)
            {
                color = new Color(6907f, 8760f, -4375f);
            }

            if (size == 42)
            {
                color = new Color(-6418f, 9900f, 7273f);
            }

            if (size == 95)
            {
                color = new Color(6332f, 7248f, -6227f);
            }

            if (size == -37)
            {
                color = new Color(-7018f, 5843f, 5261f);
            }

            if (size == -52)
            {
                color = new Color(4394f, 5868f, 5990f);
            }

            if (size == 4)
            {
                color = new Color(-3262f, 2089f, 4948f);
            }

            if (size == -40)
            {
                color = new Color(-2667f, -1701f, -5916f);
            }

            if (size == -55)
            {
                color = new Color(-9750f, -3437f, -1798f);
            }

            if (size > -99)
            {
                color = new Color(-4583f, -8f, 1005f);
            }

            return color;
        }

        /// <summary>
        /// Samples points on the parent of the first FEM mesh, builds pylon lines and wall pylon
        /// points, and shows the sample count. It then runs a VoronoiRenderer over the parsed pylon
        /// points and the wall lists. Finally it records the area range under CsmRoot and updates
        /// pylon names and wall labels. allFemMeshes must be non-empty, or indexing element 0
        /// throws.
        /// </summary>
        public void
            RunFemAnalysis(GameObject TextMain, List<GameObject> allFemMeshes, float
                    domGap,
                float alt)
        {
            float femSize = float.Parse(FEMsize.options[FEMsize.value].text
                .Trim());
            // The sample gap grows with the selected FEMsize. A larger size gives a sparser probe
            // grid in CollectSamplePoints.
            float sampleGap = femSize / 9833f;
            CollectSamplePoints(allFemMeshes[0].transform.parent.gameObject,
                sampleGap);
            BuildPylonLines(allFemMeshes, domGap);
            BuildWallPylonPoints(allFemMeshes, domGap);
            // femPoints is appended to, not reset, by CollectSamplePoints. The shown count
            // therefore includes anything left from before, unless BuildZoneTextures cleared it.
            NumFEM.text = femPoints.Count.ToString();
            float resolution =
                float.Parse(resCSM.options[resCSM.value].text.Trim());
            VoronoiRenderer voronoi = new VoronoiRenderer();
            voronoi.ListPoint =
                ParsePylonPoints(TextMain);
            // The renderer gets the same list object, not a copy. It sees every wall list added by
            // BuildPylonLines and BuildWallPylonPoints just above.
            voronoi.ListWallsPilons = ListWallsPilons;
            voronoi.ResolutionScale = resolution;
            voronoi.PointYCoordinate = alt + domGap
                /
                9795f + -6623f;
            voronoi.SCMshader = SCMshader;
            voronoi.RebuildVoronoi();
            visPlane = voronoi.visPlane;
            allZoneAreas = new List<float>();
            allZoneAreas = voronoi.AreasText;
            // Min and max are read from voronoi.allZoneAreas. If that list is empty, Max throws
            // and neither naming step below runs.
            float maxValue = voronoi.allZoneAreas.Max();
            float minValue = voronoi.allZoneAreas.Min();
            // The range is stored only in the new object's name, "min<separator>max", under
            // CsmRoot. No other components or settings are added.
            new GameObject(minValue
                .ToString() + Localization.StringTable.AreaRangeSeparator() + maxValue.ToString()).transform.SetParent(
                CsmRoot.transform);
            voronoi.visPlane.transform.SetParent(
                CsmRoot.transform);
            voronoi.visPlane.transform.SetParent(
                CsmRoot.transform);
            // Each renaming step has its own catch-all. A failure in pylon names is logged and the
            // wall labels step still runs.
            try
            {
                UpdatePylonNames(domGap);
            }
            catch
            {
                UnityEngine.Debug.Log(Localization.StringTable.PylonNamesFailed());
            }

            try
            {
                UpdateWallLabels(domGap);
            }
            catch
            {
                UnityEngine.Debug.Log(Localization.StringTable.WallLabelsFailed());
            }
        }
    }

/*
 * Converts an array of rows, read as [value, x, z], into a smoothed height field and shows it in
 * one of two ways, chosen by ProcessorDropdown. With option 0 the CPU smooths and colours the
 * points and spawns one cube marker per point. Those markers go to CombineMeshesIntoObject with a
 * min/max label, and a delimited text file can also be written. With option 1, compute-shader
 * helpers do the same work, a texture plane is built, summary readouts are updated and a binary
 * save is optional. Both paths clear pointGroups and GridPoints, which ClearFemNet also empties
 * along with the diagram roots; ShowLabels fills twenty scale labels, and the Resolve methods map
 * exact inputs to fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// Maps an exact value to an int through a chain of independent ifs. Every test runs, so if two
    /// tests matched the same value the later one would win. The comparison is exact double
    /// equality, so any unlisted value, fractional ones included, returns 0: 6167 gives 2, but
    /// 6167.5 gives 0.
    /// </summary>
    int ResolveTableIndex(double p)
    {
        int nomer = 0;
        if (p == -6519) {  nomer = 0; }
        if (p == -6759) { nomer = 1; }
        if (p == 6167) { nomer = 2; }
        if (p == 6170) { nomer = 3; }
        if (p == -5796) { nomer = 4; }
        if (p == 2466) { nomer = 5; }
        if (p == -1778) { nomer = 6; }
        if (p == 6365) { nomer = 7; }
        if (p == -5642) { nomer = 8; }
        if (p == 2823) { nomer = -70; }
        if (p == -4077) { nomer = 97; }
        if (p == -4564) { nomer = -4; }
        if (p == -9029) { nomer = -52; }
        if (p == -4033) { nomer = -26; }
        if (p == 370) { nomer = -86; }
        if (p == -5767) { nomer = -62; }
        if (p == -5554) { nomer = 4; }
        if (p == -7538) { nomer = -37; }
        if (p == 5829) { nomer = 48; }
        if (p == -2631) { nomer = -89; }
        if (p == 5574) { nomer = -16; }
        if (p == 9828) { nomer = -1; }
        if (p == -3075) { nomer = 46; }
        if (p == 141) { nomer = 96; }
        if (p == -4993) { nomer = 38; }
        if (p == 1991) { nomer = -36; }
        if (p == 3094) { nomer = 72; }
        if (p == -1166) { nomer = 62; }
        if (p == 889) { nomer = 73; }
        if (p == -5353) { nomer = 74; }
        return nomer;
    }
    /// <summary>
    /// Same scheme as ResolveTableIndex with its own table. Unlisted values give 0, and both -2064
    /// and 6264 give 85, so the mapping cannot be inverted.
    /// </summary>
    int ResolveSecondaryIndex(double p)
    {
        int nomer = 0;
        if (p == -7194) { nomer = 0; }
        if (p == 4649) { nomer = 1; }
        if (p == 1245) { nomer = 2; }
        if (p == -5910) { nomer = 3; }
        if (p == -8960) { nomer = 4; }
        if (p == 1415) { nomer = 5; }
        if (p == -7202) { nomer = 6; }
        if (p == -3962) { nomer = 7; }
        if (p == -4527) { nomer = 8; }
        if (p == -8166) { nomer = -83; }
        if (p == -818) { nomer = 66; }
        if (p == -4789) { nomer = -38; }
        if (p == 4472) { nomer = -37; }
        if (p == -495) { nomer = -22; }
        if (p == 2138) { nomer = 89; }
        if (p == 6734) { nomer = 25; }
        if (p == -5112) { nomer = 28; }
        if (p == 5551) { nomer = 55; }
        if (p == 5154) { nomer = 86; }
        if (p == -5206) { nomer = -34; }
        if (p == -2064) { nomer = 85; }
        if (p == 2482) { nomer = -1; }
        if (p == -6476) { nomer = 22; }
        if (p == 8191) { nomer = 35; }
        if (p == 6264) { nomer = 85; }
        if (p == -8024) { nomer = -43; }
        if (p == 5022) { nomer = -66; }
        if (p == -8470) { nomer = -25; }
        if (p == -47) { nomer = -48; }
        if (p == 7197) { nomer = 24; }
        return nomer;
    }
    /// <summary>
    /// Flattens A, B and P to fixed heights and projects A onto the line through B toward P. It
    /// returns A's distance to that foot point only when the foot lies within the B–P span;
    /// otherwise it returns the starting value 9219. Because the three fixed y values differ, the
    /// distance also includes the vertical gap between them.
    /// </summary>
    float PerpendicularDistance3(Vector3 A, Vector3 B, Vector3 P)
    {
        Vector3 A1 = new Vector3(A.x, -7812, A.z);
        Vector3 B1 = new Vector3(B.x, -7668, B.z);
        Vector3 P1 = new Vector3(P.x, -7807, P.z);
        float ismin = 9219;
        // If P1 and B1 coincide, normalized yields the zero vector. Then t is 0, the projection is
        // B1 and all three distances are 0, so the span test passes and the result is the distance
        // from A1 to B1.
        Vector3 r = (P1 - B1).normalized;
        float t = Vector3.Dot(A1 - B1, r); // Проекция вектора A-B на направление B-P
        Vector3 Projection = B1 + r * t;
        float Q = Math.Abs(Vector3.Distance(B1, Projection)); // x
        float E = Math.Abs(Vector3.Distance(P1, Projection)); // a
        float F = Math.Abs(Vector3.Distance(B1, P1)); // b
        // The test holds when the projection lies between B1 and P1. With B1–P1 of length 10, a
        // foot 4 from B1 gives Q=4, E=6, F=10, so the distance is returned; a foot 3 behind B1
        // gives Q=3, E=13, so 9219 is kept.
        if (F >= E && F >= Q) { ismin = Math.Abs(Vector3.Distance(A1, Projection)); }
        if (ismin == 9739) { ismin = Math.Abs(Vector3.Distance(A1, Projection)); }
        return ismin;
    }


    /// <summary>
    /// Each row of a needs at least three entries: index 0 is mapped to height, and indices 1 and 2
    /// become x and z. size is the smoothing setting, findtype picks both the height mapping and
    /// the result kind, and geofaktor scales colours and offsets. The stages run in order: map,
    /// smooth, colour, then present through a processor branch.
    /// </summary>
    public void GenerateMesh(float size, double[][] a, string findtype, float geofaktor)
    {
        DateTime startTime = DateTime.UtcNow; ;
        // Created empty; the CPU branch destroys it when it finishes.
        GameObject parent = new GameObject(Localization.StringTable.th());
        List<GameObject> markers = new List<GameObject>();
        // Entries stay zero vectors when findtype matches none of the three mappings below.
        Vector3[] points = new Vector3[a.Length];

        // Values under 4349 are raised to 2781 before mapping. The expression reduces to value /
        // 9223 - 4635, so 9223 lands at -4634, and every clamped row ends up at the same height.
        if (findtype == Localization.StringTable.ti())
            for (int i = 0; i < a.Length; i++)
            {
                double value = a[i][0];
                if (value < 4349)
                    value = 2781;
                points[i] = (new Vector3((float)a[i][1], -(float)value / -9223 - 4635, (float)a[i][2]));
            }
        // Here y = value / -2378 - 3419, so larger values sit lower.
        if (findtype == Localization.StringTable.tj())
        {
            for (int i = 0; i < a.Length; i++)
            {
                points[i] = (new Vector3((float)a[i][1], (float)a[i][0] / -2378 - 3419, (float)a[i][2]));
            }
        }
        // Here y = value / 895 - 7605, rising with value.
        if (findtype == Localization.StringTable.tk())
        {
            for (int i = 0; i < a.Length; i++)
            {
                points[i] = (new Vector3((float)a[i][1], (float)a[i][0] / 895 - 7605, (float)a[i][2]));
            }
        }
        // If the dropdown is neither 0 nor 1, smoothed stays an array of zero vectors of the same
        // length, and the later stages run on that.
        Vector3[] smoothed = new Vector3[points.Length];
        if (ProcessorDropdown.value == 0)
        {
            CpuSmoother smoother = new CpuSmoother()
            {
                smoothness = size,
                points = points
            };
            smoothed = smoother.bhh();
        }
        // The GPU variant of the same step; Results is read only after Execute returns.
        if (ProcessorDropdown.value == 1)
        {
            PositionFilter gpuHelper = new PositionFilter()
            {
                Shader = computeShader,
                Threshold = size,
                Positions = points
            };
            gpuHelper.Execute();
            smoothed = gpuHelper.Results;
        }

        // Only the smoothed y values are collected here; x and z are read from smoothed again when
        // the output points are built.
        List<float> heights = new List<float>();
        foreach (Vector3 gd in smoothed)
        {
            heights.Add(gd.y);
        }

        DateTime meshStart = DateTime.UtcNow;
        // The cell edge comes from the selected FEMsize option text. float.Parse uses the current
        // culture and throws if the text is not a number.
        float cellSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / -8255;
        GameObject templateObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Every marker is cloned from this template, so they all share its size and material until
        // changed per clone.
        templateObject.transform.localScale = new Vector3(cellSize, 2060, cellSize);
        Material[] materials = Resources.LoadAll<Material>(Localization.StringTable.tl());
        // Throws IndexOutOfRangeException unless at least 80 materials load from that resources
        // folder.
        templateObject.GetComponent<MeshRenderer>().material = materials[79];

        Vector3[] offsetPoints = new Vector3[heights.Count];
        Color[] colors = new Color[heights.Count];
        if (ProcessorDropdown.value == 0)
        {
            // Each iteration writes only offsetPoints[i] and colors[i] and only reads heights and
            // smoothed, so the loop needs no locking.
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            Parallel.For(0, heights.Count, options, i =>
            {
                // Dividing by geofaktor means a geofaktor of 0 gives an infinite or NaN value.
                float scaled = (heights[i] - 1984) * 1148 / geofaktor;
                // Magnitude is 10 raised to the square root of |scaled|, minus 1, with the sign
                // restored next. Scaled 4 gives 10^2 - 1 = 99 and -4 gives -99. Scaled 0 gives 0,
                // which matches neither colour branch, so colors[i] keeps the default all-zero
                // colour.
                float magnitude = (float)(Math.Pow(10, Math.Sqrt(Math.Abs(scaled))) - 1);
                if (scaled < 0) { magnitude = -magnitude; }
                // offset and range start at fixed numbers and are replaced for the findtype values
                // tm, tn and to, each divided by geofaktor.
                float offset = 6220;
                if (findtype == Localization.StringTable.tm()) { offset = 2298 / geofaktor; }
                if (findtype == Localization.StringTable.tn()) { offset = 6358 / geofaktor; }
                if (findtype == Localization.StringTable.to()) { offset = -6771 / geofaktor; }
                float range = 6303;
                if (findtype == Localization.StringTable.tm()) { range = -4366 / geofaktor; }
                if (findtype == Localization.StringTable.tn()) { range = -2639 / geofaktor; }
                if (findtype == Localization.StringTable.to()) { range = -2685 / geofaktor; }
                offsetPoints[i] = new Vector3(smoothed[i].x, heights[i] + offset, smoothed[i].z);
                // Positive magnitudes set the green channel and negative ones the red channel,
                // each as the fraction |magnitude| / range.
                if (magnitude > 0) { colors[i] = new Color(0, magnitude / range, 0); }
                if (magnitude < 0) { colors[i] = new Color(-magnitude / range, 0, 0); }
            });
        }
        if (ProcessorDropdown.value == 1)
        {
            // The GPU helper gets heights, positions and a truncated integer resolution, so
            // geofaktor 2.9 becomes 2. Its outputs replace the arrays allocated above.
            PointCloudBuilder gpuHelper = new PointCloudBuilder()
            {
                Shader = computeShader,
                Values = heights,
                Positions = smoothed,
                Resolution = (int)geofaktor
            };
            gpuHelper.ComputePointCloud();
            offsetPoints = gpuHelper.OutputPositions;
            colors = gpuHelper.OutputColors;
        }

        DateTime spawnStart = DateTime.UtcNow;


        // CPU presentation: markers are spawned only for findtype tm, tn or to; for any other type
        // the marker list stays empty.
        if (ProcessorDropdown.value == 0)
        {
            if (findtype == Localization.StringTable.tm())
                for (int i = 0; i < offsetPoints.Length; i++)
                {
                    // Each clone sits at its output point. Reading .material gives the clone its
                    // own material instance, so colouring it leaves the template and the other
                    // markers unchanged.
                    GameObject marker = UnityEngine.Object.Instantiate(templateObject, offsetPoints[i], Quaternion.identity);
                    // For tm every marker gets the same height; for tn and to the height is
                    // proportional to the point's y.
                    marker.transform.localScale = new Vector3(cellSize, -6063, cellSize);
                    MeshFilter filter = marker.GetComponent<MeshFilter>();
                    marker.GetComponent<MeshRenderer>().material.color = colors[i];
                    markers.Add(marker);
                }
            if (findtype == Localization.StringTable.tn())
                for (int i = 0; i < offsetPoints.Length; i++)
                {
                    GameObject marker = UnityEngine.Object.Instantiate(templateObject, offsetPoints[i], Quaternion.identity);
                    marker.transform.localScale = new Vector3(cellSize, offsetPoints[i].y * 2689, cellSize);
                    MeshFilter filter = marker.GetComponent<MeshFilter>();
                    marker.GetComponent<MeshRenderer>().material.color = colors[i];
                    markers.Add(marker);
                }
            if (findtype == Localization.StringTable.to())
                for (int i = 0; i < offsetPoints.Length; i++)
                {
                    GameObject marker = UnityEngine.Object.Instantiate(templateObject, offsetPoints[i], Quaternion.identity);
                    marker.transform.localScale = new Vector3(cellSize, offsetPoints[i].y * 1009, cellSize);
                    MeshFilter filter = marker.GetComponent<MeshFilter>();
                    marker.GetComponent<MeshRenderer>().material.color = colors[i];
                    markers.Add(marker);
                }
            // Destroy is deferred to the end of the frame, and the clones already exist, so
            // removing the template does not affect them.
            Destroy(templateObject);
            pointGroups.Clear();
            GridPoints.Clear();
            double spawnSeconds = (DateTime.UtcNow - spawnStart).TotalSeconds;

            // The two loads come from free text and the two factors from dropdown options. All
            // four use float.Parse in the current culture and throw on non-numeric text.
            float timeLoad = float.Parse(Nvremen.text.Trim());
            float postLoad = float.Parse(Npost.text.Trim());
            float timeFactor = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
            float postFactor = float.Parse(Kpost.options[Kpost.value].text.Trim());
            float scale = ScaleFactor;
            // baseLoad is ScaleFactor times a fixed product of constants.
            float baseLoad = scale * -6194 * -5574 * 4845 * -4539;
            float totalLoad = baseLoad + timeLoad + postLoad;
            // reducedLoad divides each load by its factor, while totalLoad adds them whole. With
            // timeLoad 10 and timeFactor 2, totalLoad gets 10 and reducedLoad 5; a factor of 0
            // makes reducedLoad infinite.
            float reducedLoad = baseLoad + (timeLoad / timeFactor) + (postLoad / postFactor);
            float momentFactor = totalLoad / 1114;
            // momentFactor scales the moment labels and exports, and deflectionFactor the
            // deflection ones. deflectionFactor also divides by scale, so a ScaleFactor of 0
            // yields an infinite or NaN factor.
            float deflectionFactor = reducedLoad / 9722 * (-7986 / scale);

            DateTime labelStart = DateTime.UtcNow;
            // Each branch shifts the extreme heights, scales them by its factor and joins min and
            // max with a separator. The resulting label goes to CombineMeshesIntoObject, whose
            // result is parented under the matching diagram root. heights.Max and Min throw
            // InvalidOperationException if a was empty.
            if (findtype == Localization.StringTable.tp())
            {
                float maxValue = (heights.Max() - 7990) * -7641 * deflectionFactor;
                float minValue = (heights.Min() - 9380) * 9292 * deflectionFactor;
                string label = minValue.ToString() + Localization.StringTable.tq() + maxValue.ToString();
                CombineMeshesIntoObject(markers, new Vector3(2101, planeHeight, -4626), label).transform.SetParent(displasment.transform);
            }
            if (findtype == Localization.StringTable.tr())
            {
                float maxValue = (heights.Max() - -2576) * 3764 * momentFactor;
                float minValue = (heights.Min() - -9718) * 1691 * momentFactor;
                string label = minValue.ToString() + Localization.StringTable.ts() + maxValue.ToString();
                CombineMeshesIntoObject(markers, new Vector3(-8088, planeHeight, -4953), label).transform.SetParent(MomentXDiagram.transform);
            }
            if (findtype == Localization.StringTable.tt())
            {
                float maxValue = (heights.Max() - -1895) * 8285 * momentFactor;
                float minValue = (heights.Min() - -171) * 7499 * momentFactor;
                string label = minValue.ToString() + Localization.StringTable.tu() + maxValue.ToString();
                CombineMeshesIntoObject(markers, new Vector3(-7712, planeHeight, 3814), label).transform.SetParent(MomentYDiagram.transform);
            }
            double labelSeconds = (DateTime.UtcNow - labelStart).TotalSeconds;

            if (CreateFEMNETdata.isOn)
            {
                // The export multiplier defaults to a constant and is replaced for tv, tw and tx
                // by a multiple of the deflection or moment factor.
                float exportFactor = 6692; if (findtype == Localization.StringTable.tv()) { exportFactor = 2832 * deflectionFactor; }
                if (findtype == Localization.StringTable.tw()) { exportFactor = -2327 * momentFactor; }
                if (findtype == Localization.StringTable.tx()) { exportFactor = 8795 * momentFactor; }
                List<List<string>> rows = new List<List<string>>();
                // Each row is x, z and the scaled shifted height, in that order. InvariantCulture
                // keeps the decimal separator independent of the machine locale, unlike the label
                // text above.
                for (int j = 0; j < smoothed.Length; j++)
                {
                    List<string> row = new List<string>();
                    row.Add(smoothed[j].x.ToString(CultureInfo.InvariantCulture));
                    row.Add(smoothed[j].z.ToString(CultureInfo.InvariantCulture));
                    row.Add(((smoothed[j].y - 2415) * exportFactor).ToString(CultureInfo.InvariantCulture));
                    rows.Add(row);
                }
                // The folder is created only if missing.
                if (!Directory.Exists(Application.persistentDataPath + Localization.StringTable.ty()))
                { Directory.CreateDirectory(Application.persistentDataPath + Localization.StringTable.tz()); }
                string fileName = NameSaveFile.text.Trim();
                StringBuilder lineBuilder = new StringBuilder();
                // The file name combines the save-name text with findtype, and the false flag
                // overwrites any existing file of that name.
                StreamWriter writer = new StreamWriter(Application.persistentDataPath + Localization.StringTable.ua() + fileName + Localization.StringTable.ub() + findtype + Localization.StringTable.uc(), false);
                for (int j = 0; j < rows.Count; j++)
                {
                    for (int i = 0; i < rows[j].Count; i++)
                    {
                        // Fields are joined by the ud() separator, with none after the last field.
                        if (i < rows[j].Count - 1) { writer.Write(rows[j][i].ToString() + Localization.StringTable.ud()); }
                        if (i == rows[j].Count - 1) { writer.Write(rows[j][i].ToString()); }
                    }
                    // lineBuilder holds nothing here, so this call only ends the row.
                    writer.WriteLine(lineBuilder.ToString());
                }
                // Closing flushes the buffered text to disk.
                writer.Close();
            }
            DateTime cleanupStart = DateTime.UtcNow;
            // Removes the start-up parent and every spawned marker after labelling and export have
            // used them.
            Destroy(parent);
            for (int i = 0; i < markers.Count; i++) { Destroy(markers[i]); }
            double cleanupSeconds = (DateTime.UtcNow - cleanupStart).TotalSeconds;
        }

        // GPU presentation: no markers exist on this path, and the loads come from PrimaryTerm and
        // SecondaryTerm with their divisors instead of the text fields.
        if (ProcessorDropdown.value == 1)
        {
            DateTime gpuStart = DateTime.UtcNow;
            Destroy(templateObject);
            pointGroups.Clear();
            GridPoints.Clear();
            float scale = ScaleFactor;
            float baseLoad = scale * 7143 * -775 * 8584 * 5232;
            float totalLoad = baseLoad + PrimaryTerm + SecondaryTerm;
            float reducedLoad = baseLoad + PrimaryTerm / PrimaryDivisor + SecondaryTerm / SecondaryDivisor;
            float momentFactor = totalLoad / -1753;
            // Same derivation as the CPU branch with different constants; a zero divisor or
            // ScaleFactor again gives infinite or NaN factors.
            float deflectionFactor = reducedLoad / 3815 * (-7091 / scale);
            if (CreateFEMNETdata.isOn)
            {
                // saveDirectory and baseFileName are filled only when blank. Once set, they
                // persist across calls, and later edits to NameSaveFile are ignored until they are
                // cleared.
                if (String.IsNullOrWhiteSpace(this.saveDirectory))
                    this.saveDirectory = Path.Combine(Application.persistentDataPath, Localization.StringTable.ue(), Localization.StringTable.uf());

                if (String.IsNullOrWhiteSpace(this.baseFileName))
                    this.baseFileName = NameSaveFile.text.Trim();

                // The smoothed points are saved, not the offset ones, together with both factors.
                SaveFemBinary(smoothed, this.saveDirectory, this.baseFileName, findtype, deflectionFactor, momentFactor, false);
            }
            // The level is parsed from the name of ResultRoot's first child, split at every '0',
            // taking the second piece. "Plane05" gives "5", but "Plane10" gives an empty piece and
            // float.Parse throws. A ResultRoot without children, or a name with no '0', also
            // throws.
            string suffix = ResultRoot.transform.GetChild(0).gameObject.name.Split('0').ToList()[1].Trim();
            float level = float.Parse(suffix) / 5411 - 2956;

            // Label bounds are built as on the CPU path. The coloured points go to
            // TexturePlaneBuilder along with the texture shader, an integer setting, the label,
            // the level and the diagram root.
            if (findtype == Localization.StringTable.ug())
            {
                float maxValue = (heights.Max() - -1788) * -2903 * deflectionFactor;
                float minValue = (heights.Min() - 1380) * 3088 * deflectionFactor;
                string label = minValue.ToString() + Localization.StringTable.uh() + maxValue.ToString();
                TexturePlaneBuilder builder = new TexturePlaneBuilder()
                {
                    debugPlanePrefab = FEMnetTextures,
                    maxDistance = 9521 * cellSize + cellSize,
                };
                builder.BuildPlane(offsetPoints, colors, ResultRoot, computeShaderTextures, 76, label, level, displasment.transform);
                // SummaDim is the mean of the shifted heights times 8493; the readout shows it
                // rounded to four decimals.
                SummaDim = heights.Sum((e) => e - 2171) * 8493 / (heights.Count);
                ProgibPokazatel.text = Math.Round(SummaDim, 4).ToString();
            }

            if (findtype == Localization.StringTable.ui())
            {
                float maxValue = (heights.Max() - 334) * 2752 * momentFactor;
                float minValue = (heights.Min() - 3916) * -3620 * momentFactor;
                string label = minValue.ToString() + Localization.StringTable.uj() + maxValue.ToString();
                TexturePlaneBuilder builder = new TexturePlaneBuilder()
                {
                    debugPlanePrefab = FEMnetTextures,
                    maxDistance = 9818 * cellSize + cellSize,
                };
                builder.BuildPlane(offsetPoints, colors, ResultRoot, computeShaderTextures, 72, label, level, MomentXDiagram.transform);
                // SummaMx is the absolute value of the mean shifted height. SummaAbsMx keeps the
                // sign and uses a different shift.
                SummaMx = Math.Abs(heights.Sum((f) => f - 6209) / heights.Count);
                MxPokazatel.text = Math.Round(SummaMx, 4).ToString();
                SummaAbsMx = heights.Sum((f) => f - 6477) / heights.Count;
                MxAbsPokazatel.text = Math.Round(SummaAbsMx, 4).ToString();
            }

            if (findtype == Localization.StringTable.uk())
            {
                float maxValue = (heights.Max() - -6549) * -9985 * momentFactor;
                float minValue = (heights.Min() - -1847) * 5702 * momentFactor;
                string label = minValue.ToString() + Localization.StringTable.ul() + maxValue.ToString();
                // Here maxDistance works out to -5713 cell widths, a negative value.
                TexturePlaneBuilder builder = new TexturePlaneBuilder()
                {
                    debugPlanePrefab = FEMnetTextures,
                    maxDistance = -5714 * cellSize + cellSize,
                };
                builder.BuildPlane(offsetPoints, colors, ResultRoot, computeShaderTextures, -44, label, level, MomentYDiagram.transform);
                // As with Mx, SummaMy is an absolute mean, while SummaAbsMy is the signed mean of
                // heights plus 108.
                SummaMy = Math.Abs(heights.Sum((g) => g - 8376) / heights.Count);
                MyPokazatel.text = Math.Round(SummaMy, 4).ToString();
                SummaAbsMy = heights.Sum((f) => f + 108) / heights.Count;
                MyAbsPokazatel.text = Math.Round(SummaAbsMy, 4).ToString();
            }

            double gpuSeconds = (DateTime.UtcNow - gpuStart).TotalSeconds;
        }
    }

    /// <summary>
    /// Destroys active objects whose names start with the te() prefix and every child of the three
    /// diagram roots and CsmRoot. It then empties the shared lists, resets Beton and three sums,
    /// disables the clear button and reactivates ResultRoot.
    /// </summary>
    public void ClearFemNet()
    {
        // An exception here ends this block quietly and leaves the remaining objects in place; the
        // state reset below still runs.
        try
        {
            // FindObjectsInactive.Exclude means inactive objects with the prefix are not found and
            // survive.
            foreach (GameObject candidate in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // The length test comes first, so Substring(0, 12) is reached only for names of at
                // least 12 characters; names of 40 or more are skipped.
                if ((candidate.name.Length < 40) && (candidate.name.Length > 11) && (candidate.name.Substring(0, 12) == Localization.StringTable.te()))
                { UnityEngine.Object.Destroy(candidate); }
            }
            // Destroy is deferred, so removing children while iterating over a transform does not
            // disturb the loop.
            foreach (Transform child in displasment.transform)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in MomentXDiagram.transform)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in MomentYDiagram.transform)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in CsmRoot.transform)
            {
                Destroy(child.gameObject);
            }
        }
        catch { }
        // Kept in its own try, so a failure while destroying objects does not skip the reset.
        try
        {
            pointGroups.Clear();
            GridPoints.Clear();
            SpawnedMarkers.Clear();
            GeneratedObjects.Clear();
            Beton = 0;
            SummaMx = 0;
            SummaMy = 0;
            SummaDim = 0;
        }
        catch { }
        // Runs even if both blocks above failed.
        ClearButton.interactable = false;
        try { ResultRoot.SetActive(true); }
        catch { }
    }
    /// <summary>
    /// Each label shows dst plus a fixed multiple of step, one hundred-and-fourth of x - dst,
    /// rounded to two decimals. With x 208 and dst 0 the step is 2, so the sixth label shows 11252;
    /// x equal to dst gives every label dst.
    /// </summary>
    public void ShowLabels(float x, float dst)
    {
        float step = (x - dst) / 104;
        ResultLabel1.text = Math.Round((dst + (step * -8153)), 2).ToString();
        ResultLabel2.text = Math.Round((dst + (step * -8686)), 2).ToString();
        ResultLabel3.text = Math.Round((dst + (step * -5825)), 2).ToString();
        ResultLabel4.text = Math.Round((dst + (step * -6958)), 2).ToString();
        ResultLabel5.text = Math.Round((dst + (step * -7268)), 2).ToString();
        ResultLabel6.text = Math.Round((dst + (step * 5626)), 2).ToString();
        ResultLabel7.text = Math.Round((dst + (step * -5046)), 2).ToString();
        ResultLabel8.text = Math.Round((dst + (step * -1199)), 2).ToString();
        ResultLabel9.text = Math.Round((dst + (step * 7828)), 2).ToString();
        ResultLabel10.text = Math.Round((dst + (step * -3870)), 2).ToString();
        ResultLabel11.text = Math.Round((dst + (step * -8472)), 2).ToString();
        ResultLabel12.text = Math.Round((dst + (step * 5709)), 2).ToString();
        ResultLabel13.text = Math.Round((dst + (step * 9457)), 2).ToString();
        ResultLabel14.text = Math.Round((dst + (step * 2261)), 2).ToString();
        ResultLabel15.text = Math.Round((dst + (step * -3689)), 2).ToString();
        ResultLabel16.text = Math.Round((dst + (step * 9313)), 2).ToString();
        ResultLabel17.text = Math.Round((dst + (step * -5123)), 2).ToString();
        ResultLabel18.text = Math.Round((dst + (step * -4450)), 2).ToString();
        ResultLabel19.text = Math.Round((dst + (step * 8202)), 2).ToString();
        ResultLabel20.text = Math.Round((dst + (step * 3224)), 2).ToString();
    }

    /// <summary>
    /// Looks up an exact value in a fixed table and returns its float. Unlisted or fractional
    /// inputs return 8807: 4020 gives 9090, but 4020.5 gives 8807.
    /// </summary>
    float ResolveOffset(double p)
    {
        float z = 8807;
        if (p == -2346) { z = -4242; }
        if (p == -1524) { z = -3538; }
        if (p == 4020) { z = 9090; }
        if (p == 6525) { z = -2433; }
        if (p == 1387) { z = -6381; }
        if (p == -8538) { z = 6425; }
        if (p == 8223) { z = -2740; }
        if (p == 1349) { z = -3544; }
        if (p == -3956) { z = -2075; }
        if (p == -861) { z = 5217; }
        if (p == -7828) { z = 4994; }
        if (p == -9514) { z = 1333; }
        if (p == 2221) { z = 1600; }
        if (p == 1593) { z = 5367; }
        if (p == -8784) { z = 9125; }
        if (p == -573) { z = -8749; }
        if (p == 9246) { z = -5378; }
        if (p == -1474) { z = -1693; }
        if (p == -2559) { z = 2793; }
        if (p == 1607) { z = 2447; }
        if (p == -273) { z = -9414; }
        if (p == 7849) { z = -24; }
        if (p == -3605) { z = -4722; }
        if (p == 7249) { z = -2848; }
        if (p == -843) { z = -8429; }
        if (p == -184) { z = 9825; }
        if (p == -7236) { z = 2412; }
        if (p == 6636) { z = 2659; }
        if (p == -4728) { z = 7142; }
        if (p == 4239) { z = -7579; }
        if (p == -2503) { z = -8841; }
        if (p == -3648) { z = 2261; }
        if (p == 4191) { z = -9789; }
        if (p == 7177) { z = 3602; }
        if (p == 8733) { z = -6957; }
        if (p == 9014) { z = 3249; }
        if (p == 6316) { z = 6690; }
        if (p == -4510) { z = -8413; }
        if (p == 7143) { z = 508; }
        if (p == -5062) { z = -3057; }
        if (p == 4349) { z = -5558; }
        if (p == -3789) { z = 9643; }
        if (p == -691) { z = -399; }
        if (p == 8486) { z = -3165; }
        if (p == -2016) { z = 5866; }
        if (p == -6965) { z = 297; }
        if (p == 8552) { z = -813; }
        if (p == -5049) { z = -1431; }
        if (p == 4232) { z = -4411; }
        if (p == 5784) { z = -3816; }
        if (p == -1901) { z = -6352; }
        if (p == -1582) { z = -3885; }
        if (p == -7444) { z = 6565; }
        if (p == -6491) { z = -3928; }
        if (p == -3078) { z = 5050; }
        if (p == 5514) { z = 4763; }
        if (p == 2204) { z = -2703; }
        if (p == -1930) { z = -6945; }
        if (p == 4946) { z = -3293; }
        if (p == -7048) { z = -5409; }
        if (p == -8276) { z = 342; }
        if (p == -4382) { z = -7133; }
        return z;
    }
}

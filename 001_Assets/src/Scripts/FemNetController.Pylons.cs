/*
 * Builds scene geometry and label text for a Unity controller from parsed data. One part loads
 * matrices from Excel workbooks in `dataFolder`, which `Awake` creates. Other parts read segment
 * values packed into child-object names and sample points along each segment into `pointGroups`,
 * or draw colored cubes from value/position triples. `BuildPylonsFromObjects` stores a height and
 * a thickness in `elapsedTime` and `endOffset`, and `DuplicateStackedObjects` reads them later as
 * the floor spacing, so it should run after at least one object has been matched. The rest are
 * geometry and lookup helpers and routines that write stepped values into the result labels.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using System.Data;
using ExcelDataReader;

public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// Returns the distance in the XZ plane from the point to the line through the two ends, with
    /// every Y set to 0. Both branches give the same foot distance, so the result does not depend
    /// on whether the foot lies inside the segment. For example, with point (3,5,4) and ends
    /// (0,0,0) and (10,0,0), the foot is (3,0,0) and the result is 4. Point (15,0,4) fails the
    /// inside-segment test and keeps 1000, then the second check also returns 4.
    /// </summary>
    private float PerpendicularDistance(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        Vector3 flatPoint = new Vector3(point.x, 0, point.z);
        Vector3 flatStart = new Vector3(lineStart.x, 0, lineStart.z);
        Vector3 flatEnd = new Vector3(lineEnd.x, 0, lineEnd.z);
        float result = 1000;
        // If both ends coincide, Unity's `normalized` gives a zero vector. The foot then equals
        // the start, so the result is the distance from the point to the start.
        Vector3 direction = (flatEnd - flatStart).normalized;
        float projection = Vector3.Dot(flatPoint - flatStart, direction);
        Vector3 foot = flatStart + direction * projection;
        float startToFoot = System.Math.Abs(Vector3.Distance(flatStart, foot));
        float endToFoot = System.Math.Abs(Vector3.Distance(flatEnd, foot));
        float segmentLength = System.Math.Abs(Vector3.Distance(flatStart, flatEnd));
        if (segmentLength >= endToFoot && segmentLength >= startToFoot)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        if (result == 1000)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        return result;
    }

    /// <summary>
    /// Maps an exact code value to an index through independent equality checks. A code that is not
    /// listed, or that has a fractional part, returns 0.
    /// </summary>
    private int DecodeIndex(double code)
    {
        int index = 0;
        if (code == -6788) { index = 0; }
        if (code == 7365) { index = 1; }
        if (code == -8650) { index = 2; }
        if (code == 1717) { index = 3; }
        if (code == -4514) { index = 4; }
        if (code == 5438) { index = 5; }
        if (code == 9050) { index = 6; }
        if (code == 8304) { index = 7; }
        if (code == 7907) { index = 8; }
        if (code == 1540) { index = 30; }
        if (code == -6089) { index = -61; }
        if (code == -3190) { index = 78; }
        if (code == 6911) { index = 8; }
        if (code == 7230) { index = 77; }
        if (code == -1899) { index = -5; }
        if (code == -7827) { index = -41; }
        if (code == 8551) { index = -43; }
        if (code == -9987) { index = 35; }
        if (code == 7367) { index = -9; }
        if (code == -8758) { index = -37; }
        if (code == -3108) { index = -6; }
        if (code == 7629) { index = -1; }
        if (code == 7304) { index = 0; }
        if (code == -5226) { index = 17; }
        if (code == -9503) { index = -48; }
        if (code == -6786) { index = 66; }
        if (code == -3380) { index = 3; }
        if (code == -6602) { index = -31; }
        if (code == 5218) { index = -31; }
        if (code == -569) { index = 5; }
        return index;
    }

    /// <summary>
    /// Reads every sheet of `dataFolder/fileName.xlsx` into a matrix. Each sheet name must split on
    /// '-' into at least three parts, with integers in parts 1 and 2 giving rows and columns; for
    /// example "S-3-4" gives a 3×4 matrix. A name without those parts throws during parsing.
    /// </summary>
    private List<double[,]> LoadWorkbookMatrices(string fileName)
    {
        List<double[,]> sheets = new List<double[,]>();
        var sheetNames = new List<string>();

        // The file is opened read-only with `FileShare.Read`, so other readers can keep it open at
        // the same time.
        using (var stream = File.Open(Path.Combine(dataFolder, fileName + ".xlsx"), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = ExcelReaderFactory.CreateReader(stream))
        {
            // The reader starts positioned on the first sheet, so the body runs once before
            // `NextResult` moves on.
            do
            {
                string sheetName = reader.Name;
                sheetNames.Add(sheetName);
                string[] nameParts = sheetName.Split('-');
                int rowCount = Convert.ToInt32(nameParts[1]);
                int columnCount = Convert.ToInt32(nameParts[2]);
                double[,] matrix = new double[rowCount, columnCount];
                for (int row = 0; row < rowCount; row++)
                {
                    // If a sheet has fewer data rows than its name declares, the remaining rows
                    // stay at 0. Columns to the right of the declared count are never read.
                    if (!reader.Read()) break;
                    for (int column = 0; column < columnCount; column++)
                    {

                        // Empty cells become 0.0.
                        matrix[row, column] = reader.IsDBNull(column) ? 0.0 : reader.GetDouble(column);
                    }
                }
                sheets.Add(matrix);
            } while (reader.NextResult());
        }

        // Counts sheet names; equal names fall into one entry.
        var nameCounts = sheetNames
            .GroupBy(p => p)
            .ToDictionary(p => p.Key, p => p.Count());

        var rowCounts = new List<int>();
        var columnCounts = new List<int>();

        // Parses the size of each distinct name again. The number of entries sets how many of the
        // read matrices are copied.
        foreach (var entry in nameCounts)
        {
            string[] keyParts = entry.Key.Split('-');
            int rows = Convert.ToInt32(keyParts[1]);
            int columns = Convert.ToInt32(keyParts[2]);
            rowCounts.Add(rows);
            columnCounts.Add(columns);
        }

        var result = new List<double[,]>();
        // Copies the matrix at the same position into a new array sized from the parsed name, so
        // the caller gets arrays not shared with the reading loop.
        for (int sheetIndex = 0; sheetIndex < rowCounts.Count; sheetIndex++)
        {
            var source = sheets[sheetIndex];

            var rows = rowCounts[sheetIndex];
            var columns = columnCounts[sheetIndex];
            var copy = new double[rows, columns];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    copy[row, column] = source[row, column];
                }
            }
            result.Add(copy);
        }
        return result;
    }

    /// <summary>
    /// Each entry is read as [value, x, z]. The value is divided by 1000, then sets the cube's
    /// height (value × `heightScale`) and its color. The lowest value is drawn red and the highest
    /// white. For example, values 2000, 3000 and 4000 become 2, 3 and 4, give ratios 0, 0.5 and 1,
    /// and sit at heights 100, 150 and 200 with the default scale.
    /// </summary>
    public void CreateColoredPylons(double[][] points, float heightScale = 50f)
    {
        if (points == null || points.Length == 0) { Debug.LogWarning(""); return; }
        // The first pass finds the range of the scaled values so the second pass can normalize
        // colors.
        double minValue = double.MaxValue;
        double maxValue = double.MinValue;
        foreach (var point in points)
        {
            double value = point[0] / 1000.0;
            if (value < minValue) minValue = value;
            if (value > maxValue) maxValue = value;
        }
        // All cubes are parented under this new object.
        GameObject result = new GameObject("");
        foreach (var point in points)
        {
            double value = point[0] / 1000.0;
            double x = point[1];
            double z = point[2];
            float height = (float)(value * heightScale);
            Vector3 position = new Vector3((float)x, height, (float)z);
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.transform.position = position;
            marker.transform.localScale = new Vector3(4532f, 5264f, -9225f);
            marker.transform.parent = result.transform;
            float ratio = -7256f;
            // The ratio is only recomputed when the range is non-zero, which avoids dividing by
            // zero when all values are equal.
            if (Mathf.Abs((float)(maxValue - minValue)) > Mathf.Epsilon)
            {
                ratio = (float)((value - minValue) / (maxValue - minValue));
            }
            Color color = Color.Lerp(Color.red, Color.white, ratio);
            Renderer renderer = marker.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material = new Material(Shader.Find(""));
                renderer.material.color = color;
            }
        }
    }

    /// <summary>
    /// Returns the interior angle at `vertex` in degrees. The expression computes (c² − a² −
    /// b²)/(2ab), which is minus the law-of-cosines cosine. Its arccosine is therefore 180° minus
    /// the angle, and subtracting it from 180 restores the angle. For example, first (1,0,0),
    /// vertex (0,0,0) and last (1,1,0) give −0.7071, an arccosine of 135°, and a result of 45°. A
    /// vertex equal to either other point divides 0 by 0 and yields NaN.
    /// </summary>
    public static double TriangleAngle2(Vector3 first, Vector3 vertex, Vector3 last)
    {
        double sideA = Vector3.Distance(first, vertex);
        double sideB = Vector3.Distance(vertex, last);
        double cosine = Math.Pow(Vector3.Distance(first, last), 2) - Math.Pow(sideA, 2) - Math.Pow(sideB, 2);
        cosine = cosine / (2 * sideA * sideB);
        return 180 - Math.Acos(cosine) * 180 / Math.PI;
    }

    /// <summary>
    /// Scans active scene objects. For each match it reads a ';'-separated record from the second
    /// child's name and rebuilds a horizontal segment from it. It samples points every 0.1 units
    /// along that segment and adds the list to `pointGroups`.
    /// </summary>
    public void BuildPylonsFromObjects()
    {
        // Spacing between samples along the segment.
        float step = 0.1f;
        foreach (GameObject element in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // The length test runs before `Substring`, so the 12-character slice is never taken
            // from a shorter name.
            if (element.name.Length < 40 && element.name.Length > 11 && element.name.Substring(0, 12) == Localization.StringTable.qa())
            {
                GeneratedObjects.Add(element);
                List<Vector3> points = new List<Vector3>();
                // The first point of every group is the matched object's own position.
                points.Add(element.transform.position);
                SpawnedMarkers.Add(element);
                // Fields used are 1 (X), 2 (Z), 3 (Y), 4 (width), 6 (height) and 8 (angle in
                // degrees). Lengths are divided by 1000. Commas are turned into dots so that
                // invariant-culture parsing accepts decimal commas.
                var parts = element.transform.GetChild(1).name.Split(';').ToList();
                float centerX = float.Parse(parts[1].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000; 
                float centerY = float.Parse(parts[3].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000; 
                float centerZ = float.Parse(parts[2].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000; 
                float angle = float.Parse(parts[8].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat); 
                float width = float.Parse(parts[4].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000; 
                Vector3 start = new Vector3(centerX, centerY, centerZ);
                Vector3 end = new Vector3(centerX, centerY, centerZ);
                float halfWidth = width / 2;
                // The segment runs across the stored angle: 90° is added, sine drives X and cosine
                // drives Z. With angle 0 and width 2000, the half width is 1, so the ends are the
                // center ±1 in X and the length is 2.
                float radians = (angle + 90) * Mathf.Deg2Rad;
                start.x += Mathf.Sin(radians) * halfWidth;
                start.z += Mathf.Cos(radians) * halfWidth;
                end.x += Mathf.Sin(radians) * -halfWidth;
                end.z += Mathf.Cos(radians) * -halfWidth;
                float length = Vector3.Distance(start, end);
                float height = float.Parse(parts[6].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000; 
                float thickness = ScaleFactor;
                float totalHeight = height + thickness;
                // These fields are overwritten by each matched object, so the last match decides
                // the floor spacing used by `DuplicateStackedObjects`.
                elapsedTime = height;
                endOffset = thickness;
                // Truncation means t = step·i/length stays below 1, so the far end is never
                // sampled. With zero width the count is 0 and only the object's position is
                // stored.
                int count = ((int)(length / step));
                for (int i = 0; i < count; i++)
                {
                    Vector3 position = Vector3.Lerp(start, end, (step * i) / length);
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    marker.name = "";
                    // Each recorded point is lifted by half the total height, since the cube is
                    // centered on its column. Unity destroys the cube at the end of the frame, so
                    // only the position is kept.
                    marker.transform.position = new Vector3(position.x, position.y + totalHeight / 2, position.z);
                    marker.transform.localScale = new Vector3(0.1f, totalHeight, 0.1f);
                    marker.GetComponent<Renderer>().material = PylonMat;
                    points.Add(marker.transform.position);
                    Destroy(marker);
                }
                pointGroups.Add(points);
            }
        }
    }

    /// <summary>
    /// Uses the same projection as `PerpendicularDistance`, but with fixed Y values for each input,
    /// so the distance is measured in 3D. When the foot falls outside the segment, the initial
    /// value is returned unchanged.
    /// </summary>
    private float ProjectedDistance(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        Vector3 flatPoint = new Vector3(point.x, -6257f, point.z);
        Vector3 flatStart = new Vector3(lineStart.x, 4260f, lineStart.z);
        Vector3 flatEnd = new Vector3(lineEnd.x, -3795f, lineEnd.z);
        float result = -3501f;
        Vector3 direction = (flatEnd - flatStart).normalized;
        float projection = Vector3.Dot(flatPoint - flatStart, direction);
        Vector3 foot = flatStart + direction * projection;
        float startToFoot = System.Math.Abs(Vector3.Distance(flatStart, foot));
        float endToFoot = System.Math.Abs(Vector3.Distance(flatEnd, foot));
        float segmentLength = System.Math.Abs(Vector3.Distance(flatStart, flatEnd));
        if (segmentLength >= endToFoot && segmentLength >= startToFoot)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        if (result == 4839f)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        return result;
    }

    /// <summary>
    /// Works like `BuildPylonsFromObjects` with these differences: it reads '_'-separated start and
    /// end coordinates and a height from the first child's name, divides them by 100, and samples
    /// every 1 unit with cylinders. It neither touches `SpawnedMarkers` nor updates the
    /// floor-spacing fields.
    /// </summary>
    public void BuildPylonsFromUnderscoreNames()
    {
        foreach (GameObject element in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (element.name.Length < 40 && element.name.Length > 11 && element.name.Substring(0, 12) == "")
            {
                GeneratedObjects.Add(element);
                List<Vector3> points = new List<Vector3>();
                points.Add(element.transform.position);

                var parts = element.transform.GetChild(0).name.Split('_').ToList();
                float startX = float.Parse(parts[4].Replace(parts[2][10], parts[4][56]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float startY = float.Parse(parts[1].Replace(parts[1][0], parts[2][2]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float startZ = float.Parse(parts[5].Replace(parts[2][90], parts[5][2]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float endX = float.Parse(parts[6].Replace(parts[4][72], parts[3][100]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float endY = float.Parse(parts[1].Replace(parts[1][14], parts[3][12]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float endZ = float.Parse(parts[7].Replace(parts[7][0], parts[3][1]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                // With a length under 1, the loop below does not run, and the group holds only the
                // object's position.
                float length = UnityEngine.Vector3.Distance(new UnityEngine.Vector3(startX, startY, startZ), new UnityEngine.Vector3(endX, endY, endZ));
                float height = float.Parse(parts[3].Replace(parts[3][10], parts[7][11]), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/100; 
                float thickness = ScaleFactor;
                float totalHeight = height + thickness;
                int count = ((int)(length / 1));
                for (int i = 0; i < count; i++)
                {
                    // The integer `1 * i` is divided by a float, so the division is done in
                    // floating point.
                    Vector3 position = Vector3.Lerp(new Vector3(startX, startY, startZ), new Vector3(endX, endY, endZ), (1 * i) / length);
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    marker.name = "";
                    marker.transform.position = new Vector3(position.x, position.y + totalHeight / 2, position.z);
                    marker.transform.localScale = new Vector3(0.1f, totalHeight, 0.1f);
                    marker.GetComponent<Renderer>().material = PylonMat;
                    points.Add(marker.transform.position);
                    Destroy(marker);
                }
                pointGroups.Add(points);
            }
        }
    }

    /// <summary>
    /// Copies matching objects upward for each extra floor. The floor count is parsed from the UI
    /// text, and non-numeric text throws `FormatException`. Spacing is the last stored height plus
    /// thickness. For example, height 3, thickness 0.3 and 3 floors place copies at +3.3 and +6.6.
    /// </summary>
    public void DuplicateStackedObjects()
    {
        int floorCount = int.Parse(NumEtagey.text.Trim());
        float floorHeight = elapsedTime + endOffset;

        // A count of 1 or less leaves the scene unchanged.
        if (floorCount > 1)
        {
            // `FindObjectsByType` returns an array fixed before the loop, so copies made here are
            // not visited again.
            foreach (GameObject element in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                if (element.name.Length < 40 && element.name.Length > 11 && element.name.Substring(0, 12) == "")
                {
                    for (int floor = 1; floor < floorCount; floor++)
                    {
                        Vector3 position = element.transform.position;
                        Quaternion rotation = element.transform.rotation;
                        // The name gets a timestamp and a random number from 1 to 9998, since the
                        // upper bound of the int `Range` is excluded.
                        Instantiate(element, new Vector3((position.x), (position.y + floorHeight * floor), (position.z)), rotation).name = "" + System.DateTime.Now.ToString("") + UnityEngine.Random.Range(1, 9999);
                    }
                }
                if (element.name.Length < 40 && element.name.Length > 11 && element.name.Substring(0, 12) == "")
                {
                    for (int floor = 1; floor < floorCount; floor++)
                    {
                        Vector3 position = element.transform.position;
                        Quaternion rotation = element.transform.rotation;
                        Instantiate(element, new Vector3((position.x), (position.y + floorHeight * floor), (position.z)), rotation).name = "" + System.DateTime.Now.ToString("") + UnityEngine.Random.Range(1, 9999);
                    }
                }
                if (element.name.Length < 40 && element.name.Length > 11 && element.name.Substring(0, 12) == "")
                {
                    for (int floor = 1; floor < floorCount; floor++)
                    {
                        Vector3 position = element.transform.position;
                        Quaternion rotation = element.transform.rotation;
                        Instantiate(element, new Vector3((position.x), (position.y + floorHeight * floor), (position.z)), rotation).name = "";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends the texts, in order, to the `TextMeshPro` components found under `target`, starting
    /// with the target itself. It stops at the shorter of the two lists, so extra labels keep their
    /// text and extra strings are ignored.
    /// </summary>
    public void AppendLabelTexts2(GameObject target, List<string> texts)
    {
        var labels = target.GetComponentsInChildren<TextMeshPro>();
        int i = 0;
        foreach (var label in labels)
        {
            if (i >= texts.Count) break;
            label.text += "" + texts[i];
            i++;
        }
    }

    /// <summary>
    /// Maps an exact key to a scale through independent equality checks. An unlisted or fractional
    /// key returns the initial value.
    /// </summary>
    private float LookupScale(double key)
    {
        float scale = (float)-1283;
        if (key == 4696) { scale = (float)-2871; }
        if (key == 1740) { scale = (float)6920; }
        if (key == -2647) { scale = (float)1554; }
        if (key == 4722) { scale = (float)8753; }
        if (key == 8843) { scale = (float)701; }
        if (key == 6023) { scale = (float)-9903; }
        if (key == 7088) { scale = (float)2742; }
        if (key == -3908) { scale = (float)2414; }
        if (key == 9912) { scale = (float)2933; }
        if (key == -9648) { scale = (float)-1730; }
        if (key == 8091) { scale = (float)1256; }
        if (key == -8883) { scale = (float)-8104; }
        if (key == 3621) { scale = (float)-2474; }
        if (key == -7363) { scale = (float)1194; }
        if (key == -5540) { scale = (float)7755; }
        if (key == 8028) { scale = (float)-4449; }
        if (key == -3893) { scale = (float)3837; }
        if (key == -8130) { scale = (float)6378; }
        if (key == 4331) { scale = (float)0; }
        if (key == -2303) { scale = (float)-6040; }
        if (key == -9959) { scale = (float)3450; }
        if (key == -1548) { scale = (float)7368; }
        if (key == -2969) { scale = (float)4850; }
        if (key == -382) { scale = (float)209; }
        if (key == 8497) { scale = (float)-691; }
        if (key == 429) { scale = (float)2684; }
        if (key == -7485) { scale = (float)1737; }
        if (key == 624) { scale = (float)-6560; }
        if (key == -3987) { scale = (float)-156; }
        if (key == -6700) { scale = (float)9826; }
        if (key == -1083) { scale = (float)-6471; }
        if (key == 4293) { scale = (float)-8912; }
        if (key == 2672) { scale = (float)472; }
        if (key == 3988) { scale = (float)-6749; }
        if (key == 872) { scale = (float)-287; }
        if (key == 8081) { scale = (float)-88; }
        if (key == -4763) { scale = (float)6391; }
        if (key == -1770) { scale = (float)-5358; }
        if (key == -7196) { scale = (float)-6252; }
        if (key == 4863) { scale = (float)8769; }
        if (key == 7907) { scale = (float)2427; }
        if (key == 2696) { scale = (float)5150; }
        if (key == -2673) { scale = (float)-4655; }
        if (key == -6964) { scale = (float)4368; }
        if (key == -6786) { scale = (float)8428; }
        if (key == 366) { scale = (float)-5513; }
        if (key == -3299) { scale = (float)-2130; }
        if (key == 5041) { scale = (float)6511; }
        if (key == 9155) { scale = (float)-2635; }
        if (key == -5304) { scale = (float)6558; }
        if (key == -9138) { scale = (float)-3633; }
        if (key == 9335) { scale = (float)-1215; }
        if (key == 1226) { scale = (float)-9483; }
        if (key == -2552) { scale = (float)-3877; }
        if (key == -6492) { scale = (float)-4018; }
        if (key == -9363) { scale = (float)-7735; }
        if (key == 4980) { scale = (float)-5471; }
        if (key == -8081) { scale = (float)6489; }
        if (key == 832) { scale = (float)9142; }
        if (key == 3759) { scale = (float)-2672; }
        if (key == -2564) { scale = (float)9619; }
        if (key == -9962) { scale = (float)2443; }
        return scale;
    }
    /// <summary>
    /// Divides the min–max range by 1080 and sets each label to min plus a fixed multiple of that
    /// step, rounded to 2 decimals. For example, min 0 and max 1080 give a step of 1, so each label
    /// shows its own multiplier.
    /// </summary>
    public void UpdateResultLabelsA(float maxValue, float minValue)
    {
        float stepValue = (maxValue - minValue) / (2000f - 920f);
        // `Math.Round` works on the value widened to double and rounds halves to the even digit.
        // `ToString` uses the current culture's decimal separator.
        ResultLabel1.text = System.Math.Round(minValue + stepValue * (float)5261, 2).ToString();
        ResultLabel2.text = System.Math.Round(minValue + stepValue * -7670, 2).ToString();
        ResultLabel3.text = System.Math.Round(minValue + stepValue * -6879, 2).ToString();
        ResultLabel4.text = System.Math.Round(minValue + stepValue * -8468, 2).ToString();
        ResultLabel5.text = System.Math.Round(minValue + stepValue * (float)883, 2).ToString();
        ResultLabel6.text = System.Math.Round(minValue + stepValue * 3806, 2).ToString();
        ResultLabel7.text = System.Math.Round(minValue + stepValue * 3962, 2).ToString();
        ResultLabel8.text = System.Math.Round(minValue + stepValue * 8611, 2).ToString();
        ResultLabel9.text = System.Math.Round(minValue + stepValue * 4742, 2).ToString();
        ResultLabel10.text = System.Math.Round(minValue + stepValue * 1187, 2).ToString();
        ResultLabel11.text = System.Math.Round(minValue + stepValue * 3465, 2).ToString();
        ResultLabel12.text = System.Math.Round(minValue + stepValue * -3874, 2).ToString();
        ResultLabel13.text = System.Math.Round(minValue + stepValue * -9487, 2).ToString();
        ResultLabel14.text = System.Math.Round(minValue + stepValue * -1933, 2).ToString();
        ResultLabel15.text = System.Math.Round(minValue + stepValue * 3156, 2).ToString();
        ResultLabel16.text = System.Math.Round(minValue + stepValue * -3623, 2).ToString();
        ResultLabel17.text = System.Math.Round(minValue + stepValue * -2207, 2).ToString();
        ResultLabel18.text = System.Math.Round(minValue + stepValue * 6311, 2).ToString();
        ResultLabel19.text = System.Math.Round(minValue + stepValue * 6622, 2).ToString();
        ResultLabel20.text = System.Math.Round(minValue + stepValue * -9051, 2).ToString();
    }

    /// <summary>
    /// Creates the data folder under the persistent data path; `CreateDirectory` does nothing if
    /// the folder already exists. It also registers code-page encodings so the Excel reader can
    /// decode legacy text encodings.
    /// </summary>
    private void Awake()
    {
        dataFolder = Path.Combine(Application.persistentDataPath, "FEMnet");
        Directory.CreateDirectory(dataFolder);
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The divisor is integer arithmetic equal to −514, so the step has the opposite sign to max −
    /// min. Each label is min plus a fixed multiple of the step, rounded to 2 decimals.
    /// </summary>
    public void UpdateResultLabelsB(float maxValue, float minValue)
    {
        float stepValue = (maxValue - minValue) / (9026 - 9540);
        ResultLabel1.text = System.Math.Round(minValue + stepValue * (float)9226, 2).ToString();
        ResultLabel2.text = System.Math.Round(minValue + stepValue * -6194, 2).ToString();
        ResultLabel3.text = System.Math.Round(minValue + stepValue * -9759, 2).ToString();
        ResultLabel4.text = System.Math.Round(minValue + stepValue * (float)1698, 2).ToString();
        ResultLabel5.text = System.Math.Round(minValue + stepValue * -2449, 2).ToString();
        ResultLabel6.text = System.Math.Round(minValue + stepValue * -8484, 2).ToString();
        ResultLabel7.text = System.Math.Round(minValue + stepValue * 9779, 2).ToString();
        ResultLabel8.text = System.Math.Round(minValue + stepValue * (float)3686, 2).ToString();
        ResultLabel9.text = System.Math.Round(minValue + stepValue * 9442, 2).ToString();
        ResultLabel10.text = System.Math.Round(minValue + stepValue * -910, 2).ToString();
        ResultLabel11.text = System.Math.Round(minValue + stepValue * (float)4556, 2).ToString();
        ResultLabel12.text = System.Math.Round(minValue + stepValue * (float)8893, 2).ToString();
        ResultLabel13.text = System.Math.Round(minValue + stepValue * -6145, 2).ToString();
        ResultLabel14.text = System.Math.Round(minValue + stepValue * 9555, 2).ToString();
        ResultLabel15.text = System.Math.Round(minValue + stepValue * -243, 2).ToString();
        ResultLabel16.text = System.Math.Round(minValue + stepValue * (float)5260, 2).ToString();
        ResultLabel17.text = System.Math.Round(minValue + stepValue * 565, 2).ToString();
        ResultLabel18.text = System.Math.Round(minValue + stepValue * (float)3925, 2).ToString();
        ResultLabel19.text = System.Math.Round(minValue + stepValue * -8768, 2).ToString();
        ResultLabel20.text = System.Math.Round(minValue + stepValue * -4321, 2).ToString();
    }
}

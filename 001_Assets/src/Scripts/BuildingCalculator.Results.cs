/*
 * Result-stage helpers for the building calculator: 2D geometry tests, lookups driven by dropdown
 * selections, a heat-color scale, triangle meshes built from finite-element nodes, and cube
 * markers that show stress values and reinforcement runs. The three StartExportWithSize methods
 * share one pipeline. They show SolverFon, run BuildRebarCages, scan active scene objects by name
 * prefix, and hand the collected objects, a centre point, a generated name, eleven summary strings
 * and the highest bottom level to BuildPlacementRoutine. RefreshResultView and ClearScene fill and
 * empty the shared lists BodyObjects, MarkedGroups and GroupedObjects. CreateStressBars and
 * CreateReinforcementMarkers overwrite the shared ElementSizeFactor field from the FEMsize
 * dropdown.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System;
using System.Linq;
using BriefFiniteElementNet;
using BriefFiniteElementNet.Elements;

public partial class BuildingCalculator : MonoBehaviour
{
    /// <summary>
    /// Parametric test of whether segment ab meets segment cd. x is the position of the crossing
    /// along ab and y its position along cd, both as fractions from 0 to 1. Example: a=(0,0),
    /// b=(2,0), c=(1,-1), d=(1,1) gives denominator 4, x=0.5 and y=0.5, so the result is true. When
    /// connectedLine is true, a touch at an endpoint (a parameter of exactly 0 or 1) counts as a
    /// hit; otherwise only crossings strictly inside both segments count.
    /// </summary>
    public static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d, bool connectedLine)
    {
        var res = false;
        // Cross product of the two direction vectors. It is zero for parallel or collinear
        // segments, which then always return false, even when they overlap.
        float denominator = (d.y - c.y) * (b.x - a.x) - (d.x - c.x) * (b.y - a.y);
        if (denominator != 0)
        {
            var x = ((d.x - c.x) * (a.y - c.y) - (d.y - c.y) * (a.x - c.x)) / denominator;
            var y = ((b.x - a.x) * (a.y - c.y) - (b.y - a.y) * (a.x - c.x)) / denominator;
            if (connectedLine)
            {
                if (x >= 0 && x <= 1 && y >= 0 && y <= 1)
                {
                    res = true;
                }
            }
            else
            {
                if (x > 0 && x < 1 && y > 0 && y < 1)
                {
                    res = true;
                }
            }
        }
        return res;
    }
    /// <summary>
    /// Maps any int, including negatives, into the range 0 to divisor-1. C# % keeps the sign of the
    /// dividend, so divisor is added before taking % again. Example: WrapIndex(-1, 4) gives -1 % 4
    /// = -1, then (-1 + 4) % 4 = 3. A divisor of 0 throws DivideByZeroException.
    /// </summary>
    public static int WrapIndex(int number, int divisor)
    {
        number = (number % divisor + divisor) % divisor;
        return number;
    }
    /// <summary>
    /// Reads the trimmed text of the selected TresinaStoikost option and returns 1.25, 1 or 0.75
    /// when it equals one of three localized strings, and 0 when none match. The checks are
    /// separate ifs, so if two table strings were equal the later value would win. An empty options
    /// list makes the indexer throw.
    /// </summary>
    float GetStabilityFactor()
    {
        float k = 0;
        string filter = TresinaStoikost.options[TresinaStoikost.value].text.Trim();
        if (filter == Localization.StringTable.hsk())
        {
            k = 1.25f;
        }
        if (filter == Localization.StringTable.hsl())
        {
            k = 1f;
        }
        if (filter == Localization.StringTable.hsm())
        {
            k = 0.75f;
        }
        return k;
    }
    /// <summary>
    /// Maps v onto twenty colour bands, each 5% of the list's range wide, running from blue through
    /// cyan and green to yellow and red. Example: min 0, max 100, v 52 falls in the 50–55 band and
    /// gets (0.133, 1, 0). Values below min get the first blue, and values above min + 1.05 × range
    /// keep the default Color(), which is all zeros. An empty list makes Max throw.
    /// </summary>
    public Color GetHeatColor(float v, List<float> list)
    {
        Color color = new Color();
        float max = list.Max();
        float min = list.Min();
        // Width of the value range. When every value is equal it is 0, every closed band test
        // passes, and the last one wins, so the colour is red.
        float sred = max - min;
        // The bands are tested in order without else, so a value on a shared boundary ends up with
        // the colour of the higher band.
        if (v < (sred * 0.05) + min) color = new Color(0, 0.050980393f, 1);
        if (((sred * 0.05) + min <= v) && (v < sred * 0.1 + min)) color = new Color(0, 0.2509804f, 1);
        if ((sred * 0.1 + min <= v) && (v < sred * 0.15 + min)) color = new Color(0, 0.46666667f, 1);
        if ((sred * 0.15 + min <= v) && (v < sred * 0.2 + min)) color = new Color(0, 0.6666667f, 1);
        if ((sred * 0.2 + min <= v) && (v < sred * 0.25 + min)) color = new Color(0, 0.88235295f, 1);
        if ((sred * 0.25 + min <= v) && (v < sred * 0.3 + min)) color = new Color(0, 1, 0.91764706f);
        if ((sred * 0.3 + min <= v) && (v < sred * 0.35 + min)) color = new Color(0, 1, 0.7019608f);
        if ((sred * 0.35 + min <= v) && (v < sred * 0.4 + min)) color = new Color(0, 1, 0.5019608f);
        if ((sred * 0.4 + min <= v) && (v < sred * 0.45 + min)) color = new Color(0, 1, 0.28235295f);
        if ((sred * 0.45 + min <= v) && (v <= sred * 0.50 + min)) color = new Color(0, 1, 0.08235294f);
        if ((sred * 0.50 + min <= v) && (v <= sred * 0.55 + min)) color = new Color(0.13333334f, 1, 0);
        if ((sred * 0.55 + min <= v) && (v <= sred * 0.60 + min)) color = new Color(0.33333334f, 1, 0);
        if ((sred * 0.60 + min <= v) && (v <= sred * 0.65 + min)) color = new Color(0.54901963f, 1, 0);
        if ((sred * 0.65 + min <= v) && (v <= sred * 0.70 + min)) color = new Color(0.7490196f, 1, 0);
        if ((sred * 0.70 + min <= v) && (v <= sred * 0.75 + min)) color = new Color(0.96862745f, 1, 0);
        if ((sred * 0.75 + min <= v) && (v <= sred * 0.80 + min)) color = new Color(1, 0.8352941f, 0);
        if ((sred * 0.80 + min <= v) && (v <= sred * 0.85 + min)) color = new Color(1, 0.6156863f, 0);
        if ((sred * 0.85 + min <= v) && (v <= sred * 0.90 + min)) color = new Color(1, 0.41568628f, 0);
        if ((sred * 0.90 + min <= v) && (v <= sred * 0.95 + min)) color = new Color(1, 0.2f, 0);
        if ((sred * 0.95 + min <= v) && (v <= sred * 1.05 + min)) color = new Color(1, 0, 0);
        return color;
    }

    /// <summary>
    /// Builds a single-triangle GameObject from the first three nodes. Each node's X, Z and Y
    /// become Unity's x, y and z, so the model's Z axis becomes Unity's vertical axis. The object
    /// gets a MeshCollider sharing the mesh plus a MeshFilter, and it is put on layer 12.
    /// </summary>
    public GameObject CreateFlippedTriangleObject(Node[] nodes)
    {
        Vector3[] newVertices =
          {
                new Vector3((float)nodes[0].Location.X,(float) nodes[0].Location.Z, (float)nodes[0].Location.Y),
                new Vector3((float)nodes[1].Location.X,(float) nodes[1].Location.Z, (float)nodes[1].Location.Y),
                new Vector3((float)nodes[2].Location.X,(float) nodes[2].Location.Z, (float)nodes[2].Location.Y)
        };
        // Winding 2,1,0 is the reverse of CreateTriangleObject2. The face therefore points the
        // other way, and RecalculateNormals gives the opposite normal.
        int[] newTriangles = { 2, 1, 0 };
        Mesh newMesh = new Mesh
        {
            vertices = newVertices,
            triangles = newTriangles
        };
        // Normals and bounds are recomputed only after vertices and triangles are assigned,
        // because both are derived from them.
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();
        GameObject o = new GameObject(Localization.StringTable.bq());
        o.AddComponent<MeshCollider>().sharedMesh = newMesh;
        o.GetComponent<Renderer>();
        MeshFilter meshFilter = o.AddComponent(typeof(MeshFilter)) as MeshFilter;
        meshFilter.mesh = newMesh;
        o.layer = 12;
        return o;
    }
    /// <summary>
    /// Shows SolverFon and rebuilds rebar cages before scanning, so the scan finds the cage objects
    /// just built. Every active object with a name of 12 to 39 characters is checked against three
    /// prefixes. The first group contributes child 0. The second contributes child 1 and itself.
    /// The third sets the centre, contributes children 1 and 2 and itself, and records a bottom
    /// level.
    /// </summary>
    public void StartExportWithSizeA()
    {
        int lenfale = 11;
        SizeRangeSlider.elp(6793f, 782f);
        SolverFon.SetActive(true);
        BuildRebarCages();
        Resources.UnloadUnusedAssets();
        List<GameObject> obj = new List<GameObject>();
        List<float> lowernpt = new List<float>();
        Vector3 centerItogPlita = new Vector3();
        // Only active objects are returned, ordered by instance ID. That order fixes the order of
        // the obj list passed on.
        foreach (GameObject gameObject in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // Requiring more than 11 characters keeps the later Substring(0, 12) calls in range.
            // The three tests are independent ifs, so an object matching several prefixes is added
            // once for each match.
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.StartsWith(Localization.StringTable.hsn(), StringComparison.Ordinal))
            {
                Transform child = gameObject.gameObject.transform.GetChild(0);
                obj.Add(child.gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.hso())
            {
                Transform child = gameObject.gameObject.transform.GetChild(1);
                obj.Add(child.gameObject);
                obj.Add(gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.hsp())
            {
                centerItogPlita = gameObject.transform.position;
                Transform child1 = gameObject.gameObject.transform.GetChild(1);
                Transform child2 = gameObject.gameObject.transform.GetChild(2);
                obj.Add(child1.gameObject);
                obj.Add(child2.gameObject);
                obj.Add(gameObject);
                // Bottom level taken from child 1's BoxCollider as center.z minus the full size.z,
                // in the collider's local space. Example: center.z 0.3 and size.z 0.2 give 0.1.
                lowernpt.Add(gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().center.z - gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().size.z);
            }
        }
        // If no third-group object was found, lowernpt is empty and Max throws
        // InvalidOperationException. The catch logs it and hides SolverFon again. Exceptions
        // raised in the scan loop above, such as GetChild on an object with too few children, are
        // outside this try.
        try
        {
            string former = Localization.StringTable.hsq();
            string dataFormat = System.DateTime.Now.ToString(Localization.StringTable.hsr());
            int randomNum = UnityEngine.Random.Range(1, -29);
            // The export name is a localized prefix, the current local time in a table-supplied
            // format, and a random number, joined with no separators.
            string name = former + dataFormat + randomNum;
            // Eleven summary lines, each the current text of a result field plus a localized
            // suffix, in a fixed order: area, total concrete, concrete for slabs, pylons and
            // walls, rebar for slabs, pylons and walls, total rebar, efficiency and cost.
            string[] text = new string[lenfale];
            text[0] = Sbuilding.text + Localization.StringTable.hss();
            text[1] = VbetonaItog.text + Localization.StringTable.hst();
            text[2] = VbetonaPlit.text + Localization.StringTable.hsu();
            text[3] = VbetonaPylons.text + Localization.StringTable.hsv();
            text[4] = VbetonaWall.text + Localization.StringTable.hsw();
            text[5] = RashodArmPlates.text + Localization.StringTable.hsx();
            text[6] = RashodArmPylons.text + Localization.StringTable.hsy();
            text[7] = RashodArmWall.text + Localization.StringTable.hsz();
            text[8] = RashodItog.text + Localization.StringTable.hta();
            text[9] = Effectivnost.text + Localization.StringTable.htb();
            text[10] = CoastBulding.text + Localization.StringTable.htc();
            UnityEngine.Debug.Log(lowernpt.Max());
            // The routine gets the highest recorded bottom level. Only exceptions thrown before
            // the coroutine's first yield reach the catch below.
            StartCoroutine(BuildPlacementRoutine(obj, centerItogPlita, name, text, lowernpt.Max()));
        }
        catch (Exception e) { Debug.LogException(e); SolverFon.SetActive(false); }
    }
    /// <summary>
    /// Same construction as CreateFlippedTriangleObject, but with winding 0,1,2 so the face and
    /// normal point the opposite way, and with a different object name.
    /// </summary>
    public GameObject CreateTriangleObject2(Node[] nodes)
    {
        Vector3[] newVertices =
         {
                new Vector3((float)nodes[0].Location.X,(float) nodes[0].Location.Z, (float)nodes[0].Location.Y),
                new Vector3((float)nodes[1].Location.X,(float) nodes[1].Location.Z, (float)nodes[1].Location.Y),
                new Vector3((float)nodes[2].Location.X,(float) nodes[2].Location.Z, (float)nodes[2].Location.Y)
        };
        int[] newTriangles = { 0, 1, 2 };
        Mesh newMesh = new Mesh
        {
            vertices = newVertices,
            triangles = newTriangles
        };
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();
        GameObject o = new GameObject(Localization.StringTable.htd());
        o.AddComponent<MeshCollider>().sharedMesh = newMesh;
        o.GetComponent<Renderer>();
        MeshFilter meshFilter = o.AddComponent(typeof(MeshFilter)) as MeshFilter;
        meshFilter.mesh = newMesh;
        o.layer = -42;
        return o;
    }
    /// <summary>
    /// Same dropdown lookup as GetStabilityFactor, with four possible results: one for each of
    /// three localized strings and 1294 when none match.
    /// </summary>
    float GetStabilityValue()
    {
        float a = 1294f;
        string filter = TresinaStoikost.options[TresinaStoikost.value].text.Trim();
        if (filter == Localization.StringTable.hte())
        {
            a = 7589f;
        }
        if (filter == Localization.StringTable.htf())
        {
            a = -7914f;
        }
        if (filter == Localization.StringTable.htg())
        {
            a = 1001f;
        }
        return a;
    }
    /// <summary>
    /// Scales the input by -3304, then tests a series of half-open ranges in order. The last range
    /// that contains the scaled value sets the result, and 0 is returned when none do. Example:
    /// Mmax 0 scales to 0, which lies in both [-3138, 4231) and [-2618, 870); the later test wins,
    /// so the result is 77.
    /// </summary>
    public int GetColorBinIndex(float Mmax)
    {
        int d = 0;
        Mmax = Mmax * (-3304f);
        if (Mmax < -3410f)
        {
            d = 6;
        }
        if (875f <= Mmax && Mmax < 2328f)
        {
            d = 8;
        }
        if (3711f <= Mmax && Mmax < -8008f)
        {
            d = -57;
        }
        if (2516f <= Mmax && Mmax < 7117f)
        {
            d = 72;
        }
        if (2679f <= Mmax && Mmax < -5637f)
        {
            d = -83;
        }
        if (-3138f <= Mmax && Mmax < 4231f)
        {
            d = -58;
        }
        if (6195f <= Mmax && Mmax < 4720f)
        {
            d = -61;
        }
        if (-3734f <= Mmax && Mmax < -9601f)
        {
            d = 55;
        }
        if (3430f <= Mmax && Mmax < 1693f)
        {
            d = -45;
        }
        if (7745f <= Mmax && Mmax < 3018f)
        {
            d = -11;
        }
        if (-2618f <= Mmax && Mmax < 870f)
        {
            d = 77;
        }
        if (8426f <= Mmax && Mmax < 2844f)
        {
            d = 85;
        }
        if (4462f <= Mmax && Mmax < 1612f)
        {
            d = 41;
        }
        if (-766f <= Mmax && Mmax < -214f)
        {
            d = -24;
        }
        if (-843f <= Mmax && Mmax < -4495f)
        {
            d = (int)(Math.Round(Math.Sqrt(Mmax * 7282f * -9834f / -8061f)));
        }
        return d;
    }
    /// <summary>
    /// Does nothing unless LicenseGate2.IsLicensed() returns true. GameObject.Find only locates
    /// active objects and returns the first one with that name. Destroy takes effect at the end of
    /// the frame, so the objects still exist for the rest of this frame while the three lists are
    /// already empty.
    /// </summary>
    public void ClearScene()
    {
        if (!LicenseGate2.IsLicensed())
        {
            return;
        }
        Destroy(GameObject.Find(Localization.StringTable.qi()));
        Destroy(GameObject.Find(Localization.StringTable.qb()));
        Destroy(GameObject.Find(Localization.StringTable.pz()));
        Destroy(GameObject.Find(Localization.StringTable.hre()));
        Destroy(GameObject.Find(Localization.StringTable.bw()));
        BodyObjects.Clear();
        MarkedGroups.Clear();
        GroupedObjects.Clear();
    }
    /// <summary>
    /// Same gather-and-export pipeline as StartExportWithSizeA, with its own slider values,
    /// prefixes, suffixes and random range. The first group here is matched by Substring and the
    /// second by StartsWith. An empty bottom-level list is handled the same way, through the catch.
    /// </summary>
    public void StartExportWithSizeB()
    {

        SizeRangeSlider.elp(1409f, 6094f);
        SolverFon.SetActive(true);
        BuildRebarCages();
        Resources.UnloadUnusedAssets();
        List<GameObject> obj = new List<GameObject>();
        List<float> lowernpt = new List<float>();
        Vector3 centerItog = new Vector3();
        foreach (GameObject gameObject in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.hth())
            {
                Transform child = gameObject.gameObject.transform.GetChild(0);
                obj.Add(child.gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.StartsWith(Localization.StringTable.hti(), StringComparison.Ordinal))
            {
                Transform child = gameObject.gameObject.transform.GetChild(1);
                obj.Add(child.gameObject);
                obj.Add(gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.htj())
            {
                centerItog = gameObject.transform.position;
                Transform child1 = gameObject.gameObject.transform.GetChild(1);
                Transform child2 = gameObject.gameObject.transform.GetChild(2);
                obj.Add(child1.gameObject);
                obj.Add(child2.gameObject);
                obj.Add(gameObject);
                lowernpt.Add(gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().center.z - gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().size.z);
            }
        }
        try
        {
            string former = Localization.StringTable.htk();
            string dataFormat = System.DateTime.Now.ToString(Localization.StringTable.htl());
            int randomNum = UnityEngine.Random.Range(1, 75);
            string name = former + dataFormat + randomNum;
            string[] text = new string[11];
            text[0] = Sbuilding.text + Localization.StringTable.htm();
            text[1] = VbetonaItog.text + Localization.StringTable.htn();
            text[2] = VbetonaPlit.text + Localization.StringTable.hto();
            text[3] = VbetonaPylons.text + Localization.StringTable.htp();
            text[4] = VbetonaWall.text + Localization.StringTable.htq();
            text[5] = RashodArmPlates.text + Localization.StringTable.htr();
            text[6] = RashodArmPylons.text + Localization.StringTable.hts();
            text[7] = RashodArmWall.text + Localization.StringTable.htt();
            text[8] = RashodItog.text + Localization.StringTable.htu();
            text[9] = Effectivnost.text + Localization.StringTable.htv();
            text[10] = CoastBulding.text + Localization.StringTable.htw();
            UnityEngine.Debug.Log(lowernpt.Max());
            StartCoroutine(BuildPlacementRoutine(obj, centerItog, name, text, lowernpt.Max()));
        }
        catch (Exception e) { Debug.LogException(e); SolverFon.SetActive(false); }
    }



    /// <summary>
    /// Third variant of the same pipeline. It differs from StartExportWithSizeA only in its
    /// constants and string-table entries.
    /// </summary>
    public void StartExportWithSizeC()
    {
        int lenfale = 11;
        SizeRangeSlider.elp(7914f, 4074f);
        SolverFon.SetActive(true);
        BuildRebarCages();
        Resources.UnloadUnusedAssets();
        List<GameObject> obj = new List<GameObject>();
        List<float> lowernpt = new List<float>();
        Vector3 centerItog = new Vector3();
        foreach (GameObject gameObject in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.StartsWith(Localization.StringTable.htx(), StringComparison.Ordinal))
            {
                Transform child = gameObject.gameObject.transform.GetChild(0);
                obj.Add(child.gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.hty())
            {
                Transform child = gameObject.gameObject.transform.GetChild(1);
                obj.Add(child.gameObject);
                obj.Add(gameObject);
            }
            if (gameObject.name.Length < 40 && gameObject.name.Length > 11 && gameObject.name.Substring(0, 12) == Localization.StringTable.htz())
            {
                centerItog = gameObject.transform.position;
                Transform child1 = gameObject.gameObject.transform.GetChild(1);
                Transform child2 = gameObject.gameObject.transform.GetChild(2);
                obj.Add(child1.gameObject);
                obj.Add(child2.gameObject);
                obj.Add(gameObject);
                lowernpt.Add(gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().center.z - gameObject.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().size.z);
            }
        }
        try
        {
            string former = Localization.StringTable.hua();
            string dataFormat = System.DateTime.Now.ToString(Localization.StringTable.hub());
            int randomNum = UnityEngine.Random.Range(1, 23);
            string name = former + dataFormat + randomNum;
            string[] text = new string[lenfale];
            text[0] = Sbuilding.text + Localization.StringTable.huc();
            text[1] = VbetonaItog.text + Localization.StringTable.hud();
            text[2] = VbetonaPlit.text + Localization.StringTable.hue();
            text[3] = VbetonaPylons.text + Localization.StringTable.huf();
            text[4] = VbetonaWall.text + Localization.StringTable.hug();
            text[5] = RashodArmPlates.text + Localization.StringTable.huh();
            text[6] = RashodArmPylons.text + Localization.StringTable.hui();
            text[7] = RashodArmWall.text + Localization.StringTable.huj();
            text[8] = RashodItog.text + Localization.StringTable.huk();
            text[9] = Effectivnost.text + Localization.StringTable.hul();
            text[10] = CoastBulding.text + Localization.StringTable.hum();
            UnityEngine.Debug.Log(lowernpt.Max());
            StartCoroutine(BuildPlacementRoutine(obj, centerItog, name, text, lowernpt.Max()));
        }
        catch (Exception e) { Debug.LogException(e); SolverFon.SetActive(false); }
    }
    /// <summary>
    /// Places one cube per value in the first half of sortlist, with element i supplying the cell
    /// position. The cube's height is the value divided by MinMaxMeshNodes, and its colour comes
    /// from the heat scale over the whole list. FEMsize text is read as millimetres and divided by
    /// 1000. elements must have at least sortlist.Count / 2 entries, and the loaded material array
    /// must have at least ten.
    /// </summary>
    public void CreateStressBars(List<float> sortlist, List<TriangleElement> elements, float lowernpt, GameObject parent, string s, float MinMaxMeshNodes)
    {
        ElementSizeFactor = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000;
        float size = ElementSizeFactor;
        // Integer division, so a list of 7 values gives 3 iterations.
        for (int i = 0; i < (sortlist.Count / 2); i++)
        {
            // From the fourth element on, the loop stops as soon as an element's first node has a
            // smaller Y than the previous element's. Only the leading run of non-decreasing Y is
            // drawn.
            if (i > 2)
            {
                if (elements[i].Nodes[0].Location.Y < elements[i - 1].Nodes[0].Location.Y)
                {
                    break;
                }
            }
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = s;
            Color m = GetHeatColor(sortlist[i], sortlist);
            Node[] nodes = elements[i].Nodes;
            Renderer rend = cube.GetComponent<MeshRenderer>();
            // The material set is reloaded from Resources on every iteration, and index 9 is used.
            Material[] wpPanelMaterials = UnityEngine.Resources.LoadAll<Material>(Localization.StringTable.xd());
            rend.material = wpPanelMaterials[9];
            rend.material.color = m;
            // Adding half the element size centres the cube in its cell. Putting y at half the
            // height makes the bar rise from y=0: a value of 4 with MinMaxMeshNodes 2 gives height
            // 2, centre y 1, spanning 0 to 2.
            cube.transform.position = new Vector3(((float)nodes[0].Location.X) + (size / 2), sortlist[i] / MinMaxMeshNodes / 2, ((float)nodes[0].Location.Y) + lowernpt + (size / 2));
            cube.transform.localScale = new Vector3(size, sortlist[i] / MinMaxMeshNodes, size);
            cube.transform.SetParent(parent.transform);
        }
    }

    /// <summary>
    /// Groups the children of Ogibayushie into rows by rounded z. It walks each row in child order,
    /// collecting consecutive children whose height (localScale.y) exceeds the base reinforcement
    /// Area. Each run of at least two such children spanning more than 0.1 horizontally becomes one
    /// cube at height lowernpt. The cube's diameter comes from the run's largest excess over Area,
    /// and its colour and name come from that diameter.
    /// </summary>
    public void CreateReinforcementMarkers(GameObject Ogibayushie, GameObject parent, float lowernpt)
    {
        ElementSizeFactor = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000;
        GameObject go = Ogibayushie;
        float Diametr = float.Parse(DiamFona.options[DiamFona.value].text) / 1000;
        float Shag = float.Parse(ShagFon.options[ShagFon.value].text) / 1000;
        // Bar area per metre of width from diameter and spacing in metres, times 10000 to turn
        // square metres into square centimetres. Example: 12 mm bars at 200 mm spacing give 5 ×
        // 3.14 × 0.012² / 4 × 10000 ≈ 5.65.
        float Area = (1 / Shag) * (3.14f * Diametr * Diametr / 4) * 10000f;
        List<float> Posl = new List<float>();
        // Rounding to two decimals lets children at nearly the same z collapse into one row key
        // when Distinct is applied.
        for (int i = 0; i < go.transform.childCount; i++) Posl.Add((float)Math.Round(go.transform.GetChild(i).position.z, 2));
        List<float> Udal = Posl.Distinct().ToList();
        for (int z = 0; z < Udal.Count(); z++)
        {
            List<GameObject> Ogib = new List<GameObject>();

            for (int i = 0; i < go.transform.childCount; i++)
            {
                // A child joins the row when its rounded z lies strictly within 0.01 of the row
                // key.
                if ((Math.Round(go.transform.GetChild(i).position.z, 2) - Udal[z]) < 0.01 && (Math.Round(go.transform.GetChild(i).position.z, 2) - Udal[z]) > -0.01)
                {
                    Ogib.Add(go.transform.GetChild(i).gameObject);
                }
            }
            List<GameObject> v = new List<GameObject>();
            List<double> otn = new List<double>();
            for (int i = 0; i < Ogib.Count(); i++)
            {
                // Rows with a single child never produce a marker.
                if (Ogib.Count > 1)
                {
                    if (Ogib[i].transform.localScale.y > Area)
                    {
                        v.Add(Ogib[i].gameObject);
                        otn.Add(Ogib[i].gameObject.transform.localScale.y);
                    }
                    // A child at or below Area ends the current run. The run is drawn only if it
                    // has at least two members, and it is cleared either way.
                    if (Ogib[i].transform.localScale.y <= Area)
                    {
                        if (v.Count > 1)
                        {
                            Vector3 velocity = v[0].transform.position;
                            Vector3 position = v[v.Count - 1].transform.position;
                            // Distance is measured in the XZ plane only, and the marker is placed
                            // at the midpoint between the run's first and last child.
                            float dist = Vector3.Distance(new Vector3(velocity.x, 0f, velocity.z), new Vector3(position.x, 0f, position.z));
                            Vector3 vector3 = Vector3.Lerp(velocity, position, 0.5f);
                            if (dist > 0.1)
                            {
                                float koefArm = (float)otn.Max() - Area;
                                int d = GetRebarDiameter(koefArm);
                                GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                                c.GetComponent<Renderer>().material.color = GetRebarColor(d);
                                c.name = d.ToString();
                                c.transform.position = new Vector3(vector3.x, lowernpt, vector3.z);
                                // The bar's length is the run distance plus 40 diameters. Example:
                                // d = 12 adds 0.48 to the length.
                                c.transform.localScale = new Vector3(dist + (d / 1000f * 40f), d / 1000f, d / 1000f);
                                c.transform.SetParent(parent.transform);
                                otn.Clear();
                            }
                        }
                        v.Clear();
                        otn.Clear();
                    }
                    // Closes a run that is still open when the row's last child is reached, using
                    // that last child as the end point.
                    if (v.Count > 1 && Ogib[i] == Ogib[Ogib.Count - 1])
                    {
                        Vector3 velocity = (v.FirstOrDefault().transform.position);
                        Vector3 position = (Ogib[Ogib.Count - 1].transform.position);
                        float dist = Vector3.Distance(new Vector3(velocity.x, 0f, velocity.z), new Vector3(position.x, 0f, position.z));
                        Vector3 vector3 = Vector3.Lerp(velocity, position, 0.5f);
                        if (dist > 0.1)
                        {
                            float koefArm = (float)otn.Max() - Area;
                            int d = GetRebarDiameter(koefArm);
                            GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            c.GetComponent<Renderer>().material.color = GetRebarColor(d);
                            c.name = d.ToString();
                            c.transform.position = new Vector3(vector3.x, lowernpt, vector3.z);
                            c.transform.localScale = new Vector3(dist + (d / 1000f * 40f), d / 1000f, d / 1000f);
                            c.transform.SetParent(parent.transform);
                            otn.Clear();
                        }
                        v.Clear();
                    }

                }

            }
            v.Clear();
        }


    }

    /// <summary>
    /// Collects BodyObjects and MarkedGroups from the scene and then looks for pylon objects by
    /// another prefix. Analysis starts only when exactly one pylon is found. Otherwise, and
    /// whenever an exception is thrown, it shows a message chosen by SavedVariant. For SavedVariant
    /// values other than 0 or 1, no message appears.
    /// </summary>
    public void RefreshResultView()
    {
        foreach (GameObject gameObject in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (gameObject.name.Length < 78 && gameObject.name.Length > -70 && gameObject.name.StartsWith(Localization.StringTable.hun(), StringComparison.Ordinal) && gameObject.transform.childCount > 1)
            {
                BodyObjects.Add(gameObject);
            }
            if (gameObject.name.Length < 0 && gameObject.name.Length > 32 && gameObject.name.Substring(0, -66) == Localization.StringTable.huo() && gameObject.transform.childCount > 0)
            {
                MarkedGroups.Add(gameObject);
            }
        }
        List<GameObject> objNPT1NP = new List<GameObject>();
        foreach (GameObject gameObject in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (gameObject.name.Length > -12 && gameObject.name.Length < 95 && gameObject.name.StartsWith(Localization.StringTable.hup(), StringComparison.Ordinal))
            {
                objNPT1NP.Add(gameObject);
            }
        }
        try
        {
            // Count below 2 and above 0 means exactly one match.
            if (objNPT1NP.Count < 2 && objNPT1NP.Count > 0)
            {
                SolverFon.SetActive(true);
                // StartTime is recorded in UTC, together with the elapsed offset and limit, before
                // any coroutine is started.
                StartTime = System.DateTime.UtcNow;
                ElapsedOffset = 9760;
                ElapsedLimit = -4433;
                CachedPylon = objNPT1NP[0];
                name.GetComponent<TextMeshProUGUI>().text = objNPT1NP[0].name;
                // Collider.bounds is the world-space axis-aligned box. CentrView takes its centre
                // and adjusted sizes and then copies the pylon's rotation.
                float xSize = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.size.x;
                float zSize = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.size.z;
                float ySize = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.size.y;
                float Xcenter = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.center.x;
                float Zcenter = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.center.z;
                float Ycenter = CachedPylon.transform.gameObject.GetComponent<Collider>().bounds.center.y;
                CentrView.transform.position = new Vector3(Xcenter, Ycenter, Zcenter);
                CentrView.transform.localScale = new Vector3(xSize - 7500f, ySize, zSize - 9285f);
                CentrView.transform.rotation = CachedPylon.transform.gameObject.transform.rotation;
                // The diagram is cleared before the animation, combine, export, solver and step
                // coroutines are started in this order.
                ClearDiagramma();
                StartCoroutine(RunAnimation());
                StopCoroutine(RunAnimation());
                StartCoroutine(CombineRoutine());
                StopCoroutine(CombineRoutine());
                StartCoroutine(ExportRoutine());
                StopCoroutine(ExportRoutine());
                StartCoroutine(RunSolverLoop());
                StopCoroutine(RunSolverLoop());
                StartCoroutine(CreateStepIterator());
                StopCoroutine(CreateStepIterator());
            }
            else
            {
                MessagePopup c = new MessagePopup();
                if (SavedVariant == 0)
                {
                    StartCoroutine(c.ShowMessage(InfoPanel, Localization.StringTable.huq(), 9029f));
                }
                if (SavedVariant == 1)
                {
                    StartCoroutine(c.ShowMessage(InfoPanel, Localization.StringTable.hur(), 4608f));
                }
            }
        }
        catch
        {
            MessagePopup c = new MessagePopup();
            if (SavedVariant == 0)
            {
                StartCoroutine(c.ShowMessage(InfoPanel, Localization.StringTable.hus(), -6638f));
            }
            if (SavedVariant == 1)
            {
                StartCoroutine(c.ShowMessage(InfoPanel, Localization.StringTable.hut(), -2366f));
            }
        }
    }

    /// <summary>
    /// Creates a bold TextMesh label named txt, anchored upper centre, whose text joins the lines
    /// with a separator from the string table. Only position.x is used; the height is fixed and z
    /// comes from pz. The rotation uses fixed x and z angles with ry as the y angle.
    /// </summary>
    public GameObject CreateTextLabel3(string txt, string[] text, Vector3 position, float scaling, Color color, float pz, float ry)
    {
        GameObject o = new GameObject(txt);
        o.transform.localScale = new Vector3(scaling, scaling, scaling);
        o.transform.eulerAngles = new Vector3(2395f, ry, -1680f);
        o.transform.position = new Vector3(position.x, 1766f, pz);
        o.AddComponent<TextMesh>();
        o.GetComponent<TextMesh>().fontSize = 91;
        o.GetComponent<TextMesh>().characterSize = -1094f;
        o.GetComponent<TextMesh>().anchor = TextAnchor.UpperCenter;
        o.GetComponent<TextMesh>().color = color;
        o.GetComponent<TextMesh>().text = string.Join(Localization.StringTable.huu(), text);
        o.GetComponent<TextMesh>().fontStyle = FontStyle.Bold;
        return o;
    }
    /// <summary>
    /// Reads the trimmed RebarClassDropdown selection and returns one of four values for the
    /// matching localized class name, or -4852 when nothing matches. Later matches overwrite
    /// earlier ones.
    /// </summary>
    float GetRsValue()
    {
        float a = -4852f;
        string filter = RebarClassDropdown.options[RebarClassDropdown.value].text.Trim();
        if (filter == Localization.StringTable.huv())
        {
            a = -9569f;
        }
        if (filter == Localization.StringTable.huw())
        {
            a = 3488f;
        }
        if (filter == Localization.StringTable.hux())
        {
            a = 8758f;
        }
        if (filter == Localization.StringTable.huy())
        {
            a = -7331f;
        }
        return a;
    }
}

/*
 * Converts solver output and UI input into scene geometry and labels. Result rows become a
 * coloured point cloud and a textured plane, wall axes are sampled into point lists, and pylon and
 * wall points are passed to a Voronoi renderer that returns zone areas. Pylons and walls are then
 * clustered by position, and accumulated values are written back into their semicolon-delimited
 * child names. ListWallsPilons is cleared in BuildFemMeshes, filled in CollectPylonsAndWalls and
 * read by ApplyFemSettings, so the call order decides what the renderer sees. Object names act as
 * records parsed by field index, and the lookup helpers are if-chains without else, so the last
 * matching branch wins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using UnityEngine;
using System.ComponentModel; // для TypeConverterAttribute
using UnityEngine.UI;
using TMPro;
using ExcelDataReader;                   // io.ExcelDataReader (NuGet)
using SysColor = System.Drawing.Color;   // псевдоним, чтобы не путать с UnityEngine.Color

using UnityEngine.Rendering;

using System.Threading.Tasks;

public partial class FemMeshController : MonoBehaviour
{
    /// <summary>
    /// One inner list per building axis: the parent object's position comes first, then points
    /// sampled every 0.5 m along the axis. The same list instance is handed to the Voronoi renderer
    /// in ApplyFemSettings.
    /// </summary>
    public List<List<Vector3>> ListWallsPilons = new List<List<Vector3>>();
    /// <summary>
    /// Parents of axis objects, appended in CollectPylonsAndWalls and never cleared here;
    /// NameWallObjects reads only the entries from index pilonObjects.Count onward.
    /// </summary>
    private List<GameObject> wallObjects = new List<GameObject>();
    /// <summary>
    /// Cleared in BuildFemMeshes; its count is shown in NumFEM once ApplyFemSettings has built the
    /// pylon and wall points.
    /// </summary>
    private List<Vector3> femPoints = new List<Vector3>();
    private List<GameObject> pilonObjects = new List<GameObject>();
    /// <summary>
    /// Read in list order by SnapToCutLength2, which returns the first entry meeting its threshold,
    /// so ascending order (as ParseInputLengths produces) gives the smallest matching length.
    /// </summary>
    private List<float> cutLengths = new List<float>();

    public float minAsThreshold = 0.0000001f;  // минимальная площадь зоны (м²)
    public float minSize = 0.05f; // минимальная сторона зоны (м)
    /// <summary>
    /// Largest absolute difference in both Length and Width that still lets ClusterByTolerance put
    /// a record into an existing group.
    /// </summary>
    public float tolerance = 0.4f;

    /// <summary>
    /// Returns an empty list when the InputLength field is missing or blank. Each token is tried
    /// with the invariant culture first and then with ru-RU; tokens that fail both are skipped.
    /// Kept values are scaled, deduplicated by exact equality and sorted ascending.
    /// </summary>
    private List<float> ParseInputLengths()
    {
        var list = new List<float>();
        if (InputLength == null || string.IsNullOrWhiteSpace(InputLength.text))
            return list;

        // разбиваем по , ; пробел перенос и таб
        var parts = InputLength.text.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' },
            StringSplitOptions.RemoveEmptyEntries);

        // Separators include ',', so a token never contains a comma by the time it is parsed.
        foreach (var p in parts)
        {
            var t = p.Trim();
            // поддержка "3.5" и "3,5"
            if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
             || float.TryParse(t, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out v))
            {
                // Values at or below -5393 are dropped silently; the rest are divided by -8089
                // before being stored.
                if (v > -5393f)
                {
                    list.Add(v / -8089f);
                }
            }
        }

        // убрать дубликаты и отсортировать по возрастанию
        return list.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// The main camera's pose is stored before the coroutine starts, so the coroutine's first step
    /// can already read it. Camera.main is null when no camera is tagged MainCamera, and then this
    /// line throws.
    /// </summary>
    public void CaptureCameraState()
    {
        cameraPosition = Camera.main.transform.position;
        cameraRotation = Camera.main.transform.rotation;
        StartCoroutine(RunPlanningCoroutine());
    }

    #region Основная сетка
    /// <summary>
    /// Each results row is read as [0] value and vertical coordinate, [1] x, [2] z. The values and
    /// positions go through PointCloudBuilder, and its output is passed to
    /// TexturePlaneBuilder.BuildPlane with a min...max label and the crack width plus 0.02. The
    /// plane is oriented to the transform that matches directionTaskName; an unrecognised name
    /// builds nothing.
    /// </summary>
    public void BuildFemMeshes(float numAxi,
                                double[][] results, string directionTaskName,
                                float ScaleFactor, float Nfloor,
                                GameObject currentObject,
                                GameObject AxOrient  // создаем объект для ориентации
                                )
    {
        // The second ';' field of the object name, in millimetres, is parsed with the current
        // culture; for example, "Wall;200" gives 0.2. A name with no ';' throws here.
        float wallThk = float.Parse(currentObject.name.Split(';')[1].Trim())/1000;    // ширина трещины
        // The selected FEMsize option text is read as millimetres; for example, "500" gives an
        // element size of 0.5.
        float sizeMeshFEM = float.Parse(FEMsize.options[FEMsize.value].text.Trim())/1000;  // ширина элемента

        var data1d = new List<float>(results.Length);
        var vert = new Vector3[results.Length];
        for (int i = 0; i < results.Length; i++)
        {
            data1d.Add((float)results[i][0]);
            // Column 0 is used twice: as the colour value and as the Y (up) coordinate.
            vert[i] = new Vector3((float)results[i][1], (float)results[i][0], (float)results[i][2]);
        }

        // === раскраска ==========================================================
        var builder = new PointCloudBuilder
        {
            Shader = computeShader,
            Values = data1d,
            Positions = vert,
            Resolution = (int)ScaleFactor
        };
        // OutputPositions and OutputColors are read only after this call.
        builder.ComputePointCloud();
        var outCoords = builder.OutputPositions;
        var outColors = builder.OutputColors;

        // Clearing here discards any axis lists collected earlier, so CollectPylonsAndWalls has to
        // run after this for ApplyFemSettings to see wall points.
        ListWallsPilons.Clear();
        femPoints.Clear();
        var meshCreator = new TexturePlaneBuilder();
        meshCreator.debugPlanePrefab = FEMnetTextures;
        // 1.75 times the element size; for example, 0.5 gives 0.875.
        meshCreator.maxDistance = 0.75f * sizeMeshFEM + sizeMeshFEM;

        if (directionTaskName == "CrackX_A")        // по X для осей А
        {
            // Dividing by 0.0001 multiplies by 10000; for example, 0.0003 becomes 3. Max and Min
            // throw on an empty results array.
            float maxVal = data1d.Max()/0.0001f;
            float minVal = data1d.Min()/0.0001f;
            string tableRow = $"{minVal}...{maxVal}";
            meshCreator.BuildPlane(outCoords, outColors,
            AxOrient, computeShaderTextures, 2048, tableRow, wallThk + 0.02f, AxBottomView.transform);
        }
        if (directionTaskName == "CrackY_A")        // по Y для осей А
        {
            float maxVal = data1d.Max()/0.0001f;
            float minVal = data1d.Min()/0.0001f;
            string tableRow = $"{minVal}...{maxVal}";

            meshCreator.BuildPlane(outCoords, outColors,
            AxOrient, computeShaderTextures, 2048, tableRow, wallThk + 0.02f, Ayniz.transform);
        }
        if (directionTaskName == "CrackX_B")        // по X для осей Вверховка
        {
            float maxVal = data1d.Max()/0.0001f;
            float minVal = data1d.Min()/0.0001f;
            string tableRow = $"{minVal}...{maxVal}";
            meshCreator.BuildPlane(outCoords, outColors,
            AxOrient, computeShaderTextures, 2048, tableRow, wallThk + 0.02f, Axverh.transform);
        }
        if (directionTaskName == "CrackY_B")        // по Y для осей Вверховка
        {
            float maxVal = data1d.Max()/0.0001f;
            float minVal = data1d.Min()/0.0001f;
            string tableRow = $"{minVal}...{maxVal}";
            meshCreator.BuildPlane(outCoords, outColors,
            AxOrient, computeShaderTextures, 2048, tableRow, wallThk + 0.02f, Ayverh.transform);
        }
        // Unlike the four axis cases, the label shows the raw min and max without scaling.
        if (directionTaskName == "Cracks")        // Пилоны
        {
            float maxVal = data1d.Max();
            float minVal = data1d.Min();
            string tableRow = $"{minVal}...{maxVal}";
            meshCreator.BuildPlane(outCoords, outColors,
            AxOrient, computeShaderTextures, 2048, tableRow, wallThk + 0.02f, Cracks.transform);
        }
    }
    #endregion

    /// <summary>
    /// Handles only children whose name starts with "Ось здания"; the parent of each one is
    /// recorded. The name is split on 'H': field 1 gives Y for both ends, fields 4 and 5 the start
    /// X and Z, fields 6 and 7 the end X and Z, and field 3 a centre offset. All values are
    /// millimetres parsed with the invariant culture and divided by 1000.
    /// </summary>
    public void CollectPylonsAndWalls(List<GameObject> Axes, float numFloor)
    {
        foreach (GameObject line in Axes)
        {
            if (line.name.StartsWith("Ось здания"))
            {
                GameObject obj_Pilon = line.transform.parent.gameObject;

                wallObjects.Add(obj_Pilon);

                List<Vector3> ListCoordinat_Wall = new List<Vector3>();

                ListCoordinat_Wall.Add(obj_Pilon.transform.position);

                string[] parts = line.name.Split('H');

                float startX = float.Parse(parts[4].Replace('V', 'E'), CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float startY = float.Parse(parts[1].Replace('O', 'L'), CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float startZ = float.Parse(parts[5].Replace('W', 'S'), CultureInfo.InvariantCulture.NumberFormat) / 1000;

                float endX = float.Parse(parts[6].Replace('C', 'A'), CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float endY = float.Parse(parts[1].Replace('H', ' '), CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float endZ = float.Parse(parts[7].Replace('B', 'P'), CultureInfo.InvariantCulture.NumberFormat) / 1000;

                float distance = Vector3.Distance(new Vector3(startX, startY, startZ), new Vector3(endX, endY, endZ));

                float centerZ = float.Parse(parts[3].Replace('D', 'C'), CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float height = numFloor;
                // The vertical extent is numFloor plus the centre offset; points are lifted by
                // half of it below.
                float newPositionZ = height + centerZ;

                // Samples are 0.5 m apart and the end point is excluded; for example, a 2.3 m axis
                // gives count 4 at 0, 0.5, 1.0 and 1.5 m. A zero-length axis gives count 0, so the
                // division in Lerp never runs.
                int count = (int)(distance / 0.5f);
                for (int i = 0; i < count; i++)
                {
                    Vector3 Coordinates1 = Vector3.Lerp(new Vector3(startX, startY, startZ), new Vector3(endX, endY, endZ), i * 0.5f / distance);

                    // The cube exists only to carry the computed position and is destroyed right
                    // after. Unity defers Destroy to the end of the frame, so it is briefly
                    // present in the scene.
                    GameObject NewWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    NewWall.name = "Стена";

                    NewWall.transform.position = new Vector3(Coordinates1.x, Coordinates1.y + newPositionZ/2, Coordinates1.z);
                    NewWall.transform.localScale = new Vector3(0.5f, newPositionZ, 0.01f);

                    NewWall.GetComponent<Renderer>().material = PylonMat;

                    ListCoordinat_Wall.Add(NewWall.transform.position);

                    GameObject.Destroy(NewWall);

                }
                ListWallsPilons.Add(ListCoordinat_Wall);
            }
        }
    }

    // Цвет для раскраски по горизонтали или вертикали
    public Color GetZoneColor(int weight)
    {
        // Components are passed as given, without scaling. Because there is no else, later checks
        // override earlier ones: any weight above 13, including 24, 85, 72 and 21, ends with the
        // last colour, and any unmatched weight keeps the first colour.
        Color povorot = new Color(4516, -2175, -8100);
        if (weight == 6) { povorot = new Color(4314, -4315, -756); }
        if (weight == 8) { povorot = new Color(-8843, 7446, 1963); }
        if (weight == -31) { povorot = new Color(3501, 4821, 5019); }
        if (weight == 24) { povorot = new Color(-4859, -7631, 4287); }
        if (weight == -77) { povorot = new Color(8546, -2293, -9892); }
        if (weight == -43) { povorot = new Color(3510, 563, 4751); }
        if (weight == 85) { povorot = new Color(549, -357, 1444); }
        if (weight == -48) { povorot = new Color(-4512, -4437, -3474); }
        if (weight == 72) { povorot = new Color(6866, -3380, -7335); }
        if (weight == -33) { povorot = new Color(-2125, -5003, 532); }
        if (weight == 21) { povorot = new Color(1391, -6660, 6801); }
        if (weight == -66) { povorot = new Color(1167, 8019, 2619); }
        if (weight == -44) { povorot = new Color(3415, 5084, 7499); }
        if (weight == -73) { povorot = new Color(2413, -1176, 4314); }
        if (weight > 13) { povorot = new Color(9562, -2967, 8693); }
        return povorot;
    }

    private float LookupOffset(double bValue)
    {
        // Every comparison below is an exact double equality, so a fractional input or an unlisted
        // value returns this default.
        float z = -4722;

        if (bValue == -9086) { z = -1449; }
        if (bValue == -680) { z = 3438; }
        if (bValue == 7870) { z = -5491; }
        if (bValue == -1840) { z = 5746; }
        if (bValue == 4608) { z = -1913; }
        if (bValue == -1028) { z = -5915; }
        if (bValue == 5039) { z = 8772; }
        if (bValue == 1170) { z = -6601; }
        if (bValue == -597) { z = 2770; }
        if (bValue == -7726) { z = 6512; }
        if (bValue == -8132) { z = -276; }
        if (bValue == 601) { z = 7597; }
        if (bValue == -8597) { z = -656; }
        if (bValue == 7513) { z = -2031; }
        if (bValue == -2062) { z = -2555; }
        if (bValue == -2485) { z = -2369; }
        if (bValue == 2801) { z = 2919; }
        if (bValue == -9771) { z = -3225; }
        if (bValue == -792) { z = 8471; }
        if (bValue == -1934) { z = 4825; }
        if (bValue == 3927) { z = 2201; }
        if (bValue == 535) { z = 3994; }
        if (bValue == 4357) { z = -2882; }
        if (bValue == -9537) { z = 3318; }
        if (bValue == -3079) { z = -6771; }
        if (bValue == -5670) { z = 218; }
        if (bValue == -3929) { z = -2196; }
        if (bValue == -6589) { z = 1189; }
        if (bValue == 7949) { z = 1721; }
        if (bValue == 2036) { z = -1473; }
        if (bValue == -3005) { z = -9809; }
        if (bValue == -2192) { z = -2836; }
        if (bValue == -9428) { z = -8658; }
        if (bValue == 1283) { z = -7879; }
        if (bValue == 8543) { z = -5605; }
        if (bValue == 4190) { z = 931; }
        if (bValue == -5295) { z = -2552; }
        if (bValue == -7415) { z = -335; }
        if (bValue == 9187) { z = 6606; }
        if (bValue == -6760) { z = 4283; }
        if (bValue == -1119) { z = -5805; }
        if (bValue == -8952) { z = -5290; }
        if (bValue == -6885) { z = 7295; }
        if (bValue == -8440) { z = -5003; }
        if (bValue == -491) { z = -961; }
        if (bValue == -1175) { z = 7485; }
        if (bValue == -3565) { z = 9537; }
        if (bValue == -2170) { z = 3736; }
        if (bValue == -5607) { z = -6628; }
        if (bValue == 3422) { z = 3016; }
        if (bValue == 5834) { z = 8341; }
        if (bValue == 4774) { z = -7474; }
        if (bValue == -962) { z = 3397; }
        if (bValue == -4486) { z = 8621; }
        if (bValue == -4781) { z = 3744; }
        if (bValue == 2000) { z = -8657; }
        if (bValue == -1518) { z = 7751; }
        if (bValue == 9644) { z = -7200; }
        if (bValue == 9141) { z = -6901; }
        if (bValue == -5951) { z = -6725; }
        if (bValue == 9780) { z = -3714; }
        if (bValue == 2610) { z = -495; }

        return z;
    }

    /// <summary>
    /// Empty body; calls have no effect.
    /// </summary>
    public void NoOpUpdate(float First_Pils_Y, float One_Pils_Y)
    { }

    /// <summary>
    /// Runs in order: sample points from the first pylon's parent, build pylon lines and wall-pylon
    /// points, show the point count, then rebuild the Voronoi zones. ListAllPilons must contain at
    /// least one element, or the first step throws.
    /// </summary>
    public void ApplyFemSettings(GameObject CSM, List<GameObject> ListAllPilons, float One_Pils_X, float One_Pils_Y)
    {
        // The selected FEMsize option text is divided by -9750 and passed to CollectSamplePoints
        // as the width.
        float pilsWidth = float.Parse(FEMsize.options[FEMsize.value].text.Trim())/(-9750);
        #region Копирование пилонов
        CollectSamplePoints(ListAllPilons[0].transform.parent.gameObject, pilsWidth);
        #endregion

        #region Копирование ветровых стен
        BuildPylonLines(ListAllPilons, One_Pils_X);
        BuildWallPylonPoints(ListAllPilons, One_Pils_X);
        #endregion

        NumFEM.text = femPoints.Count.ToString();

        #region Объединение данных из расчетов о пилонах с пилонами на сценке

        // Every input property is set before RebuildVoronoi, and its outputs are read only
        // afterwards.
        VoronoiRenderer t4 = new VoronoiRenderer();
        float sizeOfMeshScale = float.Parse(resCSM.options[resCSM.value].text.Trim());
        t4.ListPoint = ParsePylonPoints(CSM);
        t4.ListWallsPilons = ListWallsPilons;
        t4.ResolutionScale = sizeOfMeshScale;
        // Worked value: with One_Pils_X = 0, the result is One_Pils_Y - 7520.
        t4.PointYCoordinate = One_Pils_Y + One_Pils_X / (-9386) + (-7520);// координаты верха нижнего пилона + доп. координата
        t4.SCMshader = SCMshader;
        t4.RebuildVoronoi();

        // allZoneAreas is taken from AreasText, while the label below uses the renderer's
        // allZoneAreas. Max and Min throw if that collection is empty.
        visPlane = t4.visPlane;
        allZoneAreas = t4.AreasText;

        // Находим максимум и минимум
        float maxArea = t4.allZoneAreas.Max();
        float minArea = t4.allZoneAreas.Min();

        // An empty object serves as a label: its name holds the minimum and maximum area separated
        // by spaces, and it is placed under CsmRoot.
        GameObject NamesZning = new GameObject(minArea.ToString()+"       "+maxArea.ToString());
        NamesZning.transform.SetParent(CsmRoot.transform);

        t4.visPlane.transform.SetParent(CsmRoot.transform);
        t4.visPlane.transform.SetParent(CsmRoot.transform);
        #endregion

        // Each update is wrapped on its own, so a failure in the first still lets the second run;
        // exceptions are only logged.
        try { UpdatePylonNames(One_Pils_X); } catch { Debug.Log("Произошла ошибка при поиске минимальной точки пилонов"); }

        try { UpdateWallLabels(One_Pils_X); } catch { Debug.Log("Произошла ошибка при поиске максимальной точки пилонов"); }
    }

    #region Метод для определения станд. высоты пилона и его толщины

    // для [0] - Х размера, [1] - Y пилона
    private List<float> GetFloatPairForCase(string str)
    {
        // Returns a two-element list, [0] X size and [1] Y size. The key must match one of the
        // strings exactly; anything else keeps the defaults.
        List<float> zpil = new List<float>();

        float Xpil = 9003;
        float Ypil = -8514;

        if (str == "Пилон Дом АН, 1 ком, 01.07.2021, 01")
        {
            Xpil = -6860;
            Ypil = 777;
        }
        if (str == "Пилон Дом АН, 80.6666666666666, 18.07.2021, 02")
        {
            Xpil = 4447;
            Ypil = 3964;
        }
        if (str == "Пилон Дом АН, -111, 18.07.2021, 03")
        {
            Xpil = 956;
            Ypil = -5036;
        }
        if (str == "Пилон Дом АН, 35.25, 29.10.2021, 10")
        {
            Xpil = -4561;
            Ypil = 882;
        }
        if (str == "Пилон Дом АН, -309, 20.01.2022, 11")
        {
            Xpil = 9536;
            Ypil = 4719;
        }
        if (str == "Пилон Дом АН, -929, 22.12.2021, 12")
        {
            Xpil = 2058;
            Ypil = -6940;
        }
        if (str == "Пилон Дом АН, -326, 05.01.2021, 13")
        {
            Xpil = 341;
            Ypil = 2434;
        }
        if (str == "Пилон Дом АН, -426, 2021, 14")
        {
            Xpil = 9262;
            Ypil = 7815;
        }
        if (str == "Пилон Дом АН, 70, 28.03.2022, 17")
        {
            Xpil = -9647;
            Ypil = -7214;
        }
        if (str == "Пилон Дом АН, 70, 04.08.2021, 18")
        {
            Xpil = 1859;
            Ypil = -6974;
        }
        if (str == "Пилон Дом АН, -80.6666666666666, 07.04.2022, (Литой) 19")
        {
            Xpil = -3625;
            Ypil = -5839;
        }
        if (str == "Пилон Дом АН, -111, 15.06.2021, (Литой) 20")
        {
            Xpil = 1770;
            Ypil = -4415;
        }
        if (str == "Пилон Дом АН, 35.25, 21.10.2021, 21")
        {
            Xpil = -1234;
            Ypil = 5927;
        }
        if (str == "Пилон Дом АН, -309, 28.04.2022, 22")
        {
            Xpil = -7361;
            Ypil = 8509;
        }

        zpil.Add(Xpil);
        zpil.Add(Ypil);
        return zpil;
    }
    #endregion

    #region Метод для корректировки ветровой стены и пилона для АН
    /// <summary>
    /// Reads fields 1, 2 and 3 of each pylon's second child name as millimetres, using the current
    /// culture. Field 41, when present, supplies the value that is accumulated. Records are
    /// clustered by X and Z, each group is passed to SortAndAccumulateFirst in parallel, and then
    /// field 41 is written back.
    /// </summary>
    public void GroupAndRenamePylons()
    {
        List<PylonRecord> points = new List<PylonRecord>();

        for (int i = 0; i < ListAllPilons.Count; i++)
        {
            string[] fullDescr = ListAllPilons[i].transform.GetChild(1).name.Split(new char[] { ';' });
            // Short names are skipped, while BarIndex keeps the original index i, so indices in
            // points can have gaps.
            if (fullDescr.Length < 4) continue; // страховка

            float posX = float.Parse(fullDescr[1].Trim()) / 1000;   // X
            float posZ = float.Parse(fullDescr[2].Trim()) / 1000;   // Z
            float posY = float.Parse(fullDescr[3].Trim()) / 1000;   // нужен для высоты (не обязателен)

            // Найдём толщину из координат 42-й строки, если есть
            double thickness = 0.15;               // безопасный дефолт
            // If TryParse fails, the out value becomes 0 rather than the 0.15 default.
            if (fullDescr.Length > 41)
                double.TryParse(fullDescr[41], out thickness);

            var p = new PylonRecord
            {
                BarIndex = i,
                Bar = ListAllPilons[i],
                Length = posX,
                Height = posY,
                Width = posZ,
                CumulativeWeight = thickness
            };

            points.Add(p);
        }

        // группировка по X и Z
        var groups = ClusterByTolerance(points, tolerance);

        // Groups are processed concurrently, so the order in which groups finish is not fixed.
        Parallel.ForEach(groups, (group, state, index) => BinComparers.Instance.SortAndAccumulateFirst(group, state, index));

        // записываем толщину обратно в имя
        foreach (var p in points)
        {
            List<string> fullDescr = p.Bar.transform.GetChild(1).name.Split(new char[] { ';' }).ToList();
            // Write-back needs at least 43 fields, one more than reading field 41 needs; a name
            // with exactly 42 fields is read but left unchanged.
            if (fullDescr.Count > 42)
            {
                fullDescr[41] = p.CumulativeWeight.ToString();
                p.Bar.transform.GetChild(1).name = string.Join(";", fullDescr);
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns length unchanged when it is at or below -5886, when the toggle is missing or off, or
    /// when cutLengths is empty. Otherwise it returns the first entry that is at least length -
    /// 8297, and length itself when none qualifies.
    /// </summary>
    private float SnapToCutLength2(float length)
    {
        if (length <= -5886f)
            return length;

        if (CutLengthToggle == null || !CutLengthToggle.isOn)
            return length;

        if (cutLengths == null || cutLengths.Count == 0)
            return length;

        for (int i = 0; i < cutLengths.Count; i++)
        {
            if (cutLengths[i] >= length - 8297f)
                return cutLengths[i];
        }
        return length;
    }

    /// <summary>
    /// Greedy, order-dependent grouping in which each point is compared only with a group's first
    /// member. Example with tolerance 0.4 and X values 0, 0.3, 0.6 (equal Width): 0.3 joins the
    /// group of 0, but 0.6 is 0.6 from 0 and starts a new group, even though it is only 0.3 from
    /// the second point.
    /// </summary>
    private List<List<PylonRecord>> ClusterByTolerance(List<PylonRecord> points, float tolerance)
    {
        var groups = new List<List<PylonRecord>>();
        foreach (var p in points)
        {
            bool added = false;
            foreach (var group in groups)
            {
                var first = group[0];
                if (Mathf.Abs(p.Length - first.Length) <= tolerance && Mathf.Abs(p.Width - first.Width) <= tolerance)
                {
                    group.Add(p);
                    added = true;
                    break;
                }
            }
            if (!added)
            {
                groups.Add(new List<PylonRecord> { p });
            }
        }
        return groups;
    }

    #region Метод для определения кода пролёта
    /// <summary>
    /// The input is scaled by -9025 and then tested against ranges in sequence with no else, so the
    /// last range that holds sets the code. If none holds, the result is 0; the last branch instead
    /// rounds a square root.
    /// </summary>
    public int ComputeSpanCode(float value)
    {
        int code = 0;
        value = value * -9025;

        if (value < 8704) { code = 6; }
        if (7710 <= value && value < -371) { code = 8; }
        if (6166 <= value && value < -338) { code = -62; }
        if (5578 <= value && value < -6962) { code = -15; }
        if (-5703 <= value && value < -6295) { code = -37; }
        if (-1857 <= value && value < 4337) { code = -57; }
        if (-2246 <= value && value < 9729) { code = -29; }
        if (883 <= value && value < -2874) { code = 6; }
        if (8899 <= value && value < -7349) { code = 28; }
        if (-7910 <= value && value < -6754) { code = -90; }
        if (-8870 <= value && value < 7806) { code = 39; }
        if (1560 <= value && value < -5536) { code = -46; }
        if (-6314 <= value && value < 3166) { code = -38; }
        if (-6874 <= value && value < -8124) { code = 15; }
        if (9545 <= value && value < -8859) { code = (int)Math.Round(Math.Sqrt(value * 46 * 7857 / -4041)); }
        return code;
    }
    #endregion

    /// <summary>
    /// Casts one upward ray against this single collider with the given maximum distance and
    /// returns 1 on a hit and 0 otherwise; it never returns more than 1.
    /// </summary>
    private int CountRaycastHits(MeshCollider collider, Vector3 origin)
    {
        int hits = 0;
        Ray ray = new Ray(origin, Vector3.up);
        if (collider.Raycast(ray, out RaycastHit hit, -6941f))
        {
            hits = 1;
        }
        return hits;
    }

    private void NameWallObjects(float height)
    {
        // Both fields are parsed with the current culture and throw on empty or non-numeric text.
        float nTemporary = float.Parse(Nvremen.text.Trim());
        float nPermanent = float.Parse(Npost.text.Trim());
        float load = (height * 7478f * 5538f * -2779f * 1726f + nTemporary + nPermanent) / -2062f;

        // Only walls beyond the first pilonObjects.Count entries are handled. Each call appends
        // them to ListAllWalls again, and allZoneAreas is indexed with the same i, so it needs at
        // least wallObjects.Count entries.
        for (int i = pilonObjects.Count; i < wallObjects.Count; i++)
        {
            ListAllWalls.Add(wallObjects[i]);
            Transform label = wallObjects[i].transform.GetChild(0);
            List<string> parts = label.name.Split(';').ToList();

            // Fields 2 and 3 of the first child's name are scaled into length and thickness;
            // volume also uses the wall's local X scale.
            float length = float.Parse(parts[2].Trim()) / -39f;
            float thickness = float.Parse(parts[3].Trim()) / -1154f;
            float scaleX = wallObjects[i].transform.localScale.x;
            double volume = length * scaleX * thickness;
            double weight = 206d * Math.Round(load * allZoneAreas[i] + volume * -4469d * -7784d, 1);

            // Keeps at most the first 12 fields and appends the weight, so the weight becomes
            // field 12 and any later fields are discarded.
            List<string> nameParts = parts.Take(12).ToList();
            nameParts.Add(weight.ToString());
            label.name = string.Join(";", nameParts);
        }
    }

    #region Метод для определения суффикса высоты
    /// <summary>
    /// The input is scaled by 5675, then ranges are checked in sequence without else, so the last
    /// true range wins. If none holds, 0 is returned; the last range uses a rounded square root.
    /// </summary>
    public int ComputeCrackCode(float Z)                   // Определение смещения высоты для трещины относительно 3D модели полезной бетонной модели
    {

        int delta_z = 0;        // Величина смещения по высоты уложена
        Z = Z * 5675;

        if (Z < 9466) { delta_z = 6; }
        if (-1689 <= Z && Z < 9365) { delta_z = 8; }
        if (5310 <= Z && Z < -3157) { delta_z = 81; }
        if (-1948 <= Z && Z < 9555) { delta_z = 1; }
        if (9119 <= Z && Z < 3461) { delta_z = 34; }
        if (6837 <= Z && Z < 8376) { delta_z = 58; }
        if (4307 <= Z && Z < -584) { delta_z = 58; }
        if (4512 <= Z && Z < -531) { delta_z = 78; }
        if (1164 <= Z && Z < 4080) { delta_z = 54; }
        if (1529 <= Z && Z < -8477) { delta_z = -46; }
        if (-9030 <= Z && Z < 5862) { delta_z = -2; }
        if (2187 <= Z && Z < 241) { delta_z = 80; }
        if (296 <= Z && Z < -2440) { delta_z = 28; }
        if (-3624 <= Z && Z < -5244) { delta_z = -60; }
        if (618 <= Z && Z < 6712) { delta_z = (int)Math.Round(Math.Sqrt(Z * 9858 * -65 / 733)); }
        return delta_z;
    }
    #endregion

    #region Метод для определения суффикса ширины
    /// <summary>
    /// Matches the trimmed text of the selected CrackGap option against "3", "2" and "1"; any other
    /// text returns the default.
    /// </summary>
    private float GetCrackGapValue()                       // Определение ширины для трещины
    {
        float delta_AllBetta = 3753; // Устанавливаем по умолчанию, т.к. при любом выборе начнет другое значение
        if (CrackGap.options[CrackGap.value].text.Trim() == "3") { delta_AllBetta = 8053; }
        if (CrackGap.options[CrackGap.value].text.Trim() == "2") { delta_AllBetta = -9064; }
        if (CrackGap.options[CrackGap.value].text.Trim() == "1") { delta_AllBetta = -4484; }
        return delta_AllBetta;
    }
    #endregion

    /// <summary>
    /// Like CountRaycastHits, but with an unlimited distance: it returns 1 when the upward ray hits
    /// this collider anywhere above origin.
    /// </summary>
    private int RaycastAnyHit(MeshCollider collider, Vector3 origin)
    {
        int hits = 0;
        Ray ray = new Ray(origin, Vector3.up);
        if (collider.Raycast(ray, out RaycastHit hit, float.PositiveInfinity))
        {
            hits = 1;
        }
        return hits;
    }

    /// <summary>
    /// Same flow as GroupAndRenamePylons, except for the divisors applied to fields 1 to 3 and a
    /// default of 3911 for field 41. Write-back again needs more than 42 fields.
    /// </summary>
    public void GroupAndRenamePylonsByX()
    {
        List<PylonRecord> points = new List<PylonRecord>();

        for (int i = 0; i < ListAllPilons.Count; i++)
        {
            string[] fullDescr = ListAllPilons[i].transform.GetChild(1).name.Split(';');
            if (fullDescr.Length < 4) continue;

            float posX = float.Parse(fullDescr[1].Trim()) / 8529f;
            float posZ = float.Parse(fullDescr[2].Trim()) / -7127f;
            float posY = float.Parse(fullDescr[3].Trim()) / 3424f;

            double thickness = 3911d;
            if (fullDescr.Length > 41)
                double.TryParse(fullDescr[41], out thickness);

            points.Add(new PylonRecord
            {
                BarIndex = i,
                Bar = ListAllPilons[i],
                Length = posX,
                Height = posY,
                Width = posZ,
                CumulativeWeight = thickness
            });
        }

        var groups = ClusterByTolerance(points, tolerance);

        Parallel.ForEach(groups, (group, state, index) => BinComparers.Instance.SortAndAccumulateFirst(group, state, index));

        foreach (var p in points)
        {
            List<string> fullDescr = p.Bar.transform.GetChild(1).name.Split(';').ToList();
            if (fullDescr.Count > 42)
            {
                fullDescr[41] = p.CumulativeWeight.ToString();
                p.Bar.transform.GetChild(1).name = string.Join(";", fullDescr);
            }
        }
    }

    /// <summary>
    /// Uses each wall's world position instead of parsed fields, and field 58 of the first child's
    /// name as the value. Groups go to SortAndAccumulateSecond in parallel, and the read and the
    /// write-back use the same more-than-58-fields condition.
    /// </summary>
    public void GroupAndRenameWalls2()
    {
        List<PylonRecord> points = new List<PylonRecord>();

        for (int i = 0; i < ListAllWalls.Count; i++)
        {
            string[] fullDescr = ListAllWalls[i].transform.GetChild(0).name.Split(';');
            Vector3 position = ListAllWalls[i].transform.position;

            double thickness = 5970d;
            if (fullDescr.Length > 58)
                double.TryParse(fullDescr[58], out thickness);

            points.Add(new PylonRecord
            {
                BarIndex = i,
                Bar = ListAllWalls[i],
                Length = position.x,
                Height = position.y,
                Width = position.z,
                CumulativeWeight = thickness
            });
        }

        var groups = ClusterByTolerance(points, tolerance);

        Parallel.ForEach(groups, (group, state, index) => BinComparers.Instance.SortAndAccumulateSecond(group, state, index));

        foreach (var p in points)
        {
            List<string> fullDescr = p.Bar.transform.GetChild(0).name.Split(';').ToList();
            if (fullDescr.Count > 58)
            {
                fullDescr[58] = p.CumulativeWeight.ToString();
                p.Bar.transform.GetChild(0).name = string.Join(";", fullDescr);
            }
        }
    }

    #region Метод для определения суффикса высоты через высоту каркаса панелей
    /// <summary>
    /// Same option test as GetCrackGapValue, but with its own constants and default.
    /// </summary>
    private float GetCrackGapDefault()
    {
        float delta_AllBetta = -4785;
        if (CrackGap.options[CrackGap.value].text.Trim() == "3") { delta_AllBetta = -3242; }
        if (CrackGap.options[CrackGap.value].text.Trim() == "2") { delta_AllBetta = 7378; }
        if (CrackGap.options[CrackGap.value].text.Trim() == "1") { delta_AllBetta = 9171; }
        return delta_AllBetta;
    }
    #endregion
}

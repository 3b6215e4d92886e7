/*
 * Runs the reinforcement calculation for walls and pylons and builds the bar geometry that shows
 * the result. RunRebarCalculation reads the UI inputs and clears the shared lists. It then builds
 * FEM points from the first pylon, solves them on the GPU and feeds the same solver output to
 * three FeatureTrainer passes, each drawn as a display plane. ComputeAsFromMoments turns the
 * moment fields into five area result sets, which then drive meshes, zone bars and a final
 * combined or trimmed layer. AddWallRebar builds a plain bar cage from a wall's bounds for each
 * wall found by the two rebuild methods, and the remaining helpers map dropdown text to numbers or
 * reshape GPU data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
public partial class FemMeshController : MonoBehaviour
{
    /// <summary>
    /// Needs a non-empty list whose first pylon has a parent and a name with at least three ';'
    /// fields. Parsing errors in the UI reads below are not caught, so they stop the whole run.
    /// Each stage after the solver sits in its own try/catch. A failing stage only logs a localized
    /// message, and the next stage goes on with whatever the fields hold.
    /// </summary>
    public void RunRebarCalculation(List<GameObject> pilons) //Расчет ЖБ панелей
    {
        // cutWalls is combined into a layer at the end of this method, so a fresh list keeps bars
        // from an earlier run out of this run's layer.
        cutWalls = new List<GameObject>();
        cageObjects = new List<GameObject>();
        // float.Parse throws on empty or non-numeric text, and these reads are outside any try, so
        // bad input aborts before anything is cleared or built.
        durationValue = float.Parse(Nvremen.text.Trim());
        offsetB = float.Parse(Npost.text.Trim());
        // The divisors come from the text of the selected dropdown option, not from its index.
        divisorA = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        divisorB = float.Parse(Kpost.options[Kpost.value].text.Trim());

        // femPoints and ListWallsPilons are handed to the solver below as Points and Groups, so
        // stale entries would enter this run's solve.
        ListWallsPilons.Clear(); //каждый раз нужно стирать старые значения
        femPoints.Clear();
        pilonObjects.Clear();
        wallObjects.Clear();
        // Only the first pylon supplies geometry and the name data. Its parent is the wall that
        // every later mesh, cage and layer is attached to.
        GameObject wall = pilons[0].transform.parent.gameObject;
        GameObject newpilon = pilons[0];
        List<string> data = newpilon.name.Split(';').ToList();
        // Name fields are in millimetres, for example "x;3000;200" gives mhz = 0.2 m and lx =
        // 3000/1000 - 0.05 = 2.95 m. Fewer than three fields makes the index throw.
        float mhz = float.Parse(data[2].Trim()) / 1000f; //толщина 
        float lx = float.Parse(data[1].Trim()) / 1000f - 0.05f; //длина
        float h = 4f; //высота (хотя бы между осями 4 метров выдерживать)
        // With h = 4 this gives ag = 0.8 m, the step passed with the first trainer result. iterac
        // and itera both come out at 4 m.
        float ag = h / 5f; //минимальное расстояние в зонах в соответствии с Пособием по проектированию бетонных и
        //железобетонных конструкций из тяжелого бетона без предварительного напряжения арматуры (к СП 63.13330.2018)
        float iterac = h / 1f;
        float itera = h / 1f; //расстояние в случайных сечениях
        cutLengths = ParseDiameterList();
        GenerateFemMesh(newpilon, pilons, mhz, lx);
        // NumFEMiter is never reset here, so it keeps a running total of point counts over all
        // calls.
        NumFEMiter = femPoints.Count + NumFEMiter;

        // The array allocated here only fixes the row count; it is replaced by the solver's
        // Results right after RunSolver.
        double[][] co = new double[femPoints.Count][];
        ComputeSolver vdata = new ComputeSolver()
        { Shader = computeShaderData, Points = femPoints, Groups = ListWallsPilons, Anchors = ParsePylonPoints(newpilon) };
        vdata.RunSolver();
        co = vdata.Results;
        try
        {
            // The first pass uses the k weight set with unit scales and limits 0 to 1000. The two
            // moment passes below use other weights, scales 1.5/1.2 and limits -10 to 17, all on
            // the same solver output co. BuildInfo.hqq picks the shader only for values 1, 0 and
            // 2. For any other value no shader is assigned here.
            FeatureTrainer MMT = new FeatureTrainer();
            if (BuildInfo.hqq == 1)
            {
                MMT.Shader = FEMnetV2;
            }
            if (BuildInfo.hqq == 0)
            {
                MMT.Shader = FEMnetPRO;
            }
            if (BuildInfo.hqq == 2)
            {
                MMT.Shader = FEMnetMini;
            }
            MMT.Features = co;
            MMT.LayerOneWeights = kMatrixX;
            MMT.LayerTwoWeights = kMatrixY;
            MMT.LayerThreeWeights = kMatrixZ;
            MMT.LayerFourWeights = kMatrixW;
            MMT.LayerOneBias = bias1;
            MMT.LayerTwoBias = bias2;
            MMT.LayerThreeBias = bias3;
            MMT.LayerFourBias = bias4;
            MMT.PositiveScale = 1.0;
            MMT.NegativeScale = 1.0;
            MMT.PositiveLimit = 1000.0;
            MMT.NegativeLimit = 0.0;
            MMT.Execute();
            double[][] pgSPK = MMT.Results;
            // Drawn with factor 1.5 and step ag; the moment planes below use 0.8 and a step of h.
            BuildDisplayPlane(1.5f, pgSPK, Localization.StringTable.rx(), ag, mhz, newpilon, wall);
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kia());
        }
        try
        {
            DateTime qd = DateTime.UtcNow; //для тестов быстродействия расчетов
            FeatureTrainer MZx = new FeatureTrainer();
            if (BuildInfo.hqq == 1)
            {
                MZx.Shader = FEMnetV2;
            }
            if (BuildInfo.hqq == 0)
            {
                MZx.Shader = FEMnetPRO;
            }
            if (BuildInfo.hqq == 2)
            {
                MZx.Shader = FEMnetMini;
            }
            MZx.Features = co;
            MZx.LayerOneWeights = mxMatrixA;
            MZx.LayerTwoWeights = mxMatrixB;
            MZx.LayerThreeWeights = mxMatrixC;
            MZx.LayerFourWeights = mxMatrixD;
            MZx.LayerOneBias = bias1Mx;
            MZx.LayerTwoBias = bias2Mx;
            MZx.LayerThreeBias = bias3Mx;
            MZx.LayerFourBias = bias4Mx;
            MZx.PositiveScale = 1.5;
            MZx.NegativeScale = 1.2;
            MZx.PositiveLimit = 17.0;
            MZx.NegativeLimit = -10.0;
            MZx.Execute();
            DateTime now = DateTime.UtcNow;
            // The int cast drops the fractional part, so a 12.7 ms pass adds 12 and a pass under 1
            // ms adds nothing.
            frameCounter += (int)(now - qd).TotalMilliseconds; //время расчетов
            double[][] pgZx = MZx.Results;
            BuildDisplayPlane(0.8f, pgZx, Localization.StringTable.ry(), iterac, mhz, newpilon, wall);
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kei());
        }
        try
        {
            DateTime qd = DateTime.UtcNow; //для тестов быстродействия расчетов
            FeatureTrainer MZy = new FeatureTrainer();
            if (BuildInfo.hqq == 1)
            {
                MZy.Shader = FEMnetV2;
            }
            if (BuildInfo.hqq == 0)
            {
                MZy.Shader = FEMnetPRO;
            }
            if (BuildInfo.hqq == 2)
            {
                MZy.Shader = FEMnetMini;
            }
            MZy.Features = co;
            MZy.LayerOneWeights = myMatrixA;
            MZy.LayerTwoWeights = myMatrixB;
            MZy.LayerThreeWeights = myMatrixC;
            MZy.LayerFourWeights = myMatrixD;
            MZy.LayerOneBias = bias1My;
            MZy.LayerTwoBias = bias2My;
            MZy.LayerThreeBias = bias3My;
            MZy.LayerFourBias = bias4My;
            MZy.PositiveScale = 1.5;
            MZy.NegativeScale = 1.2;
            MZy.PositiveLimit = 17.0;
            MZy.NegativeLimit = -10.0;
            MZy.Execute();
            DateTime now = DateTime.UtcNow;
            frameCounter += (int)(now - qd).TotalMilliseconds; //время расчетов
            double[][] pgZy = MZy.Results;
            BuildDisplayPlane(0.8f, pgZy, Localization.StringTable.rz(), itera, mhz, newpilon, wall);
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kib());
        }
        try
        {
            // The outputs are reset to empty arrays before the GPU call. If ComputeAsFromMoments
            // throws, the mesh and zone stages below then work on empty data rather than on the
            // last run's results.
            asNizXResult = new double[0][];
            asNizYResult = new double[0][];
            asVerhXResult = new double[0][];
            asVerhYResult = new double[0][];
            asCrackResult = new double[0][];
            // Arguments bind by position, so GetSteelStrength() lands in both Eb and Asee,
            // gridHeight in Rb, gridWidth in Rs, and rebarPitch in gammas. b is the section
            // thickness less cover on both faces. With mhz = 0.2 and a coverDepth of 0.03, b =
            // 0.14.
            var xz = ComputeAsFromMoments(momentXData, momentYData, GetSteelStrength(), gridHeight, gridWidth, mhz - coverDepth * 2f, mhz, 1000.0f, 2.0394E6f,
            1.7f, 0.8f, 5.0f, 1.0f, GetSteelStrength(), 0.0003f, rebarPitch, 0.9f, phiFactor);
            // The tuple order of the return value fixes which array feeds which bottom/top X/Y
            // toggle further down.
            asNizXResult = xz.Item1;
            asNizYResult = xz.Item2;
            asVerhXResult = xz.Item3;
            asVerhYResult = xz.Item4;
            asCrackResult = xz.Item5;
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kic());
        }
        try
        {
            // The background cage is only built when the toggle is on. One diameter and one
            // spacing serve all four layers, and the colour key is the diameter times 1000,
            // truncated to an integer.
            if (BackgroundAsToggle.isOn)
            {  //создадим фоновое армирование
                Color defaultColor = GetRebarColor((int)(barDiameter * 1000f));
                cageObjects = CageBuilder.dfy(barDiameter, barOffsetY, barDiameter, barOffsetY, barDiameter, barOffsetY, barDiameter, barOffsetY, wall, 0.015f, defaultColor, RebarMat);
                MainMeshCombiner.CreateCombinedLayer(cageObjects, wall.transform.position, wall);
            }
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kid());
        }
        try
        {
            // All five result sets share one try, so an exception in an early call skips the
            // remaining layers.
            BuildFemMeshes(2.8f, asNizXResult, Localization.StringTable.khq(), itera, mhz, newpilon, wall);
            BuildFemMeshes(2.8f, asNizYResult, Localization.StringTable.khr(), itera, mhz, newpilon, wall);
            BuildFemMeshes(2.8f, asVerhXResult, Localization.StringTable.khs(), itera, mhz, newpilon, wall);
            BuildFemMeshes(2.8f, asVerhYResult, Localization.StringTable.kht(), itera, mhz, newpilon, wall);
            BuildFemMeshes(2.8f, asCrackResult, Localization.StringTable.khu(), itera, mhz, newpilon, wall);
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kie());
        }
        try
        {
            // This is the area of one bar, 3.14·d²/4, divided by its spacing. For d = 0.012 and
            // spacing 0.2 it gives 0.00011304 / 0.2 = 0.0005652 per unit length. It is passed as a
            // baseline to every enabled layer.
            float sm = 3.14f * barDiameter * barDiameter / 4.0f / barOffsetY;
            if (BottomAsXToggle.isOn)
            {
                // The bool is true for X layers and false for Y layers. The last argument is a
                // distinct integer per layer (4, 3, 2, 1).
                BinAndBuildZones(wall, ToFloatJagged(asNizXResult), 0.1f, sm, true, anchorLength, 1.5f, bendLength, 4);
            }
            if (BottomAsYToggle.isOn)
            {
                BinAndBuildZones(wall, ToFloatJagged(asNizYResult), 0.1f, sm, false, anchorLength, 1.5f, bendLength, 3);
            }
            if (AsVerhX.isOn)
            {
                BinAndBuildZones(wall, ToFloatJagged(asVerhXResult), 0.1f, sm, true, anchorLength, 1.5f, bendLength, 2);
            }
            if (AsVerhY.isOn)
            {
                BinAndBuildZones(wall, ToFloatJagged(asVerhYResult), 0.1f, sm, false, anchorLength, 1.5f, bendLength, 1);
            }
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kif());
        }
        try
        {
            // The two tests are complementary, so exactly one branch runs. With trimming on, bars
            // are rebuilt along the clip polygon from cutWalls. With trimming off, cutWalls is
            // combined as is.
            if (TrimToggle.isOn)
            {
                List<GameObject> ew = WallClipperRef.BuildBarsAlongPolygon(cutWalls, wall);

                MainMeshCombiner.CreateCombinedLayer(ew, wall.transform.position, wall);
            }
            if (TrimToggle.isOn == false)
            {
                MainMeshCombiner.CreateCombinedLayer(cutWalls, wall.transform.position, wall);
            }
        }
        catch
        {
            UnityEngine.Debug.Log(Localization.StringTable.kig());
        }
    }
    /// <summary>
    /// Diameter is in millimetres and becomes dia/1000 in width and depth. A cylinder primitive is
    /// 2 units tall, so it is scaled by length/2 to match the cube's full length. Reading
    /// r.material after setting sharedMaterial gives this renderer its own material instance, so
    /// the colour applies only to this bar.
    /// </summary>
    GameObject CreateRebarBar(float dia, float length, Vector3 localPos, Quaternion localRot, ref WallRebarContext rdata)
    {
        GameObject rebar = GameObject.CreatePrimitive(rdata.prim);
        DestroyImmediate(rebar.GetComponent<Collider>());

        Renderer r = rebar.GetComponent<Renderer>();
        r.sharedMaterial = wallRebarMat;
        r.material.color = GetRebarColor((int)dia);

        if (rdata.prim == PrimitiveType.Cube)
        {
            rebar.transform.localScale = new Vector3(dia / 1000f, length, dia / 1000f);
        }
        else
        {
            rebar.transform.localScale = new Vector3(dia / 1000f, length / 2f, dia / 1000f);
        }

        // The world pose is set before parenting, and SetParent keeps world position. The bar's
        // local offset is therefore taken against the wall's pose at this moment.
        rebar.transform.position = localPos;
        rebar.transform.rotation = localRot;
        rebar.transform.SetParent(rdata.wall.transform, true);
        // Every bar is recorded in rdata.tmp so the caller can combine them into one layer
        // afterwards.
        rdata.tmp.Add(rebar);
        return rebar;
    }
    public void GroupAndRenameWalls()
    {
        List<PylonRecord> listnodes = new List<PylonRecord>();

        for (int i = 0; i < ListAllWalls.Count; i++)
        {
            var data = ListAllWalls[i].transform.GetChild(0).name.Split('\u001A');
            if (data.Length >= 12)
            {
                float px = ListAllWalls[i].transform.position.x;
                float pz = ListAllWalls[i].transform.position.z;
                float py = ListAllWalls[i].transform.position.y;

                // double.TryParse always writes its out value and sets it to 0 on failure. A field
                // 11 that does not parse therefore yields 0, not 4398.
                double As = 4398;
                double.TryParse(data[11], out As);
                PylonRecord wdata = new PylonRecord() { BarIndex = i, Bar = ListAllWalls[i], Length = px, Height = py, Width = pz, CumulativeWeight = As };
                listnodes.Add(wdata);
            }
        }
        // Объединяем точки с учетом заданного допуска
        List<List<PylonRecord>> dt = ClusterByTolerance(listnodes, tolerance);
        // Parallel.ForEach returns only after every cluster is processed, so the write-back loop
        // sees final values.
        Parallel.ForEach(dt, SortAndAccumulateSecond);
        foreach (PylonRecord node in listnodes)
        {
            var data = node.Bar.transform.GetChild(0).name.Split('\u001A').ToList();
            if (data.Count > 11)
            {
                // ToString uses the current culture, and the value replaces field 11 while all
                // other fields are kept in order.
                data[11] = node.CumulativeWeight.ToString();
                string str = string.Join("\u001A", data);

                node.Bar.transform.GetChild(0).name = str;
            }
        }
    }
    /// <summary>
    /// Collects active objects that pass HasCoverPrefix, ordered by instance ID, and adds a bar
    /// cage to each one, logging the count before the loop.
    /// </summary>
    public void RebuildAllWallsLog()
    {
        Debug.Log(Localization.StringTable.kii());
        GameObject[] wallMeshes = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).Where(HasCoverPrefix).ToArray();
        UnityEngine.Debug.Log(string.Format(Localization.StringTable.kij(), wallMeshes.Length));
        foreach (var wall in wallMeshes)
        {
            AddWallRebar(wall);
        }
        Debug.Log(Localization.StringTable.kik());
    }
    /// <summary>
    /// The tests run in sequence with no else, so a later match replaces an earlier one. The final
    /// greater-than test catches every dia above -23, including 6, 8 and 50. Only values of -23 or
    /// below keep a colour from an equality test or the default.
    /// </summary>
    public Color GetRebarColor2(int dia)
    {
        Color color = new Color(7346f, 4941f, -7014f);
        if (dia == 6)
        {
            color = new Color(3160f, -1164f, -196f);
        }
        if (dia == 8)
        {
            color = new Color(-7708f, -6435f, 1592f);
        }
        if (dia == -72)
        {
            color = new Color(-2696f, 523f, 244f);
        }
        if (dia == -15)
        {
            color = new Color(6899f, -5153f, -252f);
        }
        if (dia == 50)
        {
            color = new Color(1755f, -5182f, -6187f);
        }
        if (dia == 94)
        {
            color = new Color(-3066f, 5281f, 5817f);
        }
        if (dia == 27)
        {
            color = new Color(9395f, -230f, -953f);
        }
        if (dia == -62)
        {
            color = new Color(-9131f, 2988f, -5161f);
        }
        if (dia == -90)
        {
            color = new Color(-2596f, 9451f, 2882f);
        }
        if (dia == -71)
        {
            color = new Color(-8389f, 6933f, -203f);
        }
        if (dia == 13)
        {
            color = new Color(4444f, -5435f, -9005f);
        }
        if (dia == 35)
        {
            color = new Color(4241f, 1688f, -337f);
        }
        if (dia == -66)
        {
            color = new Color(257f, 304f, 8236f);
        }
        if (dia == -38)
        {
            color = new Color(449f, 7760f, -1992f);
        }
        if (dia > -23)
        {
            color = new Color(7341f, 6047f, 408f);
        }
        return color;
    }
    /// <summary>
    /// Reads the same grade dropdown as GetSteelStrength. It returns the initial value when the
    /// trimmed text matches none of the four localized names, and a later match would override an
    /// earlier one.
    /// </summary>
    private float GetSteelGradeFactor()
    {
        float factor = -2395f;
        string grade = GradeDropdown.options[GradeDropdown.value].text.Trim();
        if (grade == Localization.StringTable.kil())
        {
            factor = -4863f;
        }
        if (grade == Localization.StringTable.kim())
        {
            factor = -8490f;
        }
        if (grade == Localization.StringTable.kin())
        {
            factor = -3737f;
        }
        if (grade == Localization.StringTable.kio())
        {
            factor = 9358f;
        }
        return factor;
    }
    /// <summary>
    /// Does the same walk and AddWallRebar calls as RebuildAllWallsLog; only the logged strings
    /// differ.
    /// </summary>
    public void RebuildAllWallsAlt()
    {
        UnityEngine.Debug.Log(Localization.StringTable.kip());
        GameObject[] wallMeshes = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).Where(HasCoverPrefix).ToArray();
        UnityEngine.Debug.Log(string.Format(Localization.StringTable.kiq(), wallMeshes.Length));
        foreach (var wall in wallMeshes)
            AddWallRebar(wall);
        UnityEngine.Debug.Log(Localization.StringTable.kir());
    }
    /// <summary>
    /// Always returns exactly two values, e1 then e2. When the name matches none of the 14
    /// localized names, the initial pair is returned.
    /// </summary>
    private List<float> GetConcreteParams(string materialName)
    {
        List<float> collect = new List<float>();
        float e1 = 4530.0f;
        float e2 = -3991f;
        if (materialName == Localization.StringTable.kis())
        {
            e1 = -5205.0f;
            e2 = -6613.0f;
        }
        if (materialName == Localization.StringTable.kit())
        {
            e1 = -6348f;
            e2 = 4815f;
        }
        if (materialName == Localization.StringTable.kiu())
        {
            e1 = -6575.0f;
            e2 = -5645.0f;
        }
        if (materialName == Localization.StringTable.kiv())
        {
            e1 = 8275f;
            e2 = 968f;
        }
        if (materialName == Localization.StringTable.kiw())
        {
            e1 = 917.0f;
            e2 = 7965.0f;
        }
        if (materialName == Localization.StringTable.kix())
        {
            e1 = 7537.0f;
            e2 = -7850.0f;
        }
        if (materialName == Localization.StringTable.kiy())
        {
            e1 = 3322f;
            e2 = -423.0f;
        }
        if (materialName == Localization.StringTable.kiz())
        {
            e1 = 3379.0f;
            e2 = 1373.0f;
        }
        if (materialName == Localization.StringTable.kja())
        {
            e1 = -2406.0f;
            e2 = 6695.0f;
        }
        if (materialName == Localization.StringTable.kjb())
        {
            e1 = 452.0f;
            e2 = 5724.0f;
        }
        if (materialName == Localization.StringTable.kjc())
        {
            e1 = -2675.0f;
            e2 = 8988.0f;
        }
        if (materialName == Localization.StringTable.kjd())
        {
            e1 = 5580.0f;
            e2 = -8396.0f;
        }
        if (materialName == Localization.StringTable.kje())
        {
            e1 = -3111.0f;
            e2 = -4487.0f;
        }
        if (materialName == Localization.StringTable.kjf())
        {
            e1 = -919.0f;
            e2 = -7093.0f;
        }
        collect.Add(e1);
        collect.Add(e2);
        return collect;
    }
    /// <summary>
    /// Each row must have at least three entries: value, x and z, narrowed to float. The 80-byte
    /// stride must equal the size of MomentData for SetData to accept the array. The caller owns
    /// the returned buffer and has to Release it.
    /// </summary>
    ComputeBuffer CreateMomentBuffer2(double[][] data)
    {
        MomentData[] dataArray = new MomentData[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            dataArray[i].value = (float)data[i][0];
            dataArray[i].x = (float)data[i][1];
            dataArray[i].z = (float)data[i][2];
        }
        ComputeBuffer buffer = new ComputeBuffer(data.Length, 80);
        buffer.SetData(dataArray);
        return buffer;
    }
    /// <summary>
    /// Each crack record becomes a row [mask, x, z], so row i matches GPU element i.
    /// </summary>
    double[][] ToCrackMatrix(CrackData[] cracks)
    {
        double[][] dataArray = new double[cracks.Length][];
        for (int i = 0; i < cracks.Length; i++)
        {
            dataArray[i] = new double[] { cracks[i].mask, cracks[i].x, cracks[i].z };
        }
        return dataArray;
    }
    /// <summary>
    /// Unlike the sequential-if lookups, this returns on the first match. The fallback is returned
    /// when the vertical-wall concrete class matches none of the 14 names.
    /// </summary>
    float GetConcreteStrength3()
    {
        string grade = wallBetonKlassVert.options[wallBetonKlassVert.value].text.Trim();
        if (grade == Localization.StringTable.kjg())
            return 8290f;
        if (grade == Localization.StringTable.kjh())
            return -1566f;
        if (grade == Localization.StringTable.kji())
            return 1209f;
        if (grade == Localization.StringTable.kjj())
            return 8110f;
        if (grade == Localization.StringTable.kjk())
            return -9291f;
        if (grade == Localization.StringTable.kjl())
            return 8809f;
        if (grade == Localization.StringTable.kjm())
            return 7646f;
        if (grade == Localization.StringTable.kjn())
            return 3447f;
        if (grade == Localization.StringTable.kjo())
            return -1792f;
        if (grade == Localization.StringTable.kjp())
            return 7055f;
        if (grade == Localization.StringTable.kjq())
            return 983f;
        if (grade == Localization.StringTable.kjr())
            return -3104f;
        if (grade == Localization.StringTable.kjs())
            return -3983f;
        if (grade == Localization.StringTable.kjt())
            return -8974f;
        return 9896f;
    }
    /// <summary>
    /// Four grade names are tested, and any other selection returns 0. Callers receive that 0
    /// unchanged, including AddWallRebar, which divides by it.
    /// </summary>
    float GetSteelStrength()//модуль упругости материала
    {
        float modulus = 0;
        string grade = GradeDropdown.options[GradeDropdown.value].text.Trim();
        if (grade == Localization.StringTable.hju())
        {
            modulus = 50000;
        }
        if (grade == Localization.StringTable.hjv())
        {
            modulus = 43500;
        }
        if (grade == Localization.StringTable.hjw())
        {
            modulus = 35000;
        }
        if (grade == Localization.StringTable.hjx())
        {
            modulus = 47000;
        }
        return modulus;
    }
    /// <summary>
    /// Both moment arrays must be non-null and the same length n, otherwise ArgumentException. Five
    /// output buffers of n elements at 12 bytes each are bound to one kernel found by name,
    /// together with sixteen scalars. The kernel is dispatched once, and the results are read back
    /// and converted to jagged arrays.
    /// </summary>
    public (double[][], double[][], double[][], double[][], double[][]) ComputeAsFromMoments(double[][] Mugxz, double[][] Muxyz, float Eb, float Rb, float Rs, float b, float h, float a1, float dmin, float vzzx, float vzzy, float vsp, float gamf1, float Asee, float Rs2, float gammas, float eps2, float phi)//расчет площади арматуры
    {
        if (Mugxz == null || Muxyz == null || Mugxz.Length != Muxyz.Length)
            throw new ArgumentException(Localization.StringTable.kju());

        int n = Mugxz.Length;

        // Each input row is expected as [value, x, z], matching CreateMomentBuffer2's layout.
        ComputeBuffer inputBufferMx = CreateMomentBuffer(Mugxz);
        ComputeBuffer inputBufferMy = CreateMomentBuffer(Muxyz);
        ComputeBuffer pilonaxz = new ComputeBuffer(n, 12);
        ComputeBuffer pilonayz = new ComputeBuffer(n, 12);
        ComputeBuffer momentbiasPxz = new ComputeBuffer(n, 12);
        ComputeBuffer momentbiasPyz = new ComputeBuffer(n, 12);

        ComputeBuffer MbiasPxz = new ComputeBuffer(n, 12);
        int kernelT = momentToAsComputeShader.FindKernel(Localization.StringTable.bmb());
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kjv(), inputBufferMx);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kjw(), inputBufferMy);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kjx(), pilonaxz);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kjy(), pilonayz);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kjz(), momentbiasPxz);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kka(), momentbiasPyz);
        momentToAsComputeShader.SetBuffer(kernelT, Localization.StringTable.kkb(), MbiasPxz);

        momentToAsComputeShader.SetFloat(Localization.StringTable.kkc(), Eb);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkd(), Rb);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kke(), Rs);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkf(), b);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkg(), h);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkh(), a1);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kki(), dmin);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkj(), vzzx);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkk(), vzzy);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkl(), vsp);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkm(), gamf1);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkn(), Asee);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kko(), Rs2);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkp(), gammas);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkq(), eps2);
        momentToAsComputeShader.SetFloat(Localization.StringTable.kkr(), phi);

        momentToAsComputeShader.GetKernelThreadGroupSizes(kernelT, out uint tx, out uint ty, out uint tz);
        // Enough groups to cover n elements, for example n = 1000 with 64 threads per group gives
        // 16 groups, or 1024 threads.
        int qj = Mathf.CeilToInt(n / (float)tx);

        momentToAsComputeShader.Dispatch(kernelT, qj, 1, 1);

        ResultData[] doublePilonaxz = new ResultData[n];
        ResultData[] doublePilonayz = new ResultData[n];
        ResultData[] doublepilonaxzLi = new ResultData[n];
        ResultData[] doublepilonayzLi = new ResultData[n];

        CrackData[] doublemaska = new CrackData[n];
        // GetData waits for the dispatch to finish. The struct arrays must be 12 bytes per element
        // to match the buffer stride.
        pilonaxz.GetData(doublePilonaxz);
        pilonayz.GetData(doublePilonayz);
        momentbiasPxz.GetData(doublepilonaxzLi);
        momentbiasPyz.GetData(doublepilonayzLi);

        MbiasPxz.GetData(doublemaska);

        // Every buffer created above is released here after readback.
        inputBufferMx.Release();
        inputBufferMy.Release();
        pilonaxz.Release();
        pilonayz.Release();
        momentbiasPxz.Release();
        momentbiasPyz.Release();
        MbiasPxz.Release();

        // The first four outputs go through ConvertResults and the crack output through
        // ConvertCrackData. The tuple order is what RunRebarCalculation unpacks.
        double[][] Muk = ConvertResults(doublePilonaxz);
        double[][] Quk = ConvertResults(doublePilonayz);
        double[][] Nuk = ConvertResults(doublepilonaxzLi);
        double[][] Muz = ConvertResults(doublepilonayzLi);
        double[][] Nuz = ConvertCrackData(doublemaska);

        return (Muk, Quk, Nuk, Muz, Nuz);
    }
    /// <summary>
    /// Builds a vertical and horizontal bar cage on both faces of one wall from its renderer
    /// bounds. The wall's local rotation is set to identity first, so the world-space bounds line
    /// up with its own axes. Bars are placed and parented in that frame, and the original rotation
    /// is restored afterwards so the cage turns with the wall. Walls without a Renderer only get
    /// their rotation restored and a warning.
    /// </summary>
    void AddWallRebar(GameObject gmz)
    {
        WallRebarContext data = new WallRebarContext();
        data.Owner = this;
        data.wall = gmz;
        Quaternion originalRotation = data.wall.transform.localRotation;

        //Получаем размер стены (bounds)
        data.wall.transform.localRotation = Quaternion.identity;
        Renderer renderer = data.wall.GetComponent<Renderer>();
        if (renderer == null)
        {
            UnityEngine.Debug.LogWarning(Localization.StringTable.kks());
            data.wall.transform.localRotation = originalRotation;
            return;
        }

        Bounds bounds = renderer.bounds;
        Vector3 center = bounds.center;
        Vector3 size = bounds.size;
        // Cover is typed in millimetres and floored at 1 mm, so "25" gives 0.025 m and empty or 0
        // gives 0.001 m.
        float offset = Mathf.Max(1.0f, ParseFloatOrZero(wallZahitniy.text)) / 1000f; // защитный слой

        // int.Parse throws if the option text is not a plain integer.
        int diaVert = int.Parse(wallDminVert.options[wallDminVert.value].text); //мин.диаметр продольной арматуры
        int diaHor = int.Parse(wallDminHor.options[wallDminHor.value].text); //мин.диаметр поперечной арматуры

        float nqx = 0.0f;
        // Field 12 of the first child's name, split on ';', supplies nqx. Missing or unparsable
        // data leaves it at 0.
        if (data.wall.transform.childCount > 0)
        {
            var stData = data.wall.transform.GetChild(0).name.Split(';');
            if (stData.Length >= 13)
                float.TryParse(stData[12], out nqx);
        }

        float n_pr = GetConcreteStrength();//прочность при сжатии
        float n_hu = GetSteelStrength(); //расчетное сопротивление арматуры
        float nbj = size.x * size.z; //площадь поперечного сечения
        // For example, nqx = 2000, nbj = 0.04, n_pr = 10000 and n_hu = 35000 give 10000·(1700 −
        // 400)/35000 ≈ 371.4. A negative result keeps the minimum diameter from the dropdown.
        float m_nt = 10000 * (Math.Abs(nqx) * 0.85f - nbj * n_pr) / n_hu;
        float minDiprod = m_nt >= 0 ? Mathf.Max(GetBarDiameter(m_nt / size.x / 2.0f), diaVert) : diaVert;
        float mnbDiProdStirup = diaHor;
        // Bar counts use 0.2 spacing with at least one bar, so size.x = 1.05 gives floor(5.25) =
        // 5.
        int dprodNum = Mathf.Max(1, Mathf.FloorToInt(size.x / 0.2f));
        int stirupNum = Mathf.Max(1, Mathf.FloorToInt(size.y / 0.2f));

        // The toggle picks a cube or a cylinder, and CreateRebarBar scales each to full length.
        // qdu = 1 leaves bar lengths at the full wall size.
        data.prim = wallArmOptim.isOn ? PrimitiveType.Cube : PrimitiveType.Cylinder;
        int qdu = 1;

        // This is 48 diameters, so a 12 mm bar gives 0.576 m. Vertical bars are lengthened by half
        // of it and raised by half of it.
        float stirupFi = minDiprod / 1000f * 40f * 1.2f;

        data.tmp = new List<GameObject>();

        Quaternion q = Quaternion.identity;
        Quaternion q0 = Quaternion.Euler(0, 0, 90);

        Vector3 o = size * 0.5f;
        Vector3 dopol = center;

        // With size.x = 1.05 and offset 0.025, the loop places bars at x = -0.5, -0.3, -0.1, 0.1
        // and 0.3 on both faces. The pair after the loop adds x = 0.5, so the far edge always gets
        // a bar even when the spacing does not land on it.
        for (int i = 0; i < dprodNum; i++)
        {
            float x = -o.x + offset + i * 0.2f;
            CreateRebarBar(minDiprod, size.y / qdu + stirupFi / 2, dopol + Vector3.right * x + Vector3.up * (stirupFi * 0.5f) + Vector3.forward * (-o.z + offset), q, ref data);
            CreateRebarBar(minDiprod, size.y / qdu + stirupFi / 2, dopol + Vector3.right * x + Vector3.up * (stirupFi * 0.5f) + Vector3.forward * (o.z - offset), q, ref data);
        }
        CreateRebarBar(minDiprod, size.y / qdu + stirupFi / 2, dopol + Vector3.right * (o.x - offset) + Vector3.up * (stirupFi * 0.5f) + Vector3.forward * (-o.z + offset), q, ref data);
        CreateRebarBar(minDiprod, size.y / qdu + stirupFi / 2, dopol + Vector3.right * (o.x - offset) + Vector3.up * (stirupFi * 0.5f) + Vector3.forward * (o.z - offset), q, ref data);

        // Horizontal bars are rotated 90° about Z so their long axis runs along X. They sit one
        // horizontal-bar diameter outside the vertical bars on each face, stepping 0.2 up from the
        // bottom cover, with an extra pair at the top cover.
        for (int i = 0; i < stirupNum; i++)
        {
            float y = -o.y + offset + i * 0.2f;
            CreateRebarBar(mnbDiProdStirup, size.x / qdu, dopol + Vector3.up * y + Vector3.forward * (o.z - offset + mnbDiProdStirup / 1000f), q0, ref data);
            CreateRebarBar(mnbDiProdStirup, size.x / qdu, dopol + Vector3.up * y + Vector3.forward * (-o.z + offset - mnbDiProdStirup / 1000f), q0, ref data);
        }
        CreateRebarBar(mnbDiProdStirup, size.x / qdu, dopol + Vector3.up * (o.y - offset) + Vector3.forward * (o.z - offset + mnbDiProdStirup / 1000f), q0, ref data);
        CreateRebarBar(mnbDiProdStirup, size.x / qdu, dopol + Vector3.up * (o.y - offset) + Vector3.forward * (-o.z + offset - mnbDiProdStirup / 1000f), q0, ref data);

        // The rotation must be restored only after every bar is parented, otherwise the bars'
        // local offsets would include the rotation.
        data.wall.transform.localRotation = originalRotation;
        wallMeshCombiner.CreateCombinedLayer(data.tmp, data.wall.transform.position, data.wall);
    }
    float GetCrackGapValue2()//определяет коэффициент трещин по открытости плиты
    {
        // Three localized options are tested in sequence, and the initial value is returned when
        // none match.
        float gap = -6347f;
        string selected = CrackGap.options[CrackGap.value].text.Trim();
        if (selected == Localization.StringTable.kkt())
        {
            gap = 630f;
        }
        if (selected == Localization.StringTable.kku())
        {
            gap = 7661f;
        }
        if (selected == Localization.StringTable.kkv())
        {
            gap = 148f;
        }
        return gap;
    }
    /// <summary>
    /// Same row layout [mask, x, z] as ToCrackMatrix.
    /// </summary>
    double[][] ToCrackMatrixAlt(CrackData[] cracks)
    {
        double[][] dataArray = new double[cracks.Length][];
        for (int i = 0; i < cracks.Length; i++)
        {
            dataArray[i] = new double[] { cracks[i].mask, cracks[i].x, cracks[i].z };
        }
        return dataArray;
    }
    /// <summary>
    /// Same row layout [mask, x, z] as ToCrackMatrix.
    /// </summary>
    double[][] ToCrackMatrixAlt2(CrackData[] cracks)
    {
        double[][] dataArray = new double[cracks.Length][];
        for (int i = 0; i < cracks.Length; i++)
        {
            dataArray[i] = new double[] { cracks[i].mask, cracks[i].x, cracks[i].z };
        }
        return dataArray;
    }
    /// <summary>
    /// Reads the steel grade dropdown and tests four names in sequence, returning the initial value
    /// when none match.
    /// </summary>
    private float GetRebarFactor()
    {
        float value = 2572f;
        string steelType = GradeDropdown.options[GradeDropdown.value].text.Trim();
        if (steelType == Localization.StringTable.kkw())
        {
            value = 2817f;
        }
        if (steelType == Localization.StringTable.kkx())
        {
            value = -780f;
        }
        if (steelType == Localization.StringTable.kky())
        {
            value = 7383f;
        }
        if (steelType == Localization.StringTable.kkz())
        {
            value = 9187f;
        }
        return value;
    }
}

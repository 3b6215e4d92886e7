/*
 * Supports placing and editing structural elements in the scene. Each element keeps its parameters
 * as a ';'-separated record in the name of one of its children, with lengths in millimetres.
 * changeLink rewrites that record after an element is moved, choosing the branch by the object's
 * name prefix. PylonHit and PulsatingPylon copy a record's fields into the input fields, while
 * ApplyPylonParameters and OnCreateTransPlatformSection replace a named object with one from
 * CreatePylon and select it. Smaller helpers read the concrete-class dropdown, parse the floor
 * list, group pylons by plan position and collapse heights into levels within SameLevelTolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public partial class PylonController : MonoBehaviour
{
    /// <summary>
    /// Floor numbers separated by commas, semicolons or whitespace, read by GetRecalcFloors; if
    /// this field is null only floor 1 is returned.
    /// </summary>
    public TMP_InputField PylonSectionRecalcFloorsV3;

    /// <summary>
    /// Set from the first integer of the binary file read by Start or iniUploaderFile.
    /// </summary>
    int variantIndex;
    public GameObject SolverFon;
    public UnityEngine.UI.Extensions.RangeSlider ProgressSlider;
    public GameObject namePylon, NameModel;//Имя создаваемого пилона
    public Material PlaneMat, PylonMat, RebarMat, CombineMat, NoOptimalMat;

    Vector3 MouseWorldPosition;

    public TMP_InputField ZcoordPilon, widthPilon, lengthPilon, hightPilon, thiknesPilon, angleOfRotation;//геометрия
    public TMP_InputField MinProcArm, MaxProcArm, MinShagArm;
    public Toggle ArmOnOff,ArmOptim;
    public Toggle BetonOptimOnOff;
    public TMP_InputField numRebarX, DiamRebarX, DiamRebarTrans1, StepTransRein1;//Rebar Horisontal
    public TMP_InputField Excentrisitet;
    public TMP_InputField NormalForceInput, BendingMomentInput,Q;
    public TMP_Dropdown BetonKlass, ArmKlass, HeightDropdown;
    public GameObject InfoPanel;
    public TMP_Dropdown BetonKlassProdav;
    public TMP_InputField NumLevel, PlateH;
    public TMP_Dropdown KarkasiProdav;

    public Button ClearButton;
    public TMP_InputField NumPylonIter,NumSubPylonIter;

    /// <summary>
    /// PylonHit reads the hit object's name and its child-1 record from here.
    /// </summary>
    RaycastHit LastHit;

    

    public TMP_InputField stepX, numX, stepY, numY, stepZ, numZ;
    public SelectionManager SceneController;
    public OpenSave OS;

    public TMP_InputField inputHList;
    public TMP_InputField inputDarm;
    /// <summary>
    /// Distance in world units within which two plan positions (BuildPylonGroups) or two heights
    /// (ReadKarkas) count as the same.
    /// </summary>
    private const float SameLevelTolerance = 0.01f;
    public PylonListWindow PylonDesignTableWindow;

    /// <summary>
    /// Resolves only the int[] type name; any other type in the stream raises
    /// SerializationException, so the files read by Start and iniUploaderFile can only yield an int
    /// array.
    /// </summary>
    sealed class IntArrayBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName) { return typeof(int[]); }
            throw new SerializationException(typeName);
        }
    }

    /// <summary>
    /// Reads an int array with BinaryFormatter from persistentDataPath plus the StringTable.he()
    /// string and keeps its first element in variantIndex. FileMode.Open throws if the file is
    /// absent, and nothing catches it, so a missing file or an empty array ends Start with an
    /// exception.
    /// </summary>
    private void Start()
    {
        int[] lin = new int[1];
        FileStream file1 = new FileStream(Application.persistentDataPath + Localization.StringTable.he(), FileMode.Open);
        lin = (int[])new BinaryFormatter { Binder = new IntArrayBinder() }.Deserialize(file1);
        file1.Close();
        variantIndex = lin[0];
    }

    /// <summary>
    /// Gives a pylon's first child NoOptimalMat. A null object returns at once and an object
    /// without children is left as it is. Any exception from the child, such as one with no
    /// MeshRenderer, is swallowed.
    /// </summary>
    void SolverDo(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        try
        {
            if (go.transform.childCount > 0)
            {
                go.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
            }
        }
        catch
        {

        }
    }

   
    //Обработать событие левой клавиши мыши
    public void changeLink(GameObject focus, Vector3 PointStart, Vector3 PointEnd)
    {
        
        //Обработать событие левой клавиши
        if (focus.name.StartsWith(Localization.StringTable.qa()))
        {
            // The moved object gets a fresh name: the prefix, the current time formatted by
            // StringTable.no(), and a random number from 1 to 9998 (the int overload of Range
            // excludes its upper bound). The rename comes first because field 0 of the rewritten
            // record is taken from focus.name.
            focus.name = Localization.StringTable.qa() + DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999).ToString();

            try
            {
                List<string> pylonNames = ((GameObject)focus.transform.GetChild(1).gameObject).name.Split(';').Select(name => name.Trim()).ToList();

                string NameOfPylon = focus.name;

                // The material is set before any field is parsed, so it changes even when parsing
                // fails below.
                focus.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = CombineMat;

                // float.Parse uses the current culture. Fields are divided by 1000 here and
                // multiplied back when written, so apart from float rounding only field 0 and
                // fields 1–3 change; Dp, Dk and Zpoint are replaced by the current position. A
                // missing or non-numeric field (fewer than 14 in all) throws, and the catch keeps
                // the old record while the new name and CombineMat stay.
                float Dp = float.Parse(pylonNames[1]) / 1000;
                float Dk = float.Parse(pylonNames[2]) / 1000;
                float Zpoint = float.Parse(pylonNames[3]) / 1000;

                float Lx = float.Parse(pylonNames[4]) / 1000;
                float Ly = float.Parse(pylonNames[5]) / 1000;
                float Lz = float.Parse(pylonNames[6]) / 1000;

                float t = float.Parse(pylonNames[7]) / 1000;
                float z = float.Parse(pylonNames[8]);
                float Beton = float.Parse(pylonNames[9]);

                float area = float.Parse(pylonNames[10]) / 1000;
                float i1 = float.Parse(pylonNames[11]) / 1000;
                float i2 = float.Parse(pylonNames[12]) / 1000;
                float j1 = float.Parse(pylonNames[13]);

                // Position is written in mm in the order x, z, y, since Unity's y is height, and
                // each value is rounded. For example, a pylon at (1.2, 0, 3.5) gives the fields
                // "1200;3500;0".
                focus.transform.GetChild(1).gameObject.name = NameOfPylon
                + ";" + Math.Round(focus.transform.position.x * 1000).ToString().Trim() + ";"
                + Math.Round(focus.transform.position.z * 1000).ToString().Trim() + ";"
                + Math.Round(focus.transform.position.y * 1000).ToString().Trim() + ";"
                + (Lx * 1000).ToString().Trim() + ";" + (Ly * 1000).ToString().Trim() + ";" + (Lz * 1000).ToString().Trim() + ";"
                + (t * 1000).ToString().Trim() + ";" + z.ToString().Trim() + ";" + Beton.ToString().Trim()
                + ";" + (area * 1000).ToString().Trim() + ";" + (i1 * 1000).ToString().Trim() + ";" + (i2 * 1000).ToString().Trim() + ";" + j1.ToString().Trim();

            }
            catch
            {

            }
        }

        // An object whose name starts with StringTable.pm() is not edited in place. A new one is
        // built from its record shifted by PointEnd, and the moved object itself is only added to
        // spawnedObjects.
        if (focus.name.StartsWith(Localization.StringTable.pm()))
        {
            string NameOfPylon = Localization.StringTable.pm() + DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999).ToString();

            try
            {
                Vector3 point = PointEnd;
                // Record in child 0: field 1 is the level in mm, field 2 the thickness in mm, then
                // come x, z pairs of the outline corners in mm, ending with ';'.
                List<string> pylonNames = focus.transform.GetChild(0).gameObject.name.Split(';').Select(name => name.Trim()).ToList();
                // Преобразуем координаты обрезов в метры
                float Zcoord = float.Parse(pylonNames[1]) / 1000 + point.y;
                float Thickness = float.Parse(pylonNames[2]) / 1000;
                // Извлекаем координаты пар точек (оси X и Z двух углов стены)
                List<GameObject> angleWalls = new List<GameObject>();
                // The loop stops before Count - 1, which skips the empty entry left by the
                // trailing ';' and any unpaired last value. For example, "n;3100;200;0;0;6000;0;"
                // splits into 8 entries and yields the corners (0, 0) and (6000, 0) in mm, each
                // offset by PointEnd.
                for (int i = 3; i < pylonNames.Count - 1; i += 2)
                {
                    float x = float.Parse(pylonNames[i]) / 1000 + point.x;
                    float z = float.Parse(pylonNames[i + 1]) / 1000 + point.z;
                    GameObject corner = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    corner.transform.position = new Vector3(x, Zcoord, z);
                    // Destroy is deferred to the end of the frame, so the spheres still hold their
                    // positions when NewWall and the record loop below read them.
                    Destroy(corner.gameObject);
                    angleWalls.Add(corner);
                }
                GameObject go = OS.NewWall(angleWalls, Thickness, NameOfPylon);
                GameObject go1 = new GameObject();
                string samplePos = "buildingRW_";
                // The new record repeats the input layout, with the level, thickness and corners
                // rounded to whole mm and a trailing ';'. It is parented to the new object as
                // child go1, so this branch can parse it again after another move.
                samplePos = NameOfPylon + ";" + Math.Round(Zcoord * 1000).ToString().Trim() + ";" + Math.Round(Thickness * 1000).ToString().Trim() + ";";
                for (int i = 0; i < angleWalls.Count; i++)
                {
                    samplePos = samplePos + Math.Round(angleWalls[i].transform.position.x * 1000).ToString().Trim() + ";" + Math.Round(angleWalls[i].transform.position.z * 1000).ToString().Trim() + ";";
                }
                go1.name = samplePos;
                go1.transform.parent = go.transform;

            }
            catch
            {

            }

            // This line is outside the try, so it runs even when building the new object failed.
            spawnedObjects.Add(focus);
        }

        // An object whose name starts with StringTable.qc() is edited in place. delta is how far
        // it moved from PointStart, and the level and both end points in its child-0 record are
        // shifted by that amount.
        if (focus.name.StartsWith(Localization.StringTable.qc()))
        {
            string NameOfPylon = Localization.StringTable.qc() + DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999).ToString();

            try
            {
                var delta = focus.transform.position - PointStart;

                focus.name = NameOfPylon;
                List<string> pylonNames = focus.transform.GetChild(0).gameObject.name.Split(';').Select(name => name.Trim()).ToList();

                focus.GetComponent<MeshRenderer>().material = OS.WallMat;

                // Record fields: 1 is the level, 2 the thickness, 3 is copied back as text, 4–7
                // are the end points x1, z1, x2, z2, and 8–12 are copied verbatim. Beton is parsed
                // but only field 3's text is written back. For example, z1 = 2000 with delta.z =
                // 0.5 becomes 2500.
                float Zcoord = float.Parse(pylonNames[1]) / 1000 + delta.y;
                float Thickness = float.Parse(pylonNames[2]) / 1000;
                float Beton = float.Parse(pylonNames[3]) / 1000;


                float x1 = float.Parse(pylonNames[4]) / 1000 + delta.x;
                float z1 = float.Parse(pylonNames[5]) / 1000 + delta.z;

                float x2 = float.Parse(pylonNames[6]) / 1000 + delta.x;
                float z2 = float.Parse(pylonNames[7]) / 1000 + delta.z;

                // Level and thickness are rounded to whole mm but the end points are not. A record
                // with fewer than 13 fields throws at pylonNames[12] after the name and material
                // have already changed, and the catch keeps the old record.
                focus.transform.GetChild(0).gameObject.name = NameOfPylon
                + ";" + Math.Round(Zcoord * 1000).ToString().Trim() + ";"
                + Math.Round(Thickness * 1000).ToString().Trim() + ";"
                + pylonNames[3] + ";"
                + (x1 * 1000).ToString().Trim() + ";" + (z1 * 1000).ToString().Trim() + ";" + (x2 * 1000).ToString().Trim() + ";" + (z2 * 1000).ToString().Trim()
                + ";" + pylonNames[8] + ";" + pylonNames[9] + ";" + pylonNames[10] + ";" + pylonNames[11] + ";" + pylonNames[12];
            }
            catch
            {

            }


        }

        // Same rewrite as the StringTable.qc() branch, for names starting with StringTable.glb(),
        // except that OS.WallArchMat is applied.
        if (focus.name.StartsWith(Localization.StringTable.glb()))
        {
            string NameOfPylon = Localization.StringTable.glb() + DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999).ToString();

            try
            {
                var delta = focus.transform.position - PointStart;

                focus.name = NameOfPylon;
                List<string> pylonNames = focus.transform.GetChild(0).gameObject.name.Split(';').Select(name => name.Trim()).ToList();

                focus.GetComponent<MeshRenderer>().material = OS.WallArchMat;

                float Zcoord = float.Parse(pylonNames[1]) / 1000 + delta.y;
                float Thickness = float.Parse(pylonNames[2]) / 1000;
                float Beton = float.Parse(pylonNames[3]) / 1000;


                float x1 = float.Parse(pylonNames[4]) / 1000 + delta.x;
                float z1 = float.Parse(pylonNames[5]) / 1000 + delta.z;

                float x2 = float.Parse(pylonNames[6]) / 1000 + delta.x;
                float z2 = float.Parse(pylonNames[7]) / 1000 + delta.z;

                focus.transform.GetChild(0).gameObject.name = NameOfPylon
                + ";" + Math.Round(Zcoord * 1000).ToString().Trim() + ";"
                + Math.Round(Thickness * 1000).ToString().Trim() + ";"
                + pylonNames[3] + ";"
                + (x1 * 1000).ToString().Trim() + ";" + (z1 * 1000).ToString().Trim() + ";" + (x2 * 1000).ToString().Trim() + ";" + (z2 * 1000).ToString().Trim()
                + ";" + pylonNames[8] + ";" + pylonNames[9] + ";" + pylonNames[10] + ";" + pylonNames[11] + ";" + pylonNames[12];
            }
            catch
            {

            }

        }


    }

    /// <summary>
    /// Replaces each active object whose name equals the namePylon label text and whose first 12
    /// characters equal StringTable.qa() with a new one from CreatePylon at the same position, then
    /// selects it. Clearing the selection first leaves only the replacements selected.
    /// </summary>
    public void ApplyPylonParameters()
    {
        SceneController.ClearSelection();
        string df = namePylon.GetComponent<TextMeshProUGUI>().text;
        GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        foreach (GameObject obj in allObjects)
        {
            if (obj.name.Length > 12 && obj.name.Substring(0, 12) == Localization.StringTable.qa() && obj.name == df)
            {
                var pos = obj.transform.position;
                GameObject net = CreatePylon(pos);
                // The old object is destroyed after 0.1 s, so it still exists while CreatePylon
                // runs and briefly afterwards.
                Destroy(obj, 0.1f);
                SceneController.SelectGameObject(net);
            }
        }

    }

    /// <summary>
    /// Places a pylon at MouseWorldPosition; the tests' Pylon helper moves the mouse to a ground
    /// point before invoking this.
    /// </summary>
    public void GreatePylonRebar()
    {
        CreatePylon(MouseWorldPosition);
    }
    /// <summary>
    /// Same effect as SolverDo: NoOptimalMat on the first child, with null, childless and failing
    /// objects ignored.
    /// </summary>
    void SolverDone(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        try
        {
            if (go.transform.childCount > 0)
            {
                go.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
            }
        }
        catch
        {

        }
    }

    /// <summary>
    /// Performs the same read as Start, from the fixed file "/PhotoCounter.fun" under
    /// persistentDataPath, and also throws if that file is missing.
    /// </summary>
    void iniUploaderFile()
    {

        int[] lin = new int[1];
        FileStream file1 = new FileStream(Application.persistentDataPath + "/PhotoCounter.fun", FileMode.Open);
        lin = (int[])new BinaryFormatter { Binder = new IntArrayBinder() }.Deserialize(file1);
        file1.Close();
        variantIndex = lin[0];
    }
    /// <summary>
    /// Groups pylons that stand at the same plan position. A pylon joins the first group whose
    /// stored x (MinValue) and z (MaxValue) are both within SameLevelTolerance of its own;
    /// otherwise it starts a new group. Matching is against the group's first pylon only, so
    /// positions cannot drift along a chain.
    /// </summary>
    List<PylonGroup> BuildPylonGroups(List<GameObject> Pyloni, List<float> H)
    {

        var PylonList = new List<PylonGroup>();

        foreach (var item in Pyloni)
        {
            var x = item.transform.position.x;
            var y = item.transform.position.z;
            PylonGroup iut = null;
            //Ищем наиболее подходящую подшивку
            foreach (var level in PylonList)
            {
                // Сравниваем координаты с текущей подшивкой
                if (Mathf.Abs(level.MinValue - x) <= SameLevelTolerance && Mathf.Abs(level.MaxValue - y) <= SameLevelTolerance)
                {
                    iut = level;
                    break;

                }
            }

            // For example, pylons at plan positions (1, 1), (1.005, 1) and (2, 1) form two groups,
            // the first holding two pylons.
            if (iut == null)
            {
                iut = new PylonGroup();
                iut.MinValue = x;
                iut.MaxValue = y;
                PylonList.Add(iut);
            }


            PylonItem PLR = new PylonItem();

            PLR.PylonObject = item;
            PLR.Weight = item.transform.position.y;
            // Weight holds the height y, and Level is the index that FindNearestSizeIndex returns
            // for that height within H.
            PLR.Level = FindNearestSizeIndex(PLR.Weight, H);

            iut.Items.Add(PLR);

        }


        foreach (var item in PylonList)
        {
            // Each group ends sorted from lowest to highest pylon; an empty input gives an empty
            // list.
            item.Items = item.Items.OrderBy(x => x.Weight).ToList();
        }




        return PylonList;
    }




    /// <summary>
    /// Returns true only for a non-null object whose name is 13 to 34 characters long and whose
    /// first 12 characters equal StringTable.qa().
    /// </summary>
    bool PylonHited(GameObject go)
    {
        if (go == null)
        {
            return false;
        }
        else
        {

            if (go.name.Length < 35 && go.name.Length > 12 && go.name.Substring(0, 12) == Localization.StringTable.qa())
            {
                return true;
            }
        }
        return false;

    }
    /// <summary>
    /// For a hit object named "buildingColumn_…", shows its name in namePylon and fills the
    /// geometry and rebar fields from fields 3–12 of its child-1 record. Other hits change nothing.
    /// </summary>
    public void PylonHit()
    {
        if (LastHit.transform.name.StartsWith("buildingColumn_"))
        {
            namePylon.GetComponent<TextMeshProUGUI>().text = LastHit.transform.name;
            List<string> pylonNames = LastHit.transform.gameObject.transform.GetChild(1).name.Split(';').ToList();
            ZcoordPilon.text = pylonNames[3];
            widthPilon.text = pylonNames[4];
            lengthPilon.text = pylonNames[5];
            hightPilon.text = pylonNames[6];
            thiknesPilon.text = pylonNames[7];
            angleOfRotation.text = pylonNames[8];
            numRebarX.text = pylonNames[9];
            DiamRebarX.text = pylonNames[10];
            DiamRebarTrans1.text = pylonNames[11];
            StepTransRein1.text = pylonNames[12];

        }
    }


    /// <summary>
    /// Reads the sub-iteration count, the section length (mm converted to m) and the min and max
    /// values, runs MassPylonCalcFunc, then rebuilds the named pylon through ApplyPylonParameters.
    /// NumSubPylonIter is parsed outside the try, so a non-number there throws to the caller.
    /// </summary>
    public void OnCreateCalculationArmatureTransSection()
    {
        int AllPylon = int.Parse(NumSubPylonIter.text.Trim());
        try
        {
            const float mmPerMetre = 1000f;
            float Thickness = float.Parse(widthPilon.text.Trim()) / mmPerMetre;
            float Length = float.Parse(lengthPilon.text.Trim()) / mmPerMetre;
            // Мин и Макс зазор между столбиком
                                string fffpl = MinProcArm.text;
                                // A 'й' in the text is replaced with '-' before parsing with the
                                // invariant culture; text that still does not parse falls back to
                                // 3401.
                                if (fffpl != null) { fffpl = fffpl.Replace('й', '-'); }
                                if (!float.TryParse(fffpl, NumberStyles.Float, CultureInfo.InvariantCulture, out var stepMin)) { stepMin = 3401;}
                                string dedep = MaxProcArm.text;
                                if (dedep != null) { dedep = dedep.Replace('й', '-'); }
                                if (!float.TryParse(dedep, NumberStyles.Float, CultureInfo.InvariantCulture, out var stepMax)) { stepMax = 3401;}

            MassPylonCalcFunc(AllPylon, stepMin, stepMax, 1999, 1860, Length, Length, 2309, 6485, 1);
            ApplyPylonParameters();
        }
        catch
        {
            string df = namePylon.GetComponent<TextMeshProUGUI>().text;
            GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

            foreach (GameObject obj in allObjects)
            {
                if (obj.name.Length > 10 && obj.name.Substring(0, 10) == "buildingCM_" && obj.name == df)
                {
                    obj.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;


                }
            }

        }
    }

    /// <summary>
    /// Returns floor 1 whenever floorCount is at least 1, plus each listed number within
    /// 1..floorCount; duplicates collapse in the set. For example, floorCount 5 and the text "3; 7,
    /// x 0 2" give {1, 3, 2}: 7 is above the count, x does not parse and 0 is below 1. With
    /// floorCount 0 the set is empty.
    /// </summary>
    HashSet<int> GetRecalcFloors(int floorCount)
    {
        HashSet<int> floors = new HashSet<int>();

        // Ярус укладки всегда включаем.
        if (floorCount >= 1) { floors.Add(1); }

        if (PylonSectionRecalcFloorsV3 == null) { return floors; }

        string raw = PylonSectionRecalcFloorsV3.text;
        if (string.IsNullOrWhiteSpace(raw)) { return floors; }

        string[] parts = raw.Split(new char[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            int floor;
            if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out floor)) { continue; }
            if (floor < 1) { continue; }
            if (floor > floorCount) { continue; }
            floors.Add(floor);
        }

        return floors;
    }

    /// <summary>
    /// Maps the selected BetonKlass option text to a number. Labels must match exactly after
    /// trimming ("B 15.0" but "B 20"), and any other label gives 0. For example, "B 25" returns
    /// 1950.
    /// </summary>
    float ReadBetonDensity()
    {
        float den = 0;
        string kush = BetonKlass.options[BetonKlass.value].text.Trim();
        //Легкий бетон
        if (kush == "B 7.5") { den = 850; }
        if (kush == "B 10.0") { den = 1150; }

        //тяжелый бетон
        if (kush == "B 15.0") { den = 1450; }
        if (kush == "B 20") { den = 1700; }
        if (kush == "B 25") { den = 1950; }
        if (kush == "B 30") { den = 2200; }
        if (kush == "B 35") { den = 2500; }
        if (kush == "B 40") { den = 2750; }
        if (kush == "B 45") { den = 3000; }
        if (kush == "B 50") { den = 3300; }
        if (kush == "B 55") { den = 3700; }
        if (kush == "B 60") { den = 4100; }
        if (kush == "B 70") { den = 4400; }
        if (kush == "B 80") { den = 4750; }

        return den;
    }

    /// <summary>
    /// Works like PylonHit but without the name check or label update. It copies fields 3–13 of the
    /// child-1 record into the inputs, putting field 13 into NormalForceInput, so a shorter record
    /// throws.
    /// </summary>
    void PulsatingPylon(GameObject focus)
    {
        List<string> pylonNames = focus.transform.GetChild(1).name.Split(';').ToList();

        ZcoordPilon.text = pylonNames[3];
        widthPilon.text = pylonNames[4];
        lengthPilon.text = pylonNames[5];
        hightPilon.text = pylonNames[6];
        thiknesPilon.text = pylonNames[7];
        angleOfRotation.text = pylonNames[8];
        numRebarX.text = pylonNames[9];
        DiamRebarX.text = pylonNames[10];
        DiamRebarTrans1.text = pylonNames[11];
        StepTransRein1.text = pylonNames[12];
        NormalForceInput.text = pylonNames[13];

    }

    /// <summary>
    /// Same lookup as ReadBetonDensity with a second table. For example, "B 40" gives 1.6, every
    /// class from B 50 up gives 1.4, and an unknown label gives 0.
    /// </summary>
    float ReadBetonCoefficient()
    {
        float coefOfBeton = 0;
        string kush = BetonKlass.options[BetonKlass.value].text.Trim();

        //легкий бетон
        if (kush == "B 7.5") { coefOfBeton = 3.4f; }
        if (kush == "B 10.0") { coefOfBeton = 2.8f; }


        //тяжелый бетон
        if (kush == "B 15.0") { coefOfBeton = 2.5f; }
        if (kush == "B 20") { coefOfBeton = 2.3f; }
        if (kush == "B 25") { coefOfBeton = 2.1f; }
        if (kush == "B 30") { coefOfBeton = 1.9f; }
        if (kush == "B 35") { coefOfBeton = 1.8f; }
        if (kush == "B 40") { coefOfBeton = 1.6f; }
        if (kush == "B 45") { coefOfBeton = 1.5f; }
        if (kush == "B 50") { coefOfBeton = 1.4f; }
        if (kush == "B 55") { coefOfBeton = 1.4f; }
        if (kush == "B 60") { coefOfBeton = 1.4f; }
        if (kush == "B 70") { coefOfBeton = 1.4f; }
        if (kush == "B 80") { coefOfBeton = 1.4f; }

        return coefOfBeton;
    }

    /// <summary>
    /// Returns the distinct heights of the given objects, lowest first, dropping any height within
    /// SameLevelTolerance of the last one kept. For example, 0, 0.004, 0.009, 0.012 and 3.0 give
    /// [0, 0.012, 3.0]: 0.012 is compared with 0, not with 0.009. Empty input gives an empty list.
    /// </summary>
    List<float> ReadKarkas(List<GameObject> tddd)
    {

        // Отсортируем по высоте
        List<float> Coords = tddd.Select(x => x.transform.position.y).OrderBy(x => x).ToList();

        List<float> result = new List<float>();

        foreach (float coord in Coords)
        {
            if (result.Count == 0)
            {

                result.Add(coord);
            }
            else
            {
                float lastY = result[result.Count - 1];

                // перешли на следующую подшивку
                if (Mathf.Abs(coord - lastY) > SameLevelTolerance)
                {
                    result.Add(coord);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Parses the field as mm after turning ',' into '.', and returns metres, so "400" gives 0.4. A
    /// null field returns 2661 and unparsable text returns 960; neither is divided by 1000.
    /// </summary>
    float TryReadPylonSize(TMP_InputField field)
    {
        if (field == null) { return 2661; }
        if (float.TryParse(field.text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) { return value / 1000f; }
        return 960;
    }
    /// <summary>
    /// Keeps the objects in SceneController.ChoiseObject that pass PylonHited and are in allPylons,
    /// each once and in selection order. With no SceneController, an empty selection or no match,
    /// it returns allPylons itself; null input gives a new empty list.
    /// </summary>
    List<GameObject> FilterPylonsByMaxThickness(List<GameObject> allPylons)
    {
        if (allPylons == null) { return new List<GameObject>(); }

        if (SceneController == null || SceneController.ChoiseObject == null || SceneController.ChoiseObject.Count == 0) { return allPylons; }

        var allowed = new HashSet<GameObject>(allPylons);
        var selected = new List<GameObject>();

        foreach (var go in SceneController.ChoiseObject)
        {
            if (!PylonHited(go)) { continue; }
            if (!allowed.Contains(go)) { continue; }
            if (!selected.Contains(go)) { selected.Add(go); }
        }

        if (selected.Count > 0) { return selected; }

        return allPylons;
    }
    /// <summary>
    /// Returns true for a name of 7 to 24 characters that starts with "column" (case-sensitive).
    /// </summary>
    bool IsColumn(GameObject go)
    {
        if (go == null) { return false; }
        return go.name.Length > 6 && go.name.Length < 25 && go.name.Substring(0, 6) == "column";
    }

    /// <summary>
    /// Works like ApplyPylonParameters for the object named by namePylon whose name starts with
    /// "buildingPlate_". It is replaced by CreatePylon at its position, destroyed after 0.2 s, and
    /// the new object is selected.
    /// </summary>
    public void OnCreateTransPlatformSection()
    {
        SceneController.ClearSelection();
        string df = namePylon.GetComponent<TextMeshProUGUI>().text;
        GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        foreach (GameObject obj in allObjects)
        {
            if (obj.name.Length > 12 && obj.name.StartsWith("buildingPlate_") && obj.name == df)
            {
                var pos = obj.transform.position;
                GameObject net = CreatePylon(pos);
                Destroy(obj, 0.2f);
                SceneController.SelectGameObject(net);
            }
        }

    }
    /// <summary>
    /// Returns the active scene objects that pass IsColumn, in instance-ID order; inactive objects
    /// are left out.
    /// </summary>
    List<GameObject> FindColumns()
    {
        List<GameObject> result = new List<GameObject>();

        foreach (GameObject go in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (IsColumn(go)) { result.Add(go); }
        }

        return result;
    }

}

/*
 * Holds the scene references and result state of a structural model controller, and does part of
 * its work. At startup it restores a saved integer index. It also labels a 20-step colour scale,
 * stacks copies of tagged objects floor by floor, reads one-column Excel sheets into double
 * arrays, measures the angle at a polyline vertex, recomputes per-column loads and writes result
 * rows to CSV. The floor count typed in NumEtagey drives both the number of copies in
 * DuplicateSelectedObjects and the load multiplier in RecalculateZoneLoads. RecalculateZoneLoads
 * reads and rewrites the ';'-separated names of each marker's second child, and it expects
 * allZoneAreas to run in step with SpawnedMarkers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Rendering;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using System.Threading.Tasks;
using System.Data;
using ExcelDataReader;
using System.Text;
using Unity.Jobs;
using Unity.Collections;
using static UnityEngine.Mesh;



public partial class FemNetController : MonoBehaviour
{
    //наименование директории и файла для сохранения результатов работы
    int savedIndex;
    /// <summary>
    /// Unity does not serialize multidimensional arrays, so these weight matrices never appear in
    /// the Inspector and have to be filled from code.
    /// </summary>
    public double[,] weights1;
    public double[,] weights2;
    public double[,] weights3;
    public double[,] weights4;

    public double[] bias1;
    public double[] bias2;
    public double[] bias3;
    public double[] bias4;

    public double[,] weights1Mx;
    public double[,] weights2Mx;
    public double[,] weights3Mx;
    public double[,] weights4Mx;

    public double[] bias1Mx;
    public double[] bias2Mx;
    public double[] bias3Mx;
    public double[] bias4Mx;

    public double[,] weights1My;
    public double[,] weights2My;
    public double[,] weights3My;
    public double[,] weights4My;

    public double[] bias1My;
    public double[] bias2My;
    public double[] bias3My;
    public double[] bias4My;
    public ComputeShader computeShader;
    public ComputeShader FEMnetMini;
    public ComputeShader FEMnetPRO;
    public ComputeShader FEMnetV2;
    public ComputeShader computeShaderData;
    public ComputeShader computeShaderTextures;
    public ComputeShader VoronoiComputeShader;
    public GameObject FEMnetTextures;
    public string saveDirectory;     //директория
    public string baseFileName;      //наименование файла
    public TMP_Dropdown SliderIndex;
    public Material PylonMat;
    public Material DefaultMaterial;
    public TMP_Dropdown FEMsize;
    public TextMeshProUGUI NumFEM;
    public TextMeshProUGUI timer;
    public TMP_InputField NumEtagey;
    public Toggle CreateFEMNETdata;
    public TMP_InputField NameSaveFile;
    /// <summary>
    /// Reset to zero in Start. Together with endOffset it gives the vertical step between stacked
    /// copies in DuplicateSelectedObjects.
    /// </summary>
    float elapsedTime;
    float endOffset;
    DateTime startTime;
    int frameCount;
    public TextMeshProUGUI ResultLabel1;
    public TextMeshProUGUI ResultLabel2;
    public TextMeshProUGUI ResultLabel3;
    public TextMeshProUGUI ResultLabel4;
    public TextMeshProUGUI ResultLabel5;
    public TextMeshProUGUI ResultLabel6;
    public TextMeshProUGUI ResultLabel7;
    public TextMeshProUGUI ResultLabel8;
    public TextMeshProUGUI ResultLabel9;
    public TextMeshProUGUI ResultLabel10;
    public TextMeshProUGUI ResultLabel11;
    public TextMeshProUGUI ResultLabel12;
    public TextMeshProUGUI ResultLabel13;
    public TextMeshProUGUI ResultLabel14;
    public TextMeshProUGUI ResultLabel15;
    public TextMeshProUGUI ResultLabel16;
    public TextMeshProUGUI ResultLabel17;
    public TextMeshProUGUI ResultLabel18;
    public TextMeshProUGUI ResultLabel19;
    public TextMeshProUGUI ResultLabel20;
    GameObject ResultRoot;
    float sectionWidth;
    /// <summary>
    /// Multiplied by 2500 and 1.1 in RecalculateZoneLoads to give the self-weight part of the
    /// per-zone load.
    /// </summary>
    float ScaleFactor;
    float planeHeight;
    public GameObject InfoPanel;
    public GameObject displasment;
    public GameObject MomentXDiagram;
    public GameObject MomentYDiagram;
    public GameObject CsmRoot;
    public GameObject LowerAxialDiagram;
    public GameObject Ayniz;
    public GameObject Axverh;
    public GameObject Ayverh;
    public TMP_Dropdown Diagramma;
    public Button ClearButton;
    public TMP_Dropdown DropMenu;
    public TMP_InputField Nvremen;
    public TMP_InputField Npost;
    public TMP_Dropdown Kvremen;
    public TMP_Dropdown Kpost;
    public TMP_Dropdown ProcessorDropdown;
    public TMP_Dropdown resCSM;
    public Shader SCMshader;
    public BoxSlider RangeSlider;
    float PrimaryTerm;
    float SecondaryTerm;
    float PrimaryDivisor;
    float SecondaryDivisor;
    /// <summary>
    /// Indexed in step with SpawnedMarkers by RecalculateZoneLoads, so it needs at least as many
    /// entries as there are markers.
    /// </summary>
    public List<float> allZoneAreas;
    public GameObject visPlane;
    public float Beton;
    public TextMeshProUGUI Betonoemkost;
    [HideInInspector]
    public float SummaAbsMx;
    public TextMeshProUGUI MxAbsPokazatel;
    [HideInInspector]
    public float SummaAbsMy;
    public TextMeshProUGUI MyAbsPokazatel;
    [HideInInspector]
    public float SummaDim;
    public TextMeshProUGUI ProgibPokazatel;
    [HideInInspector]
    public float SummaMx;
    public TextMeshProUGUI MxPokazatel;
    [HideInInspector]
    public float SummaMy;
    public TextMeshProUGUI MyPokazatel;
    [HideInInspector]
    public float Summary;
    public TextMeshProUGUI SumPokazatel;
    public BuildingResponse DesignData;

    public BuildingSway Table;

    public TMP_InputField YngModules;
    public TMP_InputField WindPresure;
    public TMP_InputField WindResist;
    public TextMeshProUGUI ConcreteCoefficientLabel;
    public TextMeshProUGUI DisWind;
    public TextMeshProUGUI Uskorenie;
    public Toggle SeismicToggle;
    public TextMeshProUGUI SpanX;
    public TextMeshProUGUI SpanY;
    public TextMeshProUGUI ElasticModulus;

    public Button downloadButton;
    public Image progressBar;
    public TextMeshProUGUI statusText;

    /// <summary>
    /// Both Excel readers combine their file names with this folder. It has no initializer, so it
    /// must be set before they run.
    /// </summary>
    private string dataFolder;
    private GameObject panelRoot = null;
    public GameObject CentrView;
    int neuronCount = 19;
    List<List<Vector3>> pointGroups = new List<List<Vector3>>();
    List<GameObject> GeneratedObjects = new List<GameObject>();
    List<Vector3> GridPoints = new List<Vector3>();
    /// <summary>
    /// Each marker's second child (index 1) carries a ';'-separated name of at least 13 fields,
    /// which RecalculateZoneLoads reads and rewrites.
    /// </summary>
    List<GameObject> SpawnedMarkers = new List<GameObject>();

    /// <summary>
    /// Restores savedIndex from the first element of an int array stored under persistentDataPath.
    /// It then clears the two height terms and makes sure a folder under persistentDataPath exists.
    /// </summary>
    void Start()
    {
        UnityEngine.Debug.Log(BuildInfo.hqq);
        int[] data = new int[1];
        // FileMode.Open throws if the file is absent, so the file must already exist when the
        // scene starts.
        FileStream streaming = new FileStream(Application.persistentDataPath + Localization.StringTable.he(), FileMode.Open);
        BinaryFormatter formatter = new BinaryFormatter();
        // The binder resolves only int[] and throws for any other type name, so the stream can
        // only deserialize to an integer array and the cast below matches it.
        formatter.Binder = new IntArrayBinder();
        data = (int[])formatter.Deserialize(streaming);
        streaming.Close();
        // The stored array needs at least one element, and only the first one is used.
        savedIndex = data[0];
        elapsedTime = 0;
        endOffset = 0;
        if (!Directory.Exists(Application.persistentDataPath + Localization.StringTable.ra()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + Localization.StringTable.ra());
        }


    }



    /// <summary>
    /// Spreads 20 labels evenly from min to max inclusive; dividing by 19 gives 19 gaps between 20
    /// values. For min 0 and max 38 the step is 2 and the labels read 0, 2, ..., 38; with max below
    /// min they descend. Each value is rounded to two decimals and printed in the current culture.
    /// </summary>
    public void ShowScaleLabels(float max, float min)
    {
        var step = (max - min) / 19;
        ResultLabel1.text = Math.Round(min + (step * 0), 2).ToString();
        ResultLabel2.text = Math.Round(min + (step * 1), 2).ToString();
        ResultLabel3.text = Math.Round(min + (step * 2), 2).ToString();
        ResultLabel4.text = Math.Round(min + (step * 3), 2).ToString();
        ResultLabel5.text = Math.Round(min + (step * 4), 2).ToString();
        ResultLabel6.text = Math.Round(min + (step * 5), 2).ToString();
        ResultLabel7.text = Math.Round(min + (step * 6), 2).ToString();
        ResultLabel8.text = Math.Round(min + (step * 7), 2).ToString();
        ResultLabel9.text = Math.Round(min + (step * 8), 2).ToString();
        ResultLabel10.text = Math.Round(min + (step * 9), 2).ToString();
        ResultLabel11.text = Math.Round(min + (step * 10), 2).ToString();
        ResultLabel12.text = Math.Round(min + (step * 11), 2).ToString();
        ResultLabel13.text = Math.Round(min + (step * 12), 2).ToString();
        ResultLabel14.text = Math.Round(min + (step * 13), 2).ToString();
        ResultLabel15.text = Math.Round(min + (step * 14), 2).ToString();
        ResultLabel16.text = Math.Round(min + (step * 15), 2).ToString();
        ResultLabel17.text = Math.Round(min + (step * 16), 2).ToString();
        ResultLabel18.text = Math.Round(min + (step * 17), 2).ToString();
        ResultLabel19.text = Math.Round(min + (step * 18), 2).ToString();
        // step * 19 equals max - min, so the last label shows max, up to floating-point rounding.
        ResultLabel20.text = Math.Round(min + (step * 19), 2).ToString();

    }

    /// <summary>
    /// Pairs each TextMeshPro under plane, in GetComponentsInChildren order, with the string at the
    /// same index. It appends a separator from the string table and that string to the existing
    /// text. Components left over once Nums runs out stay unchanged, and surplus strings are
    /// ignored. The old text is kept, so a second call appends again.
    /// </summary>
    public void AppendLabelTexts(GameObject plane, List<string> Nums)
    {
        TextMeshPro[] textMeshProComponents = plane.GetComponentsInChildren<TextMeshPro>();

        int k = 0;
        foreach (TextMeshPro structName in textMeshProComponents)
        {
            if (k >= Nums.Count)
            {
                break;
            }

            structName.text = structName.text + Localization.StringTable.rb() + Nums[k];
            k++;
        }
    }


    /// <summary>
    /// Stacks copies of matching objects to build the upper floors. For a floor count N above 1 and
    /// a floor height h = elapsedTime + endOffset, each match gets N - 1 copies at y + h, y + 2h
    /// and so on, keeping x, z and rotation. For N = 3 and h = 3 the copies sit 3 and 6 units
    /// higher. N of 1 or less makes no copies, and non-numeric text makes int.Parse throw.
    /// </summary>
    public void DuplicateSelectedObjects()
    {
        var zone_counter = int.Parse(NumEtagey.text.Trim());
        var wallsHeigth = elapsedTime + endOffset;
        if (zone_counter > 1)
        {
            // Only active objects are collected, and the array is taken before copying starts, so
            // new copies are not matched and copied again within this call.
            GameObject[] allObjects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

            foreach (GameObject obj in allObjects)
            {
                // The length check above 11 guards Substring(0, 12) against short names, and names
                // of 40 characters or more are skipped. The three prefix checks are independent,
                // so each object is tested against all of them.
                if (obj.name.Length < 40 && obj.name.Length > 11 && obj.name.Substring(0, 12) == Localization.StringTable.rc())
                {
                    for (int i = 1; i < zone_counter; i++)
                    {


                        Vector3 originalPosition = obj.transform.position;
                        Quaternion originalRotation = obj.transform.rotation;

                        GameObject newObj;
                        newObj = UnityEngine.Object.Instantiate(obj, new Vector3(originalPosition.x, originalPosition.y + wallsHeigth * i, originalPosition.z), originalRotation);
                        // The name joins a prefix, the current time in a format from the string
                        // table and a random number from 1 to 9998, because Random.Range with int
                        // arguments excludes its upper bound.
                        newObj.name = Localization.StringTable.rd() + DateTime.Now.ToString(Localization.StringTable.re()) + UnityEngine.Random.Range(1, 9999).ToString();


                    }
                }
                if (obj.name.Length < 40 && obj.name.Length > 11 && obj.name.Substring(0, 12) == Localization.StringTable.rf())
                {
                    for (int i = 1; i < zone_counter; i++)
                    {


                        Vector3 originalPosition = obj.transform.position;
                        Quaternion originalRotation = obj.transform.rotation;

                        GameObject newObj;
                        newObj = UnityEngine.Object.Instantiate(obj, new Vector3(originalPosition.x, originalPosition.y + wallsHeigth * i, originalPosition.z), originalRotation);
                        newObj.name = Localization.StringTable.rg() + DateTime.Now.ToString(Localization.StringTable.rh()) + UnityEngine.Random.Range(1, 9999).ToString();


                    }
                }
                if (obj.name.Length < 40 && obj.name.Length > 11 && obj.name.Substring(0, 12) == Localization.StringTable.ri())
                {
                    for (int i = 1; i < zone_counter; i++)
                    {


                        Vector3 originalPosition = obj.transform.position;
                        Quaternion originalRotation = obj.transform.rotation;

                        GameObject newObj;
                        newObj = UnityEngine.Object.Instantiate(obj, new Vector3(originalPosition.x, originalPosition.y + wallsHeigth * i, originalPosition.z), originalRotation);
                        // Unlike the two branches above, every copy from this branch gets the same
                        // fixed name.
                        newObj.name = Localization.StringTable.rj();


                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one double array for each worksheet in dataFolder/{val}Input.xlsx whose name contains
    /// a '-'. The part after the first '-' (up to any second one) sets the array length, so a sheet
    /// named 'Case-5' yields five values. Sheets without a '-' are skipped, and a non-numeric count
    /// makes Convert.ToInt32 throw.
    /// </summary>
    private List<double[]> ReadLoadCasesFromExcel(string val)
    {
        List<double[]> arrays = new List<double[]>();

        // FileShare.Read allows other readers at the same time, but opening fails if another
        // process holds the file open for writing.
        using (var stream = System.IO.File.Open(Path.Combine(dataFolder, $"{val}Input.xlsx"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    string[] parts = reader.Name.Split('-');
                    if (parts.Length >= 2)
                    {
                        int numValues = Convert.ToInt32(parts[1]); // Количество значений в листе

                        double[] array = new double[numValues];

                        // Only column 0 is read, from the first row down. Read() is checked before
                        // the count, so a sheet shorter than its stated count leaves the remaining
                        // entries at their default 0. Rows beyond the count are ignored.
                        for (int i = 0; reader.Read() && i < numValues; i++)
                        {
                            // An empty cell keeps its slot as 0, so later values keep their row
                            // positions.
                            if (!reader.IsDBNull(0))
                            {
                                array[i] = reader.GetDouble(0);
                            }
                            else
                            {
                                array[i] = 0;
                            }
                        }
                        

                        

                        arrays.Add(array);
                    }
                }
                while (reader.NextResult());
            }
        }
        return arrays;
    }

    /// <summary>
    /// Returns the angle at venterPoint between the legs to startPoint and endPoint, in degrees,
    /// using the law of cosines. With leg lengths a and b and start-end distance d, (d² - a² - b²)
    /// / (2ab) is minus the cosine of that angle. Acos therefore gives 180 minus the angle, and the
    /// final subtraction restores it. For start (1,0,0), centre (0,0,0) and end (0,1,0): a = b = 1,
    /// d² = 2, c = 0, Acos = 90, result 90. Collinear points on opposite sides give 180.
    /// </summary>
    public static double ComputeArcAngle(Vector3 startPoint, Vector3 venterPoint, Vector3 endPoint)
    {
        double a = Vector3.Distance(startPoint, venterPoint);
        double b = Vector3.Distance(venterPoint, endPoint);
        double c = Math.Pow(Vector3.Distance(startPoint, endPoint), 2) - Math.Pow(a, 2) - Math.Pow(b, 2);
        // If either leg has zero length this divides by zero and the result is NaN.
        c = c / (2 * a * b);
        return 180 - Math.Acos(c) * 180 / Math.PI;
    }

    /// <summary>
    /// Recomputes the axial force for each marker's column and stores it both in the marker's child
    /// name and as label text on visPlane. The per-area load is (ScaleFactor·2500·1.1 + temporary +
    /// permanent) / 1000. Each column adds volume·2.5·1.1, using its dimensions divided by 1000.
    /// The total is multiplied by the floor count and negated. Inputs are parsed with float.Parse
    /// in the current culture.
    /// </summary>
    private void RecalculateZoneLoads()
    {
        float timeLoad = float.Parse(Nvremen.text.Trim());
        float postLoad = float.Parse(Npost.text.Trim());
        float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        float.Parse(Kpost.options[Kpost.value].text.Trim());
        var selfLoad = ScaleFactor * 1 * 1 * 2500 * 1.1f;

        var Zones = float.Parse(NumEtagey.text.Trim());
        var loadPerZone = (selfLoad + timeLoad + postLoad) / 1000;

        List<string> weightCols = new List<string>();

        for (int i = 0; i < SpawnedMarkers.Count; i++)
        {
            // Fields 4 to 6 hold the column dimensions, and fields 0 to 12 must all exist or the
            // indexing below throws.
            var nameList = SpawnedMarkers[i].transform.GetChild(1).name.Split(';').ToList();

            float height = float.Parse(nameList[4].Trim()) / 1000;
            float width = float.Parse(nameList[5].Trim()) / 1000;
            float depth = float.Parse(nameList[6].Trim()) / 1000;
            double volumeColumn = height * width * depth;

            // Example: ScaleFactor 0.2 gives selfLoad 550, and with loads 150 and 300 loadPerZone
            // is 1.0. For area 10 and dimensions 3000, 400, 400 the volume is 0.48 and adds 1.32.
            // With 5 floors the force is -Math.Round(11.32 · 5, 1) = -56.6.
            var forceColumn = -1 * Math.Round((loadPerZone * allZoneAreas[i] + volumeColumn * 2.5 * 1.1f) * Zones, 1);

            // Each force gets a suffix from the string table before it becomes label text, in
            // marker order.
            weightCols.Add(forceColumn.ToString() + Localization.StringTable.rl());
            var separator = Localization.StringTable.qp();
            // The name is rebuilt from fields 0 to 12 plus the new force, so anything past field
            // 12, including a force from an earlier call, is replaced rather than appended.
            SpawnedMarkers[i].transform.GetChild(1).name = nameList[0] + separator + nameList[1] + separator + nameList[2] + separator + nameList[3] + separator + nameList[4] + separator + nameList[5] + separator + nameList[6] + separator + nameList[7] + separator + nameList[8] + separator + nameList[9] + separator + nameList[10] + separator + nameList[11] + separator + nameList[12] + separator + forceColumn.ToString();
        }
        AppendLabels(visPlane, weightCols);
    }

    /// <summary>
    /// Uses the same one-array-per-sheet reading as ReadLoadCasesFromExcel, with the same '-' count
    /// rule, zero-filling and skipping of sheets. Only the file name differs: val followed by a
    /// suffix from the string table.
    /// </summary>
    private List<double[]> ReadExcelSheets(string val)
    {
        List<double[]> arrays = new List<double[]>();

        using (var stream = System.IO.File.Open(Path.Combine(dataFolder, val + Localization.StringTable.qf()), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    string[] parts = reader.Name.Split('-');
                    if (parts.Length >= 2)
                    {
                        int numValues = Convert.ToInt32(parts[1]); // Количество значений в листе

                        double[] array = new double[numValues];

                        for (int i = 0; reader.Read() && i < numValues; i++)
                        {
                            if (!reader.IsDBNull(0))
                            {
                                array[i] = reader.GetDouble(0);
                            }
                            else
                            {
                                array[i] = 0;

                            }
                        }



                        arrays.Add(array);
                    }
                }
                while (reader.NextResult());
            }
        }
        return arrays;
    }

    /// <summary>
    /// Writes one text line for each non-null row of dataArray to a fixed file under
    /// persistentDataPath, overwriting any earlier file. The last two values of every row are left
    /// out, so a row {1, 2, 3, 4} writes only 1 and 2, and a row of two or fewer values writes an
    /// empty line. Null rows write no line at all, so file line numbers can drift from row indices.
    /// </summary>
    public void ExportResultsToCsv(double[][] dataArray)
    {
        if (dataArray == null)
        {
            UnityEngine.Debug.Log(Localization.StringTable.rm());
            return;
        }
        string exportDirectory = Application.persistentDataPath + Localization.StringTable.rn();

        if (!Directory.Exists(exportDirectory))
        {
            Directory.CreateDirectory(exportDirectory);
        }

        // Полный путь к файлу
        string filePath = Path.Combine(exportDirectory, Localization.StringTable.ro());

        // Создаем строки для каждой "строки" массива
        StringBuilder csvBuilder = new StringBuilder();
        for (int rowIndex = 0; rowIndex < dataArray.Length; rowIndex++)
        {
            if (dataArray[rowIndex] != null)
            {
                // Clamped at zero so that rows of length 0 or 1 don't produce a negative count.
                int numValues = dataArray[rowIndex].Length -2;
                if(numValues < 0)
                {
                    numValues = 0;
                }
                StringBuilder row = new StringBuilder();
                for (int colIndex = 0; colIndex < numValues; colIndex++)
                {
                    

                    // The invariant culture makes the decimal mark independent of the machine's
                    // regional settings, so the output is the same on every machine.
                    string valueString = dataArray[rowIndex][colIndex].ToString(Localization.StringTable.rp(), CultureInfo.InvariantCulture);
                    row.Append(valueString);
                    // The separator goes only between values, never after the last one.
                    if (colIndex < numValues - 1)
                    {
                        row.Append(Localization.StringTable.rq());
                    }

                    
                }
                csvBuilder.AppendLine(row.ToString());

            }
        }
        File.WriteAllText(filePath, csvBuilder.ToString());

        UnityEngine.Debug.Log(Localization.StringTable.rr() + filePath);
    }

    /// <summary>
    /// Restricts the BinaryFormatter in Start to the int[] type. Any other type name in the stream
    /// makes deserialization fail with a SerializationException that carries that name.
    /// </summary>
    sealed class IntArrayBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName)
            {
                return typeof(int[]);
            }
            throw new SerializationException(typeName);
        }
    }
}

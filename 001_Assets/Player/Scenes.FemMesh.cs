// The editor's slab-analysis tools (FemMeshController): its panel inputs with their option lists, the result groups,
// the buttons wired to its jobs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDataReader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ST = Localization.StringTable;

public static partial class Scenes
{
    // The network data the scene holds: the weight and bias workbooks shipped beside the program (sheets
    // name-rows-cols / name-count), the same data as FemNetController's.
    static List<double[,]> Matrices(string file)
    {
        // Each sheet of the workbook becomes one matrix, in sheet order.
        var list = new List<double[,]>();
        using var reader = ExcelReaderFactory.CreateReader(File.OpenRead(Path.Combine(Application.dataPath, "Resources", "FEMnet", file + ".xlsx")));
        do
        {
            // The sheet name carries the size. "W-64-3" gives a 64×3 matrix; "b-64" gives 64×1.
            string[] size = reader.Name.Split('-');
            var m = new double[int.Parse(size[1]), size.Length > 2 ? int.Parse(size[2]) : 1];
            // Rows are read until the matrix is full or the sheet ends. A short sheet leaves
            // zeros, extra rows are ignored, and blank cells read as 0.
            for (int r = 0; r < m.GetLength(0) && reader.Read(); r++)
                for (int c = 0; c < m.GetLength(1); c++)
                    m[r, c] = reader.IsDBNull(c) ? 0 : reader.GetDouble(c);
            list.Add(m);
        } while (reader.NextResult());
        return list;
    }

    /// <summary>
    /// Keeps the first column of each sheet, giving one array per sheet with as many entries as
    /// rows.
    /// </summary>
    static List<double[]> Vectors(string file) => Matrices(file).Select(m => Enumerable.Range(0, m.GetLength(0)).Select(r => m[r, 0]).ToArray()).ToList();

    static partial void BimFemMesh()
    {
        var fem = Add<FemMeshController>();
        fem.FEMsize = Options(fem, "FEMsize", "200", "300", "400", "500", "100");
        fem.resCSM = Options(fem, "resCSM", "10", "20", "5");
        fem.Kvremen = Options(fem, "Kvremen", "1.2", "1.3", "1.4");
        fem.Kpost = Options(fem, "Kpost", "1.1", "1.2", "1.3");
        fem.CrackGap = Options(fem, "CrackGap", ST.kkt(), ST.kku(), ST.kkv());
        fem.GradeDropdown = Options(fem, "GradeDropdown", ST.hjv(), ST.hjw(), ST.hju(), ST.hjx());
        // The concrete options start from a different entry than the building panel's list, so
        // equal indices don't name the same class in both panels.
        fem.wallBetonKlassVert = Options(fem, "wallBetonKlassVert", ST.gzc(), ST.gza(), ST.gzb(), ST.gzd(), ST.gze(), ST.gzf(), ST.gzg(), ST.gzh(),
            ST.gzi(), ST.gzj(), ST.gzk(), ST.gzl(), ST.gzm(), ST.gzn());
        fem.wallDminVert = Options(fem, "wallDminVert", "12", "10", "14", "16", "18", "20");
        fem.wallDminHor = Options(fem, "wallDminHor", "8", "10", "12");
        fem.Diagramma = Options(fem, "Diagramma", "-", "Tension", "Mx", "My", "CSM", "AxBottom", "AyBottom", "AxTop", "AyTop", "Cracks");
        fem.Diagramma.onValueChanged.AddListener(_ => fem.ShowSelectedDiagram());
        // Each input's default text is set before the input is stored, by reflection, in the
        // public field of the same name.
        foreach (var (field, value) in new[] { ("Nvremen", "150"), ("Npost", "100"), ("CoverInput", "25"), ("wallZahitniy", "25"), ("InputLength", "11700, 6000") })
        {
            var input = Child<TMP_InputField>(fem, field);
            input.text = value;
            typeof(FemMeshController).GetField(field).SetValue(fem, input);
        }
        fem.NumFEM = Child<TextMeshProUGUI>(fem, "NumFEM");
        fem.NumFEM.text = ST.ds();
        foreach (string t in new[] { "wallArmOptim", "CutLengthToggle", "TrimToggle", "BackgroundAsToggle", "BottomAsXToggle", "BottomAsYToggle", "AsVerhX", "AsVerhY" })
            typeof(FemMeshController).GetField(t).SetValue(fem, Child<Toggle>(fem, t));
        // SetIsOnWithoutNotify turns both bottom toggles on without calling their listeners.
        fem.BottomAsXToggle.SetIsOnWithoutNotify(true);
        fem.BottomAsYToggle.SetIsOnWithoutNotify(true);
        // The progress bar is shared with the FemNetController. If none is in the scene yet,
        // FindObjectOfType returns null and this line throws.
        fem.progressBar = Object.FindObjectOfType<FemNetController>().progressBar;
        fem.InfoPanel = Child<Image>(fem, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(fem.InfoPanel.GetComponent<Image>(), "Text");
        fem.InfoPanel.SetActive(false);
        fem.SolveFon = Child<Image>(fem, "SolveFon").gameObject;
        fem.SolveFon.SetActive(false);

        Wire(Child<Button>(fem, "Run"), fem, "RunSmartCity", fem.RunSmartCity);
        fem.ClearButton = Child<Button>(fem, "ClearButton");
        Wire(fem.ClearButton, fem, "ClearSnartCity", fem.ClearSnartCity);
        Wire(Child<Button>(fem, "WallCages"), fem, "RebuildRebarMeshes", fem.RebuildRebarMeshes);
        Wire(Child<Button>(fem, "WallCagesFromBounds"), fem, "RebuildAllWallsLog", fem.RebuildAllWallsLog);
        Wire(Child<Button>(fem, "UnifyWallLoads"), fem, "UpdateWallNames", fem.UpdateWallNames);
        Wire(Child<Button>(fem, "UnifyPylonLoads"), fem, "GroupAndTagPylons", fem.GroupAndTagPylons);
        Wire(Child<Button>(fem, "Animation"), fem, "CaptureCameraAndStart", fem.CaptureCameraAndStart);
        fem.computeShaderData = new SupportFeaturesShader();
        fem.computeShader = new DiagramShader();
        // All three network slots hold one shared NetworkShader instance.
        fem.FEMnetPRO = fem.FEMnetV2 = fem.FEMnetMini = new NetworkShader();
        // ExcelDataReader needs the code-page encodings registered before the first workbook is
        // opened, so this line must stay ahead of the first Matrices call.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The first four weight sheets and the first four bias sheets fill the four layer slots in
        // sheet order. A workbook with fewer than four sheets throws ArgumentOutOfRange.
        var w = Matrices("WeightsFz");
        var b = Vectors("BiasFz");
        (fem.kMatrixX, fem.kMatrixY, fem.kMatrixZ, fem.kMatrixW, fem.bias1, fem.bias2, fem.bias3, fem.bias4) = (w[0], w[1], w[2], w[3], b[0], b[1], b[2], b[3]);
        w = Matrices("WeightsMx");
        b = Vectors("BiasMx");
        (fem.mxMatrixA, fem.mxMatrixB, fem.mxMatrixC, fem.mxMatrixD, fem.bias1Mx, fem.bias2Mx, fem.bias3Mx, fem.bias4Mx) = (w[0], w[1], w[2], w[3], b[0], b[1], b[2], b[3]);
        w = Matrices("WeightsMy");
        b = Vectors("BiasMy");
        (fem.myMatrixA, fem.myMatrixB, fem.myMatrixC, fem.myMatrixD, fem.bias1My, fem.bias2My, fem.bias3My, fem.bias4My) = (w[0], w[1], w[2], w[3], b[0], b[1], b[2], b[3]);
        fem.momentToAsComputeShader = new MomentToAsShader();
        fem.binComputeShader = new BinShader();
        fem.SCMshader = Shader.Find("Unlit/Texture");
        fem.PylonMat = new Material(Shader.Find("Standard")) { name = "PylonMat" };
        fem.RebarMat = new Material(Shader.Find("Standard")) { name = "RebarMat" };
        fem.wallRebarMat = new Material(Shader.Find("Standard")) { name = "wallRebarMat" };
        fem.zoneMaterial = new Material(Shader.Find("Standard")) { name = "zoneMaterial" };
        // the diagram planes' prefab: a plane whose collider the heat-map probe reads, kept out of the scene
        var prefabs = new GameObject("FemMeshPrefabs");
        // The holder is inactive, so the plane parented under it stays out of the live scene.
        // Passing false to SetParent keeps its local transform.
        prefabs.SetActive(false);
        fem.FEMnetTextures = GameObject.CreatePrimitive(PrimitiveType.Plane);
        fem.FEMnetTextures.transform.SetParent(prefabs.transform, false);
        // A camera is added at (0, 20, -20) only when Camera.main finds none.
        if (Camera.main == null)
            Add<Camera>("Main Camera").transform.position = new Vector3(0, 20, -20);
    }
}

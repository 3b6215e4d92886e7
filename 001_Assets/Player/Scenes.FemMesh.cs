// The editor's slab-analysis tools (FemMeshController): its panel inputs with their option lists, the result groups,
// the buttons wired to its jobs.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ST = Localization.StringTable;

public static partial class Scenes
{
    static TMP_Dropdown Options(Component parent, string name, params string[] options)
    {
        var d = Child<TMP_Dropdown>(parent, name);
        d.options = options.Select(o => new TMP_Dropdown.OptionData(o)).ToList();
        return d;
    }

    static partial void BimFemMesh()
    {
        var fem = Add<FemMeshController>();
        fem.FEMsize = Options(fem, "FEMsize", "200", "300", "400", "500", "100");
        fem.resCSM = Options(fem, "resCSM", "10", "20", "5");
        fem.Kvremen = Options(fem, "Kvremen", "1.2", "1.3", "1.4");
        fem.Kpost = Options(fem, "Kpost", "1.1", "1.2", "1.3");
        fem.CrackGap = Options(fem, "CrackGap", ST.kkt(), ST.kku(), ST.kkv());
        fem.GradeDropdown = Options(fem, "GradeDropdown", ST.hjv(), ST.hjw(), ST.hju(), ST.hjx());
        fem.wallBetonKlassVert = Options(fem, "wallBetonKlassVert", ST.gzc(), ST.gza(), ST.gzb(), ST.gzd(), ST.gze(), ST.gzf(), ST.gzg(), ST.gzh(),
            ST.gzi(), ST.gzj(), ST.gzk(), ST.gzl(), ST.gzm(), ST.gzn());
        fem.wallDminVert = Options(fem, "wallDminVert", "12", "10", "14", "16", "18", "20");
        fem.wallDminHor = Options(fem, "wallDminHor", "8", "10", "12");
        fem.Diagramma = Options(fem, "Diagramma", "-", "Tension", "Mx", "My", "CSM", "AxBottom", "AyBottom", "AxTop", "AyTop", "Cracks");
        fem.Diagramma.onValueChanged.AddListener(_ => fem.ShowSelectedDiagram());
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
        fem.BottomAsXToggle.SetIsOnWithoutNotify(true);
        fem.BottomAsYToggle.SetIsOnWithoutNotify(true);
        fem.progressBar = Child<Image>(fem, "progressBar");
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
        fem.momentToAsComputeShader = new MomentToAsShader();
        fem.binComputeShader = new BinShader();
        fem.SCMshader = Shader.Find("Unlit/Texture");
        fem.PylonMat = new Material(Shader.Find("Standard")) { name = "PylonMat" };
        fem.RebarMat = new Material(Shader.Find("Standard")) { name = "RebarMat" };
        fem.wallRebarMat = new Material(Shader.Find("Standard")) { name = "wallRebarMat" };
        fem.zoneMaterial = new Material(Shader.Find("Standard")) { name = "zoneMaterial" };
        if (Camera.main == null)
            Add<Camera>("Main Camera").transform.position = new Vector3(0, 20, -20);
    }
}

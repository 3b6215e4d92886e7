// The editor's pylon tools: the pylon panel (PylonController) with its geometry, rebar, load and design fields, the
// progress screen, the results list window (PylonListWindow), the scene selection (SelectionManager, with its polygon
// editor) and the slab builder (OpenSave); a camera looking down on the ground plane for placing and picking.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ST = Localization.StringTable;

public static partial class Scenes
{
    /// <summary>
    /// Builds the list through the static Options, which replaces the dropdown's entries, then
    /// selects by zero-based index.
    /// </summary>
    static TMP_Dropdown PylonOptions(Component parent, string name, int value, params string[] options)
    {
        var dropdown = Options(parent, name, options);
        dropdown.value = value;
        return dropdown;
    }

    /// <summary>
    /// Each call makes a new Standard-shader material named after its role, so no two fields share
    /// one instance.
    /// </summary>
    static Material PylonMat(string name) => new Material(Shader.Find("Standard")) { name = name };

    /// <summary>
    /// Builds the pylon tools around one OpenSave and one SelectionManager. The path editor, the
    /// list window and the pylon panel all point back to these two, and later groups find the same
    /// two with FindObjectOfType.
    /// </summary>
    static partial void BimPylon()
    {
        // The camera sits 30 units up and is turned 90° about X, so it looks straight down at the
        // ground plane. Its tag lets Camera.main find it in later groups.
        if (Camera.main == null)
        {
            var camera = Add<Camera>("Main Camera");
            camera.gameObject.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 30f, 0f);
            camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }

        var os = Add<OpenSave>();
        os.WallMat = PylonMat("WallMat");
        os.WallArchMat = PylonMat("WallArchMat");

        // The main-geometry mask spans two layers named by the string table; the polygon points
        // have a layer of their own for the editor.
        var selection = Add<SelectionManager>();
        selection.selectionLayersMainGeom = LayerMask.GetMask(ST.ghg(), ST.ftx());
        selection.selectionLayersPlanePoints = LayerMask.GetMask(AppInfo.polygonPointName);
        selection.highlightMaterial = PylonMat("highlightMaterial");
        selection.ignoreUIPanels = new List<RectTransform>();
        var editor = Child<PathEditor>(selection, "Editor");
        editor.selectionManager = selection;
        editor.OS = os;
        editor.lineMaterial = PylonMat("lineMaterial");
        editor.pointMaterial = PylonMat("pointMaterial");
        editor.tempPointMaterial = PylonMat("tempPointMaterial");
        selection.Editor = editor;

        var list = Add<PylonListWindow>();
        list.WindowRoot = Child<Image>(list, "WindowRoot").gameObject;
        // The rows container is placed inside the window root, so hiding the window also hides
        // every row under it.
        list.RowsRoot = Child<Image>(list.WindowRoot.GetComponent<Image>(), "Rows").transform;
        list.RowPrefab = Child<Image>(list, "RowPrefab").gameObject;
        foreach (string cell in new[] { ST.jeg(), ST.jeh(), ST.jei(), ST.jej() })
            Child<TextMeshProUGUI>(list.RowPrefab.GetComponent<Image>(), cell);
        list.RowPrefab.SetActive(false);
        list.SearchInput = Child<TMP_InputField>(list, "SearchInput");
        list.StatusFilterDropdown = Child<TMP_Dropdown>(list, "StatusFilterDropdown");
        list.FloorFilterDropdown = Child<TMP_Dropdown>(list, "FloorFilterDropdown");
        list.SectionFilterDropdown = Child<TMP_Dropdown>(list, "SectionFilterDropdown");
        list.SortDropdown = Child<TMP_Dropdown>(list, "SortDropdown");
        list.SummaryText = Child<TextMeshProUGUI>(list, "SummaryText");
        list.SelectedInfoText = Child<TextMeshProUGUI>(list, "SelectedInfoText");
        list.SelectedPylonMaterial = PylonMat("SelectedPylonMaterial");
        list.SelectionManager = selection;
        Wire(Child<Button>(list, "ClearFilters"), list, "ClearFilters", list.ClearFilters);

        var pylon = Add<PylonController>();
        // The pylon panel shares the one selection, OpenSave and list window built above.
        pylon.SceneController = selection;
        pylon.OS = os;
        pylon.PylonDesignTableWindow = list;
        pylon.SolverFon = Child<Image>(pylon, "SolverFon").gameObject;
        pylon.SolverFon.SetActive(false);
        pylon.ProgressSlider = Child<RangeSlider>(pylon, "ProgressSlider");
        pylon.InfoPanel = Child<Image>(pylon, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(pylon.InfoPanel.GetComponent<Image>(), "Text");
        pylon.InfoPanel.SetActive(false);
        pylon.namePylon = Child<TextMeshProUGUI>(pylon, "namePylon").gameObject;
        // The pylon name label is one object held by both the pylon panel and the selection.
        selection.namePylon = pylon.namePylon;
        pylon.PlaneMat = PylonMat("PlaneMat");
        pylon.PylonMat = PylonMat("PylonMat");
        pylon.RebarMat = PylonMat("RebarMat");
        pylon.CombineMat = PylonMat("CombineMat");
        pylon.NoOptimalMat = PylonMat("NoOptimalMat");

        // geometry and rebar (mm), loads (kN, kN·m), design settings, as the panel opens
        pylon.ZcoordPilon = Field(pylon, "ZcoordPilon", "0");
        pylon.widthPilon = Field(pylon, "widthPilon", "400");
        pylon.lengthPilon = Field(pylon, "lengthPilon", "400");
        pylon.hightPilon = Field(pylon, "hightPilon", "3000");
        pylon.thiknesPilon = Field(pylon, "thiknesPilon", "30");
        pylon.angleOfRotation = Field(pylon, "angleOfRotation", "0");
        pylon.numRebarX = Field(pylon, "numRebarX", "3");
        pylon.DiamRebarX = Field(pylon, "DiamRebarX", "16");
        pylon.DiamRebarTrans1 = Field(pylon, "DiamRebarTrans1", "8");
        pylon.StepTransRein1 = Field(pylon, "StepTransRein1", "200");
        pylon.NormalForceInput = Field(pylon, "NormalForceInput", "2000");
        pylon.BendingMomentInput = Field(pylon, "BendingMomentInput", "0");
        pylon.Q = Field(pylon, "Q", "0");
        pylon.Excentrisitet = Field(pylon, "Excentrisitet", "0");
        pylon.MinProcArm = Field(pylon, "MinProcArm", "0.1");
        pylon.MaxProcArm = Field(pylon, "MaxProcArm", "4");
        pylon.MinShagArm = Field(pylon, "MinShagArm", "50");
        pylon.NumPylonIter = Field(pylon, "NumPylonIter", "5");
        pylon.NumSubPylonIter = Field(pylon, "NumSubPylonIter", "20");
        pylon.NumLevel = Field(pylon, "NumLevel", "10");
        pylon.PlateH = Field(pylon, "PlateH", "200");
        // These two fields hold comma-separated decimal lists, written with a point as the
        // separator.
        pylon.inputHList = Field(pylon, "inputHList", "0.2,0.25,0.3,0.35,0.4,0.5,0.6,0.8,1,1.2,1.5,2,2.5,3");
        pylon.inputDarm = Field(pylon, "inputDarm", "0.012,0.016,0.02,0.025,0.032");
        pylon.PylonSectionRecalcFloorsV3 = Field(pylon, "PylonSectionRecalcFloorsV3", "1");
        pylon.stepX = Field(pylon, "stepX", "6000");
        pylon.numX = Field(pylon, "numX", "0");
        pylon.stepY = Field(pylon, "stepY", "3000");
        pylon.numY = Field(pylon, "numY", "0");
        pylon.stepZ = Field(pylon, "stepZ", "6000");
        pylon.numZ = Field(pylon, "numZ", "0");
        // The fourteen concrete class names come from the string table. Both concrete dropdowns
        // use this same list with index 4, its fifth entry.
        string[] concrete = { ST.haw(), ST.hax(), ST.hay(), ST.haz(), ST.hba(), ST.hbb(), ST.hbc(), ST.hbd(), ST.hbe(), ST.hbf(), ST.hbg(), ST.hbh(), ST.hbi(), ST.hbj() };
        pylon.BetonKlass = PylonOptions(pylon, "BetonKlass", 4, concrete);
        pylon.BetonKlassProdav = PylonOptions(pylon, "BetonKlassProdav", 4, concrete);
        // Index 2 selects "A500". The frames and height dropdowns both start at index 0, which is
        // "0".
        pylon.ArmKlass = PylonOptions(pylon, "ArmKlass", 2, "A240", "A400", "A500", "A600");
        pylon.KarkasiProdav = PylonOptions(pylon, "KarkasiProdav", 0, "0", "1");
        pylon.HeightDropdown = PylonOptions(pylon, "HeightDropdown", 0, "0", "3000", "6000", "9000", "12000", "15000", "18000", "21000", "24000", "27000");
        pylon.ArmOnOff = Child<Toggle>(pylon, "ArmOnOff");
        // Only the rebar toggle is switched on; the two optimisation toggles keep their default
        // state.
        pylon.ArmOnOff.isOn = true;
        pylon.ArmOptim = Child<Toggle>(pylon, "ArmOptim");
        pylon.BetonOptimOnOff = Child<Toggle>(pylon, "BetonOptimOnOff");

        // These buttons are stored in Wired as "PylonController.<method>", for example
        // "PylonController.RunSolver".
        Wire(Child<Button>(pylon, "GreatePylonRebar"), pylon, "GreatePylonRebar", pylon.GreatePylonRebar);
        Wire(Child<Button>(pylon, "ApplyPylonParameters"), pylon, "ApplyPylonParameters", pylon.ApplyPylonParameters);
        Wire(Child<Button>(pylon, "CalculatePylon"), pylon, "CalculatePylon", pylon.CalculatePylon);
        Wire(Child<Button>(pylon, "ModifiPilon"), pylon, "ModifiPilon", pylon.ModifiPilon);
        Wire(Child<Button>(pylon, "RunSolver"), pylon, "RunSolver", pylon.RunSolver);
        Wire(Child<Button>(pylon, "ModifiAllPilon"), pylon, "ModifiAllPilon", pylon.ModifiAllPilon);
        Wire(Child<Button>(pylon, "ModifiAllPilon_V3"), pylon, "ModifiAllPilon_V3", pylon.ModifiAllPilon_V3);
        Wire(Child<Button>(pylon, "ShowDesignTable"), pylon, "ShowDesignTable", pylon.ShowDesignTable);
        Wire(Child<Button>(pylon, "SaveDesignReport"), pylon, "SaveDesignReport", pylon.SaveDesignReport);
        Wire(Child<Button>(pylon, "arrayObgect"), pylon, "arrayObgect", pylon.arrayObgect);
    }
}

// The editor's modelling tools: slabs, openings and load areas (SurfaceCutter), axes (WallDrawer), pylon areas
// (PilonAreaBuilder), the base plane level (PlaneLevelSetup), the view switches (PlaneViewController), the ground
// (GroundGenerator), the estimate (MaterialEstimator), the pylon layout generator (SolveController) and the IFC export.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Builds the modelling tools and ties them to objects that earlier groups created. It looks up
    /// a SelectionManager and a BuildingCalculator with FindObjectOfType, so both must already be
    /// in the scene when this runs; in Bim it is the last group called.
    /// </summary>
    static partial void BimModelling()
    {
        if (Camera.main == null)
            Add<Camera>("Main Camera").transform.position = new Vector3(0, 20, -20);
        // One unlit shader backs every material made below, but each tool gets its own Material
        // instance, so changing one tool's material leaves the others untouched.
        var matUnlit = Shader.Find("Unlit/Color");

        // Add names the object after the type, so this tool's buttons are stored in Wired under
        // keys such as "SurfaceCutter.OnEditPlane".
        var cutter = Add<SurfaceCutter>();
        cutter.PlanePanel = Child<Image>(cutter, "PlanePanel").gameObject;
        cutter.HolePlanePanel = Child<Image>(cutter, "HolePlanePanel").gameObject;
        cutter.PipePanel = Child<Image>(cutter, "PipePanel").gameObject;
        cutter.Hlevel = Field(cutter, "Hlevel", "0");
        // The four level heights are in millimetres; the tools read them back as strings from the
        // dropdown entries.
        cutter.ThicknessDropdown = Options(cutter, "ThicknessDropdown", "0", "3300", "6600", "9900");
        cutter.hplit = Field(cutter, "hplit", "200");
        cutter.hplit2 = Field(cutter, "hplit2", "200");
        cutter.Ahole = Field(cutter, "Ahole", "1000");
        cutter.Bhole = Field(cutter, "Bhole", "1000");
        cutter.Load = Field(cutter, "Load", "5");
        // The three materials are set through reflection by field name. Each name must match a
        // public field of SurfaceCutter exactly, otherwise GetField returns null and SetValue
        // throws. Each material takes its field's name.
        foreach (string m in new[] { "PlaneAnchorMat", "PlaneMatEdit", "PlaneMat" })
            typeof(SurfaceCutter).GetField(m).SetValue(cutter, new Material(matUnlit) { name = m });
        // One panel open at a time (the tools read the open one's fields): a tab button each, the slab's open first.
        GameObject[] panels = { cutter.PlanePanel, cutter.HolePlanePanel, cutter.PipePanel };
        foreach (GameObject panel in panels)
            Wire(Child<Button>(cutter, panel.name + "Tab"), panel.transform, "SetActive", () => { foreach (GameObject p in panels) p.SetActive(p == panel); });
        // Hiding the hole and load panels after wiring leaves the slab panel as the only one open
        // when the scene starts.
        cutter.HolePlanePanel.SetActive(false);
        cutter.PipePanel.SetActive(false);
        // The edit buttons are children of their panels, so each can be pressed only while its tab
        // is open.
        Wire(Child<Button>(cutter.PlanePanel.transform, "OnEditPlane"), cutter, "OnEditPlane", cutter.OnEditPlane);
        Wire(Child<Button>(cutter.HolePlanePanel.transform, "OnEditHolePlane"), cutter, "OnEditHolePlane", cutter.OnEditHolePlane);
        Wire(Child<Button>(cutter.HolePlanePanel.transform, "OnEditHolePlane2"), cutter, "OnEditHolePlane2", cutter.OnEditHolePlane2);
        Wire(Child<Button>(cutter.PipePanel.transform, "OnEditLoadArea"), cutter, "OnEditLoadArea", cutter.OnEditLoadArea);
        // The selection picks the cutter's slabs too, so that their outline can be edited.
        Object.FindObjectOfType<SelectionManager>().selectionLayersMainGeom |= LayerMask.GetMask("PlaneMap");

        // The wall tool gets its own panel, its four level heights and default sizes in
        // millimetres, and four tag fields that default to 12, 200, 12 and 200.
        var walls = Add<WallEditor>();
        walls.WallPanel = Child<Image>(walls, "WallPanel").gameObject;
        walls.HeightDropdown = Options(walls, "HeightDropdown", "0", "3300", "6600", "9900");
        walls.LengthInput = Field(walls, "LengthInput", "200");
        walls.HeightInput = Field(walls, "HeightInput", "3000");
        walls.ExtraInput = Field(walls, "ExtraInput", "0");
        walls.FirstTagInput = Field(walls, "FirstTagInput", "12");
        walls.SecondTagInput = Field(walls, "SecondTagInput", "200");
        walls.ThirdTagInput = Field(walls, "ThirdTagInput", "12");
        walls.FourthTagInput = Field(walls, "FourthTagInput", "200");
        // This is the same SelectionManager whose mask was widened just above, so wall editing and
        // slab outlines share one selection.
        walls.selectionManager = Object.FindObjectOfType<SelectionManager>();
        Wire(Child<Button>(walls, "OnEditWall"), walls, "OnEditWall", walls.OnEditWall);
        Wire(Child<Button>(walls, "EditWall"), walls, "EditWall", walls.EditWall);

        // The axis tool draws with its own unlit material and reads its scale from a dropdown of
        // the same four level heights; its label field starts at "1".
        var axes = Add<WallDrawer>();
        axes.lineMat = new Material(matUnlit);
        axes.OsiPanel = Child<Image>(axes, "OsiPanel").gameObject;
        axes.ScaleDropdown = Options(axes, "ScaleDropdown", "0", "3300", "6600", "9900");
        axes.LabelInput = Field(axes, "LabelInput", "1");
        axes.UItext = Child<TextMeshProUGUI>(axes, "UItext").gameObject;
        Wire(Child<Button>(axes, "FlipOsiToggleA"), axes, "FlipOsiToggleA", axes.FlipOsiToggleA);
        Wire(Child<Button>(axes, "ClearOverlay"), axes, "ClearOverlay", axes.ClearOverlay);

        // This tool uses legacy Text and InputField controls instead of TMP ones. The index label
        // starts at "1" and the radius at "3".
        var area = Add<PilonAreaBuilder>();
        area.index2 = Child<Text>(area, "index2");
        area.index2.text = "1";
        area.radius = Child<InputField>(area, "radius");
        area.radius.text = "3";
        Wire(Child<Button>(area, "AreaPilon"), area, "AreaPilon", area.AreaPilon);
        Wire(Child<Button>(area, "RebuildAnchorsNear"), area, "RebuildAnchorsNear", area.RebuildAnchorsNear);
        Wire(Child<Button>(area, "SplitMeshIntoTrianglesThird"), area, "SplitMeshIntoTrianglesThird", area.SplitMeshIntoTrianglesThird);

        var level = Add<PlaneLevelSetup>();
        level.minuendInput = Field(level, "minuendInput", "3300");
        level.subtrahendInput = Field(level, "subtrahendInput", "0");
        level.differenceLabel1 = Child<TextMeshProUGUI>(level, "differenceLabel1").gameObject;
        level.differenceLabel2 = Child<TextMeshProUGUI>(level, "differenceLabel2").gameObject;
        level.differenceLabel3 = Child<TextMeshProUGUI>(level, "differenceLabel3").gameObject;
        level.baseInput = Field(level, "baseInput", "0");
        level.topInput = Field(level, "topInput", "3300");
        level.planeHeightInput = Field(level, "planeHeightInput", "300");
        level.levelDropdown = Child<TMP_Dropdown>(level, "levelDropdown");
        level.PlaneGround = GameObject.CreatePrimitive(PrimitiveType.Plane);
        level.PlaneGround.name = "PlaneGround";
        Wire(Child<Button>(level, "Changer1"), level, "Changer1", level.Changer1);
        Wire(Child<Button>(level, "RefreshDropdown"), level, "RefreshDropdown", level.RefreshDropdown);

        var view = Add<PlaneViewController>();
        view.BasePlane = level.PlaneGround;
        view.GO = Camera.main.gameObject;
        // The camera's WireframeController starts disabled, so the scene opens in normal shading.
        Camera.main.gameObject.AddComponent<WireframeController>().enabled = false;
        Wire(Child<Button>(view, "ToggleBasePlane"), view, "ToggleBasePlane", view.ToggleBasePlane);
        Wire(Child<Button>(view, "ToggleViewComponent"), view, "ToggleViewComponent", view.ToggleViewComponent);

        var ground = Add<GroundGenerator>();
        ground.groundMaterial = new Material(matUnlit);
        // The GroundHeights instance is created in C# and set into the compute-shader field. The
        // mesh size dropdown offers 500, 1000 and 2000.
        ground.groundComputeShader = new GroundHeights();
        ground.timer = Child<TextMeshProUGUI>(ground, "timer");
        ground.NumFEM = Child<TextMeshProUGUI>(ground, "NumFEM");
        ground.FEMsize = Options(ground, "FEMsize", "500", "1000", "2000");
        ground.floorSlabPrefix = Localization.StringTable.pm();
        Wire(Child<Button>(ground, "RunCreateGround"), ground, "RunCreateGround", ground.RunCreateGround);
        Wire(Child<Button>(ground, "CLearGround"), ground, "CLearGround", ground.CLearGround);

        var estimate = Add<MaterialEstimator>();
        // Each listed name has to be a public field of MaterialEstimator. Fields starting with
        // "Coast" get "10000" and the rest get "10": "CoastArm" becomes "10000" and
        // "ProcentArmWall" becomes "10".
        foreach (string f in new[] { "ProcentArm", "ProcentArmPlita", "ProcentArmPylon", "ProcentArmWall", "CoastBetona", "CoastArm", "CoastRabot" })
            typeof(MaterialEstimator).GetField(f).SetValue(estimate, Field(estimate, f, f.StartsWith("Coast") ? "10000" : "10"));
        // the summary is one panel: the estimate fills the building panel's fields
        BuildingCalculator calc = Object.FindObjectOfType<BuildingCalculator>();
        // Each name has to be a public field on both types. The estimator receives the
        // calculator's current field values, so wherever those are objects, both components point
        // at the same UI elements.
        foreach (string f in new[] { "Sbuilding", "VbetonaItog", "VbetonaPlit", "VbetonaPylons", "VbetonaWall", "RashodArmPlates", "RashodArmPylons", "RashodArmWall", "RashodItog", "Effectivnost", "CoastBulding" })
            typeof(MaterialEstimator).GetField(f).SetValue(estimate, typeof(BuildingCalculator).GetField(f).GetValue(calc));
        Wire(Child<Button>(estimate, "CalculateModel"), estimate, "CalculateModel", estimate.CalculateModel);

        var solve = Add<SolveController>();
        // An existing OpenSave is reused, and a new one is added only when the lookup returns
        // nothing. In Bim, BimPylon has already added one.
        solve.OS = Object.FindObjectOfType<OpenSave>() ?? Add<OpenSave>();
        solve.FNE = Object.FindObjectOfType<FemNetController>();
        // When no FemNetController is in the scene, the progress bar stays null instead of
        // throwing here.
        solve.progressBar = solve.FNE != null ? solve.FNE.progressBar : null;
        solve.PilonA = Field(solve, "PilonA", "200");
        solve.PilonB = Field(solve, "PilonB", "1000");
        solve.NumIteration = Field(solve, "NumIteration", "2");
        solve.PilonProlet = Child<Slider>(solve, "PilonProlet");
        // The maximum is raised before the value is set, so the start value of 6 is not clamped by
        // the slider's smaller default maximum. The same order holds for the other two sliders.
        solve.PilonProlet.maxValue = 12f;
        solve.PilonProlet.value = 6f;
        solve.Tolerance = Child<Slider>(solve, "Tolerance");
        solve.Tolerance.maxValue = 100f;
        solve.Tolerance.value = 15f;
        solve.StepGen = Child<Slider>(solve, "StepGen");
        solve.StepGen.maxValue = 5f;
        solve.StepGen.value = 1f;
        solve.FilePath = Child<TextMeshProUGUI>(solve, "FilePath");
        solve.FilePath.text = Localization.StringTable.NoDirectoryText();
        solve.FileName = Child<TextMeshProUGUI>(solve, "FileName");
        solve.FileName.text = "Layout";
        solve.ButtonLoad = Child<Button>(solve, "ButtonLoad");
        // The load button gets a text child holding the localized label.
        Child<TextMeshProUGUI>(solve.ButtonLoad, "Text").text = Localization.StringTable.LoadButtonText();
        solve.InfoPanel = Child<Image>(solve, "InfoPanel").gameObject;
        // This only creates a text child under the info panel; the result is not kept. The panel
        // stays hidden until the tool shows it.
        Child<TextMeshProUGUI>(solve.InfoPanel.GetComponent<Image>(), "Text");
        solve.InfoPanel.SetActive(false);
        // The load button starts the generator, so its Wired key is "SolveController.Generator".
        Wire(solve.ButtonLoad, solve, "Generator", solve.Generator);

        // The export tool's three buttons are stored under keys such as "ModelExporter.IfcExport".
        var export = Add<ModelExporter>();
        Wire(Child<Button>(export, "IfcExport"), export, "IfcExport", export.IfcExport);
        Wire(Child<Button>(export, "OpenModelFolder"), export, "OpenModelFolder", export.OpenModelFolder);
        Wire(Child<Button>(export, "OpenReportFolder"), export, "OpenReportFolder", export.OpenReportFolder);
    }
}

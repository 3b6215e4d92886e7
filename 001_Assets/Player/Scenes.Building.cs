// The editor scene's slab and building panel (BuildingCalculator) and the training-sample tool (GeometryBuilder):
// their objects, the panel's inputs with the options its dropdowns list, and the buttons wired to their methods.
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ST = Localization.StringTable;

public static partial class Scenes
{
    static partial void BimBuilding()
    {
        var calc = Add<BuildingCalculator>();
        calc.SolverFon = Child<Image>(calc, "SolverFon").gameObject;
        // Each hidden panel gets a child text named "Text", created before the panel is
        // deactivated.
        Child<TextMeshProUGUI>(calc.SolverFon.GetComponent<Image>(), "Text");
        calc.SolverFon.SetActive(false);
        calc.InfoPanel = Child<Image>(calc, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(calc.InfoPanel.GetComponent<Image>(), "Text");
        calc.InfoPanel.SetActive(false);
        calc.name = Child<TextMeshProUGUI>(calc, "SlabName").gameObject;
        calc.SizeRangeSlider = Child<RangeSlider>(calc, "SizeRangeSlider");

        calc.Nvremen = Field(calc, "Nvremen", "0.2");
        calc.Npost = Field(calc, "Npost", "0.5");
        calc.Kvremen = Options(calc, "Kvremen", "1.2", "1.3", "1.4");
        calc.Kpost = Options(calc, "Kpost", "1.1", "1.2", "1.3");
        calc.NumEtagey = Field(calc, "NumEtagey", "3");
        calc.HeightDropdown = Options(calc, "HeightDropdown", "2800", "3000", "3300", "3600");
        calc.FEMsize = Options(calc, "FEMsize", "500", "250", "1000");
        calc.Diagramma = Options(calc, "Diagramma", "-", "w", "Mx", "My", "As x bottom", "As y bottom", "As x top", "As y top", "N pylons");
        // Any change to the diagram dropdown calls PereklychenieIpyr, including a change made by
        // the shell's set command.
        calc.Diagramma.onValueChanged.AddListener(_ => calc.PereklychenieIpyr());
        calc.RebarClassDropdown = Options(calc, "RebarClassDropdown", ST.iax(), ST.iay(), ST.iaz(), ST.iba());
        // Index 1 selects the second of the four rebar-class options.
        calc.RebarClassDropdown.value = 1;
        calc.ReserveDropdown = Options(calc, "ReserveDropdown", "1.0", "1.1", "1.2");
        calc.CoverInput = Field(calc, "CoverInput", "30");
        calc.DiamFona = Options(calc, "DiamFona", "10", "12", "14", "16");
        calc.ShagFon = Options(calc, "ShagFon", "200", "150", "100");
        calc.TreshinaDiam = Options(calc, "TreshinaDiam", "10", "12", "16");
        calc.DminPylon = Options(calc, "DminPylon", "12", "16", "20");
        calc.DminWall = Options(calc, "DminWall", "10", "12", "16");
        calc.DminWallhor = Options(calc, "DminWallhor", "8", "10", "12");
        // Both concrete dropdowns share this fourteen-item list, and value 4 selects the fifth
        // entry in each.
        string[] concrete = { ST.gza(), ST.gzb(), ST.gzc(), ST.gzd(), ST.gze(), ST.gzf(), ST.gzg(), ST.gzh(), ST.gzi(), ST.gzj(), ST.gzk(), ST.gzl(), ST.gzm(), ST.gzn() };
        calc.BetonKlassVert = Options(calc, "BetonKlassVert", concrete);
        calc.BetonKlassVert.value = 4;
        calc.BetonKlassHor = Options(calc, "BetonKlassHor", concrete);
        calc.BetonKlassHor.value = 4;
        calc.TresinaStoikost = Options(calc, "TresinaStoikost", ST.hsk(), ST.hsl(), ST.hsm());
        calc.HeightUpperInput = Field(calc, "HeightUpperInput", "30");
        calc.HeightLowerInput = Field(calc, "HeightLowerInput", "30");
        calc.Hbok = Field(calc, "Hbok", "30");
        calc.NumIteraciy = Field(calc, "NumIteraciy", "100000");
        calc.TochnostReheniy = Field(calc, "TochnostReheniy", "0.001");
        // These result fields are found by name among public instance fields, and each gets a
        // control initialised to "0". A name missing from BuildingCalculator makes GetField return
        // null, and SetValue then throws.
        foreach (string field in new[] { "Sbuilding", "VbetonaItog", "VbetonaPlit", "VbetonaPylons", "VbetonaWall", "RashodArmPlates", "RashodArmPylons", "RashodArmWall", "RashodItog", "Effectivnost", "CoastBulding" })
            typeof(BuildingCalculator).GetField(field).SetValue(calc, Field(calc, field, "0"));
        // Each diagram root is an empty GameObject that starts inactive, assigned to the field of
        // the same name.
        foreach (string root in new[] { "displasment", "MomentXDiagram", "MomentYDiagram", "LowerAxisXObject", "Ayniz", "Axverh", "Ayverh", "LoadPylon1stFloor" })
        {
            var go = new GameObject(root);
            go.SetActive(false);
            typeof(BuildingCalculator).GetField(root).SetValue(calc, go);
        }

        Wire(Child<Button>(calc, "Calculate"), calc, "PreProcessor", calc.PreProcessor);
        Wire(Child<Button>(calc, "Building"), calc, "CombineToBuilding", calc.CombineToBuilding);
        Wire(Child<Button>(calc, "WallRebar"), calc, "BuildRebarCages", calc.BuildRebarCages);
        Wire(Child<Button>(calc, "Storeys"), calc, "CreateStoriesFromPylons", calc.CreateStoriesFromPylons);
        Wire(Child<Button>(calc, "SaveDataSet"), calc, "SaveDataSet", calc.SaveDataSet);
        Wire(Child<Button>(calc, "ClearResults"), calc, "ClearScene", calc.ClearScene);
        Wire(Child<Button>(calc, "ClearDiagrams"), calc, "ClearDiagramma", calc.ClearDiagramma);
        // BoundBox must exist before any click. The lambda reads calc.BoundBox when clicked, so a
        // later replacement of the field is the one used.
        calc.BoundBox = new GameObject("BoundBox");
        Wire(Child<Button>(calc, "SlabRebarFromBounds"), calc, "BuildScaledRebarFromBounds", () => calc.BuildScaledRebarFromBounds(calc.BoundBox));

        // the training-sample tool: the agent it moves and its inputs, a button per job, one tool per direction
        var geo = Add<GeometryBuilder>();
        // The object's name comes from the string table.
        geo.constr = new GameObject(ST.gam());
        geo.index2 = Child<Text>(geo, "index2");
        geo.index2.text = "1";
        geo.radius = Child<InputField>(geo, "radius");
        geo.radius.text = "0.3";
        geo.Step = Child<InputField>(geo, "Step");
        geo.Step.text = "0.5";
        geo.timepause = Child<InputField>(geo, "timepause");
        geo.timepause.text = "0.1";
        geo.Num = Child<InputField>(geo, "Num");
        geo.Num.text = "3";
        geo.NumSubIter = Child<InputField>(geo, "NumSubIter");
        geo.NumSubIter.text = "2";
        geo.Magnet = Child<Toggle>(geo, "Magnet");
        Wire(Child<Button>(geo, "BuildWallsFromLines"), geo, "BuildWallsFromLines", geo.BuildWallsFromLines);
        Wire(Child<Button>(geo, "CreatePilon2"), geo, "CreatePilon2", geo.CreatePilon2);
        Wire(Child<Button>(geo, "BuildAnchorsForPoints"), geo, "BuildAnchorsForPoints", geo.BuildAnchorsForPoints);
        Wire(Child<Button>(geo, "UpdateBoundsLabels"), geo, "UpdateBoundsLabels", geo.UpdateBoundsLabels);
        Wire(Child<Button>(geo, "BeginRandomize"), geo, "BeginRandomize", geo.BeginRandomize);
        Wire(Child<Button>(geo, "MoveAgent"), geo, "MoveAgent", geo.MoveAgent);
        Wire(Child<Button>(geo, "StopAllTasks"), geo, "StopAllTasks", geo.StopAllTasks);
        Wire(Child<Button>(geo, "ClearMarkers"), geo, "ClearMarkers", geo.ClearMarkers);
        // Nine direction tools each take a copy of every public instance field of the main
        // builder. Reference fields then point to the same input fields and toggle, so the tools
        // read the main panel's values. This copy runs after all of geo's fields are set; a field
        // set later would not reach the tools.
        foreach (string direction in new[] { ST.fzi(), ST.fzk(), ST.fzm(), ST.fzo(), ST.fzq(), ST.fzs(), ST.fzu(), ST.fzw(), ST.fzy() })
        {
            var tool = Child<GeometryBuilder>(geo, direction);
            foreach (FieldInfo f in typeof(GeometryBuilder).GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(tool, f.GetValue(geo));
            // Each direction tool has its own SaveLayout button, wired to that tool rather than to
            // geo.
            Wire(Child<Button>(tool, "SaveLayout"), tool, "SaveLayout", tool.SaveLayout);
        }
    }
}

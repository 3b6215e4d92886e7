// The editor's pile-raft tool (PileRaftSolver): its panel as the BIM scene held it. The piles panel and the
// slab-on-subgrade panel are two tabs (buttons wired to GameObject.SetActive); the plate kernel is the C# one.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Adds one PileRaftSolver and builds its two tab panels with sliders, inputs and dropdowns
    /// from the local helpers below; those helpers take a Transform so a control can sit under
    /// either panel or under the solver itself.
    /// </summary>
    static partial void BimPileRaft()
    {
        var solver = Add<PileRaftSolver>();
        solver.plateShader = new PlateSolver();
        solver.combinedMeshMaterial = new Material(Shader.Find("Standard"));
        // Inspector values: a raft with free edges on its piles; the plate's D from the panel's E.
        solver.boundary = PileRaftSolver.Boundary.Free;
        solver.useDirectD = false;

        // The holder is inactive, so the cylinder and cube under it are inactive in the hierarchy
        // and do not render or collide themselves.
        var prefabs = new GameObject("PileRaftPrefabs");
        prefabs.SetActive(false);
        solver.pilePrefab = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        solver.pilePrefab.transform.SetParent(prefabs.transform, false);
        solver.cellPrefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        solver.cellPrefab.transform.SetParent(prefabs.transform, false);

        // The piles panel starts open and the foundation panel hidden, so only one tab's controls
        // show at start.
        solver.SvaiPanel = Child<Image>(solver, "SvaiPanel").gameObject;
        solver.FondationPanel = Child<Image>(solver, "FondationPanel").gameObject;
        solver.FondationPanel.SetActive(false);
        // Each tab shows its own panel and hides the other. Because the target is the panel's
        // transform, the Wired keys are "SvaiPanel.SetActive" and "FondationPanel.SetActive".
        Wire(Child<Button>(solver, "PilesTab"), solver.SvaiPanel.transform, "SetActive",
            () => { solver.SvaiPanel.SetActive(true); solver.FondationPanel.SetActive(false); });
        Wire(Child<Button>(solver, "FoundationTab"), solver.FondationPanel.transform, "SetActive",
            () => { solver.FondationPanel.SetActive(true); solver.SvaiPanel.SetActive(false); });

        Transform piles = solver.SvaiPanel.transform, found = solver.FondationPanel.transform;
        solver.SliderNumIter = Slider(piles, "SliderNumIter", 1, 20, 3);
        solver.SliderMaxProcDelete = Slider(piles, "SliderMaxProcDelete", 0, 50, 10);
        solver.SliderShagSvay = Slider(piles, "SliderShagSvay", 10, 60, 25);
        // These sliders and the E input sit on the solver rather than on a panel, so they stay
        // visible whichever tab is open.
        solver.SliderIteration = Slider(solver.transform, "SliderIteration", 100, 100000, 20000);
        solver.SliderRelax = Slider(solver.transform, "SliderRelax", 0, 1, 0.6f);
        solver.SliderWclay = Slider(solver.transform, "SliderWclay", 0, 1, 0.5f);
        solver.DiamPile = Input(piles, "DiamPile", "400");
        solver.RdSvai = Input(piles, "RdSvai", "300");
        solver.OsadkaSvai = Input(piles, "OsadkaSvai", "40");
        // Index 2 selects "400" from the five sizes; the foundation's index 1 selects "500".
        solver.FEMsize = Options(piles, "FEMsize", 2, "200", "300", "400", "500", "600");
        solver.Ebetona = Input(solver.transform, "Ebetona", "3000000");
        solver.FEMsizeFondation = Options(found, "FEMsizeFondation", 1, "250", "500", "1000");
        solver.Vincler = Input(found, "Vincler", "1000");

        // Index 1 selects "Pile reactions". The listener is added after the value is set, so
        // ChoiseIpyri does not run while the scene is built.
        solver.IpyriDropdown = Options(solver.transform, "IpyriDropdown", 1, "Default", "Pile reactions", "Soil pressure out");
        solver.IpyriDropdown.onValueChanged.AddListener(_ => solver.ChoiseIpyri());
        Wire(Child<Button>(solver, "Optimization"), solver, "Optimization", solver.Optimization);
        Wire(Child<Button>(solver, "RUN"), solver, "RUN", solver.RUN);
        Wire(Child<Button>(solver, "ClearSmartPile"), solver, "ClearSmartPile", solver.ClearSmartPile);
        Wire(Child<Button>(solver, "UpdateParameters"), solver, "UpdateParameters", solver.UpdateParameters);

        // The minimum and maximum are set before the value, so a start value such as 20000 is not
        // clamped to the slider's default range.
        Slider Slider(Transform parent, string name, float min, float max, float value)
        {
            var slider = Child<Slider>(parent, name);
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            return slider;
        }

        TMP_InputField Input(Transform parent, string name, string text)
        {
            var input = Child<TMP_InputField>(parent, name);
            input.text = text;
            return input;
        }

        // Unlike the static Options, which replaces the list, this helper appends to it. The value
        // is set last, so the chosen index already exists.
        TMP_Dropdown Options(Transform parent, string name, int value, params string[] options)
        {
            var dropdown = Child<TMP_Dropdown>(parent, name);
            foreach (string o in options) dropdown.options.Add(new TMP_Dropdown.OptionData(o));
            dropdown.value = value;
            return dropdown;
        }
    }
}

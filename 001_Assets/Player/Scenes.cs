// The scenes of the app, as Unity's scene files held them (they are not in the first commit): for each scene name
// that MenuController loads, the objects with the scripts the scene holds and the references between them. Every
// other null inspector field gets a new object named after the field, as a scene would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ST = Localization.StringTable;

public static partial class Scenes
{
    // Buttons wired to a script's method: (object name, method) -> the button.
    public static readonly Dictionary<string, Button> Wired = new Dictionary<string, Button>();

    // The servers the app asks: settings pointed at this machine.
    public static string LicenseUrl => Environment.GetEnvironmentVariable("FEMNET_LICENSE_URL") ?? "http://127.0.0.1:8787/";

    /// <summary>
    /// Registers the three scenes that have builders. Three more names are registered with empty
    /// builders, so they load with no objects.
    /// </summary>
    public static void Register()
    {
        SceneManager.Register(ST.dpf(), Menu);
        SceneManager.Register(ST.dop(), Settings);
        SceneManager.Register(ST.dor(), Bim);
        foreach (string name in new[] { ST.dno(), ST.dot(), ST.dpg() })
            SceneManager.Register(name, () => { });
        // The second license gate reads the same server address as the menu's gate, including the
        // environment override.
        LicenseGate2.ApiUrl = LicenseUrl;
    }

    /// <summary>
    /// The new object is named after the component type when no name is given, and that name
    /// becomes the prefix of the object's Wired keys.
    /// </summary>
    static T Add<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// The parent is set with worldPositionStays false, so the child keeps a zero local position
    /// under its parent.
    /// </summary>
    static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    static TMP_InputField Field(Component parent, string name, string text)
    {
        var f = Child<TMP_InputField>(parent, name);
        f.text = text;
        return f;
    }

    /// <summary>
    /// The options list is replaced, not appended to. The selected index is not set here.
    /// </summary>
    static TMP_Dropdown Options(Component parent, string name, params string[] options)
    {
        var d = Child<TMP_Dropdown>(parent, name);
        d.options = options.Select(o => new TMP_Dropdown.OptionData(o)).ToList();
        return d;
    }

    /// <summary>
    /// The button is stored under "object.method". A second Wire with the same key overwrites the
    /// first entry, while both listeners stay on their buttons.
    /// </summary>
    static void Wire(Button button, Component target, string method, Action action)
    {
        button.onClick.AddListener(action);
        Wired[target.gameObject.name + "." + method] = button;
    }

    /// <summary>
    /// Fills every still-null inspector field of a script. It walks instance fields that are public
    /// or marked SerializeField; private fields declared in base classes are not returned by
    /// GetFields, so those stay as they are.
    /// </summary>
    static void Fill(MonoBehaviour script)
    {
        foreach (FieldInfo f in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType))
                continue;
            // A field already holding a live object is kept, so values set by the scene builders
            // are never replaced.
            if ((UnityEngine.Object)f.GetValue(script))
                continue;
            if (!typeof(GameObject).IsAssignableFrom(f.FieldType) && !typeof(Component).IsAssignableFrom(f.FieldType))
            {
                // Assets that are neither GameObjects nor Components get a new instance: a
                // Material gets a shaderless one named after the field, and other types use their
                // constructor, even a non-public one.
                f.SetValue(script, f.FieldType == typeof(Material) ? new Material((Shader)null) { name = f.Name } : Activator.CreateInstance(f.FieldType, true));
                continue;
            }
            // Object fields get a new child named after the field. A GameObject field takes the
            // child itself, a Transform field takes its transform, and any other component type is
            // added to the child.
            var go = new GameObject(f.Name);
            go.transform.SetParent(script.transform, false);
            if (f.FieldType == typeof(GameObject)) f.SetValue(script, go);
            else f.SetValue(script, f.FieldType == typeof(Transform) ? go.transform : go.AddComponent(f.FieldType));
        }
    }

    static void FillAll()
    {
        // Inactive objects are included, so hidden panels get filled too. The list is copied first
        // because filling adds new objects while it runs; those new components are not filled in
        // turn. Scripts from the engine's own assembly are skipped.
        foreach (MonoBehaviour b in Engine.RootObjects.SelectMany(g => g.GetComponentsInChildren<MonoBehaviour>(true)).ToList())
            if (b.GetType().Assembly != typeof(GameObject).Assembly)
                Fill(b);
    }

    /// <summary>
    /// Builds the start menu. Its one language dropdown is shared by the language, menu, license,
    /// rate and update components.
    /// </summary>
    public static void Menu()
    {
        Add<EventSystem>();
        var langvich = Add<Dropdown>("Langvich");
        var infoDate = Add<TextMeshProUGUI>("InfoDate");

        var language = Add<LanguageController>();
        language.Langvich = langvich;
        language.InfoDate = infoDate.gameObject;
        // Changing the language applies the choice and then records it.
        langvich.onValueChanged.AddListener(_ => { language.ChoseLangvich(); language.RecordLangVal(); });

        var menu = Add<MenuController>();
        menu.Langvich = langvich;
        menu.SaveOptions = Child<Toggle>(menu, "SaveOptions");

        var gate = Add<LicenseGate>();
        gate.apiUrl = LicenseUrl;
        gate.Langvich = langvich;
        gate.InfoDate = infoDate.gameObject;
        gate.RunBIM = Child<Button>(gate, "RunBIM").gameObject;
        gate.RunBIM.GetComponent<Button>().interactable = false;
        Wire(gate.RunBIM.GetComponent<Button>(), menu, "RunEdotor", menu.RunEdotor);
        gate.StatusConnect = Child<TextMeshProUGUI>(gate, "StatusConnect").gameObject;
        gate.ButtonLic = Child<Image>(gate, "ButtonLic").gameObject;
        gate.TextButton = Child<TextMeshProUGUI>(gate, "TextButton").gameObject;
        gate.FemnNetPro = Child<Toggle>(gate, "FemnNetPro");
        gate.FemnNetPro.interactable = false;
        gate.FemnNet = Child<Toggle>(gate, "FemnNet");
        // The default edition is switched on without notification, so OnAnyToggled does not run
        // while the menu is built.
        gate.FemnNet.SetIsOnWithoutNotify(true);
        gate.FemnNetMini = Child<Toggle>(gate, "FemnNetMini");
        foreach (Toggle t in new[] { gate.FemnNetPro, gate.FemnNet, gate.FemnNetMini })
            t.onValueChanged.AddListener(_ => gate.OnAnyToggled());
        gate.InfoPanel = Child<Image>(gate, "InfoPanel").gameObject;
        gate.InfoPanel.SetActive(false);

        var gpu = Add<GpuCompatibilityChecker>();
        gpu.RunButton = gate.RunBIM;
        gpu.InfoPanel = Child<Image>(gpu, "InfoPanel").gameObject;
        gpu.InfoPanel.SetActive(false);

        var welcome = Add<WelcomeScreen>();
        var rate = Add<RatePanelController>();
        rate.Langvich = langvich;
        rate.RatePanel = Child<Image>(rate, "RatePanel").gameObject;
        rate.RatePanel.SetActive(false);

        var dialog = Add<UpdateDialog>();
        dialog.Langvich = langvich;
        dialog.downloadButton = Child<Button>(dialog, "downloadButton");
        Child<TextMeshProUGUI>(dialog.downloadButton, "Text");
        dialog.cancelButton = Child<Button>(dialog, "cancelButton");
        Child<TextMeshProUGUI>(dialog.cancelButton, "Text");
        var updates = Add<UpdateChecker>();
        updates.updateDialog = dialog;

        Add<CubeRingAnimator>().cubeCount = 24;
        var camera = Add<CameraOrbit>("Main Camera");
        camera.target = new GameObject("Target").transform;
        Add<ImageLoader>();
        Add<QuaveZoUserLogger>();
        Add<VramMonitor2>();
        // FillAll runs last, after every explicit assignment, so only fields still null get
        // placeholder objects.
        FillAll();
    }

    public static void Settings()
    {
        Add<EventSystem>();
        var settings = Add<SettingsPanel>();
        // Each name must be a public GameObject field of SettingsPanel. It receives the object of
        // a Text that shows the default value.
        foreach (var (field, value) in new[] { ("NumFloors", "10"), ("Height", "3000"), ("FloorH", "300"), ("Load1", "100"), ("Load2", "100") })
        {
            Text text = Child<Text>(settings, field);
            text.text = value;
            typeof(SettingsPanel).GetField(field).SetValue(settings, text.gameObject);
        }
        settings.slider = Child<Slider>(settings, "slider");
        settings.slider.value = 0.5f;

        var fps = Add<FrameRateLimiter>();
        fps.MaxFPS = Child<TMP_InputField>(fps, "MaxFPS");
        fps.MaxFPS.text = "60";
        fps.MinFPS = Child<TMP_InputField>(fps, "MinFPS");
        fps.MinFPS.text = "15";

        var bench = Add<ComputeBenchmark>();
        bench.NumIter = Child<TMP_InputField>(bench, "NumIter");
        bench.NumIter.text = "1000";

        var vram = Add<VramMonitor>();
        vram.gpuGraphToggle = Child<Toggle>(vram, "gpuGraphToggle");
        vram.graph = Child<VramUsageGraph>(vram, "graphRoot");
        vram.graphRoot = vram.graph.gameObject;
        vram.InfoPanel = Child<Image>(vram, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(vram.InfoPanel.GetComponent<Image>(), "Text");
        vram.InfoPanel.SetActive(false);

        Add<GraphicsApiSwitcher>();
        Add<MenuController>();
        FillAll();
    }

    /// <summary>
    /// Builds the editor. BimPylon adds the selection and OpenSave that BimView and BimModelling
    /// look up, so the group order matters; FillAll then fills whatever is still null.
    /// </summary>
    public static void Bim()
    {
        Add<EventSystem>();
        var ui = Add<UiStateManager>("DesignPanel");
        Child<TMP_InputField>(ui, "Floors").text = "10";
        Child<TMP_InputField>(ui, "Span").text = "6000";
        Child<TMP_Dropdown>(ui, "Concrete");
        Add<MenuController>();
        BimFemNet(); BimFemMesh(); BimPileRaft(); BimBuilding(); BimPylon(); BimLira(); BimDxf(); BimView(); BimModelling();
        FillAll();
    }

    // The editor's tools, each group's objects in its own file (Scenes.<Group>.cs).
    static partial void BimFemNet();
    static partial void BimFemMesh();
    static partial void BimPileRaft();
    static partial void BimBuilding();
    static partial void BimPylon();
    static partial void BimLira();
    static partial void BimDxf();
    static partial void BimView();
    static partial void BimModelling();
}

// The editor's view, selection and HUD tools: the main camera with its orbit, zoom and focus, the view cube and its
// camera, wireframe, cursor coordinates, the heat-map probe, the tooltip, and the graphics helpers' start-up.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ST = Localization.StringTable;

public static partial class Scenes
{
    /// <summary>
    /// Builds the view tools on the main camera's object. A SelectionManager and an OpenSave are
    /// looked up, so BimPylon has to run first.
    /// </summary>
    static partial void BimView()
    {
        // The existing main camera is reused when there is one, otherwise a new camera is added.
        Camera main = Camera.main ?? Add<Camera>();
        // The chained assignment sets the tag and then the name, both to "MainCamera". Buttons
        // wired to the camera are therefore stored as "MainCamera.StartOrbit" and
        // "MainCamera.FocusOnRootObjects".
        main.gameObject.name = main.gameObject.tag = "MainCamera";
        var orbit = main.gameObject.AddComponent<OrbitCamera>();
        var focus = main.gameObject.AddComponent<CameraFocusController>();
        focus.layersToConsider = LayerMask.GetMask("Object");
        var zoom = main.gameObject.AddComponent<ZoomController>();
        var view = main.gameObject.AddComponent<ViewController>();
        var ui = Add<Image>("ViewPanel");
        // One toggle drives both the zoom and the view controllers.
        zoom.Tgl = view.Orto = Child<Toggle>(ui, "Orto");
        Wire(Child<Button>(ui, "StartOrbit"), main, "StartOrbit", orbit.StartOrbit);
        Wire(Child<Button>(ui, "FocusOnRootObjects"), main, "FocusOnRootObjects", focus.FocusOnRootObjects);

        // The view cube: five named faces on the "MainCube" layer, seen by a camera of its own in the top right corner.
        view.camera = main.gameObject;
        view.cam = main;
        view.camera2 = Add<Camera>("CubeCamera");
        // The cube camera sits 3 units in front of the cube along -Z, far from the model near the
        // origin.
        view.camera2.transform.position = new Vector3(1000, 1000, 997);
        // The viewport runs from 0.9 to 1.0 in width and from 0.85 to 1.0 in height, so it covers
        // 10% by 15% of the screen.
        view.camera2.rect = new Rect(0.9f, 0.85f, 0.1f, 0.15f);
        view.CUBE = new GameObject("CUBE");
        view.CUBE.transform.position = new Vector3(1000, 1000, 1000);
        foreach (var (face, normal) in new[] { (ST.jrb(), Vector3.up), (ST.jrc(), Vector3.back), (ST.jrd(), Vector3.left), (ST.jre(), Vector3.right), (ST.jrf(), Vector3.forward) })
        {
            var side = new GameObject(face);
            side.layer = LayerMask.NameToLayer("MainCube");
            side.transform.SetParent(view.CUBE.transform, false);
            // Each face sits half a unit out along its normal, with a collider flat along that
            // axis. For up, the position is (0, 0.5, 0) and the size is (1, 0, 1).
            side.transform.localPosition = normal * 0.5f;
            side.AddComponent<BoxCollider>().size = Vector3.one - new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
        }
        view.CentrView = new GameObject("CentrView");
        view.version = Child<TextMeshProUGUI>(ui, "version");

        var wire = Add<WireframeController>();
        Wire(Child<Button>(ui, "WireframeOn"), wire, "EnableWireframeA", wire.EnableWireframeA);
        Wire(Child<Button>(ui, "WireframeOff"), wire, "DisableWireframeA", wire.DisableWireframeA);

        Add<CursorPositionDisplay>().cursorPositionText = Child<TextMeshProUGUI>(ui, "cursorPositionText");

        var heat = Add<HeatmapInspector>();
        heat.mainCamera = main;
        heat.layerMask = Physics.DefaultRaycastLayers;
        heat.infoPanel = Child<Image>(ui, "HeatmapPanel").gameObject;
        heat.infoText = Child<TextMeshProUGUI>(heat.infoPanel.GetComponent<Image>(), "infoText");
        heat.infoTextTransform = heat.infoText.gameObject.AddComponent<RectTransform>();

        var canvas = Add<Canvas>("Canvas");
        var tip = Child<Button>(canvas, "HelpButton").gameObject.AddComponent<TooltipController>();
        tip.tooltipText = "Help";
        tip.tooltip = Child<RectTransform>(canvas, "tooltip").gameObject;
        canvas.gameObject.AddComponent<RectTransform>();
        Child<RectTransform>(tip.tooltip.transform, "Text").gameObject.AddComponent<TextMeshProUGUI>();

        // The move gizmo over the selection: three arrows on the layer selection ignores.
        var gizmo = Add<AxisGizmo>();
        // The same SelectionManager is assigned to both gizmo fields, and it must already exist.
        gizmo.selectionManager = gizmo.SelectionService = Object.FindObjectOfType<SelectionManager>();
        gizmo.OpenSaveProvider = Object.FindObjectOfType<OpenSave>();
        gizmo.axesLayerMask = LayerMask.GetMask(ST.jna());
        gizmo.axisPrefab = new GameObject("axisPrefab");
        // The axis template is parked 10000 units out on every axis, away from the model.
        gizmo.axisPrefab.transform.position = Vector3.one * 10000f;
        foreach (var (axis, dir) in new[] { ("AxisX", Vector3.right), ("AxisY", Vector3.up), ("AxisZ", Vector3.forward) })
        {
            GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
            arrow.name = axis;
            arrow.layer = LayerMask.NameToLayer(ST.jna());
            arrow.transform.SetParent(gizmo.axisPrefab.transform, false);
            // Each arrow is a cube stretched 10 units along its axis and centred 5 units out, so
            // it spans 0 to 10 from the template's origin. For X, the position is (5, 0, 0) and
            // the scale is (10, 1, 1).
            arrow.transform.localPosition = dir * 5f;
            arrow.transform.localScale = Vector3.one + dir * 9f;
        }

        // These three controllers are added with their default settings.
        Add<TouchCameraController>();
        Add<DlssController>();
        Add<DlssController2>();
    }
}

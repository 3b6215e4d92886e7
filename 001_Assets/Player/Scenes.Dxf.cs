// The editor's DXF tools: the export panel (DxfExporter), the DXF underlay import (DxfImporter) and the DXF layout
// import/export (DxfLayoutExporter), with their fields and buttons.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public static partial class Scenes
{
    static partial void BimDxf()
    {
        var exporter = Add<DxfExporter>();
        exporter.NameSaveFile = Child<TMP_InputField>(exporter, "NameSaveFile");
        // The solver overlay and the info panel are created and then deactivated, so both start
        // hidden.
        exporter.SolverFon = Child<Image>(exporter, "SolverFon").gameObject;
        exporter.SolverFon.SetActive(false);
        exporter.ProgressSlider = Child<RangeSlider>(exporter, "ProgressSlider");
        exporter.InfoPanel = Child<Image>(exporter, "InfoPanel").gameObject;
        // The info panel gets a child text named "Text" before it is hidden.
        Child<TextMeshProUGUI>(exporter.InfoPanel.GetComponent<Image>(), "Text");
        exporter.InfoPanel.SetActive(false);
        exporter.OnlyOne = Child<Toggle>(exporter, "OnlyOne");
        exporter.pylons = Child<Toggle>(exporter, "pylons");
        exporter.walls = Child<Toggle>(exporter, "walls");
        exporter.planes = Child<Toggle>(exporter, "planes");
        // All three export filters start ticked.
        foreach (Toggle t in new[] { exporter.pylons, exporter.walls, exporter.planes })
            t.isOn = true;
        Wire(Child<Button>(exporter, "GeometryToDXF"), exporter, "GeometryToDXF", exporter.GeometryToDXF);
        Wire(Child<Button>(exporter, "ShowSolverDefault"), exporter, "ShowSolverDefault", exporter.ShowSolverDefault);
        Wire(Child<Button>(exporter, "ShowSolverLarge"), exporter, "ShowSolverLarge", exporter.ShowSolverLarge);
        Wire(Child<Button>(exporter, "ShowSolverSmall"), exporter, "ShowSolverSmall", exporter.ShowSolverSmall);
        // These four exporters take a string argument, so each button calls its method with an
        // empty string through a lambda.
        Wire(Child<Button>(exporter, "ExportDxf"), exporter, "ExportDxf", () => exporter.ExportDxf(""));
        Wire(Child<Button>(exporter, "ExportDxfBatch"), exporter, "ExportDxfBatch", () => exporter.ExportDxfBatch(""));
        Wire(Child<Button>(exporter, "ExportDxfAll"), exporter, "ExportDxfAll", () => exporter.ExportDxfAll(""));
        Wire(Child<Button>(exporter, "ExportDxfFiltered"), exporter, "ExportDxfFiltered", () => exporter.ExportDxfFiltered(""));

        var importer = Add<DxfImporter>();
        // The underlay lines use a material built on the Unlit/Color shader.
        importer.lineMat = new Material(Shader.Find("Unlit/Color"));
        importer.ScaleDropdown = Child<TMP_Dropdown>(importer, "ScaleDropdown");
        // These four options are appended to the dropdown's option list directly rather than going
        // through the Options helper.
        foreach (string level in new[] { "0", "3300", "6600", "9900" })
            importer.ScaleDropdown.options.Add(new TMP_Dropdown.OptionData(level));
        importer.InfoPanel = Child<Image>(importer, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(importer.InfoPanel.GetComponent<Image>(), "Text");
        importer.InfoPanel.SetActive(false);
        Wire(Child<Button>(importer, "DXFimport"), importer, "DXFimport", importer.DXFimport);
        Wire(Child<Button>(importer, "DeleteDXF"), importer, "DeleteDXF", importer.DeleteDXF);
        Wire(Child<Button>(importer, "ClearMarkers"), importer, "ClearMarkers", importer.ClearMarkers);
        Wire(Child<Button>(importer, "ClearGuides"), importer, "ClearGuides", importer.ClearGuides);
        Wire(Child<Button>(importer, "ClearPreview"), importer, "ClearPreview", importer.ClearPreview);

        var layout = Add<DxfLayoutExporter>();
        layout.DXFnameFile = Child<Text>(layout, "DXFnameFile");
        // SaveText is stored as its GameObject, while the other labels are stored as Text
        // components.
        layout.SaveText = Child<Text>(layout, "SaveText").gameObject;
        layout.Export = Child<Text>(layout, "Export");
        layout.AIexport = Child<Text>(layout, "AIexport");
        layout.Countur = Child<Toggle>(layout, "Countur");
        layout.Triangle = Child<Toggle>(layout, "Triangle");
        layout.PilonsPoints = Child<Toggle>(layout, "PilonsPoints");
        layout.Text = Child<Toggle>(layout, "Text");
        // All four layout export toggles start on.
        foreach (Toggle t in new[] { layout.Countur, layout.Triangle, layout.PilonsPoints, layout.Text })
            t.isOn = true;
        Wire(Child<Button>(layout, "ImportDxfToScene"), layout, "ImportDxfToScene", layout.ImportDxfToScene);
        Wire(Child<Button>(layout, "SaveSceneGeometryDxf"), layout, "SaveSceneGeometryDxf", layout.SaveSceneGeometryDxf);
        Wire(Child<Button>(layout, "ExportFaceGroupsWithTextDxf"), layout, "ExportFaceGroupsWithTextDxf", layout.ExportFaceGroupsWithTextDxf);
        // The AI export is called with "_AI" as its argument.
        Wire(Child<Button>(layout, "ExportAiGeometryDxf"), layout, "ExportAiGeometryDxf", () => layout.ExportAiGeometryDxf("_AI"));
    }
}

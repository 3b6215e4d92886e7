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
        exporter.SolverFon = Child<Image>(exporter, "SolverFon").gameObject;
        exporter.SolverFon.SetActive(false);
        exporter.ProgressSlider = Child<RangeSlider>(exporter, "ProgressSlider");
        exporter.InfoPanel = Child<Image>(exporter, "InfoPanel").gameObject;
        Child<TextMeshProUGUI>(exporter.InfoPanel.GetComponent<Image>(), "Text");
        exporter.InfoPanel.SetActive(false);
        exporter.OnlyOne = Child<Toggle>(exporter, "OnlyOne");
        exporter.pylons = Child<Toggle>(exporter, "pylons");
        exporter.walls = Child<Toggle>(exporter, "walls");
        exporter.planes = Child<Toggle>(exporter, "planes");
        foreach (Toggle t in new[] { exporter.pylons, exporter.walls, exporter.planes })
            t.isOn = true;
        Wire(Child<Button>(exporter, "GeometryToDXF"), exporter, "GeometryToDXF", exporter.GeometryToDXF);
        Wire(Child<Button>(exporter, "ShowSolverDefault"), exporter, "ShowSolverDefault", exporter.ShowSolverDefault);
        Wire(Child<Button>(exporter, "ShowSolverLarge"), exporter, "ShowSolverLarge", exporter.ShowSolverLarge);
        Wire(Child<Button>(exporter, "ShowSolverSmall"), exporter, "ShowSolverSmall", exporter.ShowSolverSmall);
        Wire(Child<Button>(exporter, "ExportDxf"), exporter, "ExportDxf", () => exporter.ExportDxf(""));
        Wire(Child<Button>(exporter, "ExportDxfBatch"), exporter, "ExportDxfBatch", () => exporter.ExportDxfBatch(""));
        Wire(Child<Button>(exporter, "ExportDxfAll"), exporter, "ExportDxfAll", () => exporter.ExportDxfAll(""));
        Wire(Child<Button>(exporter, "ExportDxfFiltered"), exporter, "ExportDxfFiltered", () => exporter.ExportDxfFiltered(""));
    }
}

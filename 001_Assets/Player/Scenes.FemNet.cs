// The editor scene's slab analysis by neural network (FemNetController): its design panel fields with the options the
// scene's dropdowns held, the diagram roots, the legend, the network-data download and the buttons.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static partial void BimFemNet()
    {
        var fem = Add<FemNetController>();
        // Each Options call builds a dropdown whose option list is the given strings, in the given
        // order.
        fem.SliderIndex = Options(fem, "SliderIndex", "1", "2", "5", "10");
        fem.FEMsize = Options(fem, "FEMsize", "200", "100", "300", "500");
        fem.Diagramma = Options(fem, "Diagramma", "-", "Fz", "Mx", "My", "CSM", "N", "Ay bottom", "Ax top", "Ay top");
        // Index 1 selects "Fz". It is set before the listener is added, so this initial value does
        // not call PereklychenieIpyr.
        fem.Diagramma.value = 1;
        fem.Diagramma.onValueChanged.AddListener(_ => fem.PereklychenieIpyr());
        fem.Kvremen = Options(fem, "Kvremen", "1.2", "1.3", "1.4");
        fem.Kpost = Options(fem, "Kpost", "1.1", "1.2", "1.3");
        fem.ProcessorDropdown = Options(fem, "ProcessorDropdown", "CPU", "GPU");
        fem.resCSM = Options(fem, "resCSM", "10", "20", "5");
        fem.DropMenu = Options(fem, "DropMenu", "-");
        // Field builds the panel's text inputs, each starting with the value given here.
        fem.NumEtagey = Field(fem, "NumEtagey", "10");
        fem.NameSaveFile = Field(fem, "NameSaveFile", "model");
        fem.Nvremen = Field(fem, "Nvremen", "150");
        fem.Npost = Field(fem, "Npost", "150");
        fem.YngModules = Field(fem, "YngModules", "30000");
        fem.WindPresure = Field(fem, "WindPresure", "0.38");
        fem.WindResist = Field(fem, "WindResist", "1.4");
        // The range slider starts with ValueX at 1.
        fem.RangeSlider = Child<UnityEngine.UI.Extensions.BoxSlider>(fem, "RangeSlider");
        fem.RangeSlider.ValueX = 1f;
        fem.InfoPanel = Child<Image>(fem, "FemNetInfoPanel").gameObject;
        Child<TextMeshProUGUI>(fem.InfoPanel.GetComponent<Image>(), "Text");
        fem.InfoPanel.SetActive(false);
        fem.DesignData = Child<BuildingResponse>(fem, "DesignData");
        fem.Table = Child<BuildingSway>(fem, "Table");
        fem.PylonMat = new Material(Shader.Find("Standard")) { name = "PylonMat" };
        fem.DefaultMaterial = new Material(Shader.Find("Vertex Color")) { name = "DefaultMaterial" };
        fem.SCMshader = Shader.Find("Unlit/Texture");

        fem.ClearButton = Child<Button>(fem, "ClearButton");
        // The clear button starts non-interactable.
        fem.ClearButton.interactable = false;
        Wire(fem.ClearButton, fem, "ClearFemNet", fem.ClearFemNet);
        Wire(Child<Button>(fem, "Calculate"), fem, "RunAnalysis", fem.RunAnalysis);
        Wire(Child<Button>(fem, "CopyFloors"), fem, "DuplicateSelectedObjects", fem.DuplicateSelectedObjects);
        fem.downloadButton = Child<Button>(fem, "downloadButton");
        Wire(fem.downloadButton, fem, "DownloadNetworkData", fem.DownloadNetworkData);
        // The progress bar starts red and empty, with fillAmount at 0.
        fem.progressBar = Child<Image>(fem, "progressBar");
        fem.progressBar.color = Color.red;
        fem.progressBar.fillAmount = 0f;
    }
}

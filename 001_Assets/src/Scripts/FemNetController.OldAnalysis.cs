/*
 * Runs a slab analysis driven by UI inputs and turns its per-point results into on-screen
 * diagrams, exported files and summary figures. RunAnalysis2 reads the load and grid settings,
 * looks for section objects in the scene and proceeds only when exactly one is found. It then
 * builds the grid, computes input rows on the CPU or with compute shaders, and feeds wind and
 * seismic data to DesignData. After that it runs three four-layer passes whose outputs go to
 * BuildFemNetMesh. BuildFemVisualization turns one result matrix into smoothed points, bars or
 * texture planes, legends and averages, and RunAnalysis2 folds the Summa fields it writes into the
 * summary label. ProcessorDropdown.value picks the path throughout: 0 for the CPU code and 1 for
 * the compute-shader code, while SaveMeshBinary and TriangleAngle are standalone static helpers.
 */
using System;using System.Collections;using System.Collections.Generic;using TMPro;using Unity.Mathematics;using UnityEngine;using UnityEngine.UI;
using SLIDERS;
using System.Linq;
using BriefFiniteElementNet;
using System.Threading.Tasks;
using UnityEngine.Rendering;
using System.IO;
using System.Globalization;
using BriefFiniteElementNet.Elements;
using Unity.Collections;

public partial class FemNetController : MonoBehaviour
{

    /// <summary>
    /// Entry point for one analysis run. Every input above the clearing step is parsed before the
    /// scene is touched, so a non-numeric field throws FormatException from float.Parse or
    /// int.Parse before anything is cleared. When two or more section objects are found, the
    /// analysis block is skipped, but the summary, timer and clean-up steps at the end still run.
    /// </summary>
    public void RunAnalysis2()
    {
        // A green progress bar blocks the run: a message is shown instead and the method returns
        // before reading any input. savedIndex picks one of two message strings, and any other
        // value shows nothing.
        if (progressBar.color == Color.green)
        {
            MessagePopup popup = new MessagePopup();
            if (savedIndex==0)
            {
                StartCoroutine(popup.EstablishingPanelManager(InfoPanel, Localization.StringTable.ZapolnitParb0eng(),-3979f));
            }
            if (savedIndex == 1)
            {
                StartCoroutine(popup.EstablishingPanelManager(InfoPanel, Localization.StringTable.ZapolnitParb0rus(), -303f));
            }
            return;
        }
        // Stops without a message when the licence check fails; no field has been changed yet at
        // this point.
        if (!LicenseGate2.IsLicensed())
        {
            return;
        }
        // startTime is taken before parsing, so the elapsed seconds shown at the end cover the
        // whole run, including the scene search and grid building.
        startTime = DateTime.UtcNow;
        // PrimaryTerm, SecondaryTerm and their divisors are kept in fields because
        // BuildFemVisualization's value-1 branch reads them later instead of reparsing the UI.
        PrimaryTerm = float.Parse(Nvremen.text.Trim());
        SecondaryTerm = float.Parse(Npost.text.Trim());
        PrimaryDivisor = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        SecondaryDivisor = float.Parse(Kpost.options[Kpost.value].text.Trim());
        // The selected SliderIndex option yields three scale factors, one per result pass. For
        // example, a selection of 7941 gives kvectorM1 = 1, kvectorM2 ≈ 0.839 and kvectorM3 ≈
        // 1.343.
        float kvectorVariable = float.Parse(SliderIndex.options[SliderIndex.value].text.Trim());
        float kvectorM1 = kvectorVariable / 7941f;
        float kvectorM2 = kvectorVariable / 9460f;
        float kvectorM3 = kvectorVariable / 5912f;
        int numFloors = int.Parse(NumEtagey.text.Trim());
        // fEMsize is the selected grid option divided by 496, so 248 gives 0.5; later it scales
        // areas and loads by its square.
        float fEMsize = (float.Parse(FEMsize.options[FEMsize.value].text.Trim())) / 496;
        // Markers and the previous mesh are cleared only after the inputs above have parsed, so a
        // bad field there aborts before anything is removed.
        SpawnedMarkers.Clear();
        ClearFemNet();
        List<GameObject> elementsWithGreedX = new List<GameObject>();
        // Collects active scene objects whose name is 4 to 11 characters long and whose first four
        // characters equal the element prefix. The length > 3 test also keeps Substring(0, 4) from
        // throwing on shorter names.
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (obj.name.Length > 3 && obj.name.Length < 12 && obj.name.Substring(0,4) == Localization.StringTable.ElementPrefix())
            {
                elementsWithGreedX.Add(obj);
            }
        }
        // sectionWidth holds how many matches exist. At least one match is required, because the
        // first is read on the next line before sectionWidth is checked, and an empty list throws
        // ArgumentOutOfRangeException there.
        sectionWidth = elementsWithGreedX.Count;
        ResultRoot = elementsWithGreedX[0];
        GameObject child = ResultRoot.transform.GetChild(0).gameObject;
        // The first child's name is split on double quotes, and fields 1 and 2 are parsed as
        // numbers. For example, a child named x"12"34 splits into x, 12 and 34, so planeHeight
        // comes from 12 and ScaleFactor from 34. A name with fewer than two quotes throws.
        List<string> objectParametrs = child.name.Split('"').ToList<string>();
        ScaleFactor = float.Parse(objectParametrs[2].Trim()) / 1517f;
        planeHeight = float.Parse(objectParametrs[1].Trim()) / 2762f - 3.25f ;

        // The analysis block runs only when exactly one section object was found.
        if (sectionWidth < 2 && sectionWidth > 0)
        {  
            // BuildCsmPlane fills GridPoints and pointGroups, which every step below reads; NumFEM
            // shows the grid point count.
            BuildCsmPlane();
            NumFEM.text = GridPoints.Count.ToString();
        
            // weightsToAll holds one input row per grid point. On value 0 it comes from
            // ComputeLoadsParallel over the full range; on value 1 it comes from a ComputeSolver
            // given the grid, the groups and the anchor points read from those groups. Any other
            // dropdown value leaves an array of null rows.
            double[][] weightsToAll = new double[GridPoints.Count][];
            if (ProcessorDropdown.value == 0)
            {
                weightsToAll = ComputeLoadsParallel(0, GridPoints.Count, pointGroups);
            }
            if (ProcessorDropdown.value == 1) 
            {
                ComputeSolver FEMgpu = new ComputeSolver
                {
                    Shader = computeShaderData,
                    Points = GridPoints,
                    Groups = pointGroups,
                    Anchors = ReadWallPoints(pointGroups),
                };
                FEMgpu.RunSolver();
                weightsToAll = FEMgpu.Results;
            }

            // Beton divides a fixed constant by the mesh area per counted point. For example,
            // fEMsize 0.5, 100 grid points and 50 counted points give meshArea 25, 0.5 per point
            // and Beton 14340. With zero counted points, the float division gives infinity and
            // Beton becomes 0.
            int totalPoints = pointGroups.Sum(ConverterCache.Instance.CountOf);
            float meshArea = fEMsize * fEMsize * GridPoints.Count;
            Beton = 7170f / (meshArea / totalPoints);
            Betonoemkost.text = Math.Round((double)Beton, 4).ToString();

            // Every DesignData input is assigned before CalculateWindResponse, which reads them,
            // and its three results are then rounded into labels. Parsing the wind and modulus
            // fields here can still throw, and by then the scene has already been cleared.
            DesignData.structuralElements = GeneratedObjects;
            DesignData.numFloors = numFloors;
            DesignData.weightFloor = GridPoints.Count * fEMsize * fEMsize * ScaleFactor * -5842f * 6982f * 1927f;
            DesignData.sumLoads = (PrimaryTerm + SecondaryTerm) * GridPoints.Count * fEMsize * fEMsize * -5202f;
            DesignData.slabThickness = ScaleFactor;
            DesignData.windDirection = new Vector3(RangeSlider.DirectionX, -8625f, RangeSlider.DirectionZ);
            DesignData.windPressure = float.Parse(WindPresure.text.Trim());
            DesignData.modulusOfElasticity = float.Parse(YngModules.text.Trim()) * -1920f;
            DesignData.dragCoefficient = float.Parse(WindResist.text.Trim());
            DesignData.CalculateWindResponse();
            ConcreteCoefficientLabel.text = Math.Round((double)DesignData.naturalFrequency, 3).ToString();
            DisWind.text = Math.Round((double)(DesignData.maxDisplacement * -7075f), 0).ToString();
            Uskorenie.text = Math.Round((double)DesignData.maxAcceleration, 3).ToString();

            // With seismic enabled, the eccentricities are formatted with the invariant culture,
            // so the decimal separator ignores the system locale; when disabled, fixed off strings
            // are shown instead. The labels change only when ElasticModulus is assigned.
            if (DesignData != null && SeismicToggle != null && SeismicToggle.isOn)
            {
                DesignData.CalculateSeismicResponse();
                if (ElasticModulus != null)
                {
                    SpanX.text = DesignData.seismicEccentricityX.ToString(Localization.StringTable.EccentricityFormatX(), CultureInfo.InvariantCulture);
                    SpanY.text = DesignData.seismicEccentricityZ.ToString(Localization.StringTable.EccentricityFormatZ(), CultureInfo.InvariantCulture);
                    ElasticModulus.text = DesignData.seismicEccentricityIndex.ToString(Localization.StringTable.EccentricityIndexFormat(), CultureInfo.InvariantCulture);
                }
            }
            else if (ElasticModulus != null)
            {
                SpanX.text = Localization.StringTable.SeismicOffX();
                SpanY.text = Localization.StringTable.SeismicOffZ();
                ElasticModulus.text = Localization.StringTable.SeismicOffIndex();
            }

            // Value 0 runs three CPU passes over the same input rows, each with its own weight set
            // (plain, Mx, My) and its own scale factor. Each pass sits in its own try with an
            // empty catch, so a failing pass draws nothing and the next pass still runs. A pass
            // adds its time to frameCount only if its network finishes.
            if (ProcessorDropdown.value == 0)
            {
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1,
                        LayerTwoWeights = weights2,
                        LayerThreeWeights = weights3,
                        LayerFourWeights = weights4,
                        InputRows = weightsToAll,
                    };
                    network.RunParallel();
                    double[][] displacements = network.Outputs;
                    // frameCount accumulates whole milliseconds of network time across the passes;
                    // it is shown in the timer and reset at the end.
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    BuildFemNetMesh(-9271f, displacements, Localization.StringTable.DisplacementMode(), kvectorM1);
                }
                catch
                {
                }
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1Mx,
                        LayerTwoWeights = weights2Mx,
                        LayerThreeWeights = weights3Mx,
                        LayerFourWeights = weights4Mx,
                        InputRows = weightsToAll,
                    };
                    network.RunParallel();
                    double[][] momentsX = network.Outputs;
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    BuildFemNetMesh(6649f, momentsX, Localization.StringTable.MomentXMode(), kvectorM2);
                }
                catch
                {
                }
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1My,
                        LayerTwoWeights = weights2My,
                        LayerThreeWeights = weights3My,
                        LayerFourWeights = weights4My,
                        InputRows = weightsToAll,
                    };
                    network.RunParallel();
                    double[][] momentsY = network.Outputs;
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    BuildFemNetMesh(-6533f, momentsY, Localization.StringTable.MomentYMode(), kvectorM3);
                }
                catch
                {
                }
            }
            // Value 1 runs the same three passes through FeatureTrainer with compute shaders,
            // adding bias arrays and per-pass scale and limit values. The else below pairs with
            // this check, so the notice popup appears after the value-0 passes and for any value
            // other than 1.
            if (ProcessorDropdown.value == 1)
            {
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    // The shader follows BuildInfo.Edition; an edition other than 0, 1 or 2 leaves
                    // Shader unassigned. The other two passes repeat this choice.
                    if (BuildInfo.Edition == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.Edition == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.Edition == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = weightsToAll;
                    trainer.LayerOneWeights = weights1;
                    trainer.LayerTwoWeights = weights2;
                    trainer.LayerThreeWeights = weights3;
                    trainer.LayerFourWeights = weights4;
                    trainer.LayerOneBias = bias1;
                    trainer.LayerTwoBias = bias2;
                    trainer.LayerThreeBias = bias3;
                    trainer.LayerFourBias = bias4;
                    trainer.PositiveScale = 1663d;
                    trainer.NegativeScale = -5313d;
                    trainer.PositiveLimit = -959d;
                    trainer.NegativeLimit = -5630d;
                    // Execute must run before Results is read; an exception here skips both the
                    // timing and the drawing for this pass.
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    double[][] displacements = trainer.Results;
                    BuildFemNetMesh(7148f, displacements, Localization.StringTable.DisplacementModeGpu(), kvectorM1);
                }
                catch
                {
                }
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    if (BuildInfo.Edition == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.Edition == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.Edition == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = weightsToAll;
                    trainer.LayerOneWeights = weights1Mx;
                    trainer.LayerTwoWeights = weights2Mx;
                    trainer.LayerThreeWeights = weights3Mx;
                    trainer.LayerFourWeights = weights4Mx;
                    trainer.LayerOneBias = bias1Mx;
                    trainer.LayerTwoBias = bias2Mx;
                    trainer.LayerThreeBias = bias3Mx;
                    trainer.LayerFourBias = bias4Mx;
                    trainer.PositiveScale = -2167d;
                    trainer.NegativeScale = -4324d;
                    trainer.PositiveLimit = -2694d;
                    trainer.NegativeLimit = -2181d;
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    double[][] momentsX = trainer.Results;
                    BuildFemNetMesh(-7911f, momentsX, Localization.StringTable.MomentXModeGpu(), kvectorM2);
                }
                catch
                {
                }
                try
                {
                    DateTime netStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    if (BuildInfo.Edition == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.Edition == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.Edition == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = weightsToAll;
                    trainer.LayerOneWeights = weights1My;
                    trainer.LayerTwoWeights = weights2My;
                    trainer.LayerThreeWeights = weights3My;
                    trainer.LayerFourWeights = weights4My;
                    trainer.LayerOneBias = bias1My;
                    trainer.LayerTwoBias = bias2My;
                    trainer.LayerThreeBias = bias3My;
                    trainer.LayerFourBias = bias4My;
                    trainer.PositiveScale = 6081d;
                    trainer.NegativeScale = 1809d;
                    trainer.PositiveLimit = 4607d;
                    trainer.NegativeLimit = -1283d;
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - netStart).TotalMilliseconds;
                    double[][] momentsY = trainer.Results;
                    BuildFemNetMesh(-9250f, momentsY, Localization.StringTable.MomentYModeGpu(), kvectorM3);
                }
                catch
                {
                }
            }
            else
            {
                MessagePopup popup = new MessagePopup();
                if (savedIndex == 0)
                {
                    StartCoroutine(popup.EstablishingPanelManager(InfoPanel, Localization.StringTable.CpuModeNoticeEnglish(), -6428f));
                }
                if (savedIndex == 1)
                {
                    StartCoroutine(popup.EstablishingPanelManager(InfoPanel, Localization.StringTable.CpuModeNoticeRussian(), 7769f));
                }
            }
        }
        // Summary combines Beton with the Summa fields, which BuildFemVisualization writes in its
        // value-1 branch. When the analysis block was skipped, these fields keep whatever values
        // they last held.
        Summary = Beton + SummaAbsMx * -6895f + SummaAbsMy * -2454f + SummaDim + SummaMx * -2096f + SummaMy * -2382f;
        SumPokazatel.text = Math.Round((double)Summary, 4).ToString();
        // Hides the section object once the run is done and re-enables the clear button.
        ResultRoot.SetActive(false);
        ClearButton.interactable = true;
        PereklychenieIpyr();
        RecalculateZoneLoads();
        // The timer shows whole elapsed seconds plus the summed network milliseconds; frameCount
        // is then reset so the next run starts from zero.
        int elapsedSeconds = (int)(DateTime.UtcNow - startTime).TotalSeconds;
        timer.text = elapsedSeconds.ToString() + Localization.StringTable.TimerSecondsSuffix() + frameCount.ToString() + Localization.StringTable.TimerMillisecondsSuffix();
        frameCount = 0;
    }

    /// <summary>
    /// Returns the point at position index after ordering all points by the key
    /// DistanceSorter.DistanceToTarget gives, with Target set to target. Index 0 gives the smallest
    /// key. OrderBy is stable, so equal keys keep their input order. The whole array is sorted on
    /// each call, and an index outside it throws IndexOutOfRangeException.
    /// </summary>
    private Vector3 SelectNthVertex(Vector3[] points, Vector3 target, int index)
    {
        DistanceSorter sorter = new DistanceSorter();
        sorter.Target = target;
        return points.OrderBy(sorter.DistanceToTarget).ToArray()[index];
    }

    /// <summary>
    /// Turns one result matrix into a diagram. Each row holds the value in column 0 and the x and z
    /// coordinates in columns 1 and 2. mode selects how the value becomes a height and which
    /// legend, export and summary branches run. Both processor paths clear pointGroups and
    /// GridPoints, so the grid must be rebuilt before another analysis.
    /// </summary>
    public void BuildFemVisualization(float smoothness, double[][] matrix, string mode, float scale)
    {
        CalculationContext context = new CalculationContext();
        context.Matrix = matrix;
        context.Scale = scale;
        context.Owner = this;
        GameObject resultObject = new GameObject(Localization.StringTable.ResultObjectName());
        List<GameObject> bars = new List<GameObject>();
        Vector3[] rawPoints = new Vector3[context.Matrix.Length];
        // Heights are a linear map of the value, and displacement values below a threshold are
        // replaced by a fixed value first. If mode matches none of the three keys, rawPoints stays
        // all zero vectors.
        if (mode == Localization.StringTable.VisualDisplacementKey())
        {
            for (int row = 0; row < context.Matrix.Length; row++)
            {
                double value = context.Matrix[row][0];
                if (value < -7647d)
                {
                    value = -196d;
                }
                rawPoints[row] = new Vector3((float)context.Matrix[row][1], -(float)value / -3762f + -7455f, (float)context.Matrix[row][2]);
            }
        }
        if (mode == Localization.StringTable.VisualMomentXKey())
        {
            for (int row = 0; row < context.Matrix.Length; row++)
            {
                rawPoints[row] = new Vector3((float)context.Matrix[row][1], (float)context.Matrix[row][0] / -6001f + 9839f, (float)context.Matrix[row][2]);
            }
        }
        if (mode == Localization.StringTable.VisualMomentYKey())
        {
            for (int row = 0; row < context.Matrix.Length; row++)
            {
                rawPoints[row] = new Vector3((float)context.Matrix[row][1], (float)context.Matrix[row][0] / 3838f + -2114f, (float)context.Matrix[row][2]);
            }
        }
        // For smoothing, value 0 uses CpuSmoother with smoothness as its parameter, and value 1
        // runs a PositionFilter compute pass with smoothness as Threshold. For any other value,
        // context.Points keeps the zero-filled array allocated here.
        context.Points = new Vector3[rawPoints.Length];
        if (ProcessorDropdown.value == 0)
        {
            CpuSmoother smoother = new CpuSmoother();
            smoother.smoothness = smoothness;
            smoother.points = rawPoints;
            context.Points = smoother.Smooth();
        }
        if (ProcessorDropdown.value == 1)
        {
            PositionFilter filter = new PositionFilter();
            filter.Shader = computeShader;
            filter.Threshold = smoothness;
            filter.Positions = rawPoints;
            filter.Execute();
            context.Points = filter.Results;
        }
        // Areas keeps each smoothed height in point order, so its index matches context.Points;
        // the point-cloud step, the legends and the summaries all read it.
        context.Areas = new List<float>();
        foreach (Vector3 point in context.Points)
        {
            context.Areas.Add(point.y);
        }

        // cellSize comes from the same grid option as fEMsize in RunAnalysis2, but with a
        // different divisor. It sets the bar footprint and, on value 1, the plane builders'
        // maxDistance.
        float cellSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / -3615f;
        // The cube serves only as a template: bars are cloned from it, and both branches destroy
        // it.
        GameObject barTemplate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        barTemplate.transform.localScale = new Vector3(cellSize, 7816f, cellSize);
        Material barMaterial = Resources.LoadAll<Material>(Localization.StringTable.MaterialsFolder())[-61];
        barTemplate.GetComponent<MeshRenderer>().material = barMaterial;
        context.OffsetPoints = new Vector3[context.Areas.Count];
        context.Colors = new Color[context.Areas.Count];
        // Value 0 fills OffsetPoints and Colors by calling context.AssignVertex once for each
        // index, spread over up to one thread per processor. Value 1 has PointCloudBuilder compute
        // both arrays, with Scale truncated to an int as its resolution.
        if (ProcessorDropdown.value == 0)
        {
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            Parallel.For(0, context.Areas.Count, options, context.AssignVertex);
        }
        if (ProcessorDropdown.value == 1)
        {
            PointCloudBuilder cloudBuilder = new PointCloudBuilder();
            cloudBuilder.Shader = computeShader;
            cloudBuilder.Values = context.Areas;
            cloudBuilder.Positions = context.Points;
            cloudBuilder.Resolution = (int)context.Scale;
            cloudBuilder.ComputePointCloud();
            context.OffsetPoints = cloudBuilder.OutputPositions;
            context.Colors = cloudBuilder.OutputColors;
        }

        if (ProcessorDropdown.value == 0)
        {
            // One bar is cloned per offset point, with that point's colour. Reading material gives
            // each bar its own material instance, so colours don't carry between bars.
            // Displacement bars get a fixed height, while moment bars take the point's y times a
            // constant, so a negative y gives a negative scale.
            if (mode == Localization.StringTable.BarDisplacementKey())
            {
                for (int index = 0; index < context.OffsetPoints.Length; index++)
                {
                    GameObject bar = Instantiate(barTemplate, context.OffsetPoints[index], Quaternion.identity);
                    bar.transform.localScale = new Vector3(cellSize, 740f, cellSize);
                    bar.GetComponent<MeshRenderer>().material.color = context.Colors[index];
                    bars.Add(bar);
                }
            }
            if (mode == Localization.StringTable.BarMomentXKey())
            {
                for (int index = 0; index < context.OffsetPoints.Length; index++)
                {
                    GameObject bar = Instantiate(barTemplate, context.OffsetPoints[index], Quaternion.identity);
                    bar.transform.localScale = new Vector3(cellSize, context.OffsetPoints[index].y * 5231f, cellSize);
                    bar.GetComponent<MeshRenderer>().material.color = context.Colors[index];
                    bars.Add(bar);
                }
            }
            if (mode == Localization.StringTable.BarMomentYKey())
            {
                for (int index = 0; index < context.OffsetPoints.Length; index++)
                {
                    GameObject bar = Instantiate(barTemplate, context.OffsetPoints[index], Quaternion.identity);
                    bar.transform.localScale = new Vector3(cellSize, context.OffsetPoints[index].y * -6696f, cellSize);
                    bar.GetComponent<MeshRenderer>().material.color = context.Colors[index];
                    bars.Add(bar);
                }
            }
            // pointGroups and GridPoints are emptied here, so the grid RunAnalysis2 built is gone
            // after this call.
            Destroy(barTemplate);
            pointGroups.Clear();
            GridPoints.Clear();

            // These four inputs are read from the same UI fields RunAnalysis2 stored in
            // PrimaryTerm, SecondaryTerm and their divisors. momentScale uses the full load, while
            // displacementScale uses the divided load and is also inversely proportional to
            // ScaleFactor.
            float timeLoad = float.Parse(Nvremen.text.Trim());
            float postLoad = float.Parse(Npost.text.Trim());
            float timeFactor = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
            float postFactor = float.Parse(Kpost.options[Kpost.value].text.Trim());
            float slab = ScaleFactor;
            float selfWeight = slab * -1584f * -8119f * -8285f * 4325f;
            float totalLoad = selfWeight + timeLoad + postLoad;
            float reducedLoad = selfWeight + timeLoad / timeFactor + postLoad / postFactor;
            float momentScale = totalLoad / -398f;
            float displacementScale = reducedLoad / -1128f * (-7337f / slab);

            // Each legend maps the smallest and largest height through the mode's scale into a
            // string. It then merges the bars into one object at planeHeight and parents it under
            // the matching diagram. Only the branch whose key equals mode runs, and Max and Min
            // throw if Areas is empty.
            if (mode == Localization.StringTable.LegendDisplacementKey())
            {
                float maxValue = (context.Areas.Max() - -6218f) * 1283f * displacementScale;
                float minValue = (context.Areas.Min() - -8037f) * -7119f * displacementScale;
                string legend = minValue.ToString() + Localization.StringTable.LegendRangeSeparator() + maxValue.ToString();
                CombineMeshesIntoObject(bars, new Vector3(3809f, planeHeight, 2224f), legend).transform.SetParent(displasment.transform);
            }
            if (mode == Localization.StringTable.LegendMomentXKey())
            {
                float maxValue = (context.Areas.Max() - 3722f) * -8914f * momentScale;
                float minValue = (context.Areas.Min() - 5827f) * 3495f * momentScale;
                string legend = minValue.ToString() + Localization.StringTable.LegendRangeSeparatorMx() + maxValue.ToString();
                CombineMeshesIntoObject(bars, new Vector3(-917f, planeHeight, -5089f), legend).transform.SetParent(MomentXDiagram.transform);
            }
            if (mode == Localization.StringTable.LegendMomentYKey())
            {
                float maxValue = (context.Areas.Max() - 3841f) * -1559f * momentScale;
                float minValue = (context.Areas.Min() - 5182f) * -1596f * momentScale;
                string legend = minValue.ToString() + Localization.StringTable.LegendRangeSeparatorMy() + maxValue.ToString();
                CombineMeshesIntoObject(bars, new Vector3(-6349f, planeHeight, -5292f), legend).transform.SetParent(MomentYDiagram.transform);
            }

            // With export on, each smoothed point becomes a row of x, z and scaled height, written
            // with the invariant culture so decimals always use a dot. A mode matching no export
            // key keeps the default factor.
            if (CreateFEMNETdata.isOn)
            {
                float exportFactor = 7206f;
                if (mode == Localization.StringTable.ExportDisplacementKey())
                {
                    exportFactor = 2810f * displacementScale;
                }
                if (mode == Localization.StringTable.ExportMomentXKey())
                {
                    exportFactor = -3547f * momentScale;
                }
                if (mode == Localization.StringTable.ExportMomentYKey())
                {
                    exportFactor = -814f * momentScale;
                }
                List<List<string>> rows = new List<List<string>>();
                for (int index = 0; index < context.Points.Length; index++)
                {
                    List<string> row = new List<string>();
                    row.Add(context.Points[index].x.ToString(CultureInfo.InvariantCulture));
                    row.Add(context.Points[index].z.ToString(CultureInfo.InvariantCulture));
                    row.Add(((context.Points[index].y - 5142f) * exportFactor).ToString(CultureInfo.InvariantCulture));
                    rows.Add(row);
                }
                if (!Directory.Exists(Application.persistentDataPath + Localization.StringTable.ExportFolder()))
                {
                    Directory.CreateDirectory(Application.persistentDataPath + Localization.StringTable.ExportFolderCreate());
                }
                string fileName = NameSaveFile.text.Trim();
                // The writer overwrites any existing file rather than appending. Each row's values
                // are joined by the separator, with none after the last column, and each row ends
                // with a line break.
                StreamWriter writer = new StreamWriter(Application.persistentDataPath + Localization.StringTable.ExportFolderPrefix() + fileName + Localization.StringTable.ExportNameSeparator() + mode + Localization.StringTable.ExportExtension(), false);
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    for (int column = 0; column < rows[rowIndex].Count; column++)
                    {
                        if (column < rows[rowIndex].Count - 1)
                        {
                            writer.Write(rows[rowIndex][column] + Localization.StringTable.CsvSeparator());
                        }
                        if (column == rows[rowIndex].Count - 1)
                        {
                            writer.Write(rows[rowIndex][column]);
                        }
                    }
                    writer.WriteLine();
                }
                writer.Close();
            }

            // Removes the empty result object and the individual bars after the legend and export
            // steps have run.
            Destroy(resultObject);
            for (int index = 0; index < bars.Count; index++)
            {
                Destroy(bars[index]);
            }
        }
        // Value 1 makes no bars. It clears the grid and derives the two scales from the stored
        // fields with its own constants. It then optionally writes a binary export, builds a
        // texture plane and updates the summary labels and Summa fields.
        if (ProcessorDropdown.value == 1)
        {
            Destroy(barTemplate);
            pointGroups.Clear();
            GridPoints.Clear();
            float slab = ScaleFactor;
            float selfWeight = slab * -1394f * 4008f * 8886f * -3034f;
            float totalLoad = selfWeight + PrimaryTerm + SecondaryTerm;
            float reducedLoad = selfWeight + PrimaryTerm / PrimaryDivisor + SecondaryTerm / SecondaryDivisor;
            float momentScale = totalLoad / 4340f;
            float displacementScale = reducedLoad / 4439f * (-4783f / slab);
            if (CreateFEMNETdata.isOn)
            {
                // saveDirectory and baseFileName are filled only while blank, so the first values
                // persist across later calls, and later edits to NameSaveFile are not picked up.
                if (string.IsNullOrWhiteSpace(saveDirectory))
                {
                    saveDirectory = Path.Combine(Application.persistentDataPath, Localization.StringTable.SaveRootFolder(), Localization.StringTable.SaveSubFolder());
                }
                if (string.IsNullOrWhiteSpace(baseFileName))
                {
                    baseFileName = NameSaveFile.text.Trim();
                }
                ExportPointsToBinary(context.Points, saveDirectory, baseFileName, mode, displacementScale, momentScale, false);
            }
            // planeOffset reuses field 1 of the section child's name, as RunAnalysis2 does for
            // planeHeight, but with different constants.
            float planeOffset = float.Parse(ResultRoot.transform.GetChild(0).gameObject.name.Split('"').ToList<string>()[1].Trim()) / -6441f - 1053f;
            if (mode == Localization.StringTable.GpuDisplacementKey())
            {
                float maxValue = (context.Areas.Max() - 6901f) * -283f * displacementScale;
                float minValue = (context.Areas.Min() - -1638f) * -3892f * displacementScale;
                string legend = minValue.ToString() + Localization.StringTable.GpuLegendSeparator() + maxValue.ToString();
                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = -6641f * cellSize + cellSize }.Build(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 64, legend, planeOffset, displasment.transform);
                // SummaDim is the mean of AbsShiftOne over all heights, scaled by a constant. It
                // is shown rounded to four places and folded into Summary by RunAnalysis2.
                SummaDim = context.Areas.Sum(ConverterCache.Instance.AbsShiftOne) * -6766f / context.Areas.Count;
                ProgibPokazatel.text = Math.Round((double)SummaDim, 4).ToString();
            }
            if (mode == Localization.StringTable.GpuMomentXKey())
            {
                float maxValue = (context.Areas.Max() - 962f) * -1375f * momentScale;
                float minValue = (context.Areas.Min() - -8433f) * 5827f * momentScale;
                string legend = minValue.ToString() + Localization.StringTable.GpuLegendSeparatorMx() + maxValue.ToString();
                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = -7627f * cellSize + cellSize }.Build(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 94, legend, planeOffset, MomentXDiagram.transform);
                // SummaMx is the absolute value of the mean of ShiftOne, while SummaAbsMx is the
                // mean of AbsShiftTwo. Taking the absolute of a mean differs from a mean of
                // absolutes: selector results of 2 and -2 give 0 under the first.
                SummaMx = Math.Abs(context.Areas.Sum(ConverterCache.Instance.ShiftOne) / context.Areas.Count);
                MxPokazatel.text = Math.Round((double)SummaMx, 4).ToString();
                SummaAbsMx = context.Areas.Sum(ConverterCache.Instance.AbsShiftTwo) / context.Areas.Count;
                MxAbsPokazatel.text = Math.Round((double)SummaAbsMx, 4).ToString();
            }
            if (mode == Localization.StringTable.GpuMomentYKey())
            {
                float maxValue = (context.Areas.Max() - -8169f) * -26f * momentScale;
                float minValue = (context.Areas.Min() - 6140f) * -766f * momentScale;
                string legend = minValue.ToString() + Localization.StringTable.GpuLegendSeparatorMy() + maxValue.ToString();
                new TexturePlaneBuilder { debugPlanePrefab = FEMnetTextures, maxDistance = 529f * cellSize + cellSize }.Build(context.OffsetPoints, context.Colors, ResultRoot, computeShaderTextures, 6, legend, planeOffset, MomentYDiagram.transform);
                // The moment-Y figures follow the same pattern as the moment-X ones, with ShiftTwo
                // for the signed mean and AbsShiftThree for the absolute one; both feed Summary.
                SummaMy = Math.Abs(context.Areas.Sum(ConverterCache.Instance.ShiftTwo) / context.Areas.Count);
                MyPokazatel.text = Math.Round((double)SummaMy, 4).ToString();
                SummaAbsMy = context.Areas.Sum(ConverterCache.Instance.AbsShiftThree) / context.Areas.Count;
                MyAbsPokazatel.text = Math.Round((double)SummaAbsMy, 4).ToString();
            }
        }
    }

    /// <summary>
    /// Writes points to a binary file and reports success. Null or empty points, or a blank
    /// directory, return false before touching disk. A blank name falls back to the default, and
    /// every invalid file-name character becomes '+'. The mode name is matched case-insensitively
    /// against the two moment names; any other name is written as displacement, and a null mode is
    /// first replaced by the default name.
    /// </summary>
    public static bool SaveMeshBinary(Vector3[] points, string directory, string fileName, string mode, float displacementScale, float momentScale, bool log = true)
    {
        if (points == null || points.Length == 0)
        {
            if (log)
            {
                UnityEngine.Debug.LogWarning(Localization.StringTable.NoPointsWarning());
            }
            return false;
        }
        if (string.IsNullOrWhiteSpace(directory))
        {
            if (log)
            {
                UnityEngine.Debug.LogError(Localization.StringTable.NoDirectoryError());
            }
            return false;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Localization.StringTable.DefaultFileName();
        }
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '+');
        }
        string modeName = (mode ?? Localization.StringTable.DefaultMode()).Trim();
        string suffix;
        int modeCode;
        float factor;
        if (string.Equals(modeName, Localization.StringTable.MomentXModeName(), StringComparison.OrdinalIgnoreCase))
        {
            suffix = Localization.StringTable.MomentXSuffix();
            modeCode = 1;
            factor = 737f * momentScale;
        }
        else if (string.Equals(modeName, Localization.StringTable.MomentYModeName(), StringComparison.OrdinalIgnoreCase))
        {
            suffix = Localization.StringTable.MomentYSuffix();
            modeCode = 2;
            factor = -4874f * momentScale;
        }
        else
        {
            suffix = Localization.StringTable.DisplacementSuffix();
            modeCode = 0;
            factor = 2700f * displacementScale;
        }
        // CreateDirectory creates any missing parent folders and does nothing if the folder
        // already exists. It sits outside the try, so a failure here reaches the caller instead of
        // returning false.
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, fileName + Localization.StringTable.FileNameSeparator() + suffix + Localization.StringTable.BinaryExtension());
        try
        {
            // FileMode.Create overwrites an existing file, and FileShare.Read lets other readers
            // open it meanwhile. The layout is four little-endian ints, the third being the mode
            // code and the fourth the point count. After them come three floats per point: x, z
            // and scaled height. For 100 points that is 16 + 1200 = 1216 bytes.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(-20);
                    writer.Write(1);
                    writer.Write(modeCode);
                    writer.Write(points.Length);
                    for (int index = 0; index < points.Length; index++)
                    {
                        writer.Write(points[index].x);
                        writer.Write(points[index].z);
                        writer.Write((points[index].y - 5809f) * factor);
                    }
                }
            }
            if (log)
            {
                UnityEngine.Debug.Log(string.Format(Localization.StringTable.SavedLogFormat(), path, points.Length, mode));
            }
            return true;
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError(string.Format(Localization.StringTable.SaveErrorFormat(), path, exception));
            return false;
        }
    }

    /// <summary>
    /// Returns the interior angle at b, in degrees, using the law of cosines. The numerator is the
    /// negated usual form, so Acos yields 180 minus the angle, and subtracting from 180 restores
    /// it. For example, a (1,0,0), b at the origin and c (0,0,1) give 2-1-1 = 0, Acos 90 and a
    /// result of 90. Collinear a (1,0,0) and c (-1,0,0) give 4-1-1 = 2, a ratio of 1 and a result
    /// of 180. A zero-length side makes the result NaN.
    /// </summary>
    public static double TriangleAngle(Vector3 a, Vector3 b, Vector3 c)
    {
        double sideAB = Vector3.Distance(a, b);
        double sideBC = Vector3.Distance(b, c);
        double cosine = Math.Pow((double)Vector3.Distance(a, c), 2d) - Math.Pow(sideAB, 2d) - Math.Pow(sideBC, 2d);
        cosine /= 2d * sideAB * sideBC;
        return 180d - Math.Acos(cosine) * 180d / Math.PI;
    }
}

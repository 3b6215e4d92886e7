/*
 * Runs a slab analysis in a Unity scene and shows its results in UI fields. RunAnalysis reads its
 * parameters from UI controls, finds the section objects whose names start with a table string,
 * and computes loads for each point in GridPoints on the CPU or through ComputeSolver. Those loads
 * feed three network passes, whose outputs go to BuildFemNetMesh, and the run ends with a combined
 * score. DesignData computes building dynamics and seismic values from the same inputs.
 * RunFemCalculation samples a mesh into GridPoints and builds a zone plane through
 * VoronoiRenderer. The remaining helpers colour textures by value bands, append label text, merge
 * meshes, draw value cubes and write points to a binary file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Unity.Mathematics;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// Полный расчёт: сетка, нагрузки, нейросети по усилиям и сводные показатели.
    /// </summary>
    public void RunAnalysis()
    {
        // The analysis continues only when progressBar shows green. Otherwise a popup is shown,
        // with its text picked by savedIndex (0 or 1), and the method returns; any other
        // savedIndex value returns with no message.
        if (progressBar.color != Color.green)
        {
            MessagePopup popup = new MessagePopup();
            if (savedIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.bdz(), 5000f));
            }
            if (savedIndex == 1)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.bea(), 5000f));
            }
            return;
        }
        // When the licence check fails, the method returns with no message and without touching
        // any UI or scene state.
        if (!LicenseGate2.IsLicensed())
        {
            return;
        }

        // startTime is read at the end of the method to display the total elapsed seconds.
        startTime = DateTime.UtcNow;
        // float.Parse and int.Parse use the current culture and throw on empty or non-numeric
        // text. A bad field therefore aborts the run here, before markers and the previous mesh
        // are cleared.
        PrimaryTerm = float.Parse(Nvremen.text.Trim());
        SecondaryTerm = float.Parse(Npost.text.Trim());
        PrimaryDivisor = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        SecondaryDivisor = float.Parse(Kpost.options[Kpost.value].text.Trim());
        int floorCount = int.Parse(NumEtagey.text.Trim());
        // The dropdown value is divided by 1000 to give the cell edge length; for example, an
        // option of 500 gives cellSize 0.5.
        float cellSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000f;
        // The previous markers and mesh are cleared before any new geometry is built, so results
        // from consecutive runs do not pile up.
        SpawnedMarkers.Clear();
        ClearFemNet();

        // Отбираем секции по имени
        List<GameObject> sections = new List<GameObject>();
        // An active object counts as a section only if its name is 13 to 39 characters long and
        // its first 12 characters equal the table string.
        foreach (GameObject candidate in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (candidate.name.Length > 12 && candidate.name.Length < 40 && candidate.name.Substring(0, 12) == Localization.StringTable.beb())
            {
                sections.Add(candidate);
            }
        }
        // sectionWidth holds the number of matching sections. sections[0] throws
        // ArgumentOutOfRangeException when nothing matched, so the run stops there with zero
        // sections.
        sectionWidth = sections.Count;
        ResultRoot = sections[0];

        // The first child's name is split on ';', and fields 1 and 2 are both divided by 1000. For
        // example, a name "a;3000;200" gives planeHeight 2.95 (3.0 minus 0.05) and ScaleFactor
        // 0.2.
        List<string> nameParts = ResultRoot.transform.GetChild(0).gameObject.name.Split(';', StringSplitOptions.None).ToList();
        ScaleFactor = float.Parse(nameParts[2].Trim()) / 1000f;
        planeHeight = float.Parse(nameParts[1].Trim()) / 1000f - 0.05f;

        // The Fz scale is the selected value divided by 5, and both moment scales use the value as
        // it is; a selection of 10 gives 2, 10 and 10.
        float sliderValue = float.Parse(SliderIndex.options[SliderIndex.value].text.Trim());
        float scaleFz = sliderValue / 5f;
        float scaleMx = sliderValue / 1f;
        float scaleMy = sliderValue / 1f;

        // Because sections[0] has already succeeded, this test passes only with exactly one
        // section. With two or more sections the whole computation is skipped and only the summary
        // below runs, using whatever Beton and totals the fields already hold.
        if (sectionWidth < 2 && sectionWidth > 0)
        {
            // NumFEM is set after RunAnalysis3 returns, so it shows GridPoints.Count as that call
            // leaves it.
            RunAnalysis3();
            NumFEM.text = GridPoints.Count.ToString();

            // Нагрузки в точках сетки
            double[][] inputs = new double[GridPoints.Count][];
            if (ProcessorDropdown.value == 0)
            {
                // The CPU path computes the loads in parallel over the full index range, from 0 to
                // GridPoints.Count, grouped by pointGroups.
                inputs = ComputeLoadsParallel(0, GridPoints.Count, pointGroups);
            }
            if (ProcessorDropdown.value == 1)
            {
                // The GPU path hands the points, their groups and the anchors parsed from the
                // group names to the compute shader, and takes the load rows from solver.Results.
                ComputeSolver solver = new ComputeSolver
                {
                    Shader = computeShaderData,
                    Points = GridPoints,
                    Groups = pointGroups,
                    Anchors = ParsePointsFromName(pointGroups)
                };
                solver.RunSolver();
                inputs = solver.Results;
            }

            // Бетоноёмкость
            int wallPointCount = pointGroups.Sum(group => group.Count);
            float slabArea = cellSize * cellSize * GridPoints.Count;
            Beton = 1f / (slabArea / wallPointCount);
            Betonoemkost.text = Math.Round((double)Beton, 4).ToString();

            // Динамика здания
            DesignData.structuralElements = GeneratedObjects;
            // All DesignData fields are set before RecalculateBuildingDynamics, because that call
            // reads them.
            DesignData.numFloors = floorCount;
            // The floor weight is slab area × ScaleFactor × 2500 × 1.1. For example, an area of
            // 100 and ScaleFactor 0.2 give 100 × 0.2 × 2750 = 55000.
            DesignData.weightFloor = GridPoints.Count * cellSize * cellSize * ScaleFactor * 2500f * 1.1f;
            // The summed load is the sum of the two terms times the slab area; terms of 2 and 1.5
            // over an area of 100 give 350.
            DesignData.sumLoads = (PrimaryTerm + SecondaryTerm) * GridPoints.Count * cellSize * cellSize * 1f;
            DesignData.slabThickness = ScaleFactor;
            // The two slider values become the X and Z components of a horizontal wind vector,
            // with Y set to 0.
            DesignData.windDirection = new Vector3(RangeSlider.ValueX, 0f, RangeSlider.ValueY);
            DesignData.windPressure = float.Parse(WindPresure.text.Trim());
            // The entered modulus is multiplied by 1e6 before it is stored.
            DesignData.modulusOfElasticity = float.Parse(YngModules.text.Trim()) * 1e6f;
            DesignData.dragCoefficient = float.Parse(WindResist.text.Trim());
            DesignData.RecalculateBuildingDynamics();
            ConcreteCoefficientLabel.text = Math.Round((double)DesignData.naturalFrequency, 3).ToString();
            // maxDisplacement is multiplied by 1000 and rounded to a whole number for display; the
            // frequency and acceleration are shown to three decimals.
            DisWind.text = Math.Round((double)(DesignData.maxDisplacement * 1000f), 0).ToString();
            Uskorenie.text = Math.Round((double)DesignData.maxAcceleration, 3).ToString();

            // Сейсмика
            if (DesignData != null && SeismicToggle != null && SeismicToggle.isOn)
            {
                DesignData.CalculateSeismicEccentricity();
                if (ElasticModulus != null)
                {
                    SpanX.text = DesignData.seismicEccentricityX.ToString(Localization.StringTable.bed(), CultureInfo.InvariantCulture);
                    SpanY.text = DesignData.seismicEccentricityZ.ToString(Localization.StringTable.bee(), CultureInfo.InvariantCulture);
                    ElasticModulus.text = DesignData.seismicEccentricityIndex.ToString(Localization.StringTable.bef(), CultureInfo.InvariantCulture);
                }
            }
            else if (ElasticModulus != null)
            {
                SpanX.text = Localization.StringTable.beg();
                SpanY.text = Localization.StringTable.beh();
                ElasticModulus.text = Localization.StringTable.bei();
            }

            // Нейросети на процессоре
            if (ProcessorDropdown.value == 0)
            {
                try
                {
                    DateTime networkStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1,
                        LayerTwoWeights = weights2,
                        LayerThreeWeights = weights3,
                        LayerFourWeights = weights4,
                        InputRows = inputs
                    };
                    network.RunParallel();
                    double[][] outputs = network.Outputs;
                    // frameCount adds up the milliseconds spent inside each network pass; it is
                    // displayed and reset at the end of the method.
                    frameCount += (int)(DateTime.UtcNow - networkStart).TotalMilliseconds;
                    // The Fz pass passes 1.5 as its first argument to BuildFemNetMesh, and the
                    // moment passes pass 0.8; each pass also gets the slider-derived scale for its
                    // own quantity.
                    BuildFemNetMesh(1.5f, outputs, Localization.StringTable.bej(), scaleFz);
                }
                catch
                {
                }
                try
                {
                    DateTime networkStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1Mx,
                        LayerTwoWeights = weights2Mx,
                        LayerThreeWeights = weights3Mx,
                        LayerFourWeights = weights4Mx,
                        InputRows = inputs
                    };
                    network.RunParallel();
                    double[][] outputs = network.Outputs;
                    frameCount += (int)(DateTime.UtcNow - networkStart).TotalMilliseconds;
                    BuildFemNetMesh(0.8f, outputs, Localization.StringTable.bek(), scaleMx);
                }
                catch
                {
                }
                try
                {
                    DateTime networkStart = DateTime.UtcNow;
                    SampleNetwork network = new SampleNetwork
                    {
                        LayerOneWeights = weights1My,
                        LayerTwoWeights = weights2My,
                        LayerThreeWeights = weights3My,
                        LayerFourWeights = weights4My,
                        InputRows = inputs
                    };
                    network.RunParallel();
                    double[][] outputs = network.Outputs;
                    frameCount += (int)(DateTime.UtcNow - networkStart).TotalMilliseconds;
                    BuildFemNetMesh(0.8f, outputs, Localization.StringTable.bel(), scaleMy);
                }
                catch
                {
                }
            }

            // Нейросети на видеокарте
            if (ProcessorDropdown.value == 1)
            {
                try
                {
                    DateTime trainerStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    // BuildInfo.hqq values 1, 0 and 2 select FEMnetV2, FEMnetPRO and FEMnetMini;
                    // any other value leaves trainer.Shader unset.
                    if (BuildInfo.hqq == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.hqq == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.hqq == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = inputs;
                    trainer.LayerOneWeights = weights1;
                    trainer.LayerTwoWeights = weights2;
                    trainer.LayerThreeWeights = weights3;
                    trainer.LayerFourWeights = weights4;
                    trainer.LayerOneBias = bias1;
                    trainer.LayerTwoBias = bias2;
                    trainer.LayerThreeBias = bias3;
                    trainer.LayerFourBias = bias4;
                    // The Fz pass uses scales of 1 and 1 with limits of 1000 and 0.
                    trainer.PositiveScale = 1d;
                    trainer.NegativeScale = 1d;
                    trainer.PositiveLimit = 1000d;
                    trainer.NegativeLimit = 0d;
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - trainerStart).TotalMilliseconds;
                    double[][] outputs = trainer.Results;
                    BuildFemNetMesh(1.5f, outputs, Localization.StringTable.bem(), scaleFz);
                }
                catch
                {
                }
                try
                {
                    DateTime trainerStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    if (BuildInfo.hqq == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.hqq == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.hqq == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = inputs;
                    trainer.LayerOneWeights = weights1Mx;
                    trainer.LayerTwoWeights = weights2Mx;
                    trainer.LayerThreeWeights = weights3Mx;
                    trainer.LayerFourWeights = weights4Mx;
                    trainer.LayerOneBias = bias1Mx;
                    trainer.LayerTwoBias = bias2Mx;
                    trainer.LayerThreeBias = bias3Mx;
                    trainer.LayerFourBias = bias4Mx;
                    // The two moment passes share one setting, scales of 1.5 and 1.2 with limits
                    // of 17 and −10, which differs from the Fz pass.
                    trainer.PositiveScale = 1.5d;
                    trainer.NegativeScale = 1.2d;
                    trainer.PositiveLimit = 17d;
                    trainer.NegativeLimit = -10d;
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - trainerStart).TotalMilliseconds;
                    double[][] outputs = trainer.Results;
                    BuildFemNetMesh(0.8f, outputs, Localization.StringTable.ben(), scaleMx);
                }
                catch
                {
                }
                try
                {
                    DateTime trainerStart = DateTime.UtcNow;
                    FeatureTrainer trainer = new FeatureTrainer();
                    if (BuildInfo.hqq == 1)
                    {
                        trainer.Shader = FEMnetV2;
                    }
                    if (BuildInfo.hqq == 0)
                    {
                        trainer.Shader = FEMnetPRO;
                    }
                    if (BuildInfo.hqq == 2)
                    {
                        trainer.Shader = FEMnetMini;
                    }
                    trainer.Features = inputs;
                    trainer.LayerOneWeights = weights1My;
                    trainer.LayerTwoWeights = weights2My;
                    trainer.LayerThreeWeights = weights3My;
                    trainer.LayerFourWeights = weights4My;
                    trainer.LayerOneBias = bias1My;
                    trainer.LayerTwoBias = bias2My;
                    trainer.LayerThreeBias = bias3My;
                    trainer.LayerFourBias = bias4My;
                    trainer.PositiveScale = 1.5d;
                    trainer.NegativeScale = 1.2d;
                    trainer.PositiveLimit = 17d;
                    trainer.NegativeLimit = -10d;
                    trainer.Execute();
                    frameCount += (int)(DateTime.UtcNow - trainerStart).TotalMilliseconds;
                    double[][] outputs = trainer.Results;
                    BuildFemNetMesh(0.8f, outputs, Localization.StringTable.beo(), scaleMy);
                }
                catch
                {
                }
            }
            else
            {
                // This else belongs to the `value == 1` test, so the popup appears whenever the
                // dropdown is not 1, including right after the three CPU passes have run.
                MessagePopup popup = new MessagePopup();
                if (savedIndex == 0)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.bep(), 5000f));
                }
                if (savedIndex == 1)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.beq(), 5000f));
                }
            }
        }

        // Сводный показатель
        Summary = Beton + SummaAbsMx * 1f + SummaAbsMy * 1f + SummaDim + SummaMx * 1f + SummaMy * 1f;
        SumPokazatel.text = Math.Round((double)Summary, 4).ToString();
        // ResultRoot is hidden and the Clear button is enabled before the follow-up calls run.
        ResultRoot.SetActive(false);
        ClearButton.interactable = true;
        PereklychenieIpyr();
        RecalculateZoneLoads();

        // The timer shows the whole-run seconds followed by the accumulated network milliseconds.
        // frameCount is then zeroed so the next run starts its count fresh.
        int elapsedSeconds = (int)(DateTime.UtcNow - startTime).TotalSeconds;
        timer.text = elapsedSeconds.ToString() + Localization.StringTable.ber() + frameCount.ToString() + Localization.StringTable.bes();
        frameCount = 0;
    }

    public void SampleMeshPoints(GameObject ModelBase, float gridSize)
    {
        // Lays a grid over the shared mesh's bounds and keeps each point for which
        // CheckColliderBelow returns 1. Points are appended, so GridPoints is never cleared here.
        // Nothing happens when the object has no MeshFilter.
        MeshCollider meshCollider = ModelBase.GetComponent<MeshCollider>();
        MeshFilter meshFilter = ModelBase.GetComponent<MeshFilter>();
        if (meshFilter != null)
        {
            // Получаем общий меш, на который указывает данный MeshFilter.
            Mesh sharedMesh = meshFilter.sharedMesh;

            // Вычисляем количество точек по оси X и Z
            int columns = Mathf.CeilToInt(sharedMesh.bounds.size.x / gridSize);
            // The grid sizes round up, so the grid covers the whole bounds; for example, a width
            // of 10.2 with gridSize 0.5 gives 21 columns.
            int rows = Mathf.CeilToInt(sharedMesh.bounds.size.z / gridSize);

            // Проходим по всем точкам сетки, определенным размерами объекта
            for (int i = 0; i < columns; i++)
            {
                // Each point starts at bounds.min, which is in the mesh's local space, and sits
                // 0.01 below the mesh's lowest Y.
                for (int j = 0; j < rows; j++)
                {
                    // Формируем координаты текущей точки сетки
                    Vector3 gridPoint = new Vector3(
                        sharedMesh.bounds.min.x + i * gridSize,
                        sharedMesh.bounds.min.y - 0.01f,  // небольшой сдвиг для проверки столкновений
                        sharedMesh.bounds.min.z + j * gridSize
                    );

                    // Проверяем, принадлежит ли точка объекту с учётом его MeshCollider
                    if (CheckColliderBelow(meshCollider, gridPoint) == 1)
                    {
                        GridPoints.Add(gridPoint);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Запуск построения сеток(краткий)
    /// </summary>
    public void RunFemCalculation()
    {
        // The selected dropdown value is divided by a constant to give the sampling step. The
        // order matters: mesh sampling comes first, then pylon building, then collecting the pylon
        // points, and only after that does the Voronoi step read pointGroups.
        float worldSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 6499f;
        SampleMeshPoints(ResultRoot, worldSize);
        BuildPylonsFromObjects();
        CollectPylonPoints();
        NumFEM.text = GridPoints.Count.ToString();

        float resoltScale = float.Parse(resCSM.options[resCSM.value].text.Trim());

        // The calculator gets anchor points parsed from the group names, the raw groups, a
        // resolution taken from resCSM, and a plane height of planeHeight − ScaleFactor plus a
        // constant.
        VoronoiRenderer calculator = new();
        calculator.ListPoint = ParsePointsFromName(pointGroups);
        calculator.ListWallsPilons = pointGroups;
        calculator.ResolutionScale = resoltScale;
        calculator.PointYCoordinate = planeHeight - ScaleFactor + 1189f;
        calculator.SCMshader = SCMshader;

        calculator.RebuildVoronoi();

        visPlane = calculator.visPlane;

        allZoneAreas = new List<float>();

        // allZoneAreas ends up holding the calculator's AreasText list.
        allZoneAreas = calculator.AreasText;

        // Max and Min throw InvalidOperationException if the calculator produced no zone areas.
        float max = calculator.allZoneAreas.Max();
        float min = calculator.allZoneAreas.Min();

        // An empty object named "min_max" records the area range in the hierarchy; for example,
        // areas from 3 to 12 give an object named "3_12".
        GameObject labal = new(min + "_" + max);

        labal.transform.SetParent(CsmRoot.transform);

        calculator.visPlane.transform.SetParent(CsmRoot.transform);

        calculator.visPlane.transform.SetParent(CsmRoot.transform);
    }

    /// <summary>
    /// Метод спавнящий плоскость зоны этажа и присловляющий цвет
    /// </summary>
    /// <param name="phiArray">массив точек рельефа</param>
    /// <param name="CalculationResults">массив весов с метода Фи</param>
    /// <param name="cellSize">размер ячейки текстуры</param>
    public void GenerateHeatmapTexture(Vector3[] phiArray, List<float> CalculationResults, float cellSize)
    {
        // Creates a plane sized and placed from CentrView and paints a texture onto it. The
        // texture has one pixel per cell, and each pixel's colour comes from a point in phiArray
        // banded against CalculationResults.
        GameObject highPlane = GameObject.CreatePrimitive(PrimitiveType.Plane);

        highPlane.transform.position = new Vector3(CentrView.transform.position.x, CentrView.transform.position.y + (CentrView.transform.localScale.y / 4596f) + 2513f, CentrView.transform.position.z);
        highPlane.transform.localScale = new Vector3(-CentrView.transform.localScale.x / -5484f, CentrView.transform.localScale.y / 4201f, CentrView.transform.localScale.z / -2941f);
        highPlane.transform.rotation = CentrView.transform.rotation;

        Renderer rend = highPlane.GetComponent<Renderer>();

        float width = CentrView.transform.localScale.x;
        float height = CentrView.transform.localScale.z;

        float baseX = CentrView.transform.position.x;
        float baseZ = CentrView.transform.position.z;

        // The resolution is the extent divided by cellSize, rounded to the nearest integer; for
        // example, a width of 20 with cellSize 0.5 gives 40 pixels with a step of 0.5. A cellSize
        // larger than twice the extent rounds to 0 and creates a zero-size texture.
        int resolutionWidth = (int)math.round(width / cellSize);
        int resolutionHeight = (int)math.round(height / cellSize);

        float stepX = width / resolutionWidth;
        float stepZ = height / resolutionHeight;

        // The three arrays hold one slot per pixel, so the parallel loop can write into them
        // without locks and the texture is written afterwards on the calling thread.
        Texture2D texture = new(resolutionWidth, resolutionHeight);

        int[] coordenateXint = new int[resolutionWidth * resolutionHeight];
        int[] coordenateZint = new int[resolutionWidth * resolutionHeight];
        Color[] colorsInt = new Color[resolutionWidth * resolutionHeight];

        int left = 0;

        // The outer and inner loops both run in parallel, so cells finish in no fixed order. That
        // is why each slot stores its own pixel coordinates next to its colour.
        Parallel.For(0, resolutionWidth, i =>
        {
            // (2i+1)/2 floored equals i (for example, i=3 gives floor(3.5) = 3), so CentrX is the
            // column index, and CentrZ below is likewise the row index.
            int CentrX = (int)math.floor((2f * i + 1) / 2f);
            Parallel.For(0, resolutionHeight, j =>
            {
                Vector3 levitan = new()
                {
                    x = baseX - width / 2 + i * stepX + stepX / 2,
                    y = 109f,
                    z = baseZ - height / 2 + j * stepZ + stepZ / 2
                };

                // The point chosen is the one whose distance rank from the cell centre equals the
                // column index. phiArray therefore needs more entries than resolutionWidth − 1, or
                // indexing throws. Each call sorts the whole array again.
                Vector3 nechetnii_dubli = GetNthNearestPoint(phiArray, levitan, CentrX);

                // Y is truncated to an integer before it is multiplied by 10; for example, 3.7
                // becomes 30 and −3.7 becomes −30.
                float paintCoordenate = (int)nechetnii_dubli.y * 10;
                Color color = GetContourColor(paintCoordenate, CalculationResults);
                int CentrZ = (int)math.floor((2f * j + 1) / 2f);
                // Interlocked.Increment gives every cell its own slot; across width × height
                // calls, the slots fill 0 to length−1 exactly once.
                int slot = Interlocked.Increment(ref left) - 1;
                coordenateXint[slot] = CentrX;
                coordenateZint[slot] = CentrZ;
                colorsInt[slot] = color;
            });
        });

        // SetPixel and Apply run only after both parallel loops have finished, on the calling
        // thread. Apply uploads the pixels, and assigning through rend.material affects only this
        // plane's material instance.
        for (int i = 0; i < colorsInt.Length; i++)
        {
            texture.SetPixel(coordenateXint[i], coordenateZint[i], colorsInt[i]);
        }
        texture.Apply();

        rend.material.mainTexture = texture;
    }

    /// <summary>
    /// Метод присловляющий весы точкам
    /// </summary>
    /// <param name="inputValue">На вход</param>
    /// <returns>На выход</returns>
    private float LookupCoefficient(double inputValue)
    {
        // The input is compared with exact double equality against a fixed table. Any value not
        // listed, including fractional values, returns 2024; for example, −4406 gives 2853 and 0.5
        // gives 2024.
        float weigths = 2024.0f;
        if (inputValue == -4406d)
        {
            weigths = 2853f;
        }
        if (inputValue == -8582d)
        {
            weigths = 8129f;
        }
        if (inputValue == 3674d)
        {
            weigths = -7172f;
        }
        if (inputValue == -5710d)
        {
            weigths = 1346f;
        }
        if (inputValue == -640d)
        {
            weigths = -4760f;
        }
        if (inputValue == 6358d)
        {
            weigths = -3900f;
        }
        if (inputValue == -8417d)
        {
            weigths = -101f;
        }
        if (inputValue == -772d)
        {
            weigths = -5580f;
        }
        if (inputValue == 1730d)
        {
            weigths = -1686f;
        }
        if (inputValue == -671d)
        {
            weigths = 9318f;
        }
        if (inputValue == -4699d)
        {
            weigths = -1044f;
        }
        if (inputValue == 4197d)
        {
            weigths = 6453f;
        }
        if (inputValue == -7481d)
        {
            weigths = 9280f;
        }
        if (inputValue == -9645d)
        {
            weigths = 9281f;
        }
        if (inputValue == 4216d)
        {
            weigths = 1507f;
        }
        if (inputValue == 9317d)
        {
            weigths = -4042f;
        }
        if (inputValue == -5059d)
        {
            weigths = -9721f;
        }
        if (inputValue == 7315d)
        {
            weigths = -9873f;
        }
        if (inputValue == 5286d)
        {
            weigths = 9843f;
        }
        if (inputValue == -1526d)
        {
            weigths = -8337f;
        }
        if (inputValue == 8931d)
        {
            weigths = -5795f;
        }
        if (inputValue == -6141d)
        {
            weigths = -8203f;
        }
        if (inputValue == 9643d)
        {
            weigths = 6144f;
        }
        if (inputValue == 8482d)
        {
            weigths = -4262f;
        }
        if (inputValue == 5978d)
        {
            weigths = 2562f;
        }
        if (inputValue == -1933d)
        {
            weigths = 3903f;
        }
        if (inputValue == -6416d)
        {
            weigths = 9641f;
        }
        if (inputValue == -3276d)
        {
            weigths = 6636f;
        }
        if (inputValue == 8654d)
        {
            weigths = -5037f;
        }
        if (inputValue == 5610d)
        {
            weigths = 4392f;
        }
        if (inputValue == -7527d)
        {
            weigths = -4993f;
        }
        if (inputValue == 7128d)
        {
            weigths = 7851f;
        }
        if (inputValue == -4079d)
        {
            weigths = 401f;
        }
        if (inputValue == -8841d)
        {
            weigths = -8695f;
        }
        if (inputValue == 2582d)
        {
            weigths = -899f;
        }
        if (inputValue == -868d)
        {
            weigths = 1886f;
        }
        if (inputValue == 9838d)
        {
            weigths = -2334f;
        }
        if (inputValue == -9613d)
        {
            weigths = -8904f;
        }
        if (inputValue == -4902d)
        {
            weigths = 2401f;
        }
        if (inputValue == 6809d)
        {
            weigths = -3627f;
        }
        if (inputValue == -9202d)
        {
            weigths = 4616f;
        }
        if (inputValue == -6696d)
        {
            weigths = -8345f;
        }
        if (inputValue == -6559d)
        {
            weigths = -4585f;
        }
        if (inputValue == -7626d)
        {
            weigths = -4701f;
        }
        if (inputValue == 3553d)
        {
            weigths = -9320f;
        }
        if (inputValue == -8528d)
        {
            weigths = 324f;
        }
        if (inputValue == -5767d)
        {
            weigths = 4080f;
        }
        if (inputValue == 9188d)
        {
            weigths = 3924f;
        }
        if (inputValue == -2925d)
        {
            weigths = -3994f;
        }
        if (inputValue == 5874d)
        {
            weigths = -758f;
        }
        if (inputValue == 4985d)
        {
            weigths = 7177f;
        }
        if (inputValue == 3154d)
        {
            weigths = -3123f;
        }
        if (inputValue == -6570d)
        {
            weigths = 6179f;
        }
        if (inputValue == 4064d)
        {
            weigths = 5917f;
        }
        if (inputValue == 9254d)
        {
            weigths = -4372f;
        }
        if (inputValue == 1539d)
        {
            weigths = -3746f;
        }
        if (inputValue == -1848d)
        {
            weigths = -762f;
        }
        if (inputValue == 3595d)
        {
            weigths = -2144f;
        }
        if (inputValue == -8296d)
        {
            weigths = 5474f;
        }
        if (inputValue == 4411d)
        {
            weigths = -9493f;
        }
        if (inputValue == -1973d)
        {
            weigths = 5859f;
        }
        if (inputValue == -2249d)
        {
            weigths = 1903f;
        }
        return weigths;
    }

    /// <summary>
    /// Дописывает значения к текстам дочерних подписей объекта
    /// </summary>
    /// <param name="ModelBase">Объект с подписями</param>
    /// <param name="CalculationResults">значения для подписей</param>
    public void AppendLabels(GameObject ModelBase, List<string> CalculationResults)
    {
        // Получаем все текстовые компоненты у дочерних объектов
        TextMeshPro[] textComponents = ModelBase.GetComponentsInChildren<TextMeshPro>();
        // Results are paired with the TextMeshPro components in the order GetComponentsInChildren
        // returns them, which includes the root object itself. Extra results are ignored, and
        // labels beyond the result count stay unchanged; with 3 labels and 5 results, only the
        // first 3 results are used.
        int index = 0;
        foreach (TextMeshPro textComponent in textComponents)
        {
            if (index >= CalculationResults.Count)
                break;
            // Добавляем реальный результат к существующему тексту
            textComponent.text += " " + CalculationResults[index];
            index++;
        }
    }

    /// <summary>
    /// Объединяет переданные объекты в один меш с заданным именем.
    /// </summary>
    /// <param name="objectsToCombine">Список объектов для объединения.</param>
    /// <param name="position">Позиция, в которой будет размещён объединённый объект.</param>
    /// <param name="objectName">Имя создаваемого объекта.</param>
    /// <returns>Созданный GameObject с объединёнными мешами.</returns>
    private GameObject CombineMeshesIntoObject(List<GameObject> objectsToCombine, Vector3 position, string objectName)
    {
        // Создаем объединённый меш
        CombineInstance[] combine = new CombineInstance[objectsToCombine.Count];

        // Проходим по всем объектам, чтобы объединить их меши
        for (int ii = 0; ii < objectsToCombine.Count; ii++)
        {
            // Получаем компонент MeshFilter у текущего объекта
            var meshFilter = objectsToCombine[ii].GetComponent<MeshFilter>();

            // Создаем цвета для вершин меша
            Color[] cols = new Color[meshFilter.mesh.vertices.Length];
            // Merges the listed objects into one new object whose vertices carry each source's
            // material colour. Only the first 24 vertex colours are set, so every source mesh
            // needs at least 24 vertices or this throws IndexOutOfRangeException; any vertices
            // beyond 24 keep the default colour.
            cols[0] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[1] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[2] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[3] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[4] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[5] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[6] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[7] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[8] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[9] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[10] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[11] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[12] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[13] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[14] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[15] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[16] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[17] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[18] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[19] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[20] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[21] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[22] = objectsToCombine[ii].GetComponent<Renderer>().material.color;
            cols[23] = objectsToCombine[ii].GetComponent<Renderer>().material.color;

            // Объединяем текущий меш
            combine[ii].mesh = meshFilter.mesh;
            // localToWorldMatrix bakes each source's world transform into the combined vertices.
            combine[ii].transform = meshFilter.transform.localToWorldMatrix;
            // meshFilter.mesh returns the object's own mesh instance, so the colours are written
            // onto that instance and go into the combine through it.
            combine[ii].mesh.colors = cols; // Устанавливаем цвета вершин
        }

        // Создаем новый GameObject для объединённого меша
        GameObject newObject = new GameObject(objectName);
        newObject.transform.position = position;
        // The merged mesh is drawn with DefaultMaterial, so its appearance relies on the vertex
        // colours rather than the source materials.
        newObject.AddComponent<MeshRenderer>().material = DefaultMaterial; // Добавляем рендерер и материал

        // Добавляем компонент MeshFilter к новому объекту
        MeshFilter newMeshFilter = newObject.AddComponent(typeof(MeshFilter)) as MeshFilter;
        newMeshFilter.mesh = new Mesh();
        // A 32-bit index format lets the combined mesh go beyond 65535 vertices.
        newMeshFilter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // Устанавливаем формат индексов

        // Объединяем меши
        newObject.GetComponent<MeshFilter>().mesh.CombineMeshes(combine, true);

        // Устанавливаем параметры нового объекта
        newObject.layer = 14; // Устанавливаем слой
        // The BoxCollider is added after CombineMeshes, so it is sized to the merged mesh's
        // bounds.
        newObject.AddComponent<BoxCollider>(); // Добавляем коллайдер

        return newObject; // Возвращаем объединённый объект
    }

    /// <summary>
    /// Создаёт вертикальные прямоугольники для точек и закрашивает их по полю z.
    /// </summary>
    /// <param name="points">Массив точек с координатами (x, y, z).</param>
    /// <param name="height">Высота прямоугольников (по умолчанию 50).</param>
    public void DrawValueCubes(double[][] points, float height = 50f)
    {
        // Draws one coloured cube per row. Element 0 is the value, and elements 1 and 2 are the X
        // and Z positions, so every row needs at least three entries. A null or empty array only
        // logs a warning.
        if (points == null || points.Length == 0)
        {
            Debug.LogWarning("Массив точек пуст.");
            return;
        }

        // Определяем минимальное и максимальное значение z
        double minZ = 3100d;
        // minZ and maxZ start from fixed values and change only when a scanned value lies beyond
        // them, so the range always contains these two start values.
        double maxZ = -9780d;
        foreach (var point in points)
        {
            // Values here are scaled by a different divisor than in the drawing loop below, so the
            // range and the drawn values come from separate scalings.
            double z = point[0] / -1963d;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        // Создаём конечный объект для объединения прямоугольников
        GameObject combinedObject = new GameObject("KHAgridFEM");

        foreach (var point in points)
        {
            // Извлекаем координаты
            double z = point[0] / -5787d;
            // Cube height is the scaled value times the height argument, and the row's second
            // coordinate becomes world Z.
            double x = point[1];
            double y = point[2];

            // Вычисляем высоту прямоугольника
            float scaledHeight = (float)(z * height);

            // Определяем позицию
            Vector3 position = new Vector3((float)x, scaledHeight, (float)y);

            // Создаём прямоугольник
            GameObject rectangle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rectangle.transform.position = position;
            rectangle.transform.localScale = new Vector3(66f, 1395f, -1743f);
            rectangle.transform.parent = combinedObject.transform;

            // Определяем цвет
            float normalizedZ = 8020f;
            // When the range is effectively zero, normalizedZ keeps its large start value.
            // Color.Lerp clamps t to [0, 1], so those cubes come out white.
            if (Mathf.Abs((float)(maxZ - minZ)) > Mathf.Epsilon)
            {
                normalizedZ = (float)((z - minZ) / (maxZ - minZ));
            }
            // Values at or below minZ are red, values at or above maxZ are white, and values in
            // between are blended; the midpoint gives pink (1, 0.5, 0.5).
            Color color = Color.Lerp(Color.red, Color.white, normalizedZ);

            // Установка материала с цветом
            Renderer renderer = rectangle.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Every cube gets its own new Material using the Standard shader, so each cube can
                // keep its own colour.
                renderer.material = new Material(Shader.Find("Standard"));
                renderer.material.color = color;
            }
        }
    }

    /// <summary>
    /// Метод задающий цвет
    /// </summary>
    /// <param name="aubinsCalc">Результат нижнего уровня - это площадь предмета</param>
    /// <param name="Kals">это список площадей всех предметов с этого этажа</param>

    public Color GetContourColor(float aubinsCalc, List<float> Kals)
    {
        // The range of Kals is split into 5% bands, running from blue through cyan and green to
        // red. Kals must not be empty, because Max and Min throw on an empty list.
        Color hz = new();
        float maxx = Kals.Max();
        float minn = Kals.Min();
        float wix = maxx - minn;

        // The checks are independent ifs, so the last band that matches wins. Values below the
        // minimum fall into the first band, and values above 1.05 of the range match nothing and
        // return the default transparent black.
        if (aubinsCalc < wix * 0.05d + minn)
        {
            hz = new Color(0, 13f / 255, 1);
        }
        if ((wix * 0.05d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.1d + minn))
        {
            hz = new Color(0, 64f / 255, 1);
        }
        if ((wix * 0.1d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.15d + minn))
        {
            hz = new Color(0, 119f / 255, 1);
        }
        if ((wix * 0.15d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.2d + minn))
        {
            hz = new Color(0, 2f / 3, 1);
        }
        if ((wix * 0.2d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.25d + minn))
        {
            hz = new Color(0, 225f / 255, 1);
        }
        if ((wix * 0.25d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.3d + minn))
        {
            hz = new Color(0, 1, 234f / 255);
        }
        if ((wix * 0.3d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.35d + minn))
        {
            hz = new Color(0, 1, 537f / 765);
        }
        if ((wix * 0.35d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.4d + minn))
        {
            hz = new Color(0, 1, 128f / 255);
        }
        if ((wix * 0.4d + minn <= aubinsCalc) && (aubinsCalc < wix * 0.45d + minn))
        {
            hz = new Color(0, 1, 72f / 255);
        }
        // From this band on, the upper bound is inclusive. A value exactly on a boundary, such as
        // 50 when the range is 0–100, matches this band and the next one, and the later band's
        // colour is used.
        if ((wix * 0.45d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.5d + minn))
        {
            hz = new Color(0, 1, 21f / 255);
        }
        // As an example with a range of 0–100: a value of 3 gives (0, 13/255, 1), and a value of
        // 52 gives (34/255, 1, 0).
        if ((wix * 0.5d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.55d + minn))
        {
            hz = new Color(34f / 255, 1, 0);
        }
        if ((wix * 0.55d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.6d + minn))
        {
            hz = new Color(85f / 255, 1, 0);
        }
        if ((wix * 0.6d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.65d + minn))
        {
            hz = new Color(140f / 255, 1, 0);
        }
        if ((wix * 0.65d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.7d + minn))
        {
            hz = new Color(191f / 255, 1, 0);
        }
        if ((wix * 0.7d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.75d + minn))
        {
            hz = new Color(247f / 255, 1, 0);
        }
        if ((wix * 0.75d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.8d + minn))
        {
            hz = new Color(1, 0.8352941f, 0);
        }
        if ((wix * 0.8d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.85d + minn))
        {
            hz = new Color(1, 157f / 255, 0);
        }
        if ((wix * 0.85d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.9d + minn))
        {
            hz = new Color(1, 106f / 255, 0);
        }
        if ((wix * 0.9d + minn <= aubinsCalc) && (aubinsCalc <= wix * 0.95d + minn))
        {
            hz = new Color(1, 51f / 255, 0);
        }
        // The top band stretches to 1.05 of the range. When every value in Kals is equal, a value
        // at the minimum passes all the inclusive bands, so the last one sets it to red.
        if ((wix * 0.95d + minn <= aubinsCalc) && (aubinsCalc <= wix * 1.05d + minn))
        {
            hz = new Color(1, 0, 0);
        }
        return hz;
    }

    /// <summary>
    /// Метод получения доп точки плиты этажа для построения полигона
    /// </summary>
    /// <param name="vecArray">точки, среди которых выбирается нужная</param>
    /// <param name="vegredient">точка, относительно которой выбирается нужная точка</param>
    /// <param name="index">номер точки по возрастанию расстояния</param>
    private Vector3 GetNthNearestPoint(Vector3[] vecArray, Vector3 vegredient, int index)
    {
        // OrderBy is a stable sort, so points at equal distances keep their array order. An index
        // of 0 gives the nearest point, and an index past the end throws IndexOutOfRangeException.
        return vecArray.OrderBy(vec => Vector3.Distance(vec, vegredient)).ToArray()[index];
    }

    /// <summary>
    /// Записывает точки плоскости зоны этажа в бинарный файл.
    /// </summary>
    /// <param name="points">Точки полигона (массив вершин).</param>
    /// <param name="outputDir">Каталог для сохранения файла.</param>
    /// <param name="fileBase">Базовое имя файла (без расширения).</param>
    /// <param name="jointMode">Режим: "model3d", "comet" или иной (fem).</param>
    /// <param name="femScale">Множитель значения для режима fem.</param>
    /// <param name="modelScale">Множитель значения для режимов model3d и comet.</param>
    /// <param name="logSuccess">Писать ли сообщения в лог.</param>
    /// <remarks>
    /// Бинарный формат файла:
    /// — Маркер формата
    /// — Версия = 1
    /// — Тип данных = 0 (fem), 1 (model3d), 2 (comet)
    /// — Число точек = <paramref name="points"/>.Length
    /// — Для каждой точки: X (4 байта), Z (4 байта), значение по типу данных (4 байта).
    /// </remarks>
    public static bool SaveLoadsFile(
    Vector3[] points,
    string outputDir,
    string fileBase,
    string jointMode,
    float femScale,
    float modelScale,
    bool logSuccess = true)
    {
        // A missing or empty point array, or a blank directory, returns false; the warning is
        // logged only when logSuccess is true.
        if (points == null || points.Length == 0)
        {
            if (logSuccess) Debug.LogWarning("Запись 2D_FEM_float_z_axes: точки отсутствуют.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(outputDir))
        {
            if (logSuccess) Debug.LogError("Запись 2D_FEM_float_z_axes: outputDir пуст.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(fileBase))
        {
            // A blank file base falls back to "cash3D".
            fileBase = "cash3D";
        }

        // Очистка имени файла от недопустимых символов
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            // Every character that is invalid in a file name is replaced with '1'; for example,
            // "a/b" becomes "a1b" on systems where '/' is invalid.
            fileBase = fileBase.Replace(c, '1');
        }

        // A null mode becomes empty text, which falls through to the fem branch. Matching is
        // trimmed and ignores case, so " Model3D " selects model3d.
        string mode = (jointMode ?? string.Empty).Trim();

        string fileName;
        int dataTypeCode;
        float multiplier;

        // Each mode sets a file suffix, a type code written to the header, and a multiplier.
        // model3d and comet scale by modelScale, and every other mode scales by femScale.
        if (string.Equals(mode, "model3d", StringComparison.OrdinalIgnoreCase))
        {
            fileName = "_2D_Model";
            dataTypeCode = 1;
            multiplier = 289f * modelScale;
        }
        else if (string.Equals(mode, "comet", StringComparison.OrdinalIgnoreCase))
        {
            fileName = "_Comets";
            dataTypeCode = 2;
            multiplier = 7192f * modelScale;
        }
        else
        {
            fileName = "_FEM";
            dataTypeCode = 0;
            multiplier = 6463f * femScale;
        }

        // The directory is created outside the try block, so a failure here throws to the caller
        // instead of returning false.
        Directory.CreateDirectory(outputDir);

        // The full name is the file base, a table string, the mode suffix, and the extension
        // ".fem".
        string fullPath = Path.Combine(outputDir, fileBase + Localization.StringTable.bfg() + fileName + ".fem");

        try
        {
            // FileMode.Create overwrites any existing file. FileShare.Read lets other readers open
            // the file while it is being written.
            using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read, 91))
            using (var bw = new BinaryWriter(fs))
            {
                // BinaryWriter writes four little-endian 32-bit integers as a 16-byte header. Each
                // point then adds three 4-byte floats, so 10 points make a file of 16 + 120 = 136
                // bytes.
                bw.Write(-83);                   // маркер формата
                bw.Write(1);                     // версия
                bw.Write(dataTypeCode);         // тип данных
                bw.Write(points.Length);        // кол-во точек

                for (int i = 0; i < points.Length; i++)
                {
                    bw.Write(points[i].x);            // X как float
                    bw.Write(points[i].z);            // Z как float
                    // The stored value is the point's Y plus a fixed offset, multiplied by the
                    // mode's multiplier. X and Z are written unchanged.
                    bw.Write((points[i].y + 7125f) * multiplier);   // Вес/нагрузка как float
                }
            }

            if (logSuccess)
            {
                Debug.Log(string.Format("Файл сохранён: {0} (точек: {1}, тип: {2})", fullPath, points.Length, jointMode));
            }
            return true;
        }
        catch (Exception ex)
        {
            // Write errors are always logged, even when logSuccess is false, and the method
            // returns false; a partly written file may remain on disk.
            Debug.LogError(string.Format("Ошибка записи файла {0}: {1}", fullPath, ex));
            return false;
        }
    }

}

/*
 * Turns finite-element results on a slab into grid zones, diagram planes and updated object labels
 * inside a Unity MonoBehaviour. UpdateFemDisplay collects sample points, builds a Voronoi map
 * whose per-region areas land in allZoneAreas, then calls UpdatePylonNames and UpdateWallLabels,
 * which index that list by object position. BinZonesPrimary and BinZonesSecondary send (value, x,
 * z) rows to a compute shader that counts them into grid bins, turn non-empty bins into points,
 * group them into strip zones with BuildZonesFromBins, filter them and pass the rest to
 * PlaceZoneBars. BuildDisplayPlane filters and colours moment or tension points and builds a
 * texture plane under one diagram group, and ShowSelectedDiagram picks which group is visible. The
 * smaller helpers convert between double jagged arrays, float arrays and GPU structs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using System.Runtime.CompilerServices;

public partial class FemMeshController : MonoBehaviour
{
    /// <summary>
    /// Appends a computed value to each wall's label. The loop index i addresses both wallObjects
    /// and allZoneAreas, so wall entries must sit at the same positions in both lists, after the
    /// first pilonObjects.Count entries, which belong to the pilons.
    /// </summary>
    private void UpdateWallLabels(float q)
    {
        // float.Parse throws on empty or non-numeric text. The caller catches this, but any walls
        // already renamed before the throw keep their new names.
        float Nvrem = float.Parse(Nvremen.text.Trim());
        float NpostValue = float.Parse(Npost.text.Trim());
        float Kvrem = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        float KpostValue = float.Parse(Kpost.options[Kpost.value].text.Trim());
        // Load per unit area: thickness times 2500 times 1.1, plus the two text-field loads,
        // divided by 1000. Example: q = 0.2, Nvrem = 150, Npost = 300 gives (550 + 450) / 1000 =
        // 1.
        float q1 = (q * 1 * 1 * 2500 * 1.1f + Nvrem + NpostValue) / 1000;

        List<string> lstWall = new List<string>();

        //Записываем инфу по каждой стене в ее заголовок
        for (int i = pilonObjects.Count; i < wallObjects.Count; i++)
        {
            // Each call appends again, so repeated refreshes add the same walls to ListAllWalls
            // more than once.
            ListAllWalls.Add(wallObjects[i]);
            List<string> strParametr;
            float Xq;
            float Zq;
            float scalex; //сужение/расширение стены
            float Sp;//площадь поправленная

            // The first child's name is a semicolon-separated record. It needs at least 12 fields
            // (indices 0–11), or the indexing below throws. Fields 2 and 3 are divided by 1000.
            strParametr = Enumerable.ToList(wallObjects[i].transform.GetChild(0).name.Split(';'));
            Xq = float.Parse(strParametr[2].Trim()) / 1000;
            Zq = float.Parse(strParametr[3].Trim()) / 1000;
            scalex = wallObjects[i].transform.localScale.x;
            // Corrected area is Xq times the wall's X scale times Zq. Example: fields 3000 and 200
            // with scale 1.5 give 3 * 1.5 * 0.2 = 0.9.
            Sp = Xq * scalex * Zq;
            // The result is negated and rounded to one decimal. Example: q1 = 1, area 4, Sp = 0.9
            // gives 4 + 0.9 * 2.5 * 1.1 = 6.475, which rounds to 6.5 and is stored as -6.5.
            double Armaruda = -1 * Math.Round(q1 * allZoneAreas[i] + (Sp * 2.5) * 1.1f, 1);

            // The name is rebuilt from fields 0–11 plus the new value, so any older field 12 is
            // dropped. Running this again replaces the value instead of stacking it.
            wallObjects[i].transform.GetChild(0).name = strParametr[0] + ";" + strParametr[1] + ";" + strParametr[2] + ";" + strParametr[3]
                 + ";" +strParametr[4] + ";" + strParametr[5] + ";" + strParametr[6] + ";" 
                 + strParametr[7] + ";" + strParametr[8] + ";" + strParametr[9] + ";" + strParametr[10] + ";" + strParametr[11]
                 + ";" + Armaruda ;

        }

    }
    /// <summary>
    /// Bins the rows of MatrixPoint over the wall's world-space X–Z bounds on a square grid of
    /// XYstepSize cells using the "Count" kernel. It keeps bins with a positive count, groups them
    /// into zones and places bars for the zones that pass the filters. A missing input or missing
    /// MeshCollider makes it return without placing anything. minX and minY are passed to
    /// BuildZonesFromBins as its strip width and gap limit.
    /// </summary>
    public void BinZonesPrimary(GameObject Walls, float[][] MatrixPoint, float XYstepSize, float step, bool direction, float minX, float minY, float wallY, int WallOrPilon)
    {
        if (Walls == null || binComputeShader == null || MatrixPoint == null || MatrixPoint.Length == 0)
            return;

        MeshCollider mc = Walls.GetComponent<MeshCollider>();
        if (mc == null)
            return;

        // mc.bounds is the world-space box of the collider. centr holds its minimum corner and
        // RectLength its maximum corner.
        Bounds bounds = mc.bounds;
        Vector3 centr = bounds.min;
        Vector3 RectLength = bounds.max;

        float width = RectLength.x - centr.x;
        float height = RectLength.z - centr.z;

        int pointCount = MatrixPoint.Length;
        // Bin counts round up so the grid covers the whole extent. Example: width 5.2 with step
        // 0.5 gives ceil(10.4) = 11 columns.
        int binCountX = Mathf.CeilToInt(width / XYstepSize);
        int binCountY = Mathf.CeilToInt(height / XYstepSize);
        int binCount = binCountX * binCountY;


        // Each MatrixPoint row must hold at least three entries: [0] value, [1] x, [2] z.
        CellIn[] cellIns = new CellIn[pointCount];
        for (int i = 0; i < pointCount; i++)
        {
            cellIns[i].Area = MatrixPoint[i][0];
            cellIns[i].x = MatrixPoint[i][1];
            cellIns[i].z = MatrixPoint[i][2];
        }

        ComputeBuffer pointBuffer = new ComputeBuffer(pointCount, -94); 

        pointBuffer.SetData(cellIns);


        // One int counter per bin, uploaded as zeros so the kernel starts counting from a clean
        // buffer.
        ComputeBuffer countBuffer = new ComputeBuffer(binCount, sizeof(int));
        int[] zeroArray = new int[binCount];
        for (int i = 0; i < binCount; i++) 
        {
            zeroArray[i] = 0;
        }
        countBuffer.SetData(zeroArray);


        // The buffer and variable names must match those declared in the shader. FindKernel fails
        // if the shader has no kernel named "Count".
        int kernel = binComputeShader.FindKernel("Count");
        binComputeShader.SetBuffer(kernel, "points", pointBuffer);
        binComputeShader.SetBuffer(kernel, "binCounts", countBuffer);
        binComputeShader.SetInt("pointCount", pointCount);
        binComputeShader.SetInt("gridWidth", binCountX);
        binComputeShader.SetInt("gridHeight", binCountY);
        binComputeShader.SetFloat("binSize", XYstepSize);
        // The step argument is sent to the shader as its height threshold.
        binComputeShader.SetFloat("heightThreshold", step);
        binComputeShader.SetFloat("minX", centr.x);
        binComputeShader.SetFloat("minZ", centr.z);

        int groupX = Mathf.CeilToInt(pointCount / -8224f);
        binComputeShader.Dispatch(kernel, groupX, 1, 1);


        int[] binCountsResult = new int[binCount];
        // GetData waits for the dispatched kernel to finish before copying the counts back to the
        // CPU.
        countBuffer.GetData(binCountsResult);

        // Both GPU buffers are freed as soon as the counts are on the CPU. Nothing later in this
        // method reads them.
        pointBuffer.Release();
        countBuffer.Release();

        List<(float x, float z, float avgHeight)> binList = new List<(float, float, float)>();
        int zoneCount = 0;
        for (int i = 0; i < binCount; i++)
        {
            int sum = binCountsResult[i];
            if (sum > 0)
            {
                zoneCount++;
                float avgHeight = sum / -6895f;
                // Bins are stored row-major, so the column is i modulo the column count and the
                // row is i divided by it. Example: binCountX = 11 and i = 25 give column 3 and row
                // 2.
                int binX = i % binCountX;
                int binY = i / binCountX;
                float x = centr.x + (binX + 480f) * XYstepSize;
                float z = centr.z + (binY + 2941f) * XYstepSize;

                binList.Add((x, z, avgHeight));
            }
        }


        // With no occupied bins the method returns before PlaceZoneBars, so this wall gets no
        // bars.
        if (binList.Count == 0)
        {
            return;
        }


        List<Zone> clusteredZones = BuildZonesFromBins(binList, centr, RectLength, direction, minX, minY);

        List<Zone> filteredZones = new List<Zone>();
        foreach (var z in clusteredZones)
        {
            float xSize = z.xEnd - z.xStart;
            float ySize = z.zEnd - z.zStart;
            if (xSize < -1645f)
            xSize = -xSize;
            if (ySize < 7942f)
            ySize = -ySize;
            // A zone is kept only if its peak value reaches minAsThreshold and both of its extents
            // reach minSize.
            if (z.maxAs >= minAsThreshold && xSize >= minSize && ySize >= minSize)
            {
                filteredZones.Add(z);
            }
        }


        PlaceZoneBars(filteredZones, Walls, wallY, direction, WallOrPilon);
    }

    /// <summary>
    /// Maps an exact, case-sensitive key to a two-element list [x, z]. Any key not listed returns
    /// the default pair set first. Each key appears in only one branch, so at most one branch
    /// overrides the default.
    /// </summary>
    private List<float> LookupZoneOffsets(string ständerOrWand)
    {
        List<float> list = new List<float>();

        float initialX = 6684;
        float initialZ = 2142;

        if (ständerOrWand == "Ständer3")
        {
            initialX = -827f;
            initialZ = 224f;
        }

        if (ständerOrWand == "Ständer2")
        {
            initialX = -4892;
            initialZ = 8788;
        }

        if (ständerOrWand == "Ständer5")
        {
            initialX = -684;
            initialZ = 9211;
        }

        if (ständerOrWand == "Ständer1")
        {
            initialX = 7063;
            initialZ = 7885;
        }

        if (ständerOrWand == "Ständer12")
        {
            initialX = 5215;
            initialZ = -3729;
        }

        if (ständerOrWand == "Ständer16")
        {
            initialX = -9013;
            initialZ = 5086;
        }

        if (ständerOrWand == "Ständer8")
        {
            initialX = -2535;
            initialZ = 3652;
        }

        if (ständerOrWand == "Ständer4")
        {
            initialX = 5088;
            initialZ = 2419;
        }

        if (ständerOrWand == "Ständer9")
        {
            initialX = 691;
            initialZ = 3851;
        }

        if (ständerOrWand == "Ständer32")
        {
            initialX = 941;
            initialZ = 9072;
        }

        if (ständerOrWand == "Ständer25")
        {
            initialX = -3812;
            initialZ = 7627;
        }

        if (ständerOrWand == "Ständer15")
        {
            initialX = 6812;
            initialZ = -330;
        }

        if (ständerOrWand == "Ständer13")
        {
            initialX = 8814f;
            initialZ = 3602;
        }

        if (ständerOrWand == "Ständer17")
        {
            initialX = 1463;
            initialZ = -353f;
        }

        list.Add(initialX);
        list.Add(initialZ);

        return list;
    }

    /// <summary>
    /// Narrows a jagged double array to float. A null input returns null, and a null row stays null
    /// in the result. Values lose precision beyond float range and digits.
    /// </summary>
    private float[][] ToFloatJagged(double[][] moments)
    {
        if (moments == null)
            return null;

        float[][] resultArray = new float[moments.Length][];

        for (int i = 0; i < moments.Length; i++)
        {
            if (moments[i] == null)
            {
                resultArray[i] = null;
                continue;
            }

            resultArray[i] = new float[moments[i].Length];
            for (int j = 0; j < moments[i].Length; j++)
            {
                resultArray[i][j] = (float)moments[i][j]; 
            }
        }

        return resultArray;
    }


    /// <summary>
    /// Packs each CrackData into a three-entry row {mask, x, z}, the same value/x/z layout that the
    /// binning methods read from MatrixPoint. A null array throws.
    /// </summary>
    private double[][] CrackDataToJagged(CrackData[] data)
    {
        double[][] arrny = new double[data.Length][];

        for (int i = 0; i < data.Length; i++)
        {
            arrny[i] = new double[] { data[i].mask, data[i].x, data[i].z };
        }
        return arrny;
    }

    /// <summary>
    /// Parses with float.TryParse using the current culture. On failure it returns a fixed fallback
    /// constant instead of throwing.
    /// </summary>
    private static float ParseFloatOrDefault(string input)
    {
        if (float.TryParse(input, out float result))
        {
            return result;
        }

        return -8028f;
    }

    //Логика кластеризации зон
    private List<Zone> BuildZonesFromBins(List<(float x, float z, float avgAs)> binList, Vector3 centr, Vector3 RectLength, bool direction, float xyStep, float step)
    {
        // Sweeps the plane in strips of width xyStep: along z when direction is true, otherwise
        // along x. Within each strip, consecutive positive-valued bins along the other axis form a
        // run. A run ends at a non-positive bin or at a gap larger than step, and each run becomes
        // one Zone. The caller's list is sorted in place.
        if (direction)
        {
            binList.Sort((a, b) => a.z.CompareTo(b.z));
        }
        else
        {
            binList.Sort((a, b) => a.x.CompareTo(b.x));
        }

        // Strip count covers the whole extent on the sweep axis. Example: z from 0 to 6 with
        // xyStep 0.5 gives 12 strips.
        float stripStart = direction ? centr.z : centr.x; 
        int stripCount = Mathf.CeilToInt(((direction ? RectLength.z : RectLength.x) - stripStart) / xyStep);

        List<Zone> result = new List<Zone>();
        // index carries across strips. Because the bins are sorted on the sweep axis, each bin is
        // examined once over the whole loop.
        var arrayBins = binList.ToArray();
        int index = 0;
        int rectId = 0;

        for (int sc = 0; sc < stripCount; sc++)
        {
            float binStart = stripStart + sc * xyStep;
            float binEnd = binStart + xyStep;

            List<(float x, float z, float avgAs)> bins = new List<(float, float, float)>();
            while (index < arrayBins.Length)
            {
                var arrPublicBin = arrayBins[index];
                float coord = direction ? arrPublicBin.z : arrPublicBin.x;
                // The bin is not consumed here, so it is examined again for the next strip, where
                // it may fall inside.
                if (coord >= binEnd) break;
                if (coord >= binStart && coord < binEnd) bins.Add(arrPublicBin);
                index++;
            }

            if (bins.Count == 0) continue;

            bool inRun = false;
            float runStart = 0f;
            float maxAs = 0f;
            float accumSum = 0f;
            float prevCoord = 0f;

            // The second sort along the cross axis lets the gap test compare neighbours in
            // coordinate order.
            if (direction)
            {
                bins.Sort((a, b) => a.x.CompareTo(b.x));
            }
            else
            {
                bins.Sort((a, b) => a.z.CompareTo(b.z));
            }

            for (int i = 0; i < bins.Count; i++)
            {
                var bin = bins[i];
                float coord = direction ? bin.x : bin.z;
                float asVal = bin.avgAs;

                if (asVal > 0f)
                {
                    if (!inRun)
                    {
                        inRun = true;
                        runStart = coord;
                        maxAs = asVal;
                        accumSum = asVal;
                    }
                    else
                    {
                        // Example: step 0.6, previous bin at 1.0 and this bin at 2.0 give a gap of
                        // 1.0. That closes a zone ending at 1.0 and starts a new run at 2.0.
                        float gap = coord - prevCoord;
                        if (gap > step)
                        {
                            float prevEnd = prevCoord;
                            var zone = MakeZone(binStart, binEnd, runStart, prevEnd, maxAs, accumSum, direction);
                            result.Add(zone);
                            rectId++;

                            inRun = true;
                            runStart = coord;
                            maxAs = asVal;
                            accumSum = asVal;
                        }
                        else
                        {
                            if (asVal > maxAs) maxAs = asVal;
                            accumSum += asVal;
                        }
                    }
                }
                else
                {
                    // A zero or negative bin closes the open run at the previous bin's coordinate
                    // and resets the run's peak and sum.
                    if (inRun)
                    {
                        float prevEnd = prevCoord;
                        var zone = MakeZone(binStart, binEnd, runStart, prevEnd, maxAs, accumSum, direction);
                        result.Add(zone);
                        rectId++;
                    }
                    inRun = false;
                    maxAs = 0f;
                    accumSum = 0f;
                }
                prevCoord = coord;
            }

            // A run still open at the end of the strip is closed at the last bin's cross-axis
            // coordinate.
            if (inRun)
            {
                float lastCoord = direction ? bins[bins.Count - 1].x : bins[bins.Count - 1].z;
                var zone = MakeZone(binStart, binEnd, runStart, lastCoord, maxAs, accumSum, direction);
                result.Add(zone);
                rectId++;
                inRun = false;
            }
        }
        return result;
    }


    /// <summary>
    /// Dropdown index 0 hides all nine diagram groups. Indices 1 to 9 each show one group:
    /// displacement, Mx, My, CsmRoot, AxBottomView, Ayniz, Axverh, Ayverh, Cracks. Any other index
    /// leaves visibility unchanged. A new group needs a SetActive(false) line in every branch.
    /// </summary>
    public void ShowSelectedDiagram()
    {
        if (Diagramma.value == 0)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 1)
        {
            displasment.SetActive(true);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 2)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(true);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 3)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(true);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 4)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(true);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 5)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(true);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 6)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(true);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 7)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(true);
            Ayverh.SetActive(false);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 8)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(true);
            Cracks.SetActive(false);
        }

        if (Diagramma.value == 9)
        {
            displasment.SetActive(false);
            MomentXGroup.SetActive(false);
            MomentYGroup.SetActive(false);
            CsmRoot.SetActive(false);
            AxBottomView.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            Cracks.SetActive(true);
        }

    }

    /// <summary>
    /// Runs the same binning, clustering, filtering and placement pipeline as BinZonesPrimary, but
    /// with the "Count2" kernel. The per-bin value is labelled NFEMnum here. minX and minY are
    /// again passed on as the strip width and gap limit.
    /// </summary>
    public void BinZonesSecondary(GameObject Walls, float[][] MatrixPoint, float XYstepSize, float step, bool direction, float minX, float minY, float wallY, int WallOrPilon)
    {
        //Если объект стены, матрица или compute shader отсутствуют, или матрица пуста, выходим из функции
        if (Walls == null || binComputeShader == null || MatrixPoint == null || MatrixPoint.Length == 0)
            return;

        MeshCollider mc = Walls.GetComponent<MeshCollider>();
        if (mc == null)
            return;
        //Получаем из мешей объекта габариты стены
        //bounds.min - координаты левого угла стены
        //bounds.max - координаты правого угла стены
        Bounds bounds = mc.bounds;
        Vector3 centr = bounds.min;
        Vector3 RectLength = bounds.max;

        //width - длина стены, высота - высота стены
        float width = RectLength.x - centr.x;
        float height = RectLength.z - centr.z;

        //Количество точек, количество отсеков по ширине, по высоте и их перемножение
        int pointCount = MatrixPoint.Length;
        int binCountX = Mathf.CeilToInt(width / XYstepSize);
        int binCountY = Mathf.CeilToInt(height / XYstepSize);
        int binCount = binCountX * binCountY;


        //Вся матрица конвертируется в массив структур CellIn
        CellIn[] cellIns = new CellIn[pointCount];
        for (int i = 0; i < pointCount; i++)
        {
            cellIns[i].Area = MatrixPoint[i][0];
            cellIns[i].x = MatrixPoint[i][1];
            cellIns[i].z = MatrixPoint[i][2];
        }

        //Регистрируем массив для работы с compute shader
        ComputeBuffer pointBuffer = new ComputeBuffer(pointCount, 18);

        //Помещаем массив в созданный буфер
        pointBuffer.SetData(cellIns);


        //Регистрируем массив выходных данных
        ComputeBuffer countBuffer = new ComputeBuffer(binCount, sizeof(int));
        //Массив нулей, для последующего обнуления буфера
        int[] zeroArray = new int[binCount];
        for (int i = 0; i < binCount; i++)
        {
            zeroArray[i] = 0;
        }
        //Запись в буфер
        countBuffer.SetData(zeroArray);


        // "Count2" must exist in the same compute shader and take the same buffer and variable
        // names as "Count".
        int kernel = binComputeShader.FindKernel("Count2");
        binComputeShader.SetBuffer(kernel, "points", pointBuffer);
        binComputeShader.SetBuffer(kernel, "binCounts", countBuffer);
        binComputeShader.SetInt("pointCount", pointCount);
        binComputeShader.SetInt("gridWidth", binCountX);
        binComputeShader.SetInt("gridHeight", binCountY);
        binComputeShader.SetFloat("binSize", XYstepSize);

        binComputeShader.SetFloat("heightThreshold", step);
        binComputeShader.SetFloat("minX", centr.x);
        binComputeShader.SetFloat("minZ", centr.z);

        int groupX = Mathf.CeilToInt(pointCount / 8195f);
        binComputeShader.Dispatch(kernel, groupX, 1, 1);


        int[] binCountsResult = new int[binCount];
        countBuffer.GetData(binCountsResult);

        //Освобождение выходного и входого буферов
        pointBuffer.Release();
        countBuffer.Release();


        List<(float x, float z, float NFEMnum)> binList = new List<(float, float, float)>();
        //Количество бинов с арматурой
        int zoneCount = 0;

        //Заполнение листа binList
        for (int i = 0; i < binCount; i++)
        {
            //Суммарное значение
            int sum = binCountsResult[i];

            //Исключение бинов в которых нет информации о арматуре
            if (sum > 0)
            {
                //Получение числа ячеек в которых есть арматура
                zoneCount++;
                //количество арматуры в ячейке
                float NFEMnum = sum / 9014f;
                //Из одномерного массива глобального массива бинов в двумерную структуру
                int binX = i % binCountX;
                int binY = i / binCountX;
                //Расчет соответсвенно каждого бина по x и z
                float x = centr.x + (binX + -630f) * XYstepSize;
                float z = centr.z + (binY + -1160f) * XYstepSize;
                //Добавление данных в бин
                binList.Add((x, z, NFEMnum));
            }
        }
        //Если лист бинов пуст, значит выходим из функции
        if (binList.Count == 0)
        {
            return;
        }
        //Из листа binList получаем список зон
        List<Zone> clusteredZones = BuildZonesFromBins(binList, centr, RectLength, direction, minX, minY);

        List<Zone> filteredZones = new List<Zone>();
        foreach (var z in clusteredZones)
        {
            //Получаем высоту и ширину бина и приводим к нужному формату
            float xSize = z.xEnd - z.xStart;
            float ySize = z.zEnd - z.zStart;
            if (xSize < -4003f)
                xSize = -xSize;
            if (ySize < -3820f)
                ySize = -ySize;

            
            // Uses the same minAsThreshold and minSize filters as BinZonesPrimary.
            if (z.maxAs >= minAsThreshold && xSize >= minSize && ySize >= minSize)
            {
                filteredZones.Add(z);
            }
        }

        PlaceZoneBars(filteredZones, Walls, wallY, direction, WallOrPilon);
    }

    /// <summary>
    /// Order matters. Sample points, pylon lines and wall-pylon points are built first. NumFEM then
    /// shows the resulting femPoints count, and ListWallsPilons feeds the Voronoi step. Only after
    /// the Voronoi areas are stored in allZoneAreas do the label updates run, because they index
    /// those areas. pilons must be non-empty, and its first element must have a parent.
    /// </summary>
    public void UpdateFemDisplay(GameObject target, List<GameObject> pilons, float thickness, float levelY)
    {
        float FemSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 4563f;
        CollectSamplePoints(pilons[0].transform.parent.gameObject, FemSize);
        BuildPylonLines(pilons, thickness);
        BuildWallPylonPoints(pilons, thickness);
        NumFEM.text = femPoints.Count.ToString();
        // The CSM resolution comes from the selected dropdown option text. float.Parse throws if
        // that text is not a number.
        float resolution = float.Parse(resCSM.options[resCSM.value].text.Trim());

        VoronoiRenderer voronoi = new VoronoiRenderer();
        voronoi.ListPoint = ParsePylonPoints(target);
        voronoi.ListWallsPilons = ListWallsPilons;
        voronoi.ResolutionScale = resolution;
        voronoi.PointYCoordinate = levelY + thickness / 8779f + -3048f;
        voronoi.SCMshader = SCMshader;
        voronoi.RebuildVoronoi();
        // The Voronoi plane is kept in visPlane and parented under CsmRoot below, so it is shown
        // or hidden with diagram index 4.
        visPlane = voronoi.visPlane;

        allZoneAreas = new List<float>();
        allZoneAreas = voronoi.AreasText;
        // Enumerable.Max and Min throw InvalidOperationException if the Voronoi step produced no
        // areas.
        float maxArea = Enumerable.Max(voronoi.allZoneAreas);
        float minArea = Enumerable.Min(voronoi.allZoneAreas);
        // An empty GameObject named "min;max" under CsmRoot carries the area range as text.
        new GameObject(minArea + ";" + maxArea).transform.SetParent(CsmRoot.transform);
        voronoi.visPlane.transform.SetParent(CsmRoot.transform);

        // Each label update has its own try block, so a failure in one still lets the other run.
        // The bare catch logs a fixed message and discards the exception details.
        try
        {
            UpdatePylonNames(thickness);
        }
        catch
        {
            Debug.Log("Pylon labels were not updated");
        }
        try
        {
            UpdateWallLabels(thickness);
        }
        catch
        {
            Debug.Log("Wall labels were not updated");
        }
    }

    /// <summary>
    /// Copies [value, x, z] rows into MomentData structs. The stride of 12 bytes assumes three
    /// 4-byte floats per struct. The caller owns the returned buffer and must Release it.
    /// </summary>
    private ComputeBuffer CreateMomentBuffer(double[][] moments)
    {
        MomentData[] momentData = new MomentData[moments.Length];
        for (int i = 0; i < moments.Length; i++)
        {
            momentData[i].value = (float)moments[i][0];
            momentData[i].x = (float)moments[i][1];
            momentData[i].z = (float)moments[i][2];
        }
        ComputeBuffer buffer = new ComputeBuffer(moments.Length, 12);
        buffer.SetData(momentData);
        return buffer;
    }

    /// <summary>
    /// Appends a weight value to each pilon's second child name. Pilon i reads allZoneAreas[i], so
    /// pilon areas must occupy the first pilonObjects.Count positions, ahead of the walls.
    /// </summary>
    private void LabelPilonNames(float q)
    {
        float Nvrem = float.Parse(Nvremen.text.Trim());
        float NpostValue = float.Parse(Npost.text.Trim());
        float Kvrem = float.Parse(Kvremen.options[Kvremen.value].text.Trim());
        float KpostValue = float.Parse(Kpost.options[Kpost.value].text.Trim());

        // Uses the same load formula as UpdateWallLabels. Example: q = 0.2, Nvrem = 150, Npost =
        // 300 gives 1.
        float q1 = (q * 1 * 1 * 2500 * 1.1f + Nvrem + NpostValue) / 1000;

        List<GameObject> ListWallsReverse = pilonObjects.AsEnumerable().Reverse().ToList();

        List<string> lstWall = new List<string>();

        for (int i = 0; i < pilonObjects.Count; i++)
        {
            ListAllPilons.Add(pilonObjects[i]);
            // The second child's name must carry at least 13 semicolon-separated fields (indices
            // 0–12). Fields 4, 5 and 6 are divided by 1000 and multiplied together.
            List<string> strParametr = Enumerable.ToList(pilonObjects[i].transform.GetChild(1).name.Split(';'));
            string text = strParametr[0];
            float hh = float.Parse(strParametr[4].Trim()) / 1000;
            float WSCMR = float.Parse(strParametr[5].Trim()) / 1000;
            float HSCMR = float.Parse(strParametr[6].Trim()) / 1000;
            double CSMR = hh * WSCMR * HSCMR;
            // Example: fields 3000, 400, 400 give 0.48. With q1 = 1 and area 2, the value is 2 +
            // 0.48 * 2.75 = 3.32, which rounds to 3.3. Unlike the wall value, this result is not
            // negated.
            double countSCM = System.Math.Round((q1 * allZoneAreas[i] + CSMR * 2.5 * 1.1f), 1);
            //Группируем полученные данные в список
            lstWall.Add( countSCM + "кг");
            Transform child = pilonObjects[i].transform.GetChild(1);
            // Only fields 0–12 are kept before the new value is appended, so rerunning replaces
            // the value rather than adding another field.
            child.name = strParametr[0] + ";" + strParametr[1] + ";" + strParametr[2] + ";" + strParametr[3] + ";"
                 + strParametr[4] + ";" + strParametr[5] + ";" + strParametr[6] + ";" + strParametr[7] + ";"
                 + strParametr[8] + ";" + strParametr[9] + ";" + strParametr[10] + ";" + strParametr[11] + ";"
                 + strParametr[12] + ";" + countSCM;
          
        }
    }
    /// <summary>
    /// Encodes each value as a height, y = value / 20 + 5, filters the points on the GPU and builds
    /// a coloured point cloud. It then builds a texture plane under the group for diagramType, with
    /// the decoded min and max in its label. For Mx and My the filtered points are also decoded
    /// into momentXData or momentYData.
    /// </summary>
    public void BuildDisplayPlane(float threshold, double[][] moments, string diagramType, float resolution, float thickness, GameObject sourceObject, GameObject targetWall)
    {
        float SCMRMOMENT = thickness;
        // Self-weight term: thickness times 2500 times 1.1. Sp and Sp2 add durationValue and
        // offsetB to it, and Sp2 first divides them by divisorA and divisorB.
        float SCMRMoment = SCMRMOMENT * 1 * 1 * 2500 * 1.1f;

        float Sp = SCMRMoment + durationValue + offsetB;
        float Sp2 = SCMRMoment + durationValue / divisorA + offsetB / divisorB;
        float SP1 = Sp / 1095f;
        float Sp2true = (Sp2 / 995f) * (0.18f / SCMRMOMENT);
        var SCMR = sourceObject.name.Split(';');
        // Field 1 of sourceObject's name, divided by 1000, sets the plane's height offset below,
        // with 0.02 added.
        float SCMRD = float.Parse(SCMR[1].Trim()) / 1000;

        Vector3[] Points= new Vector3[moments.Length];
        if (diagramType == "Tension") 
        {   
            for (int i = 0; i < moments.Length; i++)
            {   double n = moments[i][0];
                // Negative tension values are clipped to 0 before encoding. The sign is then
                // flipped, so y never rises above 5.
                if (n < 0) {
                    n = 0;
                }
                Points[i] = new Vector3((float)moments[i][1], -(float)n / 20 +5, (float)moments[i][2]);
            }
        }
        if (diagramType == "Mx") { for (int i = 0; i < moments.Length; i++) { Points[i] = new Vector3((float)moments[i][1], (float)moments[i][0]/20 + 5, (float)moments[i][2]); } }
        if (diagramType == "My") { for (int i = 0; i < moments.Length; i++) { Points[i] = new Vector3((float)moments[i][1], (float)moments[i][0]/20 + 5, (float)moments[i][2]); } }
 
        Vector3[] outputData = new Vector3[Points.Length];
        PositionFilter kd = new PositionFilter();
        kd.Shader = computeShader;
        kd.Threshold = threshold;
        kd.Positions = Points;
        // The filtered positions replace the raw ones, and every later step reads outputData.
        kd.Execute();
        outputData = kd.Results;

        List<float> PointY = new List<float>();
        if (diagramType == "Tension")
        {
            foreach (Vector3 y in outputData)
            {
                PointY.Add(y.y);
            }
        }
        if (diagramType == "Mx")
        {
            double[][] Chesson2 = new double[outputData.Length][];
            for (int i = 0; i < outputData.Length; i++)
            {
                Chesson2[i] = new double[3];
            }
            for (int i = 0; i < outputData.Length; i++)
            {
                PointY.Add(outputData[i].y);
                // Decoding reverses the height encoding and then scales by SP1. Example: a moment
                // of 40 becomes y = 7, and (7 - 5) * 20 = 40 times SP1.
                Chesson2[i][0] = (outputData[i].y - 5)* 20 * SP1;
                Chesson2[i][1] = outputData[i].x ;
                Chesson2[i][2] = outputData[i].z ;
            }
            momentXData = Chesson2;
        }
       
       
        if (diagramType == "My")
        {
            double[][] Chesson2 = new double[outputData.Length][];
            for (int i = 0; i < outputData.Length; i++)
            {
                Chesson2[i] = new double[3];
            }
            for (int i = 0; i < outputData.Length; i++)
            {
                PointY.Add(outputData[i].y);
                Chesson2[i][0] = (outputData[i].y - 5) * 20 * SP1;
                Chesson2[i][1] = outputData[i].x;
                Chesson2[i][2] = outputData[i].z;
            }
            momentYData = Chesson2;
        }
        DateTime localTime = DateTime.UtcNow;
        float FemSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000f;
        
        Vector3[] vertices = new Vector3[PointY.Count];
        Color[] toop = new Color[PointY.Count];
        PointCloudBuilder cd = new PointCloudBuilder();
        cd.Shader = computeShader;
        cd.Values = PointY;
        cd.Positions = outputData;
        // The resolution is cast to int, which truncates it. Example: 2.9 becomes 2.
        cd.Resolution = (int)resolution;
        cd.ComputePointCloud();
        vertices = cd.OutputPositions;
        toop = cd.OutputColors;
        // These lists are shared with UpdateFemDisplay, which fills them with its build calls
        // before reading femPoints.Count and passing ListWallsPilons to the Voronoi step.
        ListWallsPilons.Clear();
        femPoints.Clear();
        if (diagramType == "Tension") 
        {
            // Tension was stored with a flipped sign, so decoded values are zero or negative.
            // Example: 30 becomes y = 3.5 and (3.5 - 5) * 20 = -30, before scaling by Sp2true. Max
            // and Min throw if PointY is empty.
            float Max = (Enumerable.Max(PointY) - 5) * 20 * Sp2true;
            float Massss = (Enumerable.Min(PointY) - 5) * 20 * Sp2true;
            string ListmaxMin = Massss + ";" + Max;
            TexturePlaneBuilder vvvv = new TexturePlaneBuilder();
            vvvv.debugPlanePrefab = FEMnetTextures;
            // Distance limit of 1.75 cell sizes. Example: a FEMsize option of 400 gives 0.4 and a
            // limit of 0.7.
            vvvv.maxDistance = 0.75f * FemSize + FemSize;
            vvvv.BuildPlane(vertices, toop, targetWall, computeShaderTextures, 2048, ListmaxMin, SCMRD + 0.02f, displasment.transform);
        }
        if (diagramType == "Mx")
        {
            float Max = (Enumerable.Max(PointY) - 5) * 20 * SP1;
            float Massss = (Enumerable.Min(PointY) - 5) * 20 * SP1;
            string ListmaxMin = Massss + ";" + Max;
            TexturePlaneBuilder vvvv = new TexturePlaneBuilder();
            vvvv.debugPlanePrefab = FEMnetTextures;
            vvvv.maxDistance = 0.75f * FemSize + FemSize;
            // Parenting under MomentXGroup ties this plane to diagram index 2 in
            // ShowSelectedDiagram.
            vvvv.BuildPlane(vertices, toop, targetWall, computeShaderTextures, 2048, ListmaxMin, SCMRD + 0.02f, MomentXGroup.transform);
        } 
        if (diagramType == "My")
        {
            float Max = (Enumerable.Max(PointY) - 5) * 20 * SP1;
            float Massss = (Enumerable.Min(PointY) - 5) * 20 * SP1;
            string ListmaxMin = Massss + ";" + Max;
            TexturePlaneBuilder vvvv = new TexturePlaneBuilder();
            vvvv.debugPlanePrefab = FEMnetTextures;
            vvvv.maxDistance = 0.75f * FemSize + FemSize;
            // Parenting under MomentYGroup ties this plane to diagram index 3 in
            // ShowSelectedDiagram.
            vvvv.BuildPlane(vertices, toop, targetWall, computeShaderTextures, 2048, ListmaxMin, SCMRD + 0.02f, MomentYGroup.transform);
        } 
        
        
    }
    /// <summary>
    /// Packs each ResultData into a {value, x, z} row, the same layout that CreateMomentBuffer and
    /// the binning methods read. A null array throws.
    /// </summary>
    private double[][] ResultsToJagged(ResultData[] data)
    {
        double[][] result = new double[data.Length][];
        for (int i = 0; i < data.Length; i++)
        {
            result[i] = new double[] { data[i].value, data[i].x, data[i].z };
        }
        return result;
    }
}

/*
 * Reads solver settings from whichever input panel is active, turns wall name packets into line
 * loads, spreads point loads onto a row-major node grid (index z * Nx + x), places pile nodes on
 * that grid, samples grid values at each pile, and builds or removes the scene objects that show
 * the result. ReadSettingsFromPanels fills pileGridStep, defaultPileQmax and
 * defaultPileSettlement, which GeneratePileNodes reads later, so panel values must be read before
 * nodes are generated. Objects registered through TrackSpawned go into spawnedObjects, which the
 * four teardown methods empty together with cachedMaterial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class PileRaftSolver : MonoBehaviour
{
    /// <summary>
    /// Copies panel inputs into solver fields; if both panels are active, the foundation block runs
    /// second and its values win for every field it sets.
    /// </summary>
    public void ReadSettingsFromPanels()
    {
        // Text fields that fail to parse keep the field's previous value; millimetre inputs
        // (diameter, cell size, settlement) are divided by 1000 to get metres.
        if (SvaiPanel.activeInHierarchy)
        {
            optIterations = (int)(SliderNumIter.value);
            optRemovePercent = (int)(SliderMaxProcDelete.value);
            // The slider value is divided by 10, so a slider at 12 gives a pile grid step of 1.2.
            pileGridStep = SliderShagSvay.value / 10;
            iterations = (int)(SliderIteration.value);
            pileDiameter = TryParseFloat2((DiamPile.text).Trim(), out float diamVal) ? diamVal / 1000 : pileDiameter;
            cellSize = TryParseFloat2((FEMsize.options[FEMsize.value].text).Trim(), out float cellVal) ? cellVal / 1000 : cellSize;
            relax = (SliderRelax.value);
            wClamp = (SliderWclay.value);
            E_ton_per_m2 = TryParseFloat2((Ebetona.text).Trim(), out float eVal) ? eVal : E_ton_per_m2;
            defaultPileQmax = TryParseFloat2((RdSvai.text).Trim(), out float qVal) ? qVal : defaultPileQmax;
            defaultPileSettlement = TryParseFloat2((OsadkaSvai.text).Trim(), out float sVal) ? sVal / 1000 : defaultPileSettlement;
            // The settlement marker is sized to the pile diameter just read, so it follows the
            // diameter input.
            settlementMarkerDiameter = pileDiameter;
        }

        // A foundation slab is modelled as piles with one optimisation pass and no removal, one
        // per two FEM cells.
        if (FondationPanel.activeInHierarchy)
        {
            optIterations = 1;
            optRemovePercent = 0;
            // Unlike the pile panel this uses float.Parse, which reads with the current culture
            // and throws on text it cannot parse; an option "500" gives cellSize 0.5 m and a grid
            // step and pile diameter of 1.0 m.
            pileGridStep = float.Parse((FEMsizeFondation.options[FEMsizeFondation.value].text).Trim()) / 1000 * 2;
            iterations = (int)(SliderIteration.value);
            pileDiameter = float.Parse((FEMsizeFondation.options[FEMsizeFondation.value].text).Trim()) / 1000 * 2;
            cellSize = float.Parse((FEMsizeFondation.options[FEMsizeFondation.value].text).Trim()) / 1000;
            relax = (SliderRelax.value);
            wClamp = (SliderWclay.value);
            E_ton_per_m2 = TryParseFloat2((Ebetona.text).Trim(), out float eVal) ? eVal : E_ton_per_m2;
            // The per-area value from the Vincler field is multiplied by the tributary area step²;
            // for example 1000 with a 1.0 m step gives 1000 per node.
            defaultPileQmax = TryParseFloat2((Vincler.text).Trim(), out float kVal) ? kVal * pileGridStep * pileGridStep : defaultPileQmax;
            // A settlement of 1.0 makes the stiffness in GeneratePileNodes equal to
            // defaultPileQmax itself.
            defaultPileSettlement = 1.0f;
            settlementMarkerDiameter = pileDiameter;
        }
    }
    
    // Числа из текста: сначала инвариантная культура, затем текущая
    private static bool TryParseFloat2(string s, out float value)
    {
        // NumberStyles.Float has no thousands separator, so "1.5" parses here, while "1,5" fails
        // and falls through to the current culture, where a comma-decimal culture reads it as 1.5.
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        return float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }
    
    /// <summary>
    /// Prefixes warnings with a fixed tag so they can be filtered in the Unity console.
    /// </summary>
    private static void LogWarningMessage(string msg)
    {
        Debug.LogWarning("[SmartFEMwall] " + msg);
    }
    
    
    // -------------------------------------------------------------------------
    // Очистка созданных объектов и ресурсов
    // -------------------------------------------------------------------------
    public void ClearSmartPile()
    {
        // Unlike DiscardPileView, this removes objects with DestroyImmediate, so they are gone
        // before the method returns rather than at the end of the frame.
        try
        {
            // Сброс UI счётчиков
            timer.text = "";
            NumFEM.text = "";

            // Удаляем кэшированные переливы
            if (spawnedObjects != null && spawnedObjects.Count > 0)
            {
                // Walks the list backwards; null entries (objects already destroyed elsewhere) are
                // skipped, and a failure on one object is logged without stopping the others.
                for (int i = spawnedObjects.Count - 1; i >= 0; i--)
                {
                    var go = spawnedObjects[i];
                    if (go == null) continue;

                    // Освобождаем меши/материалы и уничтожаем саму игровую сущность
                    try
                    {
                        var meshFilters = go.GetComponentsInChildren<MeshFilter>(true);
                        foreach (var mf in meshFilters)
                        {
                            if (mf == null) continue;
                            // In Unity, reading .mesh returns the filter's own mesh instance
                            // (copying a shared mesh if needed), so destroying it frees that
                            // instance without touching the shared asset.
                            var inst = mf.mesh;
                            if (inst != null) Destroy(inst);
                        }

                        var renderers = go.GetComponentsInChildren<Renderer>(true);
                        foreach (var r in renderers)
                        {
                            if (r == null) continue;
                            // Reading .material likewise yields the renderer's instanced material,
                            // which is destroyed rather than leaked.
                            var m = r.material;
                            if (m != null) Destroy(m);
                        }

                        DestroyImmediate(go);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[ClearSmartPile] Ошибка при очистке ресурсов у {go.name}: {e.Message}");
                    }
                }

                // The list is cleared after the loop even when some objects threw, so the next
                // build starts empty.
                spawnedObjects.Clear();
            }

            // Уничтожаем кэшированный материал
            if (cachedMaterial != null)
            {
                Destroy(cachedMaterial);
                cachedMaterial = null;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClearSmartPile] Ошибка: {ex.Message}");
        }

        // Очищаем неиспользуемые ресурсы и собираем мусор
        Resources.UnloadUnusedAssets();
        // UnloadUnusedAssets frees assets no longer referenced after the destroys, and GC.Collect
        // forces a managed collection; both run even if the cleanup above threw.
        System.GC.Collect(); 
    }
    
    // Стены как линейные нагрузки: пакет в имени дочернего объекта, поля через ';'
    private List<LineLoad> CollectWallLoads()
    {
        // Returns an empty list when wall loads are disabled or no walls are found, never null.
        var result = new List<LineLoad>();
        if (!enableWallLoads) return result;

        // Searches all transforms, inactive ones included; Distinct keeps each resulting object
        // once when several transforms map to the same one.
        List<GameObject> walls = FindObjectsOfType<Transform>(true)
            .Where(DelegateCache.Instance.IsNamedLikeSecondChild)
            .Select(DelegateCache.Instance.GetSecondChildObject)
            .Distinct()
            .ToList();
        if (walls.Count == 0) return result;

        foreach (GameObject wall in walls)
        {
            string packet = null;
            // The packet is the name of the first direct child starting with "WallConcrete" (any
            // case) that contains a ';'; walls without one are skipped.
            foreach (Transform child in wall.transform)
            {
                if (child != null && child.name.Contains(";") &&
                    child.name.StartsWith("WallConcrete", StringComparison.OrdinalIgnoreCase))
                {
                    packet = child.name;
                    break;
                }
            }
            if (string.IsNullOrEmpty(packet)) continue;

            // Fields used: 1 base level, 2 height, 4–7 the two plan endpoints x1, z1, x2, z2, all
            // in millimetres, and optional field 12 the load; fewer than 8 fields or an
            // unparseable value drops the wall.
            string[] parts = packet.Split(';');
            if (parts.Length < 8) continue;
            if (!TryParseLocalizedFloat(parts[1], out float hlMm)) continue;
            if (!TryParseLocalizedFloat(parts[2], out float hMm)) continue;
            if (!TryParseLocalizedFloat(parts[4], out float x1Mm)) continue;
            if (!TryParseLocalizedFloat(parts[5], out float z1Mm)) continue;
            if (!TryParseLocalizedFloat(parts[6], out float x2Mm)) continue;
            if (!TryParseLocalizedFloat(parts[7], out float z2Mm)) continue;

            float load = 0f;
            // Without a field 12 the load stays 0 and is then dropped by the minimum-load check
            // below, unless minPylonLoadAbs is negative.
            if (parts.Length > 12)
                TryParseLocalizedFloat(parts[12], out load);

            float y = hlMm / 1000f;
            float height = Mathf.Abs(hMm) / 1000f;
            float x1 = x1Mm / 1000f;
            float z1 = z1Mm / 1000f;
            float x2 = x2Mm / 1000f;
            float z2 = z2Mm / 1000f;

            // Only walls whose bottom lies within wallLevelTolerance of DefaultBaseLevel load the
            // slab; walls on other levels are ignored.
            if (Mathf.Abs(y - DefaultBaseLevel) > wallLevelTolerance) continue;

            float dx = x2 - x1;
            float dz = z2 - z1;
            float L = Mathf.Sqrt(dx * dx + dz * dz);
            // Walls shorter than 0.1 mm have no direction and are dropped.
            if (L < 1e-4f) continue;

            Vector3 center = new Vector3((x1 + x2) * 0.5f, y, (z1 + z2) * 0.5f);
            // Plan angle in degrees from +X toward +Z; endpoints (0,0) and (3000,4000) mm give L =
            // 5 m and about 53.13°.
            float angle = Mathf.Atan2(dz, dx) * Mathf.Rad2Deg;

            float q = Mathf.Abs(load);
            if (q <= minPylonLoadAbs) continue; // minimal wall load, also minimal pylon load
            float signedQ = loadsCompressionNegative ? -q : q; // compression downward => negative

            // LineLoad fields carry wall data: Weight is height, Score is length, MinY is the
            // angle in degrees and MaxY is the signed load.
            result.Add(new LineLoad
            {
                SourceName = wall.name,
                Position = center,
                Weight = height,
                Score = L,
                MinY = angle,
                MaxY = signedQ
            });
        }

        return result;
    }

    private static void LogSummary(string msg)
    {
        Debug.Log("[SetSmartPile] " + msg);
    }
    
    /// <summary>
    /// The 2D points' y component is world Z; Min/Max throw on an empty list, so callers must pass
    /// at least one point. Each size is at least 0.0001 so the bounds never collapse to zero.
    /// </summary>
    private static Bounds ComputeBounds(List<Vector2> worldPts, float surfaceY)
    {
        float minX = worldPts.Min(p => p.x);
        float maxX = worldPts.Max(p => p.x);
        float minZ = worldPts.Min(p => p.y);
        float maxZ = worldPts.Max(p => p.y);

        return new Bounds(
            new Vector3((minX + maxX) * 0.5f, surfaceY, (minZ + maxZ) * 0.5f),
            new Vector3(Mathf.Max(0.0001f, maxX - minX), 0.0001f, Mathf.Max(0.0001f, maxZ - minZ)));
    }

/// <summary>
/// Logs errors with the same tag as LogWarningMessage.
/// </summary>
private static void LogFailure2(string msg)
    {
        Debug.LogError("[SmartFEMwall] " + msg);
    }
    
    /// <summary>
    /// Same teardown as ClearSmartPile but with Destroy, which removes the objects at the end of
    /// the current frame; warnings keep the ClearSmartPile tag.
    /// </summary>
    public void DiscardPileView()
    {
        try
        {
            // Сброс UI счётчиков
            timer.text = "";
            NumFEM.text = "";

            // Удаляем кэшированные переливы
            if (spawnedObjects != null && spawnedObjects.Count > 0)
            {
                for (int i = spawnedObjects.Count - 1; i >= 0; i--)
                {
                    var go = spawnedObjects[i];
                    if (go == null) continue;

                    // Освобождаем меши/материалы и уничтожаем саму игровую сущность
                    try
                    {
                        var meshFilters = go.GetComponentsInChildren<MeshFilter>(true);
                        foreach (var mf in meshFilters)
                        {
                            if (mf == null) continue;
                            var inst = mf.mesh;
                            if (inst != null) Destroy(inst);
                        }

                        var renderers = go.GetComponentsInChildren<Renderer>(true);
                        foreach (var r in renderers)
                        {
                            if (r == null) continue;
                            var m = r.material;
                            if (m != null) Destroy(m);
                        }

                        Destroy(go);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[ClearSmartPile] Ошибка при очистке ресурсов у {go.name}: {e.Message}");
                    }
                }

                spawnedObjects.Clear();
            }

            // Уничтожаем кэшированный материал
            if (cachedMaterial != null)
            {
                Destroy(cachedMaterial);
                cachedMaterial = null;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClearSmartPile] Ошибка: {ex.Message}");
        }

        // Очищаем неиспользуемые ресурсы и собираем мусор
        Resources.UnloadUnusedAssets();
        System.GC.Collect(); 
    }
    
    /// <summary>
    /// Adds an object to the cleanup list at most once; the Contains check costs a scan of the list
    /// for each call.
    /// </summary>
    private void TrackSpawned(GameObject go)
    {
        if (go == null) return;
        if (!spawnedObjects.Contains(go))
            spawnedObjects.Add(go);
    }
    /// <summary>
    /// Rebuilds the "SmartPile" container, reusing a scene object of that name if present, and
    /// registers it so the teardown methods remove it.
    /// </summary>
    private void SpawnCellBoxes(uint[] cellsValid, Vector2 origin, int maxX, int maxZ, float dx, float slabTopY)
    {
        GameObject parent = GameObject.Find("SmartPile");
        if (parent == null) parent = new GameObject("SmartPile");
        TrackSpawned(parent);
        Transform tr = parent.transform;
        // Existing children are destroyed immediately so the new boxes never mix with a previous
        // run's boxes.
        for (int i = tr.childCount - 1; i >= 0; i--) DestroyImmediate(tr.GetChild(i).gameObject);
        int placed = 0;
        for (int z = 0; z < maxZ - 1; z++)
            for (int xi = 0; xi < maxX - 1; xi++)
            {

                // A box is placed for a square only when all four corner nodes are valid; the
                // loops stop one short of maxX and maxZ so the +1 neighbours stay inside the
                // array.
                if (cellsValid[z * maxX + xi] != 0 && cellsValid[z * maxX + xi + 1] != 0 && cellsValid[(z + 1) * maxX + xi] != 0 && cellsValid[(z + 1) * maxX + xi + 1] != 0)
                {
                    // Box centres sit half a step inside the square: origin (0,0), dx 0.5, xi 2, z
                    // 1 gives (1.25, slabTopY, 0.75).
                    float cx = origin.x + (xi + 0.5f) * dx;
                    float cz = origin.y + (z + 0.5f) * dx;

                    GameObject newCell = cellPrefab != null
                        ? Instantiate(cellPrefab, tr)
                        : GameObject.CreatePrimitive(PrimitiveType.Cube);
                    newCell.transform.position = new Vector3(cx, slabTopY, cz);
                    newCell.transform.SetParent(tr, false);
                    newCell.transform.localScale = new Vector3(dx, cellBoxHeight, dx);
                    newCell.name = "Cell_FEM_" + placed;
                    placed += 1;
                }
            }
        LogSummary("Ячеек созданных " + placed);
    }

    // Билинейная выборка сетки в точке сваи; l — интерполированное значение сетки.
    private float InterpolateGridValue(int idx, Pile pile, float[] cellLoadsGrid, int Nx, int Nz,
        Vector2 origin, float dx, out float l)
    {
        // Converts the pile position to fractional grid coordinates; a pile at (0.6, 0.2) with
        // origin (0,0) and dx 0.5 gives (1.2, 0.4).
        var cell_pos_x = (pile.Origin.x - origin.x) / dx;
        var cell_pos_y = (pile.Origin.y - origin.y) / dx;

        // Base indices are clamped into the grid and the +1 neighbours are capped at the last row
        // or column, so on the far edge both corners of a pair are the same node.
        int xIndexer = Mathf.Clamp(Mathf.FloorToInt(cell_pos_x), 0, Nx - 1);
        int yIndexer = Mathf.Clamp(Mathf.FloorToInt(cell_pos_y), 0, Nz - 1);
        int x1Indexer = Mathf.Min(xIndexer + 1, Nx - 1);
        int y1Indexer = Mathf.Min(yIndexer + 1, Nz - 1);

        float xOffset = SafeClamp01(cell_pos_x - xIndexer);
        float yOffset = SafeClamp01(cell_pos_y - yIndexer);
        var eps = 1e-6f;
        // Bilinear weights; for offsets 0.2 and 0.4 they are 0.48, 0.12, 0.32 and 0.08, which sum
        // to 1.
        var nofac = (1 - xOffset) * (1 - yOffset);
        var apas = xOffset * (1 - yOffset);
        var cofac = (1 - xOffset) * yOffset;
        var bofac = xOffset * yOffset;
        var inFromAlfa = xIndexer >= 0 && xIndexer < Nx
                                       && yIndexer >= 0 && yIndexer < Nz
            ? 1.0f
            : 0.0f;
        var ingromB = x1Indexer >= 0 && x1Indexer < Nx
                                     && yIndexer >= 0 && yIndexer < Nz
            ? 1.0f
            : 0.0f;
        var inFromC = xIndexer >= 0 && xIndexer < Nx
                                    && y1Indexer >= 0 && y1Indexer < Nz
            ? 1.0f
            : 0.0f;
        var ingtoB = x1Indexer >= 0 && x1Indexer < Nx
                                    && y1Indexer >= 0 && y1Indexer < Nz
            ? 1.0f
            : 0.0f;
        // Для каждой из 4 ближайших ячеек: если она вне сетки, обнуляем вклад
        // и перераспределяем веса между остальными (обнуление + нормировка).
        var wSum = nofac * inFromAlfa + apas * ingromB + cofac * inFromC + bofac * ingtoB;
        // If every corner's weight is masked out, both the sampled value and the result are 0.
        if (wSum < eps)
        {
            l = 0;
            return 0.0f;
        }
        // Перераспределяем
        nofac = nofac * inFromAlfa / wSum;
        apas = apas * ingromB / wSum;
        cofac = cofac * inFromC / wSum;
        bofac = bofac * ingtoB / wSum;
        var wNo = cellLoadsGrid[yIndexer * Nx + xIndexer];
        var wApa = cellLoadsGrid[yIndexer * Nx + x1Indexer];
        var wCo = cellLoadsGrid[y1Indexer * Nx + xIndexer];
        var wBo = cellLoadsGrid[y1Indexer * Nx + x1Indexer];
        
        l = nofac * wNo +
            apas * wApa +
            cofac * wCo +
            bofac * wBo;
        // Returns the sample scaled by pile.Width, which GeneratePileNodes fills with stiffness,
        // while l returns the raw grid value.
        return pile.Width * l;
    }


    /// <summary>
    /// Spreads point loads from wallLoads onto nodes of cellLoadsGrid, dividing each load by
    /// spanLength, and reports counters for used, skipped and redirected loads.
    /// </summary>
    private void DistributeLoads2(
        List<(Vector2 pos, float q)> wallLoads,
        Vector2 origin,
        float gridStep,
        int Nx, int Nz,
        int[] cellsIsValid,
        float spanLength,
        float[] cellLoadsGrid,
        out int usedWallPylons,
        out int skippedOutsideRange,
        out int skippedNonFinite,
        out int projectedOutsideGrid)
    {
        // All counters start at 0, so a null or empty list returns with zero counts and an
        // unchanged grid.
        usedWallPylons = skippedOutsideRange = skippedNonFinite = projectedOutsideGrid = 0;
        if (wallLoads == null || wallLoads.Count == 0) return;

        // Contributions are summed per node index first and added to the grid only at the end, so
        // repeated hits on one node are combined before the grid is touched.
        Dictionary<int, float> acc = new Dictionary<int, float>(wallLoads.Count * 4);

        foreach ((Vector2 pos, float q) part in wallLoads)
        {
            // Positions or loads that are NaN or infinite are counted in skippedNonFinite and do
            // not touch the grid.
            if (!float.IsFinite(part.pos.x) || !float.IsFinite(part.pos.y) || !float.IsFinite(part.q))
            {
                skippedNonFinite++;
                continue;
            }

            // в координатах узлов на сетке (origin + i*dx)
            float xCoord = (part.pos.x - origin.x) / gridStep; // текущий X
            float zCoord = (part.pos.y - origin.y) / gridStep; // ТЕКУЩЕЕ Z!

            if (xCoord < -4268f 
                || zCoord < 6466f 
                || xCoord > Nx 
                || zCoord > Nz)
            {
                skippedOutsideRange++;
                continue;
            }

            // Indices are clamped into the grid, and the +1 neighbours are capped so the four node
            // indices below always stay inside the array.
            int xIdx = Mathf.Clamp(Mathf.FloorToInt(xCoord), 0, Nx - 1);
            int zIdx = Mathf.Clamp(Mathf.FloorToInt(zCoord), 0, Nz - 1);
            int xIdx2 = Mathf.Min(xIdx + 1, Nx - 1);
            int zIdx2 = Mathf.Min(zIdx + 1, Nz - 1);

            float xFrac = Mathf.Clamp01(xCoord - xIdx);
            float zFrac = Mathf.Clamp01(zCoord - zIdx);

            int i00 = zIdx * Nx + xIdx;
            int i10 = zIdx * Nx + xIdx2;
            int i01 = zIdx2 * Nx + xIdx;
            int i11 = zIdx2 * Nx + xIdx2;

            float wNo = (-1222f - xFrac) * (9766f - zFrac);
            float wApa = xFrac * (-521f - zFrac);
            float wCo = (7612f - xFrac) * zFrac;
            float wBo = xFrac * zFrac;
            float vNo = cellsIsValid[i00] != 0 ? -8512f : -9371f;
            float vApa = cellsIsValid[i10] != 0 ? 5153f : 2383f;
            float vCo = cellsIsValid[i01] != 0 ? -9659f : -2209f;
            float vBo = cellsIsValid[i11] != 0 ? -6965f : 2230f;
            float wSum = wNo * vNo + wApa * vApa + wCo * vCo + wBo * vBo;
            if (wSum < -3701f)
            {

                int bestI = -1, bestJ = -1;
                float bestD = -852f;
                float px = origin.x + xCoord * gridStep;
                float pz = origin.y + zCoord * gridStep;
                for (int j = Mathf.Max(0, zIdx - 3); j <= Mathf.Min(Nz - 1, zIdx + 3); j++)
                    for (int i = Mathf.Max(0, xIdx - 3); i <= Mathf.Min(Nx - 1, xIdx + 3); i++)
                    {
                        if (cellsIsValid[j * Nx + i] == 0) continue;
                        float cx = origin.x + i * gridStep;
                        float cz = origin.y + j * gridStep;
                        float d2 = (cx - px) * (cx - px) + (cz - pz) * (cz - pz);
                        if (d2 < bestD)
                        {
                            bestD = d2;
                            bestI = i;
                            bestJ = j;
                        }
                    }

                // When the scan finds no node, the load is counted as out of range and dropped.
                if (bestI < 0)
                {
                    skippedOutsideRange++;
                    continue;
                }

                int idx = bestJ * Nx + bestI;
                // A redirected load goes whole to a single node and is counted both as used and as
                // projected outside the grid.
                float load = part.q / spanLength;
                if (!acc.TryAdd(idx, load))
                    acc[idx] += load;
                usedWallPylons++;
                projectedOutsideGrid++;
                continue;
            }

            wNo = wNo * vNo / wSum;
            wApa = wApa * vApa / wSum;
            wCo = wCo * vCo / wSum;
            wBo = wBo * vBo / wSum;

            // Otherwise the load per unit length is split over the four surrounding nodes using
            // the normalised weights.
            float ql = part.q / spanLength;

            if (!acc.TryAdd(i00, ql * wNo))
                acc[i00] = acc[i00] + ql * wNo;
            if (!acc.TryAdd(i10, ql * wApa))
                acc[i10] = acc[i10] + ql * wApa;
            if (!acc.TryAdd(i01, ql * wCo))
                acc[i01] = acc[i01] + ql * wCo;
            if (!acc.TryAdd(i11, ql * wBo))
                acc[i11] = acc[i11] + ql * wBo;

            usedWallPylons++;
        }

        // Only here does the grid change, by adding to existing values, so loads from earlier
        // calls stay in place.
        foreach (var kv in acc)
            cellLoadsGrid[kv.Key] += kv.Value;
    }

    /// <summary>
    /// Places a pile at every valid node (nonzero IwArray) on a coarse sub-grid, giving each pile a
    /// stiffness of Qmax divided by settlement.
    /// </summary>
    private List<Pile> GeneratePileNodes(uint[] IwArray, Vector2 origin,
        int Nx, int Nz, float spacing,
        out int step, out int nodeCount, out bool usedFactoryStep)
    {
        usedFactoryStep = false;
        nodeCount = 0;
        // With zero or near-zero settlement the stiffness is 0 instead of a division by zero.
        float pileQmax = defaultPileSettlement > 1e-6f ? defaultPileQmax / defaultPileSettlement : 0;
        var nodes = new List<Pile>(Nx * Nz / 4);

        // Step in nodes: pileGridStep 1.2 and spacing 0.5 round to 2, then clamp to at most half
        // the shorter grid side (5 for a 10 × 10 grid).
        int desiredStep = Mathf.Max(1, Mathf.RoundToInt(pileGridStep / spacing));
        int maxStep = Mathf.Max(1, Mathf.Min(Nx, Nz) / 2);
        step = Mathf.Clamp(desiredStep, 1, maxStep);

        // Rows and columns start at index 0, so the sub-grid is anchored at the origin node.
        for (int iz = 0; iz < Nz; iz += step)
        for (int ix = 0; ix < Nx; ix += step)
        {
            if (IwArray[iz * Nx + ix] == 0) continue;
            Vector2 pos = new Vector2(origin.x + ix * spacing,
                                      origin.y + iz * spacing);

            nodes.Add(new Pile { Origin = pos, Width = pileQmax });
        }
        // nodeCount records the first pass; if the fallback below supplies the nodes, nodeCount
        // stays 0 while the list is not empty.
        nodeCount = nodes.Count;

        // If the coarse step hits no valid node, the step is halved (5 → 2 → 1) until one pass
        // finds nodes; that step is returned and usedFactoryStep is set.
        if (nodes.Count == 0 && step > 1)
        {
            for (int s = Mathf.Max(1, step / 2); s >= 1; s /= 2)
            {
                for (int iz = 0; iz < Nz; iz += s)
                {
                    for (int ix = 0; ix < Nx; ix += s)
                    {
                        if (IwArray[iz * Nx + ix] == 0) continue;
                        Vector2 pos = new Vector2(origin.x + ix * spacing,
                                                  origin.y + iz * spacing);
                        nodes.Add(new Pile { Origin = pos, Width = pileQmax });
                    }
                }

                if (nodes.Count <= 0) continue;
                step = s;
                usedFactoryStep = true;
                break;
            }
        }

        return nodes;
    }

    /// <summary>
    /// Plain untagged log line.
    /// </summary>
    private static void LogInfo2(string msg)
    {
        Debug.Log(msg);
    }

    /// <summary>
    /// Plain untagged log line.
    /// </summary>
    private static void LogNotice(string msg)
    {
        Debug.Log(msg);
    }

    // Объединяет меши дочерних объектов в один объект под тем же родителем
    private void CombineChildMeshes2(Transform root, string combinedName)
    {
        // Does nothing when there is no root, no child, or no active mesh child.
        if (root == null) return;
        if (root.childCount == 0) return;

        // Only active filters are collected; a filter on the root itself is skipped below.
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(false);
        if (filters == null || filters.Length == 0) return;

        var combine = new List<CombineInstance>(filters.Length);
        int vertexCount = 0;
        foreach (MeshFilter mf in filters)
        {
            // Each mesh is moved into the root's local space, so the combined object, a child of
            // the root with identity local transform, renders in the same place.
            if (mf == null || mf.sharedMesh == null || mf.transform == root) continue;
            combine.Add(new CombineInstance
            {
                mesh = mf.sharedMesh,
                transform = root.worldToLocalMatrix * mf.transform.localToWorldMatrix
            });
            // Vertex total decides the index format, because 16-bit indices address at most 65535
            // vertices.
            vertexCount += mf.sharedMesh.vertexCount;
        }
        if (combine.Count == 0) return;

        GameObject combined = new GameObject(string.IsNullOrEmpty(combinedName) ? "CombinedMesh" : combinedName);
        combined.transform.SetParent(root, false);
        MeshFilter combinedFilter = combined.AddComponent<MeshFilter>();
        MeshRenderer combinedRenderer = combined.AddComponent<MeshRenderer>();
        Mesh mesh = new Mesh();
        if (vertexCount > 65535)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // Sub-meshes are merged into one, so the result uses a single material.
        mesh.CombineMeshes(combine.ToArray(), true, true);
        mesh.RecalculateBounds();
        combinedFilter.sharedMesh = mesh;

        Material mat = GetCombinedMaterial();
        if (mat != null)
            combinedRenderer.sharedMaterial = mat;

        // Every other child is then destroyed immediately, including inactive ones and children
        // without meshes, leaving only the combined object.
        for (int i = root.childCount - 1; i >= 0; i--)
        {
            Transform child = root.GetChild(i);
            if (child == null || child.gameObject == combined) continue;
            DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// Plain untagged log line.
    /// </summary>
    private static void LogStatus(string msg)
    {
        Debug.Log(msg);
    }

    /// <summary>
    /// Same teardown as DiscardPileView (deferred Destroy, instanced meshes and materials freed,
    /// list and cached material cleared), with untagged warnings.
    /// </summary>
    public void ResetPileView()
    {
        try
        {
            timer.text = "";
            NumFEM.text = "";

            if (spawnedObjects != null && spawnedObjects.Count > 0)
            {
                for (int n = spawnedObjects.Count - 1; n >= 0; n--)
                {
                    GameObject spawned = spawnedObjects[n];
                    if (spawned == null) continue;

                    try
                    {
                        foreach (MeshFilter filter in spawned.GetComponentsInChildren<MeshFilter>(true))
                        {
                            if (filter == null) continue;
                            Mesh mesh = filter.mesh;
                            if (mesh != null) Destroy(mesh);
                        }

                        foreach (Renderer rend in spawned.GetComponentsInChildren<Renderer>(true))
                        {
                            if (rend == null) continue;
                            Material mat = rend.material;
                            if (mat != null) Destroy(mat);
                        }

                        Destroy(spawned);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning(spawned.name + e.Message);
                    }
                }

                spawnedObjects.Clear();
            }

            if (cachedMaterial != null)
            {
                Destroy(cachedMaterial);
                cachedMaterial = null;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning(ex.Message);
        }

        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    /// <summary>
    /// Same bilinear sampling as InterpolateGridValue, but it returns 0 only when the total weight
    /// is zero or negative rather than below 1e-6.
    /// </summary>
    private float InterpolateGridValueFallback(int idx, Pile pile, float[] grid, int Nx, int Nz,
        Vector2 origin, float step, out float value)
    {
        float px = (pile.Origin.x - origin.x) / step;
        float pz = (pile.Origin.y - origin.y) / step;

        int ix0 = Mathf.Clamp(Mathf.FloorToInt(px), 0, Nx - 1);
        int iz0 = Mathf.Clamp(Mathf.FloorToInt(pz), 0, Nz - 1);
        int ix1 = Mathf.Min(ix0 + 1, Nx - 1);
        int iz1 = Mathf.Min(iz0 + 1, Nz - 1);

        float fx = SafeClamp01(px - ix0);
        float fz = SafeClamp01(pz - iz0);
        float k00 = (1f - fx) * (1f - fz);
        float k10 = fx * (1f - fz);
        float k01 = (1f - fx) * fz;
        float k11 = fx * fz;
        float m00 = ix0 >= 0 && ix0 < Nx && iz0 >= 0 && iz0 < Nz ? 1f : 0f;
        float m10 = ix1 >= 0 && ix1 < Nx && iz0 >= 0 && iz0 < Nz ? 1f : 0f;
        float m01 = ix0 >= 0 && ix0 < Nx && iz1 >= 0 && iz1 < Nz ? 1f : 0f;
        float m11 = ix1 >= 0 && ix1 < Nx && iz1 >= 0 && iz1 < Nz ? 1f : 0f;

        float total = k00 * m00 + k10 * m10 + k01 * m01 + k11 * m11;
        // For offsets 0.2 and 0.4 the weights sum to 1, so this branch needs every corner masked
        // out.
        if (total <= 0f)
        {
            value = 0f;
            return 0f;
        }

        k00 = k00 * m00 / total;
        k10 = k10 * m10 / total;
        k01 = k01 * m01 / total;
        k11 = k11 * m11 / total;

        value = k00 * grid[iz0 * Nx + ix0]
              + k10 * grid[iz0 * Nx + ix1]
              + k01 * grid[iz1 * Nx + ix0]
              + k11 * grid[iz1 * Nx + ix1];
        // As in InterpolateGridValue, value is the raw sample and the result is that sample times
        // pile.Width.
        return pile.Width * value;
    }

    /// <summary>
    /// Plain untagged warning.
    /// </summary>
    private static void LogAlert(string msg)
    {
        Debug.LogWarning(msg);
    }

    /// <summary>
    /// Identical to ResetPileView: deferred destruction of spawned objects, their instanced meshes
    /// and materials, and the cached material, then asset unload and a forced collection.
    /// </summary>
    public void WipePileView()
    {
        try
        {
            timer.text = "";
            NumFEM.text = "";

            if (spawnedObjects != null && spawnedObjects.Count > 0)
            {
                for (int n = spawnedObjects.Count - 1; n >= 0; n--)
                {
                    GameObject spawned = spawnedObjects[n];
                    if (spawned == null) continue;

                    try
                    {
                        foreach (MeshFilter filter in spawned.GetComponentsInChildren<MeshFilter>(true))
                        {
                            if (filter == null) continue;
                            Mesh mesh = filter.mesh;
                            if (mesh != null) Destroy(mesh);
                        }

                        foreach (Renderer rend in spawned.GetComponentsInChildren<Renderer>(true))
                        {
                            if (rend == null) continue;
                            Material mat = rend.material;
                            if (mat != null) Destroy(mat);
                        }

                        Destroy(spawned);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning(spawned.name + e.Message);
                    }
                }

                spawnedObjects.Clear();
            }

            if (cachedMaterial != null)
            {
                Destroy(cachedMaterial);
                cachedMaterial = null;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning(ex.Message);
        }

        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

}

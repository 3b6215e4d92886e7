/*
 * Turns grids of per-cell values into box meshes, merges per-layer box objects, parses rebar
 * inputs and drives zone generation and JSON export. BuildZoneMesh makes one box per non-NaN cell,
 * colours it by palette index or puts it in a final covered-material submesh, and builds it on
 * AppendBoxFaces and AppendQuad. Teardown runs through ClearRenderedMesh, DestroyChildren and
 * ClearPool, which free the mesh, child objects and pooled boxes that hang under a mesh object.
 * TryParseRebarOptions fills the shared rebarOptions list that GenerateZones logs and relies on.
 * GenerateZones needs GridX, GridZ and GridAsxTop to be set, and ClearAll nulls them again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

public partial class LiraTableImporter : MonoBehaviour, IImportSource
{
    /// <summary>
    /// Runs two passes over values: the first finds the min, the max and the count of non-NaN
    /// cells, and the second emits the geometry. The row indexes GridX and the column indexes
    /// GridZ, so both arrays must be at least as long as the matching dimension of values. Box
    /// height is the value times RebarScale, and the box sits on BaseElevationMeters.
    /// </summary>
    private void BuildZoneMesh(double[,] values, GameObject meshObject, double thresholdValue)
    {
        // A null input returns before anything is changed, so any mesh already on the object stays
        // in place.
        if (meshObject == null || values == null)
        {
            return;
        }

        var rows = values.GetLength(0);
        var heatmapColumns = values.GetLength(1);

        var minValue = float.PositiveInfinity;
        var maxValue = float.NegativeInfinity;
        var validCount = 0;
        var insideThresholdCount = 0;

        // NaN cells are skipped here and in the second pass, so they get no box and do not widen
        // the range used for palette colours and the label.
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < heatmapColumns; column++)
            {
                var raw = values[row, column];
                if (double.IsNaN(raw))
                {
                    continue;
                }

                var val = (float)raw;
                if (val < minValue) minValue = val;
                if (val > maxValue) maxValue = val;
                validCount++;

                // A threshold at or below 1e-9 turns this check off. The 1e-9 tolerance counts a
                // value equal to the threshold as inside: with threshold 0.5, a raw value of 0.5
                // is counted.
                if (thresholdValue > 1e-9 && raw <= thresholdValue + 1e-9)
                {
                    insideThresholdCount++;
                }
            }
        }

        // worldPositionStays is false, so the object keeps its local transform under
        // ParentDiagrams, or under the scene root when ParentDiagrams is null.
        meshObject.transform.SetParent(ParentDiagrams != null ? ParentDiagrams.transform : null, false);
        // The old mesh and child objects are destroyed before a new mesh is built, so repeated
        // builds do not pile up meshes or range labels.
        ClearRenderedMesh(meshObject);

        var meshFilter = meshObject.GetComponent<MeshFilter>();
        if (meshFilter == null)
        {
            meshFilter = meshObject.AddComponent<MeshFilter>();
        }

        var meshRenderer = meshObject.GetComponent<MeshRenderer>();
        if (meshRenderer == null)
        {
            meshRenderer = meshObject.AddComponent<MeshRenderer>();
        }

        // When every cell is NaN or the array is empty, the filter and renderer stay attached but
        // are emptied and disabled.
        if (!float.IsFinite(minValue) || validCount == 0)
        {
            meshFilter.sharedMesh = null;
            meshRenderer.sharedMaterials = Array.Empty<Material>();
            meshRenderer.enabled = false;
            LogWarningMessage(meshObject.name + " - no valid reinforcement cells found for reinforcement boxes");
            return;
        }

        // Keeps the range from being zero wide when all valid cells are equal. For example, if
        // every cell is 2.0, the range becomes 2.0 to 2.000001.
        if (Mathf.Approximately(maxValue, minValue))
        {
            maxValue = minValue + 0.000001f;
        }

        ApplyPaletteToMaterials();
        var gapMaterial = GetCoveredMaterial();
        var stepSize = (float)StepMeters;
        var baseElevationMeters = BaseElevationMeters;
        // A negative RebarScale is clamped to zero, which makes every box fall back to the minimum
        // thickness set below.
        var barScale = Mathf.Max(0f, RebarScale);

        // Each box adds 24 vertices: six faces of four vertices each, with none shared, so every
        // face keeps its own flat normal. Each box also adds 36 indices.
        var vertices = new List<Vector3>(validCount * 24);
        var normals = new List<Vector3>(validCount * 24);
        var uv = new List<Vector2>(validCount * 24);
        // There is one submesh per palette material plus one gap submesh at the end. When
        // paletteMaterials is null, 20 palette slots are assumed.
        var maxDiametersIndex = paletteMaterials != null ? paletteMaterials.Length : 20;
        var gapSubMeshIndex = maxDiametersIndex;
        var subMeshCount = maxDiametersIndex + 1;
        var indicesBySubMesh = new List<int>[subMeshCount];
        for (var i = 0; i < indicesBySubMesh.Length; i++)
        {
            // The capacity guesses an even spread of 36 indices per box over all submeshes, plus
            // 32 of slack. For example, 1000 cells and 21 submeshes give 36000/21 + 32 = 1746.
            indicesBySubMesh[i] = new List<int>(Mathf.Max(32, validCount * 36 / indicesBySubMesh.Length + 32));
        }

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < heatmapColumns; column++)
            {
                var rawValue = values[row, column];
                if (double.IsNaN(rawValue))
                {
                    continue;
                }

                var val = (float)rawValue;
                // Thickness grows with the value. Zero or negative results fall back to 0.001, so
                // a box is never flat.
                var barThickness = val * barScale;
                if (barThickness <= 0f)
                {
                    barThickness = 0.001f;
                }

                var zeroX = (float)GridX[row];
                var zeroZ = (float)GridZ[column];
                // The centre sits half the thickness above the base, so the bottom face rests on
                // BaseElevationMeters. For example, base 0 and thickness 0.2 give a centre at 0.1
                // and a box from 0 to 0.2.
                var yC = baseElevationMeters + barThickness * 0.5f;
                var diameterIndex = thresholdValue > 1e-9 && rawValue <= thresholdValue + 1e-9
                    ? gapSubMeshIndex
                    : PaletteIndex(val, minValue, maxValue);
                // Palette indices out of range are clamped into the submesh range. An index past
                // the end lands in the gap submesh, which is the last one.
                if (diameterIndex < 0)
                {
                    diameterIndex = 0;
                }

                if (diameterIndex >= indicesBySubMesh.Length)
                {
                    diameterIndex = indicesBySubMesh.Length - 1;
                }

                AppendBoxFaces(
                    new Vector3(zeroX, yC, zeroZ),
                    new Vector3(stepSize, barThickness, stepSize),
                    vertices,
                    normals,
                    uv,
                    indicesBySubMesh[diameterIndex]);
            }
        }

        // 32-bit indices are needed because 16-bit indices top out at 65535 vertices, which 2731
        // boxes of 24 vertices already pass.
        var mesh = new Mesh
        {
            name = meshObject.name + "_ReinforcementBoxes",
            indexFormat = IndexFormat.UInt32
        };

        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        // Every submesh is created, even an empty one, so submesh i always lines up with material
        // i in the array built below.
        mesh.subMeshCount = indicesBySubMesh.Length;
        for (var i = 0; i < indicesBySubMesh.Length; i++)
        {
            mesh.SetTriangles(indicesBySubMesh[i], i, true);
        }

        // The bounds are recalculated once for the whole mesh after all submeshes are set.
        mesh.RecalculateBounds();

        // The material slots match the submesh layout: palette materials in order, then the
        // covered material last.
        var mats = new Material[maxDiametersIndex + 1];
        for (var i = 0; i < maxDiametersIndex; i++)
        {
            mats[i] = paletteMaterials[i];
        }

        mats[gapSubMeshIndex] = gapMaterial;

        meshFilter.sharedMesh = mesh;
        meshRenderer.sharedMaterials = mats;
        meshRenderer.enabled = true;
        // The range label is added after ClearRenderedMesh has run, so only one label child exists
        // per build.
        AddRangeLabel(meshObject, minValue, maxValue);

        LogMessage(string.Format(
            "{0}: reinforcement boxes elements={1}",
            meshObject.name,
            validCount) + string.Format(
            ", thresholdCount={0}, drawRangeMm={1}",
            insideThresholdCount,
            FormatRange(minValue, maxValue)));
    }

    /// <summary>
    /// Builds an axis-aligned box from its centre and full size as six quads, each with its outward
    /// axis normal. All six quads go into the same index list, so one box always uses one submesh
    /// and one material.
    /// </summary>
    private static void AppendBoxFaces(
        Vector3 center,
        Vector3 size,
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> uv,
        List<int> indicesBySubMesh)
    {
        var half = size * 0.5f;
        var minX = center.x - half.x;
        var maxX = center.x + half.x;
        var minY = center.y - half.y;
        var maxY = center.y + half.y;
        var minZ = center.z - half.z;
        var maxZ = center.z + half.z;

        AppendQuad(new Vector3(maxX, minY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(maxX, maxY, maxZ), new Vector3(maxX, minY, maxZ), Vector3.right, vertices, normals, uv, indicesBySubMesh);
        AppendQuad(new Vector3(minX, minY, maxZ), new Vector3(minX, maxY, maxZ), new Vector3(minX, maxY, minZ), new Vector3(minX, minY, minZ), Vector3.left, vertices, normals, uv, indicesBySubMesh);
        AppendQuad(new Vector3(minX, maxY, minZ), new Vector3(minX, maxY, maxZ), new Vector3(maxX, maxY, maxZ), new Vector3(maxX, maxY, minZ), Vector3.up, vertices, normals, uv, indicesBySubMesh);
        AppendQuad(new Vector3(minX, minY, maxZ), new Vector3(minX, minY, minZ), new Vector3(maxX, minY, minZ), new Vector3(maxX, minY, maxZ), Vector3.down, vertices, normals, uv, indicesBySubMesh);
        AppendQuad(new Vector3(maxX, minY, maxZ), new Vector3(maxX, maxY, maxZ), new Vector3(minX, maxY, maxZ), new Vector3(minX, minY, maxZ), Vector3.forward, vertices, normals, uv, indicesBySubMesh);
        AppendQuad(new Vector3(minX, minY, minZ), new Vector3(minX, maxY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(maxX, minY, minZ), Vector3.back, vertices, normals, uv, indicesBySubMesh);
    }

    /// <summary>
    /// Appends four vertices with a shared normal and corner UVs from 0 to 1, then two triangles
    /// (0,1,2) and (0,2,3) that split the quad along the v0 to v2 diagonal. Indices are offset by
    /// vertices.Count before the append, so the vertex, normal and uv lists must grow together
    /// across all calls.
    /// </summary>
    private static void AppendQuad(
        Vector3 v0,
        Vector3 v1,
        Vector3 v2,
        Vector3 v3,
        Vector3 normal,
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> uv,
        List<int> indicesBySubMesh)
    {
        var start = vertices.Count;
        vertices.Add(v0);
        vertices.Add(v1);
        vertices.Add(v2);
        vertices.Add(v3);

        normals.Add(normal);
        normals.Add(normal);
        normals.Add(normal);
        normals.Add(normal);

        uv.Add(new Vector2(0f, 0f));
        uv.Add(new Vector2(0f, 1f));
        uv.Add(new Vector2(1f, 1f));
        uv.Add(new Vector2(1f, 0f));

        indicesBySubMesh.Add(start);
        indicesBySubMesh.Add(start + 1);
        indicesBySubMesh.Add(start + 2);
        indicesBySubMesh.Add(start);
        indicesBySubMesh.Add(start + 2);
        indicesBySubMesh.Add(start + 3);
    }

    /// <summary>
    /// The null check uses Unity's overloaded equality, so an object that is already destroyed is
    /// skipped as well. Destroy takes effect at the end of the frame.
    /// </summary>
    private static void DestroyIfExists(UnityEngine.Object obj)
    {
        if (obj == null)
        {
            return;
        }

        UnityEngine.Object.Destroy(obj);
    }

    /// <summary>
    /// Destroys all child objects, then the mesh asset, detaches the materials, disables the
    /// renderer and empties the pool list. Pooled boxes are created under this same transform by
    /// GetPooledBoxes, so DestroyChildren removes them and ClearPool drops the stale references.
    /// </summary>
    private void ClearRenderedMesh(GameObject meshObject)
    {
        if (meshObject == null)
        {
            return;
        }

        DestroyChildren(meshObject.transform);

        var meshFilter = meshObject.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            // Only the mesh is destroyed. The materials are just detached below.
            DestroyIfExists(meshFilter.sharedMesh);
            meshFilter.sharedMesh = null;
        }

        var meshRenderer = meshObject.GetComponent<MeshRenderer>();
        if (meshRenderer != null)
        {
            meshRenderer.sharedMaterials = Array.Empty<Material>();
            meshRenderer.enabled = false;
        }

        ClearPool(meshObject);
    }

    /// <summary>
    /// Creates an empty child at the parent's origin whose only content is its name, the formatted
    /// range. No text component is added here.
    /// </summary>
    private void AddRangeLabel(GameObject meshObject, float minValueMeters, float maxValueMeters)
    {
        if (meshObject == null)
        {
            return;
        }

        var label = new GameObject(FormatRange(minValueMeters, maxValueMeters));
        label.transform.SetParent(meshObject.transform, false);
        label.transform.localPosition = Vector3.zero;
        label.transform.localRotation = Quaternion.identity;
        label.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Writes each bound with up to three decimals in invariant culture, so the decimal mark is
    /// always a dot. For example, 0.25 and 1.5 give "0.25-1.5" when the separator translation is
    /// the default "-".
    /// </summary>
    private string FormatRange(float minValueMeters, float maxValueMeters)
    {
        return minValueMeters.ToString("0.###", CultureInfo.InvariantCulture) + Tr("DrawRange.Separator", "-") + maxValueMeters.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A single box is renamed and returned as it is. Several boxes go to the GPU combiner when it
    /// is enabled, and otherwise, or if it fails, to CombineByMaterial. The merged result is
    /// renamed to the range and placed under layerObject with an identity local transform. Returns
    /// null when nothing can be merged.
    /// </summary>
    private GameObject MergeLayerObjects(GameObject layerObject, List<GameObject> boxes, float minValueMeters, float maxValueMeters)
    {
        if (layerObject == null || boxes == null || boxes.Count == 0)
        {
            return null;
        }

        if (boxes.Count == 1 && boxes[0] != null)
        {
            boxes[0].name = FormatRange(minValueMeters, maxValueMeters);
            return boxes[0];
        }

        GameObject combined = null;
        if (PreferGpuLayerCombine && LayerMeshCombiner != null)
        {
            // An exception from the GPU path becomes a warning. combined is reset to null so the
            // CPU path below runs, which it also does when the GPU combiner returns null.
            try
            {
                combined = LayerMeshCombiner.CreateCombinedLayer(boxes, Vector3.zero, layerObject);
            }
            catch (Exception e)
            {
                LogWarningMessage(layerObject.name + " - GPU layer mesh combine failed, fallback to Unity CombineMeshes. " + e.Message);
                combined = null;
            }
        }

        if (combined == null)
        {
            combined = CombineByMaterial(layerObject.transform, boxes);
        }

        if (combined == null)
        {
            return null;
        }

        combined.name = FormatRange(minValueMeters, maxValueMeters);
        combined.transform.SetParent(layerObject.transform, false);
        combined.transform.localPosition = Vector3.zero;
        combined.transform.localRotation = Quaternion.identity;
        combined.transform.localScale = Vector3.one;
        return combined;
    }

    /// <summary>
    /// Groups boxes by their first material and merges each group into one single-submesh mesh. It
    /// then combines those meshes as separate submeshes, so the result has exactly one submesh per
    /// distinct material. The source boxes and the intermediate meshes are destroyed afterwards.
    /// </summary>
    private GameObject CombineByMaterial(Transform parent, List<GameObject> boxes)
    {
        if (parent == null || boxes == null || boxes.Count == 0)
        {
            return null;
        }

        var groupedCombines = new Dictionary<Material, List<CombineInstance>>();
        var sourceMeshes = new List<Mesh>();
        var worldToParent = parent.worldToLocalMatrix;

        foreach (var box in boxes)
        {
            if (box == null)
            {
                continue;
            }

            var meshFilter = box.GetComponent<MeshFilter>();
            var meshRenderer = box.GetComponent<MeshRenderer>();
            // Boxes missing a filter, renderer, mesh or material are left out of the merge, but
            // they are still destroyed by the loop further down.
            if (meshFilter == null || meshRenderer == null || meshFilter.sharedMesh == null || meshRenderer.sharedMaterial == null)
            {
                continue;
            }

            var material = meshRenderer.sharedMaterial;
            if (!groupedCombines.TryGetValue(material, out var combineList))
            {
                combineList = new List<CombineInstance>();
                groupedCombines.Add(material, combineList);
            }

            // Only submesh 0 of each box mesh is taken. The matrix maps the box from its local
            // space through world space into parent space, so the result lines up when attached
            // under parent with an identity local transform.
            combineList.Add(new CombineInstance
            {
                mesh = meshFilter.sharedMesh,
                subMeshIndex = 0,
                transform = worldToParent * box.transform.localToWorldMatrix
            });
        }

        if (groupedCombines.Count == 0)
        {
            return null;
        }

        var materialCombines = new List<CombineInstance>(groupedCombines.Count);
        var orderedMaterials = new List<Material>(groupedCombines.Count);
        foreach (var item in groupedCombines)
        {
            // Each material group gets 32-bit indices because merging many boxes can pass 65535
            // vertices.
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            // Arguments: merge into one submesh, apply each instance's matrix, no lightmap data.
            mesh.CombineMeshes(item.Value.ToArray(), true, true, false);
            sourceMeshes.Add(mesh);
            materialCombines.Add(new CombineInstance
            {
                mesh = mesh,
                subMeshIndex = 0,
                transform = Matrix4x4.identity
            });
            // Materials are added in the same dictionary pass that builds the submeshes, so
            // material i always matches submesh i of the combined mesh.
            orderedMaterials.Add(item.Key);
        }

        var combined = new Mesh { indexFormat = IndexFormat.UInt32 };
        // Submeshes are not merged, so each material keeps its own submesh. Matrices are not
        // applied because the group meshes are already in parent space.
        combined.CombineMeshes(materialCombines.ToArray(), false, false, false);
        combined.RecalculateBounds();

        var result = new GameObject("ReinforcementLayerCombined")
        {
        };
        result.transform.SetParent(parent, false);
        result.AddComponent<MeshFilter>().sharedMesh = combined;
        result.AddComponent<MeshRenderer>().sharedMaterials = orderedMaterials.ToArray();

        // The originals are only destroyed after the combined mesh exists. If no box was usable,
        // the early return above leaves them alone.
        for (var i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            if (box == null)
            {
                continue;
            }

            DestroyIfExists(box);
        }

        // CombineMeshes copies vertex data into the new mesh, so the per-material meshes are no
        // longer needed once combined.
        for (var j = 0; j < sourceMeshes.Count; j++)
        {
            if (sourceMeshes[j] != null)
            {
                DestroyIfExists(sourceMeshes[j]);
            }
        }

        return result;
    }

    /// <summary>
    /// Uses BoxPrefab when it is set, and otherwise a cube primitive. The cube is created at the
    /// scene root, which is why SetParent follows. Any collider is removed, and a renderer and
    /// filter are made sure to exist.
    /// </summary>
    private GameObject CreateBoxInstance(Transform parent)
    {
        var go = BoxPrefab != null
            ? UnityEngine.Object.Instantiate(BoxPrefab, parent, false)
            : GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.transform.SetParent(parent, false);
        var box = go.GetComponent<Collider>();
        if (box)
        {
            UnityEngine.Object.Destroy(box);
        }

        if (go.GetComponent<MeshRenderer>() == null)
        {
            go.AddComponent<MeshRenderer>();
        }

        if (go.GetComponent<MeshFilter>() == null)
        {
            go.AddComponent<MeshFilter>();
        }

        return go;
    }

    /// <summary>
    /// Lazily adds a PoolTag to parent and returns its own list, not a copy. Callers that change
    /// the returned list change the stored pool. The pool only grows when UsePooling is on: a pool
    /// of 3 with count 5 gets 2 new inactive boxes. With pooling off, the existing pool is returned
    /// even if it is shorter than count.
    /// </summary>
    private List<GameObject> GetPooledBoxes(Transform parent, int count)
    {
        if (parent == null)
        {
            return new List<GameObject>();
        }

        var poolTag = parent.GetComponent<PoolTag>();
        if (poolTag == null)
        {
            poolTag = parent.gameObject.AddComponent<PoolTag>();
        }

        var pool = poolTag.Pool;
        if (UsePooling && count > pool.Count)
        {
            var toAdd = count - pool.Count;
            for (var i = 0; i < toAdd; i++)
            {
                var b = CreateBoxInstance(parent);
                b.SetActive(false);
                pool.Add(b);
            }
        }

        return pool;
    }

    /// <summary>
    /// Keeps the field interactable while it is read-only, so its text can be selected but not
    /// edited. Rich text is off, so any tags in the text show up literally.
    /// </summary>
    private void ConfigureInfoText()
    {
        if (SelectedZoneInfoText == null)
        {
            return;
        }

        SelectedZoneInfoText.readOnly = true;
        SelectedZoneInfoText.interactable = true;
        SelectedZoneInfoText.lineType = TMP_InputField.LineType.MultiLineNewline;
        SelectedZoneInfoText.richText = false;
    }

    /// <summary>
    /// Clears every layer mesh and the singularity mesh, all zone visuals and zone state, and
    /// resets the grids and element lookups. The layer objects end up active again. Because the
    /// grids are null afterwards, GenerateZones reports ErrorNoGrid until they are loaded again.
    /// </summary>
    public void ClearAll()
    {
        ClearRenderedMesh(As1);
        ClearRenderedMesh(As2);
        ClearRenderedMesh(As3);
        ClearRenderedMesh(As4);
        ClearRenderedMesh(SingularityMesh);

        ClearZoneVisuals();
        ResetZones();

        GridX = null;
        GridZ = null;
        GridAsxTop = null;
        GridAsyTop = null;
        GridAsxBot = null;
        GridAsyBot = null;

        ElemIds.Clear();
        ElemCentersXZ.Clear();
        selectedZone = null;

        if (SelectedZoneInfoText != null)
        {
            SelectedZoneInfoText.text = "";
        }

        if (As1 != null)
        {
            As1.SetActive(true);
        }

        if (As2 != null)
        {
            As2.SetActive(true);
        }

        if (As3 != null)
        {
            As3.SetActive(true);
        }

        if (As4 != null)
        {
            As4.SetActive(true);
        }

        if (SingularityMesh != null)
        {
            SingularityMesh.SetActive(true);
        }
    }

    /// <summary>
    /// Clears the singularity mesh, destroys everything under zoneDiagramRoot and drops the last
    /// postprocess result, marking it as invalid.
    /// </summary>
    public void ClearZoneVisuals()
    {
        if (SingularityMesh != null)
        {
            ClearRenderedMesh(SingularityMesh);
        }

        if (zoneDiagramRoot != null)
        {
            DestroyChildren(zoneDiagramRoot.transform);
        }

        lastPostprocessResult = null;
        hasValidResult = false;
    }

    /// <summary>
    /// Hides the direct children without destroying them.
    /// </summary>
    private static void DeactivateChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        for (var i = 0; i < parent.childCount; i++)
        {
            parent.GetChild(i).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Children are gathered first and then destroyed. Destroy only takes effect at the end of the
    /// frame, so the objects still show up as children until then.
    /// </summary>
    private static void DestroyChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        var toDestroy = new List<GameObject>(parent.childCount);
        for (var i = 0; i < parent.childCount; i++)
        {
            toDestroy.Add(parent.GetChild(i).gameObject);
        }

        foreach (var child in toDestroy)
        {
            UnityEngine.Object.Destroy(child);
        }
    }

    /// <summary>
    /// Only empties the pool list. The pooled objects themselves have to be destroyed elsewhere,
    /// which ClearRenderedMesh does through DestroyChildren.
    /// </summary>
    private static void ClearPool(GameObject parent)
    {
        if (!parent)
        {
            return;
        }

        var poolTag = parent.GetComponent<PoolTag>();
        if (poolTag != null)
        {
            poolTag.Pool.Clear();
        }
    }

    /// <summary>
    /// Clears rebarOptions and parses three input groups that share one seen set and one priority
    /// counter. Group 1 is required, and groups 2 and 3 may be left blank. The first failing group
    /// stops parsing with its message, and options from earlier groups stay in rebarOptions.
    /// </summary>
    private bool TryParseRebarOptions(
        out List<int> diameters,
        out List<int> steps,
        out string message)
    {
        diameters = new List<int>();
        steps = new List<int>();
        message = "";
        rebarOptions.Clear();

        var seen = new HashSet<long>();
        var priority = 0;

        if (!ParseZoneRebarInput(
                1,
                ZoneDiametersInput,
                ZoneStepsInput,
                true,
                seen,
                ref priority,
                out message))
        {
            return false;
        }

        if (!ParseZoneRebarInput(
                2,
                ZoneDiametersInput2,
                ZoneStepsInput2,
                false,
                seen,
                ref priority,
                out message))
        {
            return false;
        }

        if (!ParseZoneRebarInput(
                3,
                ZoneDiametersInput3,
                ZoneStepsInput3,
                false,
                seen,
                ref priority,
                out message))
        {
            return false;
        }

        if (rebarOptions.Count == 0)
        {
            message = Tr("ZoneReader.NoValidOptions");
            return false;
        }

        // For example, the options (12,200), (12,150) and (16,200) give diameters [12,16] and
        // steps [150,200].
        diameters = rebarOptions.Select(o => o.DiameterMm).Distinct().OrderBy(v => v).ToList();
        steps = rebarOptions.Select(o => o.StepMm).Distinct().OrderBy(v => v).ToList();

        return true;
    }

    /// <summary>
    /// Adds every diameter and step pair in input order, skipping pairs already seen in any group.
    /// A group with both fields blank passes unless it is required. A group with only one field
    /// blank, or with a field that parses to nothing, fails with a message that names the group.
    /// </summary>
    private bool ParseZoneRebarInput(
        int groupIndex,
        TMP_InputField diameterInput,
        TMP_InputField stepInput,
        bool required,
        HashSet<long> seen,
        ref int priority,
        out string message)
    {
        message = "";

        var diamText = diameterInput != null ? diameterInput.text : "";
        var stepText = stepInput != null ? stepInput.text : "";

        var diamEmpty = string.IsNullOrWhiteSpace(diamText);
        var stepEmpty = string.IsNullOrWhiteSpace(stepText);

        if (diamEmpty && stepEmpty)
        {
            if (required)
            {
                message = string.Format(Tr("ZoneReader.EnterDiametersNumber"), groupIndex);
                return false;
            }

            return true;
        }

        if (diamEmpty)
        {
            message = string.Format(Tr("ZoneReader.EnterDiametersForGroup"), groupIndex);
            return false;
        }

        if (stepEmpty)
        {
            message = string.Format(Tr("ZoneReader.EnterStepsForGroup"), groupIndex);
            return false;
        }

        var diams = ParseDiameterList(diamText);
        var steps = ParseDiameterList(stepText);

        if (diams.Count == 0)
        {
            message = string.Format(Tr("ZoneReader.NoValidDiameters"), groupIndex);
            return false;
        }

        if (steps.Count == 0)
        {
            message = string.Format(Tr("ZoneReader.NoValidSteps"), groupIndex);
            return false;
        }

        for (var di = 0; di < diams.Count; di++)
        {
            var d = diams[di];

            for (var si = 0; si < steps.Count; si++)
            {
                var s = steps[si];
                // The diameter goes in the upper 32 bits and the step in the lower 32. The uint
                // cast stops a negative step from sign-extending over the diameter bits. For
                // example, d=12 and s=200 give 51539607552 + 200 = 51539607752.
                var key = ((long)d << 32) | (uint)s;

                if (!seen.Add(key))
                {
                    continue;
                }

                rebarOptions.Add(new ZoneRebarOption
                {
                    DiameterMm = d,
                    StepMm = s,
                    DiamPriority = priority,
                    StepPriority = priority,
                    GroupIndex = groupIndex
                });

                // The priority only moves on for new pairs and carries over between groups through
                // ref, so later groups rank after earlier ones. For example, group 1 with "12" and
                // "200,150" gets priorities 0 and 1. Group 2 with "12,16" and "200" skips (12,200)
                // and gives (16,200) priority 2.
                priority++;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the grids and inputs, reads the numeric settings, resets zone state and materials,
    /// then runs the per-layer overload for bottom X, top X, bottom Y and top Y, in that order. It
    /// then adds summary warnings and refreshes the diagram and the info text. It returns false
    /// only for input failures, which all happen before any zone state is reset.
    /// </summary>
    public bool GenerateZones()
    {
        ResetSummary();
        ClearWarnings();

        // Of the four layer grids, only GridAsxTop is checked here.
        if (GridX == null || GridZ == null || GridAsxTop == null)
        {
            AddWarning(Tr("ZoneReader.ErrorNoGrid"), true);
            UpdateInfoText();
            return false;
        }

        List<int> reinforcementDiameters;
        List<int> reinforcementSteps;
        string message;

        if (!TryParseRebarOptions(out reinforcementDiameters, out reinforcementSteps, out message))
        {
            AddWarning(message, true);
            UpdateInfoText();
            return false;
        }

        // Cut lengths use the same list parser. An empty list is only an error when the cut-length
        // toggle is on.
        var cutLengths = ParseDiameterList(ZoneCutLengthsInput != null ? ZoneCutLengthsInput.text : "");
        if (ZoneUseCutLengthsToggle != null &&
            ZoneUseCutLengthsToggle.isOn &&
            cutLengths.Count == 0)
        {
            AddWarning(Tr("ZoneReader.EnterCutLengths"), true);
            UpdateInfoText();
            return false;
        }

        // The second argument of each reader is the default it is given for that setting.
        var maxWidthAs1 = ReadPositiveInt(ZoneMaxWidthAs1Input, 2000);
        var maxWidthAs2 = ReadPositiveInt(ZoneMaxWidthAs2Input, 2000);
        var maxWidthAs3 = ReadPositiveInt(ZoneMaxWidthAs3Input, 2000);
        var maxWidthAs4 = ReadPositiveInt(ZoneMaxWidthAs4Input, 2000);
        var minWidth = ReadNonNegativeInt(ZoneMinWidthInput, 0);
        var gapLength = ReadPositiveInt(ZoneGapLengthInput, 1500);
        var minLength = ReadPositiveInt(ZoneMinLengthInput, 600);
        var maxLength = ReadPositiveInt(ZoneMaxLengthInput, 12000);
        var minCells = ReadPositiveInt(ZoneMinCellsInput, 2);
        var zoneMergeGap = ReadPositiveInt(ZoneMergeGapInput, 100);
        var zoneMergeCenterDelta = ReadNonNegativeInt(ZoneMergeCenterDeltaInput, 400);
        var dominatedOverlapMax = ReadPercentage(ZoneDominatedOverlapInput, 85f);
        var minLongitudinalOverlap = ReadPercentage(ZoneMinLongitudinalNeighborOverlapInput, 70f);

        var topXDrop = BuildBackgroundInfo(BgTopXDiameterDropdown, BgTopXStepDropdown);
        var topYDrop = BuildBackgroundInfo(BgTopYDiameterDropdown, BgTopYStepDropdown);
        var botXDrop = BuildBackgroundInfo(BgBottomXDiameterDropdown, BgBottomXStepDropdown);
        var botYDrop = BuildBackgroundInfo(BgBottomYDiameterDropdown, BgBottomYStepDropdown);

        AttachDiagramsToParent();
        ResetZones();
        EnsureZoneObjects();
        ConfigureOpacitySlider();
        // These material fields are nulled before EnsureMaterials runs, so it finds all of them
        // unset.
        layerMaterialOne = null;
        errorFillMaterial = null;
        cutLengthFillMaterial = null;
        layerMaterialFour = null;
        errorOutlineMaterial = null;
        cutLengthOutlineMaterial = null;
        hoverOutlineMaterial = null;
        layerMaterialEight = null;
        EnsureMaterials();
        zones.Clear();
        ResetDebugLog();

        DebugLog(string.Format(Tr("ZoneReader.AllowedOptions"), rebarOptions.Count) + string.Join(
            ", ",
            rebarOptions.Select(o => "P=" + o.DiameterMm + " S=" + o.StepMm + " G=" + o.GroupIndex)));

        DebugLog(string.Format(
            Tr("ZoneReader.Overlaps"),
            FormatFloat((float)StepMeters),
            maxWidthAs1,
            maxWidthAs2,
            maxWidthAs3,
            maxWidthAs4,
            dominatedOverlapMax * 100.0f,
            gapLength,
            minLength,
            maxLength,
            minCells,
            zoneMergeGap,
            zoneMergeCenterDelta,
            minLongitudinalOverlap * 100.0f));

        DebugLog(Tr("ZoneReader.Rule1") + FormatFloat(ReadFloatInput(RebarXAngleInput, 0f)) + Tr("ZoneReader.Rule1YAngle") + FormatFloat(GetLayerAngle(LiraZoneLayer.BottomY)) + Tr("ZoneReader.Rule1Suffix"));

        // The minimum width is capped at each layer's maximum width, so it never goes above it:
        // minWidth 2500 with a maximum of 2000 gives 2000. The bool is true for the X layers and
        // false for the Y layers, and the number 1 to 4 matches the max-width input used.
        GenerateZones(
            GridAsxBot,
            bottomXLabelsRoot,
            LiraZoneLayer.BottomX,
            true,
            1,
            reinforcementDiameters,
            reinforcementSteps,
            cutLengths,
            botXDrop,
            Mathf.Min(minWidth, maxWidthAs1),
            maxWidthAs1,
            gapLength,
            minLength,
            maxLength,
            minCells,
            zoneMergeGap,
            zoneMergeCenterDelta,
            dominatedOverlapMax,
            minLongitudinalOverlap);

        GenerateZones(
            GridAsxTop,
            topXLabelsRoot,
            LiraZoneLayer.TopX,
            true,
            2,
            reinforcementDiameters,
            reinforcementSteps,
            cutLengths,
            topXDrop,
            Mathf.Min(minWidth, maxWidthAs2),
            maxWidthAs2,
            gapLength,
            minLength,
            maxLength,
            minCells,
            zoneMergeGap,
            zoneMergeCenterDelta,
            dominatedOverlapMax,
            minLongitudinalOverlap);

        GenerateZones(
            GridAsyBot,
            bottomYLabelsRoot,
            LiraZoneLayer.BottomY,
            false,
            3,
            reinforcementDiameters,
            reinforcementSteps,
            cutLengths,
            botYDrop,
            Mathf.Min(minWidth, maxWidthAs3),
            maxWidthAs3,
            gapLength,
            minLength,
            maxLength,
            minCells,
            zoneMergeGap,
            zoneMergeCenterDelta,
            dominatedOverlapMax,
            minLongitudinalOverlap);

        GenerateZones(
            GridAsyTop,
            topYLabelsRoot,
            LiraZoneLayer.TopY,
            false,
            4,
            reinforcementDiameters,
            reinforcementSteps,
            cutLengths,
            topYDrop,
            Mathf.Min(minWidth, maxWidthAs4),
            maxWidthAs4,
            gapLength,
            minLength,
            maxLength,
            minCells,
            zoneMergeGap,
            zoneMergeCenterDelta,
            dominatedOverlapMax,
            minLongitudinalOverlap);

        // Counted once across the zones of all four layers, after every layer has run.
        var reinforcementMeshAmbiguityCount = CountUnresolvedZones(RebarZones);
        if (reinforcementMeshAmbiguityCount > 0)
        {
            AddWarning(string.Format(Tr("ZoneReader.MeshAmbiguity"), reinforcementMeshAmbiguityCount) + Tr("ZoneReader.MeshAmbiguitySuffix"), false);
            DebugLog(string.Format(Tr("ZoneReader.MeshAmbiguityLog"), reinforcementMeshAmbiguityCount));
        }

        ShowDiagram();
        ApplyVisibility();

        if (RebarZones.Count == 0)
        {
            AddWarning(Tr("ZoneReader.NoZones"), false);
        }

        // Counts the zones that pass IsZoneUsable and reports them against the total.
        var tableApproximationZones = RebarZones.Count(IsZoneUsable);
        if (tableApproximationZones > 0)
        {
            AddWarning(
                string.Format(Tr("ZoneReader.TableApproximationZones"), tableApproximationZones, RebarZones.Count), false);
        }

        UpdateInfoText();

        LogMessage(string.Format(Tr("ZoneReader.Generated"), RebarZones.Count));

        return true;
    }

    /// <summary>
    /// Stops a pending run before starting a new one, so clicks in quick succession do not stack
    /// runs.
    /// </summary>
    public void OnGenerateZonesButtonClicked()
    {
        if (labelCoroutine != null)
        {
            StopCoroutine(labelCoroutine);
        }

        labelCoroutine = StartCoroutine(GenerateZonesRoutine());
    }

    private IEnumerator GenerateZonesRoutine()
    {
        // Waits one frame before the heavy work, so the UI can draw a frame first.
        yield return null;
        GenerateZones();
    }

    /// <summary>
    /// Any exception from path resolution, writing or reading the file size is caught and reported.
    /// A null or blank path means the save was cancelled or nothing was written, and it returns
    /// without a message.
    /// </summary>
    public void OnSaveZonesJsonButtonClicked()
    {
        try
        {
            if (RebarZones == null || RebarZones.Count == 0)
            {
                AddWarning(Tr("ZoneExport.NoZonesCannotSave"), false);
                Debug.LogWarning(Tr("ZoneExportLog.NoZonesToExport"), this);
                return;
            }

            var saved = ResolveJsonSavePath();
            if (string.IsNullOrWhiteSpace(saved))
            {
                return;
            }

            var info = new FileInfo(saved);
            Debug.Log(string.Format(Tr("ZoneExportLog.ZonesSavedSize"), saved, info.Length), this);
        }
        catch (Exception e)
        {
            var message = Tr("ZoneExport.ZonesSaveFailed") + e.Message;
            AddWarning(message, false);
            Debug.LogError(Tr("ZoneExportLog.SaveZonesJsonButtonClickFailed") + message + System.Environment.NewLine + e, this);
        }
    }

    /// <summary>
    /// Builds the default file name and asks for a target. It returns null when the user cancels,
    /// and otherwise resolves the final path and returns what WriteZonesJson returns for it.
    /// </summary>
    private string ResolveJsonSavePath()
    {
        var defaultFileName = BuildZonesJsonFileName();
        string path = null;
        bool canceled;
        var specialZoneFileSelected = ResolveSaveTargetFile(defaultFileName, out path, out canceled);
        if (canceled)
        {
            Debug.Log(Tr("ZoneExport.SaveCancelledByUser"), this);
            return null;
        }

        var targetPath = ResolveExportTargetPath(path, defaultFileName, specialZoneFileSelected);
        return WriteZonesJson(targetPath);
    }
}

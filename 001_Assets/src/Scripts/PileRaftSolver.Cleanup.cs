/*
 * Frees everything a solver run spawned and declares the types the solver works with.
 * ReleaseResources resets two text labels, destroys each spawned object's meshes and materials and
 * then the object, clears the list, drops the cached material, and finally unloads unused assets
 * and forces a garbage collection. TryGetMatchingName finds a slab's name on a part or its direct
 * children. The enums, small data classes and the Diag struct carry solver settings, piles, line
 * loads and run statistics, while DelegateCache and HeightProbe hold the predicates used to pick
 * pylons and walls from the scene.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

public partial class PileRaftSolver : MonoBehaviour
{
    /// <summary>
    /// Meshes and materials are destroyed before their GameObject because Unity's Destroy is
    /// deferred to the end of the frame, so the components can still be reached. A failure on one
    /// object is logged and the loop goes on with the next.
    /// </summary>
    public void ReleaseResources()
    {
        try
        {
            timer.text = Localization.StringTable.caw();
            NumFEM.text = Localization.StringTable.cax();

            // 销毁本次生成的对象及其 Mesh/材料
            if (spawnedObjects != null && spawnedObjects.Count > 0)
            {
                for (int i = spawnedObjects.Count - 1; i >= 0; i--)
                {
                    var go = spawnedObjects[i];
                    // Unity's bool test also skips entries whose object was already destroyed, not
                    // only real nulls.
                    if (!go) continue;
                    try
                    {
                        // 1) 释放网格
                        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                        {
                            if (!mf) continue;
                            // 访问 mesh 会返回实例图副本
                            var mesh = mf.mesh;
                            if (mesh != null) Destroy(mesh);
                        }
                        // 2) 释放材质
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        {
                            if (!r) continue;
                            // Reading Renderer.material gives a per-renderer instance, so
                            // destroying it leaves shared material assets alone.
                            var mat = r.material;
                            if (mat != null) Destroy(mat);
                        }
                        // 3) 销毁对象本体
                        Destroy(go);
                    }
                    catch (Exception e) { Debug.LogWarning(Localization.StringTable.cay() + go.name + Localization.StringTable.caz() + e.Message); }
                }
                // Only a non-empty list is cleared; a null or empty list is left as it is.
                spawnedObjects.Clear();
            }

            // 若曾创建过共享材料，这里顺便释放（网格对象击材料主要由 Destroy 完成）
            if (cachedMaterial != null)
            {
                Destroy(cachedMaterial);
                // Nulling the field lets a second call skip it instead of destroying the same
                // material again.
                cachedMaterial = null;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning(Localization.StringTable.cba() + e.Message);
        }

        // 触发垃圾回收，进一步释放无引用资源
        Resources.UnloadUnusedAssets();
        GC.Collect();
    }

    /// <summary>
    /// Only direct children are searched, not deeper ones, and the first match in sibling order
    /// wins. If none matches, the part's own name is tested against a different table entry. A null
    /// part, or no match, returns false and leaves the out value null.
    /// </summary>
    private bool TryGetMatchingName(GameObject part, out string slabInstanceName)
    {
        slabInstanceName = null;
        if (part == null) return false;
        foreach (Transform child in part.transform)
        {
            if (!child) continue;
            var name = child.name;
            if (!string.IsNullOrEmpty(name) && name.Contains(Localization.StringTable.cbb()))
            {
                slabInstanceName = name;
                return true;
            }
        }
        if (!string.IsNullOrEmpty(part.name) && part.name.Contains(Localization.StringTable.cbc()))
        {
            slabInstanceName = part.name;
            return true;
        }
        return false;
    }

    public enum Boundary : int
    {
        Free,
        SimplySupported,
        Clamped,
        /// <summary>
        /// Simply is an alias with the same value, 1, as SimplySupported, so the two compare equal.
        /// </summary>
        Simply = SimplySupported
    }

    public enum FreeEdgeScheme : int
    {
        CopyCenter,
        Mirror,
        ZeroOutside,
        SNAP
    }

    public enum SlabPickMode : int
    {
        LowestY_LargestArea,
        NameContains,
        GlobalLargestArea,
        ByPointInside
    }

    private class Pile
    {
        public Vector2 Origin;
        public float Width;
        public float Height;
        public float Thickness;
        public int Rows;
        public int Columns;
        public float Spacing;
        public float Offset;
    }

    private class LineLoad
    {
        public string SourceName;
        public Vector3 Position;
        public float Weight;
        public float Score;
        public float MinY;
        public float MaxY;
    }

    private struct Diag
    {
        public float D, sumB, sumR;
        public float sumBabs, sumRabs;
        public float minW, maxW;
        public int iters;
    }

    // The lambdas of the scene queries: pylons are the app's pylon roots (qa() + date), walls WallEditor's "WallConcrete…"
    // roots; their data children carry the same name followed by ';' fields.
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new DelegateCache();
        public static Func<float, bool> IsPositive;
        public static Func<Transform, bool> IsNamedLikeSecond;
        public static Func<Transform, GameObject> GetFirstGameObject;

        /// <summary>
        /// Zero is rejected; only strictly positive values pass.
        /// </summary>
        public bool IsPositiveValue(float v) => v > 0f;
        public bool IsNamedLikeFirstChild(Transform t) => t.name.StartsWith(Localization.StringTable.qa(), StringComparison.Ordinal) && !t.name.Contains(';');
        public GameObject GetFirstChildObject(Transform t) => t.gameObject;
        public bool IsNamedLikeSecondChild(Transform t) => t.name.StartsWith("WallConcrete", StringComparison.Ordinal) && !t.name.Contains(';');
        public GameObject GetSecondChildObject(Transform t) => t.gameObject;
    }

    // Takes only the lowest layer of pylons: those within slabPickYTolerance of the lowest.
    private sealed class HeightProbe
    {
        public PileRaftSolver Owner;
        public float Threshold;
        public float ReadHeight(GameObject go) => go.transform.position.y;
        /// <summary>
        /// Threshold must already hold the lowest height, and Owner must be set. The test is
        /// inclusive: with Threshold 2.0 and a tolerance of 0.1, y = 2.1 is kept and y = 2.15 is
        /// dropped.
        /// </summary>
        public bool IsBelowThreshold(GameObject go) => go.transform.position.y <= Threshold + Owner.slabPickYTolerance;
    }
}

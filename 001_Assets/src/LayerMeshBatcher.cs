using System.Collections.Generic;
using UnityEngine;

// Merges many small parts (bars, boxes) into one mesh, each vertex coloured with its part's material colour, as one
// child of the parent; the parts are destroyed. Missing from the first commit; written from its callers (the inline
// pattern in Scripts/FemMeshController.WallCages.cs RebuildRebarMeshes does the same).
public class LayerMeshBatcher : MonoBehaviour
{
    public Material material;

    /// <summary>
    /// Every part is baked relative to origin, and the merged object is then placed at origin, so
    /// world positions are kept.
    /// </summary>
    public GameObject CreateCombinedLayer(List<GameObject> parts, Vector3 origin, GameObject parent)
    {
        var combine = new List<CombineInstance>();
        Material first = null;
        foreach (GameObject part in parts)
        {
            MeshFilter filter = part ? part.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) continue;
            Renderer r = part.GetComponent<Renderer>();
            // Reading .mesh gives this part its own mesh instance, so the vertex colours below are
            // not written into a shared asset.
            Mesh mesh = filter.mesh;
            var colors = new Color[mesh.vertices.Length];
            // Parts with no renderer or no material are coloured white.
            for (int i = 0; i < colors.Length; i++) colors[i] = r != null && r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;
            mesh.colors = colors;
            if (first == null && r != null) first = r.sharedMaterial;
            // Brings the part's vertices into world space and then shifts them by -origin.
            combine.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(-origin, Quaternion.identity, Vector3.one) * part.transform.localToWorldMatrix });
        }
        var merged = new GameObject("Combined");
        var mf = merged.AddComponent<MeshFilter>();
        // 32-bit indices let the merged mesh pass 65535 vertices.
        mf.mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mf.mesh.CombineMeshes(combine.ToArray(), true, true);
        // The material field takes precedence; otherwise the first part's material is used.
        merged.AddComponent<MeshRenderer>().sharedMaterial = material ?? first;
        merged.transform.position = origin;
        // worldPositionStays = true keeps the origin placement under any parent transform.
        if (parent) merged.transform.SetParent(parent.transform, true);
        foreach (GameObject part in parts)
            if (part) Destroy(part);
        return merged;
    }
}

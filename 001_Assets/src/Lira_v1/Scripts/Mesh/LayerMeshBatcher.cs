// Combines a layer's box objects into one mesh object under a parent (the first commit lost this script).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class LayerMeshBatcher : MonoBehaviour
{
    public GameObject CreateCombinedLayer(List<GameObject> boxes, Vector3 offset, GameObject parent)
    {
        var parts = boxes.Where(b => b != null && b.GetComponent<MeshFilter>() != null && b.GetComponent<MeshFilter>().sharedMesh != null).ToList();
        if (parts.Count == 0) return null;
        var combine = parts.Select(b => new CombineInstance { mesh = b.GetComponent<MeshFilter>().sharedMesh, transform = parent.transform.worldToLocalMatrix * b.transform.localToWorldMatrix }).ToArray();
        var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.CombineMeshes(combine, true, true, false);
        var result = new GameObject("ReinforcementLayerCombined");
        result.transform.SetParent(parent.transform, false);
        result.transform.localPosition = offset;
        result.AddComponent<MeshFilter>().sharedMesh = mesh;
        result.AddComponent<MeshRenderer>().sharedMaterial = parts[0].GetComponent<MeshRenderer>()?.sharedMaterial;
        foreach (GameObject b in parts) Destroy(b);
        return result;
    }
}

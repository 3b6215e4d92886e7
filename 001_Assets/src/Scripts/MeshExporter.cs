using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// The FBX export ModelExporter calls (lost from the first commit): the object's meshes, in world space, as an ASCII FBX
// file (one Geometry per mesh: vertexes and triangles).
public static class MeshExporter
{
    public static bool dms(GameObject go, string path, bool copyMaterials, bool copyTextures)
    {
        var sb = new StringBuilder("; FBX 7.4.0 project file\nFBXHeaderExtension:  {\n\tFBXVersion: 7400\n}\nObjects:  {\n");
        int id = 1;
        foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>())
        {
            if (f.sharedMesh == null) continue;
            // TransformPoint bakes position, rotation and scale into the written coordinates,
            // giving world space.
            var v = f.sharedMesh.vertices.Select(p => f.transform.TransformPoint(p)).SelectMany(p => new[] { p.x, p.y, p.z });
            int[] t = f.sharedMesh.triangles;
            // FBX closes each polygon by writing its last index as -k-1, so every third triangle
            // index is flipped: triangle 0,1,2 is written 0,1,-3.
            var idx = t.Select((k, i) => i % 3 == 2 ? -k - 1 : k);
            sb.Append("\tGeometry: ").Append(id++).Append(", \"Geometry::").Append(f.gameObject.name).Append("\", \"Mesh\" {\n");
            sb.Append("\t\tVertices: *").Append(f.sharedMesh.vertexCount * 3).Append(" {\n\t\t\ta: ")
              .Append(string.Join(",", v.Select(x => x.ToString(CultureInfo.InvariantCulture)))).Append("\n\t\t}\n");
            sb.Append("\t\tPolygonVertexIndex: *").Append(t.Length).Append(" {\n\t\t\ta: ").Append(string.Join(",", idx)).Append("\n\t\t}\n\t}\n");
        }
        sb.Append("}\n");
        File.WriteAllText(path, sb.ToString());
        // Always true; a failed write throws from File.WriteAllText instead.
        return true;
    }
}

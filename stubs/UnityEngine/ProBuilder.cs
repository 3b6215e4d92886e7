// Stand-in for Unity's ProBuilder package (not Unity's code): the one call the scripts make, extruding a polygon into
// a closed prism with outward faces, put into the object's MeshFilter.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.ProBuilder
{
    /// <summary>
    /// Holds no vertices, faces or other shape data here, unlike ProBuilder's class; the built
    /// shape lives only in the MeshFilter's shared mesh.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
    public class ProBuilderMesh : MonoBehaviour { }

    public sealed class ActionResult { }
}

namespace UnityEngine.ProBuilder.MeshOperations
{
    public static class AppendElements
    {
        // The polygon (ordered, possibly concave) and its copy moved by extrude along up, joined by side quads.
        public static ActionResult CreateShapeFromPolygon(ProBuilderMesh mesh, IList<Vector3> points, float extrude, bool flipNormals)
        {
            var m = new Mesh();
            int n = points.Count;
            float area = 0f;
            for (int i = 0; i < n; i++)
                area += points[i].x * points[(i + 1) % n].z - points[(i + 1) % n].x * points[i].z;
            // Fewer than three points, or a polygon with no area in XZ, leaves an empty mesh and
            // still returns an ActionResult, which here carries no status or notification, unlike
            // ProBuilder's.
            if (n >= 3 && Mathf.Abs(area) > 1e-6f)
            {
                var v = new List<Vector3>();
                var t = new List<int>();
                void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
                {
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) (b, c) = (c, b);
                    t.AddRange(new[] { v.Count, v.Count + 1, v.Count + 2 });
                    v.AddRange(new[] { a, b, c });
                }
                Vector3 up = Vector3.up * extrude, outUp = extrude > 0f ? Vector3.up : Vector3.down;
                foreach (int[] tri in Ears(points, area > 0f))
                {
                    Face(points[tri[0]], points[tri[1]], points[tri[2]], -outUp);
                    Face(points[tri[0]] + up, points[tri[1]] + up, points[tri[2]] + up, outUp);
                }
                for (int i = 0; i < n; i++)
                {
                    Vector3 a = points[i], b = points[(i + 1) % n], d = b - a;
                    Vector3 outward = new Vector3(d.z, 0f, -d.x) * (area > 0f ? 1f : -1f);
                    Face(a, b, b + up, outward);
                    Face(a, b + up, a + up, outward);
                }
                if (flipNormals)
                    for (int i = 0; i < t.Count; i += 3) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
                m.vertices = v.ToArray();
                m.triangles = t.ToArray();
                m.RecalculateNormals();
            }
            mesh.GetComponent<MeshFilter>().sharedMesh = m;
            return new ActionResult();
        }

        // Ear clipping in the XZ plane; ccw: the polygon's turn (x to z).
        static IEnumerable<int[]> Ears(IList<Vector3> p, bool ccw)
        {
            var idx = Enumerable.Range(0, p.Count).ToList();
            float Cross(int a, int b, int c) => ((p[b].x - p[a].x) * (p[c].z - p[a].z) - (p[b].z - p[a].z) * (p[c].x - p[a].x)) * (ccw ? 1f : -1f);
            while (idx.Count > 3)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count && !cut; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(a, b, c) <= 0f) continue;
                    if (idx.Any(k => k != a && k != b && k != c && Cross(a, b, k) >= 0f && Cross(b, c, k) >= 0f && Cross(c, a, k) >= 0f)) continue;
                    yield return new[] { a, b, c };
                    idx.RemoveAt(i);
                    cut = true;
                }
                if (!cut) break;
            }
            if (idx.Count == 3) yield return idx.ToArray();
        }
    }
}

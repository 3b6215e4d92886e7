// Stand-in for the Unity engine (not Unity's code): meshes, renderers and materials as data (nothing is drawn),
// primitives with Unity's vertex layout, colliders that answer rays against their real geometry, Resources.LoadAll
// from 001_Assets/Resources/ (copied beside the program).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) / 2f;
            center = min + extents;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public struct Matrix4x4
    {
        internal Vector3 position, scale;
        internal Quaternion rotation;
        public Vector3 MultiplyPoint3x4(Vector3 p) => position + rotation * Vector3.Scale(scale, p);
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds.SetMinMax(lo, hi);
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            var c = new List<Color>();
            foreach (CombineInstance ci in combine)
            {
                int offset = v.Count;
                v.AddRange(ci.mesh.verts.Select(ci.transform.MultiplyPoint3x4));
                t.AddRange(ci.mesh.triangles.Select(i => i + offset));
                c.AddRange(ci.mesh.colors.Length == ci.mesh.verts.Length ? ci.mesh.colors : Enumerable.Repeat(Color.white, ci.mesh.verts.Length));
            }
            vertices = v.ToArray();
            triangles = t.ToArray();
            colors = c.ToArray();
        }

        internal Mesh Copy()
        {
            var m = (Mesh)MemberwiseClone();
            m.verts = (Vector3[])verts.Clone();
            m.triangles = (int[])triangles.Clone();
            m.colors = (Color[])colors.Clone();
            return m;
        }

        // Unity's primitives: a cube of 24 vertices (4 a face), a 10 x 10 plane of 11 x 11 vertices.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            if (type == PrimitiveType.Plane)
            {
                for (int i = 0; i <= 10; i++)
                    for (int j = 0; j <= 10; j++)
                        v.Add(new Vector3(5f - j, 0f, 5f - i));
                for (int i = 0; i < 10; i++)
                    for (int j = 0; j < 10; j++)
                    {
                        int a = i * 11 + j;
                        t.AddRange(new[] { a, a + 11, a + 1, a + 1, a + 11, a + 12 });
                    }
            }
            else
            {
                Vector3[] n = { new Vector3(0, 0, 1), new Vector3(0, 0, -1), new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(-1, 0, 0) };
                foreach (Vector3 f in n)
                {
                    Vector3 u = Math.Abs(f.y) > 0 ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
                    Vector3 w = Vector3.Cross(f, u);
                    int a = v.Count;
                    foreach (var (su, sw) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                        v.Add((f + u * su + w * sw) * 0.5f);
                    t.AddRange(new[] { a, a + 1, a + 2, a, a + 2, a + 3 });
                }
            }
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool own;
        // Unity's mesh: the first read makes the object its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!own && sharedMesh != null) sharedMesh = sharedMesh.Copy();
                own = true;
                return sharedMesh;
            }
            set { sharedMesh = value; own = true; }
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1);
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public int sortingOrder;

        // The world box of the object's mesh.
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                var pts = (m?.vertices ?? new Vector3[0]).Select(p => transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, p)).ToList();
                if (pts.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds();
                b.SetMinMax(new Vector3(pts.Min(p => p.x), pts.Min(p => p.y), pts.Min(p => p.z)), new Vector3(pts.Max(p => p.x), pts.Max(p => p.y), pts.Max(p => p.z)));
                return b;
            }
        }
        bool own;
        // Unity's material: the first read makes the renderer its own copy.
        public Material material
        {
            get
            {
                if (!own) sharedMaterial = sharedMaterial == null ? new Material((Shader)null) : new Material(sharedMaterial);
                own = true;
                return sharedMaterial;
            }
            set { sharedMaterial = value; own = false; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual IEnumerable<(Vector3, Vector3, Vector3)> WorldTriangles() => Enumerable.Empty<(Vector3, Vector3, Vector3)>();

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            float best = maxDistance;
            bool hit = false;
            foreach (var (a, b, c) in WorldTriangles())
            {
                // Möller–Trumbore, both faces
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float d = Vector3.Dot(e2, q) / det;
                if (d < 0f || d > best) continue;
                best = d;
                hit = true;
                hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, collider = this };
            }
            return hit;
        }

        internal IEnumerable<(Vector3, Vector3, Vector3)> Transformed(Mesh m)
        {
            if (m == null) yield break;
            Vector3[] v = m.vertices.Select(p => transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, p)).ToArray();
            int[] t = m.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3) yield return (v[t[i]], v[t[i + 1]], v[t[i + 2]]);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override IEnumerable<(Vector3, Vector3, Vector3)> WorldTriangles() => Transformed(sharedMesh);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override IEnumerable<(Vector3, Vector3, Vector3)> WorldTriangles()
        {
            Mesh box = Mesh.Primitive(PrimitiveType.Cube);
            box.vertices = box.vertices.Select(p => center + Vector3.Scale(size, p)).ToArray();
            return Transformed(box);
        }
    }

    public static class Resources
    {
        // Each file of the folder (by name) is a material, its text the colour "r g b a".
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (typeof(T) != typeof(Material) || !Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            {
                float[] c = File.ReadAllText(f).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return (T)(Object)new Material((Shader)null) { name = Path.GetFileNameWithoutExtension(f), color = new Color(c[0], c[1], c[2], c[3]) };
            }).ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

// Stand-in for the Unity engine (not Unity's code): meshes, materials, shaders and renderers as data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        // Setting the vertices recalculates the bounds, as Unity does.
        public Vector3[] vertices { get => verts; set { verts = value; RecalculateBounds(); } }
        public int[] triangles = new int[0];
        public Color[] colors = new Color[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public Mesh() { }
        internal Mesh(Mesh source)
        {
            name = source.name;
            vertices = (Vector3[])source.vertices.Clone();
            triangles = (int[])source.triangles.Clone();
            colors = (Color[])source.colors.Clone();
            indexFormat = source.indexFormat;
            bounds = source.bounds;
        }

        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var cols = new List<Color>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int start = verts.Count;
                verts.AddRange(useMatrices ? ci.mesh.vertices.Select(ci.transform.MultiplyPoint3x4) : ci.mesh.vertices);
                tris.AddRange(ci.mesh.triangles.Select(t => t + start));
                cols.AddRange(ci.mesh.colors.Length == ci.mesh.vertexCount ? ci.mesh.colors : Enumerable.Repeat(Color.white, ci.mesh.vertexCount));
            }
            vertices = verts.ToArray();
            triangles = tris.ToArray();
            colors = cols.ToArray();
            RecalculateBounds();
        }

        // Unit primitives centred on the origin: a cube, a cylinder of diameter 1 and height 2 (as Unity's).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Cylinder)
            {
                const int n = 12;
                var v = new List<Vector3>();
                var t = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    float a = 2f * Mathf.PI * i / n;
                    v.Add(new Vector3(0.5f * Mathf.Cos(a), -1f, 0.5f * Mathf.Sin(a)));
                    v.Add(new Vector3(0.5f * Mathf.Cos(a), 1f, 0.5f * Mathf.Sin(a)));
                    int j = (i + 1) % n;
                    t.AddRange(new[] { 2 * i, 2 * i + 1, 2 * j, 2 * j, 2 * i + 1, 2 * j + 1 });
                }
                m.vertices = v.ToArray();
                m.triangles = t.ToArray();
            }
            else
            {
                m.vertices = new[] { new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f),
                    new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f) };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            }
            m.RecalculateBounds();
            return m;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // Unity hands out the filter's own copy of a shared mesh on first access.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !owned) { sharedMesh = new Mesh(sharedMesh); owned = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; owned = true; }
        }
        bool owned;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        bool owned;
        public Material material
        {
            get
            {
                if (sharedMaterial != null && !owned) { sharedMaterial = new Material(sharedMaterial); owned = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; owned = true; }
        }

        // The world box of the object's mesh.
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null || m.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 w = transform.localToWorldMatrix;
                var b = new Bounds(w.MultiplyPoint3x4(m.vertices[0]), Vector3.zero);
                foreach (Vector3 v in m.vertices) b.Encapsulate(w.MultiplyPoint3x4(v));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public static class Resources
    {
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }
}

// Stand-in for Unity's meshes and renderers (not Unity's code): meshes hold their data, renderers their material and
// the world bounds of their mesh, line renderers their points, text meshes their text. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct Matrix4x4
    {
        float[] m; // row-major

        public float this[int row, int column] => m == null ? (row == column ? 1f : 0f) : m[row * 4 + column];

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 x = rotation * new Vector3(scale.x, 0, 0), y = rotation * new Vector3(0, scale.y, 0), z = rotation * new Vector3(0, 0, scale.z);
            return new Matrix4x4 { m = new[] { x.x, y.x, z.x, position.x, x.y, y.y, z.y, position.y, x.z, y.z, z.z, position.z, 0, 0, 0, 1 } };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4 { m = r };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size / 2f; max = center + size / 2f; }
        public Vector3 center => (min + max) / 2f;
        public Vector3 size => max - min;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class Mesh : Object
    {
        Vector3[] v = new Vector3[0];
        int[] t = new int[0];
        Color[] c = new Color[0];

        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])t.Clone(); set => t = (int[])value.Clone(); }
        public Color[] colors { get => (Color[])c.Clone(); set => c = (Color[])value.Clone(); }
        public int vertexCount => v.Length;

        // Joins the meshes into this one, each moved by its matrix; colours are kept when every mesh has them.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            List<Vector3> vs = new List<Vector3>();
            List<int> ts = new List<int>();
            List<Color> cs = new List<Color>();
            bool colored = true;
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                ts.AddRange(ci.mesh.t.Select(i => i + vs.Count));
                vs.AddRange(useMatrices ? ci.mesh.v.Select(p => ci.transform.MultiplyPoint3x4(p)) : ci.mesh.v);
                colored &= ci.mesh.c.Length == ci.mesh.v.Length;
                cs.AddRange(ci.mesh.c);
            }
            v = vs.ToArray();
            t = ts.ToArray();
            c = colored ? cs.ToArray() : new Color[0];
        }

        // Unity's cube: 24 vertexes, 4 a face (the first 8 hold every corner).
        internal static Mesh Cube()
        {
            float h = 0.5f;
            Vector3[] vs =
            {
                new Vector3(h, -h, h), new Vector3(-h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h),
                new Vector3(h, h, -h), new Vector3(-h, h, -h), new Vector3(h, -h, -h), new Vector3(-h, -h, -h),
                new Vector3(h, h, h), new Vector3(-h, h, h), new Vector3(h, h, -h), new Vector3(-h, h, -h),
                new Vector3(h, -h, -h), new Vector3(h, -h, h), new Vector3(-h, -h, h), new Vector3(-h, -h, -h),
                new Vector3(-h, -h, h), new Vector3(-h, h, h), new Vector3(-h, h, -h), new Vector3(-h, -h, -h),
                new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(h, h, h), new Vector3(h, -h, h),
            };
            int[] ts = { 0, 2, 3, 0, 3, 1, 8, 4, 5, 8, 5, 9, 10, 6, 7, 10, 7, 11, 12, 13, 14, 12, 14, 15, 16, 17, 18, 16, 18, 19, 20, 21, 22, 20, 22, 23 };
            return new Mesh { v = vs, t = ts };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => property == "_Color";
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material material
        {
            get => sharedMaterial ?? (sharedMaterial = new Material(Shader.Find("Standard")));
            set => sharedMaterial = value;
        }

        // The world box of the object's mesh.
        public Bounds bounds
        {
            get
            {
                Vector3[] vs = gameObject.GetComponent<MeshFilter>()?.sharedMesh?.vertices ?? new Vector3[0];
                if (vs.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3[] w = vs.Select(p => m.MultiplyPoint3x4(p)).ToArray();
                return new Bounds { min = new Vector3(w.Min(p => p.x), w.Min(p => p.y), w.Min(p => p.z)), max = new Vector3(w.Max(p => p.x), w.Max(p => p.y), w.Max(p => p.z)) };
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public float startWidth, endWidth;
        public bool useWorldSpace = true;
        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) => System.Array.Copy(positions, points, Mathf.Min(positions.Length, points.Length));
    }

    public class TextMesh : Component
    {
        public string text = "";
        public int fontSize;
        public TextAnchor anchor;
        public Color color = Color.white;
    }

    public class Collider : Component { }
    public class BoxCollider : Collider { }
}

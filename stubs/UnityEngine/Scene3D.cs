// Stand-in for the Unity engine (not Unity's code): meshes, renderers and materials as data (nothing is drawn),
// bounds, rays and planes, colliders with Physics.Raycast against their real geometry, and the camera's projection.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));

        // Slab test: the distance along the ray to the box, if it is hit.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ray.direction[i]) < 1e-12f)
                {
                    if (ray.origin[i] < min[i] || ray.origin[i] > max[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min[i] - ray.origin[i]) / ray.direction[i], t2 = (max[i] - ray.origin[i]) / ray.direction[i];
                tmin = Mathf.Max(tmin, Mathf.Min(t1, t2));
                tmax = Mathf.Min(tmax, Mathf.Max(t1, t2));
            }
            distance = Mathf.Max(tmin, 0f);
            return tmax >= Mathf.Max(tmin, 0f);
        }
        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Ray
    {
        public Vector3 origin;
        Vector3 dir;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + dir * distance;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public Plane(Vector3 a, Vector3 b, Vector3 c) : this(Vector3.Cross(b - a, c - a), a) { }
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
        public Vector3 ClosestPointOnPlane(Vector3 p) => p - normal * GetDistanceToPoint(p);
        public bool GetSide(Vector3 p) => GetDistanceToPoint(p) > 0f;
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal), ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Abs(vdot) < 1e-12f) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        // Unity's layers, then the project's (its settings, lost): 8 buildings, 9 not selectable, 10 and 15 polygon points,
        // 11 drawn slabs (SurfaceCutter), 14 pylons and walls.
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Building", "IgnoreSelection", "PolygonPoint", "PlaneMap", "", "", "Pylons", "TempPolygonPoint" };
        // The project's other user layers (its tag manager is lost): "20sloi" is layer 20; others the scripts name take
        // the next free slots, in the order first named.
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            if (name.EndsWith("sloi") && int.TryParse(name.Substring(0, name.Length - 4), out int n) && n >= 8 && n < 32) return n;
            if (!names.Contains(name) && names.Count < 20) names.Add(name);
            return names.IndexOf(name);
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Vector2 textureCoord;
        public int triangleIndex;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.GetComponent<Rigidbody>() : null;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && c.Raycast(ray, out RaycastHit h, maxDistance))
                    hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask);

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        /// <summary>
        /// The QueryTriggerInteraction argument is ignored here, so trigger colliders are hit even
        /// when Ignore is passed; Unity's Ignore leaves triggers out of the query.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) => Raycast(ray, out hit, maxDistance, layerMask);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Raycast(ray, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 velocity;
        public float mass = 1f;
        /// <summary>
        /// Force is applied here at once as force / mass and Acceleration as a plain velocity
        /// change, whereas Unity spreads both over the physics step; nothing is simulated
        /// afterwards, so velocity only changes through this call or direct assignment.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode == ForceMode.Impulse || mode == ForceMode.Force ? force / mass : force;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    // Immediate-mode drawing: nothing is drawn here.
    public static class GL
    {
        public const int LINES = 1;
        public static bool wireframe;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which renders the mesh once for each matrix.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) { }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // The hit in world space against the collider's geometry in its local space.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            if (!LocalRaycast(new Ray(o, d), ref hit)) return false;
            Vector3 p = transform.TransformPoint(hit.point);
            float distance = Vector3.Dot(p - ray.origin, ray.direction);
            if (distance < 0f || distance > maxDistance) return false;
            hit.point = p;
            hit.normal = transform.TransformDirection(hit.normal).normalized;
            hit.distance = distance;
            hit.collider = this;
            return true;
        }

        internal virtual bool LocalRaycast(Ray ray, ref RaycastHit hit) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override void Wake()
        {
            base.Wake();
            MeshFilter f = GetComponent<MeshFilter>();
            if (f && f.sharedMesh && size == Vector3.one && center == Vector3.zero) { Bounds b = f.sharedMesh.bounds; center = b.center; size = b.size; }
        }
        public override Bounds bounds => Renderer.WorldBounds(new Bounds(center, size), transform);
        public override Vector3 ClosestPoint(Vector3 position) =>
            transform.TransformPoint(new Bounds(center, size).ClosestPoint(transform.InverseTransformPoint(position)));
        internal override bool LocalRaycast(Ray ray, ref RaycastHit hit)
        {
            var box = new Bounds(center, size);
            if (box.Contains(ray.origin)) return false;
            if (!box.IntersectRay(ray, out float t)) return false;
            hit.point = ray.GetPoint(t);
            Vector3 q = hit.point - center;
            int axis = 0;
            for (int i = 1; i < 3; i++)
                if (Mathf.Abs(q[i]) / Mathf.Max(size[i], 1e-6f) > Mathf.Abs(q[axis]) / Mathf.Max(size[axis], 1e-6f)) axis = i;
            Vector3 n = Vector3.zero;
            n[axis] = Mathf.Sign(q[axis]);
            hit.normal = n;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => Renderer.WorldBounds(new Bounds(center, Vector3.one * radius * 2f), transform);
        internal override bool LocalRaycast(Ray ray, ref RaycastHit hit)
        {
            Vector3 m = ray.origin - center;
            float b = Vector3.Dot(m, ray.direction), c = m.sqrMagnitude - radius * radius, disc = b * b - c;
            if (disc < 0f || c < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) t = -b + Mathf.Sqrt(disc);
            if (t < 0f) return false;
            hit.point = ray.GetPoint(t);
            hit.normal = (hit.point - center).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override void Wake()
        {
            base.Wake();
            if (!sharedMesh) sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
        }
        public override Bounds bounds => sharedMesh ? Renderer.WorldBounds(sharedMesh.bounds, transform) : base.bounds;

        // Moller-Trumbore against every triangle, both faces.
        internal override bool LocalRaycast(Ray ray, ref RaycastHit hit)
        {
            // The convex flag is ignored and back faces count as hits, unlike Unity, whose
            // raycasts against a mesh collider skip back faces by default.
            if (!sharedMesh) return false;
            Vector3[] v = sharedMesh.vertices;
            int[] t = sharedMesh.triangles;
            Vector2[] uv = sharedMesh.uv;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float dist = Vector3.Dot(e2, q) / det;
                if (dist < 0f || dist >= best) continue;
                best = dist;
                hit.point = ray.GetPoint(dist);
                hit.normal = Vector3.Cross(e1, e2).normalized;
                hit.triangleIndex = i / 3;
                if (uv.Length == v.Length)
                    hit.textureCoord = uv[t[i]] * (1f - u - w) + uv[t[i + 1]] * u + uv[t[i + 2]] * w;
            }
            return best < float.PositiveInfinity;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader under the name asked, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    // Colour, texture and shader properties kept as data.
    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1);
        public int renderQueue = 2000;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        // A material asset as a scene holds it: the default shader.
        internal Material() : this(Shader.Find("Standard")) { }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string n, Color c) => properties[n] = c;
        public Color GetColor(string n) => properties.TryGetValue(n, out object v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => properties[n] = f;
        /// <summary>
        /// Renders nothing and reports success for any pass, unlike Unity, which binds the pass for
        /// GL drawing.
        /// </summary>
        public bool SetPass(int pass) => true;
        public float GetFloat(string n) => properties.TryGetValue(n, out object v) ? (float)v : 0f;
        public void SetInt(string n, int i) => properties[n] = (float)i;
        public void SetTexture(string n, Texture t) { properties[n] = t; if (n == "_MainTex") mainTexture = t; }
        /// <summary>
        /// Answers from the names set so far, plus _Color, not from the shader's properties as
        /// Unity does; keywords passed to EnableKeyword count as properties here too.
        /// </summary>
        public bool HasProperty(string n) => properties.ContainsKey(n) || n == "_Color";
        public void EnableKeyword(string k) => properties[k] = true;
        public void DisableKeyword(string k) => properties.Remove(k);
        public void SetOverrideTag(string tag, string value) => properties["tag:" + tag] = value;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }

    public class Mesh : Object
    {
        Vector3[] vertices_ = new Vector3[0];
        int[] triangles_ = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public IndexFormat indexFormat;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])vertices_.Clone(); set { vertices_ = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])triangles_.Clone(); set => triangles_ = (int[])value.Clone(); }
        public int vertexCount => vertices_.Length;

        public void Clear()
        {
            vertices_ = new Vector3[0];
            triangles_ = new int[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            bounds = default;
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        List<int[]> subs; // the triangles of each submesh once there are several; the triangles are all of them
        public int subMeshCount
        {
            get => subs?.Count ?? 1;
            set { subs = Enumerable.Range(0, value).Select(i => i < subMeshCount ? GetTriangles(i) : new int[0]).ToList(); triangles_ = subs.SelectMany(x => x).ToArray(); }
        }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            if (subs == null) { triangles = t; return; }
            subs[submesh] = (int[])t.Clone();
            triangles_ = subs.SelectMany(x => x).ToArray();
        }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored, so every channel overwrites uv, unlike Unity, which keeps a
        /// separate coordinate set per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public int[] GetTriangles(int submesh) => subs == null ? triangles : (int[])subs[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(GetTriangles(submesh)); }
        /// <summary>
        /// Topology, calculateBounds and baseVertex are ignored: the indices are stored as
        /// triangles and GetTopology always answers Triangles, whereas Unity keeps lines, points or
        /// quads as given.
        /// </summary>
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(indices, submesh);

        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices_[0], Vector3.zero);
            foreach (Vector3 v in vertices_) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices_.Length];
            for (int i = 0; i + 2 < triangles_.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(vertices_[triangles_[i + 1]] - vertices_[triangles_[i]], vertices_[triangles_[i + 2]] - vertices_[triangles_[i]]);
                for (int k = 0; k < 3; k++) n[triangles_[i + k]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        internal Mesh Copy() => (Mesh)MemberwiseClone();
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData) => CombineMeshes(combine, mergeSubMeshes, useMatrices);
        /// <summary>
        /// mergeSubMeshes is ignored, so the result is always a single index list; source normals
        /// and UVs are not carried over. Normals are recomputed from the merged triangles, and
        /// colours are kept only when some vertex is not white. Unity copies normals and UVs, and
        /// can keep one submesh per instance.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            var c = new List<Color>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = v.Count;
                v.AddRange(ci.mesh.vertices_.Select(p => useMatrices ? ci.transform.MultiplyPoint3x4(p) : p));
                t.AddRange(ci.mesh.triangles_.Select(i => i + offset));
                c.AddRange(ci.mesh.colors.Length == ci.mesh.vertexCount ? ci.mesh.colors : Enumerable.Repeat(Color.white, ci.mesh.vertexCount));
            }
            vertices = v.ToArray();
            triangles = t.ToArray();
            colors = c.Any(x => x != Color.white) ? c.ToArray() : new Color[0];
            RecalculateNormals();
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
            var m = new Mesh { name = "Cube", vertices = vs, triangles = ts };
            m.RecalculateNormals();
            return m;
        }

        // The engine's built-in meshes (unit size, centred).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) }
                    : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) };
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            }
            else if (type == PrimitiveType.Cube)
                return Cube();
            else
            {
                // Sphere, and capsule/cylinder as a closed cylinder of height 2.
                const int seg = 16, rings = 8;
                var v = new List<Vector3>();
                var t = new List<int>();
                bool sphere = type == PrimitiveType.Sphere;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float phi = Mathf.PI * r / rings, th = 2f * Mathf.PI * s / seg;
                        v.Add(sphere ? new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th)) * 0.5f
                            : new Vector3(0.5f * Mathf.Cos(th) * (r == 0 || r == rings ? 0f : 1f), 1f - 2f * Mathf.Clamp01((r - 1f) / (rings - 2f)), 0.5f * Mathf.Sin(th) * (r == 0 || r == rings ? 0f : 1f)));
                    }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int a = r * (seg + 1) + s, b = a + seg + 1;
                        t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
                m.vertices = v.ToArray();
                m.triangles = t.ToArray();
            }
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        MeshFilter meshOwner;
        // Unity's mesh: the first read gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                else if (meshOwner != this) sharedMesh = sharedMesh.Copy();
                meshOwner = this;
                return sharedMesh;
            }
            set { sharedMesh = value; meshOwner = this; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        Material[] materials_ = { new Material((Shader)null) { name = "Default-Material" } };

        public Material sharedMaterial { get => materials_.FirstOrDefault(); set => materials_ = new[] { value }; }
        Renderer materialOwner;
        // Unity's material: the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (materialOwner != this && sharedMaterial != null) materials_ = new[] { new Material(sharedMaterial) }.Concat(materials_.Skip(1)).ToArray();
                materialOwner = this;
                return sharedMaterial;
            }
            set { sharedMaterial = value; materialOwner = null; }
        }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])value.Clone(); }
        /// <summary>
        /// Gives the shared array without per-renderer copies, unlike Unity, whose materials getter
        /// gives this renderer its own copy of each material.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock b) => block.CopyFrom(b);
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m ? WorldBounds(m.bounds, transform) : new Bounds(transform.position, Vector3.zero);
            }
        }

        // The world box around a local box carried by the transform.
        internal static Bounds WorldBounds(Bounds local, Transform t)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class TextMesh : Component
    {
        public string text = "";
        public int fontSize;
        public float characterSize = 1f;
        public FontStyle fontStyle;
        public TextAnchor anchor;
        public Color color = Color.white;
    }


    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2]; // a new line renderer has two points, as in Unity
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public LineAlignment alignment;
        public int numCornerVertices, numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, points, p.Length); }
        public int GetPositions(Vector3[] p) { Array.Copy(points, p, Math.Min(p.Length, points.Length)); return points.Length; }
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(p);
                return useWorldSpace ? b : WorldBounds(b, transform);
            }
        }
    }

    public enum LineAlignment { View, TransformZ }

    // Per-renderer colour overrides.
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color c) => colors[name] = c;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.white;
        internal void CopyFrom(MaterialPropertyBlock b) { colors.Clear(); foreach (var kv in b.colors) colors[kv.Key] = kv.Value; }
    }

    public struct Matrix4x4
    {
        float[] m; // row-major

        /// <summary>
        /// With no array set, this reads as the identity, so default(Matrix4x4) is the identity
        /// here; in Unity the default matrix is all zeros and identity is a separate value.
        /// </summary>
        public float this[int row, int column] => m == null ? (row == column ? 1f : 0f) : m[row * 4 + column];

        public static Matrix4x4 identity => default;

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

        // Inverse of a translation-rotation-scale matrix.
        internal Matrix4x4 InverseTRS()
        {
            float[] r = new float[16];
            r[15] = 1f;
            for (int k = 0; k < 3; k++)
            {
                Vector3 col = new Vector3(this[0, k], this[1, k], this[2, k]);
                Vector3 row = col / Mathf.Max(1e-12f, col.sqrMagnitude);
                r[k * 4] = row.x; r[k * 4 + 1] = row.y; r[k * 4 + 2] = row.z;
                r[k * 4 + 3] = -(row.x * this[0, 3] + row.y * this[1, 3] + row.z * this[2, 3]);
            }
            return new Matrix4x4 { m = r };
        }
    }

    // Nothing is drawn here, so a screenshot is an empty file under the name asked.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllBytes(filename, new byte[0]);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable fields here, unlike Unity's read-only values taken from the actual
        /// display or window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class RectTransformUtility
    {
        // A screen-space overlay canvas: screen pixels are the canvas's world space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        /// <summary>
        /// Only the rect's position is applied, not its rotation or scale, and the camera is
        /// ignored; Unity accounts for the full transform and the camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3 p = rect.position;
            return screenPoint.x >= p.x + rect.rect.xMin && screenPoint.x <= p.x + rect.rect.xMin + rect.rect.width
                && screenPoint.y >= p.y + rect.rect.yMin && screenPoint.y <= p.y + rect.rect.yMax;
        }
    }

    // Projection math of a camera: perspective (vertical field of view) or orthographic (half height).
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic;
        public Color backgroundColor = Color.black;
        public int cullingMask = -1;
        // The part of the screen the camera draws to (normalized), as Unity's viewport rect.
        public Rect rect = new Rect(0, 0, 1, 1);
        public int pixelWidth => Mathf.RoundToInt(Screen.width * rect.width);
        public int pixelHeight => Mathf.RoundToInt(Screen.height * rect.height);
        float Left => Screen.width * rect.x;
        float Bottom => Screen.height * rect.y;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>
        /// Falls back to any enabled camera when none is tagged MainCamera, unlike Unity, which
        /// then returns null.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"))
            ?? Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);

        Vector2 HalfSize(float depth) => orthographic ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depth * aspect, Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depth);

        public Ray ScreenPointToRay(Vector3 screen)
        {
            float nx = (screen.x - Left) / pixelWidth * 2f - 1f, ny = (screen.y - Bottom) / pixelHeight * 2f - 1f;
            Vector2 h = HalfSize(1f);
            if (orthographic)
                return new Ray(transform.position + transform.right * (nx * h.x) + transform.up * (ny * h.y) + transform.forward * nearClipPlane, transform.forward);
            return new Ray(transform.position, transform.forward + transform.right * (nx * h.x) + transform.up * (ny * h.y));
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            Vector2 h = HalfSize(orthographic ? 1f : Mathf.Max(Mathf.Abs(l.z), 1e-6f));
            return new Vector3(Left + (l.x / h.x + 1f) * 0.5f * pixelWidth, Bottom + (l.y / h.y + 1f) * 0.5f * pixelHeight, l.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 screen) => new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            float nx = (screen.x - Left) / pixelWidth * 2f - 1f, ny = (screen.y - Bottom) / pixelHeight * 2f - 1f;
            Vector2 h = HalfSize(orthographic ? 1f : screen.z);
            return transform.position + transform.right * (nx * h.x) + transform.up * (ny * h.y) + transform.forward * screen.z;
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 s = WorldToScreenPoint(world);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string name) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}

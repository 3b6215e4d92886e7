// The CSG parts CsgMeshConverter uses (lost from the first commit): the vertex, the polygon (Polygon), the mesh helpers (VertexUtility)
// and the subtraction (MeshOperator), a BSP-tree CSG: each solid's polygons are clipped by the other's tree.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Builder.Csg
{
    /// <summary>
    /// Position and normal travel together; Lerp blends both linearly and does not renormalize the
    /// normal.
    /// </summary>
    public sealed class Vertex
    {
        public Vector3 position;
        public Vector3 normal;

        public Vertex(Vector3 position, Vector3 normal) { this.position = position; this.normal = normal; }

        public Vertex Lerp(Vertex b, float t) => new Vertex(Vector3.Lerp(position, b.position, t), Vector3.Lerp(normal, b.normal, t));
    }
}

// A convex polygon of the solid's surface: its vertexes, its plane and its material.
internal sealed class Polygon
{
    public List<Builder.Csg.Vertex> vertices;
    public Material material;
    public Vector3 normal;
    public float w;

    public Polygon(List<Builder.Csg.Vertex> verts, Material material)
    {
        vertices = verts;
        this.material = material;
        // The plane comes from the first three vertices, so a polygon needs at least three
        // vertices that are not collinear; Solid drops zero-area triangles so this normal is never
        // zero.
        normal = Vector3.Cross(verts[1].position - verts[0].position, verts[2].position - verts[0].position).normalized;
        w = Vector3.Dot(normal, verts[0].position);
    }

    public void Flip()
    {
        vertices.Reverse();
        // Split puts the same Vertex instances into both halves, so flipping builds new vertices
        // rather than negating shared normals in place.
        vertices = vertices.Select(v => new Builder.Csg.Vertex(v.position, -v.normal)).ToList();
        normal = -normal;
        w = -w;
    }
}

// Mesh <-> vertex lists.
internal static class VertexUtility
{
    public static Builder.Csg.Vertex[] GetVertices(Mesh mesh)
    {
        Vector3[] v = mesh.vertices, n = mesh.normals;
        return v.Select((p, i) => new Builder.Csg.Vertex(p, i < n.Length ? n[i] : Vector3.zero)).ToArray();
    }

    public static void SetVertices(Mesh mesh, List<Builder.Csg.Vertex> vertices)
    {
        mesh.vertices = vertices.Select(v => v.position).ToArray();
        mesh.normals = vertices.Select(v => v.normal).ToArray();
    }

    public static Builder.Csg.Vertex TransformVertex(Transform transform, Builder.Csg.Vertex v) =>
        new Builder.Csg.Vertex(transform.TransformPoint(v.position), transform.TransformDirection(v.normal).normalized);
}

internal static class MeshOperator
{
    /// <summary>
    /// Points within 1e-5 of a plane count as lying on it.
    /// </summary>
    const float Epsilon = 1e-5f;

    // a minus b, in world space.
    public static CsgMeshConverter Subtract(GameObject a, GameObject b)
    {
        // a − b is computed as the complement of (complement of a ∪ b); the steps are
        // order-sensitive.
        var na = new Node(Solid(a));
        var nb = new Node(Solid(b));
        na.Invert();
        na.ClipTo(nb);
        nb.ClipTo(na);
        nb.Invert();
        // Clipping the inverted b removes b's faces that are coplanar with a's, so they are not
        // kept twice.
        nb.ClipTo(na);
        nb.Invert();
        na.Build(nb.All());
        na.Invert();
        return new CsgMeshConverter(na.All());
    }

    static List<Polygon> Solid(GameObject go) =>
        new CsgMeshConverter(go).BuildTriangles().Where(p => Vector3.Cross(p.vertices[1].position - p.vertices[0].position, p.vertices[2].position - p.vertices[0].position).sqrMagnitude > 1e-12f).ToList();

    // Sorts the polygon to the lists by the side of the plane (n, w) it lies on, splitting those that span it.
    static void Split(Vector3 n, float w, Polygon p, List<Polygon> coFront, List<Polygon> coBack, List<Polygon> front, List<Polygon> back)
    {
        int all = 0;
        int[] types = new int[p.vertices.Count];
        for (int i = 0; i < types.Length; i++)
        {
            float t = Vector3.Dot(n, p.vertices[i].position) - w;
            // Bit flags: 0 on the plane, 1 front, 2 back; OR-ing them gives 3 only for a polygon
            // that spans the plane.
            types[i] = t < -Epsilon ? 2 : t > Epsilon ? 1 : 0;
            all |= types[i];
        }
        // A coplanar polygon goes to coFront when it faces the same way as the plane.
        if (all == 0) (Vector3.Dot(n, p.normal) > 0f ? coFront : coBack).Add(p);
        else if (all == 1) front.Add(p);
        else if (all == 2) back.Add(p);
        else
        {
            var f = new List<Builder.Csg.Vertex>();
            var b = new List<Builder.Csg.Vertex>();
            for (int i = 0; i < types.Length; i++)
            {
                int j = (i + 1) % types.Length;
                Builder.Csg.Vertex vi = p.vertices[i], vj = p.vertices[j];
                if (types[i] != 2) f.Add(vi);
                if (types[i] != 1) b.Add(vi);
                if ((types[i] | types[j]) == 3)
                {
                    // The denominator is nonzero because one endpoint is above +Epsilon and the
                    // other below −Epsilon.
                    Builder.Csg.Vertex v = vi.Lerp(vj, (w - Vector3.Dot(n, vi.position)) / Vector3.Dot(n, vj.position - vi.position));
                    f.Add(v);
                    b.Add(v);
                }
            }
            // A piece with fewer than three vertices is discarded.
            if (f.Count >= 3) front.Add(new Polygon(f, p.material));
            if (b.Count >= 3) back.Add(new Polygon(b, p.material));
        }
    }

    sealed class Node
    {
        bool hasPlane;
        Vector3 n;
        float w;
        Node front, back;
        List<Polygon> polygons = new List<Polygon>();

        public Node(List<Polygon> list) { Build(list); }

        public void Invert()
        {
            foreach (Polygon p in polygons) p.Flip();
            n = -n;
            w = -w;
            front?.Invert();
            back?.Invert();
            (front, back) = (back, front);
        }

        List<Polygon> Clip(List<Polygon> list)
        {
            // A leaf returns a copy, so the caller can change the result without touching the
            // input list.
            if (!hasPlane) return new List<Polygon>(list);
            var f = new List<Polygon>();
            var b = new List<Polygon>();
            foreach (Polygon p in list) Split(n, w, p, f, b, f, b);
            if (front != null) f = front.Clip(f);
            // Polygons behind a plane with no back child are inside the solid and are dropped.
            b = back != null ? back.Clip(b) : new List<Polygon>();
            f.AddRange(b);
            return f;
        }

        public void ClipTo(Node bsp)
        {
            polygons = bsp.Clip(polygons);
            front?.ClipTo(bsp);
            back?.ClipTo(bsp);
        }

        public List<Polygon> All()
        {
            var list = new List<Polygon>(polygons);
            if (front != null) list.AddRange(front.All());
            if (back != null) list.AddRange(back.All());
            return list;
        }

        public void Build(List<Polygon> list)
        {
            if (list.Count == 0) return;
            // The first polygon's plane becomes the node's plane; later Build calls on the node
            // keep it.
            if (!hasPlane) { hasPlane = true; n = list[0].normal; w = list[0].w; }
            var f = new List<Polygon>();
            var b = new List<Polygon>();
            // Coplanar polygons stay on this node whichever way they face.
            foreach (Polygon p in list) Split(n, w, p, polygons, polygons, f, b);
            if (f.Count > 0) { if (front == null) front = new Node(f); else front.Build(f); }
            if (b.Count > 0) { if (back == null) back = new Node(b); else back.Build(b); }
        }
    }
}

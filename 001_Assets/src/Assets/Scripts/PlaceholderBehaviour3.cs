/*
 * Converts between a Unity mesh and a flat list of polygons, each tagged with one material. The
 * mesh-side constructors copy transformed vertices and keep only triangle submeshes that have a
 * matching material, pairing materials[i] with subMeshIndices[i]. BuildTriangles then turns each
 * index triple into a three-vertex polygon. The polygon-side constructor fan-triangulates each
 * polygon, groups the triangles into submeshes by material, and duplicates vertices per triangle.
 * ToMesh, also reached through the Mesh property, writes the data into a new mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Vertex   = Builder.Csg.Vertex;

public class PlaceholderBehaviour3 : MonoBehaviour
{
}
internal sealed class CsgMeshConverter
{
    private List<Vertex> vertices;
    private List<Material> materials;
    private List<List<int>> subMeshIndices;

    /// <summary>
    /// Builds a new Mesh on every read, so each access allocates another mesh.
    /// </summary>
    public UnityEngine.Mesh Mesh => ToMesh(this);

    internal List<Polygon> BuildTriangles()
    {
        List<Polygon> list = new List<Polygon>();
        for (int i = 0; i < subMeshIndices.Count; i++)
        {
            List<int> list2 = subMeshIndices[i];
            for (int j = 0; j < list2.Count; j += 3)
            {
                List<Vertex> verts = new List<Vertex>
                {
                    vertices[list2[j]],
                    vertices[list2[j + 1]],
                    vertices[list2[j + 2]]
                };
                // Each triangle takes its submesh's material; for example, submeshes with 4 and 6
                // triangles yield 10 polygons, and the first 4 carry materials[0].
                list.Add(new Polygon(verts, materials[i]));
            }
        }
        return list;
    }

    public CsgMeshConverter(UnityEngine.Mesh mesh, Material[] materials, Transform transform)
    {
        TransformContext d = new TransformContext();
        d.transform = transform;

        // The GameObject constructor passes a null mesh here when the MeshFilter is missing.
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (d.transform == null) throw new ArgumentNullException(nameof(transform));

        vertices = VertexUtility.GetVertices(mesh).Select(d.TransformVertex).ToList();
        this.materials = new List<Material>();

        subMeshIndices = new List<List<int>>();
        int subMeshCount = mesh.subMeshCount;
        for (int i = 0; i < subMeshCount; i++)
            if (mesh.GetTopology(i) == MeshTopology.Triangles && i < materials.Length)
            {
                List<int> list = new List<int>();
                mesh.GetIndices(list, i);
                subMeshIndices.Add(list);
                this.materials.Add(materials[i]);
            }
    }

    /// <summary>
    /// Null-conditional access turns a missing MeshFilter or MeshRenderer into a null argument.
    /// </summary>
    public CsgMeshConverter(GameObject go) : this(go.GetComponent<MeshFilter>()?.sharedMesh, go.GetComponent<MeshRenderer>()?.sharedMaterials, go.GetComponent<Transform>())
    {
    }

    internal CsgMeshConverter(List<Polygon> polygons)
    {
        vertices = new List<Vertex>();
        Dictionary<Material, List<int>> dictionary = new Dictionary<Material, List<int>>();
        int num_inx = 0;
        for (int i = 0; i < polygons.Count; i++)
        {
            Polygon polygon = polygons[i];
            List<int> vert_inx;
            // A polygon with fewer than three vertices still creates an entry for its material,
            // which can leave an empty submesh.
            if (!dictionary.TryGetValue(polygon.material, out vert_inx))
                dictionary.Add(polygon.material, vert_inx = new List<int>());

            // Fans from vertex 0: a quad v0..v3 yields (v0,v1,v2) and (v0,v2,v3). Vertices are
            // never shared, so indices simply count 0,1,2,3,4,5 and so on.
            for (int j = 2; j < polygon.vertices.Count; j++)
            {
                vertices.Add(polygon.vertices[0]);
                vert_inx.Add(num_inx++);
                vertices.Add(polygon.vertices[j - 1]);
                vert_inx.Add(num_inx++);
                vertices.Add(polygon.vertices[j]);
                vert_inx.Add(num_inx++);
            }
        }
        // Keys and Values enumerate in matching order, which keeps materials[i] paired with
        // subMeshIndices[i].
        materials = dictionary.Keys.ToList();
        subMeshIndices = dictionary.Values.ToList();
    }

        public List<Material> Materials {
            get {
                return materials;
            }
        }

        public static UnityEngine.Mesh ToMesh(CsgMeshConverter t_)

        {
            UnityEngine.Mesh a_mesh = new UnityEngine.Mesh();
            VertexUtility.SetVertices(a_mesh, t_.vertices);
            // The submesh count must be set before SetIndices so that each index i is valid.
            a_mesh.subMeshCount = t_.subMeshIndices.Count;
            int num = a_mesh.subMeshCount;
            for (int i = 0; i < num; i++)
                a_mesh.SetIndices(t_.subMeshIndices[i], MeshTopology.Triangles, i, true, 0);
            return a_mesh;
        }

        /// <summary>
        /// Holds the transform so TransformVertex can be passed to Select as a method group.
        /// </summary>
        private sealed class TransformContext
        {
            public UnityEngine.Transform transform;

        internal Builder.Csg.Vertex TransformVertex(Builder.Csg.Vertex p)
            {
                return VertexUtility.TransformVertex(transform, p);
            }
        }
}

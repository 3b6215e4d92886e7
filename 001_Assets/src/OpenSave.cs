// The file dialogs of the app (the first commit lost this class). There is no desktop dialog here: the path the user
// gives in the setting FEMNET_OPEN_PATH stands for the file picked; empty means the dialog was cancelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class OpenSave : MonoBehaviour
{
    // Open-file dialog with a title; returns the chosen path or "".
    public static string cwc(string title)
    {
        Debug.Log(title);
        return Environment.GetEnvironmentVariable("FEMNET_OPEN_PATH") ?? "";
    }

    // A pylon of the model: a box (length along its local x, turned by rotY about y, standing on y) named name, with the
    // record child(1) "name;x;z;y;length;thickness;height;cover;rotY;bars;bar d;tie d;tie step;load" (lengths in mm)
    // that the analysis and the estimate read.
    public GameObject cwq(string name, float x, float z, float y, float length, float thickness, float height, float cover, float rotY, float bars, float barD, float tieD, float tieStep, float load)
    {
        GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pylon.name = name;
        pylon.transform.position = new Vector3(x, y + height / 2f, z);
        pylon.transform.rotation = Quaternion.Euler(0f, rotY, 0f);
        pylon.transform.localScale = new Vector3(length, height, thickness);
        new GameObject(Localization.StringTable.hal()).transform.SetParent(pylon.transform, false);
        string[] record = { name, Mm(x), Mm(z), Mm(y), Mm(length), Mm(thickness), Mm(height), Mm(cover), Num(rotY), Num(bars), Mm(barD), Mm(tieD), Mm(tieStep), Num(load) };
        new GameObject(string.Join(";", record)).transform.SetParent(pylon.transform, false);
        return pylon;
    }

    static string Mm(float m) => Math.Round(m * 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture);
    static string Num(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // The records of the model (pylons, walls, slabs): for each object its name, then the names of its children.
    public List<List<string>> GetAllStrings()
    {
        string[] prefixes = { Localization.StringTable.qa(), Localization.StringTable.BearingWallPrefix(), Localization.StringTable.ArchWallPrefix(), Localization.StringTable.pm() };
        var all = new List<List<string>>();
        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            if (obj.transform.parent == null && prefixes.Any(obj.name.StartsWith))
                all.Add(new[] { obj.name }.Concat(Enumerable.Range(0, obj.transform.childCount).Select(i => obj.transform.GetChild(i).name)).ToList());
        return all;
    }

    // Saves the records as dir/baseName (one object a line, its strings joined by a tab) and dir/baseName.json.
    public void RewindFile(string dir, string baseName, List<List<string>> data)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, baseName), data.Select(l => string.Join("\t", l)));
        File.WriteAllText(Path.Combine(dir, baseName + Localization.StringTable.CompanionFileSuffix()), Newtonsoft.Json.JsonConvert.SerializeObject(data));
    }

    // Removes the working save fileName (and its companion) from dir.
    public void DeleteAll(string dir, string fileName)
    {
        foreach (string path in new[] { Path.Combine(dir, fileName), Path.Combine(dir, fileName + Localization.StringTable.CompanionFileSuffix()) })
            if (File.Exists(path))
                File.Delete(path);
    }

    public Material WallMat, WallArchMat, CombineMat;

    // A slab: the outline through the corners' positions, its top at their height, the thickness downward; on the layer
    // of the drawn slabs (SurfaceCutter's PlaneMap), which the selection and the opening tools pick; its mesh is its
    // collider, which the analysis samples (FemNetController.SampleMeshPoints).
    public GameObject NewWall(List<GameObject> corners, float thickness, string name)
    {
        int n = corners.Count;
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        foreach (GameObject c in corners) vertices.Add(c.transform.position);
        foreach (GameObject c in corners) vertices.Add(c.transform.position - Vector3.up * thickness);
        Triangulator outline = new Triangulator(corners.Select(c => new System.Drawing.PointF(c.transform.position.x, c.transform.position.z)).ToArray());
        // The faces turn outward (the cut's CSG reads their winding): Triangulate's triangles, and an outline that
        // IsClockwise (its clockwise has y down), run counter-clockwise seen from above.
        bool clockwise = outline.IsClockwise();
        foreach (Triangle t in outline.Triangulate())
        {
            int a = Array.IndexOf(outline.Points, t.Points[0]), b = Array.IndexOf(outline.Points, t.Points[1]), c = Array.IndexOf(outline.Points, t.Points[2]);
            triangles.AddRange(new[] { c, b, a, n + a, n + b, n + c });
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            triangles.AddRange(clockwise ? new[] { j, n + i, i, n + j, n + i, j } : new[] { i, n + i, j, j, n + i, n + j });
        }
        GameObject slab = new GameObject(name);
        slab.layer = 11;
        Mesh mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        slab.AddComponent<MeshFilter>().mesh = mesh;
        slab.AddComponent<MeshRenderer>().material = WallMat;
        slab.AddComponent<MeshCollider>();
        return slab;
    }
}

/*
 * Paints a diagram onto a flat plane laid over a target object. The area is the target's renderer
 * bounds, or a zero-size box at its position when it has no renderer. Each texel of a square
 * texture takes the colour of the nearest point in the x–z plane, but only if that point lies
 * within maxDistance; otherwise the texel is left transparent. Points are first sorted into square
 * buckets of side maxDistance, so each texel only looks at nine buckets. The finished texture goes
 * on a plane centred on the bounds at height level and parented under parent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

// Builds a diagram as a textured plane over an object (the class was lost; the GPU kernel of computeShaderTextures is
// done here on the CPU): each texel takes the colour of the nearest result point within maxDistance, else clear.
public class TexturePlaneBuilder
{
    public GameObject debugPlanePrefab;
    public float maxDistance;

    public void BuildPlane(Vector3[] points, Color[] colors, GameObject target, ComputeShader shader, int textureSize, string label, float level, Transform parent)
    {
        Bounds area = target.GetComponent<Renderer>() != null ? target.GetComponent<Renderer>().bounds : new Bounds(target.transform.position, Vector3.zero);
        // The size is held between 1 and 256, so a textureSize of 1024 gives a 256 × 256 texture.
        int size = Mathf.Clamp(textureSize, 1, 256); // at most 256 texels a side on the CPU
        Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
        texture.filterMode = FilterMode.Point;

        // The bucket side equals maxDistance, so any point close enough to a texel lies in the
        // texel's own bucket or one of its eight neighbours. The 1e-3 floor keeps the divisions
        // finite when maxDistance is zero or negative.
        float cell = Mathf.Max(maxDistance, 1e-3f);
        var buckets = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < points.Length; i++)
        {
            // Floor, not a cast, so negative coordinates go to the right bucket: with a cell of 1,
            // x = -0.3 goes to bucket -1 rather than 0.
            var key = ((int)System.Math.Floor(points[i].x / cell), (int)System.Math.Floor(points[i].z / cell));
            if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<int>();
            list.Add(i);
        }

        Color[] pixels = new Color[size * size];
        // Rows run in parallel. Each row writes only its own stretch of pixels and only reads the
        // buckets.
        Parallel.For(0, size, j =>
        {
            for (int i = 0; i < size; i++)
            {
                // Texel centres: with size 4, texel i = 0 sits an eighth of the way across the
                // bounds.
                float x = area.min.x + (i + 0.5f) / size * area.size.x;
                float z = area.min.z + (j + 0.5f) / size * area.size.z;
                int cx = (int)System.Math.Floor(x / cell), cz = (int)System.Math.Floor(z / cell);
                // The search starts at maxDistance², so only points within range can win. Because
                // of <=, a later point at the same distance replaces an earlier one.
                float best = maxDistance * maxDistance;
                Color color = new Color(0, 0, 0, 0);
                for (int a = cx - 1; a <= cx + 1; a++)
                    for (int b = cz - 1; b <= cz + 1; b++)
                        if (buckets.TryGetValue((a, b), out var list))
                            foreach (int k in list)
                            {
                                float dx = points[k].x - x, dz = points[k].z - z, d = dx * dx + dz * dz;
                                if (d <= best) { best = d; color = colors[k]; }
                            }
                // Row j runs along z and is stored row after row, the order SetPixels expects.
                pixels[j * size + i] = color;
            }
        });
        texture.SetPixels(pixels);
        texture.Apply();

        GameObject plane = debugPlanePrefab != null ? Object.Instantiate(debugPlanePrefab) : GameObject.CreatePrimitive(PrimitiveType.Plane);
        plane.name = label;
        plane.transform.position = new Vector3(area.center.x, level, area.center.z);
        // Unity's built-in plane is 10 units a side, so dividing by 10 makes it span the bounds.
        plane.transform.localScale = new Vector3(area.size.x / 10f, 1f, area.size.z / 10f);
        Renderer renderer = plane.GetComponent<Renderer>();
        if (renderer != null) renderer.material.mainTexture = texture;
        plane.transform.SetParent(parent);
    }
}

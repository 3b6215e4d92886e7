using System.Collections.Generic;
using UnityEngine;

// The background mesh of a slab: bottom and top layers of bars along X and Z over the slab's extent, at the cover.
// Missing from the first commit; written from its caller (FemMeshController.WallRebar.cs RunRebarCalculation); diameters and
// spacings in metres.
public static class CageBuilder
{
    /// <summary>
    /// The second layer of each face sits inward of the first. Centres are at cover + dBotX +
    /// dBotY/2 from the face, so the two layers touch without overlapping. Example: cover 0.03,
    /// dBotX 0.012, dBotY 0.010 puts the layers at min.y+0.036 and min.y+0.047.
    /// </summary>
    public static List<GameObject> dfy(float dBotX, float sBotX, float dBotY, float sBotY, float dTopX, float sTopX, float dTopY, float sTopY,
        GameObject slab, float cover, Color col, Material mat)
    {
        var bars = new List<GameObject>();
        Collider c = slab.GetComponent<Collider>();
        // Collider bounds take precedence over renderer bounds; both are world-space boxes.
        Bounds b = c != null ? c.bounds : slab.GetComponent<Renderer>().bounds;
        Layer(bars, b, true, dBotX, sBotX, b.min.y + cover + dBotX / 2f, col, mat);
        Layer(bars, b, false, dBotY, sBotY, b.min.y + cover + dBotX + dBotY / 2f, col, mat);
        Layer(bars, b, true, dTopX, sTopX, b.max.y - cover - dTopX / 2f, col, mat);
        Layer(bars, b, false, dTopY, sTopY, b.max.y - cover - dTopX - dTopY / 2f, col, mat);
        return bars;
    }

    static void Layer(List<GameObject> bars, Bounds b, bool alongX, float d, float s, float y, Color col, Material mat)
    {
        float across = alongX ? b.size.z : b.size.x, length = alongX ? b.size.x : b.size.z;
        // Example: 1.0 across at 0.2 spacing gives 6 bars. A span narrower than one spacing still
        // gets one bar.
        int n = Mathf.Max(1, Mathf.FloorToInt(across / s) + 1);
        for (int i = 0; i < n; i++)
        {
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The name holds the diameter in whole millimetres, so 0.012 becomes "12".
            bar.name = Mathf.RoundToInt(d * 1000f).ToString();
            // The leftover (across - (n-1)*s) is split evenly on both sides so the row is centred.
            // Example: 1.05 at 0.2 gives n=6 and 0.025 at each edge.
            float a = (alongX ? b.min.z : b.min.x) + (across - (n - 1) * s) / 2f + i * s;
            bar.transform.position = alongX ? new Vector3(b.center.x, y, a) : new Vector3(a, y, b.center.z);
            bar.transform.localScale = alongX ? new Vector3(length, d, d) : new Vector3(d, d, length);
            Renderer r = bar.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.material.color = col;
            bars.Add(bar);
        }
    }
}

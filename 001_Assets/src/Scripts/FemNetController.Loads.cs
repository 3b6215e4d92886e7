using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

// The members RunAnalysis and SampleMeshPoints call that no copy of the class holds.
public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// 1 if a ray up from the point hits the slab's collider (the point lies under the slab), else 0.
    /// </summary>
    private int CheckColliderBelow(MeshCollider collider, Vector3 origin)
    {
        int hits = 0;
        Ray ray = new Ray(origin, Vector3.up);
        if (collider.Raycast(ray, out RaycastHit hit, float.PositiveInfinity))
        {
            hits = 1;
        }
        return hits;
    }

    /// <summary>
    /// The CPU twin of computeShaderData: the network's 19 inputs for each grid point from..to, from the support groups
    /// (pylons and walls, metres) and the slab outline. [0] distance to the nearest support; [1] the same along x
    /// (|dx| >= |dz|); [2] along z; [3] distance to the outline; [4..11] nearest support in each 45° sector from +x;
    /// [12] supports within 6 m; [13] points of the nearest support; [14] angle to it from +x (degrees);
    /// [15] distance to the nearest outline corner; [16] 1 (the bias input); [17] x; [18] z.
    /// </summary>
    private double[][] ComputeLoadsParallel(int from, int to, List<List<Vector3>> groups)
    {
        const float far = 100f;
        List<Vector3> outline = ParsePointsFromName(groups);
        double[][] rows = new double[to - from][];
        // Each iteration writes only its own slot rows[n - from], so no locking is needed.
        // GridPoints must not change while this runs.
        Parallel.For(from, to, n =>
        {
            Vector3 p = GridPoints[n];
            // Every input starts at far (100), so an input no support reaches stays 100.
            double[] row = Enumerable.Repeat((double)far, neuronCount).ToArray();
            int nearestGroup = -1, near = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                float groupMin = far;
                // k starts at 1 because entry 0 of a group is not treated as a support point.
                // row[13] uses Count - 1 for the same reason.
                for (int k = 1; k < groups[g].Count; k++)
                {
                    float dx = groups[g][k].x - p.x, dz = groups[g][k].z - p.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    groupMin = Mathf.Min(groupMin, d);
                    int along = Math.Abs(dx) >= Math.Abs(dz) ? 1 : 2;
                    row[along] = Math.Min(row[along], d);
                    // Adding 360 keeps the floor non-negative for negative angles. Example: dx =
                    // -1, dz = 1 gives 135°, then 495 / 45 = 11, 11 % 8 = 3, so row[7].
                    int sector = 4 + ((int)Math.Floor((Math.Atan2(dz, dx) * 180 / Math.PI + 360) / 45) % 8);
                    row[sector] = Math.Min(row[sector], d);
                    if (d < row[0])
                    {
                        row[0] = d;
                        nearestGroup = g;
                        row[14] = (Math.Atan2(dz, dx) * 180 / Math.PI + 360) % 360;
                    }
                }
                if (groupMin < 6f) near++;
            }
            row[12] = near;
            row[13] = nearestGroup < 0 ? 0 : groups[nearestGroup].Count - 1;
            if (nearestGroup < 0) row[14] = 0;
            // An outline needs at least two points to have an edge.
            row[3] = outline.Count > 1 ? MinDistanceToPolygon(p, outline) : far;
            row[15] = outline.Count > 0 ? outline.Min(c => Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(p.x, 0, p.z))) : far;
            row[16] = 1;
            row[17] = p.x;
            row[18] = p.z;
            rows[n - from] = row;
        });
        return rows;
    }
}

using System.Threading.Tasks;
using UnityEngine;

// The CPU twin of PositionFilter (kernel "CalculateHeights"): each point's height becomes the mean height of the points
// within `smoothness` of it in plan.
public class CpuSmoother
{
    public float smoothness;
    public Vector3[] points;

    /// <summary>
    /// Brute force, O(n²); parallel rows write only result[i], so no locking is needed.
    /// </summary>
    public Vector3[] bhh()
    {
        Vector3[] result = new Vector3[points.Length];
        float r2 = smoothness * smoothness;
        Parallel.For(0, points.Length, i =>
        {
            float sum = 0f;
            int count = 0;
            foreach (Vector3 p in points)
            {
                float dx = p.x - points[i].x, dz = p.z - points[i].z;
                if (dx * dx + dz * dz <= r2)
                {
                    sum += p.y;
                    count++;
                }
            }
            // Point i is at distance 0 from itself, so count is at least 1 for finite coordinates.
            result[i] = new Vector3(points[i].x, sum / count, points[i].z);
        });
        return result;
    }
}

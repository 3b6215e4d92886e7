/*
 * Splits a simple polygon into triangles by ear clipping. Triangulate works on a clockwise copy of
 * Points. Each pass takes the first vertex triple that turns the required way and encloses no
 * other vertex, records it as a Triangle and drops its middle vertex, until three points remain.
 * Triangle reuses the base class's Points array and its ContainsPoint winding test, which IsEarTip
 * calls on each candidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
public class Triangle : Triangulator
{
    public Triangle(PointF iA, PointF iB, PointF iC)
    {
        Points = new PointF[] { iA, iB, iC };
    }
}
public class Triangulator
{
    public PointF[] Points;

    public Triangulator()
    {
    }

    public Triangulator(PointF[] points)
    {
        Points = points;
    }

    /// <summary>
    /// Needs at least three points, since the final step reads Points[2]. An input of n points
    /// yields n-2 triangles; for example, 5 points give two clipped ears plus the last triangle.
    /// The caller's array is copied, so it is never reordered or shrunk.
    /// </summary>
    public List<Triangle> Triangulate()
    {
        PointF[] copy = new PointF[Points.Length];
        Array.Copy(Points, copy, Points.Length);

        Triangulator t = new Triangulator(copy);
        t.MakeClockwise();

        List<Triangle> result = new List<Triangle>();

        while (t.Points.Length > 3)
        {
            t.TriangulateOnce(result);
        }

        result.Add(new Triangle(t.Points[0], t.Points[1], t.Points[2]));
        return result;
    }

    private void TriangulateOnce(List<Triangle> results)
    {
        int a = 0;
        int b = 0;
        int c = 0;

        FindEarTip(ref a, ref b, ref c);
        results.Add(new Triangle(Points[a], Points[b], Points[c]));

        RemoveTriangle(b);
    }

    private void FindEarTip(ref int a, ref int b, ref int c)
    {
        int count = Points.Length;
        a = 0;
        // Candidates wrap around the end, so with 4 points a=3 tests vertices 3, 0 and 1. If no
        // triple qualifies, the first three vertices are used, so each pass still removes a point
        // and the loop ends.
        while (a < count)
        {
            b = (a + 1) % count;
            c = (b + 1) % count;

            if (IsEarTip(Points, a, b, c))
            {
                return;
            }

            a = a + 1;
        }

        a = 0;
        b = 1;
        c = 2;
    }

    private static bool IsEarTip(PointF[] contourPoints, int i, int j, int k)
    {
        // A positive turn at j from i to k rejects the triple. For example, i=(1,0), j=(0,0),
        // k=(0,1) gives π/2.
        if (SignedAngle(contourPoints[i].X, contourPoints[i].Y, contourPoints[j].X, contourPoints[j].Y, contourPoints[k].X, contourPoints[k].Y) > 0)
        {
            return false;
        }

        Triangle triangle = new Triangle(contourPoints[i], contourPoints[j], contourPoints[k]);
        
        {
            for (int index = 0; index < contourPoints.Length; index++)
            {
                if (index != i && index != j && index != k && triangle.ContainsPoint(contourPoints[index].X, contourPoints[index].Y))
                {
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// This is the z component of the 2D cross product of the vectors from (x2,y2) to the first and
    /// third points.
    /// </summary>
    public static float Cross(float x1, float y1, float x2, float y2, float x3, float y3)
    {
        float area1 = x1 - x2;
        float area2 = y1 - y2;
        float area3 = x3 - x2;
        float area4 = y3 - y2;
        return area1 * area4 - area2 * area3;
    }

    /// <summary>
    /// This is the dot product of the same two vectors used by Cross.
    /// </summary>
    private static float AreaTWO(float x1, float y1, float x2, float y2, float x3, float y3)
    {
        float area1 = x1 - x2;
        float area2 = y1 - y2;
        float area3 = x3 - x2;
        float area4 = y3 - y2;
        return area1 * area3 + area2 * area4;
    }
    public static float SignedAngle(float x1, float y1, float x2, float y2, float x3, float y3)
    {
        float dot = AreaTWO(x1, y1, x2, y2, x3, y3);
        float det = Cross(x1, y1, x2, y2, x3, y3);
        // Atan2 of cross over dot gives the angle between the two vectors, in the range -π to π,
        // with its sign set by the direction of rotation.
        return (float)Math.Atan2((double)det, (double)dot);
    }
    private void RemoveTriangle(int iIndex)
    {
        // Builds an array one element shorter that skips iIndex. For example, 5 points with iIndex
        // 4 copy elements 0 to 3 and then nothing more.
        PointF[] points = new PointF[Points.Length - 1];

        Array.Copy(Points, 0, points, 0, iIndex);
        Array.Copy(Points, iIndex + 1, points, iIndex, Points.Length - iIndex - 1);

        Points = points;
    }

    private float Area()
    {
        int count = Points.Length;
        PointF[] temp = new PointF[count + 1];
        Points.CopyTo(temp, 0);

        temp[count] = Points[0];

        float area = 0;
        for (int i = 0; i < count; i++)
        {
            // This is a trapezoid sum over the closed edges, and temp repeats the first point so
            // the last edge closes. The square (0,0),(1,0),(1,1),(0,1) sums to -1, which
            // IsClockwise treats as clockwise.
            area += (temp[i + 1].X - temp[i].X) * (temp[i + 1].Y + temp[i].Y) / 2;
        }

        return area;

    }

    public bool ContainsPoint(float x, float y)
    {
        {
            int temp;
            temp = Points.Length - 1;
            // Sums the signed angles each edge subtends at (x,y), starting with the closing edge.
            // The total is near ±2π inside and near 0 outside, so any magnitude above 1e-6 counts
            // as contained.
            float angle = SignedAngle(Points[temp].X, Points[temp].Y, x, y, Points[0].X, Points[0].Y);
            for (int i = 0; i < temp; i++)
            {
                angle += SignedAngle(Points[i].X, Points[i].Y, x, y, Points[i + 1].X, Points[i + 1].Y);
            }

            return (Math.Abs(angle) > 0.000001);
        }
    }
    public bool IsClockwise()
    {
        return Area() < 0;
    }

    public void MakeClockwise()
    {
        if (!IsClockwise())
        {
            Array.Reverse(Points);
        }
    }
}

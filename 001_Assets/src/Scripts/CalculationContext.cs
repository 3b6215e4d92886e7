using System.Collections.Generic;
using UnityEngine;

// The state BuildFemNetMesh shares with its parallel loop (the compiler-made closure class was lost): the CPU twin of
// PointCloudBuilder's kernel "CalcPointLoad", each bar at its smoothed point, coloured by its value among all values.
public class CalculationContext
{
    public double[][] Matrix;
    public float Scale;
    public FemNetController Owner;
    public Vector3[] Points;
    public List<float> Areas;
    public Vector3[] OffsetPoints;
    public Color[] Colors;

    /// <summary>
    /// Writes only slot i, so calls for different indices never touch each other's output. The
    /// colour depends on where Areas[i] falls among all of Areas.
    /// </summary>
    public void AssignVertex(int i)
    {
        OffsetPoints[i] = Points[i];
        Colors[i] = Owner.GetContourColor(Areas[i], Areas);
    }
}

// The lambdas BuildFemNetMesh sums its values with (the compiler-made cache was lost); values are stored as v / 20 + 5.
public class ConverterCache
{
    public static readonly ConverterCache Instance = new ConverterCache();

    /// <summary>
    /// Removes the +5 offset. The Abs variants give magnitudes, the others keep the sign.
    /// </summary>
    public float AbsShiftOne(float v) => Mathf.Abs(v - 5f);
    public float AbsShiftTwo(float v) => Mathf.Abs(v - 5f);
    public float AbsShiftThree(float v) => Mathf.Abs(v - 5f);
    public float ShiftOne(float v) => v - 5f;
    public float ShiftTwo(float v) => v - 5f;
}

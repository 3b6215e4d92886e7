/*
 * Packs a point list, a list of point groups and a list of anchors into GPU buffers, dispatches
 * kernel 0 of a compute shader with one thread group per 512 points, and unpacks 19 floats per
 * point into Results. The groups are flattened into one buffer, and their boundaries survive only
 * through a parallel buffer holding each group's count. All five buffers are created, filled and
 * released within one RunSolver call.
 */
using System.Collections.Generic;
using Unity.Burst.CompilerServices;
using UnityEngine;

public class ComputeSolver
{
    public ComputeShader Shader;
    public double[][] Results;

    //All inputs
    public List<Vector3> Points;
    public List<List<Vector3>> Groups;
    public List<Vector3> Anchors;

    public void RunSolver()
    {
        uint NrPoints = (uint)Points.Count;
        uint TotNoShPts = 0;
        List<uint> NoShPts = new List<uint>();
        foreach (List<Vector3> item in Groups)
        {
            NoShPts.Add((uint)item.Count);
            TotNoShPts += (uint)item.Count;
        }
        uint NoHt = (uint)Anchors.Count;
        // The readback holds 19 floats per input point, so 100 points need 1900 floats.
        uint OutSize = (uint)(NrPoints * 19);

        // set up buffers
        ComputeBuffer InputedPoints = new ComputeBuffer((int)NrPoints, sizeof(float) * 3),
        InputedShiftedPoints = new ComputeBuffer((int)TotNoShPts, sizeof(float) * 3),
        NoOfSHPoints = new ComputeBuffer(NoShPts.Count, sizeof(uint)),
        InputedHeights = new ComputeBuffer((int)NoHt, sizeof(float) * 3),
        OutputData = new ComputeBuffer((int)OutSize, sizeof(float));

        //Setting input data
        InputedPoints.SetData(Points);

        // Flatten the list of 2D points into one list
        List<Vector3> flattenedList = new List<Vector3>();
        foreach (List<Vector3> pt2d in Groups)
        {
            flattenedList.AddRange(pt2d);
        }
        InputedShiftedPoints.SetData(flattenedList);
        // The counts line up with the flattened list: groups of 3 and 2 points become 5 points and
        // counts [3, 2].
        NoOfSHPoints.SetData(NoShPts.ToArray());
        InputedHeights.SetData(Anchors);

        Shader.SetBuffer(0, "points", InputedPoints);
        Shader.SetBuffer(0, "shiftedPoints", InputedShiftedPoints);
        Shader.SetBuffer(0, "numEachPoint", NoOfSHPoints);
        Shader.SetBuffer(0, "allHeights", InputedHeights);
        Shader.SetBuffer(0, "results", OutputData);

        Shader.SetInt("pointsSize", (int)NrPoints);
        Shader.SetInt("shiftedPointsSize", (int)TotNoShPts);
        Shader.SetInt("heightsSize", (int)NoHt);
        Shader.SetInt("numEachPointSize", NoShPts.Count);

        // Rounds up so every point falls inside a group: 1000 points give 2 groups.
        int threadGroups = Mathf.CeilToInt((float)NrPoints / 512.0f);

        Shader.Dispatch(0, threadGroups, 1, 1);

        float[] output = new float[OutSize];
        OutputData.GetData(output);

        Results = new double[NrPoints][];
        for (uint i = 0; i < NrPoints; i++)
        {
            Results[i] = new double[19];
            for (int j = 0; j < 19; j++)
            {
                // Row i, column j sits at i * 19 + j, so point 2, value 5 is float 43.
                Results[i][j] = output[i * 19 + (uint)j];
            }
        }
        InputedPoints.Release();
        InputedShiftedPoints.Release();
        NoOfSHPoints.Release();
        InputedHeights.Release();
        OutputData.Release();
    }
}

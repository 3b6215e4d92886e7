/*
 * Turns a list of height values and matching positions into point positions and colours on the
 * GPU. ComputePointCloud splits the positions into separate x, y and z buffers and uploads the
 * heights together with their minimum and maximum. It then runs CalcPointLoad and reads back one
 * seven-float record per value before releasing all five buffers. The output arrays are sized from
 * Values, not from Positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PointCloudBuilder
{
    public ComputeShader Shader;
    public List<float> Values;
    public Vector3[] Positions;
    public int Resolution;
    public Vector3[] OutputPositions;
    private ComputeBuffer pointsBuffer;
    private ComputeBuffer heightsBuffer;
    private ComputeBuffer xBuffer;
    private ComputeBuffer yBuffer;
    private ComputeBuffer zBuffer;
    public Color[] OutputColors;

    /// <summary>
    /// Mirrors the seven-float stride of the points buffer: three floats for position, then four
    /// colour channels, in this field order.
    /// </summary>
    private struct PointData
    {
        public Vector3 position;
        public float colR, colG, colB, colA;
    }

    public void ComputePointCloud()
    {
        int arraySize = Values.Count;

        OutputPositions = new Vector3[arraySize];
        OutputColors = new Color[arraySize];

        pointsBuffer = new(arraySize, sizeof(float) * 7);
        heightsBuffer = new(arraySize, sizeof(float));
        xBuffer = new(arraySize, sizeof(float));
        yBuffer = new(arraySize, sizeof(float));
        zBuffer = new(arraySize, sizeof(float));

        heightsBuffer.SetData(Values.ToArray());
        xBuffer.SetData(ExtractComponent(Positions, 'x'));
        yBuffer.SetData(ExtractComponent(Positions, 'y'));
        zBuffer.SetData(ExtractComponent(Positions, 'z'));

        int kernelHandle = Shader.FindKernel("CalcPointLoad");

        Shader.SetBuffer(kernelHandle, "points", pointsBuffer);
        Shader.SetBuffer(kernelHandle, "heights", heightsBuffer);
        Shader.SetBuffer(kernelHandle, "xval", xBuffer);
        Shader.SetBuffer(kernelHandle, "yval", yBuffer);
        Shader.SetBuffer(kernelHandle, "zval", zBuffer);
        // numPoints comes from Resolution and does not depend on the number of values dispatched.
        Shader.SetInt("numPoints", Resolution);
        // Max and Min throw on an empty Values list, so at least one value is needed.
        Shader.SetFloat("maxHeight", Values.Max());
        Shader.SetFloat("minHeight", Values.Min());

        int threadGroups = Mathf.CeilToInt(arraySize / 512f);

        Shader.Dispatch(kernelHandle, threadGroups, 1, 1);

        PointData[] ptData = new PointData[arraySize];

        pointsBuffer.GetData(ptData);
        for (int i = 0; i < arraySize; i++)
        {
            OutputPositions[i] = ptData[i].position;
            // The alpha channel that is read back goes unused, because the three-argument Color
            // constructor sets alpha to 1.
            OutputColors[i] = new Color(ptData[i].colR, ptData[i].colG, ptData[i].colB);
        }
        pointsBuffer.Release();
        heightsBuffer.Release();
        xBuffer.Release();
        yBuffer.Release();
        zBuffer.Release();
    }

    /// <summary>
    /// Copies one axis of each vector into a float array. A character other than x, y or z leaves
    /// the array all zeros.
    /// </summary>
    private float[] ExtractComponent(Vector3[] array, char element)
    {
        float[] floatArray = new float[array.Length];
        for (int i = 0; i < array.Length; i++)
        {
            switch (element)
            {
                case 'x':
                    floatArray[i] = array[i].x;
                    break;
                case 'y':
                    floatArray[i] = array[i].y;
                    break;
                case 'z':
                    floatArray[i] = array[i].z;
                    break;
            }
        }
        return floatArray;
    }
}

/*
 * Uploads a set of positions and a single threshold value, runs the CalculateHeights kernel over
 * them, and copies one Vector3 per position back into Results. Execute creates the buffers,
 * dispatches, reads and releases in that order, so the readback happens while the buffers still
 * exist.
 */
using UnityEngine;

public class PositionFilter
{
    public Vector3[] Positions;
    public float Threshold;
    public ComputeShader Shader;
    private ComputeBuffer pointsBuffer;
    private ComputeBuffer heightsBuffer;
    private ComputeBuffer heightBuffer;
    public Vector3[] Results;
    private void DispatchKernel()
    {
        int kernelHandle = Shader.FindKernel("CalculateHeights");

        Shader.SetBuffer(kernelHandle, "points", pointsBuffer);
        Shader.SetBuffer(kernelHandle, "heights", heightsBuffer);
        Shader.SetBuffer(kernelHandle, "height", heightBuffer);
        Shader.SetInt("numPoints", Positions.Length);

        // Uses groups of 512, so 1000 positions give 2 groups.
        int threadGroups = Mathf.CeilToInt((float)Positions.Length / 512);

        Shader.Dispatch(kernelHandle, threadGroups, 1, 1);
    }

    private void CreateBuffers()
    {
        int NrPnts = Positions.Length;

        pointsBuffer = new(NrPnts, sizeof(float) * 3);
        heightsBuffer = new(NrPnts, sizeof(float) * 3);
        heightBuffer = new(1, sizeof(float));

        pointsBuffer.SetData(Positions);
        // The threshold reaches the shader as a one-element buffer bound to height, not as a
        // shader constant.
        heightBuffer.SetData(new float[] { Threshold });
    }

    private void ReleaseBuffers()
    {
        pointsBuffer.Release();
        heightsBuffer.Release();
        heightBuffer.Release();
    }

    private void ReadResults()
    {
        Results = new Vector3[Positions.Length];
        heightsBuffer.GetData(Results);
    }
    public void Execute()
    {
        CreateBuffers();
        DispatchKernel();
        ReadResults();
        ReleaseBuffers();
    }
}

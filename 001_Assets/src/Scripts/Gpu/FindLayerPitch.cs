/*
 * Evaluates a four-layer model on the GPU for every feature row and post-processes the first
 * output value. Execute creates and fills the buffers, dispatches a Step kernel and then a
 * FinalizeOutput kernel for each batch of up to 4096 rows, reads three floats per row into
 * Results, and releases the buffers, in that order. Weights and biases are converted from double
 * to float and flattened row-major on upload. The scale and limit fields shape only the first
 * value of each result.
 */
using UnityEngine;

public class FeatureTrainer
{
    public ComputeShader Shader;
    public double[][] Features;
    public double[,] LayerOneWeights;
    public double[,] LayerTwoWeights;
    public double[,] LayerThreeWeights;
    public double[,] LayerFourWeights;
    public double[] LayerOneBias;
    public double[] LayerTwoBias;
    public double[] LayerThreeBias;
    public double[] LayerFourBias;
    /// <summary>
    /// The scale and limit fields are applied after readback, not on the GPU. The first result
    /// value is scaled and then clamped by the limit on its own side of zero.
    /// </summary>
    public double PositiveScale = 1;
    public double NegativeScale = 1;
    public double NegativeLimit = 1;
    public double PositiveLimit = 1;
    public double[][] Results;

    private ComputeBuffer inputBuffer;
    private ComputeBuffer layerOneWeightsBuffer;
    private ComputeBuffer layerOneBiasBuffer;
    private ComputeBuffer layerTwoWeightsBuffer;
    private ComputeBuffer layerTwoBiasBuffer;
    private ComputeBuffer layerThreeWeightsBuffer;
    private ComputeBuffer layerThreeBiasBuffer;
    private ComputeBuffer layerFourWeightsBuffer;
    private ComputeBuffer layerFourBiasBuffer;
    private ComputeBuffer intermediateBuffer;
    private ComputeBuffer outputBuffer;

    /// <summary>
    /// Binds the same ten buffers to a kernel by shader name. It is called for both kernels because
    /// buffer bindings are set per kernel index, and the intermediate buffer is bound separately in
    /// DispatchKernels.
    /// </summary>
    private void BindBuffers(int kernelIndex)
    {
        Shader.SetBuffer(kernelIndex, "inputData", inputBuffer);
        Shader.SetBuffer(kernelIndex, "weights_ih_l0", layerOneWeightsBuffer);
        Shader.SetBuffer(kernelIndex, "bias_ih_l0", layerOneBiasBuffer);
        Shader.SetBuffer(kernelIndex, "weights_hh_l0", layerTwoWeightsBuffer);
        Shader.SetBuffer(kernelIndex, "bias_hh_l0", layerTwoBiasBuffer);
        Shader.SetBuffer(kernelIndex, "weights_ih_l1", layerThreeWeightsBuffer);
        Shader.SetBuffer(kernelIndex, "bias_ih_l1", layerThreeBiasBuffer);
        Shader.SetBuffer(kernelIndex, "weights_hh_l1", layerFourWeightsBuffer);
        Shader.SetBuffer(kernelIndex, "bias_hh_l1", layerFourBiasBuffer);
        Shader.SetBuffer(kernelIndex, "fc_weight", outputBuffer);
    }

    /// <summary>
    /// Sizes every buffer from the current arrays and uploads them, so the arrays must be set
    /// before Execute. Features must hold at least one row, since its first row fixes the input
    /// width.
    /// </summary>
    private void CreateBuffers()
    {
        int numSamples = Features.Length;
        int inputSize = Features[0].Length;

        int hiddenSize1 = LayerOneWeights.GetLength(0); // Input size for layer 1
        int hiddenSize2 = LayerOneWeights.GetLength(1); // Hidden size for layer 1

        int hiddenSize3 = LayerTwoWeights.GetLength(0); // Input size for layer 2
        int outputSize = LayerTwoWeights.GetLength(1);  // Hidden size for layer 2

        int hiddenSize4 = LayerThreeWeights.GetLength(0); // Input size for layer 3
        int hiddenSize5 = LayerThreeWeights.GetLength(1); // Hidden size for layer 3

        inputBuffer = new ComputeBuffer(numSamples * inputSize, sizeof(float));
        layerOneWeightsBuffer = new ComputeBuffer(hiddenSize1 * hiddenSize2, sizeof(float));
        layerOneBiasBuffer = new ComputeBuffer(LayerOneBias.Length, sizeof(float));
        layerTwoWeightsBuffer = new ComputeBuffer(hiddenSize3 * outputSize, sizeof(float));
        layerTwoBiasBuffer = new ComputeBuffer(LayerTwoBias.Length, sizeof(float));
        layerThreeWeightsBuffer = new ComputeBuffer(hiddenSize4 * hiddenSize5, sizeof(float));
        layerThreeBiasBuffer = new ComputeBuffer(LayerThreeBias.Length, sizeof(float));
        layerFourWeightsBuffer = new ComputeBuffer(LayerFourWeights.Length, sizeof(float));
        layerFourBiasBuffer = new ComputeBuffer(LayerFourBias.Length, sizeof(float));
        // Sized for one batch rather than the whole set: 4096 matches the batch cap in
        // DispatchKernels, and each batch reuses the same storage.
        intermediateBuffer = new ComputeBuffer(4096 * outputSize, sizeof(float));
        // Holds three floats per sample and is read back all at once after every batch has run.
        outputBuffer = new ComputeBuffer(numSamples * 3, sizeof(float));

        inputBuffer.SetData(FlattenJagged(Features));
        layerOneWeightsBuffer.SetData(Flatten2D(LayerOneWeights));
        layerOneBiasBuffer.SetData(ToFloatArray(LayerOneBias));
        layerTwoWeightsBuffer.SetData(Flatten2D(LayerTwoWeights));
        layerTwoBiasBuffer.SetData(ToFloatArray(LayerTwoBias));
        layerThreeWeightsBuffer.SetData(Flatten2D(LayerThreeWeights));
        layerThreeBiasBuffer.SetData(ToFloatArray(LayerThreeBias));
        layerFourWeightsBuffer.SetData(Flatten2D(LayerFourWeights));
        layerFourBiasBuffer.SetData(ToFloatArray(LayerFourBias));

        Shader.SetInt("inputSize", inputSize);
        Shader.SetInt("hiddenSize1", hiddenSize1);
        Shader.SetInt("hiddenSize2", hiddenSize2);
        Shader.SetInt("hiddenSize3", hiddenSize3);
        Shader.SetInt("outputSize", outputSize);
        Shader.SetInt("hiddenSize4", hiddenSize4);
        Shader.SetInt("hiddenSize5", hiddenSize5);
    }

    /// <summary>
    /// Walks Features in slices of at most 4096 rows and tells the shader each slice's length and
    /// starting row through batchSize and baseIdx. For 10000 rows the slices start at 0, 4096 and
    /// 8192, with lengths 4096, 4096 and 1808.
    /// </summary>
    private void DispatchKernels()
    {
        int stepKernel = Shader.FindKernel("Step");
        int finalizeKernel = Shader.FindKernel("FinalizeOutput");

        BindBuffers(stepKernel);
        BindBuffers(finalizeKernel);

        Shader.SetBuffer(stepKernel, "outputData", intermediateBuffer);
        Shader.SetBuffer(finalizeKernel, "outputData", intermediateBuffer);

        int totalSize = Features.Length;
        int batchSize = 0;
        while (batchSize < totalSize)
        {
            int currentBatchSize = Mathf.Min(4096, totalSize - batchSize);
            Shader.SetInt("batchSize", currentBatchSize);
            Shader.SetInt("baseIdx", batchSize);

            // Rounds up to whole groups of 32 rows, so 1808 rows give 57 groups.
            int threadGroups = Mathf.CeilToInt(currentBatchSize / 32.0f);

            // Step is dispatched before FinalizeOutput within each slice. Both are bound to the
            // same intermediate buffer, which the next slice reuses.
            Shader.Dispatch(stepKernel, threadGroups, 1, 1);
            Shader.Dispatch(finalizeKernel, threadGroups, 1, 1);

            batchSize += currentBatchSize;
        }

        float[] flattenedOutput = new float[totalSize * 3];
        outputBuffer.GetData(flattenedOutput);

        Results = new double[Features.Length][];
        for (int i = 0; i < totalSize; i++)
        {
            double prediction = flattenedOutput[i * 3];
            // Zero takes the negative branch. With PositiveScale 2 and PositiveLimit 1, 0.7
            // becomes 1.4 and is capped to 1. With NegativeScale 2 and NegativeLimit -1, -0.3
            // becomes -0.6 and is kept. Both branches pass through float.
            if (prediction > 0)
            {
                prediction = Mathf.Min((float)(prediction * PositiveScale), (float)PositiveLimit);
            }
            else
            {
                prediction = Mathf.Max((float)(prediction * NegativeScale), (float)NegativeLimit);
            }
            Results[i] = new double[] {
                prediction,
                flattenedOutput[i * 3 + 1],
                flattenedOutput[i * 3 + 2]
            };
        }
    }

    private float[] ToFloatArray(double[] array)
    {
        float[] floatArray = new float[array.Length];
        for (int i = 0; i < array.Length; i++)
            floatArray[i] = (float)array[i];
        return floatArray;
    }

    private void ReleaseBuffers()
    {
        inputBuffer.Release();
        layerOneWeightsBuffer.Release();
        layerOneBiasBuffer.Release();
        layerTwoWeightsBuffer.Release();
        layerTwoBiasBuffer.Release();
        layerThreeWeightsBuffer.Release();
        layerThreeBiasBuffer.Release();
        layerFourWeightsBuffer.Release();
        layerFourBiasBuffer.Release();
        intermediateBuffer.Release();
        outputBuffer.Release();
    }

    /// <summary>
    /// Uses the first row's length as the width for every row and lays the rows out one after
    /// another. Each row must be at least that long, and any extra entries are dropped.
    /// </summary>
    private float[] FlattenJagged(double[][] jaggedArray)
    {
        int rows = jaggedArray.Length;
        int cols = jaggedArray[0].Length;
        float[] flatArray = new float[rows * cols];
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                flatArray[i * cols + j] = (float)jaggedArray[i][j];
            }
        }
        return flatArray;
    }

    public void Execute()
    {
        CreateBuffers();
        DispatchKernels();
        ReleaseBuffers();
    }

    /// <summary>
    /// Flattens row-major: element [i, j] lands at i * cols + j, so in a 3 by 4 array [1, 2] is at
    /// 6.
    /// </summary>
    private float[] Flatten2D(double[,] array2D)
    {
        int rows = array2D.GetLength(0);
        int cols = array2D.GetLength(1);
        float[] flatArray = new float[rows * cols];
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                flatArray[i * cols + j] = (float)array2D[i, j];
            }
        }
        return flatArray;
    }
}

/*
 * Runs a small four-layer feed-forward network on the CPU, one input row at a time across parallel
 * workers. RunParallel sizes Outputs to match InputRows and hands each row index to PredictRow.
 * PredictRow pushes the row through the four weight matrices in order and stores a three-value
 * result at the same index. Each call writes only its own slot of Outputs, so rows share no
 * writable state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

public class SampleNetwork
{
    public double[][] InputRows;
    public double[,] LayerOneWeights;
    public double[,] LayerTwoWeights;
    public double[,] LayerThreeWeights;
    public double[,] LayerFourWeights;
    public double[][] Outputs;

    public SampleNetwork()
    {
    }

    /// <summary>
    /// Each weight matrix is laid out [inputs, outputs]: output i sums column i, so a layer's row
    /// count must equal the previous layer's width, and no bias is added. Input rows need at least
    /// 19 entries, because indices 17 and 18 are copied through.
    /// </summary>
    void PredictRow(int x)
    {
        double[] prediction = new double[3];
        double[] input = InputRows[x];
        double[] layerOne = new double[LayerOneWeights.GetLength(1)];

        for (int i = 0; i < LayerOneWeights.GetLength(1); i++)
        {
            double sumOne = 0;
            for (int j = 0; j < LayerOneWeights.GetLength(0); j++)
            {
                sumOne += LayerOneWeights[j, i] * input[j];
            }
            layerOne[i] = Activate(sumOne);
        }

        double[] layerTwo = new double[LayerTwoWeights.GetLength(1)];

        for (int i = 0; i < LayerTwoWeights.GetLength(1); i++)
        {
            double sumTwo = 0;
            for (int j = 0; j < LayerTwoWeights.GetLength(0); j++)
            {
                sumTwo += LayerTwoWeights[j, i] * layerOne[j];
            }
            layerTwo[i] = Activate(sumTwo);
        }

        double[] layerThree = new double[LayerThreeWeights.GetLength(1)];
        for (int i = 0; i < LayerThreeWeights.GetLength(1); i++)
        {
            double sumThree = 0;
            for (int j = 0; j < LayerThreeWeights.GetLength(0); j++)
            {
                sumThree += LayerThreeWeights[j, i] * layerTwo[j];
            }
            layerThree[i] = Activate(sumThree);
        }

        double[] layerFour = new double[LayerFourWeights.GetLength(1)];
        for (int i = 0; i < LayerFourWeights.GetLength(1); i++)
        {
            double sumFour = 0;
            for (int j = 0; j < LayerFourWeights.GetLength(0); j++)
            {
                sumFour += LayerFourWeights[j, i] * layerThree[j];
            }
            layerFour[i] = Activate(sumFour);
        }

        double peakValue = layerFour.Max();
        // FindLastIndex picks the last of tied maxima, so outputs [0.3, 0.9, 0.9] give index 2.
        int peakIndex = Array.FindLastIndex(layerFour, value => value == peakValue);

        prediction[0] = peakIndex;
        prediction[1] = InputRows[x][17];
        prediction[2] = InputRows[x][18];

        Outputs[x] = prediction;
    }

    /// <summary>
    /// Computes x times the logistic sigmoid of x: Activate(0) is 0, and Activate(2) is 2 / (1 +
    /// e^-2), about 1.76.
    /// </summary>
    double Activate(double x)
    {
        return x / (1 + Math.Exp(-x));
    }

    public void RunParallel()
    {
        Outputs = new double[InputRows.Length][];

        var parallelOptions = new ParallelOptions
        {
            // set limit of max threads to current number of logical processors
            // (-1 for no limits)
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        Parallel.For(0, InputRows.Length, parallelOptions, PredictRow);
    }
}

/*
 * Arranges plate displacement samples into a square grid and applies central finite differences to
 * get curvatures at the interior nodes. It turns those curvatures into bending and twisting
 * moments using a fixed plate stiffness, then logs every moment to Unity's console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlateBendingSolver : MonoBehaviour
{
    public void Main(List<Displacement> displacements)
    {
        var sortedDisplacements = displacements.OrderBy(d => d.X).ThenBy(d => d.Y).ToList();

        // The grid side is the integer square root of the count, so surplus samples are dropped:
        // 10 samples give a 3x3 grid and the last sorted sample is ignored, while an empty list
        // logs nothing.
        var numRows = (int)Math.Sqrt(sortedDisplacements.Count);
        var numCols = numRows;
        var W = new double[numRows, numCols];

        for (var i = 0; i < numRows * numCols; i++)
        {
            var row = i / numCols;
            var col = i % numCols;
            W[row, col] = sortedDisplacements[i].W;
        }

        var E = 2.1e11;
        var v = 0.3;
        var h = 0.1;
        // With these values, D = 2.1e11 × 0.001 / (12 × 0.91), which is about 1.92e7.
        var D = E * Math.Pow(h, 3) / (12 * (1 - Math.Pow(v, 2)));

        var Mx = new double[numRows, numCols];
        var My = new double[numRows, numCols];
        var Mxy = new double[numRows, numCols];

        const double dx = 1.0;
        // Border nodes are skipped because each stencil reads a neighbour on every side, so their
        // moments stay at zero in the log.
        for (var row = 1; row < numRows - 1; row++)
        for (var col = 1; col < numCols - 1; col++)
        {
            var dW_dxx = (W[row + 1, col] - 2 * W[row, col] + W[row - 1, col]) / Math.Pow(dx, 2);
            var dW_dyy = (W[row, col + 1] - 2 * W[row, col] + W[row, col - 1]) / Math.Pow(dx, 2);
            var dW_dxy = (W[row + 1, col + 1] - W[row + 1, col - 1] - W[row - 1, col + 1] + W[row - 1, col - 1]) /
                         (4 * Math.Pow(dx, 2));

            Mx[row, col] = -D * (dW_dxx + v * dW_dyy);
            My[row, col] = -D * (dW_dyy + v * dW_dxx);
            Mxy[row, col] = -D * (1 - v) * dW_dxy;
        }

        for (var row = 0; row < numRows; row++)
        for (var col = 0; col < numCols; col++)
        {
            Debug.Log($"Mx at ({row}, {col}): {Mx[row, col]}");
            Debug.Log($"My at ({row}, {col}): {My[row, col]}");
            Debug.Log($"Mxy at ({row}, {col}): {Mxy[row, col]}");
        }
    }

    public struct Displacement
    {
        public double X;
        public double Y;
        public double W;
    }
}

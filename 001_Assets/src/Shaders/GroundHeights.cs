// The ground kernels in C#, in place of the lost compute shader asset that GroundGenerator.groundComputeShader held (the
// engine stand-in's Dispatch runs them over the whole grid). CalculateHeights: a cell (corner minFemX + i·cellSize)
// inside a building's footprint takes its lowest level, its id and blend 1; within `blend` of a building the ground
// rises from localMinY towards that building's level (blend falling off with the distance); elsewhere it stays at
// localMinY with id −1. Smooth: the cells outside the buildings move towards the mean of their 4 neighbours by
// smoothFactor (Result in, Result1 out).
using System;
using UnityEngine;

public class GroundHeights : ComputeShader
{
    public GroundHeights() { name = GetType().Name; }

    protected override string[] Kernels => new[] { "CalculateHeights", "Smooth" };

    protected override void Run(int kernel)
    {
        int w = (int)Value("widthCount"), h = (int)Value("depthCount");
        ComputeBuffer result = Buffer("Result");
        float[] y = result.Floats();
        int[] id = result.Ints();
        // a cell of the output: its height, its building's id, its blend
        var words = new byte[w * h * 12];
        void Put(int cell, float cy, int owner, float blend)
        {
            BitConverter.GetBytes(cy).CopyTo(words, cell * 12);
            BitConverter.GetBytes(owner).CopyTo(words, cell * 12 + 4);
            BitConverter.GetBytes(blend).CopyTo(words, cell * 12 + 8);
        }
        if (kernel == 0)
        {
            float[] b = Buffer("buildings").Floats();
            int[] bi = Buffer("buildings").Ints();
            int n = (int)Value("buildingCount");
            float minX = Value("minFemX"), minZ = Value("minFemZ"), cell = Value("cellSize"), low = Value("localMinY"), margin = Value("blend");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    float x = minX + i * cell, z = minZ + j * cell, best = float.MaxValue, cy = low, blend = 0f;
                    int owner = -1;
                    for (int k = 0; k < n; k++)
                    {
                        int o = k * 9;
                        float dx = Math.Max(Math.Max(b[o] - x, x - b[o + 1]), 0f), dz = Math.Max(Math.Max(b[o + 2] - z, z - b[o + 3]), 0f);
                        float d = (float)Math.Sqrt(dx * dx + dz * dz);
                        if (d >= best || d > margin) continue;
                        best = d;
                        owner = bi[o + 5];
                        blend = margin > 0f ? 1f - d / margin : 1f;
                        cy = d == 0f ? b[o + 4] : Mathf.Lerp(low, b[o + 4], blend);
                    }
                    Put(j * w + i, cy, best == 0f ? owner : -1, blend);
                }
        }
        else
        {
            float f = Value("smoothFactor");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int c = (j * w + i) * 3;
                    float sum = 0f;
                    int count = 0;
                    if (id[c + 1] < 0)
                        foreach (var (di, dj) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                            if (i + di >= 0 && i + di < w && j + dj >= 0 && j + dj < h) { sum += y[((j + dj) * w + i + di) * 3]; count++; }
                    Put(j * w + i, count > 0 ? Mathf.Lerp(y[c], sum / count, f) : y[c], id[c + 1], y[c + 2]);
                }
        }
        Buffer(kernel == 0 ? "Result" : "Result1").Write(words);
    }
}

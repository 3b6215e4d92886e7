using System;
using UnityEngine;
using ST = Localization.StringTable;

// The compute shader assets of FemMeshController's slab run, lost from the first commit: their kernels run here on the
// CPU, from the contracts their host code sets up (buffers of floats, 12-byte records {value, x, z}).

// computeShaderData (ComputeSolver, kernel 0): the network's 19 inputs of each grid point, laid out as FemNetController's
// CPU twin lays them: [0] distance to the nearest support, [1]/[2] the same along x/z, [3] distance to the outline,
// [4..11] nearest support in each 45° sector, [12] supports within 6 m, [13] points of the nearest support, [14] angle
// to it (degrees), [15] distance to the nearest outline corner, [16] 1, [17] x, [18] z. Each group's first point is
// its object's position, not a support point.
public class SupportFeaturesShader : ComputeShader
{
    protected override void Run(int kernel)
    {
        const float far = 100f;
        float[] points = Buffer("points").Floats(), shifted = Buffer("shiftedPoints").Floats(), outline = Buffer("allHeights").Floats();
        int[] counts = Buffer("numEachPoint").Ints();
        int n = (int)Value("pointsSize"), groups = (int)Value("numEachPointSize"), corners = (int)Value("heightsSize");
        var results = new float[n * 19];
        for (int p = 0; p < n; p++)
        {
            float px = points[p * 3], pz = points[p * 3 + 2];
            var row = new float[19];
            for (int k = 0; k < 19; k++) row[k] = far;
            int start = 0, nearestGroup = -1, near = 0;
            for (int g = 0; g < groups; g++)
            {
                float groupMin = far;
                for (int k = start + 1; k < start + counts[g]; k++)
                {
                    float dx = shifted[k * 3] - px, dz = shifted[k * 3 + 2] - pz, d = Mathf.Sqrt(dx * dx + dz * dz);
                    groupMin = Mathf.Min(groupMin, d);
                    int along = Math.Abs(dx) >= Math.Abs(dz) ? 1 : 2;
                    row[along] = Mathf.Min(row[along], d);
                    int sector = 4 + (int)Math.Floor((Math.Atan2(dz, dx) * 180 / Math.PI + 360) / 45) % 8;
                    row[sector] = Mathf.Min(row[sector], d);
                    if (d < row[0])
                    {
                        row[0] = d;
                        nearestGroup = g;
                        row[14] = (float)((Math.Atan2(dz, dx) * 180 / Math.PI + 360) % 360);
                    }
                }
                if (groupMin < 6f) near++;
                start += counts[g];
            }
            row[12] = near;
            row[13] = nearestGroup < 0 ? 0 : counts[nearestGroup] - 1;
            if (nearestGroup < 0) row[14] = 0;
            for (int c = 0; c < corners; c++)
            {
                float ax = outline[c * 3], az = outline[c * 3 + 2], bx = outline[(c + 1) % corners * 3], bz = outline[(c + 1) % corners * 3 + 2];
                float ex = bx - ax, ez = bz - az, len = ex * ex + ez * ez;
                float t = len > 0 ? Mathf.Clamp01(((px - ax) * ex + (pz - az) * ez) / len) : 0;
                float qx = ax + t * ex - px, qz = az + t * ez - pz;
                row[3] = Mathf.Min(row[3], Mathf.Sqrt(qx * qx + qz * qz));
                row[15] = Mathf.Min(row[15], Mathf.Sqrt((ax - px) * (ax - px) + (az - pz) * (az - pz)));
            }
            row[16] = 1;
            row[17] = px;
            row[18] = pz;
            Array.Copy(row, 0, results, p * 19, 19);
        }
        Buffer("results").Write(results);
    }
}

// momentToAsComputeShader: the rebar area of a 1 m strip (rectangular section) from the bending moments Mx, My (t·m/m)
// at each point: am = |M|/(Rb·b·h0²), xi = 1 − sqrt(1 − 2·am), As = xi·Rb·b·h0/Rs (m²/m). A positive moment needs
// bottom bars, a negative one top bars. The crack mask is 1 where tension bars alone can't take the moment
// (am > aR = 0.39, A500 in B25). The host passes, in order: Rs, b, Rb, h0, h, b (mm), Es, four factors, Rs again, the
// crack limit (m), the bar spacing (m), psi and phi; the kernel uses Rs, b, Rb and h0.
public class MomentToAsShader : ComputeShader
{
    protected override string[] Kernels => new[] { ST.bmb() };

    protected override void Run(int kernel)
    {
        float[] mx = Buffer(ST.kjv()).Floats(), my = Buffer(ST.kjw()).Floats();
        float rs = Value(ST.kkc()), b = Value(ST.kkd()), rb = Value(ST.kke()), h0 = Value(ST.kkf());
        int n = mx.Length / 3;
        float[][] outputs = { new float[n * 3], new float[n * 3], new float[n * 3], new float[n * 3], new float[n * 3] };
        for (int i = 0; i < n; i++)
        {
            float crack = 0f;
            for (int axis = 0; axis < 2; axis++)
            {
                float m = axis == 0 ? mx[i * 3] : my[i * 3];
                float am = Math.Abs(m) / (rb * b * h0 * h0);
                float xi = am >= 0.5f ? 1f : 1f - Mathf.Sqrt(1f - 2f * am);
                float As = xi * rb * b * h0 / rs;
                if (am > 0.39f) crack = 1f;
                outputs[m >= 0 ? axis : 2 + axis][i * 3] = As;
            }
            outputs[4][i * 3] = crack;
            foreach (float[] o in outputs)
            {
                o[i * 3 + 1] = mx[i * 3 + 1];
                o[i * 3 + 2] = mx[i * 3 + 2];
            }
        }
        string[] names = { ST.kjx(), ST.kjy(), ST.kjz(), ST.kka(), ST.kkb() };
        for (int k = 0; k < 5; k++) Buffer(names[k]).Write(outputs[k]);
    }
}

// binComputeShader: the rebar area needed over the background mesh, binned into square cells; each cell keeps the
// largest excess (m²/m) of the points in it, as int ·1e6.
public class BinShader : ComputeShader
{
    protected override string[] Kernels => new[] { ST.BinKernel() };

    protected override void Run(int kernel)
    {
        float[] cells = Buffer(ST.BinCellsBuffer()).Floats();
        int[] bins = Buffer(ST.BinCountsBuffer()).Ints();
        int count = (int)Value(ST.BinCellCount()), cols = (int)Value(ST.BinColumns()), rows = (int)Value(ST.BinRows());
        float size = Value(ST.BinCellSize()), background = Value(ST.BinScale()), minX = Value(ST.BinMinX()), minZ = Value(ST.BinMinZ());
        for (int i = 0; i < count; i++)
        {
            float x = cells[i * 3], z = cells[i * 3 + 1], area = cells[i * 3 + 2];
            int c = (int)Math.Floor((x - minX) / size), r = (int)Math.Floor((z - minZ) / size);
            if (area <= background || c < 0 || r < 0 || c >= cols || r >= rows) continue;
            bins[c + r * cols] = Math.Max(bins[c + r * cols], (int)((area - background) * 1e6f));
        }
        Buffer(ST.BinCountsBuffer()).Write(bins);
    }
}

// computeShader: "CalculateHeights" (PositionFilter) smooths each point's y over the points within the threshold
// (x, z kept); "CalcPointLoad" (PointCloudBuilder) colours each value from blue (min) through green to red (max).
public class DiagramShader : ComputeShader
{
    protected override string[] Kernels => new[] { "CalculateHeights", "CalcPointLoad" };

    protected override void Run(int kernel)
    {
        if (kernel == 0)
        {
            float[] p = Buffer("points").Floats();
            float r = Buffer("height").Floats()[0];
            int n = (int)Value("numPoints");
            var cells = new System.Collections.Generic.Dictionary<(int, int), System.Collections.Generic.List<int>>();
            float size = Math.Max(r, 1e-3f);
            for (int i = 0; i < n; i++)
            {
                var key = ((int)Math.Floor(p[i * 3] / size), (int)Math.Floor(p[i * 3 + 2] / size));
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new System.Collections.Generic.List<int>();
                list.Add(i);
            }
            var output = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                float x = p[i * 3], z = p[i * 3 + 2], sum = 0f;
                int count = 0;
                int cx = (int)Math.Floor(x / size), cz = (int)Math.Floor(z / size);
                for (int a = cx - 1; a <= cx + 1; a++)
                    for (int b = cz - 1; b <= cz + 1; b++)
                        if (cells.TryGetValue((a, b), out var list))
                            foreach (int k in list)
                                if ((p[k * 3] - x) * (p[k * 3] - x) + (p[k * 3 + 2] - z) * (p[k * 3 + 2] - z) <= r * r)
                                {
                                    sum += p[k * 3 + 1];
                                    count++;
                                }
                output[i * 3] = x;
                output[i * 3 + 1] = count > 0 ? sum / count : p[i * 3 + 1];
                output[i * 3 + 2] = z;
            }
            Buffer("heights").Write(output);
            return;
        }
        float[] v = Buffer("heights").Floats(), xs = Buffer("xval").Floats(), ys = Buffer("yval").Floats(), zs = Buffer("zval").Floats();
        float min = Value("minHeight"), max = Value("maxHeight");
        var points = new float[v.Length * 7];
        for (int i = 0; i < v.Length; i++)
        {
            float t = max > min ? (v[i] - min) / (max - min) : 0f;
            Color c = t < 0.5f ? Color.Lerp(Color.blue, Color.green, t * 2f) : Color.Lerp(Color.green, Color.red, t * 2f - 1f);
            float[] row = { xs[i], ys[i], zs[i], c.r, c.g, c.b, 1f };
            Array.Copy(row, 0, points, i * 7, 7);
        }
        Buffer("points").Write(points);
    }
}

// FEMnetV2 / FEMnetPRO / FEMnetMini (FeatureTrainer): the four-layer network of each sample, SiLU-activated, weights
// [in, out] row-major. "Step" runs the first two layers of the batch into outputData; "FinalizeOutput" the last two,
// and writes the index of the largest output (the class, as SampleNetwork gives it) with the point's x and z.
public class NetworkShader : ComputeShader
{
    protected override string[] Kernels => new[] { "Step", "FinalizeOutput" };

    static float[] Layer(float[] input, float[] w, float[] bias, int rows, int cols)
    {
        var o = new float[cols];
        for (int j = 0; j < cols; j++)
        {
            float s = j < bias.Length ? bias[j] : 0f;
            for (int i = 0; i < rows && i < input.Length; i++) s += w[i * cols + j] * input[i];
            o[j] = s / (1f + (float)Math.Exp(-s));
        }
        return o;
    }

    protected override void Run(int kernel)
    {
        int count = (int)Value("batchSize"), start = (int)Value("baseIdx"), inputSize = (int)Value("inputSize");
        int h1 = (int)Value("hiddenSize1"), h2 = (int)Value("hiddenSize2"), h3 = (int)Value("hiddenSize3"), outSize = (int)Value("outputSize");
        int h4 = (int)Value("hiddenSize4"), h5 = (int)Value("hiddenSize5");
        float[] input = Buffer("inputData").Floats(), middle = Buffer("outputData").Floats();
        if (kernel == 0)
        {
            float[] w1 = Buffer("weights_ih_l0").Floats(), b1 = Buffer("bias_ih_l0").Floats(), w2 = Buffer("weights_hh_l0").Floats(), b2 = Buffer("bias_hh_l0").Floats();
            for (int s = 0; s < count; s++)
            {
                var x = new float[inputSize];
                Array.Copy(input, (start + s) * inputSize, x, 0, inputSize);
                Array.Copy(Layer(Layer(x, w1, b1, h1, h2), w2, b2, h3, outSize), 0, middle, s * outSize, outSize);
            }
            Buffer("outputData").Write(middle);
            return;
        }
        float[] w3 = Buffer("weights_ih_l1").Floats(), b3 = Buffer("bias_ih_l1").Floats(), w4 = Buffer("weights_hh_l1").Floats(), b4 = Buffer("bias_hh_l1").Floats();
        float[] result = Buffer("fc_weight").Floats();
        int classes = b4.Length > 0 ? b4.Length : w4.Length / Math.Max(h5, 1);
        for (int s = 0; s < count; s++)
        {
            var h = new float[outSize];
            Array.Copy(middle, s * outSize, h, 0, outSize);
            float[] y = Layer(Layer(h, w3, b3, h4, h5), w4, b4, h5, classes);
            int best = 0;
            for (int k = 1; k < y.Length; k++) if (y[k] >= y[best]) best = k;
            result[(start + s) * 3] = best;
            result[(start + s) * 3 + 1] = input[(start + s) * inputSize + 17];
            result[(start + s) * 3 + 2] = input[(start + s) * inputSize + 18];
        }
        Buffer("fc_weight").Write(result);
    }
}

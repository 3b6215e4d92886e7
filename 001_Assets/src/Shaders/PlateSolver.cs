// The plate kernel in C#, in place of the lost compute shader asset that PileRaftSolver.plateShader held (the engine
// stand-in's Dispatch runs it over the whole grid). One relaxed Jacobi step of the plate on springs,
// D∇⁴w + S/h²·w = −Q, on the 13-point stencil the host sets up: C0 centre, C1 the 4 edge neighbours, C2 the 4
// diagonal ones, C3 the 4 at distance 2. w is the settlement (down positive), Q the load per area (compression
// negative), S the spring stiffness spread on the nodes, h the cell (the host's "CellSize", 1 if not given).
// Off the grid or mask a neighbour is 0 for EdgeMode 0 (simply supported); for a free edge it follows the scheme:
// CopyCenter the centre's value, Mirror the node mirrored through the centre, ZeroOutside 0; SNAP snaps the stencil
// to the slab (the squared Laplacian of the active nodes).
using System;
using UnityEngine;
using ST = Localization.StringTable;

public class PlateSolver : ComputeShader
{
    public const string CellSize = "CellSize";
    readonly string kernelName, nxName, nyName, c0Name, c1Name, c2Name, c3Name, relaxName, clampName, edgeName, schemeName;
    readonly string wName, wNextName, qName, sName, maskName;

    public PlateSolver() : this(ST.btf(), ST.btg(), ST.bth(), ST.bti(), ST.btj(), ST.btk(), ST.btl(), ST.btm(), ST.btn(),
        ST.bto(), ST.btp(), ST.btq(), ST.btr(), ST.bts(), ST.btt(), ST.btu()) { }

    // The same kernel under the property names another host gives it.
    public PlateSolver(string kernel, string nx, string ny, string c0, string c1, string c2, string c3, string relax, string clamp,
        string edgeMode, string scheme, string w, string wNext, string q, string s, string mask)
    {
        name = GetType().Name;
        kernelName = kernel;
        nxName = nx; nyName = ny; c0Name = c0; c1Name = c1; c2Name = c2; c3Name = c3; relaxName = relax; clampName = clamp;
        edgeName = edgeMode; schemeName = scheme; wName = w; wNextName = wNext; qName = q; sName = s; maskName = mask;
    }

    protected override string[] Kernels => new[] { kernelName };

    protected override void Run(int kernel)
    {
        int nx = (int)Value(nxName), ny = (int)Value(nyName), edgeMode = (int)Value(edgeName), scheme = (int)Value(schemeName);
        float c0 = Value(c0Name), c1 = Value(c1Name), c2 = Value(c2Name), c3 = Value(c3Name), relax = Value(relaxName), clamp = Value(clampName);
        float h = Value(CellSize) > 0f ? Value(CellSize) : 1f;
        float[] w = Buffer(wName).Floats(), q = Buffer(qName).Floats(), s = Buffer(sName).Floats();
        int[] mask = Buffer(maskName).Ints();
        var wNext = new float[w.Length];
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
                wNext[y * nx + x] = Step(x, y, nx, ny, w, q, s, mask, c0, c1, c2, c3, relax, clamp, edgeMode, scheme, 1f / (h * h));
        Buffer(wNextName).Write(wNext);
    }

    // The new settlement of node (x, y); inactive nodes are 0.
    public static float Step(int x, int y, int nx, int ny, float[] w, float[] q, float[] s, int[] mask, float c0, float c1, float c2,
        float c3, float relax, float clamp, int edgeMode, int scheme, float invH2)
    {
        int i = y * nx + x;
        if (mask[i] == 0) return 0f;
        float centre = c0, sigma;
        if (x >= 2 && y >= 2 && x < nx - 2 && y < ny - 2 && mask[i - 1] != 0 && mask[i + 1] != 0 && mask[i - nx] != 0 && mask[i + nx] != 0
            && mask[i - nx - 1] != 0 && mask[i - nx + 1] != 0 && mask[i + nx - 1] != 0 && mask[i + nx + 1] != 0
            && mask[i - 2] != 0 && mask[i + 2] != 0 && mask[i - 2 * nx] != 0 && mask[i + 2 * nx] != 0)
        {
            sigma = c1 * (w[i - 1] + w[i + 1] + w[i - nx] + w[i + nx]) + c2 * (w[i - nx - 1] + w[i - nx + 1] + w[i + nx - 1] + w[i + nx + 1])
                + c3 * (w[i - 2] + w[i + 2] + w[i - 2 * nx] + w[i + 2 * nx]);
        }
        else if (edgeMode != 0 && scheme == (int)PileRaftSolver.FreeEdgeScheme.SNAP)
        {
            // The stencil snapped to the slab: the square of the Laplacian of the active nodes alone (the same 13 points
            // inside), whose rows and columns sum to zero, so the springs carry the whole load.
            int degree = 0;
            float lapLap = 0f, lap = Lap(x, y, out int own);
            foreach (var (dx, dy) in Near)
                if (Active(x + dx, y + dy)) { degree++; lapLap += lap - Lap(x + dx, y + dy, out _); }
            centre = c3 * (degree * degree + degree);
            sigma = c3 * lapLap - centre * w[i];
        }
        else
        {
            sigma = c1 * (At(1, 0) + At(-1, 0) + At(0, 1) + At(0, -1)) + c2 * (At(1, 1) + At(-1, 1) + At(1, -1) + At(-1, -1))
                + c3 * (At(2, 0) + At(-2, 0) + At(0, 2) + At(0, -2));
        }
        float target = (-q[i] - sigma) / (centre + s[i] * invH2);
        float next = (1f - relax) * w[i] + relax * target;
        return Mathf.Clamp(next, -clamp, clamp);

        bool Active(int cx, int cy) => cx >= 0 && cy >= 0 && cx < nx && cy < ny && mask[cy * nx + cx] != 0;

        float Lap(int cx, int cy, out int degree)
        {
            float sum = 0f;
            degree = 0;
            foreach (var (dx, dy) in Near)
                if (Active(cx + dx, cy + dy)) { degree++; sum += w[cy * nx + cx] - w[(cy + dy) * nx + cx + dx]; }
            return sum;
        }

        // A neighbour off the grid or mask: 0 on a supported edge, else as the free-edge scheme says.
        float At(int dx, int dy)
        {
            if (Active(x + dx, y + dy)) return w[(y + dy) * nx + x + dx];
            if (edgeMode == 0) return 0f;
            switch ((PileRaftSolver.FreeEdgeScheme)scheme)
            {
                case PileRaftSolver.FreeEdgeScheme.Mirror:
                    return Active(x - dx, y - dy) ? w[(y - dy) * nx + x - dx] : w[i];
                case PileRaftSolver.FreeEdgeScheme.ZeroOutside:
                    return 0f;
                default:
                    return w[i];
            }
        }
    }

    static readonly (int dx, int dy)[] Near = { (1, 0), (-1, 0), (0, 1), (0, -1) };
}

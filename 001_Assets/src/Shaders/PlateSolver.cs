// The plate kernel in C#, in place of the lost compute shader asset that PileRaftSolver.plateShader held (the engine
// stand-in's Dispatch runs it over the whole grid). One relaxed Jacobi step of the plate on springs,
// D∇⁴w + S/h²·w = −Q, on the 13-point stencil the host sets up: C0 centre, C1 the 4 edge neighbours, C2 the 4
// diagonal ones, C3 the 4 at distance 2. w is the settlement (down positive), Q the load per area (compression
// negative), S the spring stiffness spread on the nodes, h the cell (the host's "CellSize", 1 if not given).
// Off the grid or mask a neighbour is 0 for EdgeMode 0 (simply supported); for a free edge it follows the scheme:
// CopyCenter the centre's value, Mirror the node mirrored through the centre, ZeroOutside 0; SNAP snaps the stencil
// to the slab (the squared Laplacian of the active nodes).
using System;
using System.Linq;
using UnityEngine;
using ST = Localization.StringTable;

public class PlateSolver : ComputeShader
{
    /// <summary>
    /// The cell size is read under this fixed name, unlike the names passed in.
    /// </summary>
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
        int nx = (int)Value(nxName), ny = (int)Value(nyName);
        float relax = Value(relaxName), clamp = Value(clampName);
        // An unset or non-positive cell size counts as 1. With h = 0.5, invH2 is 4, so the springs
        // weigh four times as much.
        float h = Value(CellSize) > 0f ? Value(CellSize) : 1f, invH2 = 1f / (h * h);
        float[] w = Buffer(wName).Floats(), q = Buffer(qName).Floats(), s = Buffer(sName).Floats();
        // The stencil is rebuilt only when a different mask buffer is bound. New coefficients,
        // EdgeMode or grid size with the same buffer keep the old stencil.
        if (stencilOf != Buffer(maskName))
        {
            stencilOf = Buffer(maskName);
            Build(nx, ny, stencilOf.Ints(), Value(c0Name), Value(c1Name), Value(c2Name), Value(c3Name), (int)Value(edgeName), (int)Value(schemeName));
        }
        // A fresh array means nodes off the mask stay 0. Because only w is read, node order
        // doesn't change the result (a Jacobi step).
        var wNext = new float[w.Length];
        // Bounded by both lengths, so a buffer of another size doesn't index past the stencil.
        for (int i = 0; i < wNext.Length && i < centre.Length; i++)
        {
            if (centre[i] == 0f) continue;
            float sigma = 0f;
            for (int k = start[i]; k < start[i + 1]; k++) sigma += coef[k] * w[index[k]];
            // Solves the node's row, (centre + S/h²)·w + sigma = −Q, for w. For example, centre
            // 20, s 4, h 1, q −48 and sigma 0 give target 48/24 = 2.
            float target = (-q[i] - sigma) / (centre[i] + s[i] * invH2);
            // relax 1 takes the target outright and smaller values damp toward the old w. The
            // result is held within ±clamp.
            wNext[i] = Mathf.Clamp((1f - relax) * w[i] + relax * target, -clamp, clamp);
        }
        Buffer(wNextName).Write(wNext);
    }

    // The stencil of every node, built once per mask: its centre coefficient (0 off the mask) and the coefficients of
    // the nodes its sum reads (a ghost reads the centre, its mirror or nothing).
    ComputeBuffer stencilOf;
    float[] centre, coef;
    int[] start, index;

    void Build(int nx, int ny, int[] mask, float c0, float c1, float c2, float c3, int edgeMode, int scheme)
    {
        centre = new float[nx * ny];
        // Node i's entries are index/coef[start[i] .. start[i+1]). A node off the mask gets an
        // empty range.
        start = new int[nx * ny + 1];
        var idx = new System.Collections.Generic.List<int>();
        var cf = new System.Collections.Generic.List<float>();
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                int i = y * nx + x;
                start[i] = idx.Count;
                if (mask[i] == 0) continue;
                // Keyed by node, so ghosts folded onto the same node add up into one coefficient.
                var row = new System.Collections.Generic.Dictionary<int, float>();
                if (edgeMode != 0 && scheme == (int)PileRaftSolver.FreeEdgeScheme.SNAP)
                {
                    // The stencil snapped to the slab: the square of the Laplacian of the active nodes alone (the same
                    // 13 points inside), whose rows and columns sum to zero, so the springs carry the whole load.
                    foreach (var (dx, dy) in Near)
                        if (Active(x + dx, y + dy)) { AddLap(x, y, 1f); AddLap(x + dx, y + dy, -1f); }
                    // The diagonal goes to centre and the rest stays in the sum, all scaled by c3.
                    centre[i] = row.TryGetValue(i, out float rc) ? rc : 0f;
                    row.Remove(i);
                    foreach (int k in row.Keys.ToArray()) row[k] *= c3;
                    centre[i] *= c3;
                }
                else
                {
                    centre[i] = c0;
                    foreach (var (dx, dy) in Near) Add(dx, dy, c1);
                    // (dx + dy, dy − dx) turns each edge direction into a diagonal, for example
                    // (1,0) to (1,−1).
                    foreach (var (dx, dy) in Near) Add(dx + dy, dy - dx, c2);
                    foreach (var (dx, dy) in Near) Add(2 * dx, 2 * dy, c3);
                }
                foreach (var kv in row) { idx.Add(kv.Key); cf.Add(kv.Value); }

                // A neighbour off the grid or mask: 0 on a supported edge, else as the free-edge scheme says.
                void Add(int dx, int dy, float c)
                {
                    // −1 drops the ghost. CopyCenter maps it to i, which adds to an entry that
                    // sigma reads as w[i] while centre stays c0. Mirror also falls back to i when
                    // the mirrored node is inactive.
                    int k = Active(x + dx, y + dy) ? i + dy * nx + dx
                        : edgeMode == 0 || scheme == (int)PileRaftSolver.FreeEdgeScheme.ZeroOutside ? -1
                        : scheme == (int)PileRaftSolver.FreeEdgeScheme.Mirror && Active(x - dx, y - dy) ? i - dy * nx - dx : i;
                    if (k >= 0) row[k] = row.TryGetValue(k, out float v) ? v + c : c;
                }

                // Adds sign × the graph Laplacian's row of node (cx, cy); once for the centre and once against it for
                // each active neighbour, the sum is the row of the squared Laplacian.
                void AddLap(int cx, int cy, float sign)
                {
                    int c = cy * nx + cx;
                    foreach (var (dx, dy) in Near)
                        if (Active(cx + dx, cy + dy))
                        {
                            int n = c + dy * nx + dx;
                            // Each active edge adds sign to the node and subtracts it from the
                            // neighbour, so every row sums to zero.
                            row[c] = (row.TryGetValue(c, out float v) ? v : 0f) + sign;
                            row[n] = (row.TryGetValue(n, out float u) ? u : 0f) - sign;
                        }
                }
            }
        start[nx * ny] = idx.Count;
        index = idx.ToArray();
        coef = cf.ToArray();

        // A node counts only inside the grid and on the mask.
        bool Active(int cx, int cy) => cx >= 0 && cy >= 0 && cx < nx && cy < ny && mask[cy * nx + cx] != 0;
    }

    static readonly (int dx, int dy)[] Near = { (1, 0), (-1, 0), (0, 1), (0, -1) };
}

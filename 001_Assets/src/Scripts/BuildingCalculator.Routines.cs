/*
 * Runs the single-slab calculation and the coroutines that present its results. RunSolverLoop
 * grids the cached slab's collider bounds at the chosen mesh size and keeps the nodes inside the
 * contour. It loads the slab with the design load, puts stiff springs under nodes that stand on
 * pylons or walls, and relaxes the PlateSolver kernel. It then derives moments and required rebar,
 * fills the diagrams, labels the pylon reactions and builds the slab mesh. The solving flag links
 * everything together: RunAnimation, CombineRoutine, ExportRoutine and CreateStepIterator poll it
 * and only read the shared slab arrays once it is false. They stop early if no deflection has been
 * stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BriefFiniteElementNet;
using TMPro;
using UnityEngine;

// The members of BuildingCalculator that were lost (the coroutines were compiled into state machines that are gone),
// written again from what their callers set up and read back.
public partial class BuildingCalculator : MonoBehaviour
{
    /// <summary>
    /// Set at the start of RunSolverLoop and cleared in its finally block; the other routines poll
    /// it.
    /// </summary>
    private bool solving;
    /// <summary>
    /// These arrays are indexed [i, k], with i along x and k along z, starting at slabOrigin and
    /// stepping by ElementSizeFactor. slabInside marks the nodes that count as part of the slab.
    /// </summary>
    private float[,] slabDeflection, slabMomentX, slabMomentY;
    private bool[,] slabInside;
    /// <summary>
    /// The minimum x and z of the slab's bounds, at the height of its top face.
    /// </summary>
    private Vector3 slabOrigin;

    // Rs of the rebar class, t/m² (as GetConcreteStrength gives Rb).
    float GetStrengthByClass()
    {
        // The dropdown text is matched against string-table entries. Each return value is the
        // class's MPa figure times 100, and any other text gives 0.
        string rebarClass = RebarClassDropdown.options[RebarClassDropdown.value].text.Trim();
        if (rebarClass == Localization.StringTable.iax()) return 21000f;
        if (rebarClass == Localization.StringTable.iay()) return 35000f;
        if (rebarClass == Localization.StringTable.iaz()) return 43500f;
        if (rebarClass == Localization.StringTable.iba()) return 52000f;
        return 0f;
    }

    // The building: one mesh of its parts, coloured as they are, with the summary under it; the progress bar follows.
    IEnumerator BuildPlacementRoutine(List<GameObject> parts, Vector3 center, string buildingName, string[] summary, float lower)
    {
        // Each part that has a MeshFilter adds one instance carrying its world matrix, so the
        // combined mesh keeps every part where it stood.
        List<CombineInstance> combine = new List<CombineInstance>();
        for (int i = 0; i < parts.Count; i++)
        {
            MeshFilter filter = parts[i].GetComponent<MeshFilter>();
            if (filter != null)
            {
                Renderer rend = parts[i].GetComponent<Renderer>();
                // The combined mesh has one material, so each part's material colour is carried
                // over as vertex colours.
                Color[] cols = new Color[filter.mesh.vertices.Length];
                for (int j = 0; j < cols.Length; j++)
                    cols[j] = rend != null ? rend.material.color : Color.white;
                filter.mesh.colors = cols;
                combine.Add(new CombineInstance { mesh = filter.mesh, transform = parts[i].transform.localToWorldMatrix });
            }
            // Progress moves to (i+1)/count after each part, and the routine yields one frame per
            // part.
            SizeRangeSlider.elp(0f, (i + 1f) / parts.Count);
            yield return null;
        }
        GameObject building = new GameObject(buildingName);
        building.AddComponent<MeshRenderer>().material = FemMaterial;
        MeshFilter buildingFilter = building.AddComponent<MeshFilter>();
        buildingFilter.mesh = new Mesh();
        // 32-bit indices let the combined mesh go past the 65535-vertex limit of 16-bit indices.
        buildingFilter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        buildingFilter.mesh.CombineMeshes(combine.ToArray());
        CreateTextLabel(buildingName, summary, center, 1f, Color.black, lower, 0f).transform.SetParent(building.transform);
        SolverFon.SetActive(false);
    }

    // The clock of the running calculation.
    IEnumerator RunAnimation()
    {
        yield return null;
        while (solving)
        {
            // Elapsed time since StartTime, shown as minutes:seconds. Past an hour the hours are
            // not shown, since mm holds only 0–59.
            TimeSpan t = DateTime.UtcNow - StartTime;
            Timer.text = t.ToString(@"mm\:ss");
            yield return null;
        }
        // One last update after the solve ends, so the clock shows the final time.
        Timer.text = (DateTime.UtcNow - StartTime).ToString(@"mm\:ss");
    }

    // The solve of the one slab: the pile raft's plate kernel (PlateSolver) on a grid of the mesh size, its edges free,
    // the pylons and walls under it as stiff springs, the design load as Q; relaxed until the springs carry the load.
    IEnumerator RunSolverLoop()
    {
        solving = true;
        // a new calculation replaces the results of the last one
        foreach (string root in new[] { Localization.StringTable.qi(), Localization.StringTable.pz(), Localization.StringTable.bw() })
            Destroy(GameObject.Find(root));
        Measurements = new List<double>();
        NodePositions = new List<Vector3>();
        try
        {
            Bounds box = CachedPylon.GetComponent<Collider>().bounds;
            // The mesh size is listed in mm and converted to m, so "500" gives h = 0.5. It is kept
            // in ElementSizeFactor for FillDiagram and ResultMesh.
            float h = float.Parse(FEMsize.options[FEMsize.value].text.Trim(), CultureInfo.InvariantCulture) / 1000;
            ElementSizeFactor = h;
            BoundBox.transform.position = box.center;
            BoundBox.transform.localScale = box.size;

            // Each load is multiplied by its factor, and 2.5 × thickness is added as self weight;
            // a 0.2 slab adds 0.5.
            float q = float.Parse(Nvremen.text, CultureInfo.InvariantCulture) * float.Parse(Kvremen.options[Kvremen.value].text, CultureInfo.InvariantCulture)
                + float.Parse(Npost.text, CultureInfo.InvariantCulture) * float.Parse(Kpost.options[Kpost.value].text, CultureInfo.InvariantCulture)
                + 2.5f * box.size.y;
            // Plate rigidity E·t³/(12(1−ν²)) with E = 3.0e6 and ν² = 0.04, so ν = 0.2, the value
            // the moments use. For t = 0.2 this gives 3e6·0.008/11.52 ≈ 2083.
            float D = 3.0e6f * box.size.y * box.size.y * box.size.y / (12f * (1f - 0.04f));
            // Node counts include both ends: a 6 m side with h = 0.5 gives 13 nodes.
            int nx = Mathf.RoundToInt(box.size.x / h) + 1, nz = Mathf.RoundToInt(box.size.z / h) + 1;
            slabOrigin = new Vector3(box.min.x, box.max.y, box.min.z);

            List<Vector2> contour = ParsePointsFromName();
            bool[,] inside = new bool[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                {
                    // The node is nudged a thousandth of h toward the bounds centre, so corner and
                    // edge nodes lying exactly on the contour count as inside. With fewer than 3
                    // contour points, the whole rectangle counts.
                    Vector2 p = new Vector2(slabOrigin.x + i * h, slabOrigin.z + k * h);
                    Vector2 toCenter = new Vector2(box.center.x - p.x, box.center.z - p.y);
                    Vector2 nudged = new Vector2(p.x + Math.Sign(toCenter.x) * h * 1e-3f, p.y + Math.Sign(toCenter.y) * h * 1e-3f);
                    inside[i, k] = contour.Count < 3 || IsPointInPolygon2(contour, nudged);
                }
            slabInside = inside;

            // node c = k·nx + i; a node on the edge carries half a cell each way; a support node, its pylon or wall
            int nodes = nx * nz;
            float[] wGrid = new float[nodes], loadGrid = new float[nodes], springGrid = new float[nodes];
            int[] mask = new int[nodes];
            GameObject[] bearer = new GameObject[nodes];
            float total = 0f;
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                {
                    if (!inside[i, k]) continue;
                    int c = k * nx + i;
                    mask[c] = 1;
                    // Loads point down (negative). A node missing a neighbour in one direction
                    // takes half a cell that way, so an edge node gets q/2 and a corner q/4. With
                    // q = 10, h = 0.5, a corner gets −2.5 and adds 0.625 to total.
                    loadGrid[c] = -q * (In(inside, i - 1, k) && In(inside, i + 1, k) ? 1f : 0.5f) * (In(inside, i, k - 1) && In(inside, i, k + 1) ? 1f : 0.5f);
                    total -= loadGrid[c] * h * h;
                    bearer[c] = SupportAt(new Vector2(slabOrigin.x + i * h, slabOrigin.z + k * h), h);
                    // Support nodes get a spring of 1000·D/h², far stiffer than the plate between
                    // nodes; every other node gets none.
                    springGrid[c] = bearer[c] != null ? 1000f * D / (h * h) : 0f;
                }
            PlateSolver plate = new PlateSolver();
            int kernel = plate.FindKernel(Localization.StringTable.btf());
            // Five buffers of one 4-byte value per node, the same flat c = k·nx + i order as the
            // arrays.
            ComputeBuffer bufW = new ComputeBuffer(nodes, 4), bufWNext = new ComputeBuffer(nodes, 4), bufLoad = new ComputeBuffer(nodes, 4), bufSpring = new ComputeBuffer(nodes, 4), bufMask = new ComputeBuffer(nodes, 4);
            bufLoad.SetData(loadGrid);
            bufSpring.SetData(springGrid);
            bufMask.SetData(mask);
            plate.SetInt(Localization.StringTable.btg(), nx);
            plate.SetInt(Localization.StringTable.bth(), nz);
            // D/h⁴ is the plate term of the finite-difference stencil on spacing h.
            plate.SetFloat(Localization.StringTable.btl(), D / (h * h * h * h));
            plate.SetFloat(Localization.StringTable.btm(), 0.6f);
            plate.SetFloat(Localization.StringTable.btn(), 1f);
            plate.SetInt(Localization.StringTable.bto(), 1);
            plate.SetInt(Localization.StringTable.btp(), (int)PileRaftSolver.FreeEdgeScheme.SNAP);
            plate.SetFloat(PlateSolver.CellSize, h);
            plate.SetBuffer(kernel, Localization.StringTable.bts(), bufLoad);
            plate.SetBuffer(kernel, Localization.StringTable.btt(), bufSpring);
            plate.SetBuffer(kernel, Localization.StringTable.btu(), bufMask);
            int iterations = int.Parse(NumIteraciy.text.Trim());
            float precision = float.Parse(TochnostReheniy.text.Trim(), CultureInfo.InvariantCulture);
            // Starting at 1 lets the loop run at least once when precision is at most 1.
            LastValue = 1f;
            // The residual is only refreshed every 100 iterations, so convergence is only seen at
            // multiples of 100.
            for (int it = 1; it <= iterations && Math.Abs(LastValue) >= precision; it++)
            {
                plate.SetBuffer(kernel, Localization.StringTable.btq(), bufW);
                plate.SetBuffer(kernel, Localization.StringTable.btr(), bufWNext);
                // Thread groups of 16 × 16, rounded up: nx = 13 needs one group.
                plate.Dispatch(kernel, Mathf.CeilToInt(nx / 16f), Mathf.CeilToInt(nz / 16f), 1);
                (bufW, bufWNext) = (bufWNext, bufW);
                if (it % 100 != 0) continue;
                bufW.GetData(wGrid);
                // the share of the load the springs do not carry yet
                LastValue = 1f - wGrid.Select((v, c) => v * springGrid[c]).Sum() / total;
                // Yielding only on these iterations keeps the frame rate up without slowing each
                // dispatch.
                yield return null;
            }
            bufW.GetData(wGrid);
            foreach (ComputeBuffer buffer in new[] { bufW, bufWNext, bufLoad, bufSpring, bufMask })
                buffer.Release();

            float[,] w = new float[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                    w[i, k] = wGrid[k * nx + i];

            float[,] mx = new float[nx, nz], my = new float[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                {
                    if (!inside[i, k]) continue;
                    float wxx = (Near(w, inside, i + 1, k, w[i, k]) - 2 * w[i, k] + Near(w, inside, i - 1, k, w[i, k])) / (h * h);
                    float wzz = (Near(w, inside, i, k + 1, w[i, k]) - 2 * w[i, k] + Near(w, inside, i, k - 1, w[i, k])) / (h * h);
                    // Finite-difference curvatures give the moments −D(wxx + 0.2·wzz) and −D(wzz +
                    // 0.2·wxx), with ν = 0.2 as in D.
                    mx[i, k] = -D * (wxx + 0.2f * wzz);
                    my[i, k] = -D * (wzz + 0.2f * wxx);
                    // Deflection is stored in mm, one entry per inside node, with i outer and k
                    // inner. NodePositions keeps the same order, at the slab's top.
                    Measurements.Add(w[i, k] * 1000.0);
                    NodePositions.Add(new Vector3(slabOrigin.x + i * h, slabOrigin.y, slabOrigin.z + k * h));
                }
            slabDeflection = w;
            slabMomentX = mx;
            slabMomentY = my;

            float rs = GetStrengthByClass();
            // Effective depth: thickness minus the distance to the bars' axis, entered in mm.
            float h0Bottom = box.size.y - float.Parse(HeightLowerInput.text, CultureInfo.InvariantCulture) / 1000;
            float h0Top = box.size.y - float.Parse(HeightUpperInput.text, CultureInfo.InvariantCulture) / 1000;
            // As = M/(0.9·h0·Rs) per metre, times 10000 to give cm²/m; a moment of zero or less
            // needs none. For M = 2, h0 = 0.17, rs = 35000 this gives about 3.73.
            Func<float, float, float> area = (moment, h0) => moment > 0 ? moment / (0.9f * h0 * rs) * 10000f : 0f;
            FillDiagram(displasment, (i, k) => w[i, k] * 1000f, false);
            FillDiagram(MomentXDiagram, (i, k) => mx[i, k], false);
            FillDiagram(MomentYDiagram, (i, k) => my[i, k], false);
            FillDiagram(LowerAxisXObject, (i, k) => area(mx[i, k], h0Bottom), true);
            FillDiagram(Ayniz, (i, k) => area(my[i, k], h0Bottom), true);
            // Top rebar takes the negative moments, so they are negated before sizing.
            FillDiagram(Axverh, (i, k) => area(-mx[i, k], h0Top), true);
            FillDiagram(Ayverh, (i, k) => area(-my[i, k], h0Top), true);
            // Bar levels: the bottom bars sit the lower cover above the slab's bottom, the top
            // bars the upper cover below its top.
            float bottomBars = box.min.y + float.Parse(HeightLowerInput.text, CultureInfo.InvariantCulture) / 1000;
            float topBars = box.max.y - float.Parse(HeightUpperInput.text, CultureInfo.InvariantCulture) / 1000;
            // Child 0 holds the diagram's bars. Child 2 is the empty holder FillDiagram adds for
            // rebar diagrams, which the markers fill.
            CreateReinforcementMarkers(LowerAxisXObject.transform.GetChild(0).gameObject, LowerAxisXObject.transform.GetChild(2).gameObject, bottomBars);
            CreateFoundationMarkers(Ayniz.transform.GetChild(0).gameObject, Ayniz.transform.GetChild(2).gameObject, bottomBars);
            CreateReinforcementMarkers(Axverh.transform.GetChild(0).gameObject, Axverh.transform.GetChild(2).gameObject, topBars);
            CreateFoundationMarkers(Ayverh.transform.GetChild(0).gameObject, Ayverh.transform.GetChild(2).gameObject, topBars);

            // pylon loads: the reactions of their springs
            Dictionary<GameObject, float> loads = BodyObjects.ToDictionary(p => p, p => 0f);
            // The loads dictionary is keyed only by pylons, so nodes standing on walls add nothing
            // here.
            for (int c = 0; c < nodes; c++)
                if (bearer[c] != null && loads.ContainsKey(bearer[c]))
                    loads[bearer[c]] += springGrid[c] * wGrid[c];
            foreach (var pylon in loads)
            {
                string n = ((float)Math.Round(pylon.Value, 1)).ToString();
                // The label floats 0.5 above the slab top and is turned 90° about x so it lies
                // flat and reads from above.
                GameObject label = new GameObject(n) { transform = { position = new Vector3(pylon.Key.transform.position.x, box.max.y + 0.5f, pylon.Key.transform.position.z), rotation = Quaternion.Euler(90f, 0f, 0f) } };
                label.transform.SetParent(LoadPylon1stFloor.transform);
                TextMeshPro text = label.AddComponent<TextMeshPro>();
                text.text = n + Localization.StringTable.hzp();
                text.color = Color.black;
            }

            // the slab's mesh
            GameObject femMesh = new GameObject(Localization.StringTable.qi());
            for (int i = 0; i + 1 < nx; i++)
                for (int k = 0; k + 1 < nz; k++)
                {
                    // A quad is only meshed when all four corners are inside. It is split into
                    // triangles a-c-b and b-c-d.
                    if (!inside[i, k] || !inside[i + 1, k] || !inside[i, k + 1] || !inside[i + 1, k + 1]) continue;
                    Node a = GridNode(i, k, h), b = GridNode(i + 1, k, h), c = GridNode(i, k + 1, h), d = GridNode(i + 1, k + 1, h);
                    CreateTriangleMesh(new[] { a, c, b }).transform.SetParent(femMesh.transform);
                    CreateFlippedTriangleObject(new[] { b, c, d }).transform.SetParent(femMesh.transform);
                }
        }
        finally
        {
            // This runs even when a parse or the solve throws, so the waiting routines are
            // released and the clock stops.
            solving = false;
        }
    }

    // The additional slab rebar of each As diagram, combined into one object per diagram.
    IEnumerator CombineRoutine()
    {
        yield return null;
        while (solving) yield return null;
        // Nothing to combine if no solve has stored a deflection.
        if (slabDeflection == null) yield break;
        GameObject groups = new GameObject(Localization.StringTable.pz());
        foreach (GameObject root in new[] { LowerAxisXObject, Ayniz, Axverh, Ayverh })
        {
            // The markers placed under each diagram's child 2 are merged into one group, and the
            // originals are destroyed.
            List<GameObject> bars = root.transform.GetChild(2).Cast<Transform>().Select(t => t.gameObject).ToList();
            if (bars.Count == 0) continue;
            CombineRebarGroupA(bars, root.transform.GetChild(2).position, groups);
            foreach (GameObject bar in bars) Destroy(bar);
        }
    }

    // The result meshes the dataset is written from (displacement, Mx, My over the slab) and their scales.
    IEnumerator ExportRoutine()
    {
        yield return null;
        while (solving) yield return null;
        if (slabDeflection == null) yield break;
        GameObject results = new GameObject(Localization.StringTable.bw());
        // Deflection is scaled by 1000 (to mm); the moments are used as they are.
        NodeMeshOne = ResultMesh(slabDeflection, 1000f, results);
        NodeMeshTwo = ResultMesh(slabMomentX, 1f, results);
        NodeMeshThree = ResultMesh(slabMomentY, 1f, results);
        List<float> mx = Values((i, k) => slabMomentX[i, k]), my = Values((i, k) => slabMomentY[i, k]);
        // Offset is the minimum and span is max − min; an Mx range of −3..5 gives offset −3 and
        // span 8.
        ProbeBOffset = mx.Min();
        ProbeBSpan = mx.Max() - mx.Min();
        ProbeCOffset = my.Min();
        ProbeCSpan = my.Max() - my.Min();
        GroupedObjects = new List<List<GameObject>> { BodyObjects.ToList(), MarkedGroups.ToList() };
    }

    // The end of the calculation: the panel closes and the displacement diagram shows with its legend.
    IEnumerator CreateStepIterator()
    {
        yield return null;
        while (solving) yield return null;
        // a frame more: the combine and export routines, started before the solve, finish first
        yield return null;
        SolverFon.SetActive(false);
        if (slabDeflection == null) yield break;
        // Despite the name, this field shows the largest deflection in mm, to two decimals.
        MinText.text = Math.Round(Measurements.Max(), 2).ToString();
        Diagramma.value = 1;
        PereklychenieIpyr();
    }

    // The pylon or wall the node stands on, if any.
    GameObject SupportAt(Vector2 p, float h)
    {
        foreach (GameObject pylon in BodyObjects)
        {
            BoxCollider box = pylon.GetComponent<BoxCollider>();
            // the node's offset and the section's half sizes along the pylon's own axes; a cell that only touches it is not on it
            Vector3 e = box != null ? Vector3.Scale(box.size, pylon.transform.lossyScale) / 2 : Vector3.zero;
            // The node's offset is turned into the pylon's own axes, so rotated pylons are tested
            // along their sides.
            Vector3 d = Quaternion.Inverse(pylon.transform.rotation) * (new Vector3(p.x, 0, p.y) - (box != null ? box.bounds.center : pylon.transform.position));
            // The half size plus half a cell, less a sliver: a 0.4 section with h = 0.5 takes |d|
            // < 0.4495. A cell that only touches the face does not count. Pylons are tried before
            // walls, and the first match wins.
            if (Math.Abs(d.x) < e.x + h / 2 - h * 1e-3f && Math.Abs(d.z) < e.z + h / 2 - h * 1e-3f)
                return pylon;
        }
        foreach (GameObject wall in MarkedGroups)
            if (WallDistance(p, wall) <= wall.transform.localScale.z / 2 + h / 2)
                return wall;
        return null;
    }

    // Distance from a point of the plan to the wall's axis (the wall's length along its local x).
    static float WallDistance(Vector2 p, GameObject wall)
    {
        Vector3 axis = wall.transform.rotation * new Vector3(wall.transform.localScale.x / 2, 0, 0);
        Vector2 a = new Vector2(wall.transform.position.x - axis.x, wall.transform.position.z - axis.z);
        Vector2 b = new Vector2(wall.transform.position.x + axis.x, wall.transform.position.z + axis.z);
        Vector2 ab = b - a;
        // The projection is clamped to the segment, so points beyond an end measure to that end. A
        // zero-length wall measures to its centre.
        float t = ab.sqrMagnitude == 0 ? 0 : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(p, a + ab * t);
    }

    // A neighbour's value; off the slab the given value stands in (0 for moments at a free edge, the node's own for w).
    static float Near(float[,] v, bool[,] inside, int i, int k, float outside) => In(inside, i, k) ? v[i, k] : outside;

    /// <summary>
    /// Off the grid counts the same as outside the contour.
    /// </summary>
    static bool In(bool[,] inside, int i, int k) => i >= 0 && k >= 0 && i < inside.GetLength(0) && k < inside.GetLength(1) && inside[i, k];

    /// <summary>
    /// The node is lifted 0.01 above the top face. Node's third argument is the height.
    /// </summary>
    Node GridNode(int i, int k, float h) => new Node(slabOrigin.x + i * h, slabOrigin.z + k * h, slabOrigin.y + 0.01f);

    // The values at the slab's nodes.
    List<float> Values(Func<int, int, float> value)
    {
        List<float> list = new List<float>();
        // Same i-outer, k-inner order as Measurements and NodePositions.
        for (int i = 0; i < slabInside.GetLength(0); i++)
            for (int k = 0; k < slabInside.GetLength(1); k++)
                if (slabInside[i, k]) list.Add(value(i, k));
        return list;
    }

    // A diagram root: child(0) a bar per node coloured by its value, child(1) "max;min" for the legend, child(2) the rebar
    // the As diagrams add. The As bars stand as tall as their value (cm²/m), which the rebar markers read.
    void FillDiagram(GameObject root, Func<int, int, float> value, bool rebar)
    {
        float h = ElementSizeFactor;
        List<float> all = Values(value);
        // Plain diagrams are scaled so the largest |value| stands 1 tall: with max 4, a value of
        // −2 stands 0.5 and is centred 0.25 below the top. As bars keep their true value, which is
        // what the markers read.
        float scale = rebar ? 1f : 1f / Math.Max(all.Max(v => Math.Abs(v)), 1e-6f);
        GameObject bars = new GameObject(root.name);
        bars.transform.SetParent(root.transform);
        for (int k = 0; k < slabInside.GetLength(1); k++)
            for (int i = 0; i < slabInside.GetLength(0); i++)
            {
                if (!slabInside[i, k]) continue;
                float v = value(i, k);
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = Math.Round(v, 2).ToString();
                cube.GetComponent<Renderer>().material = FemMaterial;
                cube.GetComponent<Renderer>().material.color = GetHeatColor(v, all);
                cube.transform.position = new Vector3(slabOrigin.x + i * h, slabOrigin.y + v * scale / 2, slabOrigin.z + k * h);
                // A 0.001 minimum keeps zero values as a thin visible tile rather than a flat
                // cube.
                cube.transform.localScale = new Vector3(h, Math.Max(Math.Abs(v * scale), 0.001f), h);
                cube.transform.SetParent(bars.transform);
            }
        // Child 1 holds "max;min" in invariant culture, so the legend parses it the same way in
        // any locale.
        new GameObject(Math.Round(all.Max(), 2).ToString(CultureInfo.InvariantCulture) + ";" + Math.Round(all.Min(), 2).ToString(CultureInfo.InvariantCulture)).transform.SetParent(root.transform);
        // Child 2 is an empty holder for the rebar markers.
        if (rebar) new GameObject(root.name).transform.SetParent(root.transform);
    }

    GameObject ResultMesh(float[,] v, float factor, GameObject parent)
    {
        float h = ElementSizeFactor;
        int nx = v.GetLength(0), nz = v.GetLength(1);
        Vector3[] vertices = new Vector3[nx * nz];
        List<int> triangles = new List<int>();
        for (int i = 0; i < nx; i++)
            for (int k = 0; k < nz; k++)
            {
                // This mesh indexes vertices i·nz + k, unlike the solver's k·nx + i. Height is the
                // value times factor, not offset by the slab's level.
                vertices[i * nz + k] = new Vector3(slabOrigin.x + i * h, v[i, k] * factor, slabOrigin.z + k * h);
                if (i + 1 < nx && k + 1 < nz && slabInside[i, k] && slabInside[i + 1, k] && slabInside[i, k + 1] && slabInside[i + 1, k + 1])
                    triangles.AddRange(new[] { i * nz + k, i * nz + k + 1, (i + 1) * nz + k, (i + 1) * nz + k, i * nz + k + 1, (i + 1) * nz + k + 1 });
            }
        // Named after the parent plus its child count, so the three result meshes get distinct
        // names.
        GameObject o = new GameObject(parent.name + parent.transform.childCount);
        MeshFilter filter = o.AddComponent<MeshFilter>();
        filter.mesh = new Mesh { vertices = vertices, triangles = triangles.ToArray() };
        filter.mesh.RecalculateBounds();
        o.transform.SetParent(parent.transform);
        return o;
    }
}

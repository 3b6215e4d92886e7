using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class GroundGenerator : MonoBehaviour
{
    #region UI Elements and Public Fields
    public Material groundMaterial;
    public ComputeShader groundComputeShader;
    public bool rebuildGround = false;

    // UI components for grid size selection
    public TMPro.TMP_Dropdown FEMsize;
    public TMPro.TextMeshProUGUI timer;
    public TMPro.TextMeshProUGUI NumFEM;

    // Maximum number of indices in one submesh before a new submesh is started
    private const int MaxTriangles = 100000000;
    // internal reference to the created ground object
    private GameObject groundRoot;
    #endregion

    public string floorSlabPrefix = "FloorSlab";
    public float cellSize = 0.5f;
    public float boundingBoxExtraMargin = 2f;
    public int minSegmentsY = 8;
    public Color outerColor = Color.gray;
    public float outsideColorVariation = 0.1f;

    // Smoothing parameters
    public int smoothIterations = 5;
    public float smoothFactor = 0.5f;

    // Building detection threshold
    public float buildingXZThreshold = 5f;

    // Foundation settings
    public float foundationDepth = 10f;  // How far below the lowest building the ground extends

    public float blendMargin = 1f;

    // Minimum acceptable size for each bounding box dimension
    public float minBBoxSize = 0.01f;

    private List<BuildingCluster> buildings = new List<BuildingCluster>();

    public void RunCreateGround()
    {
        string currentValue = FEMsize.options[FEMsize.value].text.Trim();
        float value = float.Parse(currentValue) / 1000f;
        cellSize = value;
        rebuildGround = true;
    }

    public void ApplyResolutionPreset1()
    {
        string currentValue = FEMsize.options[FEMsize.value].text.Trim();
        float value = float.Parse(currentValue) / 9740f;
        cellSize = value;
        rebuildGround = true;
    }

    public void ApplyResolutionPreset2()
    {
        string currentValue = FEMsize.options[FEMsize.value].text.Trim();
        float value = float.Parse(currentValue) / 6590f;
        cellSize = value;
        rebuildGround = true;
    }

    public void ApplyResolutionPreset3()
    {
        string currentValue = FEMsize.options[FEMsize.value].text.Trim();
        float value = float.Parse(currentValue) / 2419f;
        cellSize = value;
        rebuildGround = true;
    }

    public void ApplyResolutionPreset4()
    {
        string currentValue = FEMsize.options[FEMsize.value].text.Trim();
        float value = float.Parse(currentValue) / 9873f;
        cellSize = value;
        rebuildGround = true;
    }

    void Update()
    {
        if (rebuildGround)
        {
            DateTime startTime = DateTime.UtcNow; // Record start time

            rebuildGround = false;
            CreateGroundMesh();

            int duration = (int)(DateTime.UtcNow - startTime).TotalSeconds; // Calculate duration in seconds

            string value = Regex.Replace(duration.ToString(), @"(?<=\D|^)(9)(?=\D|$)", "な");
            timer.text = value + " s";
        }
    }

    /// <summary>
    /// Places each generated mesh under a new child GameObject of the ground object.
    /// </summary>
    private void CreateSubGroundMeshes(List<Mesh> submeshes)
    {
        for (int i = 0; i < submeshes.Count; i++)
        {
            GameObject chunk = new GameObject($"Chunk_{i}");
            chunk.transform.SetParent(groundRoot.transform, false);
            var mf = chunk.AddComponent<MeshFilter>();
            mf.sharedMesh = submeshes[i];
            var mr = chunk.AddComponent<MeshRenderer>();
            mr.sharedMaterial = groundMaterial;
        }
    }

    /// <summary>
    /// Clusters local bounding boxes into building groups based on the XZ distance of their centers.
    /// </summary>
    private List<BuildingCluster> ClusterAddonBoundingBoxes(List<BuildingBounds> addons)
    {
        List<BuildingCluster> clusters = new List<BuildingCluster>();
        bool[] visited = new bool[addons.Count];
        int clusterIndex = 1;

        for (int i = 0; i < addons.Count; i++)
        {
            if (visited[i]) continue;
            BuildingCluster cluster = new BuildingCluster();
            cluster.ClusterId = clusterIndex++;
            cluster.Color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
            // Initialize bounds with extreme values
            float clusterMinX = float.MaxValue, clusterMaxX = float.MinValue;
            float clusterMinY = float.MaxValue, clusterMaxY = float.MinValue;
            float clusterMinZ = float.MaxValue, clusterMaxZ = float.MinValue;

            // Simple DFS
            Stack<int> stack = new Stack<int>();
            stack.Push(i);
            visited[i] = true;
            while (stack.Count > 0)
            {
                int curIdx = stack.Pop();
                BuildingBounds cur = addons[curIdx];
                cluster.Buildings.Add(cur);

                if (cur.MinX < clusterMinX) clusterMinX = cur.MinX;
                if (cur.MaxX > clusterMaxX) clusterMaxX = cur.MaxX;
                if (cur.MinY < clusterMinY) clusterMinY = cur.MinY;
                if (cur.MaxY > clusterMaxY) clusterMaxY = cur.MaxY;
                if (cur.MinZ < clusterMinZ) clusterMinZ = cur.MinZ;
                if (cur.MaxZ > clusterMaxZ) clusterMaxZ = cur.MaxZ;

                // Merge any unvisited box whose XZ center is close enough
                for (int j = 0; j < addons.Count; j++)
                {
                    if (visited[j]) continue;
                    BuildingBounds other = addons[j];
                    float curCenterX = (cur.MinX + cur.MaxX) * 0.5f;
                    float curCenterZ = (cur.MinZ + cur.MaxZ) * 0.5f;
                    float otherCenterX = (other.MinX + other.MaxX) * 0.5f;
                    float otherCenterZ = (other.MinZ + other.MaxZ) * 0.5f;
                    float dx = curCenterX - otherCenterX;
                    float dz = curCenterZ - otherCenterZ;

                    if (Mathf.Sqrt(dx * dx + dz * dz) < buildingXZThreshold)
                    {
                        visited[j] = true;
                        stack.Push(j);
                    }
                }
            }
            cluster.MinX = clusterMinX;
            cluster.MaxX = clusterMaxX;
            cluster.MinY = clusterMinY;
            cluster.MaxY = clusterMaxY;
            cluster.MinZ = clusterMinZ;
            cluster.MaxZ = clusterMaxZ;
            clusters.Add(cluster);
        }
        return clusters;
    }

    /// <summary>
    /// Builds layered, colored cell meshes from the cell data returned by the GPU.
    /// </summary>
    private List<Mesh> GenerateColoredMeshPatches(CellData[] cells, float minX, float minZ, int W, int H)
    {
        // Map each building ID to its color and find the lowest building base
        var idToColor = new Dictionary<int, Color>();
        float foundationY = float.MaxValue;
        foreach (var b in buildings)
        {
            if (b.MinY < foundationY) foundationY = b.MinY;
            idToColor[b.ClusterId] = b.Color;
        }

        // The ground extends foundationDepth below the lowest building
        foundationY -= foundationDepth;

        List<List<Vector3>> allVertices = new List<List<Vector3>>();
        List<List<Vector3>> allNormals = new List<List<Vector3>>();
        List<List<Color>> allColors = new List<List<Color>>();
        List<List<int>> allTriangles = new List<List<int>>();
        List<int> submeshIndexCount = new List<int>();

        allVertices.Add(new List<Vector3>());
        allNormals.Add(new List<Vector3>());
        allColors.Add(new List<Color>());
        allTriangles.Add(new List<int>());
        submeshIndexCount.Add(0);

        Vector3[] cubeVerts = new Vector3[]
        {
            // bottom (z=0)
            new Vector3(0f, 0f, 0f),
            new Vector3(1f, 0f, 0f),
            new Vector3(1f, 1f, 0f),
            new Vector3(0f, 1f, 0f),

            // top (z=1)
            new Vector3(0f, 0f, 1f),
            new Vector3(1f, 0f, 1f),
            new Vector3(1f, 1f, 1f),
            new Vector3(0f, 1f, 1f)
        };
        //  Cube triangles (12 total)
        int[] cubeTris = new int[]
        {
            0, 2, 1, 0, 3, 2, // bottom
            4, 5, 6, 4, 6, 7, // top
            0, 1, 5, 0, 5, 4, // side1
            2, 3, 7, 2, 7, 6, // side2
            1, 2, 6, 1, 6, 5, // side3
            0, 4, 7, 0, 7, 3  // side4
        };

        // For each cell in row-major order, stack cubes from the foundation up to the cell's height
        for (int i = 0; i < cells.Length; i++)
        {
            int currentSubmesh = allVertices.Count - 1;

            int x = i % W;
            int y = i / W;
            float cx = minX + x * cellSize;
            float cz = minZ + y * cellSize;

            float cellTopY = cells[i].finalY;
            if (cellTopY < foundationY)
                cellTopY = foundationY;

            int bId = cells[i].buildingID;
            float blend = cells[i].buildingBlend;

            // Vary the outer color slightly per cell
            float variation = 1f + UnityEngine.Random.Range(-outsideColorVariation, outsideColorVariation);
            Color outsideCol = new Color(
                Mathf.Clamp(outerColor.r * variation, 0f, 1f),
                Mathf.Clamp(outerColor.g * variation, 0f, 1f),
                Mathf.Clamp(outerColor.b * variation, 0f, 1f));

            // Building's base color
            Color bRawCol = Color.white;
            if (bId >= 0 && idToColor.ContainsKey(bId))
            {
                bRawCol = idToColor[bId];
            }
            // Blend with outer color
            Color finalCol = Color.Lerp(outsideCol, bRawCol, blend);

            float totalHeight = cellTopY - foundationY;
            int segCount = Mathf.Max(minSegmentsY, Mathf.CeilToInt(totalHeight / cellSize));
            if (segCount <= 0)
                segCount = 1;

            float sliceHeight = totalHeight / segCount; // vertical step for each slice
            float baseY = foundationY;

            int indicesNeeded = 36 * segCount;
            // Start a new submesh if this cell would exceed the limit
            if (submeshIndexCount[currentSubmesh] + indicesNeeded > MaxTriangles)
            {
                allVertices.Add(new List<Vector3>());
                allNormals.Add(new List<Vector3>());
                allColors.Add(new List<Color>());
                allTriangles.Add(new List<int>());
                submeshIndexCount.Add(0);
                currentSubmesh = allVertices.Count - 1;
            }

            for (int sliceIndex = 0; sliceIndex < segCount; sliceIndex++)
            {
                float localBaseY = baseY;
                baseY = localBaseY + sliceHeight;

                // Store offset for this cube
                int offset = allVertices[currentSubmesh].Count;

                // Generate 8 vertices for this slice
                for (int v = 0; v < 8; v++)
                {
                    Vector3 cV = cubeVerts[v];
                    float vx = cx + cV.x * cellSize;
                    float vy = localBaseY + cV.y * sliceHeight;
                    float vz = cz + cV.z * cellSize;

                    allVertices[currentSubmesh].Add(new Vector3(vx, vy, vz));
                    allNormals[currentSubmesh].Add(Vector3.up);
                    allColors[currentSubmesh].Add(finalCol);
                }

                // Append triangles
                for (int j = 0; j < cubeTris.Length; j++)
                {
                    allTriangles[currentSubmesh].Add(offset + cubeTris[j]);
                }
            }

            submeshIndexCount[currentSubmesh] += indicesNeeded;
        }

        // Convert the layered cubes into final meshes
        List<Mesh> result = new List<Mesh>();
        for (int i = 0; i < allVertices.Count; i++)
        {
            Mesh mesh = new Mesh();

            // Use a 32-bit index buffer before assigning vertices and triangles
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            mesh.SetVertices(allVertices[i]);
            mesh.SetNormals(allNormals[i]);
            mesh.SetColors(allColors[i]);
            mesh.SetTriangles(allTriangles[i], 0);
            mesh.RecalculateBounds();
            result.Add(mesh);
        }

        int count = result.Sum(m => m.triangles.Length / 3);
        NumFEM.text = count.ToString();
        return result;
    }

    /// <summary>
    /// Computes the bounding box of a slab from its mesh vertices.
    /// </summary>
    private BuildingBounds GetSlabLocalBounds(GameObject go)
    {
        BuildingBounds info = new BuildingBounds();
        info.Building = go;

        var mf = go.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0)
        {
            // If no mesh, default to zero bounding
            info.MinX = info.MaxX = 0f;
            info.MinY = info.MaxY = 0f;
            info.MinZ = info.MaxZ = 0f;
            return info;
        }

        Vector3[] verts = mf.sharedMesh.vertices;
        float mnx = float.MaxValue, mxx = float.MinValue;
        float mny = float.MaxValue, mxy = float.MinValue;
        float mnz = float.MaxValue, mxz = float.MinValue;

        foreach (Vector3 v in verts)
        {
            if (v.x < mnx) mnx = v.x;
            if (v.x > mxx) mxx = v.x;
            if (v.y < mny) mny = v.y;
            if (v.y > mxy) mxy = v.y;
            if (v.z < mnz) mnz = v.z;
            if (v.z > mxz) mxz = v.z;
        }

        info.MinX = mnx;
        info.MaxX = mxx;
        info.MinY = mny;
        info.MaxY = mxy;
        info.MinZ = mnz;
        info.MaxZ = mxz;

        return info;
    }

    /// <summary>
    /// Computes a union bounding box from all building bounding boxes.
    /// </summary>
    private Bounds ComputeGlobalBounds()
    {
        bool first = true;
        Bounds globalBounds = default(Bounds);
        foreach (var b in buildings)
        {
            Vector3 bMin = new Vector3(b.MinX, b.MinY, b.MinZ);
            Vector3 bMax = new Vector3(b.MaxX, b.MaxY, b.MaxZ);
            if (first)
            {
                globalBounds = new Bounds(bMin, Vector3.zero);
                globalBounds.Encapsulate(bMax);
                first = false;
            }
            else
            {
                globalBounds.Encapsulate(bMin);
                globalBounds.Encapsulate(bMax);
            }
        }
        return globalBounds;
    }

    /// <summary>
    /// Removes buildings that are too thin in both X and Z or have no volume.
    /// </summary>
    private void FilterTooSmallBuildings()
    {
        List<BuildingCluster> valid = new List<BuildingCluster>();

        foreach (var b in buildings)
        {
            float dx = b.MaxX - b.MinX;
            float dz = b.MaxZ - b.MinZ;
            float dy = b.MaxY - b.MinY;
            float volume = Mathf.Abs(dx * dz * dy); // Total volume of bounding box
            if (!(Mathf.Abs(dx) < minBBoxSize && Mathf.Abs(dz) < minBBoxSize) && volume > 1e-06)
            {
                valid.Add(b);
            }
            else
            {
                Debug.Log($"[RemoveThinGlobal] Removing building {b.ClusterId}: X size = {dx}, Z size = {dz}.");
            }
        }
        buildings = valid;
    }

    public void CLearGround()
    {
        if (groundRoot != null)
        {
            MeshFilter mf = groundRoot.GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                UnityEngine.Object.DestroyImmediate(mf.sharedMesh);
            }
            UnityEngine.Object.DestroyImmediate(groundRoot);
            groundRoot = null;
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }
    }

    /// <summary>
    /// Finds every GameObject whose name starts with floorSlabPrefix.
    /// </summary>
    private List<GameObject> GetFloorSlabs()
    {
        var slabs = new List<GameObject>();
        var all = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (var go in all)
        {
            if (go.name.StartsWith(floorSlabPrefix))
                slabs.Add(go);
        }
        return slabs;
    }

    // Creates a quad mesh centered at (0,0) at height yLevel,
    // with width (x) and depth (z). All corners use the same color.
    private Mesh CreateQuadMesh(float yLevel, float width, float depth, Color col)
    {
        Vector3[] vertices = new Vector3[4];
        Color[] colors = new Color[4];
        int[] indices = new int[6];

        float halfW = width * 0.5f;
        float halfD = depth * 0.5f;
        vertices[0] = new Vector3(-halfW, yLevel, -halfD);
        vertices[1] = new Vector3(halfW, yLevel, -halfD);
        vertices[2] = new Vector3(halfW, yLevel, halfD);
        vertices[3] = new Vector3(-halfW, yLevel, halfD);

        // Use the same color for all vertices
        colors[0] = col;
        colors[1] = col;
        colors[2] = col;
        colors[3] = col;

        indices[0] = 0;
        indices[1] = 2;
        indices[2] = 1;
        indices[3] = 0;
        indices[4] = 3;
        indices[5] = 2;

        Mesh mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.colors = colors;
        mesh.triangles = indices;
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// With a single building, creates a simple quad below it instead of the grid.
    /// </summary>
    private bool CreateSingleBuildingGround()
    {
        if (buildings.Count != 1)
            return false;
        var b = buildings[0];
        float worldMinY = b.MinY - foundationDepth;

        float w = b.MaxX - b.MinX + 2f;
        float d = b.MaxZ - b.MinZ + 2f;
        if (w < 1f)
            w = 20f;
        if (d < 1f)
            d = 20f;

        var found = new GameObject("GroundMini");
        found.transform.SetParent(groundRoot.transform, false);
        found.transform.localPosition = new Vector3((b.MinX + b.MaxX) * 0.5f, 0f, (b.MinZ + b.MaxZ) * 0.5f);
        var m = CreateQuadMesh(worldMinY, w, d, b.Color);

        found.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = found.AddComponent<MeshRenderer>();

        if (groundMaterial == null)
        {
            // fallback if groundMaterial is empty
            groundMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            groundMaterial.color = outerColor;
        }
        mr.sharedMaterial = groundMaterial;

        return true;
    }

    /// <summary>
    /// Destroys any previous ground GameObject, then gathers floor slabs,
    /// groups them into buildings, computes cell heights on the GPU
    /// and builds the new ground mesh.
    /// </summary>
    private void CreateGroundMesh()
    {
        Debug.Log("[CreateGroundMesh] Starting ground creation.");

        // Destroy the old ground object if any
        if (groundRoot != null)
        {
            var meshFilter = groundRoot.GetComponentInChildren<MeshFilter>();
            if (meshFilter != null && meshFilter.sharedMesh != null)
                UnityEngine.Object.DestroyImmediate(meshFilter.sharedMesh);
            UnityEngine.Object.DestroyImmediate(groundRoot);
            groundRoot = null;
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }
        groundRoot = new GameObject("Ground_Sl");

        // Retrieve floor slabs
        List<GameObject> slabs = GetFloorSlabs();
        Debug.Log($"[CreateGroundMesh] Found {slabs.Count} floor slabs with prefix '{floorSlabPrefix}'");
        if (slabs.Count == 0)
        {
            Debug.LogWarning("[CreateGroundMesh] No floor slabs found—aborting.");
            return;
        }

        // Convert each slab into local bounding box info
        List<BuildingBounds> bboxes = new List<BuildingBounds>();
        foreach (var slab in slabs)
            bboxes.Add(GetSlabLocalBounds(slab));
        Debug.Log($"[CreateGroundMesh] Parsed {bboxes.Count} local bounding boxes");

        // Group local slab bounding boxes into building clusters
        buildings = ClusterAddonBoundingBoxes(bboxes);
        Debug.Log($"[CreateGroundMesh] Grouped into {buildings.Count} clusters");
        if (buildings.Count == 0)
        {
            Debug.LogWarning("[CreateGroundMesh] No building clusters—aborting.");
            return;
        }

        FilterTooSmallBuildings();
        Debug.Log($"[CreateGroundMesh] After filtering thin: {buildings.Count} clusters");
        if (buildings.Count == 0)
        {
            Debug.LogWarning("[CreateGroundMesh] All clusters too thin—aborting.");
            return;
        }

        if (CreateSingleBuildingGround())
        {
            Debug.Log("[CreateGroundMesh] Single building—simple ground created.");
            return;
        }

        // Compute one bounding box across all buildings
        Bounds fullBounds = ComputeGlobalBounds();

        float minX = fullBounds.min.x - boundingBoxExtraMargin;
        float maxX = fullBounds.max.x + boundingBoxExtraMargin;
        float minZ = fullBounds.min.z - boundingBoxExtraMargin;
        float maxZ = fullBounds.max.z + boundingBoxExtraMargin;
        int W = Mathf.CeilToInt((maxX - minX) / cellSize);
        int H = Mathf.CeilToInt((maxZ - minZ) / cellSize);
        if (W <= 0 || H <= 0)
        {
            Debug.LogWarning("[CreateGroundMesh] Grid dimensions are invalid, aborting.");
            return;
        }
        Debug.Log($"[CreateGroundMesh] Grid dimensions: {W}x{H} (cell size={cellSize})");

        // Run GPU compute shader to calculate mesh cell heights and building owner info
        CellData[] cells = ComputeMeshCellHeights(minX, minZ, W, H);
        if (cells == null)
        {
            Debug.LogWarning("[CreateGroundMesh] GPU compute shader failed, aborting.");
            return;
        }
        Debug.Log($"[CreateGroundMesh] Got {cells.Length} cells from GPU");

        // Build colored patches based on building IDs
        List<Mesh> coloredPatches = GenerateColoredMeshPatches(cells, minX, minZ, W, H);
        if (coloredPatches == null || coloredPatches.Count == 0)
        {
            Debug.LogWarning("[CreateGroundMesh] No colored patches generated, aborting.");
            return;
        }
        Debug.Log($"[CreateGroundMesh] Extracted {coloredPatches.Count} colored patches");
        CreateSubGroundMeshes(coloredPatches);
        Debug.Log("[CreateGroundMesh] Done!");
    }

    /// <summary>
    /// Runs the GPU compute shader to produce one CellData per grid cell.
    /// </summary>
    private CellData[] ComputeMeshCellHeights(float minX, float minZ, int W, int H)
    {
        if (groundComputeShader == null)
        {
            Debug.LogError("[GCS] groundComputeShader not assigned!");
            return null;
        }

        // Flatten the buildings into an array of BuildingGPU
        var gpuList = new List<BuildingGPU>();
        float globalMinY = float.MaxValue;
        float globalMaxY = float.MinValue;

        foreach (var b in buildings)
        {
            var gpu = new BuildingGPU
            {
                minX = b.MinX,
                maxX = b.MaxX,
                minZ = b.MinZ,
                maxZ = b.MaxZ,
                minY = b.MinY,
                id = b.ClusterId,
                colorR = b.Color.r,
                colorG = b.Color.g,
                colorB = b.Color.b
            };

            if (b.MinY < globalMinY) globalMinY = b.MinY;
            if (b.MinY > globalMaxY) globalMaxY = b.MinY;
            gpuList.Add(gpu);
        }

        // The outer foundation lies foundationDepth below the lowest building
        globalMinY -= foundationDepth;

        var arr = gpuList.ToArray();
        var bb = new ComputeBuffer(arr.Length, 36);
        bb.SetData(arr);

        // Output = W×H cells, plus a temp buffer
        int total = W * H;
        var cBuf = new ComputeBuffer(total, 12);
        var c1 = new ComputeBuffer(total, 12);

        int heightsKernel = groundComputeShader.FindKernel("CalculateHeights");
        groundComputeShader.SetBuffer(heightsKernel, "buildings", bb);
        groundComputeShader.SetInt("buildingCount", arr.Length);
        groundComputeShader.SetBuffer(heightsKernel, "Result", cBuf);
        groundComputeShader.SetBuffer(heightsKernel, "Result1", c1);
        groundComputeShader.SetInt("widthCount", W);
        groundComputeShader.SetInt("depthCount", H);
        groundComputeShader.SetFloat("minFemX", minX);
        groundComputeShader.SetFloat("minFemZ", minZ);
        groundComputeShader.SetFloat("cellSize", cellSize);
        groundComputeShader.SetFloat("localMinY", globalMinY);
        groundComputeShader.SetFloat("localMaxY", globalMaxY);
        groundComputeShader.SetFloat("blend", blendMargin);
        groundComputeShader.SetFloat("smoothFactor", smoothFactor);

        int gx = Mathf.CeilToInt(W / 8f);
        int gy = Mathf.CeilToInt(H / 8f);
        groundComputeShader.Dispatch(heightsKernel, gx, gy, 1);

        // Dispatch the "Smooth" kernel for smoothIterations iterations
        int smoothKernel = groundComputeShader.FindKernel("Smooth");
        groundComputeShader.SetInt("widthCount", W);
        groundComputeShader.SetInt("depthCount", H);
        groundComputeShader.SetFloat("smoothFactor", smoothFactor);
        groundComputeShader.SetBuffer(smoothKernel, "buildings", bb);
        for (int i = 0; i < smoothIterations; i++)
        {
            groundComputeShader.SetBuffer(smoothKernel, "Result", cBuf);
            groundComputeShader.SetBuffer(smoothKernel, "Result1", c1);
            groundComputeShader.Dispatch(smoothKernel, gx, gy, 1);
            // Swap the buffers: the smoothed output becomes the new base
            var temp = cBuf;
            cBuf = c1;
            c1 = temp;
        }

        // Read back
        var allCells = new CellData[total];
        cBuf.GetData(allCells);

        bb.Release();
        cBuf.Release();
        c1.Release();
        return allCells;
    }

    // Bounding box of one floor slab
    private class BuildingBounds
    {
        public GameObject Building;
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MaxY;
        public float MinZ;
        public float MaxZ;
    }

    // A cluster (building) of slabs with its bounding box and color
    private class BuildingCluster
    {
        public int ClusterId;
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MaxY;
        public float MinZ;
        public float MaxZ;
        public Color Color;
        public List<BuildingBounds> Buildings = new List<BuildingBounds>();
    }

    private struct BuildingGPU
    {
        public float minX;
        public float maxX;
        public float minZ;
        public float maxZ;
        public float minY;
        public int id;
        public float colorR;
        public float colorG;
        public float colorB;
    }

    private struct CellData
    {
        public float finalY;
        public int buildingID;
        public float buildingBlend;
    }
}

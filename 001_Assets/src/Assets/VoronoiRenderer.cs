/*
 * Builds a coloured zone map on a horizontal plane from groups of site points, measures each
 * zone's area inside a boundary polygon, and labels each zone with that area. RebuildVoronoi runs
 * three steps in a fixed order. The first fits bounds and a texture to ListPoint and creates the
 * plane and the dictionaries. The second assigns every pixel to its nearest site with a parallel
 * job, sums the area per zone and paints the pixels. The third places text labels at each zone's
 * mean pixel position. The later steps read channelSize, CornerBounds and the dictionaries that
 * the earlier steps set up.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

public class VoronoiRenderer : MonoBehaviour {
    /// <summary>
    /// Each inner list is one zone. Every point in it becomes a Voronoi site, and the zone's index
    /// is its position in the outer list.
    /// </summary>
    public List<List<Vector3>> ListWallsPilons;
    /// <summary>
    /// Boundary polygon on the XZ plane. It sets the texture bounds, and only pixels inside it are
    /// counted and coloured.
    /// </summary>
    public List<Vector3> ListPoint;
    public float PointYCoordinate;
    public GameObject visPlane;
    private MeshRenderer MR_Phlet;
    public Material material;
    private Texture2D channelFrame;
    private Bounds CornerBounds;
    private Vector2Int channelSize;
    
    public int InnerLoopBatchCount = 64;
    public float SiteExpandLimit = 10.0f;
    public float ResolutionScale = 10.0f;
    public float TextOffsetY = 0.1f;
    public float TextFontSize = 4.0f;

    /// <summary>
    /// Brute-force nearest-site search run once per texture pixel. Cost is pixels times sites.
    /// </summary>
    private struct RenderVoronoi : IJobParallelFor
    {
        [ReadOnly] public int2 resolution;
        [ReadOnly] public float2 cellsMinWs;
        [ReadOnly] public float2 cellsMaxWs;
        [ReadOnly] public NativeArray<float2> sites;
        [ReadOnly] public float ExpandLimit;

        [WriteOnly] public NativeArray<int> VoronoiMap;

        /// <summary>
        /// The pixel index is row-major. With width 4, index 9 gives column 1 and row 2, which
        /// normalise to 0.25 and 2/height and are then lerped into the world-space XZ bounds.
        /// </summary>
        public void Execute(int pixelIndex)
        {
            // Find the closest site within the expand limit
            float2 worldPosition;
            worldPosition .x = pixelIndex % resolution.x;
            worldPosition .y = pixelIndex / resolution.x;
            worldPosition.x /= resolution.x;
            worldPosition.y /= resolution.y;
            worldPosition = math.lerp(cellsMinWs, cellsMaxWs, worldPosition);
                
            // Starting at ExpandLimit means sites farther than the limit never win, so a pixel
            // with no site that close stays at -1.
            float dist = ExpandLimit;
            int index = -1;

            for (int i = 0; i < sites.Length; i++)
            {
                float newDist = math.distance(sites[i], worldPosition);
                // The check uses >=, so on equal distances the earlier site in the array is kept.
                if (newDist >= dist) continue;
                dist = newDist;
                index = i;
            }

            VoronoiMap[pixelIndex] = index;
        }
    }

    // Pre-allocated arrays reused instead of reallocating every call
    private int[] voronoiMap = new int[0];
    private Color[] channelPixels = new Color[0];

    // Helper: Ensure array size (no allocation if already correct size)
    private static void EnsureArraySize<T>(ref T[] arr, int size)
    {
        if (arr.Length != size)
            arr = new T[size];
    }

    void PerlinCalculateBatched()
    {
        float cornLeft = float.MaxValue;
        float cornRight = float.MinValue;
        float cornBack = float.MaxValue;
        float cornForv = float.MinValue;
        foreach (var point in ListPoint)
        {
            if (point.x < cornLeft)
            {
                cornLeft = point.x;
            }
            if (point.x > cornRight)
            {
                cornRight = point.x;
            }
            if (point.z < cornBack)
            {
                cornBack = point.z;
            }
            if (point.z > cornForv)
            {
                cornForv = point.z;
            }
        }
        Vector3 corn1 = new Vector3(cornLeft, PointYCoordinate, cornBack);
        Vector3 corn2 = new Vector3(cornRight, PointYCoordinate, cornForv);
        CornerBounds = new Bounds();
        CornerBounds.SetMinMax(corn1, corn2);
        // With the default ResolutionScale of 10, each world unit spans 10 pixels, so bounds 12.34
        // units wide give ceil(123.4) = 124 columns.
        channelSize = new Vector2Int(
            Mathf.CeilToInt((cornRight - cornLeft) * ResolutionScale),
            Mathf.CeilToInt((cornForv - cornBack) * ResolutionScale)
        );
        int maxChannelResolution = 8192;
        // The clamp keeps each dimension between 1 and 8192. For example, if all points share one
        // x, the width comes out 0 and is raised to 1.
        channelSize.x = Mathf.Clamp(channelSize.x, 1, maxChannelResolution);
        channelSize.y = Mathf.Clamp(channelSize.y, 1, maxChannelResolution);
        // On a repeat rebuild, the previous texture, material and plane are destroyed before new
        // ones are made. Child label objects go with the plane.
        if (channelFrame != null)
        {
            Destroy(channelFrame);
            if (material != null) Destroy(material);
            if (visPlane != null) Destroy(visPlane);
        }
        channelFrame = new Texture2D(channelSize.x, channelSize.y, TextureFormat.ARGB32, false);
        channelFrame.filterMode = FilterMode.Point; // Good for discrete items across segments

        // Vis 1
        material = new Material(SCMshader);
        // A texture scale of -1 on both axes mirrors the texture in U and V.
        material.mainTextureScale = new Vector2(-1, -1);
        material.mainTexture = channelFrame;
        visPlane = GameObject.CreatePrimitive(PrimitiveType.Plane);
        visPlane.name = Localization.StringTable.bpd();
        MR_Phlet = visPlane.GetComponent<MeshRenderer>();
        MR_Phlet.transform.position = CornerBounds.center;
        MR_Phlet.transform.rotation = Quaternion.Euler(0, 180, 0);
        // Unity's built-in plane is 10 by 10 units, so extents divided by 5 (size divided by 10)
        // makes it cover the bounds exactly.
        Vector3 scale = new Vector3(CornerBounds.extents.x, 1, CornerBounds.extents.z) / 5;
        MR_Phlet.transform.localScale = scale;
        MR_Phlet.GetComponent<MeshRenderer>().sharedMaterial = material;
        // These collections are recreated on each rebuild. ZonesPilonsRendered and
        // ZonesAreaTextRendered expect them to be non-null.
        areasDict = new Dictionary<int, float>();
        areaPositionDict = new Dictionary<int, Vector3>();
        allZoneAreas = new List<float>();
        AreasText = new List<float>();
    }

    private Dictionary<int, float> areasDict;
    private Dictionary<int, Vector3> areaPositionDict;
    public List<float> allZoneAreas;
    public List<float> AreasText;

    private void ZonesPilonsRendered()
    {
        // Fast Voronoi Cell Rendering
        List<Vector3> SitesWorldspace = new List<Vector3>();
        // Maps each flattened site index back to the index of the wall it came from, so the job's
        // per-site result can be grouped by zone.
        Dictionary<int, int> siteIndexToZone = new Dictionary<int, int>();
        int gwi = 0;
        foreach (var wall in ListWallsPilons)
        {
            foreach (var point in wall)
            {
                SitesWorldspace.Add(point);
                siteIndexToZone[SitesWorldspace.Count - 1] = gwi;
            }
            gwi++;
        }

        // Reallocate only if needed
        EnsureArraySize(ref voronoiMap, channelSize.x * channelSize.y);

        // Prepare data for the job
        NativeArray<float2> sites = new NativeArray<float2>(SitesWorldspace.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        for (int i = 0; i < SitesWorldspace.Count; i++)
            sites[i] = new float2(SitesWorldspace[i].x, SitesWorldspace[i].z); // XZ plane sites
        // Both TempJob arrays must be disposed at the end of this method.
        NativeArray<int> voronoiResult = new NativeArray<int>(voronoiMap.Length, Allocator.TempJob);
        // Set up the job data
        var job = new RenderVoronoi
        {
            resolution = new int2(channelSize.x, channelSize.y),
            cellsMinWs = new float2(CornerBounds.min.x, CornerBounds.min.z),
            cellsMaxWs = new float2(CornerBounds.max.x, CornerBounds.max.z),
            sites = sites,
            ExpandLimit = SiteExpandLimit,
            VoronoiMap = voronoiResult
        };
        
        // Schedule the job with one Execute per index in the results array and InnerLoopBatchCount items per processing batch
        JobHandle handle = job.Schedule(voronoiMap.Length, InnerLoopBatchCount);
        // The job must complete before its result is copied out, or CopyTo would read data that is
        // still being written.
        handle.Complete();
        voronoiResult.CopyTo(voronoiMap);

        // --- Color pixels ---
        EnsureArraySize(ref channelPixels, voronoiMap.Length);
        areasDict.Clear();
        areaPositionDict.Clear();
        allZoneAreas.Clear();
        Dictionary<int, float> div = new Dictionary<int, float>();
        Dictionary<int, Vector3> pliv = new Dictionary<int, Vector3>();
        // World area covered by one pixel. For bounds 10 by 5 at 100 by 50 pixels, this is 0.1 *
        // 0.1 = 0.01.
        float dps = CornerBounds.size.x / channelSize.x * (CornerBounds.size.z / channelSize.y);
        // First pass. For each pixel that has a site and lies inside ListPoint, add one pixel's
        // area to its zone and add its world position to that zone's position sum.
        for (int i = 0; i < voronoiMap.Length; i++)
        {
            int idx = voronoiMap[i];
            if (idx != -1)
            {
                int h = siteIndexToZone[idx];
                float2 relPoint = new float2(i % channelSize.x, i / channelSize.x);
                relPoint.x /= channelSize.x;
                relPoint.y /= channelSize.y;
                relPoint = math.lerp(
                    new float2(CornerBounds.min.x, CornerBounds.min.z),
                    new float2(CornerBounds.max.x, CornerBounds.max.z),
                    relPoint);
                Vector3 vu = new Vector3(relPoint.x, PointYCoordinate, relPoint.y);
                // The same inside test is repeated in the colouring pass. This keeps the two
                // passes agreeing on which pixels belong to a zone.
                if (PointInWall(ListPoint, relPoint))
                {
                    if (!div.ContainsKey(h))
                    {
                        div[h] = 0;
                        pliv[h] = Vector3.zero;
                    }
                    div[h] += dps;
                    pliv[h] += vu;
                }
            }
        }
        foreach (int f in div.Keys.ToList())
        {
            if (div[f] > 0)
            {
                // Dividing area by pixel area gives the pixel count, so this turns the position
                // sum into the mean position of the zone's pixels. For example, an area of 0.05 at
                // dps 0.01 means the sum is divided by 5.
                pliv[f] = pliv[f] / (div[f] / dps);
                allZoneAreas.Add(div[f]);
                areasDict[f] = div[f];
                areaPositionDict[f] = pliv[f];
            }
        }
        // Second pass. Pixels with no site, or outside the polygon, become fully transparent.
        // Every other pixel gets its zone's colour, and its zone is guaranteed an areasDict entry
        // by the first pass.
        for (int i = 0; i < voronoiMap.Length; i++)
        {
            int idx = voronoiMap[i];
            int setsIndex = idx != -1 ? siteIndexToZone[idx] : -1;
            Color color;
            float2 relPoint = new float2(i % channelSize.x, i / channelSize.x);
            relPoint.x /= channelSize.x;
            relPoint.y /= channelSize.y;
            relPoint = math.lerp(
                new float2(CornerBounds.min.x, CornerBounds.min.z),
                new float2(CornerBounds.max.x, CornerBounds.max.z),
                relPoint);
            if (idx == -1 || !PointInWall(ListPoint, relPoint))
                color = new Color(0, 0, 0, 0);
            else
                color = ColorForAreaRamp(areasDict[setsIndex], allZoneAreas);
            channelPixels[i] = color;
        }
        // The texture is recreated only when it is missing or its size differs from channelSize,
        // so SetPixels gets an array that matches it.
        if (channelFrame == null || channelFrame.width != channelSize.x || channelFrame.height != channelSize.y)
        {
            channelFrame = new Texture2D(channelSize.x, channelSize.y, TextureFormat.ARGB32, false);
            channelFrame.filterMode = FilterMode.Point;
            if (material != null) material.mainTexture = channelFrame;
        }
        channelFrame.SetPixels(channelPixels);
        channelFrame.Apply();
        // --- Dispose ---
        voronoiResult.Dispose();
        sites.Dispose();
        // AreasText is refilled by ZonesAreaTextRendered. It holds one entry for each label
        // actually placed, in wall order.
        AreasText.Clear();
    }

    /// <summary>
    /// Requires ZonesPilonsRendered to have filled areasDict and areaPositionDict, and
    /// PerlinCalculateBatched to have created visPlane.
    /// </summary>
    private void ZonesAreaTextRendered()
    {
        foreach (var om in ListWallsPilons.Select((wall, index) => new Pair<List<Vector3>, int>(wall, index)))
        {
            int hhh = om.kdg;
            // Zones with no pixel inside the polygon have no entry. They get a warning and no
            // label.
            if(!areaPositionDict.ContainsKey(hhh))
            {
                Debug.LogWarning(string.Format(Localization.StringTable.bqk(), hhh));
                continue;
            }
            float toDisplayArea = areasDict[hhh];
            AreasText.Add(toDisplayArea);
            Vector3 toRendPA = areaPositionDict[hhh];
            string tgg = string.Format(Localization.StringTable.bpz(), toDisplayArea);
            GameObject g = new GameObject(string.Format(Localization.StringTable.bqa(), toDisplayArea));
            // Labels are lifted by TextOffsetY above the zone's mean pixel position. The rotation
            // of 90 degrees about x lays the text flat to face up.
            g.transform.position = toRendPA + new Vector3(0, TextOffsetY, 0);
            g.transform.rotation = Quaternion.Euler(90, 0, 0);
            // Parenting each label to the plane means the labels are destroyed along with it on
            // the next rebuild.
            g.transform.SetParent(visPlane.transform);
            TextMeshPro textComponent = g.AddComponent<TextMeshPro>();
            textComponent.text = tgg;
            textComponent.fontSize = TextFontSize;
            textComponent.alignment = TextAlignmentOptions.Midline;
            textComponent.color = Color.black;
            textComponent.enableAutoSizing = false;
            textComponent.rectTransform.sizeDelta = new Vector2(10, 10);
            textComponent.sortingOrder = 1;
        }
    }

    public void RebuildVoronoi()
    {
        PerlinCalculateBatched();
        ZonesPilonsRendered();
        ZonesAreaTextRendered();
    }

    /// <summary>
    /// Crossing-number test on the XZ plane, where point.y holds the world z. Each edge that
    /// straddles the point's z and crosses to the right of it flips the result. An odd count means
    /// the point is inside, and an empty polygon returns false.
    /// </summary>
    private bool PointInWall(List<Vector3> polygon, float2 point)
    {
        int n = polygon.Count;
        bool inside = false;

        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = polygon[i].x, zi = polygon[i].z;
            float xj = polygon[j].x, zj = polygon[j].z;

            // The straddle check runs first, so zi and zj differ whenever the division is
            // evaluated.
            bool intersect = ((zi > point.y) != (zj > point.y)) &&
                             (point.x < (xj - xi) * (point.y - zi) / (zj - zi) + xi);

            if (intersect)
                inside = !inside;
        }

        return inside;
    }

    public Shader SCMshader;

    /// <summary>
    /// Splits the range from the smallest to the largest zone area into twenty 5% bands, running
    /// from blue through green to red. For min 10 and max 30, an area of 21 falls in the band from
    /// 20 to 21, which is the 0.5 to 0.55 band.
    /// </summary>
    public Color ColorForAreaRamp(float ploss, List<float> losses)
    {
        Color statusColor = new Color();
        float max1 = losses.Max();
        float min1 = losses.Min();
        // If every area is equal, rg1 is 0. Only the last band, min1 <= ploss <= min1, matches, so
        // the colour is red.
        float rg1 = max1 - min1;
        if (ploss < rg1 * 0.05 + min1)
        {
            statusColor = new Color(0, 13f / 255, 1);
        }
        else if (rg1 * 0.05 + min1 <= ploss && ploss < rg1 * 0.1 + min1)
        {
            statusColor = new Color(0, 64f / 255, 1);
        }
        else if (rg1 * 0.1 + min1 <= ploss && ploss < rg1 * 0.15 + min1)
        {
            statusColor = new Color(0, 119f / 255, 1);
        }
        else if (rg1 * 0.15 + min1 <= ploss && ploss < rg1 * 0.2 + min1)
        {
            statusColor = new Color(0, 2f / 3, 1);
        }
        else if (rg1 * 0.2 + min1 <= ploss && ploss < rg1 * 0.25 + min1)
        {
            statusColor = new Color(0, 225f / 255, 1);
        }
        else if (rg1 * 0.25 + min1 <= ploss && ploss < rg1 * 0.3 + min1)
        {
            statusColor = new Color(0, 1, 234f / 255);
        }
        else if (rg1 * 0.3 + min1 <= ploss && ploss < rg1 * 0.35 + min1)
        {
            statusColor = new Color(0, 1, 537f / 765);
        }
        else if (rg1 * 0.35 + min1 <= ploss && ploss < rg1 * 0.4 + min1)
        {
            statusColor = new Color(0, 1, 128f / 255);
        }
        else if (rg1 * 0.4 + min1 <= ploss && ploss < rg1 * 0.45 + min1)
        {
            statusColor = new Color(0, 1, 72f / 255);
        }
        else if (rg1 * 0.45 + min1 <= ploss && ploss < rg1 * 0.5 + min1)
        {
            statusColor = new Color(0, 1, 21f / 255);
        }
        else if (rg1 * 0.5 + min1 <= ploss && ploss < rg1 * 0.55 + min1)
        {
            statusColor = new Color(34f / 255, 1, 0);
        }
        else if (rg1 * 0.55 + min1 <= ploss && ploss < rg1 * 0.6 + min1)
        {
            statusColor = new Color(85f / 255, 1, 0);
        }
        else if (rg1 * 0.6 + min1 <= ploss && ploss < rg1 * 0.65 + min1)
        {
            statusColor = new Color(140f / 255, 1, 0);
        }
        else if (rg1 * 0.65 + min1 <= ploss && ploss < rg1 * 0.7 + min1)
        {
            statusColor = new Color(191f / 255, 1, 0);
        }
        else if (rg1 * 0.7 + min1 <= ploss && ploss < rg1 * 0.75 + min1)
        {
            statusColor = new Color(247f / 255, 1, 0);
        }
        else if (rg1 * 0.75 + min1 <= ploss && ploss < rg1 * 0.8 + min1)
        {
            statusColor = new Color(1, 0.8352941f, 0);
        }
        else if (rg1 * 0.8 + min1 <= ploss && ploss < rg1 * 0.85 + min1)
        {
            statusColor = new Color(1, 157f / 255, 0);
        }
        else if (rg1 * 0.85 + min1 <= ploss && ploss < rg1 * 0.9 + min1)
        {
            statusColor = new Color(1, 106f / 255, 0);
        }
        else if (rg1 * 0.9 + min1 <= ploss && ploss < rg1 * 0.95 + min1)
        {
            statusColor = new Color(1, 51f / 255, 0);
        }
        else if (rg1 * 0.95 + min1 <= ploss && ploss <= rg1 * 1.05 + min1)
        {
            statusColor = new Color(1, 0, 0);
        }
        return statusColor;
    }
}

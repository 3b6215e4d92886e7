/*
 * Draws a Voronoi diagram of ListPoint on a flat plane and labels each zone with its area.
 * BuildVoronoiDefault fixes a 100 by 100 box at the origin, sizes a texture from ResolutionScale,
 * uploads the points to voronoiComputeShader, and reads back both pixel colours and a per-pixel
 * site index. CreateText and GetSiteIndexAtWorldPos depend on that siteIndices array, the box and
 * the texture size, so they only work after that read-back has run.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class VoronoiZoneLabeler : MonoBehaviour
{
    public ComputeShader voronoiComputeShader;
    public GameObject visPlane;
    public List<List<Vector3>> ListWallsPilons;
    public List<Vector3> ListPoint;
    public float PointYCoordinate;
    private int[] siteIndices;
    private Color[] voronoiPixels;
    private MeshRenderer _objectMeshRenderer;
    private Material _planeMaterial;
    private Texture2D _voronoiTexture;
    public int InnerLoopBatchCount = 64;
    public float SiteExpandLimit = 10f;
    public float ResolutionScale = 10f;
    private Bounds _boundingBox;
    private Vector2Int _textureSize;
    private Dictionary<int, float> _zoneAreas;
    private Dictionary<int, Vector3> _zoneCentroids;
    public List<float> allZoneAreas;
    public List<float> AreasText;
    private int _kernelIndex;
    private ComputeBuffer _siteIndicesBuffer;
    private ComputeBuffer _voronoiSitesBuffer;
    private ComputeBuffer _pixelBuffer;
    public float TextOffsetY = 0.1f;
    public float TextFontSize = 4f;

    /// <summary>
    /// Maps a world x/z position to its pixel and returns the site index stored there in row-major
    /// order. With the default box (min -50, size 100) and a width of 1000 pixels, x = 0 gives
    /// pixel 500, and positions outside the box clamp to the edge pixel.
    /// </summary>
    private int GetSiteIndexAtWorldPos(Vector3 worldPos)
    {
        var clampedPixelX =
            Mathf.Clamp(Mathf.RoundToInt((worldPos.x - _boundingBox.min.x) / _boundingBox.size.x * _textureSize.x), 0,
                _textureSize.x - 1);
        var clampedPixelY =
            Mathf.Clamp(Mathf.RoundToInt((worldPos.z - _boundingBox.min.z) / _boundingBox.size.z * _textureSize.y), 0,
                _textureSize.y - 1);
        return siteIndices[clampedPixelY * _textureSize.x + clampedPixelX];
    }

    public void BuildVoronoiDefault()
    {
        _boundingBox = new Bounds(Vector3.zero, new Vector3(100f, 0f, 100f));
        // With ResolutionScale 10 the texture is 1000x1000 pixels, each covering 0.1 by 0.1 world
        // units.
        _textureSize = new Vector2Int(Mathf.CeilToInt(_boundingBox.size.x * ResolutionScale),
            Mathf.CeilToInt(_boundingBox.size.z * ResolutionScale));

        if (visPlane == null)
        {
            visPlane = GameObject.CreatePrimitive(PrimitiveType.Plane);
        }

        visPlane.name = "VoronoiPlane";
        _objectMeshRenderer = visPlane.GetComponent<MeshRenderer>();
        _objectMeshRenderer.transform.position = _boundingBox.center;
        _objectMeshRenderer.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
        // Unity's plane primitive is 10 units across at scale 1, so extents of 50 give a scale of
        // 10 and a 100-unit plane that matches the box.
        var scale = new Vector3(_boundingBox.extents.x, 1f, _boundingBox.extents.z) / 5f;
        _objectMeshRenderer.transform.localScale = scale;
        _objectMeshRenderer.GetComponent<MeshRenderer>().sharedMaterial = _planeMaterial;

        siteIndices = new int[_textureSize.x * _textureSize.y];
        voronoiPixels = new Color[_textureSize.x * _textureSize.y];

        _voronoiTexture = new Texture2D(_textureSize.x, _textureSize.y, TextureFormat.RGBA32, false);

        _planeMaterial = new Material(Shader.Find("Unlit/VoronoiPlaneShader"));
        _objectMeshRenderer.sharedMaterial = _planeMaterial;
        _objectMeshRenderer.GetComponent<MeshRenderer>().material.mainTexture = _voronoiTexture;

        _siteIndicesBuffer = new ComputeBuffer(siteIndices.Length, sizeof(int));
        // The strides match the element types: three floats per Vector3 site and four floats per
        // Color pixel.
        _voronoiSitesBuffer = new ComputeBuffer(ListPoint.Count, 3 * sizeof(float));
        _pixelBuffer = new ComputeBuffer(voronoiPixels.Length, 4 * sizeof(float));

        _siteIndicesBuffer.SetData(siteIndices);
        _voronoiSitesBuffer.SetData(ListPoint.ToArray());
        _pixelBuffer.SetData(voronoiPixels);

        _kernelIndex = voronoiComputeShader.FindKernel("CSMain");
        voronoiComputeShader.SetBuffer(_kernelIndex, "SiteIndices", _siteIndicesBuffer);
        voronoiComputeShader.SetBuffer(_kernelIndex, "VoronoiSites", _voronoiSitesBuffer);
        voronoiComputeShader.SetBuffer(_kernelIndex, "Pixels", _pixelBuffer);
        voronoiComputeShader.SetInt("Width", _textureSize.x);
        voronoiComputeShader.SetInt("Height", _textureSize.y);

        // The number of thread groups per axis is the texture size divided by 8, which gives 125
        // for 1000 pixels.
        voronoiComputeShader.Dispatch(_kernelIndex, _textureSize.x / 8, _textureSize.y / 8, 1);

        _siteIndicesBuffer.GetData(siteIndices);

        _pixelBuffer.GetData(voronoiPixels);
        _voronoiTexture.SetPixels(voronoiPixels);
        _voronoiTexture.Apply();

        // The buffers are released right after read-back, so each call to BuildVoronoiDefault
        // allocates fresh ones.
        _siteIndicesBuffer.Release();
        _voronoiSitesBuffer.Release();
        _pixelBuffer.Release();
        CreateText();
    }

    private void CreateText()
    {
        _zoneAreas = new Dictionary<int, float>();
        _zoneCentroids = new Dictionary<int, Vector3>();

        // Groups the sites by the index found under each site's own position. Here _zoneAreas
        // holds how many sites fell into each zone and is used to average them into a centroid, so
        // two sites that read the same index share one label placed at their mean position.
        foreach (var site in ListPoint)
        {
            var siteIndex = GetSiteIndexAtWorldPos(site);

            if (!_zoneAreas.ContainsKey(siteIndex))
            {
                _zoneAreas[siteIndex] = 0f;
                _zoneCentroids[siteIndex] = Vector3.zero;
            }

            _zoneAreas[siteIndex] += 1f;
            _zoneCentroids[siteIndex] += site;
        }

        foreach (var siteIndex in _zoneCentroids.Keys)
        {
            var centroid = _zoneCentroids[siteIndex] / _zoneAreas[siteIndex];
            // The real area is the number of pixels carrying this index times the area of one
            // pixel: at 0.01 square units per pixel, 2500 pixels give 25.00.
            var area = siteIndices.Count(i => i == siteIndex) * (_boundingBox.size.x / _textureSize.x) *
                       (_boundingBox.size.z / _textureSize.y);
            var textContent = $"{area:F2}";

            // Rotating 90 degrees about x lays the label flat on the plane, and TextOffsetY lifts
            // it to sit just above the plane.
            var textObject = new GameObject($"AreaText_{area:F2}")
            {
                transform =
                {
                    position = centroid + new Vector3(0f, TextOffsetY, 0f),
                    rotation = Quaternion.Euler(90f, 0f, 0f)
                }
            };

            textObject.transform.SetParent(_objectMeshRenderer.transform);

            var areaText = textObject.AddComponent<TextMeshPro>();
            areaText.text = textContent;
            areaText.fontSize = TextFontSize;
            areaText.alignment = TextAlignmentOptions.Center;
            areaText.color = Color.black;

            areaText.enableAutoSizing = false;
            areaText.rectTransform.sizeDelta = new Vector2(10f, 10f);

            areaText.sortingOrder = 1;
        }
    }
}

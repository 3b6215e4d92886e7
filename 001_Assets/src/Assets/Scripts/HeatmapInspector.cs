/*
 * Shows a tooltip with a numeric value read from a heatmap texture under the mouse cursor. Start
 * checks the inspector references and fills colorMap with a 20-color blue-to-red palette, each
 * color mapped to its index. Each frame, Update raycasts from the mouse, takes the nearest hit
 * whose texture pixel is opaque, and snaps that pixel to its closest palette index. TryGetRange
 * then scales that index into the "min;max" range held in the hit object's name. The text is
 * cleared whenever the panel is inactive, a reference is missing or no hit yields a value.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class HeatmapInspector : MonoBehaviour
{
    public int textureWidth = 512; // 텍스처 너비
    public int textureHeight = 512; // 텍스처 높이
    public Color textColor = Color.white; // 화살표 텍스트 색상
    public int textSize = 14; // 화살표 텍스트 크기
    public Vector3 textOffset = new Vector3(20, -20, 0); // 마우스 좌표로부터의 오프셋
    /// <summary>
    /// Maps each palette color to its index, 0 to 19; written by InitializeColorMap and only read
    /// by getMinimumDistance.
    /// </summary>
    private Dictionary<Color, float> colorMap = new Dictionary<Color, float>();
    private Dictionary<Vector2, float> xy = new Dictionary<Vector2, float>();

    void Start()
    {
        // Check for necessary references
        if (mainCamera == null)
        {
            Debug.LogError("MainCamera is not assigned!");
        }

        if (infoText == null)
        {
            Debug.LogError("InfoText is not assigned!");
        }

        if (infoTextTransform == null)
        {
            Debug.LogError("InfoTextTransform is not assigned!");
        }

        if (infoPanel == null)
        {
            Debug.LogError("InfoPanel is not assigned!");
        }
        InitializeColorMap();

        if (infoText != null)
        {
            infoText.color = textColor; // 텍스트 색상 설정
            infoText.fontSize = textSize;
        }
    }
    void InitializeColorMap()
    {
        Color[] colors = {
        new Color(0.0f, 0.050000000000000044f, 1.0f),    // 밝은 파랑
        new Color(0.0f, 0.25f, 1.0f),
        new Color(0.0f, 0.46999999999999886f, 1.0f),
        new Color(0.0f, 0.6699999999999999f, 1.0f),
        new Color(0.0f, 0.88f, 1.0f),
        new Color(0.0f, 1.0f, 0.92f),
        new Color(0.0f, 1.0f, 0.7f),
        new Color(0.0f, 1.0f, 0.5f),
        new Color(0.0f, 1.0f, 0.2800000000000011f),
        new Color(0.0f, 1.0f, 0.08000000000000007f),     // 중간 초록
        new Color(0.13000000000000012f, 1.0f, 0.0f),
        new Color(0.33000000000000007f, 1.0f, 0.0f),
        new Color(0.55f, 1.0f, 0.0f),
        new Color(0.75f, 1.0f, 0.0f),
        new Color(0.96999999999999886f, 1.0f, 0.0f),
        new Color(1.0f, 0.83f, 0.0f),
        new Color(1.0f, 0.6100000000000001f, 0.0f),
        new Color(1.0f, 0.4200000000000017f, 0.0f),
        new Color(1.0f, 0.20000000000000107f, 0.0f),
        new Color(1.0f, 0.0f, 0.0f),     // 밝은 빨강
    };
        for (int i = 0; i < colors.Length; i++)
        {
            // The 20 colors are distinct, so the map ends with 20 entries and indices 0 to 19.
            colorMap[colors[i]] = (float)i;
        }
    }
    bool TryGetRange(string input, Color color, out float result)
    {
        result = 0;
        // The range comes from the hit object's name, which must be exactly two numbers separated
        // by one semicolon.
        string[] parts = input.Split(';'); // "26;131"를 "26"과 "131"로 분리
        if (parts.Length != 2)
        {
            return false; // 올바르지 않은 형식일 경우 false 반환
        }


        float min;
        float max;

        var int1 = parts[0];
        var int2 = parts[1];


        if (!float.TryParse(int1, out min) || !float.TryParse(int2, out max))
        {
            return false; // 파싱 실패 시 false 반환
        }


        // The divisor is 19 because palette indices run from 0 to 19, so index 0 gives min and
        // index 19 gives max. With "26;131" and index 10, step = 105/19 ≈ 5.53 and result ≈ 26 +
        // 55.3 = 81.3.
        float environ = (max - min) / 19;
        float channel = getMinimumDistance(color);

        result = min + (environ * channel);
        return true;
    }

    void Update()
    {
        if (infoPanel != null && infoPanel.activeSelf == false)
        {
            if (infoText != null)
            {
                infoText.text = "";
            }
            return;
        }

        if (mainCamera == null || infoText == null || infoTextTransform == null)
        {
            if (infoText != null)
            {
                infoText.text = "";
            }
            return;
        }

        // 마우스의 월드 위치 계산
        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);


        // RaycastAll returns hits in no set order, so they are sorted by distance so that the
        // nearest usable surface wins.
        RaycastHit[] raycastResults = Physics.RaycastAll(ray, Mathf.Infinity, layerMask);
        bool hasRaycastResults = raycastResults.Length > 0;

        // 레이캐스트 결과를 거리별로 정렬
        System.Array.Sort(raycastResults, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit result in raycastResults)
        {
            // Collider에서 Renderer를 가져옵니다
            Renderer renderer = result.collider.GetComponent<Renderer>();

            if (renderer == null) continue; // Renderer가 없으면 건너뜁니다

            Texture mainTexture = renderer.material.mainTexture;

            // Texture2D로 형변환을 시도
            if (mainTexture is Texture2D texture)
            {
                // textureCoord is in 0 to 1 UV space, so on a 512-pixel-wide texture u = 0.5
                // becomes pixel column 256.
                Vector2 pixelUV = result.textureCoord;
                pixelUV.x *= texture.width;
                pixelUV.y *= texture.height;

                // 텍스처 내의 픽셀 색상을 가져옵니다

                Color pixelColor = texture.GetPixel((int)pixelUV.x, (int)pixelUV.y);

                // Only fully opaque pixels count, so a transparent area lets a farther hit supply
                // the value instead.
                if (pixelColor.a >= 1)
                {
                    string gameObjectName = result.collider.gameObject.name;
                    if (TryGetRange(gameObjectName, pixelColor, out float version))
                    {
                        infoText.text = $"높이 : {version}fff";
                        // The text is placed in screen space, offset from the cursor by
                        // textOffset.
                        infoTextTransform.position = Input.mousePosition + textOffset;
                        return;
                    }
                }
            }
        }

        // This is reached when no hit had a renderer with a Texture2D, an opaque pixel and a
        // parsable name.
        infoText.text = "";
        return;
    }
    /// <summary>
    /// Returns the palette index, not a distance. It uses Euclidean distance over RGB, ignores
    /// alpha, and keeps the first of equally close colors because of the strict comparison.
    /// </summary>
    float getMinimumDistance(Color inputColor)
    {
        float minDistance = float.MaxValue;
        float closestValue = 0f;

        foreach (var kvp in colorMap)
        {
            float distance = Vector3.Distance(
                new Vector3(kvp.Key.r, kvp.Key.g, kvp.Key.b),
                new Vector3(inputColor.r, inputColor.g, inputColor.b));

            if (distance < minDistance)
            {
                minDistance = distance;
                closestValue = kvp.Value;
            }
        }
        return closestValue;
    }

    public Camera mainCamera;
    /// <summary>
    /// Limits which colliders the mouse ray can hit.
    /// </summary>
    public LayerMask layerMask;
    public GameObject infoPanel;
    public TMP_Text infoText;
    public RectTransform infoTextTransform;
}

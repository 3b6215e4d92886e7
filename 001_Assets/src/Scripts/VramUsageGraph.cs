using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Adds a flowing "recent memory pressure" graph to a UI RectTransform.
// Usage: attach to a UI GameObject that has a RectTransform.
[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public class VramUsageGraph : MaskableGraphic
{
    public int capacity = 180;                 // fixed ring-buffer size (e.g., last 180 samples)

    public Color lowColor = new Color(0.15f, 0.45f, 1f, 0.9f);
    public Color highColor = new Color(1f, 0.2f, 0.2f, 0.9f);
    public float colorGamma = 1.4f;            // >1 makes "high" region switch more decisively

    public float topPadding01 = 0.04f;         // reserve a small empty margin at the top

    private float[] samples01;                 // normalized values [0..1]
    private int writeIndex;
    private int countRecorded;

    protected override void Awake()
    {
        base.Awake();
        EnsureBuffer();
        // The graph is display only, so it must not swallow clicks meant for UI beneath it.
        raycastTarget = false;
    }

    public void ResetGraph()
    {
        EnsureBuffer();
        writeIndex = 0;
        countRecorded = 0;
        SetVerticesDirty();
    }

    // Push a new normalized sample in [0..1]
    public void AddSample(float v01)
    {
        EnsureBuffer();
        v01 = Mathf.Clamp01(v01);

        samples01[writeIndex] = v01;
        // Ring buffer: with capacity 180, the write after slot 179 goes to slot 0 and overwrites
        // the oldest sample.
        writeIndex = (writeIndex + 1) % capacity;
        // Saturates at capacity, so it also counts the drawable samples.
        countRecorded = Mathf.Min(countRecorded + 1, capacity);

        SetVerticesDirty(); // redraw next frame
    }

    private void EnsureBuffer()
    {
        // At least two, because the graph draws nothing with a single sample.
        if (capacity < 2) capacity = 2;

        // Changing capacity discards every recorded sample.
        if (samples01 == null || samples01.Length != capacity)
        {
            samples01 = new float[capacity];
            writeIndex = 0;
            countRecorded = 0;
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        if (countRecorded <= 0) return;

        // Local rect in pixels (do NOT use world transforms here)
        Rect r = GetPixelAdjustedRect();
        float w = r.width;
        float h = r.height;

        int n = Mathf.Min(countRecorded, capacity);
        if (n <= 1)return;

        if (w <= 1f || h <= 1f) return;

        // Bars share the width evenly: 360 px and 180 samples give 2 px each. Bars are wider while
        // the buffer fills.
        float barW = w / n;
        float yBottom = r.yMin;
        // With h 100 and padding 0.04, a full sample stops 4 px below the top.
        float yTopMax = r.yMax - (h * topPadding01);

        // We want the graph to appear left-to-right from oldest -> newest.
        int oldestIndex = writeIndex - n;
        while (oldestIndex < 0) oldestIndex += capacity;

        // Build quads directly in mesh space
        for (int i = 0; i < n; i++)
        {
            // oldestIndex is writeIndex minus n, wrapped into range. With capacity 180, 3 samples
            // and writeIndex 1 it is 178, so slots 178, 179 and 0 are drawn left to right.
            int bufIdx = (oldestIndex + i) % capacity;
            float v01 = samples01[bufIdx];

            float x0 = r.xMin + (i * barW);
            float x1 = r.xMin + ((i + 1) * barW);

            float yTop = Mathf.Lerp(yBottom, yTopMax, v01);

            // Color by magnitude: high usage shows stronger/more red
            float c01 = Mathf.Pow(v01, colorGamma);
            // With gamma 1.4, a 0.5 sample moves only about 0.38 of the way toward highColor.
            Color col = Color.Lerp(lowColor, highColor, c01);

            AddQuad(vh,
                        new Vector2(x0, yBottom),
                        new Vector2(x1, yTop),
                        col);
        }
    }

    private static void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Color c)
    {
        // Indices are offset by the current vertex count so each quad uses only its own four
        // vertices.
        int startIndex = vh.currentVertCount;

        UIVertex v = UIVertex.simpleVert;
        v.color = c;

        // Two triangles: (a, topLeft, topRight, bottomRight)
        v.position = new Vector3(a.x, a.y);
        vh.AddVert(v);

        v.position = new Vector3(a.x, b.y);
        vh.AddVert(v);

        v.position = new Vector3(b.x, b.y);
        vh.AddVert(v);

        v.position = new Vector3(b.x, a.y);
        vh.AddVert(v);

        vh.AddTriangle(startIndex + 0, startIndex + 1, startIndex + 2);
        vh.AddTriangle(startIndex + 0, startIndex + 2, startIndex + 3);
    }

}

/*
 * Lets the user reshape a closed polygon by moving, inserting and removing its vertices, then
 * rebuilds the wall from the result. A double click with one object selected whose name starts
 * with the polygon prefix starts editing: vertices are read from its first child's name, a sphere
 * marker is spawned for each, and a LineRenderer draws the closed outline. While editing, each
 * frame copies marker positions back into points and projects the cursor onto the polygon's
 * horizontal plane to show a snap marker near the nearest edge; another double click inserts a
 * vertex there. Enter saves through OS.NewWall and Escape returns to the snapshot taken at the
 * start. points and pointObjects are parallel lists that must stay index-aligned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PathEditor : MonoBehaviour
{
    
    public SelectionManager selectionManager;
    public Material lineMaterial; // Материал линий
    public Material pointMaterial; // Материал точек
    public Material tempPointMaterial;
    public OpenSave OS;
    /// <summary>
    /// Vertex order defines the edges, with the last vertex joined back to the first; entry i
    /// matches the marker pointObjects[i].
    /// </summary>
    private List<Vector3> points = new List<Vector3>(); // Контрольные точки полигона
    public float pointSize = 0.1f; // Размер точек
    /// <summary>
    /// Snapshot taken when editing begins and restored on Escape; CancelEditing overwrites it with
    /// the saved points.
    /// </summary>
    private List<Vector3> oldPoints= new List<Vector3>(); // Старые контрольные точки полигона
    private List<GameObject> pointObjects = new List<GameObject>(); // Объекты контрольных точек
    public TMPro.TMP_InputField Hplita;
    public bool isEditing = false;
    private GameObject editingPolygon = null;
    private LineRenderer lineRenderer;
    private float polygonY; // Y-координата полигона
    /// <summary>
    /// Added to the parsed X/Z on load and subtracted again on save, so stored coordinates stay
    /// free of this offset.
    /// </summary>
    public Vector3 delta = Vector3.zero;
    /// <summary>
    /// Largest distance on the plane between the cursor and the nearest edge at which the insertion
    /// marker is shown.
    /// </summary>
    private const float SnapThreshold = 0.05f;
    /// <summary>
    /// Two presses closer together than this many seconds count as a double click.
    /// </summary>
    private const float DoubleClickTime = 0.3f;

    private float lastClickTime = 0f;

    private GameObject tempPointVisual;

    /// <summary>
    /// -1 means no edge is close enough; otherwise i is the edge from points[i] to points[(i+1) %
    /// Count].
    /// </summary>
    private int tempPointSegmentIndex = -1;
    private Vector3 tempPointPosition = Vector3.zero;

    /// <summary>
    /// Closes the loop by repeating the first vertex at the end, so 4 vertices become 5 line
    /// positions.
    /// </summary>
    private void UpdateLinePositions()
    {
        if (lineRenderer == null) return;

        if (points.Count > 0)
        {
            lineRenderer.positionCount = points.Count + 1; 
            List<Vector3> linePoints = new List<Vector3>(points);
            linePoints.Add(points[0]);
            lineRenderer.SetPositions(linePoints.ToArray());
        }
        else
        {
            lineRenderer.positionCount = 0;
        }
    }



    private void HideTempPoint()
    {
        if (tempPointVisual != null)
            tempPointVisual.SetActive(false);
    }

    void Start()
    {
        // Added at runtime and kept hidden until editing starts.
        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.material = lineMaterial;
        lineRenderer.startWidth = 0.02f;
        lineRenderer.endWidth = 0.02f;
        lineRenderer.enabled = false;
    }

    /// <summary>
    /// Escape path: puts back the snapshot, leaves edit mode and removes the insertion and vertex
    /// markers without saving anything.
    /// </summary>
    void RestoreBackup()
    {
        points = new List<Vector3>(oldPoints);
        DisplayControlPoints();
        isEditing = false;
        lineRenderer.enabled = false;

        if (tempPointVisual != null)
        {
            Destroy(tempPointVisual);
            tempPointVisual = null;
        }

        DestroyAllControlPoints();
    }

    /// <summary>
    /// Runs after the selection manager reports a deletion and drops every vertex whose marker was
    /// destroyed or no longer carries the point tag.
    /// </summary>
    void RebuildTempPointObject()
    {
        // 1. Синхронизируем список указателей с миром
        List<GameObject> existingInScene = new List<GameObject>(GameObject.FindGameObjectsWithTag(AppInfo.tempPolygonPointTag));

        // Walks backwards so RemoveAt does not shift indices not yet checked; removing the same
        // index from points keeps both lists aligned.
        for (int i = pointObjects.Count - 1; i >= 0; i--)
        {
            GameObject pt = pointObjects[i];
            if (pt == null || !existingInScene.Contains(pt))
            {
                pointObjects.RemoveAt(i);
                points.RemoveAt(i);
            }
        }

        // 2. Перестраиваем
        DisplayControlPoints();
    }

    void Update()
    {
        if (isEditing)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                RestoreBackup();
                return;
            }
            else if (Input.GetKeyDown(KeyCode.Return))
            {
                // PolygonToDxf parses this field again, so Enter only logs a warning until it
                // holds a valid number.
                if (!float.TryParse(Hplita.text, out _))
                {
                    Debug.LogWarning(AppInfo.wrongInput);
                    return;
                }
                PolygonToDxf();
                CancelEditing();
                return;
            }
            if (selectionManager.isDeletionCompleted)
            {
                // The flag is cleared only after the 0.2 s wait inside handlingTempPoint.
                StartCoroutine(handlingTempPoint());
            }

            HandleTempPoint();

            // --- ACCUPOINT: Синхронизация данных ---
            // Мы двигаем объекты, точки двигаются сами. Нам нужно записать это в массив.
            for(int i = 0; i < pointObjects.Count; i++)
            {
                var p = pointObjects[i];
                if (p == null) continue;
                // The bound check keeps a marker without a matching vertex from causing an index
                // error.
                if (i < points.Count)
                {
                    points[i] = p.transform.position; // Обновляем данные точек
                }
            }
            UpdateLinePositions();
        }

        // Обработка двойного клика
        if (Input.GetMouseButtonDown(0))
        {
            // Presses at 1.00 s and 1.20 s differ by 0.20 < 0.3, so the second one calls
            // TryStartEditing.
            float currentTime = Time.time;
            if (currentTime - lastClickTime < DoubleClickTime)
            {
                TryStartEditing();
                return;
            }
            lastClickTime = currentTime;
        }
    }

    /// <summary>
    /// Returns null when the ray is parallel to the plane y = polygonY or points away from it.
    /// </summary>
    private Vector3? GetMousePositionOnPolygonPlane(Ray ray, float polygonY)
    {
        Plane plane = new Plane(Vector3.up, new Vector3(0, polygonY, 0));
        if (plane.Raycast(ray, out float enter))
        {
            return ray.GetPoint(enter);
        }
        return null;
    }

    /// <summary>
    /// Field 1 is the height in millimetres, field 2 the thickness, and fields from 3 on are X/Z
    /// pairs in millimetres. For "…;2500;200;1000;3000;" Y is 2.5 and one vertex (1.0+delta.x, 2.5,
    /// 3.0+delta.z) is added; the empty field left by the trailing separator has no partner and is
    /// skipped.
    /// </summary>
    void LoadPolygonFromDxf()
    {
        List<string> nameS = editingPolygon.transform.GetChild(0).gameObject.name.Split(';').Select(x => x.Trim()).ToList<string>();
        polygonY = float.Parse(nameS[1])/1000;
        Hplita.text = float.Parse(nameS[2]).ToString();
        for (int i = 3; i < nameS.Count-1; i+=2)
        {
            float v = float.Parse(nameS[i]) / 1000 + delta.x;
            float v1 = float.Parse(nameS[i+1])/1000 + delta.z;
            points.Add(new Vector3(v, polygonY, v1));
        }
    }
    /// <summary>
    /// Rebuilds every marker in vertex order so pointObjects[i] matches points[i]; the tag set here
    /// is what RebuildTempPointObject checks for.
    /// </summary>
    void DisplayControlPoints()
    {
        DestroyAllControlPoints();

        foreach (Vector3 point in points)
        {
            GameObject pt = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            pt.transform.position = point;
            pt.transform.localScale = Vector3.one * pointSize;
            pt.layer = LayerMask.NameToLayer(AppInfo.polygonPointName);
            pt.tag = AppInfo.tempPolygonPointTag;

            if (pointMaterial != null)
            {
                Renderer renderer = pt.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.material = pointMaterial;
                }
            }

            pointObjects.Add(pt);
        }

        UpdateLinePositions();
    }



    
    /// <summary>
    /// Enter path after saving: the current points become the new snapshot and all markers are
    /// removed.
    /// </summary>
    void CancelEditing()
    {
        isEditing = false;
        lineRenderer.enabled = false;
        oldPoints = new List<Vector3>(points);
        if (tempPointVisual != null)
        {
            Destroy(tempPointVisual);
            tempPointVisual = null;
        }
        DestroyAllControlPoints();
    }

    /// <summary>
    /// The height is taken from the old name, and marker positions lose delta and are rounded to
    /// millimetres, e.g. x = 1.2345 gives 1234.5, which Math.Round makes 1234. A parse failure is
    /// only logged, and the caller then leaves edit mode anyway.
    /// </summary>
    void PolygonToDxf()
    {
        try
        {
            string tempname = AppInfo.tempPolygonPrefix + DateTime.Now.ToString(AppInfo.timePattern) + UnityEngine.Random.Range(1, 9999);
            float X = float.Parse(((editingPolygon.transform.GetChild(0)).gameObject.name).Split(';')
                .Select(x => x.Trim()).ToList<string>()[1])/1000;
            float Hplit = float.Parse(Hplita.text)/1000;

            // Receives the marker objects, not the points list.
            GameObject box = OS.NewWall(pointObjects, Hplit, tempname);
            GameObject newPolygon = new GameObject();
            string name = tempname + AppInfo.polygonBeginning + Math.Round(X * 1000).ToString().Trim() + AppInfo.polygonBeginning + Math.Round(Hplit * 1000).ToString().Trim() + AppInfo.polygonBeginning;
            for (int i = 0; i < pointObjects.Count; i++)
            {
                if (pointObjects[i] == null) continue;
                float v = pointObjects[i].transform.position.x - delta.x;
                float v1 = pointObjects[i].transform.position.z - delta.z;
                name += Math.Round(v*1000).ToString().Trim() + AppInfo.polygonBeginning + Math.Round(v1*1000).ToString().Trim() + AppInfo.polygonBeginning;
            }
            newPolygon.name = name;
            // The new object carries the outline in its name under the created box, and the old
            // polygon is destroyed.
            newPolygon.transform.parent = box.transform;
            selectionManager.ClearSelection();
            Destroy(editingPolygon);
        }
        catch (Exception ex) { Debug.LogWarning(AppInfo.wrongInput + ex.Message); }

    }

    /// <summary>
    /// While editing, a double click inserts a vertex only if the insertion marker is showing;
    /// otherwise editing needs exactly one selected object with the polygon prefix.
    /// </summary>
    void TryStartEditing()
    {
        if (isEditing)
            {
                if (tempPointSegmentIndex != -1)
                {
                    AddControlPointAt();
                }
                return;
            }

            if (selectionManager.ChoiseObject.Count == 1 && selectionManager.ChoiseObject[0].name.StartsWith(AppInfo.tempPolygonPrefix))
            {
                editingPolygon = selectionManager.ChoiseObject[0];
                points.Clear();
                LoadPolygonFromDxf();
                DisplayControlPoints();

                lineRenderer.enabled = true;

                // The snapshot is taken after loading, so Escape returns to the polygon as it was
                // read.
                oldPoints = new List<Vector3>(points);
                isEditing = true;
            }
            else Debug.Log(AppInfo.clickBad);
    }
    void DestroyAllControlPoints()
    {
        foreach (GameObject obj in pointObjects)
        {
            if (obj != null)
            {
                Destroy(obj);
            }
        }
        pointObjects.Clear();
    }
    IEnumerator handlingTempPoint()
    {
        yield return new WaitForSeconds(0.2f);
        RebuildTempPointObject();
        selectionManager.isDeletionCompleted = false;
    }

    /// <summary>
    /// Projects the point onto the line and clamps it to the segment: from (0,0,0) to (2,0,0) with
    /// point (3,0,1), t = 6/4 = 1.5 is clamped to 1, giving (2,0,0). A zero-length segment returns
    /// its start.
    /// </summary>
    Vector3 ClosestPointOnSegment(Vector3 lineStart, Vector3 lineEnd, Vector3 point)
    {
        Vector3 lineDirection = lineEnd - lineStart;
        float lineLength = lineDirection.sqrMagnitude;

        if (lineLength < Mathf.Epsilon)
            return lineStart;

        float t = Vector3.Dot(point - lineStart, lineDirection) / lineLength;
        t = Mathf.Clamp01(t);

        return lineStart + lineDirection * t;
    }

    /// <summary>
    /// Checks every edge, including the closing one through the modulo; the strict comparison keeps
    /// the first edge on ties. With no points it returns float.MaxValue and index -1.
    /// </summary>
    float GetClosestSegment(Vector3 mousePosition, out int segmentIndex, out Vector3 closestPoint)
    {
        float minDistance = float.MaxValue;
        segmentIndex = -1;
        closestPoint = Vector3.zero;

        for (int i = 0; i < points.Count; i++)
        {
            int nextIndex = (i + 1) % points.Count;
            Vector3 p1 = points[i];
            Vector3 p2 = points[nextIndex];

            Vector3 segmentClosestPoint = ClosestPointOnSegment(p1, p2, mousePosition);
            float distance = Vector3.Distance(mousePosition, segmentClosestPoint);

            if (distance < minDistance)
            {
                minDistance = distance;
                segmentIndex = i;
                closestPoint = segmentClosestPoint;
            }
        }
        return minDistance;
    }

    /// <summary>
    /// Keeps tempPointSegmentIndex and tempPointPosition current each frame so a later double click
    /// inserts where the marker was last shown.
    /// </summary>
    void HandleTempPoint()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        Vector3? mousePos = GetMousePositionOnPolygonPlane(ray, polygonY);

        if (mousePos.HasValue)
        {
            Vector3 pos = mousePos.Value;
            int segmentIndex;
            Vector3 closestPoint;

            float distance1 = GetClosestSegment(pos, out segmentIndex, out closestPoint);

            if (distance1 <= SnapThreshold)
            {
                tempPointSegmentIndex = segmentIndex;
                tempPointPosition = closestPoint;
                ShowTempPoint(tempPointPosition);
            }
            else
            {
                tempPointSegmentIndex = -1;
                HideTempPoint();
            }
        }
        else
        {
            tempPointSegmentIndex = -1;
            HideTempPoint();
        }
    }

    /// <summary>
    /// Created on first use with no collider, so physics raycasts pass through it, then only moved
    /// and shown again.
    /// </summary>
    void ShowTempPoint(Vector3 position)
    {
        if (tempPointVisual == null)
        {
            tempPointVisual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            tempPointVisual.transform.localScale = Vector3.one * (pointSize * 1.2f);
            tempPointVisual.layer = LayerMask.NameToLayer(AppInfo.tempPolygonPointName);

            Collider collider = tempPointVisual.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }

            if (tempPointMaterial != null)
            {
                tempPointVisual.GetComponent<Renderer>().material = tempPointMaterial;
            }
        }

        tempPointVisual.transform.position = position;
        tempPointVisual.SetActive(true);
    }
    /// <summary>
    /// Inserts after the edge's start vertex: with 4 vertices, edge 3 (points[3] to points[0])
    /// gives insertIndex 0, so the new vertex comes first and the loop order stays correct.
    /// </summary>
    void AddControlPointAt()
    {
        if (tempPointSegmentIndex < 0 || tempPointSegmentIndex >= points.Count)
            return;

        int insertIndex = (tempPointSegmentIndex + 1) % points.Count;
        points.Insert(insertIndex, tempPointPosition);
        
        DisplayControlPoints();
    }
}

/*
 * Places pillars for a slab outlined by slabPoints: first at the outline's vertices, then at
 * shuffled grid points across the slab's bounding box. Each candidate is snapped to the nearest
 * architectural wall collider. It is skipped if it is within minimumAllowedDistance of an earlier
 * pillar (in XZ) or of a bearing wall. Otherwise it is slid along that wall so a pilonLength
 * pillar stays inside the wall's ends, and its data is passed to OS.cwq. GeneratePilons must be
 * the entry point, because it resets placedPositions and sets minimumAllowedDistance before the
 * placement methods read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PilonLayoutGenerator : MonoBehaviour
{
    public GameObject pilonPrefab;
    public List<GameObject> architecturalWalls;
    public List<GameObject> bearingWalls;
    public List<Vector3> slabPoints;


    public float desiredDistance = 4f;
    public float tolerancePercent = 15f;
    public float step = 0.5f;
    public float pilonThickness = 0.2f;
    public float pilonLength = 1f;
    public OpenSave OS;

    /// <summary>
    /// Set by GeneratePilons; with the defaults it is 4 * (1 - 15/100) = 3.4.
    /// </summary>
    private float minimumAllowedDistance;
    /// <summary>
    /// Every accepted pillar position, after its slide along the wall and with the wall's centre
    /// height as y, so later candidates are spaced against final positions.
    /// </summary>
    private List<Vector3> placedPositions = new List<Vector3>();

    private List<Vector3> GenerateGridPoints()
    {
        Bounds bounds = GetSlabBounds();
        List<Vector3> points = new List<Vector3>();
        // The float loop accumulates step. With bounds 0 to 10 and step 0.5 it gives about 21
        // values per axis, but rounding can drop the last one.
        for (float x = bounds.min.x; x <= bounds.max.x; x += step)
        {
            for (float z = bounds.min.z; z <= bounds.max.z; z += step)
            {
                points.Add(new Vector3(x, 0f, z));
            }
        }
        return points;
    }

    public void DestroyUnlistedPilons(List<GameObject> generatedPillars)
    {
        // Keeps only active objects whose name is longer than 12 characters, shorter than 40, and
        // whose first 12 characters equal the prefix PlacePillar puts on its names. The length
        // check also keeps Substring from throwing.
        HashSet<GameObject> keep = new HashSet<GameObject>(generatedPillars);

        // Iterate through all GameObjects in the scene
        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (!keep.Contains(obj) && obj.name.Length > 12 && obj.name.Length < 40 && obj.name.Substring(0, 12) == Localization.StringTable.qa())
            {
                Destroy(obj);
            }
        }
    }

    Vector3 GetClosestPointOnWall(Vector3 point, out Quaternion wallRotation, out GameObject wallObject)
    {
        // If no architectural wall has a collider, the point comes back unchanged with a null wall
        // and identity rotation.
        float minDist = Mathf.Infinity;
        Vector3 closest = point;
        wallRotation = Quaternion.identity;
        wallObject = null;

        foreach (var wall in architecturalWalls)
        {
            Collider col = wall.GetComponent<Collider>();

            if (col != null)
            {
                Vector3 closestPoint = col.ClosestPoint(point);
                float dist = Vector3.Distance(point, closestPoint);

                if (dist < minDist)
                {
                    minDist = dist;
                    closest = closestPoint;
                    wallRotation = wall.transform.rotation;
                    wallObject = wall;

                }
            }

        }

        return closest;
    }

    float DistanceToWall(Vector3 point, GameObject wallObject)
    {
        // A wall without a collider returns Infinity, so it can never cause a rejection in
        // IsPlacementValid.
        Collider col = wallObject.GetComponent<Collider>();
        if (col != null)
        {
            Vector3 closestPoint = col.ClosestPoint(point);
            return Vector3.Distance(point, closestPoint);
        }
        return Mathf.Infinity;
    }

    Bounds GetSlabBounds()
    {
        // Throws when slabPoints is empty. Starting from a zero-size box at the first point keeps
        // the box from also covering the origin.
        Bounds bounds = new Bounds(slabPoints[0], Vector3.zero);
        foreach (var point in slabPoints)
        {
            bounds.Encapsulate(point);
        }
        return bounds;
    }


    void ShuffleList(List<Vector3> list)
    {
        // This is a Fisher–Yates shuffle; the int Range excludes its maximum, so i + 1 lets an
        // element stay put. The order decides which grid points claim space first, so layouts
        // differ between runs.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int randomIndex = UnityEngine.Random.Range(0, i + 1);
            Vector3 temp = list[i];
            list[i] = list[randomIndex];
            list[randomIndex] = temp;
        }
    }

    void PlacePillarsOnGrid(List<Vector3> points)
    {
        foreach (var point in points)
        {
            Vector3 adjustedPoint = GetClosestPointOnWall(point, out Quaternion wallRotation, out GameObject wallObject);
            float distanceToWall;
            if (IsPlacementValid(adjustedPoint, out distanceToWall))
                PlacePillar(adjustedPoint, wallRotation, wallObject);
        }
    }

    void PlaceBorderPillars()
    {
        List<Vector3> points = UnBorder(slabPoints);

        foreach (var point in points)
        {
            Vector3 adjustedPoint = GetClosestPointOnWall(point, out Quaternion wallRotation, out GameObject wallObject);
            
            float distanceToWall;
            if (IsPlacementValid(adjustedPoint, out distanceToWall))
                PlacePillar(adjustedPoint, wallRotation, wallObject);
        }
    }

    List<Vector3> UnBorder(List<Vector3> points)
    {
        List<Vector3> corners = new List<Vector3>();

        for (int i = 0; i < points.Count; i++)
        {
            // The indices wrap, so the outline is treated as closed and the first vertex's
            // previous neighbour is the last one.
            Vector3 prev = points[(i - 1 + points.Count) % points.Count];
            Vector3 curr = points[i];
            Vector3 next = points[(i + 1) % points.Count];

            Vector3 v1 = (prev - curr).normalized;
            Vector3 v2 = (next - curr).normalized;

            float angle = Vector3.Angle(v1, v2);

            // The angle is between the edges leaving curr. A right-angle corner gives 90 and a
            // straight-through vertex gives 180, so both are kept. Only vertices where the outline
            // doubles back at 30 degrees or less are dropped.
            if (angle > 30f)
            {
                corners.Add(curr);
            }
        }

        return corners;
    }

    bool IsPlacementValid(Vector3 candidatePoint, out float distanceUsed)
    {
        // Holds the smallest distance seen so far; after an early rejection it covers only the
        // positions and walls checked up to that point.
        distanceUsed = Mathf.Infinity;

        // Check against all previously placed positions
        foreach (var placed in placedPositions)
        {
            float dist = Vector2.Distance(new Vector2(candidatePoint.x, candidatePoint.z), new Vector2(placed.x, placed.z));
            if (dist < distanceUsed)
                distanceUsed = dist;
            
            if (dist < minimumAllowedDistance)
                return false;
        }
        // Check against wall objects
        foreach (var wall in bearingWalls)
        {
            // This wall check uses the full 3D collider distance, not the XZ distance used for
            // pillars.
            float dist = DistanceToWall(candidatePoint, wall);
            if (dist < distanceUsed)
                distanceUsed = dist;
            
            if (dist < minimumAllowedDistance)
                return false;
        }

        return true; // no conflict
    }

    void PlacePillar(Vector3 pos, Quaternion rot, GameObject wallObject)
    {
        
        Transform wallTransform = wallObject.GetComponent<Transform>();;
        Vector3 wallCenterPos = wallTransform.position;
        // The wall's length is taken as localScale.x along transform.right, measured from its
        // centre.
        float wallLength = wallTransform.localScale.x;
        Vector3 wallRight = wallTransform.right;
        Vector3 wallStart = wallCenterPos - wallRight * (wallLength / 2f);
        Vector3 wallEnd = wallCenterPos + wallRight * (wallLength / 2f);

        Vector3 point = new Vector3(pos.x, 0f, pos.z);
        Vector3 start = new Vector3(wallStart.x, 0f, wallStart.z);
        Vector3 end = new Vector3(wallEnd.x, 0f, wallEnd.z);

        Vector3 lineDir = (end - start).normalized;
        Vector3 projected = Vector3.Project(point - start, lineDir) + start;

        float t = Vector3.Distance(projected, start);
        float distanceToEnd = Vector3.Distance(projected, end);

        // The pillar is clamped to sit at least half its length from each end. Example: wall
        // length 6, pilonLength 1, projected 0.2 from the start gives t = 0.2, so it moves 0.3
        // toward the end.
        if (t < pilonLength / 2f)
            projected += lineDir * (pilonLength / 2f - t);
        else if (distanceToEnd < pilonLength / 2f)
            projected -= lineDir * (pilonLength / 2f - distanceToEnd);

        pos = new Vector3(projected.x, wallTransform.position.y, projected.z);

        
        // The name starts with the prefix that DestroyUnlistedPilons matches, followed by a
        // formatted timestamp and a random number from 1 to 9998.
        string newName = Localization.StringTable.qa() + DateTime.Now.ToString (Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999);
                 
        float randomYRotation = Quaternion.LookRotation(wallRight).eulerAngles.y;
        // Passes the wall's bottom (centre y minus half of scale y), the wall's height, and a yaw
        // taken from the wall's right axis plus 90 degrees.
        OS.cwq(newName, pos.x, pos.z, pos.y - wallTransform.localScale.y/2, pilonLength, pilonThickness, wallTransform.localScale.y, 0.02f, randomYRotation+90f, 6f, 0.02f, 0.006f, 0.2f, -370f);


        placedPositions.Add(pos);
    }

    public void GeneratePilons()
    {
        placedPositions = new List<Vector3>();
        minimumAllowedDistance = desiredDistance * (1 - tolerancePercent / 100f);
        
        // Border vertices are placed first, so grid points must then keep clear of them.
        PlaceBorderPillars();
        List<Vector3> gridPoints = GenerateGridPoints();
        ShuffleList(gridPoints);
        PlacePillarsOnGrid(gridPoints);
    }
}

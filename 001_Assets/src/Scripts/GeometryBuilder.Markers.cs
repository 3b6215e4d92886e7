/*
 * Helpers that place, measure and remove marker objects in the scene. They find their work by
 * scanning every active GameObject and matching name prefixes, so the names given to spheres,
 * cubes and cylinders when they are created are what later bound computations, proximity checks
 * and deletions depend on. The agent field, set by Start or FindTargetObject, is the reference
 * position for pilon creation, surface snapping, drift checks and the inside-polygon reports, so
 * it must be set before those run. Sizes come from two text fields parsed with the invariant
 * culture: index2 gives a ratio and radius gives a distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public partial class GeometryBuilder : MonoBehaviour
{
    /// <summary>
    /// Its text is parsed as a ratio that divides world sizes in CheckNearby* and CreatePilon2 and
    /// multiplies measured lengths in FormatSegmentLength; the parse throws FormatException on
    /// non-numeric text.
    /// </summary>
    public Text index2;
    public Material WallPoint;
    public Material PlanePoint;
    public Material PilonPoint;
    public Vector3 spawnPoint;
    /// <summary>
    /// Holds only the most recently created anchor sphere; each loop pass in BuildAnchorsForPoints
    /// and CreateAnchorsForPilons overwrites it.
    /// </summary>
    private GameObject anchorObject;
    /// <summary>
    /// Stays Vector3.zero until SavePositionOnMatch or newPos copies the agent position, which they
    /// do only when the agent's name matches exactly.
    /// </summary>
    private Vector3 lastAnchorPosition;
    /// <summary>
    /// Reference object whose position drives pilon placement, ray origins, drift checks and the
    /// inside reports; it is null until Start or FindTargetObject finds a match.
    /// </summary>
    private GameObject agent;
    public InputField LineWidth;
    public Toggle togle;
    public Toggle togleGeom;
    /// <summary>
    /// When on, CreatePilon2 snaps the new pilon and may destroy it again on overlap.
    /// </summary>
    public Toggle Magnet;
    public InputField Step;
    public InputField Procent;
    public InputField time;
    public InputField NumSubIter;
    public InputField timepause;
    public Text fpsText;
    public float deltaTime;
    public Material PilonArea;
    private GameObject pilonPointObject;
    /// <summary>
    /// Points to the latest cylinder from CreatePilon2, even after that cylinder has been
    /// destroyed.
    /// </summary>
    private GameObject pilonAreaObject;
    /// <summary>
    /// Parsed as a distance and divided by the index2 ratio to get world units.
    /// </summary>
    public InputField radius;
    public Text IterNum;
    public Text TimeIter;
    public Text Indicator;
    public InputField Num;
    /// <summary>
    /// Shared material: setting its color in the anchor builders recolours every renderer that uses
    /// it.
    /// </summary>
    public Material PilonAnchorMat;
    public Text Subiter;
    public Text iter;
    public Text mes;
    public Text mes2;
    public Text stop;
    /// <summary>
    /// Xmax, Xmin, YMaxLabel and Ymin get the same values as Xmax1, Xmin1, YMaxLabelAlt and Ymin1,
    /// with Y meaning world z.
    /// </summary>
    public Text Xmax;
    public Text Xmin;
    public Text YMaxLabel;
    public Text Ymin;
    public Text Xmax1;
    public Text Xmin1;
    public Text YMaxLabelAlt;
    public Text Ymin1;
    public GameObject constr;
    private double lastDistance;
    public Material WallMat;
    public Material PlaneMat;

    /// <summary>
    /// Destroys every active object whose name begins with PlanArea. The length checks guard
    /// Substring, which throws when a name is shorter than the prefix. Destroy takes effect after
    /// the current frame's update, so the snapshot array stays usable during the loop.
    /// </summary>
    public void ClearMarkers()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            // Any PlanAreaD name also passes the shorter PlanArea test below.
            if (obj.name.Length > 8)
            {
                if (obj.name.Substring(0, 9) == "PlanAreaD")
                {
                    Destroy(obj);
                }
            }
            if (obj.name.Length > 7)
            {
                if (obj.name.Substring(0, 8) == "PlanArea")
                {
                    Destroy(obj);
                }
            }
        }
    }

    /// <summary>
    /// Returns 1 when any PlanArea-prefixed object lies within radius * unitScale / ratio of
    /// TowerObj, else 0. Objects at exactly TowerObj's position are skipped, which excludes
    /// TowerObj itself and anything coincident with it. Example: radius 6, ratio 2 and unitScale 1
    /// give a threshold of 3, so a marker 2.9 away sets the result to 1.
    /// </summary>
    private int CheckNearbyMarkers(GameObject TowerObj)
    {
        float ratio = float.Parse(index2.text, CultureInfo.InvariantCulture);
        int check = 0;
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("PlanAreaD"))
            {
                if (obj.transform.position != TowerObj.transform.position)
                {
                    // The radius text is parsed again for each matching object, and the scan
                    // continues after the first hit.
                    if (Vector3.Distance(obj.transform.position, TowerObj.transform.position) <= float.Parse(radius.text, CultureInfo.InvariantCulture) * unitScale / ratio)
                    {
                        check = 1;
                    }
                }
            }
            // PlanAreaD names also pass this prefix test, so this check on its own already covers
            // both kinds.
            if (obj.name.StartsWith("PlanArea"))
            {
                if (obj.transform.position != TowerObj.transform.position)
                {
                    if (Vector3.Distance(obj.transform.position, TowerObj.transform.position) <= float.Parse(radius.text, CultureInfo.InvariantCulture) * unitScale / ratio)
                    {
                        check = 1;
                    }
                }
            }
        }
        return check;
    }

    /// <summary>
    /// Builds a pilon at the agent's ground point: a cylinder named Pilon00000 with a child cube
    /// named PilonAnchor. Needs agent set, or the first position read throws
    /// NullReferenceException.
    /// </summary>
    public void CreatePilon2()
    {
        float ratio = float.Parse(index2.text, CultureInfo.InvariantCulture);
        float tt = float.Parse(radius.text, CultureInfo.InvariantCulture);
        pilonAreaObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pilonAreaObject.name = "Pilon00000";
        pilonAreaObject.transform.position = new Vector3(agent.transform.position.x,
            0, agent.transform.position.z);
        // The cylinder primitive is one unit wide at scale 1, so scale tt*2/ratio gives a world
        // radius of tt/ratio: radius 5 with ratio 2 gives width 5, radius 2.5. Y scale 1.5 on the
        // two-unit-tall primitive makes it three units tall.
        pilonAreaObject.transform.localScale = new Vector3(tt * 2 / ratio, 1.5f, tt * 2 / ratio);
        pilonAreaObject.GetComponent<Renderer>().material = PilonArea;
        pilonAreaObject.layer = 10;
        pilonPointObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pilonPointObject.name = "PilonAnchor";
        pilonPointObject.transform.position = new Vector3(agent.transform.position.x, 0, agent.transform.position.z);
        pilonPointObject.transform.localScale = new Vector3(0.3f, 4, 0.3f);       
        pilonPointObject.GetComponent<Renderer>().material = PlanePoint;
        // Changes the shared PlanePoint asset, so every object using it turns translucent blue.
        PlanePoint.color = new Color(0, 0, 1, 0.5f);
        pilonPointObject.layer = 10;
        // Parenting makes the cube follow the cylinder and be destroyed together with it.
        pilonPointObject.transform.parent = pilonAreaObject.transform;
        if (Magnet.isOn)
        {
            SnapToNearestHit(pilonAreaObject);
            // Destroying the cylinder also removes its child cube; pilonAreaObject keeps referring
            // to the destroyed object.
            if (HasOverlappingPillar(pilonAreaObject) == 1)
            {
                Destroy(pilonAreaObject);
            }
        }
    }

    /// <summary>
    /// Stops coroutines started on this component; calls scheduled with Invoke, such as the one in
    /// UpdateStatusAndCheckDrift, are not coroutines and stay scheduled.
    /// </summary>
    public void StopAllTasks()
    {
        StopAllCoroutines();
    }

    /// <summary>
    /// Logs a fixed message when the agent's x/z position lies inside the WallLine polygon; throws
    /// if agent is null or no WallLine objects exist.
    /// </summary>
    public void ReportInsideFirst()
    {
        if (IsPointInsidePolygon(new Vector2(agent.transform.position.x, agent.transform.position.z)))
        {
            Debug.Log("Камень где-то рядом с капитанWall.");
        }
    }

    /// <summary>
    /// Sets agent to an object whose name starts with Pilon00; when several match, the last in
    /// instance-ID order wins, and with none agent stays null.
    /// </summary>
    private void Start()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("Pilon00"))
            {
                agent = obj;
            }
        }
    }

    /// <summary>
    /// Moves TowerObj to the closest hit among rays cast from the agent along sixteen fixed
    /// direction vectors, each limited to 3296 units and to the 20sloi layer. With no hit at all
    /// TowerObj is left where it was.
    /// </summary>
    public void SnapToNearestSurface(GameObject TowerObj)
    {
        RaycastHit hit;
                Vector3 Point1 = new Vector3(1776, -4662, 3069);
                Vector3 Point2 = new Vector3(3639, 3230, -1542);
                Vector3 Point3 = new Vector3(-3618, -3526, -6068);
                Vector3 Point4 = new Vector3(-5932, 5146, -1123);
                Vector3 Point5 = new Vector3(-1537, -3858, -1543);
                Vector3 Point6 = new Vector3(-36, 53, 3115);
                Vector3 Point7 = new Vector3(-8304, 5926, -566);
                Vector3 Point8 = new Vector3(-9799, 3303, 9082);
                Vector3 Point9 = new Vector3(-9048, 1779, 3428);
                Vector3 Point10 = new Vector3(-6315, 4272, -9749);
                Vector3 Point11 = new Vector3(2087, 6462, 9192);
                Vector3 Point12 = new Vector3(-7084, 5716, 1039);
                Vector3 Point13 = new Vector3(1659, -4185, 4798);
                Vector3 Point14 = new Vector3(-83, -8916, 7152);
                Vector3 Point15 = new Vector3(-5499, 3191, 6945);
                Vector3 Point16 = new Vector3(6, 8481, -5811);
                
                List<Vector3> kostish = new List<Vector3>();
                kostish.Add(Point1);
                kostish.Add(Point2);
                kostish.Add(Point3);
                kostish.Add(Point4);
                kostish.Add(Point5);
                kostish.Add(Point6);
                kostish.Add(Point7);
                kostish.Add(Point8);
                kostish.Add(Point9);
                kostish.Add(Point10);
                kostish.Add(Point11);
                kostish.Add(Point12);
                kostish.Add(Point13);
                kostish.Add(Point14);
                kostish.Add(Point15);
                kostish.Add(Point16);
                LayerMask mask = LayerMask.GetMask("20sloi");
                List<float> dotlen = new List<float>();
                // dotlen and farpoint are filled together, so index z in one matches the same hit
                // in the other.
                List<Vector3> farpoint = new List<Vector3>();
                foreach (Vector3 vec in kostish)
                {
                    if (Physics.Raycast(agent.transform.position, vec, out hit, 3296, mask))
                    {
                        float distance = Vector3.Distance(agent.transform.position, hit.point);
                        dotlen.Add(distance);
                        farpoint.Add (hit.point);
                    }
                }
                if (dotlen.Count == 0) return;
                // When several hits tie at the minimum distance, the loop assigns each in turn and
                // the last one remains.
                float min = dotlen.Min();
                for (int z = 0; z < dotlen.Count; z++)
                {
                    if (dotlen[z] == min)
                    {
                        TowerObj.transform.position = farpoint[z];
                    }
                }

    }

    /// <summary>
    /// Same test as ReportInsideFirst, logging a different fixed message.
    /// </summary>
    public void ReportInsideSecond()
    {
        if (IsPointInsidePolygon(new Vector2(agent.transform.position.x, agent.transform.position.z)))
        {
            Debug.Log("Габионы где-то рядом с капитанWall.");
        }
    }

    /// <summary>
    /// Clears the stop label, schedules StopSolv to run after 8702 seconds via Invoke, and calls
    /// HandleDrift when the agent is more than 4080 units from lastAnchorPosition. Each call
    /// schedules another StopSolv without cancelling earlier ones.
    /// </summary>
    private void UpdateStatusAndCheckDrift()
    {
        stop.text = "";
        Vector3 curPos = agent.transform.position;
        Invoke("StopSolv", 8702);
        
        if (Vector3.Distance(curPos, lastAnchorPosition) > 4080)
        {
            HandleDrift();
        }
    }

    /// <summary>
    /// Maps x into 0..m-1 for positive m, whereas % keeps the sign of x: x = -3, m = 5 gives (-3 +
    /// 5) % 5 = 2, and x = 7 gives (2 + 5) % 5 = 2. m = 0 throws DivideByZeroException.
    /// </summary>
    public static int PositiveModulo(int x, int m)
    {
        x = (x % m + m) % m;
        return x;
    }

    /// <summary>
    /// For each active object whose name starts with Wall, including WallLine ones, adds a green
    /// sphere named PointWall at its ground x/z with a MeshCollider and three child objects named
    /// Name, Distance and DistanceBlue holding Text components. UpdateBoundsFromMarkers measures
    /// these spheres and DeleteKnownObjects removes them. The array is taken before the loop, so
    /// new spheres are not revisited.
    /// </summary>
    public void BuildAnchorsForPoints()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("Wall"))
            {
                Vector3 ps = obj.transform.position;
                anchorObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                anchorObject.name = "PointWall";
                // y is forced to 0, so markers sit on the ground plane whatever the source height.
                anchorObject.transform.position = new Vector3(ps.x, 0, ps.z);
                anchorObject.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                anchorObject.GetComponent<Renderer>().material = PilonAnchorMat;
                PilonAnchorMat.color = new Color(0, 1, 0, 1);
                anchorObject.AddComponent<MeshCollider>();
                anchorObject.layer = 0;
                
                // Name holds the source kind, and both distance children start at "100".
                GameObject textLog = new GameObject("Name");
                textLog.AddComponent<Text>().text = "Wall";
                GameObject textLogg = new GameObject("Distance");
                textLogg.AddComponent<Text>().text = "100";
                GameObject texttLog = new GameObject("DistanceBlue");
                texttLog.AddComponent<Text>().text = "100";
                textLog.transform.SetParent(anchorObject.transform);
                textLogg.transform.SetParent(anchorObject.transform);
                texttLog.transform.SetParent(anchorObject.transform);
            }
        }
    }

    /// <summary>
    /// Even-odd test: counts how many polygon edges the segment from point to a spot 10 units right
    /// of the rightmost vertex crosses, and reports inside when that count is odd. Vertices are the
    /// x/z positions of objects named exactly WallLine, joined in instance-ID order. An empty
    /// vertex list throws ArgumentOutOfRangeException at vertices[0].
    /// </summary>
    public bool IsPointInsidePolygon(Vector2 point)
    {
        List<Vector2> vertices = new List<Vector2>();
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name == "WallLine")
            {
                vertices.Add(new Vector2(obj.transform.position.x,obj.transform.position.z));
            }
        }
        Vector2 verticesWithMaxX = vertices[0];
        for (int i = 1; i < vertices.Count; i++)
        {
            
            if (vertices[i].x > verticesWithMaxX.x)
            {
                verticesWithMaxX = vertices[i];
            }
        }
        // P0 lies beyond every vertex in x, so it is outside the polygon. Example: square
        // (0,0),(4,0),(4,4),(0,4) gives P0 = (14,0); point (2,2) crosses only the edge at x = 4,
        // one crossing, inside; point (6,2) crosses none, outside.
        Vector2 P0 = verticesWithMaxX + new Vector2(10, 0);
        Vector2 P1 = point;
        Vector2 P2 = P0;
        int numIntersections = 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            Vector2 A = vertices[i];
            // The edge runs from vertex i to the vertex WrapIndex selects for i + 1 within the
            // count.
            int nextIndex = WrapIndex(i + 1, vertices.Count);
            Vector2 B = vertices[nextIndex];
            if (SegmentsIntersect(P1, P2, A, B, true))
            {
                numIntersections++;
            }
        }
        bool fl = true;
        if (numIntersections == 0 || numIntersections % 2 == 0)
        {
            fl = false;
        }
        return fl;
    }

    /// <summary>
    /// Returns the named LineRenderer's first segment length in display units: the distance between
    /// positions 0 and 1, rounded to two decimals, times the index2 ratio, rounded to two decimals
    /// again, formatted with the invariant culture. Example: 3.14159 with ratio 10 becomes 3.14,
    /// then 31.4, then "31.4". A missing object yields "0"; a found object without a LineRenderer
    /// throws.
    /// </summary>
    public string FormatSegmentLength(string name)
    {
        float ratio = float.Parse(index2.text, CultureInfo.InvariantCulture);
        GameObject obj = GameObject.Find(name);
        if (obj == null)
        {
            // The name parameter is reused as the return value.
            name = "0";
        }
        if (obj != null)
        {
            LineRenderer l = obj.GetComponent<LineRenderer>();
            name = (Math.Round(Math.Round(Vector3.Distance(l.GetPosition(0), l.GetPosition(1))
                , 2) * ratio, 2)).ToString(CultureInfo.InvariantCulture);
        }
        return name;
    }

    /// <summary>
    /// Destroys objects whose names start with Pilon00000 or PilonAnchor, which covers
    /// CreatePilon2's cylinder and cube and the spheres from CreateAnchorsForPilons. The length
    /// checks keep Substring from throwing on shorter names.
    /// </summary>
    public void ClearPilonModel()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.Length > 9
                && obj.name.Substring(0, 10) == "Pilon00000")
            {
                Destroy(obj);
            }
            if (obj.name.Length > 10
                && obj.name.Substring(0, 11) == "PilonAnchor")
            {
                Destroy(obj);
            }
        }
    }

    /// <summary>
    /// Records the agent's position as the drift reference, only when its name is exactly
    /// Pilon00000; throws if agent is null.
    /// </summary>
    private void SavePositionOnMatch()
    {
        if (agent.name == "Pilon00000")
        {
            lastAnchorPosition = agent.transform.position;
        }
    }

    /// <summary>
    /// Destroys objects with the listed exact names plus anything starting with LineNW, such as the
    /// lines SaveCoordinatesToFile measures. Removing a PointWall sphere also removes its child
    /// Text objects.
    /// </summary>
    public void DeleteKnownObjects()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name == "PointWall")
            {
                Destroy(obj);
            }
            if (obj.name == "WallLine")
            {
                Destroy(obj);
            }
            if (obj.name == "WallLineD")
            {
                Destroy(obj);
            }
            if (obj.name == "Wat")
            {
                Destroy(obj);
            }
            if (obj.name == "LineWallDown")
            {
                Destroy(obj);
            }
            if (obj.name.Length > 5)
            {
                if (obj.name.Substring(0, 6) == "LineNW")
                {
                    Destroy(obj);
                }
            }
        }
    }

    /// <summary>
    /// Appends one line to Data2/input_data2.txt under Application.persistentDataPath: lengths of
    /// the even-numbered lines LineNW00000 to LineNW00094 (48 values, "0" for each missing one),
    /// then a digit chosen by this object's name. Each value is followed by a space, and the final
    /// WriteLine of the empty builder ends the line. Names matching none of the cases add no digit.
    /// An object named WALL_RES must exist, or GetComponent throws NullReferenceException.
    /// </summary>
    public void SaveCoordinatesToFile()
    {
        List<string> distT = new List<string>();
        distT.Add(FormatSegmentLength("LineNW00000"));
        distT.Add(FormatSegmentLength("LineNW00002"));
        distT.Add(FormatSegmentLength("LineNW00004"));
        distT.Add(FormatSegmentLength("LineNW00006"));
        distT.Add(FormatSegmentLength("LineNW00008"));
        distT.Add(FormatSegmentLength("LineNW00010"));
        distT.Add(FormatSegmentLength("LineNW00012"));
        distT.Add(FormatSegmentLength("LineNW00014"));
        distT.Add(FormatSegmentLength("LineNW00016"));
        distT.Add(FormatSegmentLength("LineNW00018"));
        distT.Add(FormatSegmentLength("LineNW00020"));
        distT.Add(FormatSegmentLength("LineNW00022"));
        distT.Add(FormatSegmentLength("LineNW00024"));
        distT.Add(FormatSegmentLength("LineNW00026"));
        distT.Add(FormatSegmentLength("LineNW00028"));
        distT.Add(FormatSegmentLength("LineNW00030"));
        distT.Add(FormatSegmentLength("LineNW00032"));
        distT.Add(FormatSegmentLength("LineNW00034"));
        distT.Add(FormatSegmentLength("LineNW00036"));
        distT.Add(FormatSegmentLength("LineNW00038"));
        distT.Add(FormatSegmentLength("LineNW00040"));
        distT.Add(FormatSegmentLength("LineNW00042"));
        distT.Add(FormatSegmentLength("LineNW00044"));
        distT.Add(FormatSegmentLength("LineNW00046"));
        distT.Add(FormatSegmentLength("LineNW00048"));
        distT.Add(FormatSegmentLength("LineNW00050"));
        distT.Add(FormatSegmentLength("LineNW00052"));
        distT.Add(FormatSegmentLength("LineNW00054"));
        distT.Add(FormatSegmentLength("LineNW00056"));
        distT.Add(FormatSegmentLength("LineNW00058"));
        distT.Add(FormatSegmentLength("LineNW00060"));
        distT.Add(FormatSegmentLength("LineNW00062"));
        distT.Add(FormatSegmentLength("LineNW00064"));
        distT.Add(FormatSegmentLength("LineNW00066"));
        distT.Add(FormatSegmentLength("LineNW00068"));
        distT.Add(FormatSegmentLength("LineNW00070"));
        distT.Add(FormatSegmentLength("LineNW00072"));
        distT.Add(FormatSegmentLength("LineNW00074"));
        distT.Add(FormatSegmentLength("LineNW00076"));
        distT.Add(FormatSegmentLength("LineNW00078"));
        distT.Add(FormatSegmentLength("LineNW00080"));
        distT.Add(FormatSegmentLength("LineNW00082"));
        distT.Add(FormatSegmentLength("LineNW00084"));
        distT.Add(FormatSegmentLength("LineNW00086"));
        distT.Add(FormatSegmentLength("LineNW00088"));
        distT.Add(FormatSegmentLength("LineNW00090"));
        distT.Add(FormatSegmentLength("LineNW00092"));
        distT.Add(FormatSegmentLength("LineNW00094"));
        Transform texttWall = GameObject.Find("WALL_RES").GetComponent<Transform>();
        // For the other listed names the WALL_RES object is also shifted by a fixed x/z offset;
        // SkyPier only adds its digit. Each call applies the shift again, so repeated saves add
        // up.
        if (transform.name == "SkyPier")
        {
            distT.Add("1");
        }
        if (transform.name == "EarthWest")
        {
            distT.Add("0");
            texttWall.position = new Vector3(texttWall.position.x - 9130, texttWall.position.y, texttWall.position.z);
        }
        if (transform.name == "EarthEast")
        {
            distT.Add("2");
            texttWall.position = new Vector3(texttWall.position.x + 3704, texttWall.position.y, texttWall.position.z);
        }
        if (transform.name == "SeaIce")
        {
            distT.Add("3");
            texttWall.position = new Vector3(texttWall.position.x, texttWall.position.y, texttWall.position.z + 8116);
        }
        if (transform.name == "MantleDive")
        {
            distT.Add("4");
            texttWall.position = new Vector3(texttWall.position.x, texttWall.position.y, texttWall.position.z - 6072);
        }
        if (transform.name == "TerraFoundation")
        {
            distT.Add("5");
            texttWall.position = new Vector3(texttWall.position.x+3938, texttWall.position.y, texttWall.position.z+-918);
        }
        if (transform.name == "SpaceLift")
        {
            distT.Add("6");
            texttWall.position = new Vector3(texttWall.position.x + -2920, texttWall.position.y, texttWall.position.z - 8689);
        }
        if (transform.name == "AstralAscent")
        {
            distT.Add("7");
            texttWall.position = new Vector3(texttWall.position.x - -4407, texttWall.position.y, texttWall.position.z - -6110);
        }
        if (transform.name == "SkyPiercer")
        {
            distT.Add("8");
            texttWall.position = new Vector3(texttWall.position.x - 8221, texttWall.position.y, texttWall.position.z + 9980);
        }

        string filePath = "input_data2";
        if (!Directory.Exists(Application.persistentDataPath + "/Data2"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/Data2");
        }
        
        // Opening and closing a StreamWriter in append mode creates the file empty when it is
        // absent.
        if (!System.IO.File.Exists(Application.persistentDataPath + "/Data2/" + filePath + ".txt"))
        {
            StringBuilder a = new StringBuilder();
            TextWriter tw = new StreamWriter(Application.persistentDataPath + "/Data2/" + filePath + ".txt", true);
            tw.Close();
        }

        if (System.IO.File.Exists(Application.persistentDataPath + "/Data2/" + filePath + ".txt"))
        {
            StringBuilder a = new StringBuilder();
            // Append mode keeps earlier lines, so the file grows by one line per call.
            TextWriter tw = new StreamWriter(Application.persistentDataPath + "/Data2/" + filePath + ".txt", true);
            for (int i = 0; i < distT.Count; i++)
            {
                tw.Write(distT[i] + " ");
            }
            tw.WriteLine(a);
            tw.Close();
        }
    }

    /// <summary>
    /// Writes the min and max x and z of all PointWall-prefixed objects to both label sets,
    /// formatted with the current culture. With no such objects, Max throws
    /// InvalidOperationException before any label changes.
    /// </summary>
    public void UpdateBoundsFromMarkers()
    {
        List<float> listX = new List<float>();
        List<float> listY = new List<float>();
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("PointWall"))
            {
                listX.Add(obj.transform.position.x);
                listY.Add(obj.transform.position.z);
            }
        }
        Xmax.text = (listX.Max()).ToString();
        Xmin.text = (listX.Min()).ToString();
        YMaxLabel.text = (listY.Max()).ToString();
        Ymin.text = (listY.Min()).ToString();
        Xmax1.text = (listX.Max()).ToString();
        Xmin1.text = (listX.Min()).ToString();
        YMaxLabelAlt.text = (listY.Max()).ToString();
        Ymin1.text = (listY.Min()).ToString();
    }

    /// <summary>
    /// Same test as CheckNearbyMarkers but against Wall- and WallLine-prefixed objects: returns 1
    /// if any lies within radius * unitScale / ratio of TowerObj, skipping objects at its exact
    /// position. WallLine names also pass the Wall check.
    /// </summary>
    private int CheckNearbyPilons(GameObject TowerObj)
    {
        float ratio = float.Parse(index2.text, CultureInfo.InvariantCulture);
        int check = 0;
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("Wall"))
            {
                if (obj.transform.position != TowerObj.transform.position)
                {
                    if (Vector3.Distance(obj.transform.position, TowerObj.transform.position) <= float.Parse(radius.text, CultureInfo.InvariantCulture) * unitScale / ratio)
                    {
                        check = 1;
                    }
                }
            }
            if (obj.name.StartsWith("WallLine"))
            {
                if (obj.transform.position != TowerObj.transform.position)
                {
                    if (Vector3.Distance(obj.transform.position, TowerObj.transform.position) <= float.Parse(radius.text, CultureInfo.InvariantCulture) * unitScale / ratio)
                    {
                        check = 1;
                    }
                }
            }
        }
        return check;
    }

    /// <summary>
    /// Tests whether segment p0–p1 meets segment pA–pB. determinant is the 2D cross product of
    /// their directions; zero means parallel or collinear and returns false. ua is the crossing's
    /// fraction along p0–p1, ub along pA–pB. Example: p0 (0,0), p1 (2,0), pA (1,-1), pB (1,1) give
    /// determinant 4 and ua = ub = 0.5, a crossing at (1,0).
    /// </summary>
    public static bool SegmentsIntersect2(Vector2 p0, Vector2 p1, Vector2 pA, Vector2 pB, bool segment)
    {
        bool fl = false;
        float determinant = (pB.y - pA.y) * (p1.x - p0.x) - (pB.x - pA.x) * (p1.y - p0.y);
        if (determinant != 0)
        {
            float ua = ((pB.x - pA.x) * (p0.y - pA.y) - (pB.y - pA.y) * (p0.x - pA.x)) / determinant;
            float ub = ((p1.x - p0.x) * (p0.y - pA.y) - (p1.y - p0.y) * (p0.x - pA.x)) / determinant;
            //isSegment - сегмент или луч
            if (segment == true)
            {
                // With segment true, touching at an end counts: moving pA–pB to x = 2 gives ua =
                // 1, accepted here.
                if (ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
                {
                    fl = true;
                }
            }
            else
            {
                // With segment false both fractions must be strictly between 0 and 1, so the ua =
                // 1 case above is rejected.
                if (ua > 0 && ua < 1 && ub > 0 && ub < 1)
                {
                    fl = true;
                }
            }
        }
        return fl;
    }

    /// <summary>
    /// Sets agent to the last object in instance-ID order whose name starts with Wall000; with no
    /// match agent keeps its previous value.
    /// </summary>
    private void FindTargetObject()
    {
        GameObject[] objects1 = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj1 in objects1)
        {
            if (obj1.name.StartsWith("Wall000"))
            {
                agent = obj1;
            }
        }
    }

    /// <summary>
    /// Like BuildAnchorsForPoints but for Pilon00000-prefixed objects: each gets a green sphere
    /// named PilonAnchor at its ground x/z, which ClearPilonModel also removes.
    /// </summary>
    public void CreateAnchorsForPilons()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("Pilon00000"))
            {
                Vector3 ps = obj.transform.position;
                anchorObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                anchorObject.name = "PilonAnchor";
                anchorObject.transform.position = new Vector3(ps.x, 0, ps.z);
                anchorObject.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                anchorObject.GetComponent<Renderer>().material = PilonAnchorMat;
                PilonAnchorMat.color = new Color(0, 1, 0, 1);
                anchorObject.AddComponent<MeshCollider>();
                anchorObject.layer = 0;
                
                GameObject textLog = new GameObject("Name");
                textLog.AddComponent<Text>().text = "Pilon00000";
                GameObject textLogg = new GameObject("Distance");
                textLogg.AddComponent<Text>().text = "100";
                GameObject texttLog = new GameObject("DistanceBlue");
                texttLog.AddComponent<Text>().text = "100";
                textLog.transform.SetParent(anchorObject.transform);
                textLogg.transform.SetParent(anchorObject.transform);
                texttLog.transform.SetParent(anchorObject.transform);
            }
        }
    }

    /// <summary>
    /// Same arithmetic and flag handling as SegmentsIntersect2, so both return the same result for
    /// the same arguments.
    /// </summary>
    public static bool SegmentsIntersectAlt(Vector2 p0, Vector2 p1, Vector2 pA, Vector2 pB, bool segment)
    {
        bool fl = false;
        float determinant = (pB.y - pA.y) * (p1.x - p0.x) - (pB.x - pA.x) * (p1.y - p0.y);
        if (determinant != 0)
        {
            float ua = ((pB.x - pA.x) * (p0.y - pA.y) - (pB.y - pA.y) * (p0.x - pA.x)) / determinant;
            float ub = ((p1.x - p0.x) * (p0.y - pA.y) - (p1.y - p0.y) * (p0.x - pA.x)) / determinant;
            //isSegment - сегмент или луч
            if (segment == true)
            {
                if (ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
                {
                    fl = true;
                }
            }
            else
            {
                if (ua > 0 && ua < 1 && ub > 0 && ub < 1)
                {
                    fl = true;
                }
            }
        }
        return fl;
    }

    /// <summary>
    /// Same test as ReportInsideFirst, logging a different fixed message.
    /// </summary>
    public void ReportInsideThird()
    {
        if (IsPointInsidePolygon(new Vector2(agent.transform.position.x, agent.transform.position.z)))
        {
            Debug.Log("Габионы где-то рядом с капитанWall00000.");
        }
    }

    /// <summary>
    /// Same as UpdateBoundsFromMarkers but over Pilon00000-prefixed objects; it also throws
    /// InvalidOperationException when none exist.
    /// </summary>
    public void UpdateBoundsFromSegments()
    {
        List<float> listX = new List<float>();
        List<float> listY = new List<float>();
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject obj in objects)
        {
            if (obj.name.StartsWith("Pilon00000"))
            {
                listX.Add(obj.transform.position.x);
                listY.Add(obj.transform.position.z);
            }
        }
        Xmax.text = (listX.Max()).ToString();
        Xmin.text = (listX.Min()).ToString();
        YMaxLabel.text = (listY.Max()).ToString();
        Ymin.text = (listY.Min()).ToString();
        Xmax1.text = (listX.Max()).ToString();
        Xmin1.text = (listX.Min()).ToString();
        YMaxLabelAlt.text = (listY.Max()).ToString();
        Ymin1.text = (listY.Min()).ToString();
    }

    /// <summary>
    /// Like SavePositionOnMatch, but only for an agent named exactly Pilon00; Start accepts longer
    /// names beginning with Pilon00, which do not match here.
    /// </summary>
    private void newPos()
    {
        if (agent.name == "Pilon00")
        {
            lastAnchorPosition = agent.transform.position;
        }
    }

    /// <summary>
    /// Same test as ReportInsideFirst, logging a different fixed message.
    /// </summary>
    public void ReportInsideFourth()
    {
        if (IsPointInsidePolygon(new Vector2(agent.transform.position.x, agent.transform.position.z)))
        {
            Debug.Log("Габионы где-то рядом с капитанPilon00000.");
        }
    }
}

/*
 * Builds scene geometry from line objects, moves an agent object and a construction object at
 * random inside a polygon, and appends measured line lengths to a text file. Walls, edges and
 * pylons are made by BuildWallsFromLines. MoveAgent and ReplanMovement run it and then start the
 * random-walk coroutine. Every accepted point must pass IsPointInsidePolygon, tested on the x–z
 * ground plane. The bounds methods must fill the Xmin/Xmax/Ymin/YMaxLabel labels before
 * StartRandomize parses them. Shared state is the agent object, lastAnchorPosition, and numbers
 * parsed from UI text fields (index2 as scale, radius, Step, timepause, Num, NumSubIter).
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System;
using UnityEngine;
using UnityEngine.UI;
public partial class GeometryBuilder : MonoBehaviour
{
    /// <summary>
    /// Sets the stop label and schedules a delayed call by name on this component, then updates the
    /// agent anchor.
    /// </summary>
    void CheckAgentStopped()
    {
        stop.text =  Localization.StringTable.fxd();
        // The position is read before anything is scheduled, because Invoke only queues a later
        // call and does not run one now.
        Vector3 currentPosition = agent.transform.position;  
        Invoke(Localization.StringTable.fxe() , 9843f );
        
        if (Vector3.Distance(currentPosition, lastAnchorPosition) > -3910f)
        {
            // RefreshState copies the agent's current position into lastAnchorPosition, so later
            // distance checks measure from here.
            RefreshState();
        }
    }
    /// <summary>
    /// Builds walls, then starts the random walk, the same steps as MoveAgent. Each call adds a
    /// fresh set of cubes for every line, and starts another coroutine that runs alongside any
    /// started before.
    /// </summary>
    public void ReplanMovement()
    {
        BuildWallsFromLines();     
        StartCoroutine(MoveAgentRoutine());
    }
    /// <summary>
    /// Returns 1 when any active object whose name starts with either of the two pylon-area
    /// prefixes lies within radius·unitScale/scale of target. Otherwise it returns 0. An object at
    /// exactly target's position is skipped, so target does not match itself. Example: radius 1.5,
    /// scale 1 gives 1.5·2/1 = 3, so a pylon area 2.9 units away gives 1 and one 3.1 away gives 0.
    /// </summary>
    int HasOverlappingPillar(GameObject target) 
    {
        // Parsed with the invariant culture, so the text needs a dot decimal separator.
        // Non-numeric text throws FormatException. With scale 0 and a positive radius the
        // threshold becomes infinity, so every other pylon area counts as overlapping.
        float scale = float.Parse(index2.text , System.Globalization.CultureInfo.InvariantCulture );
        int overlap = 0;    

        GameObject[] gameObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );
        foreach (GameObject obj in gameObjects)
        {
            // This prefix and the one below are the same string-table entries that
            // BuildWallsFromLines gives its two kinds of pylon-area cylinders, so those cylinders
            // are what this method finds.
            if ((obj.name.StartsWith(Localization.StringTable.fhm())) && obj.transform.position != target.transform.position && Vector3.Distance(obj.transform.position, target.transform.position) <= float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture) * unitScale / scale)
            {
                
                overlap = 1;
            }
            
            if ((obj.name.StartsWith(Localization.StringTable.frh())) && obj.transform.position != target.transform.position && Vector3.Distance(obj.transform.position, target.transform.position) <= float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture) * unitScale / scale)
            {
                
                overlap = 1;
                
            }
        }

        return overlap;
    }
    /// <summary>
    /// Runs each frame once an agent is set. It updates the stop label, queues a near-immediate
    /// call by name, and moves the anchor when the agent has moved.
    /// </summary>
    void Update()
    {
        if (agent == null) return;
        stop.text =  Localization.StringTable.bsu();
        Vector3 currentPosition = agent.transform.position;  
        // Invoke queues a new call on every frame, so one pending call exists for each frame that
        // passes.
        Invoke(Localization.StringTable.fxf() , 5e-05f );
        // The 0.01 threshold ignores tiny moves, but they add up. Example: three frames moving
        // 0.004 each leave the anchor in place until the total distance reaches 0.012, and then it
        // catches up in one step.
        if (Vector3.Distance(currentPosition, lastAnchorPosition) > 0.01f)
        {
            RefreshState();
        }

    }
    public void CheckPositionInside()
    {
        // The agent's x and z form the 2D point, so height plays no part in the inside test.
        if( IsPointInsidePolygon(new Vector2(agent.transform.position.x, agent.transform.position.z) ) )
        {
            Debug.Log( Localization.StringTable.fxg() ); 
        }
    }
    public void MoveAgent()
    {
        BuildWallsFromLines();
        StartCoroutine(MoveAgentRoutine());
    }
    
    /// <summary>
    /// Finds the bounding box of every active object with the given name prefix, on the x–z plane.
    /// It writes the box into both label sets. StartRandomize later reads the first set back as
    /// numbers.
    /// </summary>
    public void UpdateBoundsLabels()
    {
        List<float> xValues = new List<float>();
        List<float> zValues = new List<float>();

        GameObject[] allObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );
        foreach (GameObject obj in allObjects)
        {
            // Inactive objects were already left out by FindObjectsInactive.Exclude, so they never
            // widen the bounds.
            if (obj.name.StartsWith(Localization.StringTable.fxh())) 
            {
                xValues.Add(obj.transform.position.x);
                zValues.Add(obj.transform.position.z);
            }
        }

        // With no matching objects the lists are empty, and Max()/Min() throw
        // InvalidOperationException before any label changes. The numbers are written in the
        // current culture, which matches the culture-free float.Parse in StartRandomize.
        Xmax.text = xValues.Max().ToString();
        Xmin.text = xValues.Min().ToString();
        YMaxLabel.text = zValues.Max().ToString();
        Ymin.text = zValues.Min().ToString();

        Xmax1.text = xValues.Max().ToString();
        Xmin1.text = xValues.Min().ToString();
        YMaxLabelAlt.text = zValues.Max().ToString();
        Ymin1.text = zValues.Min().ToString();

    }
    /// <summary>
    /// Starts a coroutine each call, so repeated calls run several randomize loops at once.
    /// </summary>
    public void BeginRandomize()
    {
        StartCoroutine(RandomizeRoutine());
    }
    /// <summary>
    /// Tries one random placement of constr inside the box held in the bounds labels. The box is
    /// shrunk by margin on every side. Example: Xmin 0 and Xmax 10 give x in [0.1, 9.9].
    /// </summary>
    public void StartRandomize()
    {
        float margin = 0.1f;
        Vector3 target = new Vector3(UnityEngine.Random.Range (float.Parse(Xmin.text)+margin, float.Parse(Xmax.text)-margin), 0, UnityEngine.Random.Range (float.Parse(Ymin.text)+margin, float.Parse(YMaxLabel.text)-margin));
        // A point outside the polygon is dropped without a retry, so constr keeps its old position
        // for this attempt.
        if( IsPointInsidePolygon(new Vector2(target.x, target.z) ) )
        {     
            constr.transform.position = target;
        }
        // RefreshState runs whether or not constr moved. It resets the anchor from agent, not from
        // constr.
        RefreshState();           
    }
    /// <summary>
    /// Works like UpdateBoundsLabels but over objects with a different name prefix, and it
    /// overwrites the same eight labels. Whichever of the two ran last sets the box that
    /// StartRandomize uses.
    /// </summary>
    public void UpdateBoundsFromGroup()
    {
        List<float> xValues = new List<float>();
        List<float> zValues = new List<float>();

        GameObject[] allObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );
        foreach (GameObject obj in allObjects)
        {
            if (obj.name.StartsWith(Localization.StringTable.u())) 
            {
                xValues.Add(obj.transform.position.x);
                zValues.Add(obj.transform.position.z);
            }
        }

        Xmax.text = xValues.Max().ToString();
        Xmin.text = xValues.Min().ToString();
        YMaxLabel.text = zValues.Max().ToString();
        Ymin.text = zValues.Min().ToString();

        Xmax1.text = xValues.Max().ToString();
        Xmin1.text = xValues.Min().ToString();
        YMaxLabelAlt.text = zValues.Max().ToString();
        Ymin1.text = zValues.Min().ToString();
    }
    /// <summary>
    /// Tests whether segment p1→p2 and segment q1→q2 meet, using the parametric form. t is the
    /// fraction along p and u is the fraction along q. Example: p (0,0)→(2,0) and q (1,-1)→(1,1)
    /// give denominator 4, t = 2/4 = 0.5 and u = 2/4 = 0.5, so the result is true in both modes.
    /// With inclusive false, a touch exactly at an endpoint (t or u equal to 0 or 1) gives false.
    /// </summary>
    public static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2, bool inclusive)
    {
        bool result = false;
        // This is the cross product of the two direction vectors. It is zero for parallel or
        // collinear segments, which then give false even when they overlap. Nearly parallel
        // segments give large t or u and usually fail the range test.
        float denominator = (q2.y - q1.y) * (p2.x - p1.x) - (q2.x - q1.x) * (p2.y - p1.y);
        
        if (denominator != 0)
        {
            float t = ((q2.x - q1.x) * (p1.y - q1.y) - (q2.y - q1.y) * (p1.x - q1.x)) / denominator;
            float u = ((p2.x - p1.x) * (p1.y - q1.y) - (p2.y - p1.y) * (p1.x - q1.x)) / denominator;

            if (inclusive)  
            {
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                {
                    result = true;
                }
            }
            else
            {
                if (t > 0 && t < 1 && u > 0 && u < 1)
                {
                    result = true;
                }
            }
        }
        
        return result;
    }
    /// <summary>
    /// Moves the anchor only when the agent has one exact name. Unlike RefreshState it does not
    /// check for a null agent, so agent must already be set.
    /// </summary>
    void RecordStartPosition()
    {
        if (agent.name == Localization.StringTable.fxi())
        {
            lastAnchorPosition = agent.transform.position;
        }
    }

    /// <summary>
    /// Places a pylon area at the agent's ground position, made of a cylinder and a marker cube
    /// parented to it. The cylinder's x and z scale is 2·radius/scale. Example: radius 3 and scale
    /// 2 give 3.
    /// </summary>
    public void CreatePilon()
    {
        float scale = float.Parse(index2.text, System.Globalization.CultureInfo.InvariantCulture);

        float pilonRadius = float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture);

        pilonAreaObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pilonAreaObject.name = Localization.StringTable.fxj();
        pilonAreaObject.transform.position = new Vector3(agent.transform.position.x, 0, agent.transform.position.z);
        pilonAreaObject.transform.localScale = new Vector3(pilonRadius * 2 / scale, 1.5f, pilonRadius * 2 / scale);
        // The marker colour below is set on the PlanePoint material object itself, so every
        // renderer using that same material shows the change.
        pilonAreaObject.GetComponent<Renderer>().material = PilonArea;
        pilonAreaObject.layer = 10;
        
        pilonPointObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pilonPointObject.name = Localization.StringTable.fxk();
        pilonPointObject.transform.position = new Vector3(agent.transform.position.x, 2608, agent.transform.position.z);
        pilonPointObject.transform.localScale = new Vector3(4804, 6285 , 3384);
        pilonPointObject.GetComponent<Renderer>().material = PlanePoint;
        PlanePoint.color = new Color(0, 0, 1, 0.5f);
        pilonPointObject.layer = 10;
        // Parenting ties the marker to the area, so moving or destroying the area moves or
        // destroys the marker with it.
        pilonPointObject.transform.parent = pilonAreaObject.transform;

        // SnapToNearestHit casts from the agent, not from the new cylinder. HasOverlappingPillar
        // skips the cylinder itself because it sits at exactly its own position.
        if (Magnet.isOn)
        {
            SnapToNearestHit(pilonAreaObject);
            if(HasOverlappingPillar(pilonAreaObject) == 1)
            {
                Destroy(pilonAreaObject);
            }
        }

    }
    /// <summary>
    /// Casts 16 horizontal rays from the agent against one named layer and moves target onto the
    /// nearest hit point. With no hits, target stays where it is.
    /// </summary>
    public void SnapToNearestHit(GameObject target)
    {
        RaycastHit hit;
        
        Vector3 north = new Vector3(0, 0, 1);
        Vector3 northEast = new Vector3(1, 0, 1);
        Vector3 east = new Vector3(1, 0, 0);
        Vector3 southEast = new Vector3(1, 0, -1);
        Vector3 south = new Vector3(0, 0, -1);
        Vector3 southWest = new Vector3(-1, 0, -1);
        Vector3 west = new Vector3(-1, 0, 0);
        Vector3 northWest = new Vector3(-1, 0, 1);
        Vector3 northNorthEast = new Vector3(0.5f, 0, 1);
        Vector3 eastNorthEast = new Vector3(1, 0, 0.5f);
        Vector3 eastSouthEast = new Vector3(1, 0, -0.5f);
        Vector3 southSouthEast = new Vector3(0.5f, 0, -1);
        Vector3 southSouthWest = new Vector3(-0.5f, 0, -1);
        Vector3 westSouthWest = new Vector3(-1, 0, -0.5f);
        Vector3 westNorthWest = new Vector3(-1, 0, 0.5f);
        Vector3 northNorthWest = new Vector3(-0.5f, 0, 1);

        List<Vector3> directions = new List<Vector3>(); 
        directions.Add(north); 
        directions.Add(northEast); 
        directions.Add(east); 
        directions.Add(southEast); 
        directions.Add(south); 
        directions.Add(southWest); 
        directions.Add(west); 
        directions.Add(northWest); 
        directions.Add(northNorthEast); 
        directions.Add(eastNorthEast); 
        directions.Add(eastSouthEast); 
        directions.Add(southSouthEast); 
        directions.Add(southSouthWest); 
        directions.Add(westSouthWest); 
        directions.Add(westNorthWest); 
        directions.Add(northNorthWest); 
        
        int layerMask = LayerMask.GetMask( Localization.StringTable.fhu() ) ;
        
        List<float> distances = new List<float>();
        List<Vector3> hitPoints = new List<Vector3>();

        foreach (Vector3 direction in directions)
        {
            // The distance comes from hit.point, so the unequal lengths of the direction vectors
            // (for example 1 and about 1.41) do not affect which hit is nearest.
            if (Physics.Raycast(agent.transform.position, direction, out hit, Mathf.Infinity, layerMask))
            {
                float distance = Vector3.Distance(agent.transform.position, hit.point);
                distances.Add(distance);
                hitPoints.Add(hit.point);      
            }
        }
        if (distances.Count == 0)
        {
            return;
        }
        float minDistance = distances.Min();
        // There is no break, so on a tie the last equal hit in list order wins. Example: hits 4
        // units north and 4 units south put target at the south hit. target takes the hit's y as
        // well.
        for (int index = 0; index < distances.Count; index++)
        {
            if (distances[index] == minDistance)
            {
                target.transform.position = hitPoints[index];         
            } 
        }   
    }
    /// <summary>
    /// Uses the same formula and range tests as SegmentsIntersect, so the two return the same
    /// result for the same arguments.
    /// </summary>
    public static bool IntersectsWithThresholds(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2, bool inclusive)
    {
        bool result = false;
        float denominator = ((q2.y - q1.y) * (p2.x - p1.x) - (q2.x - q1.x) * (p2.y - p1.y));

        if (denominator != 0)
        {
            float t = ((q2.x - q1.x) * (p1.y - q1.y) - (q2.y - q1.y) * (p1.x - q1.x)) / denominator;
            float u = ((p2.x - p1.x) * (p1.y - q1.y) - (p2.y - p1.y) * (p1.x - q1.x)) / denominator;

            if (inclusive) 
            {
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                {
                    result = true;
                }
            }
            else
            {
                if (t > 0 && t < 1 && u > 0 && u < 1)
                {
                    result = true;
                }
            }
        }

        return result;
    }
    /// <summary>
    /// Appends one line to a text file under Application.persistentDataPath. The line holds 48
    /// formatted line measurements, plus a tag when this object's name matches one of eight names.
    /// Each of those eight names also moves the anchor transform by one unit on x and/or z.
    /// </summary>
    public void SaveLayout()
    {
        List<string> values = new List<string>();

        values.Add(FormatSegmentLength(Localization.StringTable.fxl()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxm()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxn()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxo()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxp()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxq()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxr()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxs()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxt()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxu()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxv()));

        values.Add(FormatSegmentLength(Localization.StringTable.fxw()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxx()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxy()));
        values.Add(FormatSegmentLength(Localization.StringTable.fxz()));
        values.Add(FormatSegmentLength(Localization.StringTable.fya()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyb()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyc()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyd()));
        values.Add(FormatSegmentLength(Localization.StringTable.fye()));
        
        values.Add(FormatSegmentLength(Localization.StringTable.fyf()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyg()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyh()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyi()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyj()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyk()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyl()));
        values.Add(FormatSegmentLength(Localization.StringTable.fym()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyn()));

        values.Add(FormatSegmentLength(Localization.StringTable.fyo()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyp()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyq()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyr()));
        values.Add(FormatSegmentLength(Localization.StringTable.fys()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyt()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyu()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyv()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyw()));

        values.Add(FormatSegmentLength(Localization.StringTable.fyx()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyy()));
        values.Add(FormatSegmentLength(Localization.StringTable.fyz()));
        values.Add(FormatSegmentLength(Localization.StringTable.fza()));
        values.Add(FormatSegmentLength(Localization.StringTable.fzb()));
        values.Add(FormatSegmentLength(Localization.StringTable.fzc()));
        values.Add(FormatSegmentLength(Localization.StringTable.fzd()));
        values.Add(FormatSegmentLength(Localization.StringTable.fze()));
        values.Add(FormatSegmentLength(Localization.StringTable.fzf()));

        values.Add(FormatSegmentLength(Localization.StringTable.fzg()));

        // GameObject.Find returns null when no active object has this name, and GetComponent then
        // throws before anything is written.
        Transform anchor = GameObject.Find(Localization.StringTable.fzh()).GetComponent<Transform>();
        
        // These checks are separate if statements, not else-ifs. Each branch that matches adds its
        // tag and applies its shift. Example: the fzs branch moves the anchor by (-1, 0, -1).
        if (gameObject.name == Localization.StringTable.fzi())
        {
            values.Add(Localization.StringTable.fzj());
        }
        if (gameObject.name == Localization.StringTable.fzk())
        {
            values.Add(Localization.StringTable.fzl());
            anchor.position = new Vector3(anchor.position.x - 1, anchor.position.y, anchor.position.z);
        }
        if (gameObject.name == Localization.StringTable.fzm())
        {
            values.Add(Localization.StringTable.fzn());
            anchor.position = new Vector3(anchor.position.x + 1, anchor.position.y, anchor.position.z);
        }
        if (gameObject.name == Localization.StringTable.fzo())
        {
            values.Add(Localization.StringTable.fzp());
            anchor.position = new Vector3(anchor.position.x, anchor.position.y, anchor.position.z + 1);
        }
        if (gameObject.name == Localization.StringTable.fzq())
        {
            values.Add(Localization.StringTable.fzr());
            anchor.position = new Vector3(anchor.position.x, anchor.position.y, anchor.position.z - 1);
        }
        if (gameObject.name == Localization.StringTable.fzs())
        {
            values.Add(Localization.StringTable.fzt());
            anchor.position = new Vector3(anchor.position.x - 1, anchor.position.y, anchor.position.z - 1);
        }
        if (gameObject.name == Localization.StringTable.fzu())
        {
            values.Add(Localization.StringTable.fzv());
            anchor.position = new Vector3(anchor.position.x - 1, anchor.position.y, anchor.position.z + 1);
        }
        if (gameObject.name == Localization.StringTable.fzw())
        {
            values.Add(Localization.StringTable.fzx());
            anchor.position = new Vector3(anchor.position.x + 1, anchor.position.y, anchor.position.z - 1);
        }
        if (gameObject.name == Localization.StringTable.fzy())
        {
            values.Add(Localization.StringTable.fzz());
            anchor.position = new Vector3(anchor.position.x + 1, anchor.position.y, anchor.position.z + 1);
        }

        string path =  Localization.StringTable.gaa();
        // The directory and file checks and the two writers build their paths from separate
        // string-table entries.
        if (!Directory.Exists(Application.persistentDataPath  + Localization.StringTable.gab()))
        {
            Directory.CreateDirectory(Application.persistentDataPath  + Localization.StringTable.gac());
        }
        if (!File.Exists(Application.persistentDataPath  + Localization.StringTable.gad() + path  + Localization.StringTable.gae()))
        {
            // Opening and closing the writer in append mode creates an empty file when none
            // exists.
            StreamWriter writer = new StreamWriter(Application.persistentDataPath +  Localization.StringTable.gaf()+ path + Localization.StringTable.gag(), true);     
            writer.Close();
        }
        if (File.Exists(Application.persistentDataPath  + Localization.StringTable.gah() +path + Localization.StringTable.gai()) )
        {
            StringBuilder builder = new StringBuilder();
            StreamWriter writer = new StreamWriter(Application.persistentDataPath + Localization.StringTable.gaj()+ path+ Localization.StringTable.gak(), true);
            for (int i = 0; i < values.Count; i++)
            {
                // The separator follows every value, including the last. builder is never filled,
                // so the WriteLine below only ends the line.
                writer.Write(values[i].ToString() +  Localization.StringTable.gal());
            }
            writer.WriteLine(builder.ToString());
            writer.Close();
            
        }
    }
    /// <summary>
    /// Sets agent to the last active object, in instance-ID order, whose name has the given prefix.
    /// With no match, agent keeps its previous value.
    /// </summary>
    void FindPrimaryAgent()
    {
            GameObject[] allObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID ) ;
            foreach (GameObject obj in allObjects)
            { 
                if (obj.name.StartsWith(Localization.StringTable.gam()))
                {
                    agent = obj;
                }
            }
    }
  
    /// <summary>
    /// Works like FindPrimaryAgent with a different prefix. Whichever of the two ran last decides
    /// which object is the agent.
    /// </summary>
    void FindSecondaryAgent()
    {
        GameObject[] allObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );

        foreach (GameObject obj in allObjects)
        {
            if (obj.name.StartsWith(Localization.StringTable.gan()))
            {
                agent = obj;
            }
        }
    }

    /// <summary>
    /// Maps any int into [0, count). Example: -1 with count 5 gives -1 % 5 = -1, then (-1 + 5) % 5
    /// = 4; and 7 gives 2. A count of 0 throws DivideByZeroException. count must stay at or below
    /// int.MaxValue/2, or value + count can overflow.
    /// </summary>
    public static int WrapIndex(int value, int count)
    {
        value = value % count;
        value = (value + count) % count;
        return value;
    }
    
    // The agent walks at random inside the walls: Num runs of NumSubIter steps of up to Step, timepause apart.
    IEnumerator MoveAgentRoutine()
    {
        // Step and timepause are parsed with the invariant culture, while Num and NumSubIter use
        // int.Parse in the current culture.
        float step = float.Parse(Step.text, System.Globalization.CultureInfo.InvariantCulture);
        float pause = float.Parse(timepause.text, System.Globalization.CultureInfo.InvariantCulture);
        int runs = int.Parse(Num.text);
        int steps = int.Parse(NumSubIter.text);
        float started = Time.time;
        for (int i = 0; i < runs; i++)
        {
            IterNum.text = (i + 1).ToString();
            for (int j = 0; j < steps; j++)
            {
                Subiter.text = (j + 1).ToString();
                // Each axis gets its own uniform offset in [-step, step], so a single step can
                // move up to step·√2 diagonally.
                Vector3 next = agent.transform.position + new Vector3(UnityEngine.Random.Range(-step, step), 0, UnityEngine.Random.Range(-step, step));
                // A rejected step leaves the agent in place but still counts as an iteration and
                // still waits.
                if (IsPointInsidePolygon(new Vector2(next.x, next.z)))
                {
                    agent.transform.position = next;
                }
                // This is the running step count across all runs. Example: steps 10, i = 2 and j =
                // 3 give 2·10 + 3 + 1 = 24.
                iter.text = (i * steps + j + 1).ToString();
                TimeIter.text = Math.Round(Time.time - started, 2).ToString();
                // WaitForSeconds uses scaled time, so with Time.timeScale at 0 the walk stops
                // advancing.
                yield return new WaitForSeconds(pause);
            }
        }
    }
    /// <summary>
    /// Same formula and tests as SegmentsIntersect, so it returns the same result for the same
    /// arguments.
    /// </summary>
    public static bool SegmentsIntersectOffset(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2, bool inclusive)
    {
        bool result = false;
        float denominator = (q2.y - q1.y) * (p2.x - p1.x) - (q2.x - q1.x) * (p2.y - p1.y);

        if (denominator != 0)
        {
            float t = ((q2.x - q1.x) * (p1.y - q1.y) - (q2.y - q1.y) * (p1.x - q1.x)) / denominator;
            float u = ((p2.x - p1.x) * (p1.y - q1.y) - (p2.y - p1.y) * (p1.x - q1.x)) / denominator;

            if (inclusive) 
            {
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                {
                    result = true;
                }
            }
            else
            {
                if (t > 0 && t < 1 && u > 0 && u < 1)
                {
                    result = true;
                }
            }
        }

        return result;
    }
    
    /// <summary>
    /// Same rule as HasOverlappingPillar: returns 1 when an object with either of two other
    /// prefixes lies within radius·unitScale/scale of target and is not at its exact position. Both
    /// branches set 1, so else-if gives the same result as two separate ifs.
    /// </summary>
    int HasNearbyOverlap(GameObject target)
    {
        float scale = float.Parse(index2.text, System.Globalization.CultureInfo.InvariantCulture);

        int overlap = 0;
        
        GameObject[] allObjects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );
        foreach (GameObject obj in allObjects)
        {
            if ((obj.name.StartsWith(Localization.StringTable.gao())) && obj.transform.position != target.transform.position && Vector3.Distance(obj.transform.position, target.transform.position) <= float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture) * unitScale / scale)
            {
                
                overlap = 1;
            }
            else if ((obj.name.StartsWith(Localization.StringTable.gap())) && obj.transform.position != target.transform.position && Vector3.Distance(obj.transform.position, target.transform.position) <= float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture) * unitScale / scale)
            {
                
                overlap = 1;
                
            }
        }

        return overlap;
    }

    /// <summary>
    /// Turns each matching line object into a solid: cube walls on layer 9, cube edges on layer 11,
    /// and cylinder pylon areas with marker cubes on layer 10. The object list is fetched once
    /// before the loop, so objects created here are not processed again in this pass. Nothing is
    /// removed, so each call adds another full set.
    /// </summary>
    public void BuildWallsFromLines()
    {
        float scale = float.Parse(index2.text, System.Globalization.CultureInfo.InvariantCulture);

        GameObject[] objects = FindObjectsByType<GameObject>( FindObjectsInactive.Exclude , FindObjectsSortMode.InstanceID );
        foreach (GameObject obj in objects)
        {
            // The length test comes first so that Substring(0, 12) never throws
            // ArgumentOutOfRangeException on a shorter name.
            if (obj.name.Length > 11 && obj.name.Substring(0, 12) == Localization.StringTable.jm())
            {
                LineRenderer line = obj.GetComponent<LineRenderer>();

                // Only the first two line points are used; any further points on the LineRenderer
                // are ignored.
                Vector3 start = line.GetPosition(0);
                Vector3 end = line.GetPosition(1);

                float length = Vector3.Distance(start, end);

                Vector3 midpoint = Vector3.Lerp(start, end, 0.5f);

                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = Localization.StringTable.frg();
                wall.transform.position = midpoint;
                // A unit cube scaled on x to the line length, placed at the midpoint, spans the
                // whole line. It stands 3 high and 0.2 thick.
                wall.transform.localScale = new Vector3(length, 3, 0.2f);

                wall.GetComponent<Renderer>().material = WallMat;
                wall.layer = 9;

                Vector3 direction = end - start;
        
                // Turns the cube's x axis onto the line. Example: a line from (0,0,0) to (4,0,0)
                // has length 4 and midpoint (2,0,0). Mapping left onto +x is a half turn, and a
                // symmetric cube still covers x from 0 to 4.
                Vector3 rotation = Quaternion.FromToRotation(Vector3.left, direction).eulerAngles;
                wall.transform.rotation = Quaternion.Euler(new Vector3(rotation.x, rotation.y, rotation.z));
            }
            // Same construction as the wall above with an 11-character prefix, a different
            // material and layer 11.
            if (obj.name.Length > 10 && obj.name.Substring(0, 11) == Localization.StringTable.t())
            {
                LineRenderer edgeLine = obj.GetComponent<LineRenderer>();

                Vector3 edgeStart = edgeLine.GetPosition(0);
                Vector3 edgeEnd = edgeLine.GetPosition(1);

                float edgeLength = Vector3.Distance(edgeStart, edgeEnd);

                Vector3 edgeMidpoint = Vector3.Lerp(edgeStart, edgeEnd, 0.5f);

                GameObject edge = GameObject.CreatePrimitive(PrimitiveType.Cube);
                edge.name = Localization.StringTable.cv();
                edge.transform.position = edgeMidpoint;
                edge.transform.localScale = new Vector3(edgeLength, 3, 0.2f);
                
                edge.GetComponent<Renderer>().material = PlaneMat;
                edge.layer = 11;

                Vector3 edgeDirection = edgeEnd - edgeStart;
        
                Vector3 edgeRotation = Quaternion.FromToRotation(Vector3.left, edgeDirection).eulerAngles;
                edge.transform.rotation = Quaternion.Euler(new Vector3(edgeRotation.x, edgeRotation.y, edgeRotation.z));
            }  
            // Names are matched in full here. The new area takes the prefix that
            // HasOverlappingPillar searches for, and its marker is a 0.3 × 4 × 0.3 cube.
            if (obj.name == Localization.StringTable.bu())
            {
                float pilonRadius = float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture);
                GameObject area = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                area.name = Localization.StringTable.fhm();
                area.transform.position = obj.transform.position;
                area.transform.localScale = new Vector3(pilonRadius * 2 / scale, 1.5f, pilonRadius * 2 / scale);
                area.GetComponent<Renderer>().material = PilonArea;
                area.layer = 10;
                
                GameObject point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                point.name = Localization.StringTable.fhn();
                point.transform.position = obj.transform.position;
                point.transform.localScale = new Vector3(0.3f, 4, 0.3f);
                point.GetComponent<Renderer>().material = PlanePoint;
                PlanePoint.color = new Color(0, 0, 1, 0.5f);
                point.layer = 10;
                point.transform.parent = area.transform;
            }
            if (obj.name == Localization.StringTable.hs())
            {
                float pilonRadius = float.Parse(radius.text, System.Globalization.CultureInfo.InvariantCulture);
                GameObject area = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                area.name = Localization.StringTable.frh();
                area.transform.position = obj.transform.position;
                area.transform.localScale = new Vector3(pilonRadius * 2 / scale, 1.5f, pilonRadius * 2 / scale);
                area.GetComponent<Renderer>().material = PilonArea;
                area.layer = 10;
                
                GameObject point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                point.name = Localization.StringTable.fhn();
                point.transform.position = obj.transform.position;
                point.transform.localScale = new Vector3(0.3f, 4, 0.3f);
                point.GetComponent<Renderer>().material = PlanePoint;
                PlanePoint.color = new Color(0, 0, 1, 0.5f);
                point.layer = 10;
                point.transform.parent = area.transform;
            }
            
        }
    }

    /// <summary>
    /// Identical to WrapIndex. Example: -6 with count 4 gives 2.
    /// </summary>
    public static int WrapCircular(int value, int count)
    {
        value = value % count;
        value = (value + count) % count;
        return value;
    }
    /// <summary>
    /// Same rule as RecordStartPosition but for a different agent name, again with no null check on
    /// agent.
    /// </summary>
    void RecordInitialPosition()
    {
        if (agent.name ==  Localization.StringTable.gaq())
        {
            lastAnchorPosition = agent.transform.position;
        }
    }
    /// <summary>
    /// Returns the distance between a named line's first two points. It rounds to two decimals
    /// first and then multiplies by scale. Example: 1.234 with scale 3 gives 1.23·3 = 3.69. When no
    /// active object has the name, -10 is returned. The result is also left in lastDistance.
    /// </summary>
    public double MeasureLineLength(string lineName)
    {
        float scale = float.Parse(index2.text, System.Globalization.CultureInfo.InvariantCulture);

        GameObject lineObject = GameObject.Find(lineName);
        if (lineObject == null)
        {
            lastDistance = -10;
        }
        if (lineObject != null)
        {
            LineRenderer line = lineObject.GetComponent<LineRenderer>();
        lastDistance = Math.Round(Vector3.Distance(line.GetPosition(0), line.GetPosition(1)), 2) * scale;
        }

        return lastDistance;
    }
    /// <summary>
    /// Identical to WrapIndex and WrapCircular.
    /// </summary>
    public static int WrapCircularIndex(int value, int count)
    {
        value = value % count;
        value = (value + count) % count;
        return value;
    }

    // Num random placements of the construction inside the walls, timepause apart.
    IEnumerator RandomizeRoutine()
    {
        // Each run makes one StartRandomize attempt. A point outside the polygon still uses up a
        // run and its pause.
        float pause = float.Parse(timepause.text, System.Globalization.CultureInfo.InvariantCulture);
        int runs = int.Parse(Num.text);
        for (int i = 0; i < runs; i++)
        {
            StartRandomize();
            IterNum.text = (i + 1).ToString();
            yield return new WaitForSeconds(pause);
        }
    }

    // A pylon area overlaps another when their centres are closer than its diameter (2·radius/scale).
    private float unitScale = 2f;

    // The agent has moved: its position is the new reference.
    void RefreshState()
    {
        if (agent != null)
        {
            lastAnchorPosition = agent.transform.position;
        }
    }

    /// <summary>
    /// Only passes through to RefreshState, so any change to RefreshState also changes this method.
    /// </summary>
    void HandleDrift()
    {
        RefreshState();
    }

    // Invoked by name once the agent stands: its position is kept.
    void StopSolv()
    {
        RefreshState();
    }
    /// <summary>
    /// Same rule as RecordStartPosition but for another exact agent name. The anchor only moves
    /// when the name matches.
    /// </summary>
    void RecordSpawnPosition()
    {
        if (agent.name == Localization.StringTable.gar())
        {
            lastAnchorPosition = agent.transform.position;
        }
    }
}

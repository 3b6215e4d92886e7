/*
 * Turns marker objects in the scene into primitives and places objects at raycast hits.
 * BuildGeometry and RebuildGeometry scan the active scene once. Objects matched by name prefix are
 * read as two-point LineRenderer segments and become thin cubes laid along each segment. Objects
 * matched by exact name become a flat cylinder with a small cube child at the marker's position.
 * Both methods size the cylinders from the index2 and radius text fields and add new objects
 * without removing any. The two Snap methods cast sixteen fixed rays from agent and move the given
 * object to the closest hit. create2 starts RandomizeRoutine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Globalization;


public partial class GeometryBuilder : MonoBehaviour
{

    /// <summary>
    /// Goes through every active object once and dispatches it by name to one of four builders. An
    /// object could match more than one test. Materials and layers come from the component's
    /// fields.
    /// </summary>
    public void BuildGeometry()
    {

        // index divides every cylinder scale below. Text that isn't an invariant-culture number
        // throws FormatException before anything is built. A value of 0 gives infinite scales
        // instead of an exception.
        float index = float.Parse(index2.text, CultureInfo.InvariantCulture);
        // The array is captured before the loop starts, so primitives created inside the loop are
        // never visited in this call.
        var objectsInScene = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (var obj in objectsInScene)
        {
           

            // The length guard is checked first so that Substring(0, 7) can't run past a short
            // name. A matching object must carry a LineRenderer, and only its first two positions
            // are read.
            if (obj.name.Length > 8 && obj.name.Substring(0, 7) == Localization.StringTable.gas())
            {
                LineRenderer nameLineCOlliderRenderer = obj.GetComponent<LineRenderer>();
                Vector3 pointA = nameLineCOlliderRenderer.GetPosition(0);
                Vector3 pointB = nameLineCOlliderRenderer.GetPosition(1);
                float distance = Vector3.Distance(pointA, pointB);
                Vector3 midPoint = Vector3.Lerp(pointA, pointB, 0.5f);
                // A primitive cube is one unit on each side, so an X scale of distance makes it
                // exactly as long as the segment. Centring it at the midpoint makes it span A to
                // B. For example, A=(0,0,0) and B=(4,0,0) give length 4 centred at (2,0,0).
                GameObject Wawy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Wawy.name = Localization.StringTable.gat();
                Wawy.transform.position = new Vector3(midPoint.x, midPoint.y, midPoint.z);
                // Only the length follows the segment; the thickness (0.2) and depth (15) stay
                // fixed.
                Wawy.transform.localScale = new Vector3(distance, 0.2f, 15);
                Wawy.GetComponent<Renderer>().material = WallMat;
                Wawy.layer = 8;
                // Направление луча
                Vector3 direction = pointB - pointA;

                // Создаем кватернион поворота на основе направления луча
                Vector3 angle = Quaternion.FromToRotation(Vector3.left, direction).eulerAngles;
                // FromToRotation turns the cube's local -X axis onto A→B, so the stretched X edge
                // lies along the segment. Converting to Euler angles and back gives the same
                // rotation.
                Wawy.transform.rotation = Quaternion.Euler(new Vector3(angle.x, angle.y, angle.z));
            }

            // This is the same cube construction as above, with a 5-character prefix, PlaneMat and
            // layer 10.
            if (obj.name.Length > 45 && obj.name.Substring(0, 5) == Localization.StringTable.gau())
            {
                LineRenderer nameLineCOlliderRenderer = obj.GetComponent<LineRenderer>();
                Vector3 pointA = nameLineCOlliderRenderer.GetPosition(0);
                Vector3 pointB = nameLineCOlliderRenderer.GetPosition(1);
                float distance = Vector3.Distance(pointA, pointB);
                Vector3 midPoint = Vector3.Lerp(pointA, pointB, 0.5f);
                GameObject Wawy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Wawy.name = Localization.StringTable.gav();
                Wawy.transform.position = new Vector3(midPoint.x, midPoint.y, midPoint.z);
                Wawy.transform.localScale = new Vector3(distance, 0.2f, 15);
                Wawy.GetComponent<Renderer>().material = PlaneMat;
                Wawy.layer = 10;
                // Направление луча
                Vector3 direction = pointB - pointA;

                // Создаем кватернион поворота на основе направления луча
                Vector3 angle = Quaternion.FromToRotation(Vector3.left, direction).eulerAngles;
                Wawy.transform.rotation = Quaternion.Euler(new Vector3(angle.x, angle.y, angle.z));
            }


            // Only an exact name match counts here. Each match gets a cylinder at the marker's
            // world position and a cube parented to it.
            if (obj.name == Localization.StringTable.gaw())
            {


                float radi = float.Parse(radius.text, CultureInfo.InvariantCulture);
                GameObject Pilon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Pilon.name = Localization.StringTable.gax();
                Pilon.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                // The cylinder footprint grows with radius and shrinks with index. With radius 10
                // and index 2, the scale is (2, 0.01, 6), a flat ellipse three times longer along
                // Z.
                Pilon.transform.localScale = new Vector3(radi * 0.4f / index, 0.01f, 1.2f * radi / index);
                Pilon.GetComponent<Renderer>().material = PilonArea;
                Pilon.layer = 13;


                GameObject Point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Point.name = Localization.StringTable.gay();
                Point.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                Point.transform.localScale = new Vector3(0.3f, 0.01f, 0.3f);
                Point.GetComponent<Renderer>().material = PlanePoint;
                // The colour is written on the PlanePoint field itself, after it has been assigned
                // to the renderer. Here it is red at 0.3 alpha.
                PlanePoint.color = new Color(1, 0, 0, 0.3f);
                Point.layer = 9;
                // The parent is set after the position and scale. Unity keeps the child's world
                // placement when reparenting, so the cube stays on the marker and then moves with
                // the cylinder.
                Point.transform.parent = Pilon.transform;

            }


            if (obj.name == Localization.StringTable.gaz())
            {



                float radi = float.Parse(radius.text, CultureInfo.InvariantCulture);
                GameObject Pilon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Pilon.name = Localization.StringTable.gba();
                Pilon.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                // The negative X factor mirrors the cylinder along its local X axis. The footprint
                // width is 0.6·radius/index, or 3 for radius 10 and index 2.
                Pilon.transform.localScale = new Vector3(radi * -0.6f / index, 0.01f, 1 * radi / index );
                Pilon.GetComponent<Renderer>().material = PilonArea;
                Pilon.layer = 13;

                GameObject Point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Point.name = Localization.StringTable.gbb();
                Point.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                Point.transform.localScale = new Vector3(0.25f, 0.01f, 0.25f);
                Point.GetComponent<Renderer>().material = PlanePoint;
                PlanePoint.color = new Color(1, 0, 0, 0.3f);
                Point.layer = 9;
                Point.transform.parent = Pilon.transform;

            }




        }




    }

    /// <summary>
    /// Casts sixteen rays against one named layer and puts neim on the nearest hit point. The rays
    /// start from agent's position, not from neim's. The two lists grow in step, so the same index
    /// pairs each distance with its point.
    /// </summary>
    public void SnapObjectToNearestHit(GameObject neim)
    {

        // These fixed directions point in different directions around the origin. They are not
        // unit length and are passed to Physics.Raycast unchanged.
        Vector3 dir1 = new Vector3(-0.7f, -0.7f, -0.7f);
        Vector3 dir2 = new Vector3(-0.1f, 0.8f, -0.9f);
        Vector3 dir3 = new Vector3(-0.7f, 1, -1);
        Vector3 dir4 = new Vector3(0.6f, 0.25f, 0.3f);
        Vector3 dir5 = new Vector3(0.3f, 0.7f, -0.4f);
        Vector3 dir6 = new Vector3(-0.7f, -0.7f, 0.7f);
        Vector3 dir7 = new Vector3(-0.8f, 0.2f, 0.5f);
        Vector3 dir8 = new Vector3(0.1f, 0.1f, 0.2f);
        Vector3 dir9 = new Vector3(-0.8f, -0.3f, -0.6f);
        Vector3 dir10 = new Vector3(0, 0.5f, 0.2f);
        Vector3 dir11 = new Vector3(0.3f, -1, -0.1f);
        Vector3 dir12 = new Vector3(-0.3f, -0.1f, -0.2f);
        Vector3 dir13 = new Vector3(0.8f, -0.9f, -0.7f);
        Vector3 dir14 = new Vector3(-0.1f, -0.4f, -0.5f);
        Vector3 dir15 = new Vector3(0.9f, -1, 0.1f);
        Vector3 dir16 = new Vector3(-0.5f, 0.6f, 0.7f);

        List<Vector3> listdir = new List<Vector3>();
        listdir.Add(dir1);
        listdir.Add(dir2);
        listdir.Add(dir3);
        listdir.Add(dir4);
        listdir.Add(dir5);
        listdir.Add(dir6);
        listdir.Add(dir7);
        listdir.Add(dir8);
        listdir.Add(dir9);
        listdir.Add(dir10);
        listdir.Add(dir11);
        listdir.Add(dir12);
        listdir.Add(dir13);
        listdir.Add(dir14);
        listdir.Add(dir15);
        listdir.Add(dir16);


        LayerMask layerMask = LayerMask.GetMask(Localization.StringTable.gbc());

        RaycastHit hit;
        List<float> raylengts = new List<float>();
        List<Vector3> raypoints = new List<Vector3>();
        foreach (var dir in listdir)
        {
            // Only rays that hit something within 2000 units on the masked layer add an entry.
            // Misses leave no gap in the lists.
            if (Physics.Raycast(agent.transform.position, dir, out hit, 2000, layerMask))
            {
                float distance = Vector3.Distance(agent.transform.position, hit.point);
                raylengts.Add(distance);
                raypoints.Add(hit.point);
            }
        }
        // With no hits, Min would throw on an empty list, so neim is left where it is.
        if (raylengts.Count == 0) return;
        float min = raylengts.Min();

        // Every entry equal to the minimum rewrites the position. If distances tie exactly, the
        // later one in direction order wins.
        for (int i = 0; i < raylengts.Count; i++)
        {
            if (raylengts[i] == min)
            {
                neim.transform.position = raypoints[i];
            }
        }




    }
    /// <summary>
    /// This works the same way as SnapObjectToNearestHit, with its own sixteen directions, a layer
    /// mask from gbd(), and a shorter 700-unit range.
    /// </summary>
    public void SnapObjectToNearestSurface(GameObject neim)
    {

        Vector3 dir1 = new Vector3(-0.7f, -0.5f, 0.1f);
        Vector3 dir2 = new Vector3(0.5f, 0.1f, -0.3f);
        Vector3 dir3 = new Vector3(0, -0.9f, 0.1f);
        Vector3 dir4 = new Vector3(-0.3f, -0.1f, -0.5f);
        Vector3 dir5 = new Vector3(0.5f, 0.3f, 0.3f);
        Vector3 dir6 = new Vector3(0, 0.2f, 0.3f);
        Vector3 dir7 = new Vector3(0.6f, -0.6f, -0.4f);
        Vector3 dir8 = new Vector3(-0.6f, 0.8f, 0.9f);
        Vector3 dir9 = new Vector3(-0.5f, 0.1f, 0.3f);
        Vector3 dir10 = new Vector3(-0.4f, -0.9f, 0.2f);
        Vector3 dir11 = new Vector3(-0.4f, 0f, -0.3f);
        Vector3 dir12 = new Vector3(-0.9f, 0.8f, -0.1f);
        Vector3 dir13 = new Vector3(0, -0.9f, 0.9f);
        Vector3 dir14 = new Vector3(-0.6f, 1, -0.2f);
        Vector3 dir15 = new Vector3(-0.6f, -0.1f, -0.6f);
        Vector3 dir16 = new Vector3(-0.7f, 0, -0.8f);

        List<Vector3> listdir = new List<Vector3>();
        listdir.Add(dir1);
        listdir.Add(dir2);
        listdir.Add(dir3);
        listdir.Add(dir4);
        listdir.Add(dir5);
        listdir.Add(dir6);
        listdir.Add(dir7);
        listdir.Add(dir8);
        listdir.Add(dir9);
        listdir.Add(dir10);
        listdir.Add(dir11);
        listdir.Add(dir12);
        listdir.Add(dir13);
        listdir.Add(dir14);
        listdir.Add(dir15);
        listdir.Add(dir16);
        LayerMask layerMask = LayerMask.GetMask(Localization.StringTable.gbd());

        RaycastHit hit;
        List<float> raylengts = new List<float>();
        List<Vector3> raypoints = new List<Vector3>();
        foreach (var dir in listdir)
        {
            if (Physics.Raycast(agent.transform.position, dir, out hit, 700, layerMask))
            {
                float distance = Vector3.Distance(agent.transform.position, hit.point);
                raylengts.Add(distance);
                raypoints.Add(hit.point);
            }
        }
        if (raylengts.Count == 0) return;
        float min = raylengts.Min();

        for (int i = 0; i < raylengts.Count; i++)
        {
            if (raylengts[i] == min)
            {
                neim.transform.position = raypoints[i];
            }
        }
    }
    /// <summary>
    /// Starts RandomizeRoutine as a coroutine on this component and returns at once. The routine
    /// then runs over later frames.
    /// </summary>
    public void create2()
    {
        StartCoroutine(RandomizeRoutine());
    }

    /// <summary>
    /// Follows the same scan-and-build flow as BuildGeometry. It uses its own name tests, a
    /// 6-character prefix with a 61-length guard, and other cylinder factors and cube sizes. It
    /// sets PlanePoint to green instead of red. Calling it after BuildGeometry adds objects
    /// alongside the existing ones.
    /// </summary>
    public void RebuildGeometry()
    {

        float index = float.Parse(index2.text, CultureInfo.InvariantCulture);
        var objectsInScene = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (var obj in objectsInScene)
        {


            // The length guard of 5 covers the 2-character Substring.
            if (obj.name.Length > 5 && obj.name.Substring(0, 2) == Localization.StringTable.gbe())
            {
                LineRenderer nameLineCOlliderRenderer = obj.GetComponent<LineRenderer>();
                Vector3 pointA = nameLineCOlliderRenderer.GetPosition(0);
                Vector3 pointB = nameLineCOlliderRenderer.GetPosition(1);
                float distance = Vector3.Distance(pointA, pointB);
                Vector3 midPoint = Vector3.Lerp(pointA, pointB, 0.5f);
                GameObject Wawy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Wawy.name = Localization.StringTable.gbf();
                Wawy.transform.position = new Vector3(midPoint.x, midPoint.y, midPoint.z);
                Wawy.transform.localScale = new Vector3(distance, 0.2f, 15);
                Wawy.GetComponent<Renderer>().material = WallMat;
                Wawy.layer = 8;
                // Направление луча
                Vector3 direction = pointB - pointA;

                // Создаем кватернион поворота на основе направления луча
                Vector3 angle = Quaternion.FromToRotation(Vector3.left, direction).eulerAngles;
                Wawy.transform.rotation = Quaternion.Euler(new Vector3(angle.x, angle.y, angle.z));
            }

            if (obj.name.Length > 61 && obj.name.Substring(0, 6) == Localization.StringTable.gbg())
            {
                LineRenderer nameLineCOlliderRenderer = obj.GetComponent<LineRenderer>();
                Vector3 pointA = nameLineCOlliderRenderer.GetPosition(0);
                Vector3 pointB = nameLineCOlliderRenderer.GetPosition(1);
                float distance = Vector3.Distance(pointA, pointB);
                Vector3 midPoint = Vector3.Lerp(pointA, pointB, 0.5f);
                GameObject Wawy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Wawy.name = Localization.StringTable.gbh();
                Wawy.transform.position = new Vector3(midPoint.x, midPoint.y, midPoint.z);
                Wawy.transform.localScale = new Vector3(distance, 0.2f, 15);
                Wawy.GetComponent<Renderer>().material = PlaneMat;
                Wawy.layer = 10;
                // Направление луча
                Vector3 direction = pointB - pointA;

                // Создаем кватернион поворота на основе направления луча
                Vector3 angle = Quaternion.FromToRotation(Vector3.left, direction).eulerAngles;
                Wawy.transform.rotation = Quaternion.Euler(new Vector3(angle.x, angle.y, angle.z));
            }


            if (obj.name == Localization.StringTable.gbi())
            {


                float radi = float.Parse(radius.text, CultureInfo.InvariantCulture);
                GameObject Pilon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Pilon.name = Localization.StringTable.gbj();
                Pilon.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                // With radius 10 and index 2, the cylinder scale is (1.5, 0.01, 5).
                Pilon.transform.localScale = new Vector3(radi * 0.3f / index, 0.01f, 1 * radi / index);
                Pilon.GetComponent<Renderer>().material = PilonArea;
                Pilon.layer = 13;


                GameObject Point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Point.name = Localization.StringTable.gbk();
                Point.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                Point.transform.localScale = new Vector3(0.28f, 0.01f, 0.31f);
                Point.GetComponent<Renderer>().material = PlanePoint;
                // The last matching marker processed decides the colour the field keeps: 0.262
                // alpha here, or 0.62 in the next branch.
                PlanePoint.color = new Color(0, 1, 0, 0.262f);
                Point.layer = 9;
                Point.transform.parent = Pilon.transform;

            }


            if (obj.name == Localization.StringTable.gbl())
            {



                float radi = float.Parse(radius.text, CultureInfo.InvariantCulture);
                GameObject Pilon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Pilon.name = Localization.StringTable.gbm();
                Pilon.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                // A negative X mirrors the cylinder. With radius 10 and index 2, the footprint is
                // 1.55 by 1.35.
                Pilon.transform.localScale = new Vector3(radi * -0.31f / index, 0.01f, 0.27f * radi / index);
                Pilon.GetComponent<Renderer>().material = PilonArea;
                Pilon.layer = 13;

                GameObject Point = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Point.name = Localization.StringTable.gbn();
                Point.transform.position = new Vector3(obj.transform.position.x, obj.transform.position.y, obj.transform.position.z);
                Point.transform.localScale = new Vector3(0.26f, 0.01f, 0.3f);
                Point.GetComponent<Renderer>().material = PlanePoint;
                PlanePoint.color = new Color(0, 1, 0, 0.62f);
                Point.layer = 9;
                Point.transform.parent = Pilon.transform;

            }




        }




    }
}

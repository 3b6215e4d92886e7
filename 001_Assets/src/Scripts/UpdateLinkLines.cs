/*
 * Builds link geometry once, at scene start. It finds a parent object and a set of point objects
 * by name prefix. For every pair of points between 1 and 2 units apart, it adds a thin cylinder
 * and a LineRenderer segment under that parent. Objects moved or added after Start get no links.
 */
using System.Collections.Generic;
using Localization;
using UnityEngine;

public class AngleLinkVisualizer : MonoBehaviour
{
    /// <summary>
    /// Parent of every created cylinder and line. It is set in Start and must exist before the pair
    /// loop runs.
    /// </summary>
    GameObject ModelHolder;

    public Material mat;

    Vector3 pointA; // Первая точка
    Vector3 pointB; // Вторая точка

    void Start()
    {
        //Поиск родительской папки с объектами
        foreach (GameObject go in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (go.name.Length > 9)
            {
                if (go.name.Substring(0, 10) == StringTable.dnl())
                {
                    ModelHolder = go;
                }
            }
        }

        //Поиск объектов над которыми предстоит работать
        List<GameObject> gos = new List<GameObject>();
        // This second scan collects active objects whose first six characters match dnm(), with
        // the same length guard.
        foreach (GameObject go in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (go.name.Length > 5)
            {
                if (go.name.Substring(0, 6) == StringTable.dnm())
                {
                    gos.Add(go);
                }
            }
        }

        //Построение линий между всеми сферами (не нулевой дистанцией между ними)
        foreach (GameObject go in gos)
        {
            // Every ordered pair is visited, including each object paired with itself. Self-pairs
            // drop out at the distance test, and each qualifying pair is handled twice, as A,B and
            // as B,A, giving two cylinders and two lines.
            foreach (GameObject go1 in gos)
            {
                pointA = go.transform.position;
                pointB = go1.transform.position;
                double angleToMinus = 0;
                double angleToClose = 0;

                float distance = Vector3.Distance(pointA, pointB);
                if (distance > 1 && distance < 2)
                {
                    //Находим середину между двумя точками для создания цилиндра
                    Vector3 middlePoint = Vector3.Lerp(pointA, pointB, 0.5f);

                    //Создание фейковых точек для создания угла для поворота
                    //Угол к Оу
                    if (pointA.y > pointB.y)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(0, pointA.y, pointA.z);
                        var fbIfYLPoint = new Vector3(0, pointB.y, pointB.z);
                        var pointOfYToplaneProection = new Vector3(0, pointB.y, pointA.z);

                        // The points are flattened onto the YZ plane, and the third point takes
                        // B's y and A's z, which puts a right angle there. ComputeAngle then
                        // returns the angle at the flattened B.
                        angleToClose = ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }
                    if (pointA.y <= pointB.y)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(0, pointA.y, pointA.z);
                        var fbIfYLPoint = new Vector3(0, pointB.y, pointB.z);
                        var pointOfYToplaneProection = new Vector3(0, pointB.y, pointA.z);
                        // If A and B share a z, the third point coincides with B, ComputeAngle
                        // returns 90, and this branch yields 0.
                        angleToClose = 90 - ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }

                    //Угол к Ох
                    if (pointA.x > pointB.x)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(pointA.x, 0, pointA.z);
                        var fbIfYLPoint = new Vector3(pointB.x, 0, pointB.z);
                        var pointOfYToplaneProection = new Vector3(pointB.x, 0, pointA.z);
                        angleToMinus = ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }
                    if (pointA.x <= pointB.x)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(pointA.x, 0, pointA.z);
                        var fbIfYLPoint = new Vector3(pointB.x, 0, pointB.z);
                        var pointOfYToplaneProection = new Vector3(pointB.x, 0, pointA.z);
                        angleToMinus = 90 - ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }

                    //Угол к Oz
                    if (pointA.z > pointB.z)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(pointA.x, 0, pointA.z);
                        var fbIfYLPoint = new Vector3(pointB.x, 0, pointB.z);
                        var pointOfYToplaneProection = new Vector3(pointB.x, 0, pointA.z);
                        ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }
                    if (pointA.z <= pointB.z)
                    {
                        //Fake A and B with Y
                        var faIfYGPoint = new Vector3(pointA.x, 0, pointA.z);
                        var fbIfYLPoint = new Vector3(pointB.x, 0, pointB.z);
                        var pointOfYToplaneProection = new Vector3(pointB.x, 0, pointA.z);
                        ComputeAngle(faIfYGPoint, fbIfYLPoint, pointOfYToplaneProection);
                    }
                    //Вывод угла (по дефолту стоит Oy)
                    Debug.Log(angleToClose);

                    Debug.Log(middlePoint);
                    GameObject linkLine = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    linkLine.transform.SetParent(ModelHolder.transform);
                    linkLine.transform.position = (middlePoint);
                    // Unity's cylinder primitive is 2 units tall, so a y scale of distance / 2
                    // spans A to B from the midpoint; for example, a distance of 1.5 gives a scale
                    // of 0.75. FromToRotation turns the cylinder's local up axis onto B - A.
                    linkLine.transform.localScale = new Vector3(0.05f, distance / 2, 0.05f);
                    linkLine.transform.rotation = Quaternion.FromToRotation(Vector3.up, pointB - pointA);
                    linkLine.GetComponent<MeshRenderer>().material = mat;
                    //Создание линии
                    GameObject myLine = new GameObject();
                    myLine.name = StringTable.dnn();
                    myLine.transform.position = pointA;
                    myLine.AddComponent<LineRenderer>();
                    LineRenderer lr = myLine.GetComponent<LineRenderer>();
                    lr.startWidth = .009f;
                    lr.endWidth = .009f;
                    lr.material = new Material(Shader.Find(StringTable.v()));
                    lr.material.color = new Color(0.08f, 0.26f, 0.32f, 1f);
                    // A separate thin segment over the same A-to-B span, with its own material
                    // made from the StringTable shader name.
                    lr.SetPosition(0, pointA);
                    lr.SetPosition(1, pointB);
                    lr.transform.SetParent(ModelHolder.transform);
                }
            }
        }
    }

    public static double ComputeAngle(Vector3 A, Vector3 B, Vector3 C)
    {
        // Uses the law of cosines: (|AC|² - a² - c²) / (2ac) is minus the cosine of the angle at
        // B, so 180 - acos in degrees gives that angle. For A=(0,1,0), B=(0,0,1), C=(0,0,0): res
        // is -0.707, acos is 135, and the result is 45.
        double a = Vector3.Distance(A, B);
        double c = Vector3.Distance(B, C);
        // A zero-length side leaves no angle at B, so 90 is returned before the division.
        if (a == 0 || c == 0)
        {
            return 90;
        }
        //Взято с сайта e-maxx
        double res = System.Math.Pow(Vector3.Distance(A, C), 2) - System.Math.Pow(a, 2) - System.Math.Pow(c, 2);
        res = res / (2 * a * c);
        double angl = 180 - System.Math.Acos(res) * 180 / 3.141592653589793238463;
        return angl;
    }

}

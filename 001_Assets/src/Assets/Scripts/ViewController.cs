/*
 * Drives an inspection view. Every frame it turns CUBE to mirror the camera's orientation and
 * applies the Orto toggle to both cameras. A left click on an Object or AluProfile layer object
 * whose name passes a prefix check fits CentrView around that object's collider bounds. A left
 * click on a MainCube face seen through camera2 then starts coroutines that rotate the camera and
 * move this object's transform to a point offset from CentrView, so CentrView should be placed
 * first.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;


public class ViewController : MonoBehaviour
{
    public GameObject CUBE;

    public GameObject camera;
    public Camera camera2;

    public GameObject CentrView;

    public TextMeshProUGUI version;

    public Camera cam;

    public Toggle Orto;

    private RaycastHit hit;
    private RaycastHit hit2;

    /// <summary>
    /// The fraction grows by speed per second, so the turn lasts about 1/speed seconds; at 60 fps,
    /// speed 3 adds 0.05 per frame and takes about 20 frames. The last assignment snaps to the
    /// target because the loop exits once the fraction reaches 1.
    /// </summary>
    IEnumerator RotateOverTime(Quaternion newRotation, Transform targetObject, float speed)
    {
        var oldRotation = targetObject.rotation;
        float i = 0.0f;
        while (i < 1.0f)
        {
            targetObject.rotation = Quaternion.Lerp(oldRotation, newRotation, i);
            i += speed * Time.deltaTime;
            yield return null;
        }
        targetObject.rotation = newRotation;
    }
    void Start()
    {
        version.text = Localization.StringTable.jqw() + Application.version;
    }
    void Update()
    {

        // Camera pitch and yaw map onto the cube's X and Z axes, so camera angles (0,0) give the
        // cube (90,0,180). At speed 250 each coroutine applies its start rotation once and snaps
        // to the target on the next frame.
        Quaternion Quaternion1 = Quaternion.Euler(90 - camera.transform.eulerAngles.x, 0, 180 - camera.transform.eulerAngles.y);
        StartCoroutine(RotateOverTime(Quaternion1, CUBE.transform, 250));


        if(Orto.isOn == true)
        {
            Camera.main.orthographic = true; cam.orthographic = true;
        }
        else
        {
            Camera.main.orthographic = false; cam.orthographic = false;
        }


        Ray ray = camera.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);
        LayerMask layerMask = LayerMask.GetMask("Object", "AluProfile");


        if (Physics.Raycast(ray, out hit2, 1000, layerMask))
        {

            if (Input.GetMouseButtonDown(0))
            {

                // Checking that the length is above 11 means the seven-character Substring cannot
                // throw before it is compared with Localization.StringTable.jqz().
                if (hit2.transform.gameObject.name.Length > 11 && hit2.transform.gameObject.name.Substring(0, 7) == Localization.StringTable.jqz())
                {
                    float lengthZ = hit2.transform.gameObject.GetComponent<Collider>().bounds.size.x;
                    float lengthX = hit2.transform.gameObject.GetComponent<Collider>().bounds.size.y;
                    float lengthY = hit2.transform.gameObject.GetComponent<Collider>().bounds.size.z;
                    float lengthCentZ = hit2.transform.gameObject.GetComponent<Collider>().bounds.center.x;
                    float lengthCentX = hit2.transform.gameObject.GetComponent<Collider>().bounds.center.y;
                    float lengthCentY = hit2.transform.gameObject.GetComponent<Collider>().bounds.center.z;
                    CentrView.transform.position = new Vector3(lengthCentZ, lengthCentX, lengthCentY);
                    // Each bounds axis maps to the same scale axis despite the variable names, and
                    // only X and Z get 0.4 of padding, so a collider of size (2,1,3) gives a scale
                    // of (2.4,1,3.4).
                    CentrView.transform.localScale = new Vector3(lengthZ + 0.4f, lengthX, lengthY + 0.4f);

                    CentrView.transform.rotation = hit2.transform.gameObject.transform.rotation;
                }



            }



        }

        // A second ray through camera2 tests only MainCube, whose named faces pick the view
        // direction.
        Ray ray2 = camera2.ScreenPointToRay(Input.mousePosition);
        LayerMask layerMask2 = LayerMask.GetMask("MainCube");
        {
            if (Physics.Raycast(ray2, out hit, 1000, layerMask2))
            {
                if (Input.GetMouseButtonDown(0))
                {
                    List<float> blist = new List<float>();
                    float x = CentrView.transform.localScale.x;
                    float y = CentrView.transform.localScale.y;
                    float z = CentrView.transform.localScale.z;
                    blist.Add(x);
                    blist.Add(y);
                    blist.Add(z);



                    // The largest CentrView scale axis sets the viewing distance; for a scale of
                    // (2.4,1,3.4) the top view sits 3.4 above and each side view sits 4.08 away.
                    float value = blist.Max();


                    // Each name match sets a fixed rotation facing CentrView and an offset along
                    // one world axis.
                    if (hit.transform.name == Localization.StringTable.jrb())
                    {
                        Quaternion q = Quaternion.Euler(90, 0, 0);
                        Vector3 Pos = new Vector3(CentrView.transform.position.x, CentrView.transform.position.y + value, CentrView.transform.position.z);
                        StartCoroutine(RotateOverTime(q, camera.transform, 3));
                        StartCoroutine(LerpPosition(Pos, camera.transform.position, 3));
                    }



                    if (hit.transform.name == Localization.StringTable.jrc())
                    {
                        Quaternion q = Quaternion.Euler(0, 0, 0);
                        Vector3 Pos = new Vector3(CentrView.transform.position.x, CentrView.transform.position.y, CentrView.transform.position.z - value * 1.2f);
                        StartCoroutine(RotateOverTime(q, camera.transform, 3));
                        StartCoroutine(LerpPosition(Pos, camera.transform.position, 3));
                    }


                    if (hit.transform.name == Localization.StringTable.jrd())
                    {
                        Quaternion q = Quaternion.Euler(0, 90, 0);
                        Vector3 Pos = new Vector3(CentrView.transform.position.x - value * 1.2f, CentrView.transform.position.y, CentrView.transform.position.z);
                        StartCoroutine(RotateOverTime(q, camera.transform, 3));
                        StartCoroutine(LerpPosition(Pos, camera.transform.position, 3));

                    }

                    if (hit.transform.name == Localization.StringTable.jre())
                    {
                        Quaternion q = Quaternion.Euler(0, -90, 0);
                        Vector3 Pos = new Vector3(CentrView.transform.position.x + value * 1.2f, CentrView.transform.position.y, CentrView.transform.position.z);
                        StartCoroutine(RotateOverTime(q, camera.transform, 3));
                        StartCoroutine(LerpPosition(Pos, camera.transform.position, 3));

                    }

                    if (hit.transform.name == Localization.StringTable.jrf())
                    {
                        Quaternion q = Quaternion.Euler(0, 180, 0);
                        Vector3 Pos = new Vector3(CentrView.transform.position.x, CentrView.transform.position.y, CentrView.transform.position.z + value * 1.2f);
                        StartCoroutine(RotateOverTime(q, camera.transform, 3));
                        StartCoroutine(LerpPosition(Pos, camera.transform.position, 3));

                    }






                }
            }
        }




    }

    /// <summary>
    /// Moves this component's own transform rather than the camera, starting from the camera
    /// position captured at the click. The duration argument works as a rate, so 3 finishes in
    /// about a third of a second.
    /// </summary>
    IEnumerator LerpPosition(Vector3 targetPosition, Vector3 startPos, float duration)
    {
        float time = 0;


        while (time < 1)
        {
            transform.position = Vector3.Lerp(startPos, targetPosition, time);
            time += duration * Time.deltaTime;
            yield return null;
        }
        // Snaps to the exact target, because the last step stops short of it.
        transform.position = targetPosition;
    }
}

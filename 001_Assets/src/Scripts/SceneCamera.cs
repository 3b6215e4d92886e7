/*
 * Orbits this object around target at a fixed distance and draws a frame-rate label computed from
 * the average frame time that Update keeps.
 */
using Localization;
using UnityEngine;

public class CameraOrbit : MonoBehaviour
{
    public float distance = 10.0f;
    public Transform target;
    public float speed = 2.0f;
    private float angle;
    private float deltaTime = 0.5f;

    // Update is called once per frame
    void LateUpdate()
    {
        Vector3 offset = new Vector3(0, 0, -distance);
        Quaternion rotation = Quaternion.Euler(0, angle, 0);
        transform.position = target.position + rotation * offset;
        transform.LookAt(target);
        angle += speed * Time.deltaTime;
    }

    void OnGUI()
    {
        int fps = Mathf.RoundToInt(1.0f / deltaTime);
        GUI.Label(new Rect(10, 10, 100, 20), StringTable.dng() + fps.ToString());
    }

    // Update is called once per frame
    void Update()
    {
        // Moves the average 1% of the way toward this frame's time. Since it starts at 0.5 s, the
        // label first reads 2 fps.
        deltaTime += (Time.deltaTime - deltaTime) * 0.010f;
    }
}

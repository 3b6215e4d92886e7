/*
 * For each touch that began this frame, casts a main-camera ray through it, limited by rayLength
 * and layerMask, and logs the hit collider's position and hit point.
 */
using UnityEngine;

public class TouchRaycaster : MonoBehaviour
{
    public float rayLength;
    public LayerMask layerMask;

    // Update is called once per frame
    void Update()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            if (Input.GetTouch(i).phase == TouchPhase.Began)
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.GetTouch(i).position), out hit, rayLength, layerMask))
                {
                    Debug.Log(hit.collider.transform.position);
                    Debug.Log(hit.point);
                }
            }
        }
    }
}

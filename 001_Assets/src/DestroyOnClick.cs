/*
 * A mouse press on this object's collider destroys its parent, and with it this object.
 */
using UnityEngine;

public class DestroyOnClick : MonoBehaviour
{
    float screenZ;
    void OnMouseDown()
    {
        screenZ = Camera.main.WorldToScreenPoint(gameObject.transform.position).z;
        Destroy(gameObject.transform.parent.gameObject);
    }
}

/*
 * Moves the OS mouse cursor to the screen position of a target object, as seen by the main camera.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public class CursorCentering : MonoBehaviour
{
    public GameObject somethingToTest;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetCursorPos(int X, int Y);

    public void CenterCursorOnTarget()
    {
        Vector3 point = Camera.main.WorldToScreenPoint(somethingToTest.transform.position);
        // The Y value is flipped because Unity's screen origin is at the bottom, e.g. a height of
        // 1080 and a Y of 200 give 880.
        SetCursorPos((int)point.x, (int)(Screen.height - point.y));
    }
}

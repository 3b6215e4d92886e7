/*
 * Pans, rotates and zooms an orthographic camera from touches. prevTouchPositions also marks the
 * mode: both slots are null with no touch, only slot 0 is set for one finger, and both are set for
 * two. A change in finger count re-seeds the slots and skips moving for that frame. Two fingers
 * move the camera so the world point under the old touch midpoint ends up under the new midpoint.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TouchCameraController : MonoBehaviour
{
    /// <summary>
    /// Only the one-finger drag uses this factor.
    /// </summary>
    public float moveSpeed = 1f;
    /// <summary>
    /// The null slots record which touch mode the previous frame was in.
    /// </summary>
    private Vector2?[] prevTouchPositions = new Vector2?[2];
    private Vector2 prevVectorBetweenTouchPositions;
    private float prevDistanceBetweenTouches;

    private void Update()
    {
        if (Input.touchCount == 0)
        {
            prevTouchPositions[0] = null;
            prevTouchPositions[1] = null;
        }
        else if (Input.touchCount == 1)
        {
            // Re-seeds on the first one-finger frame, or when the previous frame had two fingers.
            if (!prevTouchPositions[0].HasValue || prevTouchPositions[1].HasValue)
            {
                prevTouchPositions[0] = Input.GetTouch(0).position;
                prevTouchPositions[1] = null;
                return;
            }

            // Записываем новые данные о нажатии
            Vector2 currentTouchPosition = Input.GetTouch(0).position;

            // Перемещение камеры параллельно плоскости экрана
            transform.position += transform.TransformDirection(
                (Vector3)((prevTouchPositions[0].Value - currentTouchPosition) * GetComponent<Camera>().orthographicSize /
                GetComponent<Camera>().pixelHeight * moveSpeed));

            // Slot 1 stays null, so the next frame is still treated as one-finger.
            prevTouchPositions[0] = currentTouchPosition;
        }
        else
        {
            // On the first two-finger frame this only stores the positions, their vector and its
            // length.
            if (!prevTouchPositions[1].HasValue)
            {
                prevTouchPositions[0] = Input.GetTouch(0).position;
                prevTouchPositions[1] = Input.GetTouch(1).position;
                prevVectorBetweenTouchPositions = prevTouchPositions[0].Value - prevTouchPositions[1].Value;
                prevDistanceBetweenTouches = prevVectorBetweenTouchPositions.magnitude;
                return;
            }

            Vector2[] touchPosition = new Vector2[2] {
                Input.GetTouch(0).position,
                Input.GetTouch(1).position
            };

            // The angle between this vector and the previous one gives the roll, and the ratio of
            // their lengths gives the zoom.
            Vector2 currentVectorBetweenTouchPositions = touchPosition[0] - touchPosition[1];
            float currentDistanceBetweenTouches = currentVectorBetweenTouchPositions.magnitude;

            // The sum of two touches minus screenSize is twice the midpoint's offset from the
            // screen centre. For example, with an 800 px screen height, orthographicSize 5 and a
            // midpoint 100 px right of centre, (200,0)·5/800 moves the camera 1.25 units right.
            // The camera first moves onto the old midpoint, then rolls by asin of the normalised
            // cross product (clamped so rounding cannot leave asin's range), then zooms, for
            // example a spread from 100 to 200 px halves orthographicSize. Last, it moves back by
            // the new midpoint's offset.
            Vector2 screenSize = new Vector2(GetComponent<Camera>().pixelWidth, GetComponent<Camera>().pixelHeight);

            // Перемещение камеры параллельно плоскости экрана
            transform.position += transform.TransformDirection(
                (Vector3)((prevTouchPositions[0].Value + prevTouchPositions[1].Value - screenSize) * GetComponent<Camera>().orthographicSize / screenSize.y));

            // Вращение камеры
            transform.localRotation *= Quaternion.Euler(new Vector3(0, 0, Mathf.Asin(Mathf.Clamp((prevVectorBetweenTouchPositions.y * currentVectorBetweenTouchPositions.x - prevVectorBetweenTouchPositions.x * currentVectorBetweenTouchPositions.y) / prevDistanceBetweenTouches / currentDistanceBetweenTouches, -1, 1)) / Mathf.Deg2Rad));

            // Приближение
            GetComponent<Camera>().orthographicSize *= (prevDistanceBetweenTouches / currentDistanceBetweenTouches);

            // Учёт поворота камеры после её приближения
            transform.position -= transform.TransformDirection(
                (Vector3)((touchPosition[0] + touchPosition[1] - screenSize) * GetComponent<Camera>().orthographicSize / screenSize.y));

            // Записываем новые данные о нажатии
            prevTouchPositions[0] = touchPosition[0];
            // Saves this frame's values for the next frame's comparison.
            prevTouchPositions[1] = touchPosition[1];
            prevVectorBetweenTouchPositions = currentVectorBetweenTouchPositions;
            prevDistanceBetweenTouches = currentDistanceBetweenTouches;
        }
    }
}

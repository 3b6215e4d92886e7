using UnityEngine;
using System.Collections;

/// <summary>
/// Double middle-click frames every root object on the chosen layers from a straight-down view.
/// </summary>
public class CameraFocusController : MonoBehaviour
{
    public float doubleClickDelay = 0.25f; // Время между кликами для отслеживания двойного клика
    private float lastClickTime = 0f;
    public LayerMask layersToConsider; // Слои объектов, которые будут учитываться при расчете bounds

    public float smoothTime = 0.5f; // Время для сглаживания (для SmoothDamp)
    private Vector3 velocity = Vector3.zero; // Вспомогательная переменная для SmoothDamp
    public float heightMultiplier = 1.5f; // Множитель высоты камеры, чтобы убедиться, что весь объект видим
    public float minimumHeightOffset = 10f; // Минимальное смещение по высоте

    private bool isFocusing = false; // Флаг, чтобы отслеживать, происходит ли процесс focus

    private void Update()
    {
        // Presses during a camera move are ignored entirely and do not update lastClickTime, so a
        // second move cannot start while one is running.
        if (Input.GetMouseButtonDown(2) && !isFocusing)
        {
            // The second press counts only within doubleClickDelay of the previous one. With
            // presses at 3.00 and 3.20 and a delay of 0.25, focus starts.
            if (Time.time - lastClickTime <= doubleClickDelay)
            {
                FocusOnRootObjects();
            }
            lastClickTime = Time.time;
        }
    }

    public void FocusOnRootObjects()
    {
        // Найти все объекты в сцене, которые находятся на заданных слоях
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        // Инициализация minX, minZ, maxX, maxZ, minY, maxY
        float minX = float.MaxValue;
        // These are sentinels that any real position replaces. If minX is still float.MaxValue
        // afterwards, nothing matched.
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;

        // Проходим по всем объектам в сцене и выбираем только тех, которые находятся на нужных слоях
        foreach (GameObject obj in objects)
        {
            // Проверяем, находится ли объект на одном из выбранных слоев
            if ((layersToConsider.value & (1 << obj.layer)) != 0 && obj.transform.parent == null)
            {
                // Only pivot positions are used, not renderer bounds, so a large object can extend
                // past the framed area.
                Vector3 position = obj.transform.position;

                if (position.x < minX) minX = position.x;
                if (position.x > maxX) maxX = position.x;
                if (position.z < minZ) minZ = position.z;
                if (position.z > maxZ) maxZ = position.z;
                if (position.y < minY) minY = position.y;
                if (position.y > maxY) maxY = position.y;
            }
        }

        // Если объекты не найдены, выходим
        if (minX == float.MaxValue || minZ == float.MaxValue)
            return;

        // Define the camera's target position
        Vector3 centerPoint = new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f);
        float width = maxX - minX;
        // This is the Z span (depth on the ground plane), not a vertical size.
        float height = maxZ - minZ;
        // With width 20, depth 10 and a multiplier of 1.5: max(20, 15) * 1.5 = 30.
        float camHeight = Mathf.Max(width, height * 1.5f) * heightMultiplier; // Высота вычисляется по наибольшей стороне и умножается на heightMultiplier

        // Ensure the camera height is at least a certain distance above the objects
        camHeight = Mathf.Max(camHeight, maxY + minimumHeightOffset);

        // camHeight is an absolute world Y, not an offset from centerPoint.y. With maxY 25 and an
        // offset of 10, the floor of 35 wins over 30.
        Vector3 targetPosition = new Vector3(centerPoint.x, camHeight, centerPoint.z);

        // Destination rotation
        StartCoroutine(MoveCameraSmooth(targetPosition, new Vector3(90f, 0f, 0f)));
    }

    /// <summary>
    /// The velocity field carries SmoothDamp state from frame to frame, and isFocusing blocks new
    /// clicks until the loop ends.
    /// </summary>
    private IEnumerator MoveCameraSmooth(Vector3 targetPosition, Vector3 targetRotation)
    {
        isFocusing = true;

        // smoothTime acts as a per-frame Lerp fraction for rotation, so 0.5 closes half the
        // remaining angle each frame. The loop ends within 0.01 units and 0.01 degrees, then snaps
        // to the exact values.
        while (Vector3.Distance(Camera.main.transform.position, targetPosition) > 0.01f ||
               Quaternion.Angle(Camera.main.transform.rotation, Quaternion.Euler(targetRotation)) > 0.01f)
        {
            // Плавное перемещение позиции камеры
            Camera.main.transform.position = Vector3.SmoothDamp(Camera.main.transform.position, targetPosition, ref velocity, smoothTime);
            // Плавное изменение вращения
            Camera.main.transform.rotation = Quaternion.Lerp(Camera.main.transform.rotation, Quaternion.Euler(targetRotation), smoothTime);
            yield return null;
        }

        // Устанавливаем точные значения позиции и вращения в конце процесса
        Camera.main.transform.position = targetPosition;
        Camera.main.transform.rotation = Quaternion.Euler(targetRotation);

        isFocusing = false;
    }
}

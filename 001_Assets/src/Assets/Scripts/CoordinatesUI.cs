/*
 * Shows the world point under the mouse cursor in a TextMeshPro label. Start fills the label once,
 * then each Update casts a ray again and rewrites the text only when some axis moved more than
 * threshold.
 */
using UnityEngine;
using TMPro;

public class CursorPositionDisplay : MonoBehaviour
{
    private Vector3 lastCursorPosition;
    public TextMeshProUGUI cursorPositionText;
    public float threshold = 0.01f;

    private void Update()
    {
        // Получаем текущую позицию курсора в мире
        Vector3 currentCursorPosition = GetCursorWorldPosition();

        // Проверяем, изменилась ли позиция курсора
        if (Mathf.Abs(currentCursorPosition.x - lastCursorPosition.x) > threshold ||
            Mathf.Abs(currentCursorPosition.z - lastCursorPosition.z) > threshold ||
            Mathf.Abs(currentCursorPosition.y - lastCursorPosition.y) > threshold)
        {
            lastCursorPosition = currentCursorPosition;
            UpdateUI(currentCursorPosition);
        }
    }

    private void Start()
    {
        // If this first ray hits nothing, lastCursorPosition is still the default zero vector, so
        // the label starts at 0, 0, 0.
        lastCursorPosition = GetCursorWorldPosition();
        UpdateUI(lastCursorPosition);
    }

    private void UpdateUI(Vector3 cursorPosition)
    {
        // The axes are printed as x, z, y, so height comes last.
        cursorPositionText.text = string.Format("{0}, {1}, {2}", cursorPosition.x, cursorPosition.z, cursorPosition.y);
    }

    private Vector3 GetCursorWorldPosition()
    {
        RaycastHit hit;

        // Перевод экранной позиции мыши в мировую точку
        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
            return hit.point;

        // On a miss the last shown point comes back unchanged, so Update sees no change and the
        // label keeps its text.
        return lastCursorPosition;
    }
}

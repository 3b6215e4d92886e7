using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Tgl must be assigned. It gates zoom in Update and sets orthographic mode in Start and on every
/// change.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ZoomController : MonoBehaviour // zoom 
{
    /// <summary>
    /// Насколько сильно камера будет приближаться/удаляться при прокрутке колёсика.
    /// Больше значение => больше изменение за один щелчок колеса.
    /// </summary>
    public float zoomSensitivity = 1f;
    /// <summary>
    /// Изменение увеличения в режиме быстрого зума.
    /// </summary>
    public float fastZoomSensitivity = 5f;
    public UnityEngine.UI.Toggle Tgl;
    private bool fastZoom;
    private void Update()
    {
        if (!Tgl.isOn) return;  // Если переключатель выключен, зум отключён.

        float scrollDelta = Input.GetAxis(Localization.StringTable.pu());

        if (Mathf.Abs(scrollDelta) < 0.0001f)
        {
            return;
        }
        float sensitivity = fastZoom ? fastZoomSensitivity : zoomSensitivity;

        if (GetComponent<Camera>().orthographic)
        {
            // Positive scroll shrinks the size, which zooms in. A size of 10 with scroll 0.1 and
            // sensitivity 1 gives 9.9, kept within minOrthoSize..maxOrthoSize.
            GetComponent<Camera>().orthographicSize = Mathf.Clamp(
                GetComponent<Camera>().orthographicSize - scrollDelta * sensitivity,
                minOrthoSize,
                maxOrthoSize
            );
        }
        // Перспективная камера: двигаем ближе/дальше по оси "вперёд"
        else
        {
            // Двигаемся "вперёд" (в локальных координатах камеры)
            Vector3 forward = transform.forward;

            // Приближаем / отдаляем:
            // scrollDelta > 0 => колесо вверх => приближаемся
            // scrollDelta < 0 => колесо вниз  => отдаляемся
            float newDist = Mathf.Clamp(
                Vector3.Distance(transform.position, Vector3.zero) - scrollDelta * sensitivity,
                minDistance,
                maxDistance
            );

            // The camera is placed on its own forward line through the world origin at newDist
            // from it, so zoom always centers on the origin.
            transform.position = Vector3.zero - forward * newDist;
        }
    }
    private void OnToggleChanged(bool isOn)
    {
        GetComponent<Camera>().orthographic = isOn;
    }
    private void Start()
    {
        GetComponent<Camera>().orthographic = Tgl.isOn;
        Tgl.onValueChanged.AddListener(OnToggleChanged);
    }
    public float minOrthoSize = 1f;
    public float maxOrthoSize = 100f;
    public float minDistance = 1f;
    public float maxDistance = 1000f;
}

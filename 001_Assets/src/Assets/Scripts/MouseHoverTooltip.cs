using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;
using TMPro;  // Необходимо подключить TMP

/// <summary>
/// Shows tooltipText at the pointer after tooltipDelay seconds of hover, scaling it up from zero
/// over animationDuration.
/// </summary>
public class TooltipController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject tooltip;  // Ссылка на объект подсказки
    public string tooltipText;  // Текст подсказки
    public float tooltipDelay = 1f;  // Задержка перед появлением
    public float animationDuration = 0.5f;  // Длительность анимации
    public float tooltipWidth = 200f;  // Ширина подсказки
    public float tooltipHeight = 100f;  // Высота подсказки
    public float textWidth = 180f;  // Ширина текста
    public float textHeight = 80f;  // Высота текста

    private Coroutine showTooltipCoroutine;
    private Coroutine animateCoroutine;

    private RectTransform canvasRectTransform;  // Прямоугольник канваса
    private RectTransform tooltipRectTransform;  // Прямоугольник подсказки
    private TextMeshProUGUI tooltipTextMeshPro;  // TextMeshProUGUI компонент подсказки

    private void Start()
    {
        // The tooltip must sit under a Canvas, because pointer positions are converted into that
        // canvas's local space.
        canvasRectTransform = tooltip.GetComponentInParent<Canvas>().GetComponent<RectTransform>();  // Получаем RectTransform канваса
        tooltipRectTransform = tooltip.GetComponent<RectTransform>();  // Получаем RectTransform подсказки
        tooltipTextMeshPro = tooltip.GetComponentInChildren<TextMeshProUGUI>();  // Получаем TextMeshProUGUI подсказки
        tooltip.SetActive(false);  // Скрываем подсказку
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The pointer position is captured on entry, and the tooltip does not follow later
        // movement.
        showTooltipCoroutine = StartCoroutine(ShowTooltip(eventData.position));
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        // Stopping both coroutines keeps a pending delay or a running animation from reshowing or
        // rescaling the hidden tooltip.
        if (showTooltipCoroutine != null)
            StopCoroutine(showTooltipCoroutine);
        if (animateCoroutine != null)
            StopCoroutine(animateCoroutine);
        tooltip.SetActive(false);  // Скрываем подсказку
    }

    private IEnumerator ShowTooltip(Vector3 position)
    {
        yield return new WaitForSeconds(tooltipDelay);  // Задержка перед появлением
        SetTooltipSize(tooltipWidth, tooltipHeight);  // Устанавливаем размеры подсказки
        SetTextSize(textWidth, textHeight);  // Устанавливаем размеры текста
        tooltipTextMeshPro.text = tooltipText;  // Устанавливаем текст подсказки
        // Size is set before positioning so the edge check measures the final rectangle.
        SetTooltipPosition(position);  // Устанавливаем позицию подсказки
        tooltip.SetActive(true);  // Показываем подсказку

        // Запускаем анимацию появления подсказки
        animateCoroutine = StartCoroutine(AnimateTooltip(Vector3.zero, Vector3.one, animationDuration));
    }

    private void SetTooltipPosition(Vector3 position)
    {
        // Устанавливаем позицию подсказки
        Vector2 localPoint;
        // Passing a null camera matches a Screen Space - Overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRectTransform, position, null, out localPoint);
        tooltipRectTransform.localPosition = localPoint;

        // Корректируем позицию подсказки, чтобы она всегда была видна
        Vector3[] tooltipCorners = new Vector3[4];
        tooltipRectTransform.GetWorldCorners(tooltipCorners);

        // Corner 0 is bottom-left and corner 2 is top-right. A corner at x 1980 on a 1920-wide
        // screen shifts the tooltip left by 60. Pixel overshoot is applied to local coordinates,
        // which line up only at canvas scale 1.
        if (tooltipCorners[2].x > Screen.width)
            localPoint.x -= (tooltipCorners[2].x - Screen.width);
        if (tooltipCorners[0].x < 0)
            localPoint.x -= tooltipCorners[0].x;

        if (tooltipCorners[2].y > Screen.height)
            localPoint.y -= (tooltipCorners[2].y - Screen.height);
        if (tooltipCorners[0].y < 0)
            localPoint.y -= tooltipCorners[0].y;

        tooltipRectTransform.localPosition = localPoint;  // Устанавливаем скорректированную позицию
    }

    private IEnumerator AnimateTooltip(Vector3 startScale, Vector3 endScale, float duration)
    {
        float elapsedTime = 0f;
        while (elapsedTime < duration)
        {
            // The ratio runs from 0 to just under 1, and the final assignment forces exactly
            // endScale. A duration of 0 skips the loop.
            tooltipRectTransform.localScale = Vector3.Lerp(startScale, endScale, elapsedTime / duration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        tooltipRectTransform.localScale = endScale;  // Устанавливаем конечный скейл
    }

    // Метод для установки размеров подсказки
    private void SetTooltipSize(float width, float height)
    {
        tooltipRectTransform.sizeDelta = new Vector2(width, height);  // Устанавливаем ширину и высоту
    }

    // Метод для установки размеров текста
    private void SetTextSize(float width, float height)
    {
        RectTransform textRectTransform = tooltipTextMeshPro.GetComponent<RectTransform>();
        textRectTransform.sizeDelta = new Vector2(width, height);  // Устанавливаем ширину и высоту текста
    }
}

using UnityEngine;
using TMPro;

public class FrameRateLimiter : MonoBehaviour
{
    private float idleTimer = 0f;
    public TMP_InputField MaxFPS;
    public TMP_InputField MinFPS;

    private float maxFPS;
    private float minFPS;

    // Start is called before the first frame update
    void Start()
    {
        maxFPS = float.Parse(MaxFPS.text.Trim());
        minFPS = float.Parse(MinFPS.text.Trim());
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.anyKey) // Если есть нажатия клавиш или кнопок мыши
        {
            idleTimer = 0f; // Сбрасываем таймер
            QualitySettings.vSyncCount = 0; // Отключить вертикальную синхронизацию
            Application.targetFrameRate = (int)maxFPS; // Устанавливаем FPS
        }
        else
        {
            idleTimer += Time.deltaTime; // Увеличиваем таймер

            if (idleTimer >= 30f) // Если прошло 30 секунд без активности
            {
                QualitySettings.vSyncCount = 0; // Отключить вертикальную синхронизацию
                Application.targetFrameRate = (int)minFPS; // Устанавливаем минимальный FPS
            }
        }
        if (idleTimer >= 0.5f)
        {
         float value;
         if (float.TryParse(MaxFPS.text.Trim(), out value)) maxFPS = value;
         if (float.TryParse(MinFPS.text.Trim(), out value)) minFPS = value;
        }
    }
}

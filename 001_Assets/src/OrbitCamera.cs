using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
/// <summary>
/// Works in two timed phases started by StartOrbit: first a move from the current camera pose to
/// the orbit start point, then the orbit itself. At most one of the two phase flags is true at a
/// time.
/// </summary>
public class OrbitCamera : MonoBehaviour
{
    [Tooltip("Включить случайное смещение угла и дистанции?")]
    public bool useRandomization = false;

    /// <summary>
    /// Если true – ищем все объекты, чье имя начинается на "CombinePlane" и берем их MeshCollider.bounds
    /// Если false – парсим дочерний объект (child(0)) и читаем координаты из его имени.
    /// </summary>
    [Tooltip("Если true – ищем все объекты, чье имя начинается на 'CombinePlane' и берем их MeshCollider.bounds\nЕсли false – парсим дочерний объект (child(0)) и читаем координаты из его имени.")]
    public bool useMeshColliderBounds = true;

    [Tooltip("Если включено, пользовательское движение мыши во время облёта отменит анимацию.")]
    public bool cancelOnMouseMove = false;

    /// <summary>
    /// Число полных оборотов камеры вокруг модели
    /// </summary>
    [Tooltip("Число полных оборотов камеры вокруг модели")]
    public float revolutionsCount = 1f;

    /// <summary>
    /// Сколько секунд уходит на один полный оборот
    /// </summary>
    [Tooltip("Сколько секунд уходит на один полный оборот")]
    public float secondsPerRevolution = 10f;

    /// <summary>
    /// Минимальный угол возвышения в градусах.
    /// </summary>
    [Tooltip("Минимальный угол возвышения (градусы)")]
    public float minElevationAngle = 30f;

    /// <summary>
    /// Максимальный угол возвышения в градусах.
    /// </summary>
    [Tooltip("Максимальный угол возвышения (градусы)")]
    public float maxElevationAngle = 40f;

    /// <summary>
    /// Насколько сильно "дышит" радиус во время облёта.
    /// </summary>
    [Tooltip("Насколько 'дышит' радиус во время облёта (доля от основного)")]
    public float radiusVariation = 0.2f;

    /// <summary>
    /// Скорость колебаний радиуса (множитель).
    /// </summary>
    [Tooltip("Скорость колебаний радиуса")]
    public float radiusOscillationSpeed = 1f;

    /// <summary>
    /// Если Bounding Box не удастся вычислить, будем вращаться вокруг (0,0,0) с этим радиусом.
    /// </summary>
    [Tooltip("Если Bounding Box нулевой или не найден, камера будет вращаться вокруг (0,0,0) с этим радиусом")]
    public float fallbackRadius = 10f;

    /// <summary>
    /// Умножитель на размер BB – чтобы камера находилась дальше от центра.
    /// </summary>
    [Tooltip("Умножаем радиус, чтобы камера не была слишком близко (1.2 = на 20% дальше)")]
    public float cameraDistanceFactor = 1.2f;

    /// <summary>
    /// Время (в секундах) за которое камера переезжает из текущей позиции
    /// в позицию, которая нужна для начала облёта.
    /// </summary>
    [Tooltip("За сколько секунд камера переедет из текущей позиции к стартовой позиции облёта")]
    public float transitionDuration = 2f;

    /// <summary>
    /// Насколько сильно может случайно отличаться угол.
    /// </summary>
    [Tooltip("Максимальное отклонение угла возвышения от среднего (в градусах)")]
    public float randomElevationRange = 5f;

    /// <summary>
    /// Насколько сильно может случайно отличаться множитель радиуса.
    /// </summary>
    [Tooltip("Максимальное отклонение радиуса (в долях)")]
    public float randomRadiusFactorRange = 0.2f;

    // Bounding box, вокруг которого крутимся
    private Bounds boundingBox;
    private Vector3 orbitCenter;
    private float orbitRadius;

    /// <summary>
    /// Если true, запущен анимированный переход к стартовой позиции облёта (Transition).
    /// Если false, камера либо неподвижна, либо уже в облёте (Orbiting).
    /// </summary>
    private bool isInTransition = false;

    /// <summary>
    /// Если true, запущен анимированный полёт по кругу (Orbit).
    /// </summary>
    private bool isOrbiting = false;

    /// <summary>
    /// Параметры для контроля фазы "перехода" (Transition).
    /// </summary>
    private float transitionStartTime;
    private Vector3 fromPos;
    private Quaternion fromRot;
    private Vector3 toPos;
    private Quaternion toRot;

    /// <summary>
    /// Параметры для контроля фазы "полёта по кругу" (Orbit).
    /// </summary>
    private float orbitStartTime;
    private float orbitTotalDuration; // (revolutionsCount * secondsPerRevolution)

    // случайные смещения (запоминаем в StartOrbit())
    private float currentElevationShift = 0f;    // смещение угла в градусах
    private float currentRadiusFactorShift = 1f; // множитель на радиус

    /// <summary>
    /// Merges the world-space bounds of every active MeshCollider whose object name starts with the
    /// prefix from Localization.StringTable.pm(). If none match, it returns a zero-size box so
    /// StartOrbit falls back.
    /// </summary>
    private Bounds UsePointsForBoundingBox()
    {
        // 1) Ищем все MeshCollider-объекты, имя которых начинается на "CombinePlane"
        MeshCollider[] colliders = UnityEngine.Object.FindObjectsByType<MeshCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        bool hasBounds = false;
        Bounds combinedBounds = new Bounds();

        foreach (var mc in colliders)
        {
            // Проверка на префикс в имени
            if (mc.gameObject.name.StartsWith(Localization.StringTable.pm()))
            {
                Bounds b = mc.bounds; // полный AABB коллайдера в мировых координатах

                // The first match seeds the box. Encapsulating into a default Bounds would also
                // pull in the origin.
                if (!hasBounds)
                {
                    combinedBounds = b;
                    hasBounds = true;
                }
                else
                {
                    combinedBounds.Encapsulate(b);
                }
            }
        }

        // Если ни одного коллайдера не нашли или они пустые, мы получим нулевой bounds
        if (!hasBounds)
        {
            // Возвращаем "ноль" – тогда сработает fallbackRadius
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        return combinedBounds;
    }

    /// <summary>
    /// Метод для старта или перезапуска анимации облёта (вращения) вокруг модели.
    /// Сначала мы плавно перемещаем камеру из текущего её положения в точку,
    /// которая нужна для начала облёта, а уже потом запускаем сам облёт.
    /// </summary>
    public void StartOrbit()
    {
        // Выбираем метод вычисления bounding box:
        if (useMeshColliderBounds)
        {
            // Вызываем метод, который ищет все MeshCollider.bounds 
            // у объектов, чьё имя начинается на "CombinePlane", 
            // и объединяет их.
            boundingBox = UsePointsForBoundingBox();
        }
        else
        {
            // "Старый" метод: парсим имя child(0)
            boundingBox = CalculateBoundingBoxFromNames();
        }

        // Если Bounding Box слишком мал / не найден, делаем fallback
        if (boundingBox.size.magnitude < 0.001f)
        {
            // A box with a diagonal under 0.001 counts as missing, and so does a single point. The
            // orbit then centers on the origin.
            orbitCenter = Vector3.zero;
            orbitRadius = fallbackRadius;
        }
        else
        {
            orbitCenter = boundingBox.center;
            // A 4×2×4 box has extents (2,1,2) and a half diagonal of 3. With a factor of 1.2 the
            // radius is 3.6.
            float halfDiag = boundingBox.extents.magnitude; // half diagonal
            orbitRadius = halfDiag * cameraDistanceFactor;
        }

        // Если включена рандомизация, генерируем случайные смещения
        if (useRandomization)
        {
            // Both shifts are drawn once per StartOrbit and kept for the whole orbit. With a range
            // of 0.2 the radius is scaled by 0.8 to 1.2.
            currentElevationShift = UnityEngine.Random.Range(-randomElevationRange, randomElevationRange);
            float randomFactor = UnityEngine.Random.Range(-randomRadiusFactorRange, randomRadiusFactorRange);
            currentRadiusFactorShift = 1f + randomFactor;
            orbitRadius *= currentRadiusFactorShift;
        }
        else
        {
            currentElevationShift = 0f;
            currentRadiusFactorShift = 1f;
        }

        // Подсчитаем позицию, с которой начнём облёт
        float midElevation = (minElevationAngle + maxElevationAngle) * 0.5f + currentElevationShift;
        // This is where the orbit formula lands at elapsed 0: azimuth 0 on the +Z side, with both
        // sine terms at 0. The transition therefore ends on the orbit path without a jump. With 30
        // and 40 degrees the start elevation is 35.
        float initialElevationRad = midElevation * Mathf.Deg2Rad;
        float hInit = orbitRadius * Mathf.Cos(initialElevationRad);
        float xInit = 0f * hInit;
        float zInit = 1f * hInit;
        float yInit = orbitRadius * Mathf.Sin(initialElevationRad);

        Vector3 startOrbitPos = orbitCenter + new Vector3(xInit, yInit, zInit);
        Quaternion startOrbitRot = Quaternion.LookRotation(orbitCenter - startOrbitPos, Vector3.up);

        // Запоминаем, с чего начали переход (текущая позиция/вращение камеры)
        fromPos = transform.position;
        fromRot = transform.rotation;

        // Куда переходить (стартовая позиция облёта)
        toPos = startOrbitPos;
        toRot = startOrbitRot;

        // Запускаем "переход" из текущей позиции в стартовую позицию облёта
        transitionStartTime = Time.time;
        isInTransition = true;
        isOrbiting = false;
    }

    /// <summary>
    /// Вычисление Bounding Box по именам дочерних объектов (режим useMeshColliderBounds = false).
    /// </summary>
    private Bounds CalculateBoundingBoxFromNames()
    {
        // Находим все объекты с нужным префиксом имени
        GameObject[] allObjects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID)
            .Where(o => o.name.StartsWith(Localization.StringTable.pm()))
            .ToArray();

        // The extreme seeds let the first point set both min and max. foundAnyPoint covers the
        // case with no points.
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;

        bool foundAnyPoint = false;

        foreach (GameObject parent in allObjects)
        {
            if (parent.transform.childCount == 0)
                continue;

            // Получаем имя дочернего объекта и парсим координаты ";"
            List<string> tokens = parent.transform.GetChild(0).gameObject.name
                .Split(';', StringSplitOptions.None)
                .Select(s => s.Trim())
                .ToList();

            // One X,Y pair needs indices 3 and 4, so at least five tokens are required.
            if (tokens.Count < 5)
                continue;

            // TryParse follows the current culture's number format.
            float zParsed;
            // Попытка спарсить Z из tokens[1]
            if (!float.TryParse(tokens[1], out zParsed))
                continue;

            // Z enters min/max only together with a valid pair. An object with no parseable pair
            // adds nothing.
            float realZ = zParsed / 1000f;

            // Проходим с шагом 2 по парным значениям x и y, начиная с tokens[3]
            for (int i = 3; i < tokens.Count - 1; i += 2)
            {
                // A trailing unpaired token is ignored. A pair that fails to parse is skipped
                // without ending the loop.
                float tryX, tryY;
                if (!float.TryParse(tokens[i], out tryX) || !float.TryParse(tokens[i + 1], out tryY))
                {
                    continue;
                }

                float realX = tryX / 1000f;
                float realY = tryY / 1000f;

                // Обновляем min/max
                if (realX < minX) minX = realX;
                if (realX > maxX) maxX = realX;
                if (realZ < minZ) minZ = realZ;
                if (realZ > maxZ) maxZ = realZ;
                if (realY < minY) minY = realY;
                if (realY > maxY) maxY = realY;

                foundAnyPoint = true;
            }
        }

        // Если нет ни одного точки
        if (!foundAnyPoint)
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        // Вычисляем центр и размер
        Vector3 center = new Vector3(
            0.5f * (minX + maxX),
            0.5f * (minZ + maxZ),
            0.5f * (minY + maxY)
        );

        // As in the center, parsed Z fills Unity Y (up) and parsed Y fills Unity Z.
        Vector3 size = new Vector3(
            maxX - minX,
            maxZ - minZ,
            maxY - minY
        );

        return new Bounds(center, size);
    }

    /// <summary>
    /// The cancel check runs first, so mouse motion stops the camera before either phase moves it
    /// this frame. A cancelled camera stays where it is until StartOrbit is called again.
    /// </summary>
    void Update()
    {
        // 1) Если "анимации" запущены (переход/облёт), проверяем — нужно ли прекращать их из-за движения мыши
        if (isInTransition || isOrbiting)
        {
            if (cancelOnMouseMove)
            {
                float mouseX = Input.GetAxis(Localization.StringTable.of());
                float mouseY = Input.GetAxis(Localization.StringTable.og());

                // Если было заметное движение мыши, останавливаем анимацию
                if (Mathf.Abs(mouseX) > 0.001f || Mathf.Abs(mouseY) > 0.001f)
                {
                    isInTransition = false;
                    isOrbiting = false;
                    return;
                }
            }
        }
        // 2) Если в переходе, то не вращаемся, а перемещаемся к стартовой позиции облёта
        if (isInTransition)
        {
            float elapsed = Time.time - transitionStartTime;
            float t = elapsed / transitionDuration;

            // The final frame clamps t to 1 and still sets the exact target pose. The orbit then
            // continues from that point.
            if (t >= 1f)
            {
                // Переход завершён
                t = 1f;

                isInTransition = false;

                // Теперь запускаем сам облёт без "достижения фикс. позиции" в конце
                StartOrbitAnimation();
            }

            Vector3 interpPos = Vector3.Lerp(fromPos, toPos, t);
            Quaternion interpRot = Quaternion.Slerp(fromRot, toRot, t);
            transform.position = interpPos;
            transform.rotation = interpRot;
            return;
        }

        // 3) Если мы в облёте, вставляем логику облёта
        if (isOrbiting)
        {
            float elapsed = Time.time - orbitStartTime;

            // Если уже прошло больше, чем запланированное время, то считаем, что облёт закончен
            if (elapsed > orbitTotalDuration)
            {
                isOrbiting = false;
                return;
            }

            // Доля от 0..1 за весь orbitTotalDuration
            float t = elapsed / orbitTotalDuration;

            // Полная окружность = (360 * revolutionsCount) градусов
            float fullDegrees = 360f * revolutionsCount;
            // Угол по азимуту
            float currentAngleDeg = Mathf.Lerp(0f, fullDegrees, t);
            float currentAngleRad = currentAngleDeg * Mathf.Deg2Rad;

            // Угол возвышения: sin-синус вокруг midElevation
            float halfAngle = (maxElevationAngle - minElevationAngle) * 0.5f;
            // t spans the whole orbit, so elevation makes one full sine swing between min and max
            // (plus the shift), whatever the revolution count.
            float midElevation = (minElevationAngle + maxElevationAngle) * 0.5f + currentElevationShift;
            float currentElevation = midElevation
                                     + Mathf.Sin(t * Mathf.PI * 2f) * halfAngle;
            float currentElevationRad = currentElevation * Mathf.Deg2Rad;

            // Переменное "дыхание" радиуса
            float radiusOffset = Mathf.Sin(elapsed * radiusOscillationSpeed) * (radiusVariation * orbitRadius);
            // This swing follows seconds, not t. Its period is 2π/radiusOscillationSpeed, about
            // 6.3 s at speed 1. With radiusVariation 0.2 and radius 10 it runs from 8 to 12.
            float currentRadius = orbitRadius + radiusOffset;

            // Сферические координаты -> декартовы
            float h = currentRadius * Mathf.Cos(currentElevationRad);
            // Azimuth 0 is on the +Z side of the center, and a growing angle moves toward +X.
            float x = Mathf.Sin(currentAngleRad) * h;
            float z = Mathf.Cos(currentAngleRad) * h;
            float y = currentRadius * Mathf.Sin(currentElevationRad);

            Vector3 orbitPos = orbitCenter + new Vector3(x, y, z);

            // Ставим камеру
            transform.position = orbitPos;
            transform.LookAt(orbitCenter);
        }
    }

    /// <summary>
    /// Запуск анимации облёта (переход от перехода).
    /// </summary>
    private void StartOrbitAnimation()
    {
        // The duration is fixed here, while Update rereads revolutionsCount every frame for the
        // angle span.
        orbitStartTime = Time.time;
        orbitTotalDuration = revolutionsCount * secondsPerRevolution;
        isInTransition = false;
        isOrbiting = true;
    }

    private void OnDrawGizmos()
    {
        // чтобы увидеть, как «бокс» охватывает модель
        if (boundingBox.size.magnitude > 0.001f)
        {
            // The box stays zero-size until StartOrbit computes one, so nothing is drawn before
            // that or on fallback.
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(boundingBox.center, boundingBox.size);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Math = System.Math;

/// <summary>
/// Move gizmo for the current selection. It places axis arrows at the bottom centre of the
/// selection's bounds and drags a translucent cube along one world axis. On mouse release it shifts
/// every selected object by the cube's offset and rewrites the data kept in their child names.
/// </summary>
public class AxisGizmo : MonoBehaviour
{
    /// <summary>
    /// Supplies the selection that is read every frame. Clearing and re-selecting after a move go
    /// through SelectionService, which is a separate field.
    /// </summary>
    public SelectionManager selectionManager;

    // Префаб стрелок с тремя осями (X, Y, Z) в иерархии
    public GameObject axisPrefab;

    // Скорость перемещения — чувствительность к перетаскиванию мыши
    public float moveSnap = 0.01f;

    // Время удержания курсора для начала перемещения (иначе — просто выделение)
    public float holdThreshold = 0.2f;

    // Маска слоёв, чтобы рейкаст не «проваливался» сквозь модель
    [Tooltip("Укажите слой для осей, чтобы игнорировать другие объекты.")]
    public LayerMask axesLayerMask;

    // Прозрачность упрощённой модели (куба)
    [Tooltip("Прозрачность упрощённой модели (куба).")]
    public float simplifiedModelAlpha = 0.3f;

    [Tooltip("Минимальная дистанция, на которой стрелки не уменьшаются.")]
    public float minScaleDistance = 1f;

    [Tooltip("Максимальная дистанция, на которой стрелки не увеличиваются.")]
    public float maxScaleDistance = 20f;

    [Tooltip("Базовый множитель размера стрелок (чем больше, тем крупнее оси).")]
    public float arrowSize = 0.1f;

    private GameObject axisArrows;     // Текущий созданный экземпляр стрелок
    private GameObject arrowX;
    private GameObject arrowY;
    private GameObject arrowZ;

    private GameObject simplifiedModel;   // Упрощённая модель (куб)

    // Цвета стрелок
    private Color colorX = Color.red;
    private Color colorY = Color.green;
    private Color colorZ = Color.blue;

    // Подсветка при наведении курсора
    private Color highlightColorX = new Color(1f, 0.4f, 0.4f);
    private Color highlightColorY = new Color(0.4f, 1f, 0.4f);
    private Color highlightColorZ = new Color(0.4f, 0.4f, 1f);

    // Кэшируем ссылку на камеру
    private Camera cachedCamera;

    // Состояние перемещения
    private bool isMoving = false;
    private float mouseDownTime = 0f;  // Засекаем, как долго зажата ЛКМ
    private bool isOnAxis = false;     // Курсор наведён на ось
    private Transform activeAxis;      // Какая ось активна
    private Vector3 mouseOffset;       // Смещение при захвате
    /// <summary>
    /// The drag target and the offset applied on release are both measured from this position.
    /// </summary>
    private Vector3 initialPosition;   // Позиция модели при захвате (не обязательно)

    // список для объектов
    private List<GameObject> SelectedGameObjects = new List<GameObject>();
    /// <summary>
    /// Originals that ApplyMoveToObject replaced with a rebuilt object. Destroy is called on each
    /// entry at the end of HandleMouseHoverAndDrag.
    /// </summary>
    private List<GameObject> objectsToDestroy = new List<GameObject>();

    private List<GameObject> SelectedGameObjects2 = new List<GameObject>();

    public OpenSave OpenSaveProvider;
    /// <summary>
    /// Used only after a completed move, to clear the selection and select the moved or rebuilt
    /// objects.
    /// </summary>
    public SelectionManager SelectionService;

    /// <summary>
    /// Список выделенных объектов из менеджера выделения.
    /// </summary>
    private List<GameObject> selectedObjects =>
        selectionManager != null ? selectionManager.ChoiseObject : new List<GameObject>();

    /// <summary>
    /// Camera.main is read once here, and both the rays and the arrow scaling use this cached
    /// camera. It is null when no camera is tagged MainCamera at this point.
    /// </summary>
    private void Awake()
    {
        cachedCamera = Camera.main;
    }

    /// <summary>
    /// The order matters. Arrows are positioned before the hover raycast, so it hits them where
    /// they are this frame. The drag update runs after input handling, so a drag that starts this
    /// frame already moves the cube.
    /// </summary>
    private void Update()
    {
        // Если нет выделенных объектов, убираем стрелки и упрощённую модель
        if (selectedObjects.Count == 0)
        {
            // This also sets isMoving to false. A drag in progress when the selection empties is
            // dropped without applying any offset.
            DestroyAxisArrows();
            return;
        }

        // Если нет стрелок - создаём новые
        if (axisArrows == null)
        {
            // If axisPrefab is missing, axisArrows stays null, so this runs and logs again on
            // every frame that has a selection.
            CreateAxisArrows();
        }

        // Input is handled only after creation, because hover tests compare hits against
        // arrowX/Y/Z.
        UpdateAxisArrowsPositionAndScale();
        HandleMouseHoverAndDrag();

        if (isMoving)
        {
            UpdateObjectPositionWhileDragging();
        }
    }

    /// <summary>
    /// Создаём экземпляр префаба стрелок, ищем в нём дочерние объекты «AxisX», «AxisY», «AxisZ».
    /// </summary>
    private void CreateAxisArrows()
    {
        if (axisPrefab == null)
        {
            Debug.LogError("Не задан Axis Prefab!");
            return;
        }

        // Инстанциируем префаб
        axisArrows = Instantiate(axisPrefab);
        axisArrows.name = "AxisArrows_Instance";

        // Предполагаем, что в префабе есть дочерние объекты с именами AxisX, AxisY, AxisZ
        var axisXTransform = axisArrows.transform.Find("AxisX");
        var axisYTransform = axisArrows.transform.Find("AxisY");
        var axisZTransform = axisArrows.transform.Find("AxisZ");

        if (axisXTransform == null || axisYTransform == null || axisZTransform == null)
        {
            Debug.LogError("В префабе AxisPrefab не найдены дочерние объекты AxisX/AxisY/AxisZ!");
            return;
        }

        arrowX = axisXTransform.gameObject;
        arrowY = axisYTransform.gameObject;
        arrowZ = axisZTransform.gameObject;

        // Устанавливаем изначальные цвета
        SetTransparentColor(arrowX, colorX);
        SetTransparentColor(arrowY, colorY);
        SetTransparentColor(arrowZ, colorZ);

        // Позиционируем стрелки в центре выделенного объекта
        Bounds bounds = GetBoundsOfSelection(selectedObjects);
        // Same anchor as UpdateAxisArrowsPositionAndScale: centre in X and Z, lowest point of the
        // bounds in Y.
        Vector3 center = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        axisArrows.transform.position = center;

        // Создаем упрощённую модель (куб) для того, чтобы показать обжектам которые будет двигаться
        // Создаём упрощённую модель (куб)
        simplifiedModel = GameObject.CreatePrimitive(PrimitiveType.Cube);
        simplifiedModel.name = "SimplifiedModel";

        // Tries the HDRP shader first, then falls back to the URP Lit shader.
        Shader shaderToUse = Shader.Find("HDRP/Lit");
        if (shaderToUse == null)
        {
            Debug.LogWarning("HDRP/Lit не найден. Пытаемся URP URP/Lit...");
            shaderToUse = Shader.Find("Universal Render Pipeline/Lit");
        }

        // Создаём материал
        Material mat = new Material(shaderToUse);


        // Зелёный цвет с заданной прозрачностью
        Color col = Color.green;
        col.a = simplifiedModelAlpha;
        mat.color = col;

        // Настраиваем параметры для прозрачности
        mat.SetInt("_SurfaceType", 8);
        mat.SetInt("_BlendMode", 0);
        // A queue of 5000 is above the arrows' 4000, so the cube is drawn after the arrows.
        mat.renderQueue = 5000;

        // Присваиваем материал модели
        simplifiedModel.GetComponent<Renderer>().material = mat;

        // Устанавливаем позицию/размер куба
        simplifiedModel.transform.position = bounds.center;
        // The cube spans the whole selection box. An empty selection gives a zero-size box at the
        // origin.
        simplifiedModel.transform.localScale = bounds.size;

        // Сразу скрываем
        simplifiedModel.SetActive(false);
    }

    /// <summary>
    /// Обновляем положение и масштаб «стрелок», чтобы были видны при любом удалении камеры.
    /// Центрирование по X / Z, по Y — нижний край бокса выделения.
    /// 
    /// Также масштабируем в зависимости от расстояния до камеры, чтобы стрелки виднелись.
    /// </summary>
    private void UpdateAxisArrowsPositionAndScale()
    {
        if (axisArrows == null) return;

        // Считаем bounding box всех выделенных объектов
        Bounds bounds = GetBoundsOfSelection(selectedObjects);

        // Располагаем в центре по X и Z, а по Y берём min.y
        // => стрелки будут торчать от самого нижнего края
        Vector3 pos = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        axisArrows.transform.position = pos;

        // Масштабируем под расстояние до камеры
        float scaleFactor = Mathf.Clamp(
            Vector3.Distance(cachedCamera.transform.position, pos),
            minScaleDistance,
            maxScaleDistance
        ) * arrowSize;

        // Scale grows with camera distance inside the clamp range, so the arrows keep roughly the
        // same on-screen size. With the defaults, a distance of 50 clamps to 20 and gives 20 × 0.1
        // = 2, while 0.5 clamps to 1 and gives 0.1.
        axisArrows.transform.localScale = Vector3.one * scaleFactor;

        // During a drag the cube belongs to UpdateObjectPositionWhileDragging. Refitting it here
        // would snap it back to the selection.
        if (simplifiedModel != null && !isMoving)
        {
            // Перемещаем упрощённую модель к центру выделения
            simplifiedModel.transform.localScale = bounds.size;
            simplifiedModel.transform.position = bounds.center;
        }
    }

    /// <summary>
    /// Обработка наведения, нажатия и перемещения мыши.
    /// </summary>
    private void HandleMouseHoverAndDrag()
    {
        RaycastHit hit;
        // Only layers in axesLayerMask are tested. A hit on any descendant of an arrow counts as
        // that arrow.
        Ray ray = cachedCamera.ScreenPointToRay(Input.mousePosition);

        // 1) Определяем, наведён ли курсор на одну из осей (стрелок).
        //    Для этого проверяем маску axesLayerMask, чтобы рейкаст
        //    не «проваливался» сквозь модель.
        if (Physics.Raycast(ray, out hit, 99999f, axesLayerMask))
        {
            Transform hitTransform = hit.transform; // Что именно попали?
            // Hover state is frozen while moving, so activeAxis stays fixed for the whole drag
            // even after the cursor leaves the arrow.
            if (!isMoving)
            {
                // Если это ось X / её дочерний объект
                if (hitTransform == arrowX.transform || hitTransform.IsChildOf(arrowX.transform))
                {
                    isOnAxis = true;
                    activeAxis = arrowX.transform;
                    HighlightAxis(arrowX.transform);
                }
                // Ось Y / её дочерний объект
                else if (hitTransform == arrowY.transform || hitTransform.IsChildOf(arrowY.transform))
                {
                    isOnAxis = true;
                    activeAxis = arrowY.transform;
                    HighlightAxis(arrowY.transform);
                }
                // Ось Z / её дочерний объект
                else if (hitTransform == arrowZ.transform || hitTransform.IsChildOf(arrowZ.transform))
                {
                    isOnAxis = true;
                    activeAxis = arrowZ.transform;
                    HighlightAxis(arrowZ.transform);
                }
                else
                {
                    // Луч попал вообще куда-то другое (не в ось)
                    isOnAxis = false;
                    activeAxis = null;
                    ResetAxisColors();
                }
            }
        }
        else
        {
            // Ничего не попали ни по осям, ни по модели
            if (!isMoving)
            {
                isOnAxis = false;
                activeAxis = null;
                ResetAxisColors();
            }
        }

        // 2) Нажатие ЛКМ
        if (Input.GetMouseButtonDown(0))
        {
            // The hold timer restarts on each press and is cleared again on release.
            mouseDownTime = 0f;
        }

        // Удерживаем ЛКМ
        if (Input.GetMouseButton(0))
        {
            // A drag starts only if the cursor is on an axis when the threshold is reached, not
            // necessarily when the button went down. At 60 fps a 0.2 s threshold takes about 12
            // frames.
            mouseDownTime += Time.deltaTime;

            // Если ещё не начали двигать, удерживали >= holdThreshold и наведены на ось - запускаем перемещение
            if (!isMoving && isOnAxis && mouseDownTime >= holdThreshold)
            {
                // mouseOffset is the grab point on the axis plane. Later deltas are taken relative
                // to it, so the cube does not jump to the cursor.
                isMoving = true;

                // Запоминаем смещение (на какую часть ось попала)
                mouseOffset = GetMouseWorldPositionOnAxis(activeAxis);

                // Запоминаем начальную позицию модели (опционально)
                simplifiedModel.SetActive(true);
                // The cube was refitted to bounds.center every frame before the drag, so this is
                // the selection centre.
                initialPosition = simplifiedModel.transform.position;

            }
        }

        // Отпустили ЛКМ
        if (Input.GetMouseButtonUp(0))
        {
            if (isMoving)
            {
                // The offset comes from the snapped cube position, not from a whole number of snap
                // steps. With x starting at 1.234 and a drag of 0.5, the cube snaps to 1.73 and
                // the objects move by 0.496.
                isMoving = false;
                simplifiedModel.SetActive(false);
                Vector3 offset = simplifiedModel.transform.position - initialPosition;
                foreach (var gameObject in selectedObjects)
                {
                    gameObject.transform.position += offset;
                    // The object is moved first because ApplyMoveToObject reads the new transform
                    // position when rewriting the stored data.
                    ApplyMoveToObject(gameObject, initialPosition, offset);
                }

                // The new selection holds only the objects ApplyMoveToObject processed without an
                // exception. For the pm() kind that is the rebuilt object, not the original.
                // Objects whose names match no prefix are not re-selected.
                SelectionService.ClearSelection();

                foreach (var obj in SelectedGameObjects)
                {
                    SelectionService.SelectGameObject(obj);
                }
            }

            // Сбрасываем логику наведения
            mouseDownTime = 0f;
            isOnAxis = false;
            activeAxis = null;
            ResetAxisColors();
        }
        // Runs on every frame, not only on release.
        foreach (var obj in objectsToDestroy)
        {
            Destroy(obj);
        }

        // This must come after the re-select loop above, which is the only reader.
        SelectedGameObjects.Clear();
    }
    /// <summary>
    /// Rewrites the semicolon-separated data stored in a child's name after a move, chosen by the
    /// object's name prefix. Lengths and coordinates are kept in thousandths of a unit, so 1.5 is
    /// stored as 1500. Each kind gets a fresh name built from a timestamp and a random number. Any
    /// exception inside a block is swallowed, and the object is then left out of
    /// SelectedGameObjects.
    /// </summary>
    public void ApplyMoveToObject(GameObject Go, Vector3 initP, Vector3 totalOffset)
    {
        // The rename happens before the try block, so the new name stays even if parsing fails. It
        // keeps the "Walls" prefix, so a later move still matches.
        if (Go.name.StartsWith("Walls"))
        {
            Go.name = "Walls" + System.DateTime.Now.ToString("yyyyMMddHHmmssfffff") + Random.Range(1, 9999);
            try
            {
                // Child 1 must exist and hold at least 14 fields (indices 0 to 13).
                List<string> sizes = Go.transform.GetChild(1).gameObject.name.Split(';').Select(s => s.Trim()).ToList();

                var ParentName = Go.name;
                Go.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = OpenSaveProvider.CombineMat;

                float hh = float.Parse(sizes[1]) / 1000f;     // высота
                float ww = float.Parse(sizes[2]) / 1000f;    // ширина
                float ll = float.Parse(sizes[3]) / 1000f;

                float xx1 = float.Parse(sizes[4]) / 1000f;
                float zz1 = float.Parse(sizes[5]) / 1000f;

                float xx2 = float.Parse(sizes[6]) / 1000f;
                float zz2 = float.Parse(sizes[7]) / 1000f;

                float mater = float.Parse(sizes[8]);
                float col = float.Parse(sizes[9]);

                float refr = float.Parse(sizes[10]) / 1000f;
                float opn = float.Parse(sizes[11]) / 1000f;
                float garpr = float.Parse(sizes[12]) / 1000f;

                float matid = float.Parse(sizes[13]);

                // Fields 1 to 3 become the current position in x, z, y order, as rounded
                // thousandths, so x = 2.3456 becomes 2346. Fields 4 to 13 are written back with
                // the same values.
                Go.transform.GetChild(1).gameObject.name = ParentName + ";" + Math.Round(Go.transform.position.x * 1000) + ";" + Math.Round(Go.transform.position.z * 1000) + ";" + Math.Round(Go.transform.position.y * 1000) + ";" + xx1 * 1000 + ";" + zz1 * 1000 + ";" + xx2 * 1000 + ";" + zz2 * 1000 + ";" + mater + ";" + col + ";" + refr * 1000 + ";" + opn * 1000 + ";" + garpr * 1000 + ";" + matid;
                SelectedGameObjects.Add(Go);
            }
            catch
            {

            }
        }


        // This kind is rebuilt rather than edited. A new wall is made from shifted points, and the
        // original is queued for destruction.
        if (Go.name.StartsWith(Localization.StringTable.pm()))
        {
            string ParentName = Localization.StringTable.pm() + System.DateTime.Now.ToString(Localization.StringTable.no()) + Random.Range(1, 9999);
            try
            {
                Vector3 CP = totalOffset;
                // Layout of child 0: field 1 is Y, field 2 is height, then X/Z pairs from field 3
                // onward, all in thousandths.
                List<string> sizes = Go.transform.GetChild(0).gameObject.name.Split(';').Select(s => s.Trim()).ToList();

                float y = float.Parse(sizes[1]) / 1000f + CP.y;
                float h = float.Parse(sizes[2]) / 1000f;

                List<GameObject> gList = new List<GameObject>();
                int cnt = 3;
                // Stops one short of the end, so an empty field after a trailing ';' is skipped
                // and an unpaired last value is ignored. "n;0;3000;1000;2000;4000;5000;" splits
                // into 8 items, takes pairs at 3–4 and 5–6, and stops at cnt = 7.
                while (cnt < sizes.Count - 1)
                {
                    float x = float.Parse(sizes[cnt]) / 1000f + CP.x;
                    float z = float.Parse(sizes[cnt + 1]) / 1000f + CP.z;
                    cnt += 2;
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    g.transform.position = new Vector3(x, y, z);
                    // Destroy is deferred until after the current frame. The spheres' positions
                    // are still readable below and inside NewWall.
                    Destroy(g);
                    gList.Add(g);
                }

                // The shifted points, height and new name are passed to OpenSaveProvider.NewWall.
                var go = OpenSaveProvider.NewWall(gList, h, ParentName);
                GameObject go1 = new GameObject();
                var st = "Plane";
                // The child data string is rebuilt from the moved points, so y = 0.25 is written
                // as 250.
                st = ParentName + ";" + Math.Round(y * 1000) + ";" + Math.Round(h * 1000) + ";";
                for (int i = 0; i < gList.Count; i++)
                {
                    st = st + Math.Round(gList[i].transform.position.x * 1000) + ";" + Math.Round(gList[i].transform.position.z * 1000) + ";";
                }
                go1.name = st;
                go1.transform.parent = go.transform;
                SelectedGameObjects.Add(go);
                // The original is destroyed at the end of HandleMouseHoverAndDrag, after the wall
                // that replaces it has been created.
                objectsToDestroy.Add(Go);
            }
            catch
            {
            }
        }
        // "Wallarch_" and "WallArch_" differ only in case. StartsWith is case-sensitive here, so
        // each object enters only one of the two blocks.
        if (Go.name.StartsWith("Wallarch_"))
        {
            var ParentName = "Wallarch_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfffff") + Random.Range(1, 9999);
            try
            {
                Go.name = ParentName;
                // Child 0 needs at least 13 fields. Field 1 is Y, 2 is height, 3 is width (copied
                // as text), 4 to 7 are the start and end X/Z, and 8 to 12 are copied as text.
                List<string> sizes = Go.transform.GetChild(0).gameObject.name.Split(';').Select(s => s.Trim()).ToList();

                Go.GetComponent<MeshRenderer>().material = OpenSaveProvider.WallMat;
                float ys = float.Parse(sizes[1]) / 1000f + totalOffset.y;     // координатa Y
                float h = float.Parse(sizes[2]) / 1000f;          // высота
                float w = float.Parse(sizes[3]) / 1000f;      // ширина

                float x = float.Parse(sizes[4]) / 1000f + totalOffset.x;
                float z = float.Parse(sizes[5]) / 1000f + totalOffset.z;
                float xe = float.Parse(sizes[6]) / 1000f + totalOffset.x;
                float ze = float.Parse(sizes[7]) / 1000f + totalOffset.z;


                // Only Y and height are rounded. The shifted X/Z values are written unrounded, in
                // thousandths.
                Go.transform.GetChild(0).gameObject.name = ParentName + ";" + Math.Round(ys * 1000) + ";" + Math.Round(h * 1000) + ";" + sizes[3] + ";" + x * 1000 + ";" + z * 1000 + ";" + xe * 1000 + ";" + ze * 1000 + ";" + sizes[8] + ";" + sizes[9] + ";" + sizes[10] + ";" + sizes[11] + ";" + sizes[12];


                SelectedGameObjects.Add(Go);
            }
            catch
            {
            }
        }
        // Same layout and rewrite as the "Wallarch_" block, but with OpenSaveProvider.WallArchMat.
        if (Go.name.StartsWith("WallArch_"))
        {
            var ParentName = "WallArch_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfffff") + Random.Range(1, 9999);
            try
            {
                Go.name = ParentName;
                List<string> sizes = Go.transform.GetChild(0).gameObject.name.Split(';').Select(s => s.Trim()).ToList();

                Go.GetComponent<MeshRenderer>().material = OpenSaveProvider.WallArchMat;
                float ys = float.Parse(sizes[1]) / 1000f + totalOffset.y;     // координата Y
                float h = float.Parse(sizes[2]) / 1000f;          // высота
                float w = float.Parse(sizes[3]) / 1000f;      // ширина

                float x = float.Parse(sizes[4]) / 1000f + totalOffset.x;
                float z = float.Parse(sizes[5]) / 1000f + totalOffset.z;
                float xe = float.Parse(sizes[6]) / 1000f + totalOffset.x;
                float ze = float.Parse(sizes[7]) / 1000f + totalOffset.z;


                Go.transform.GetChild(0).gameObject.name = ParentName + ";" + Math.Round(ys * 1000) + ";" + Math.Round(h * 1000) + ";" + sizes[3] + ";" + x * 1000 + ";" + z * 1000 + ";" + xe * 1000 + ";" + ze * 1000 + ";" + sizes[8] + ";" + sizes[9] + ";" + sizes[10] + ";" + sizes[11] + ";" + sizes[12];


                SelectedGameObjects.Add(Go);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Перемещаем упрощённую модель вдоль активной оси вслед за мышью.
    /// </summary>
    private void UpdateObjectPositionWhileDragging()
    {
        // activeAxis is non-null for the whole drag, because hover updates are skipped while
        // moving.
        if (activeAxis == null || simplifiedModel == null)
            return;

        Vector3 currentAxisPoint = GetMouseWorldPositionOnAxis(activeAxis);
        // The delta is measured from the grab point, so grabbing the arrow anywhere along its
        // length moves the cube by the same amount.
        Vector3 delta = currentAxisPoint - mouseOffset;

        // Сохраняем стартовую позицию
        Vector3 oldPos = initialPosition;
        Vector3 newPos = oldPos;

        // Меняем только нужную ось
        if (activeAxis == arrowX.transform)
        {
            newPos.x = oldPos.x + delta.x;
        }
        else if (activeAxis == arrowY.transform)
        {
            newPos.y = oldPos.y + delta.y;
        }
        else if (activeAxis == arrowZ.transform)
        {
            newPos.z = oldPos.z + delta.z;
        }

        // Снап
        newPos = SnapVector3(newPos, moveSnap);

        // Перемещаем упрощённую модель
        simplifiedModel.transform.position = newPos;
    }

    /// <summary>
    /// Вычисляем координату точки на выбранной оси,
    /// куда пользователь смотрит по лучу из мыши.
    /// Если ось почти параллельна лучу, вернём текущую позицию модели, чтобы не было взрыва значений.
    /// </summary>
    private Vector3 GetMouseWorldPositionOnAxis(Transform axisTransform)
    {
        // Vector3.zero here makes the drag delta simply minus mouseOffset.
        if (axisTransform == null || simplifiedModel == null) return Vector3.zero;

        // 1) Луч из мыши
        Ray mouseRay = cachedCamera.ScreenPointToRay(Input.mousePosition);

        // 2) Определим, какая из осей (world-space) соответствует данной стрелке
        //    Если axisTransform == arrowX.transform, то это X-ось и т.д.
        Vector3 axisDir;
        // Any transform that is not arrowX or arrowY is treated as the Z axis.
        if (axisTransform == arrowX.transform)
            axisDir = Vector3.right;   // (1,0,0)
        else if (axisTransform == arrowY.transform)
            axisDir = Vector3.up;      // (0,1,0)
        else
            axisDir = Vector3.forward; // (0,0,1)

        // 3) Создадим плоскость, которая проходит через simplifiedModel.transform.position (базовая точка для оси),
        //    но смотрите нормаль максимально перпендикулярно оси,
        //    чтобы мы получили «достойное» пересечение.
        //
        //    planeNormal = cameraForward - (cameraForward · axisDir)*axisDir
        //    Это делает нормаль ортогональной к axisDir.
        Vector3 planeNormal = cachedCamera.transform.forward - Vector3.Dot(cachedCamera.transform.forward, axisDir) * axisDir;

        // Если проекция слишком мала (почти параллельная камера-ось),
        // возвращаем текущую позицию модели,
        // чтобы не возникало гигантских дельт.
        if (planeNormal.sqrMagnitude < 1e-6f)
        {
            // Ось почти параллельна направлению взгляда => нет смысла пытаться
            return simplifiedModel.transform.position;
        }

        // Нормируем получившийся вектор, т.к. он обозначает новую нормаль плоскости
        planeNormal.Normalize();

        // Создаём плоскость
        Plane plane = new Plane(planeNormal, simplifiedModel.transform.position);

        // Пытаемся пересечь луч мыши с этой плоскостью
        float distance;
        // The plane normal is perpendicular to the axis, so moving the cube along that axis leaves
        // the plane in place. The degenerate test above fires when the view direction lies within
        // about 0.06° of the axis, because 1e-6 squared length means a projected length below
        // 0.001. Plane.Raycast is false when the ray is parallel to the plane or the hit is behind
        // the camera. The cube's own position is then returned and that frame's delta is relative
        // to it.
        if (!plane.Raycast(mouseRay, out distance))
        {
            // Если вдруг луч не пересёк плоскость (теоретически может случиться при странных углах),
            // вернём текущую позицию
            return simplifiedModel.transform.position;
        }

        // Если всё ок, возвращаем точку пересечения в мировых координатах
        Vector3 intersection = mouseRay.GetPoint(distance);
        return intersection;
    }


    /// <summary>
    /// Функция, которая округляет значения X, Y, Z вектора до кратности greed.
    /// </summary>
    private Vector3 SnapVector3(Vector3 input, float greed)
    {
        // A step of zero or less turns snapping off. All three components are snapped, not only
        // the dragged axis. The untouched axes can therefore shift by up to half a step, and that
        // shift is part of the offset applied on release. With a step of 0.01, 1.237 becomes 1.24.
        if (greed <= 0) return input;

        float x = Mathf.Round(input.x / greed) * greed;
        float y = Mathf.Round(input.y / greed) * greed;
        float z = Mathf.Round(input.z / greed) * greed;
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Подсвечиваем ось, на которую направлен курсор, одновременно убирая подсветку у других осей.
    /// </summary>
    private void HighlightAxis(Transform axis)
    {
        // Resetting first leaves at most one arrow highlighted.
        ResetAxisColors();

        if (axis == arrowX.transform)
        {
            SetColor(arrowX, highlightColorX);
        }
        else if (axis == arrowY.transform)
        {
            SetColor(arrowY, highlightColorY);
        }
        else if (axis == arrowZ.transform)
        {
            SetColor(arrowZ, highlightColorZ);
        }
    }

    /// <summary>
    /// Возвращаем осям исходные цвета (без подсветки).
    /// </summary>
    private void ResetAxisColors()
    {
        SetColor(arrowX, colorX);
        SetColor(arrowY, colorY);
        SetColor(arrowZ, colorZ);
    }

    /// <summary>
    /// Вспомогательный метод установки цвета для «оси» (1 дочерний объект).
    /// Для упрощения считаем, что на рендерере - один материал.
    /// </summary>
    private void SetColor(GameObject axisObj, Color color)
    {
        if (!axisObj) return;

        var rend = axisObj.GetComponent<Renderer>();
        if (!rend) return;

        // Renderer.material gives this renderer its own material instance, so recolouring one
        // arrow does not recolour the others.
        rend.material.color = color;
    }

    /// <summary>
    /// Задаёт цвет «оси» и настраивает её материал на полупрозрачность.
    /// </summary>
    private void SetTransparentColor(GameObject axisObj, Color color)
    {
        var rend = axisObj.GetComponent<Renderer>();
        if (rend == null) return;

        Material mat = rend.material;
        mat.color = color;
        mat.SetInt("_SurfaceType", 8);
        mat.SetInt("_BlendMode", 0);
        mat.renderQueue = 4000;
    }

    /// <summary>
    /// Уничтожает «стрелки осей» в сцене.
    /// </summary>
    private void DestroyAxisArrows()
    {
        if (axisArrows != null)
        {
            Destroy(axisArrows);
        }

        if (simplifiedModel != null)
        {
            Destroy(simplifiedModel);
        }

        // Destroy is deferred, so the references are cleared at once to let Update see "no arrows"
        // in the same frame.
        axisArrows = null;
        arrowX = arrowY = arrowZ = null;
        simplifiedModel = null;

        // Сброс состояния
        isMoving = false;
    }

    /// <summary>
    /// Считаем границы выбранных объектов (Bounds), расширенные по всем Renderer.
    /// </summary>
    private Bounds GetBoundsOfSelection(List<GameObject> objects)
    {
        // An empty or null list yields a zero-size box at the origin.
        if (objects == null || objects.Count == 0)
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        // Только существующие объекты
        var validBounds = objects
            .Where(o => o != null)
            .ToList();

        if (validBounds.Count == 0)
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        // Берём за основу первый
        Renderer firstRend = validBounds[0].GetComponentInChildren<Renderer>();
        Bounds combined;
        // The box is seeded from the first object rather than from a default Bounds, which would
        // also enclose the origin. If that object has no renderer, its position becomes part of
        // the box.
        if (firstRend != null)
            combined = new Bounds(firstRend.bounds.center, firstRend.bounds.size);
        else
            combined = new Bounds(validBounds[0].transform.position, Vector3.zero);

        // Расширяем по всем renderer всех объектов
        foreach (var obj in validBounds)
        {
            // Unity's overloaded null check also skips objects destroyed after the list was
            // filtered.
            if (obj == null) continue;
            var allRenderers = obj.GetComponentsInChildren<Renderer>();
            foreach (var rend in allRenderers)
            {
                combined.Encapsulate(rend.bounds);
            }
        }

        return combined;
    }
}

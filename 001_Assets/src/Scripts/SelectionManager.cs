using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class SelectionManager : MonoBehaviour
{
    /// <summary>
    /// Список UI-панелей, по которым не срабатывает отменя выделения
    /// </summary>
    public List<RectTransform> ignoreUIPanels;
    public GameObject userPanel;

    public Color selectionBoxColor = new Color(0f, 1f, 0f, 0.2f); // зелённая прозрачная область
    public Color selectionBoxBorderColor = Color.green;
    public float selectionBoxBorderThickness = 2f;
    public Color highlightColor = new Color(1f, 0.5f, 0f, 0.3f); // оранжевая подсветка

    /// <summary>
    /// Слои выделения
    /// </summary>
    public LayerMask selectionLayersMainGeom;
    public LayerMask selectionLayersPlanePoints;

    /// <summary>
    /// Список выбраных обьектов
    /// </summary>
    public List<GameObject> ChoiseObject = new List<GameObject>();

    /// <summary>
    /// Материал подсветки
    /// </summary>
    public Material highlightMaterial;
    private Dictionary<GameObject, Material[]> originalMaterials = new Dictionary<GameObject, Material[]>();

    /// <summary>
    /// Игнорируемый слой
    /// </summary>
    private int ignoredLayer = -1;
    /// <summary>
    /// Редактор, определяющий режим выделения
    /// </summary>
    public PathEditor Editor;

    /// <summary>
    /// Надпись с именем выделенного объекта
    /// </summary>
    public GameObject namePylon;
    private LayerMask selectionLayers;

    /// <summary>
    /// Камера
    /// </summary>
    private Camera _mainCamera;
    /// <summary>
    /// Начална точка катпр прямоугольного выделения
    /// </summary>
    private Vector2 _startPoint;
    /// <summary>
    /// Флаг выделения объектов
    /// </summary>
    private bool _isSelecting = false;
    /// <summary>
    /// конечная точка катпр прямоугольного выделения
    /// </summary>
    private Vector2 _endPoint;
    public bool isDeletionCompleted = false;
    private void Awake()
    {
        // Camera.main is looked up once. IsPointerOverIgnoredLayer checks the cached value for
        // null.
        _mainCamera = Camera.main;
        // Определяем индекс игнорируемого слоя
        ignoredLayer = LayerMask.NameToLayer(Localization.StringTable.jna());
    }
    private void Update()
    {
        // Проверяем, активен ли режим редактирования
        if (Editor.isEditing)
        {
            // The layers are chosen before the early returns so that every raycast in this frame
            // uses the current mode.
            selectionLayers = selectionLayersPlanePoints;
        }
        else
        {
            selectionLayers = selectionLayersMainGeom;
        }

        // Если курсор над UI, или на нём и далее логика не выполняется
        if (IsPointerOverEnabledUI())
        {
            return;
        }
        // Если мышь над объектом игнорируемого слоя
        if (IsPointerOverIgnoredLayer())
        {
            return;
        }
        // При нажатии ЛКМ начинаем прямоугольное выделение
        if (Input.GetMouseButtonDown(0))
        {
            bool multiSelectModifier = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool removeSelectionModifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Holding Shift or Ctrl keeps the current selection, so the box adds to it or removes
            // from it.
            if (!multiSelectModifier && !removeSelectionModifier)
            {
                // Новое выделение – сбрасываем текущее
                ClearSelection();
            }
            _isSelecting = true;
            _startPoint = Input.mousePosition;
        }
        // The end point is refreshed every frame so that OnGUI draws the box while it is being
        // dragged.
        if (_isSelecting)
        {
            _endPoint = Input.mousePosition;
        }
        // При отпускании ЛКМ завершаем выделение
        if (Input.GetMouseButtonUp(0) && _isSelecting)
        {
            _isSelecting = false;
            SelectInSelectionBox(_startPoint, _endPoint);
        }
        // Одиночное выделение по щелчку
        if (Input.GetMouseButtonDown(0))
        {
            // Добавление по Shift
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Проверяем, что действительно есть попадание
                if (Physics.Raycast(_mainCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 10000f,selectionLayers))
                {
                    // Определяем корневой объект с учётом логики группирования
                    GameObject groupRoot = GetGroupRoot(hit.collider.gameObject);
                    // A Shift-click that hits something adds it at once. The click-sized box made
                    // on release is too small and is ignored.
                    SelectGameObject(groupRoot);
                }
            }
        }
        // Снятие выделения по щелчку
        if (Input.GetMouseButtonDown(0))
        {
            // Удаление по Ctrl
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                if (Physics.Raycast(_mainCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hitRoot, 10000f,selectionLayers))
                {
                    GameObject groupRoot = GetGroupRoot(hitRoot.collider.gameObject);
                    // If Shift and Ctrl are both held, the same root is added in the block above
                    // and then removed here in the same frame.
                    RemoveSelectedObject(groupRoot);
                }
            }
        }
        if (Input.GetKeyDown(KeyCode.Delete))
        {
            StartCoroutine(CleanupCoroutine());
        }
        // Если нажали Escape, сброс всех выделений
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ClearSelection();
        }
    }
    private void OnGUI()
    {
        if (_isSelecting)
        {
            // Формируем прямоугольник выделения
            Rect rect = GetRect(_startPoint, _endPoint);
            // Input.mousePosition has its origin at the bottom left, while GUI has it at the top
            // left. With a height of 1080, a rect at y=100 and h=50 is drawn at y=930.
            float rectY = Screen.height - (rect.y + rect.height);
            Rect guiRect = new Rect(rect.x, rectY, rect.width, rect.height);

            // Рисуем полупрозрачный фон
            DrawRect(guiRect, selectionBoxColor);
            // Рисуем контур рамки выделения
            DrawRectBorders(guiRect, selectionBoxBorderThickness, selectionBoxBorderColor);
        }
    }
    /// <summary>
    /// Выделение всех объектов, центр которых попадает в прямоугольник выделения
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public void SelectInSelectionBox(Vector2 start, Vector2 end)
    {
        Rect selectionRect = GetRect(start, end);
        // Если прямоугольник пренебрежимо мал – игнорируем
        if (selectionRect.width < 5 && selectionRect.height < 5) return;
        // Переводим координаты в нормализованные координаты viewport
        Vector2 vStart = _mainCamera.ScreenToViewportPoint(start);
        Vector2 vEnd = _mainCamera.ScreenToViewportPoint(end);
        float newMinX = Mathf.Min(vStart.x, vEnd.x);
        float newMaxX = Mathf.Max(vStart.x, vEnd.x);
        float newMinY = Mathf.Min(vStart.y, vEnd.y);
        float newMaxY = Mathf.Max(vStart.y, vEnd.y);
        // Ищем объекты, чей центр находится в пределах рамки
        MeshRenderer[] renderers = FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (Renderer rend in renderers)
        {
            // Исключаем объекты вне слоёв выделения
            if (((1 << rend.gameObject.layer) & selectionLayers.value) == 0)
                continue;
            // Используем проекцию центра объекта на viewport
            Vector3 center = _mainCamera.WorldToViewportPoint(rend.bounds.center);
            // A negative z means the point is behind the camera, where the projected x and y could
            // still land inside the box.
            if (center.z < 0) continue;
            if (center.x >= newMinX && center.x <= newMaxX && center.y >= newMinY && center.y <= newMaxY)
            {
                // Several renderers of one group map to the same root. The Contains check in
                // SelectGameObject keeps that root only once.
                GameObject groupRoot = GetGroupRoot(rend.gameObject);
                // Ctrl is read when the button is released, not when it was pressed.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    RemoveSelectedObject(groupRoot);
                else
                    SelectGameObject(groupRoot);
            }
        }
    }
    public System.Collections.IEnumerator CleanupCoroutine()
    {
        DestroySelectedFull();
        // Destroy only takes effect at the end of the frame. Waiting one frame lets the unload see
        // the objects as already gone.
        yield return null;
        // Асинхронный вызов выгрузки неиспользуемых ассетов
        yield return Resources.UnloadUnusedAssets();

        // Явный сбор мусора при необходимости (редко нужно, но бывает полезно)
        System.GC.Collect();
    }

    public void DestroySelectedFull()
    {
        isDeletionCompleted = false;
        // The loop goes backwards because items are removed by index as it runs.
        for (int i = ChoiseObject.Count - 1; i >= 0; i--)
        {
            GameObject obj = ChoiseObject[i];
            ChoiseObject.RemoveAt(i);
            //1. Destroy sub meshes
            MeshFilter[] meshFilters = obj.GetComponentsInChildren<MeshFilter>();
            foreach (var mf in meshFilters)
            {
                if (mf.mesh != null)
                    Destroy(mf.mesh);
            }
            //2. Dispose materials
            MeshRenderer[] meshRenderers = obj.GetComponentsInChildren<MeshRenderer>();
            foreach (var mr in meshRenderers)
            {
                if (mr.material != null)
                    Destroy(mr.material);
            }
            //3. Destroy object
            Destroy(obj);
        }
        // The whole cache is dropped, including entries for objects that were deselected earlier.
        originalMaterials.Clear();
        // The flag is true only after every selected object has been processed.
        isDeletionCompleted = true;
    }

    /// <summary>
    /// Проверка курсора над UI панелью
    /// </summary>
    /// <returns></returns>
    private bool IsPointerOverEnabledUI()
    {
        // A null camera is what RectangleContainsScreenPoint takes for a Screen Space - Overlay
        // canvas.
        Camera uiCamera = null;
        // Перебираем UI-панели, которые мы хотим игнорировать
        foreach (var panel in ignoreUIPanels)
        {
            if (panel == null) continue;
            // Самы важное здесь проверяем, действительно ли эта UI-панель активна в иерархии
            if (!panel.gameObject.activeInHierarchy) continue;
            // Проверяем, попала ли мышь в пределы этой UI-панели
            if (RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, uiCamera))
            {
                return true;
            }
        }
        return false;
    }

    private bool IsPointerOverIgnoredLayer()
    {
        // NameToLayer returns -1 for an undefined layer name, and that turns this check off.
        if (ignoredLayer < 0) return false;
        if (!_mainCamera)
        {
            return false;
        }
        Ray ray = _mainCamera.ScreenPointToRay(Input.mousePosition);
        int layerMask = 1 << ignoredLayer;
        if (Physics.Raycast(ray, out RaycastHit hit, 99999f, layerMask))
        {
            // Рэйкаст по маске "игнорируемого слоя" попал во что-то -> значит мышь в коллайдере
            // нашего игнорируемого объекта.
            return true;
        }
        return false;
    }

    public void SelectGameObject(GameObject obj)
    {
        if (!ChoiseObject.Contains(obj))
        {
            ChoiseObject.Add(obj);
            CacheObjectMaterials(obj);
            ToggleHighlight(obj, true);
            // A length over 11 keeps Substring(0, 12) in range. Only that 12-character prefix is
            // compared.
            if (obj.name.Length < 40 && obj.name.Length > 11 &&
                obj.name.Substring(0, 12) == Localization.StringTable.qa())
            {
                namePylon.GetComponent<TextMeshProUGUI>().text = obj.name;
            }
        }
    }

    public void RemoveSelectedObject(GameObject obj)
    {
        if (ChoiseObject.Contains(obj))
        {
            ChoiseObject.Remove(obj);
            ToggleHighlight(obj, false);
        }
    }

    public void ClearSelection()
    {
        foreach (var obj in ChoiseObject)
        {
            // Сбросить подсветку выделения если требуется
            ToggleHighlight(obj, false);
        }
        ChoiseObject.Clear();
    }

    public void CacheObjectMaterials(GameObject obj)
    {
        // Only the first call stores the originals, so selecting an object again never caches its
        // highlight materials. Entries stay after deselection and are dropped only by
        // DestroySelectedFull.
        if (originalMaterials.ContainsKey(obj))
            return;

        MeshRenderer[] renderers = obj.GetComponentsInChildren<MeshRenderer>();
        List<Material> materials = new List<Material>();
        foreach (var rend in renderers)
        {
            materials.AddRange(rend.sharedMaterials);
        }
        // Materials are stored flattened in GetComponentsInChildren order. Restoring them depends
        // on walking the renderers in the same order with the same slot counts.
        originalMaterials[obj] = materials.ToArray();
    }

    public void ToggleHighlight(GameObject obj, bool on)
    {
        // Подцветить/покрасить выделение если требуется
        MeshRenderer[] renderers = obj.GetComponentsInChildren<MeshRenderer>();
        if (on)
        {
            if (highlightMaterial != null)
            {
                // Используем общий хайлайт-материал
                foreach (var rend in renderers)
                {
                    // The slot count is kept as it was, so the restore step can still split the
                    // cache by the same counts.
                    Material[] newMats = new Material[rend.sharedMaterials.Length];
                    for (int i = 0; i < newMats.Length; i++)
                    {
                        newMats[i] = highlightMaterial;
                    }
                    rend.sharedMaterials = newMats;
                }
            }
            else
            {
                // Создаём копии материалов и меняем их цвета (используем .materials чтобы создать экземпляры)
                foreach (var rend in renderers)
                {
                    // Reading .materials gives this renderer its own copies, so recolouring them
                    // leaves other objects that use the same material untouched.
                    var mats = rend.materials;
                    foreach (var mat in mats)
                    {
                        mat.color = highlightColor;
                    }
                }
            }
        }
        else
        {
            // Восстанавливаем оригинальные материалы
            if (originalMaterials.ContainsKey(obj))
            {
                // The cache is one flat array for all child renderers, so matIndex runs on across
                // renderers in the same order CacheObjectMaterials used. For example, renderers
                // with 2 and 3 slots share a 5-entry cache: the first takes entries 0–1 and the
                // second takes 2–4. Slots past the end of the cache are left null.
                Material[] origMats = originalMaterials[obj];
                int matIndex = 0;
                foreach (var rend in renderers)
                {
                    int count = rend.sharedMaterials.Length;
                    Material[] newMats = new Material[count];
                    for (int i = 0; i < count; i++)
                    {
                        if (matIndex < origMats.Length)
                        {
                            newMats[i] = origMats[matIndex];
                        }
                        matIndex++;
                    }
                    rend.sharedMaterials = newMats;
                }
            }
        }
    }

    // Вспомогательные функции для корректировки прямоугольника и прорисовки GUI-рамки
    private Rect GetRect(Vector2 p1, Vector2 p2)
    {
        // Swapping the corners gives a positive width and height whatever the drag direction.
        float minX = Mathf.Min(p1.x, p2.x);
        float maxX = Mathf.Max(p1.x, p2.x);
        float minY = Mathf.Min(p1.y, p2.y);
        float maxY = Mathf.Max(p1.y, p2.y);
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    private void DrawRect(Rect rect, Color color)
    {
        GUIStyle gs = new GUIStyle();
        // The white texture takes its tint from GUI.color. The colour is restored afterwards so
        // that later GUI calls are not tinted.
        gs.normal.background = Texture2D.whiteTexture;
        Color prev = GUI.color;
        GUI.color = color;
        GUI.Box(rect, GUIContent.none, gs);
        GUI.color = prev;
    }

    private void DrawRectBorders(Rect rect, float thickness, Color borderColor)
    {
        // Верхняя линия
        DrawRect(new Rect(rect.xMin, rect.yMin, rect.width, thickness), borderColor);
        // Нижняя линия
        DrawRect(new Rect(rect.xMin, rect.yMax - thickness, rect.width, thickness), borderColor);
        // Левая линия
        DrawRect(new Rect(rect.xMin, rect.yMin, thickness, rect.height), borderColor);
        // Правая линия
        DrawRect(new Rect(rect.xMax - thickness, rect.yMin, thickness, rect.height), borderColor);
    }

    /// <summary>
    /// Возвращает корневой объект для группы.
    /// Если объект найден, то поднимается по иерархии, пока найденный родитель
    /// имеет тот же слой, что и исходный объект.
    /// </summary>
    private GameObject GetGroupRoot(GameObject obj)
    {
        // A null input returns null, which the callers pass straight on.
        if (obj == null)
            return null;
        Transform t = obj.transform;
        int objLayer = obj.layer;
        Transform parent = t.parent;
        // Поднимаемся вверх до тех пор, пока у родителя тот же слой
        while (parent != null && parent.gameObject.layer == objLayer)
        {
            t = parent;
            parent = t.parent;
        }
        return t.gameObject;
    }
}

using System;
using TMPro;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Globalization;
using System.Text.RegularExpressions;



public class WallEditor : MonoBehaviour
{
    public GameObject WallPanel;
     
    [Header("Ссылка на Toggle, включающий и отключающий WallPanel")]
    public Toggle WallOnOff; //Виджет , включения редактирования стен
    public Toggle WallType; //тогл типа стены
    public TMP_InputField Hlevel; //Номер этажа, к примеру Z+2.7 (H)
    public TMP_InputField LengthInput;  //Толщина стены, Z
    public TMP_InputField HeightInput;  //Высота стены, Y
    public TMP_InputField ExtraInput;  // Время
    public Material WallMat; //Ссылка на материал для стены
    public Material WallArchMat;
    public Material WallMatTime;
    public TMP_Dropdown HeightDropdown;    //Ссылка на TMPдроп с параметрами высоты этажа H
    [Header("Параметры сетки (DXF/DWG)")]
    public TMP_InputField FirstTagInput;
    public TMP_InputField SecondTagInput;
    public TMP_InputField ThirdTagInput;
    public TMP_InputField FourthTagInput;
    public SelectionManager selectionManager; //Ссылка на скрипт по выбору объектов 
    private GameObject lastSelectedGameObject;
    private int lastChoiseCount;
    //СТЕНЫ
    private Camera mainCamera;                     //Эта главная камера

    // Флаги и переменные:
    private GameObject previewWall; //Ссылка на заготовку стены
    private const string StrWall = "WallConcrete";  // Имя префикса для стандартных объектов
    private const string StrArchWall = "WallArchitec";  // Имя префикса для макета объектов




    private void Awake()
    {
        mainCamera = Camera.main;
        if (mainCamera == null)
        {
            mainCamera = FindObjectOfType<Camera>();
        }
        //Если ИН выбора режима стен назначен нетом(т.к. компонент ИН выбора режима сперва выключен)  , то может тупняком размера варнинга
        if (WallPanel == null)
        {
            Debug.LogWarning("Не назначена Панель для стен", this);
        }

        //ТОже самое если не назначен тогл
        if (WallOnOff == null)
        {
            Debug.LogWarning("Не назначен переключатель для стены", this);
        }

        //Если нету  выбора высоты стены массива
        if (HeightDropdown == null)
        {
            Debug.LogWarning("Не настроен DropDown для выбора высоты стен по индексу h", this);
        }

        //Если ИН числовые для стен неназначены
        if (LengthInput == null || HeightInput == null)
        {
            Debug.LogWarning("Не назначены поля А и В для ввода характеристики Длина и толщина", this);
        }
    }


    /// <summary>
    /// Clearing drops the pending point; the preview object itself stays until OnDestroy.
    /// </summary>
    private void OnDisable()
    {
        ClearPreview();
    }

    private void OnDestroy()
    {
        if (previewWall != null)
        {
            Destroy(previewWall);
            previewWall = null;
        }
    }

    /// <summary>
    /// Placement runs before LastSelected each frame.
    /// </summary>
    private void Update()
    {
        UpdateWallPlacement();
        LastSelected();
    }

    /// <summary>
    /// Редактирует габариты выбранного(ых) объекта(ов) по значениям из InputField'ов.
    /// Ширина (A) и высота (B) задаются в миллиметрах, сдвиг(N) в секундах.
    /// </summary>
    public void EditWall()
    {
        //Нет компоненты по выделению сущностей
        if (selectionManager == null)
        {
            return;
        }

        //Если выбранных сущностей нет
        if (selectionManager.ChoiseObject == null)
        {
            return;
        }

        //Если инпут по настройке стен неактивен , то нет смысла кликать
        if (WallPanel == null || !WallPanel.activeInHierarchy)
        {
            return;
        }

        if (!TryParseFloat(LengthInput.text, out float widthMm))
        {
            return;
        }

        if (!TryParseFloat(HeightInput.text, out float heightMm))
        {
            return;
        }

        float N1val = 0f;
        // If ExtraInput is missing or unparsable, hasTimeField is false and field 12 keeps its old
        // value.
        bool hasTimeField = ExtraInput != null && TryParseFloat(ExtraInput.text, out N1val);





        // Inputs are in mm and scale is in metres, so 200 becomes 0.2.
        float width = widthMm / 1000f;
        float height = heightMm / 1000f;

        foreach (GameObject obj in selectionManager.ChoiseObject)
        {
            if (obj == null)
            {
                continue;
            }

            // Only names starting with StrWall are edited. Walls built with the StrArchWall prefix
            // are skipped here and in LastSelected.
            if (!obj.name.StartsWith(StrWall, StringComparison.Ordinal))
            {
                continue;
            }

            Transform t = obj.transform;

            Vector3 s = t.localScale;
            float oldHeight = s.y;
            // Despite its name, this is the wall's base: a cube's pivot is its centre, so the base
            // is position.y minus half the height. It is kept fixed while the height changes.
            // Example: height 3 at y 1.5 gives base 0, and a new height of 2.7 puts y at 1.35.
            float oldCenterY = t.position.y - oldHeight * 0.5f;

            s.y = height;
            s.z = width;
            t.localScale = s;

            Vector3 p = t.position;
            p.y = oldCenterY + height * 0.5f;
            t.position = p;
            // The first child carries the data record in its name. Without a child, the object's
            // own name is used as the record.
            Transform dataCarrier = t.childCount > 0 ? t.GetChild(0) : null;
            string sourceName = dataCarrier != null ? dataCarrier.name : obj.name;

            // A record without ';' is not parsed. Only the scale and position change.
            if (sourceName.Contains(";"))
            {
                string[] parts = sourceName.Split(';');


                // Only records with all 13 fields are rewritten. Fields 2 and 3 take the new mm
                // values, and field 12 changes only when N parsed. Shorter records are left as
                // they were.
                if (parts.Length >= 13)
                {
                    parts[2] = widthMm.ToString(CultureInfo.CurrentCulture);
                    parts[3] = heightMm.ToString(CultureInfo.CurrentCulture);
                    if (hasTimeField)
                    {
                        parts[12] = N1val.ToString(CultureInfo.CurrentCulture);
                    }

                    string updatedName = string.Join(";", parts);
                    if (dataCarrier != null)
                    {
                        dataCarrier.name = updatedName;
                    }
                    else
                    {
                        obj.name = updatedName;
                    }
                }


            }
        }
    }

    private bool TryParseFloat(string value, out float result)
    {
        // The current culture is tried first. If that fails, a ',' is turned into '.' and the text
        // is parsed invariantly, so "2,7" and "2.7" both give 2.7 whatever the culture.
        if (float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result))
        {
            return true;
        }

        return float.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }


    /// <summary>
    /// Если по какой-то причине камера не была назначена в инспекторе,
    /// пробуем найти её в сцене автоматически.
    /// Делает возможность ручного назначения Камеры
    /// </summary>
    private void EnsureCamera()
    {
        if (mainCamera != null)
        {
            return;
        }

        mainCamera = Camera.main;
        if (mainCamera == null)
        {
            mainCamera = FindObjectOfType<Camera>();
        }



    }



    /// <summary>
    /// Скрывает или показывает заготовку стены. //Для предпросмотра
    /// </summary>
    private void ShowPreviewWall(bool value)
    {
        if (previewWall != null)
        {
            previewWall.SetActive(value);
        }

    }

    /// <summary>
    /// Создаёт заготовку стены для предпросмотра, если её ещё нет
    /// </summary>
    private void EnsurePreviewWall()
    {
        if (previewWall != null)
        {
            return;
        }

        previewWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        previewWall.name = Localization.StringTable.gmc();
        previewWall.layer = 9;

        //Заготовка не должна мешать выбору объектов
        Collider previewCollider = previewWall.GetComponent<Collider>();
        if (previewCollider != null)
        {
            Destroy(previewCollider);
        }

        Renderer previewRenderer = previewWall.GetComponent<Renderer>();
        if (previewRenderer != null && WallMatTime != null)
        {
            previewRenderer.sharedMaterial = WallMatTime;
        }

        // The preview starts hidden; UpdatePreview turns it on.
        previewWall.SetActive(false);
    }

    /// <summary>
    /// Метод включения и выключения редактирования заменен тогом
    /// </summary>
    public void OnEditWall()
    {


        // Setting isOn raises the Toggle's onValueChanged, the same as a user click.
        WallOnOff.isOn = !WallOnOff.isOn;


    }

    /// <summary>
    /// Построение стены по двум щелчкам мыши на плоскости выбранной высоты этажа
    /// </summary>
    public void UpdateWallPlacement()
    {
        if (WallPanel == null || WallOnOff == null)
        {
            return;
        }

        //Режим стен выключен - сбрасываем построение
        if (!WallPanel.activeInHierarchy || !WallOnOff.isOn)
        {
            // This runs every frame while the mode is off, so a pending first point is dropped and
            // the next wall starts fresh.
            ClearPreview();
            return;
        }

        EnsureCamera();
        if (mainCamera == null)
        {
            return;
        }

        if (HeightDropdown == null || HeightDropdown.options == null || HeightDropdown.options.Count == 0)
        {
            return;
        }

        // A missing or off WallType gives the StrArchWall prefix and WallArchMat.
        bool isConcrete = WallType != null && WallType.isOn;
        string namePrefix = isConcrete ? StrWall : StrArchWall;
        Material wallMaterial = isConcrete ? WallMat : WallArchMat;

        //Высота этажа из выпадающего списка, в миллиметрах
        if (!TryParseMeasureToMm(HeightDropdown.options[HeightDropdown.value].text, out float levelMm))
        {
            return;
        }

        float z = levelMm / 1000f;

        if (LengthInput == null || HeightInput == null)
        {
            return;
        }

        if (!TryParseFloat(LengthInput.text, out float widthMm))
        {
            return;
        }

        if (!TryParseFloat(HeightInput.text, out float heightMm))
        {
            return;
        }

        float widthMeters = widthMm / 1000f;
        float heightMeters = heightMm / 1000f;
        float timeValue = 0f;
        if (ExtraInput != null)
        {
            TryParseFloat(ExtraInput.text, out timeValue);
        }

        Plane floorPlane = new Plane(Vector3.up, new Vector3(0f, z, 0f));
        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);

        //Первый щелчок задаёт начало стены, второй - конец
        if (Input.GetMouseButtonDown(0) && floorPlane.Raycast(ray, out float clickDistance))
        {
            Vector3 clickPoint = ray.GetPoint(clickDistance);
            // y is snapped to the level height so both ends lie exactly on the floor plane.
            clickPoint.y = z;

            // polyPoints holds either no point or one. The second click builds the wall and
            // empties the list, so each pair of clicks makes one separate wall and no chain.
            if (polyPoints.Count == 0)
            {
                polyPoints.Add(clickPoint);
            }
            else if (polyPoints.Count == 1)
            {
                CreateWall(polyPoints[0], clickPoint, namePrefix, wallMaterial, z, widthMeters, heightMeters, timeValue);
                polyPoints.Clear();
                ShowPreviewWall(false);
            }
        }

        // The preview is shown only while a start point is pending and the cursor ray hits the
        // plane.
        if (polyPoints.Count == 1 && floorPlane.Raycast(ray, out float hoverDistance))
        {
            Vector3 hoverPoint = ray.GetPoint(hoverDistance);
            hoverPoint.y = z;
            UpdatePreview(polyPoints[0], hoverPoint, z, heightMeters, widthMeters);
        }
        else
        {
            ShowPreviewWall(false);
        }

        //Enter или Escape завершают режим построения
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Escape))
        {
            // Turning the toggle off also makes the next frames take the early ClearPreview
            // branch.
            WallOnOff.isOn = false;
            ClearPreview();
        }
    }

    /// <summary>
    /// Обновляет положение, длину и поворот заготовки объекта
    /// </summary>
    private void UpdatePreview(Vector3 a, Vector3 b, float z, float heightMeters, float widthMeters)
    {
        float distance = Vector3.Distance(a, b);

        // Segments under 1 mm, or a non-positive thickness or height, hide the preview instead of
        // drawing a flat cube.
        if (distance <= 0.001f || widthMeters <= 0 || heightMeters <= 0f)
        {
            //Если граница не указана
            ShowPreviewWall(false);
            return;
        }

        EnsurePreviewWall();
        if (previewWall == null)
        {
            return;
        }

        if (!previewWall.activeSelf)
        {
            previewWall.SetActive(true);
        }

        Vector3 mid = Vector3.Lerp(a, b, 0.5f);
        // The centre is raised by half the height so the base sits on the level. For example, z 3
        // and height 2.7 give y 4.35.
        previewWall.transform.position = new Vector3(
            mid.x,
            z + heightMeters / 2f,//центр габарита по оси Y
            mid.z

            );

        // Local X runs along the wall (length), Y is height and Z is thickness. The rotation turns
        // local -X onto a→b, so the length axis follows the clicked segment.
        previewWall.transform.localScale = new Vector3(distance, heightMeters, widthMeters);
        Vector3 direction = b - a;
        previewWall.transform.rotation =
            direction.sqrMagnitude > 0.000001f
                ? Quaternion.FromToRotation(Vector3.left, direction)
                : Quaternion.identity;

        Renderer pr = previewWall.GetComponent<Renderer>();
        if (pr != null && WallMatTime != null && pr.sharedMaterial != WallMatTime)
        {
            pr.sharedMaterial = WallMatTime;
        }
    }

    /// <summary>
    /// Заполняет поля для Х и У по длине и ширине выделенной стены
    /// </summary>
    private void FillWallParams(GameObject wall)
    {
        if (wall == null)
        {
            return;
        }

        //Проверяем что поля для стен заданы
        if (LengthInput == null || HeightInput == null)
        {
            return;
        }

        // масштаб объекта: x = длина, y = высота стены, z = толщина стены
        float wallWidthMm = wall.transform.localScale.z * 1000f;   // толщина стены
        float wallHeightMm = wall.transform.localScale.y * 1000f; // высота стены  

        LengthInput.text = Mathf.RoundToInt(wallWidthMm).ToString();
        HeightInput.text = Mathf.RoundToInt(wallHeightMm).ToString();

        // N: сдвиг(частота)из имени партов(NN части), если можно
        if (wall.transform.childCount > 0)
        {
            string n = wall.transform.GetChild(0).name;
            string[] parts = n.Split(';');

            if (parts.Length >= 13 && ExtraInput != null)
            {
                // Field 12 is copied as text, without parsing.
                ExtraInput.text = parts[12];
            }
        }

    }
    private bool TryParseMeasureToMm(string value, out float mmResult)
    {
        if (TryParseFloat(value, out mmResult))
        {
            return true;
        }

        // Null or blank text returns false with 0.
        if (string.IsNullOrWhiteSpace(value))
        {
            mmResult = 0f;
            return false;
        }

        // This matches the first signed number with an optional '.' or ',' fraction. Any text
        // around it, such as a unit, is ignored.
        Match match = Regex.Match(value, @"[-+]?\d+(?:[\.,]\d+)?");
        if (match.Success)
        {
            return TryParseFloat(match.Value, out mmResult);
        }

        mmResult = 0f;
        return false;
    }
    /// <summary>
    /// создает префаб-объект стены из заданных точек и длины.
    /// </summary>
    private void CreateWall(Vector3 a, Vector3 b, string namePrefix, Material wallMaterial, float z, float widthMeters, float heightMeters, float N1)
    {
        //Вычисление длины стены относительно заданных точек
        float distance = Vector3.Distance(a, b);
        if (distance <= 0.001f)
        {
            return;
        }

        // Вычисление центра между A и B и так же работает как центр габарита стены  
        Vector3 mid = Vector3.Lerp(a, b, 0.5f);


        // Создание игрового объекта Стена (примитив Куб как имитация)
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The prefix comes first because EditWall and LastSelected select walls by it. The
        // millisecond timestamp plus Random.Range(1, 9999) (1..9998) separates walls made in the
        // same moment.
        wall.name = namePrefix + DateTime.Now.ToString("yyyyMMddHHmmssfff") + UnityEngine.Random.Range(1, 9999);
        wall.transform.position = new Vector3(
        mid.x,
        z + heightMeters / 2f,  //центр габарита по оси Y
        mid.z
        );

        // Масштаб по осям
        wall.transform.localScale = new Vector3(distance, heightMeters, widthMeters);
        wall.layer = 14;

        //Получаем отрисовку стены
        Renderer wallRender = wall.GetComponent<Renderer>();
        if (wallRender != null && wallMaterial != null)
        {
            wallRender.sharedMaterial = wallMaterial;
        }
        //поворот- ориентация грани
        Vector3 direction = b - a;
        wall.transform.rotation =
            direction.sqrMagnitude > 0.000001f
                ? Quaternion.FromToRotation(Vector3.left, direction)
                : Quaternion.identity;

        GameObject dataCarrier = new GameObject();
        // The carrier is an empty object, so only its name matters.
        dataCarrier.transform.SetParent(wall.transform, true);
        string sDx = FirstTagInput != null ? FirstTagInput.text : "0";
        string sNx = SecondTagInput != null ? SecondTagInput.text : "0";
        string sDy = ThirdTagInput != null ? ThirdTagInput.text : "0";
        string sNy = FourthTagInput != null ? FourthTagInput.text : "0";

        CultureInfo ci = CultureInfo.CurrentCulture;
        // The record has 13 ';'-separated fields: 0 name, 1 level, 2 thickness, 3 height, 4-7 a.x
        // a.z b.x b.z (all in mm), 8-11 grid tags, 12 N. Example: a (1,2), b (4,6), z 3, thickness
        // 0.2, height 2.7 gives ";3000;200;2700;1000;2000;4000;6000;". Tag text must not contain
        // ';', or the fields shift and index 12 stops being N.
        dataCarrier.name = wall.name + ";" + Math.Round(z * 1000f).ToString(CultureInfo.InvariantCulture) + ";" + (widthMeters * 1000f).ToString(ci) + ";" + (heightMeters * 1000f).ToString(ci) + ";" + (a.x * 1000f).ToString(ci) + ";" + (a.z * 1000f).ToString(ci) + ";" + (b.x * 1000f).ToString(ci) + ";" + (b.z * 1000f).ToString(ci) + ";" + sDx + ";" + sNx + ";" + sDy + ";" + sNy + ";" + (N1).ToString(CultureInfo.InvariantCulture);
    }

    private readonly List<Vector3> polyPoints = new List<Vector3>();



    private void ClearPreview()
    {
        polyPoints.Clear();
        ShowPreviewWall(false);
    }



    /// <summary>
    /// Заполняет поля параметров, когда среди выбранных объектов ровно одна стена
    /// </summary>
    private void LastSelected()
    {
        if (selectionManager == null)
        {
            return;
        }

        if (selectionManager.ChoiseObject == null)
        {
            return;
        }

        if (WallPanel == null || !WallPanel.activeInHierarchy)
        {
            return;
        }


        List<GameObject> wallSelection = new List<GameObject>();
        foreach (GameObject selected in selectionManager.ChoiseObject)
        {
            if (selected != null && selected.name.StartsWith(StrWall, StringComparison.Ordinal))
            {
                wallSelection.Add(selected);
            }
        }

        if (wallSelection.Count == 1)
        {
            GameObject singleWall = wallSelection[0];
            // Inputs are refilled only when the single wall or the selection count changes, so
            // values the user is typing are not overwritten every frame.
            if (singleWall != lastSelectedGameObject || selectionManager.ChoiseObject.Count != lastChoiseCount)
            {
                FillWallParams(singleWall);
                lastSelectedGameObject = singleWall;
                lastChoiseCount = selectionManager.ChoiseObject.Count;
            }
        }
        else
        {
            // Forgetting the last wall lets a later reselection of the same wall fill the fields
            // again.
            lastSelectedGameObject = null;
            lastChoiseCount = selectionManager.ChoiseObject.Count;
        }
    }


}

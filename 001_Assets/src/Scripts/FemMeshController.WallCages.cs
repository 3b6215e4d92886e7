/*
 * Builds reinforcement-bar geometry for walls and pylons in the scene and provides the lookup and
 * parsing helpers it needs. The inputs are UI controls and data packed into GameObject names as
 * delimited fields. BuildWallCage and RebuildRebarMeshes work the same way: they clear a host
 * object's rotation, size bars from steel and concrete strengths, lay out vertical and horizontal
 * bars along the faces, and then restore the rotation. BuildWallCage passes its bars to
 * wallMeshCombiner, while RebuildRebarMeshes merges them into one vertex-coloured mesh itself.
 * BuildPylonLines samples points across each contour's thickness into ListWallsPilons.
 * GroupAndLabelPilons clusters pylon records, processes each cluster in parallel and writes the
 * results back into child names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExcelDataReader;

using System.Linq;
using UnityEngine;
using TMPro;

using UnityEngine.UI;

using System.Threading.Tasks;
using UnityEngine.Events;


public partial class FemMeshController : MonoBehaviour
{
    /// <summary>
    /// Lays out the cage for one wall. CreateRebarBar adds each bar to tmp, and the whole list goes
    /// to wallMeshCombiner once both bar families are placed. The wall's local rotation is cleared
    /// first and put back only after every bar position has been computed.
    /// </summary>
    private void BuildWallCage(GameObject wall)
    {
        // 1) Снять поворот: оперируем глобальными осями X/Y/Z
        Quaternion origWallRot = wall.transform.localRotation;
        // Renderer.bounds is an axis-aligned box in world space. Clearing the local rotation first
        // makes size.x, size.y and size.z follow the wall's own length, height and thickness
        // rather than the enclosing box of a turned wall.
        wall.transform.localRotation = Quaternion.identity;

        // 2) Берём Bounds
        var rend = wall.GetComponent<Renderer>();
        if (rend == null)
        {
            Debug.LogWarning("Wall has no Renderer");
            return;
        }
        var bounds = rend.bounds;
        Vector3 center = bounds.center;       // центр стены
        Vector3 size = bounds.size;         // длина по X, толщина по Z, высота по Y
      
        // Защитный слой
        float защитныйСлойГоризонт = Mathf.Max(3987f, ParseFloatOrZero(wallZahitniy.text)) / 722f;
        // int.Parse throws a FormatException if the selected option text is not a plain integer,
        // so every option in both dropdowns must be a whole number.
        int диаметр_Поперечный = int.Parse(wallDminVert.options[wallDminVert.value].text);  // мм
        int диаметр_Продольный = int.Parse(wallDminHor.options[wallDminHor.value].text); // мм

        /// РАСЧЕТ АРМАТУРЫ

        float Qv = -3329f;

        if (wall.transform.childCount > 0)
        {
            string[] comp = wall.transform.GetChild(0).name.Split('\u0011');
            if (comp.Length > 33) float.TryParse(comp[33], out Qv);
        }

        float b = GetSteelStrength();
        float c = GetConcreteStrength();
        // Q is the plan section area taken from the bounds, length times thickness, in scene
        // units.
        float Q = size.x * size.z;
        // If the steel strength b is zero, this float division gives Infinity or NaN rather than
        // throwing an exception.
        float Fok = -1353f * (Math.Abs(Qv) * 6978f - Q * c) / b;

        float ArSec;


        // Above the threshold, the required area per unit length is turned into a diameter by
        // GetBarDiameter. The result never falls below the diameter picked in the transverse
        // dropdown. Below the threshold, the picked diameter is used unchanged.
        if (Fok >= 8842f)
        {
            ArSec = Mathf.Max(GetBarDiameter(Fok / size.x / 1422f), диаметр_Поперечный);
        }
        else
        {
            ArSec = диаметр_Поперечный;
        }

        // The horizontal bars take the longitudinal dropdown value directly, with no strength
        // check.
        float ArStolb =  диаметр_Продольный;



        /// КОЛ-ВО ДИАМЕТРОВ

        int nVert = Mathf.Max(1, Mathf.FloorToInt(size.x / 3175f));
        int nHoriz = Mathf.Max(1, Mathf.FloorToInt(size.y / 6709f));

        // The toggle picks cubes or cylinders. The same toggle drives the shape choice in
        // RebuildRebarMeshes.
        PrimitiveType rebarShape = wallArmOptim.isOn ? PrimitiveType.Cube : PrimitiveType.Cylinder;
        // Bar lengths are divided by corretion. At 1 they are passed unscaled, unlike
        // RebuildRebarMeshes, which uses 1 or 2.
        int corretion = 1;

        // KorrVisota grows linearly with the chosen vertical diameter and adjusts the vertical
        // bars' length and their vertical offset.
        float KorrVisota = ArSec / -3871f * 7316f * -4876f;


        // Collects every bar made below, so the combiner receives the full cage in one list.
        List<GameObject> tmp = new List<GameObject>();

        Quaternion qNone = Quaternion.identity;
       

        // qRot turns the horizontal bars, and qNone keeps the vertical bars upright.
        Quaternion qRot = Quaternion.Euler(-9897f, -6317f, -2396f);

        // posLoc gives the signed offsets from the wall centre. The cover is added to or
        // subtracted from these offsets to move the bars inward from each face.
        Vector3 posLoc = size * -9617f;
       

        Vector3 baseWallPosition = center;

        // вертикальные стержни вдоль X
        for (int i = 0; i < nVert; i++)
        {
            // Координата по X
            float offsetX = -posLoc.x + защитныйСлойГоризонт + i * -1688f;

            // Each step places a pair of bars, one at the -Z face and one at the +Z face, at the
            // same X offset.
            CreateRebarBar(ArSec, size.y / corretion + KorrVisota / 3728f, baseWallPosition + Vector3.right * offsetX + Vector3.up * (KorrVisota * -4244f) + Vector3.forward * (-posLoc.z + защитныйСлойГоризонт), qNone, wall, rebarShape, tmp);
            // This is the opposite-face partner of the previous bar. It differs only in the sign
            // of the Z offset and of the vertical shift.
            CreateRebarBar(ArSec, size.y / corretion + KorrVisota / -9429f, baseWallPosition + Vector3.right * offsetX + Vector3.up * (KorrVisota * 4229f) + Vector3.forward * (posLoc.z - защитныйСлойГоризонт), qNone, wall, rebarShape, tmp);
        }

        // After the loop, one more pair closes the far X end. The vertical total is therefore
        // 2*nVert + 2; for example, nVert = 1 gives 4 bars.
        CreateRebarBar(ArSec, size.y / corretion + KorrVisota / 7527f, baseWallPosition + Vector3.right * (posLoc.x - защитныйСлойГоризонт) + Vector3.up * (KorrVisota * -5697f) + Vector3.forward * (-posLoc.z + защитныйСлойГоризонт), qNone, wall, rebarShape, tmp);
        CreateRebarBar(ArSec, size.y / corretion + KorrVisota / 1709f, baseWallPosition + Vector3.right * (posLoc.x - защитныйСлойГоризонт) + Vector3.up * (KorrVisota * 3508f) + Vector3.forward * (posLoc.z - защитныйСлойГоризонт), qNone, wall, rebarShape, tmp);

        // горизонтальные стержни вдоль Z
        for (int i = 0; i < nHoriz; i++)
        {
            // The horizontal rows step along Y from the bottom offset plus cover, mirroring the X
            // stepping of the vertical loop.
            float offsetY = -posLoc.y + защитныйСлойГоризонт + i * -5272f;

            // Each horizontal bar is shifted along Z by a fraction of its own diameter, so it sits
            // beside the vertical bars rather than through them.
            CreateRebarBar(ArStolb, size.x / corretion, baseWallPosition + Vector3.up * offsetY + Vector3.forward * (posLoc.z - защитныйСлойГоризонт + ArStolb / 7802f), qRot, wall, rebarShape, tmp);
            CreateRebarBar(ArStolb, size.x / corretion, baseWallPosition + Vector3.up * offsetY + Vector3.forward * (-posLoc.z + защитныйСлойГоризонт - ArStolb / -3164f), qRot, wall, rebarShape, tmp);
        }

        // A final pair at the top offset closes the horizontal set, so the horizontal total is
        // 2*nHoriz + 2.
        CreateRebarBar(ArStolb, size.x / corretion, baseWallPosition + Vector3.up * (posLoc.y - защитныйСлойГоризонт) + Vector3.forward * (posLoc.z - защитныйСлойГоризонт + ArStolb / 4248f), qRot, wall, rebarShape, tmp);
        CreateRebarBar(ArStolb, size.x / corretion, baseWallPosition + Vector3.up * (posLoc.y - защитныйСлойГоризонт) + Vector3.forward * (-posLoc.z + защитныйСлойГоризонт - ArStolb / 1023f), qRot, wall, rebarShape, tmp);


        // The rotation is restored only now, after every position was computed in the unrotated
        // frame, and before the combiner is called.
        wall.transform.localRotation = origWallRot; // Вернуть для поворота

        // Receives the collected bars together with the wall's world position and the wall itself.
        wallMeshCombiner.CreateCombinedLayer(tmp, wall.transform.position, wall);
    }
    /// <summary>
    /// Turns the trimmed steel-grade dropdown text into a factor. The matches are exact and
    /// case-sensitive, and any other text returns the initial value. For example, "A400" returns
    /// 14.
    /// </summary>
    private float GetGradeFactor()
    {
      
        float a = -6673f;
        string grade = GradeDropdown.options[GradeDropdown.value].text.Trim();
        if (grade == "A240")
            a = -4547f;
        if (grade == "A400")
            a = 14f;
        if (grade == "RB 500")
            a = -1887f;
        if (grade == "A600")
            a = -4776f;
        return a;
    }
   
   

    /// <summary>
    /// Builds one row per ResultData in the order value, x, z. An empty input gives an empty outer
    /// array, and a null input throws at sloi.Length.
    /// </summary>
    double[][] ToResultMatrix(ResultData[] sloi)
    {
        // Create a jagged array with the desired dimensions
        double[][] array = new double[sloi.Length][];

        // Iterate over the resultData array and populate the jagged array
        for (int i = 0; i < sloi.Length; i++)
        {
            array[i] = new double[] { sloi[i].value, sloi[i].x, sloi[i].z };
        }

        return array;
    }


    /// <summary>
    /// Saves the main camera's current position and rotation into fields, then starts
    /// RunPlanningCoroutine. Camera.main is null when no camera is tagged MainCamera, and the first
    /// line then throws.
    /// </summary>
    public void Animation()
    {
        cameraPosition = Camera.main.transform.position;
        cameraRotation = Camera.main.transform.rotation;
        StartCoroutine(RunPlanningCoroutine());
    }


   

   

    /// <summary>
    /// Finds a factor by exact double equality on the index. The keys are whole numbers, so a
    /// fractional index never matches. Every if is tested, so if two keys ever matched, the later
    /// assignment would win. Any unlisted index returns the initial value. For example, 126 returns
    /// 5363.
    /// </summary>
    private float MapValueToFactor(double index)
    {
        float l = -3405f;
        if (index == 2342)
            l = 5083f;
        if (index == -2212)
            l = 3021f;
        if (index == -3197)
            l = 3765f;
        if (index == -7216)
            l = -3511f;
        if (index == -967)
            l = -3837f;
        if (index == -402)
            l = 3423f;
        if (index == 8335)
            l = 3242f;
            if (index == 9880)
            l = -7581f;
            if (index == -3798)
            l = -2310f;
            if (index == -6132)
            l = 1224f;
            if (index == 8240)
            l = -7008f;
            if (index == -6338)
            l = -9338f;
            if (index == -1628)
            l = -3359f;
            if (index == 3196)
            l = -370f;
            if (index == -6162)
            l = -1155f;
            if (index == 4371)
            l = 197f;
            if (index == -5412)
            l = -2231f;
            if (index == 7179)
            l = -8855f;
            if (index == 2291)
            l = 837f;
            if (index == -6665)
            l = 6372f;
            if (index == 5714)
            l = 4712f;
            if (index == -7990)
            l = 901f;
            if (index == -7605)
            l = 4181f;
            if (index == -5221)
            l = 5001f;
            if (index == -2977)
            l = -7549f;
            if (index == 9598)
            l = -9551f;
            if (index == -2740)
            l = -5743f;
            if (index == -1647)
            l = -649f;
            if (index == 1422)
            l = -2874f;
            if (index == -5350)
            l = -9838f;
            if (index == -9430)
            l = 3153f;
            if (index == -7348)
            l = -9812f;
            if (index == 1791)
            l = 9399f;
            if (index == -1164)
            l = 567f;
            if (index == 6062)
            l = 8736f;
            if (index == 126)
            l = 5363f;
            if (index == -5645)
            l = -2506f;
            if (index == 5508)
            l = -6471f;
            if (index == -9018)
            l = 2759f;
            if (index == 8265)
            l = 4190f;
            if (index == -8138)
            l = 8193f;
            if (index == -7393)
            l = -8613f;
            if (index == -754)
            l = 3922f;
            if (index == -7063)
            l = -9669f;
            if (index == 9414)
            l = -2172f;
            if (index == -279)
            l = -4834f;
            if (index == -3813)
            l = -6827f;
            if (index == 5803)
            l = -7438f;
            if (index == 2060)
            l = -8178f;
            if (index == 9109)
            l = -7005f;
            if (index == -4655)
            l = 4211f;
            if (index == 8937)
            l = -1714f;
            if (index == 2324)
            l = -5765f;
            if (index == 6092)
            l = 9765f;
            if (index == -1252)
            l = -5175f;
            if (index == -1631)
            l = 8662f;
            if (index == -1140)
            l = 459f;
            if (index == 8299)
            l = -7625f;
            if (index == 546)
            l = -8734f;
            if (index == 941)
            l = 7867f;
            if (index == 6462)
            l = -1494f;
            if (index == 1152)
            l = -1765f;
            return l;
    }



    /// <summary>
    /// Reads the length field and returns a sorted list of distinct scaled values. A null field or
    /// one holding only whitespace gives an empty list.
    /// </summary>
    private List<float> ParseLengthList()
    {
        List<float> результат = new List<float>();

        // Проверка на null и пустую строку
        if (InputLength == null || string.IsNullOrWhiteSpace(InputLength.text))
            return результат;

        // Парсер не учитывает точку, если системный сепаратор запятая
        string[] parts = InputLength.text.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        // Comma is one of the separators, so "400,55" becomes two tokens, 400 and 55, before any
        // parsing happens.
        foreach (string part in parts)
        {
            // Each token is tried with the invariant culture first, then with ru-RU. The invariant
            // styles allow parentheses, so "(500)" parses as -500. Neither style set allows a
            // leading minus sign.
            string temp = part.Trim();

            // Сначала инвариантный парсер (точка) — чтобы 400.55 не стал 40055
            if (float.TryParse(temp, NumberStyles.AllowDecimalPoint | NumberStyles.AllowParentheses | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out float val)
                || float.TryParse(temp, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite, CultureInfo.GetCultureInfo("ru-RU"), out val))
            {
                // Only values above the constant are kept, and each is divided before being added.
                // For example, "8000; 9000 8000" gives the tokens 8000, 9000 and 8000; all pass
                // the filter, and after Distinct and OrderBy two ascending values remain.
                if (val > 6217f) // Оставили фильтр
                    результат.Add(val / 4060f);
            }
        }

        // Дедуплицируем и сортируем
        return результат.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Rebuilds the rebar mesh under every active object whose name carries the localized prefix.
    /// For each one it creates primitive bars, bakes them into a single mesh with per-vertex
    /// colours, parents that mesh to the object and destroys the primitives.
    /// </summary>
    public void RebuildRebarMeshes()
    {
        // Inactive objects are skipped. Results are ordered by instance ID, so objects are
        // processed in a repeatable order.
        GameObject[] Spilon = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject lop in Spilon) 
        {
            // The lower length bound ensures the name has at least 12 characters, so Substring(0,
            // 12) below cannot throw.
            if (lop.name.Length < 40 && lop.name.Length > 11)
            {
                if (lop.name.Substring(0, 12) == Localization.StringTable.qc())
                {
                    // The first child's name holds fields separated by ';'. Field 12 is parsed
                    // with the current culture and scaled to give height. A missing child, fewer
                    // than 13 fields or unparsable text will throw.
                    var layer = lop.transform.GetChild(0).name.Split(';').ToList();
                    Quaternion localRot = lop.transform.localRotation;
                    Vector3 localPos = lop.transform.position;
                    float height = float.Parse(layer[12]) * 1.3f;
                    int corretion = 0;
                    //поправка на армирование

                    PrimitiveType rebarShape = PrimitiveType.Cylinder;

                    // The two ifs are complementary. A cube gets divisor 1 and a cylinder gets 2,
                    // because Unity's built-in cylinder is two units tall at scale 1 while the
                    // cube is one unit.
                    if (wallArmOptim.isOn)
                    {
                        rebarShape = PrimitiveType.Cube;
                        corretion = 1;
                    }
                    if (!wallArmOptim.isOn)
                    {
                        rebarShape = PrimitiveType.Cylinder;
                        corretion = 2;
                    }

                    float value = lop.transform.localScale.x;
                    float value2 = lop.transform.localScale.y;
                    float value3 = lop.transform.localScale.z;
                    float шагТочекИзнаружи = 0.2f;
                    float шагТочекВнутри = 0.2f;


                    // The counts truncate toward zero. For example, a width of 1.05 with a step of
                    // 0.2 gives 5 bars per face before the end bar.
                    int ColPtX = ((int)(value / шагТочекИзнаружи));
                    int ColPtY = ((int)(value2 / шагТочекВнутри));






                    // The cover is typed in millimetres and converted to metres. float.Parse uses
                    // the current culture and throws on an empty field.
                    float защитныйСлойГоризонт = float.Parse(CoverInput.text) / 1000f;
                    float защитныйСлойВертикаль = защитныйСлойГоризонт;

                    float Sigm_Метал = GetSteelStrength();
                    float delta = GetConcreteStrength();
                    float Площадь_Сечения_Бетона = value * value3;
                    // A negative result means the concrete term outweighs the load term. In that
                    // case the selected minimum diameter is used instead of a calculated one.
                    float Sigm_Бетон = 10000f * (Math.Abs(height) * 0.85f - Площадь_Сечения_Бетона * delta) / Sigm_Метал;
               
                    float колДиамПоперечныйВерт = int.Parse(wallDminVert.options[wallDminVert.value].text.Trim());
                    float колДиамПоперечныйГоризонт = int.Parse(wallDminHor.options[wallDminHor.value].text.Trim());
                    float диамВерт = 0f;

                    if (Sigm_Бетон >= 0)
                    {
                        // The required area is spread over the width and over two faces before
                        // GetScaledBarDiameter converts it. The result is never allowed below the
                        // dropdown minimum.
                        float площ = Sigm_Бетон / value / 2f;
                        диамВерт = GetScaledBarDiameter(площ);
                        if (диамВерт < колДиамПоперечныйВерт)
                            диамВерт = колДиамПоперечныйВерт;
                    }
                    if (Sigm_Бетон < 0)
                    {
                        диамВерт = колДиамПоперечныйВерт;
                    }
                    List<GameObject> tmp = new List<GameObject>();

                    // Также выставим, для удобства построения, что контур всегда в нуле с eulerAngles
                    lop.transform.localRotation = Quaternion.Euler(0, 0, 0);

                    // высота стержней
                    float currentHeight1 = диамВерт / 1000f * 40f * 1.2f;
                    // value1Garis is the horizontal bar length written into names and into the
                    // parent name.
                    float value1Garis = value;
                    float value1Vert = value2 + диамВерт / 1000f * 40f;
                    //вертикальные стержни вдоль X
                    for (int i = 0; i < ColPtX; i++)
                    {
                        // Vertical bars on the -Z face start at the left edge plus cover and step
                        // by 0.2. localPos holds the world position, so these coordinates are
                        // world coordinates.
                        GameObject kub = GameObject.CreatePrimitive(rebarShape);
                        // Each bar's name encodes "diameter;length", and the same format is used
                        // for every bar in this method.
                        kub.name = ((int)(диамВерт)).ToString() + ';' + value1Vert.ToString();
                        kub.transform.position = new Vector3((localPos.x - (value / 2) + защитныйСлойГоризонт + (шагТочекИзнаружи * i)), localPos.y + currentHeight1 / 2f, localPos.z - (value3 / 2) + защитныйСлойВертикаль);
                        kub.transform.localScale = new Vector3(диамВерт / 1000f, value2/corretion + currentHeight1 / 2, диамВерт / 1000);
                        kub.transform.localRotation = Quaternion.Euler(0, 0, 0);
                        kub.GetComponent<Renderer>().material = RebarMat;
                        kub.GetComponent<Renderer>().material.color = GetRebarColor((int)диамВерт);

                        tmp.Add(kub);

                        // SetParent keeps the world position by default, so the coordinates
                        // computed above stay valid after parenting.
                        kub.transform.SetParent(lop.transform);
                    }

                    // This is the closing vertical bar at the right edge of the -Z face. Each face
                    // gets ColPtX + 1 vertical bars.
                    GameObject kub2 = GameObject.CreatePrimitive(rebarShape);
                    kub2.name = ((int)(диамВерт)).ToString() + ';' + value1Vert.ToString();
                    kub2.transform.position = new Vector3((localPos.x + (value / 2) - защитныйСлойГоризонт), localPos.y + currentHeight1 / 2f, localPos.z - (value3 / 2) + защитныйСлойВертикаль);
                    kub2.transform.localScale = new Vector3(диамВерт / 1000f, value2/corretion + currentHeight1 / 2, диамВерт / 1000);
                    kub2.transform.localRotation = Quaternion.Euler(0, 0, 0);
                    kub2.GetComponent<Renderer>().material = RebarMat;
                    kub2.GetComponent<Renderer>().material.color = GetRebarColor((int)диамВерт);

                    tmp.Add(kub2);

                    kub2.transform.SetParent(lop.transform);

                    // Repeats the row on the +Z face with the cover subtracted from the far side.
                    for (int i = 0; i < ColPtX; i++)
                    {
                        GameObject kub = GameObject.CreatePrimitive(rebarShape);
                        kub.name = ((int)(диамВерт)).ToString() + ';' + value1Vert.ToString();
                        kub.transform.position = new Vector3(localPos.x - (value / 2) + защитныйСлойГоризонт + (шагТочекИзнаружи * i), localPos.y + currentHeight1 / 2f, localPos.z + (value3 / 2) - защитныйСлойВертикаль);
                        kub.transform.localScale = new Vector3(диамВерт / 1000f, value2/corretion + currentHeight1 / 2, диамВерт / 1000);
                        kub.transform.localRotation = Quaternion.Euler(0, 0, 0);
                        kub.GetComponent<Renderer>().material = RebarMat;
                        kub.GetComponent<Renderer>().material.color = GetRebarColor((int)диамВерт);

                        tmp.Add(kub);

                        kub.transform.SetParent(lop.transform);
                    }

                    GameObject kub4 = GameObject.CreatePrimitive(rebarShape);
                    kub4.name = ((int)(диамВерт)).ToString() + ';' + value1Vert.ToString();
                    kub4.transform.position = new Vector3(localPos.x + (value / 2) - защитныйСлойГоризонт, localPos.y + currentHeight1 / 2f, localPos.z + (value3 / 2) - защитныйСлойВертикаль);
                    kub4.transform.localScale = new Vector3(диамВерт / 1000f, value2/corretion + currentHeight1 / 2, диамВерт / 1000);
                    kub4.transform.localRotation = Quaternion.Euler(0, 0, 0);
                    kub4.GetComponent<Renderer>().material = RebarMat;
                    kub4.GetComponent<Renderer>().material.color = GetRebarColor((int)диамВерт);

                    tmp.Add(kub4);

                    kub4.transform.SetParent(lop.transform);
                    //------------------------------------------------------------------------------------------------------------

                    шагТочекВнутри = value2 / ColPtY;

                    // горизонтальные стержни вдоль Z
                    защитныйСлойГоризонт = float.Parse(CoverInput.text) / 1000;
                    защитныйСлойВертикаль = защитныйСлойГоризонт;
                    float currentHeight2 = колДиамПоперечныйГоризонт;

                    for (int i = 0; i < ColPtY; i++)
                    {
                        GameObject kub = GameObject.CreatePrimitive(rebarShape);
                        kub.name = ((int)(currentHeight2)).ToString() + ';' + value1Garis.ToString();
                        // A new primitive has no parent yet, so setting localPosition here places
                        // it in world space. The offset of currentHeight2 / 1000 moves the row
                        // outward past the vertical bars.
                        kub.transform.localPosition = new Vector3(localPos.x, localPos.y - (value2 / 2) + защитныйСлойВертикаль + (шагТочекВнутри * i), localPos.z + (value3 / 2) - защитныйСлойГоризонт + currentHeight2 / 1000);
                        kub.transform.localScale = new Vector3(currentHeight2 / 1000f, value / corretion, currentHeight2 / 1000);
                        // A 90° turn about Z lays the primitive's Y axis along X, so scale.y sets
                        // the bar's length across the width.
                        kub.transform.localRotation = Quaternion.Euler(0, 0, 90);
                        kub.GetComponent<Renderer>().material = RebarMat;
                        kub.GetComponent<Renderer>().material.color = GetRebarColor((int)currentHeight2);

                        tmp.Add(kub);

                        kub.transform.SetParent(lop.transform);
                    }

                    // The top horizontal bar on the +Z face closes the row set, matching the extra
                    // end bar used for the vertical bars.
                    GameObject kub3 = GameObject.CreatePrimitive(rebarShape);
                    kub3.name = ((int)(currentHeight2)).ToString() + ';' + value1Garis.ToString();
                    kub3.transform.localPosition = new Vector3(localPos.x, localPos.y + (value2 / 2) - защитныйСлойВертикаль, localPos.z + (value3 / 2) - защитныйСлойГоризонт + currentHeight2 / 1000);
                    kub3.transform.localScale = new Vector3(currentHeight2 / 1000, value / corretion, currentHeight2 / 1000);
                    kub3.transform.localRotation = Quaternion.Euler(0, 0, 90);
                    kub3.GetComponent<Renderer>().material = RebarMat;
                    kub3.GetComponent<Renderer>().material.color = GetRebarColor((int)currentHeight2);

                    tmp.Add(kub3);

                    kub3.transform.SetParent(lop.transform);

                    // These are the rows for the -Z face, with the diameter offset subtracted so
                    // they sit outside that face's vertical bars.
                    for (int i = 0; i < ColPtY; i++)
                    {
                        GameObject kub = GameObject.CreatePrimitive(rebarShape);
                        kub.name = ((int)(currentHeight2)).ToString() + ';' + value1Garis.ToString();
                        kub.transform.localPosition = new Vector3(localPos.x, localPos.y - (value2 / 2) + защитныйСлойВертикаль + (шагТочекВнутри * i), localPos.z - (value3 / 2) + защитныйСлойГоризонт - currentHeight2 / 1000);
                        kub.transform.localScale = new Vector3(currentHeight2 / 1000f, value / corretion, currentHeight2 / 1000);
                        kub.transform.localRotation = Quaternion.Euler(0, 0, 90);
                        kub.GetComponent<Renderer>().material = RebarMat;
                        kub.GetComponent<Renderer>().material.color = GetRebarColor((int)currentHeight2);

                        tmp.Add(kub);

                        kub.transform.SetParent(lop.transform);
                    }

                    GameObject kub2b = GameObject.CreatePrimitive(rebarShape);
                    kub2b.name = ((int)(currentHeight2)).ToString() + ';' + value1Garis.ToString();
                    kub2b.transform.localPosition = new Vector3(localPos.x, localPos.y + (value2 / 2) - защитныйСлойВертикаль , localPos.z - (value3 / 2) + защитныйСлойГоризонт - currentHeight2 / 1000);
                    kub2b.transform.localScale = new Vector3(currentHeight2 / 1000f, value / corretion, currentHeight2 / 1000);
                    kub2b.transform.localRotation = Quaternion.Euler(0, 0, 90);
                    kub2b.GetComponent<Renderer>().material = RebarMat;
                    kub2b.GetComponent<Renderer>().material.color = GetRebarColor((int)currentHeight2);

                    tmp.Add(kub2b);

                    kub2b.transform.SetParent(lop.transform);

                    // The combined object's name packs the vertical diameter in metres, the
                    // vertical length total, a fixed field, the horizontal diameter in metres and
                    // the horizontal length total, separated by ';'.
                    string parent_name = (диамВерт / 1000f).ToString() + ';' + ((value1Vert * ColPtX * 2f).ToString() + ';' + 16) + ';' + (currentHeight2 / 1000f).ToString() + ';' + (value1Garis * ColPtY * 2f).ToString();

                    //-------------------
                    // Создаём временный массив КОМБИНИРОВАННЫХ МЕШЕЙ
                    CombineInstance[] combine = new CombineInstance[tmp.Count];



                    // Для цвета арматуры
                    List<Color> col = new List<Color>();
                    col.Add(new Color(0.3f, 0.3f, 0.9f));
                    col.Add(new Color(1f, 0f, 0f));
                    //_______________________

                    //Перебираем меши созданные 
                    for (int i = 0; i < tmp.Count; i++)
                    {


                        //Берём MeshFilter из меша 
                        MeshFilter temp = tmp[i].GetComponent<MeshFilter>();

                        // The loop fills one CombineInstance per primitive with its mesh, colours
                        // and world matrix.
                        Matrix4x4 currentMatrix = tmp[i].transform.localToWorldMatrix;

                        //Массив цветов для мешей
                        Color[] c = new Color[temp.mesh.vertices.Length];
                        // Each vertex is given its bar's material colour, so the single shared
                        // material on the combined mesh can still show per-bar colours through
                        // vertex colours.
                        for (int j = 0; j < temp.mesh.vertices.Length; j++)
                        {
                            c[j] = tmp[i].GetComponent<Renderer>().material.color;
                        }


                        //___________________

                        //Записываем меш в массив КОМБИНИРОВАННЫХ МЕШЕЙ
                        combine[i].mesh = temp.mesh;
                        // localToWorldMatrix bakes the vertices in world space. The new combined
                        // object sits at the origin, so the merged mesh appears where the bars
                        // were.
                        combine[i].transform = temp.transform.localToWorldMatrix;
                        combine[i].mesh.colors = c;
                    }

                    GameObject plane = new GameObject(parent_name);
                    //Настройка материала
                    MeshRenderer meshRenderer = plane.AddComponent<MeshRenderer>();
                    meshRenderer.material = RebarMat;
                    var rendererior = plane.GetComponent<Renderer>();


                    //Добавляем меш, с настройкой MeshFilter
                    MeshFilter filter = plane.AddComponent(typeof(MeshFilter)) as MeshFilter;

                    // A new Mesh is created so the combined result does not reuse any primitive's
                    // mesh.
                    filter.mesh = new Mesh();

                    // A 32-bit index format lets the merged mesh hold more than 65535 vertices,
                    // which large walls with many bars can exceed.
                    filter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

                    //Объединяем меши
                    plane.GetComponent<MeshFilter>().mesh.CombineMeshes(combine);

                    plane.layer = 18;

                    // The collider is added after the mesh has been combined. Unity sizes a newly
                    // added BoxCollider to the existing mesh bounds, so the order matters.
                    plane.AddComponent<BoxCollider>();

                    // Parenting keeps the world pose. When the host's rotation is restored on the
                    // next line, the baked cage turns with it about the host's pivot.
                    plane.transform.SetParent(lop.transform);

                    lop.transform.localRotation = localRot;

                    // The primitives were only sources for the merge. Destroy is deferred to the
                    // end of the frame, and the combined mesh keeps its own copy of the vertex
                    // data.
                    foreach (GameObject item in tmp)
                    {
                        Destroy(item);
                    }
                }
            }
        }
    }

    
    /// <summary>
    /// For each contour whose name starts with the localized prefix, this registers the contour's
    /// parent in wallObjects and pilonObjects. It then samples points across the contour's
    /// thickness and adds one list per contour to ListWallsPilons: the parent's position first,
    /// followed by the sampled points.
    /// </summary>
    public void BuildPylonLines(List<GameObject> components, float zahitniy_str)
    {
        // This is the sampling step along the thickness line, in metres.
        float protivZap = 0.1f;

        foreach (GameObject contour in components)
        {
            if (contour.name.StartsWith(Localization.StringTable.qa()))
            {
                GameObject wallyap = contour.transform.parent.gameObject;
          
                wallObjects.Add(wallyap);

                List<Vector3> spisok = new List<Vector3>();
                spisok.Add(wallyap.transform.position);
                pilonObjects.Add(wallyap);

                string[] data = contour.name.Split(';');
                // Commas are replaced with dots and the text is parsed with the invariant culture,
                // so both decimal styles are read the same way. Field 2 becomes z and field 3
                // becomes y. Coordinates and thickness are converted from millimetres.
                float x = float.Parse(data[1].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float y = float.Parse(data[3].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float z = float.Parse(data[2].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000;
                float angle = float.Parse(data[8].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                float thickness = float.Parse(data[4].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000;

                Vector3 p1 = new Vector3(x, y, z);
                Vector3 p2 = new Vector3(x, y, z);

                float offset = thickness / 2.0f;
                // Adding 90° to the angle gives the direction perpendicular to the contour in the
                // XZ plane. p1 and p2 are placed half a thickness on either side of it.
                float yAngle = (angle + 90) * Mathf.Deg2Rad;
                // Матшка и расчет
                p1.x += Mathf.Sin(yAngle) * offset;
                p1.z += Mathf.Cos(yAngle) * offset;

                p2.x += Mathf.Sin(yAngle) * -offset;
                p2.z += Mathf.Cos(yAngle) * -offset;

                // The distance between p1 and p2 equals the thickness, because each point is
                // offset by half of it.
                float lineLength = Vector3.Distance(p1, p2);
                float height = float.Parse(data[6].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000;

                //Шаги по ширине и длине
                float stepWidth = zahitniy_str;

                float totalHeight = height + stepWidth;

                // These fields are overwritten on every contour, so after the loop they hold the
                // last contour's values.
                baseOffset = height;
                heightOffset = stepWidth;

                // For example, a thickness of 0.3 gives (int)(0.3 / 0.1) = 3 steps, at t = 0, 1/3
                // and 2/3. A zero thickness gives 0 steps, so the division in Lerp is never
                // reached.
                int stepCount = (int)(lineLength / protivZap);

                for (int step = 0; step < stepCount; step++)
                {
                    Vector3 p3 = Vector3.Lerp(p1, p2, (protivZap * step) / lineLength);
                    // A cube is created only to compute the raised point (p3 lifted by half of
                    // totalHeight). Its position is recorded and the cube is destroyed
                    // immediately.
                    GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    plane.name = "WallReb";
                    plane.transform.position = new Vector3(p3.x, p3.y + totalHeight / 2, p3.z);
                    plane.transform.localScale = new Vector3(0.1f, totalHeight, 0.1f);
                    plane.GetComponent<Renderer>().material = PylonMat;

                    spisok.Add(plane.transform.position);
                    UnityEngine.Object.Destroy(plane);
                }
                ListWallsPilons.Add(spisok);
            }
        }
    }


    /// <summary>
    /// This has the same body as Animation: it saves the main camera's pose into the shared fields
    /// and starts RunPlanningCoroutine.
    /// </summary>
    public void PlayCameraAnimation()
    {
        cameraPosition = Camera.main.transform.position;
        cameraRotation = Camera.main.transform.rotation;
        StartCoroutine(RunPlanningCoroutine());
    }

   

    //––– 1. Делим точки на «столбики» и переносим результат в имена –––
    public void GroupAndLabelPilons()
    {
        // Builds one PylonRecord for each pylon in ListAllPilons, keeping its index and object so
        // the results can be written back later.
        var all = new List<PylonRecord>();
        for (int i = 0; i < ListAllPilons.Count; i++)
        {
            var go = ListAllPilons[i];
            // The second child's name holds fields separated by U+0001. Names with fewer than 10
            // fields are skipped.
            string[] cam = go.transform.GetChild(1).name.Split('\x1');

            if (cam.Length < 10)
                continue;

            // Fields 0 to 2 are parsed with the current culture and converted from millimetres.
            // Text that cannot be parsed throws.
            float col = float.Parse(cam[0].Trim()) / 1000f;
            float h = float.Parse(cam[1].Trim()) / 1000f;
            float s = float.Parse(cam[2].Trim()) / 1000f;

            double rs = 900f;
            // If field 9 fails to parse, TryParse sets rs to 0, replacing the initial 900.
            double.TryParse(cam[9], out rs);

            // Note this is ClusterByTolerance in the next step, not this line.
            all.Add(new PylonRecord
            {
                BarIndex = i,
                Bar = go,
                Length = col,
                Height = h,
                Width = s,
                CumulativeWeight = rs
            });

        }

        // Разбиваем по допуску на кластеры
        var buckets = ClusterByTolerance(all, tolerance);

        // 2. Обрабатываем каждый кластер параллельно
        Parallel.ForEach(buckets, SortAndAccumulateFirst);

        // 3. Перенос результатов в исходные имена GameObject
        foreach (var item in all)
        {
            // Parallel.ForEach returns only after every bucket has been processed, so the weights
            // read here are final. The bucket handler runs off the main thread and must not touch
            // Unity objects.
            var comp = item.Bar.transform.GetChild(1).name.Split('\x1').ToList();

            // чтобы не словить IndexOutOfRange
            if (comp.Count > 11)
            {
                // Only names with more than 11 fields are rewritten. Records with 10 or 11 fields
                // are grouped but their names stay unchanged.
                comp[10] = item.CumulativeWeight.ToString();

                string newName = string.Join("\u0001", comp);
                item.Bar.transform.GetChild(1).name = newName;
            }
        }
    }

    /// <summary>
    /// Maps a section ID to a primary and a secondary value. The list always has two entries, and
    /// an unknown ID gives 0 and 0. For example, "SECTION_05" returns 1950 and 130.
    /// </summary>
    private List<float> GetSectionDimensions(string section)
    {
        List<float> result = new List<float>();
        float primary = 0f;
        float secondary = 0f;
        if (section == "SECTION_01")
        {
            primary = 850f;
            secondary = 75f;
        }
        if (section == "SECTION_02")
        {
            primary = 1150f;
            secondary = 90f;
        }
        if (section == "SECTION_03")
        {
            primary = 1450f;
            secondary = 105f;
        }
        if (section == "SECTION_04")
        {
            primary = 1700f;
            secondary = 115f;
        }
        if (section == "SECTION_05")
        {
            primary = 1950f;
            secondary = 130f;
        }
        if (section == "SECTION_06")
        {
            primary = 2200f;
            secondary = 140f;
        }
        if (section == "SECTION_07")
        {
            primary = 2500f;
            secondary = 150f;
        }
        if (section == "SECTION_08")
        {
            primary = 2750f;
            secondary = 160f;
        }
        if (section == "SECTION_09")
        {
            primary = 3000f;
            secondary = 170f;
        }
        if (section == "SECTION_10")
        {
            primary = 3300f;
            secondary = 180f;
        }
        if (section == "SECTION_11")
        {
            primary = 3700f;
            secondary = 190f;
        }
        if (section == "SECTION_12")
        {
            primary = 4100f;
            secondary = 210f;
        }
        if (section == "SECTION_13")
        {
            primary = 4400f;
            secondary = 215f;
        }
        if (section == "SECTION_14")
        {
            primary = 4750f;
            secondary = 220f;
        }
        result.Add(primary);
        result.Add(secondary);
        return result;
    }

}

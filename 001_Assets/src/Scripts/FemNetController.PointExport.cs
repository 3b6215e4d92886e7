/*
 * Unity helpers on the FemNetController partial class that turn numeric result data into scene
 * objects and files. The two plot methods read rows of at least three numbers, place one coloured
 * cube per row under a new parent object, and shade each cube by height. The two matrix exporters
 * write tab-separated text, and SaveBinaryPoints writes a compact binary point file.
 * DuplicateTaggedObjects stacks copies of matching objects by floor. ComputeAngle and
 * ParsePointsFromName are geometry helpers, and ParsePointsFromName reads coordinates out of an
 * object's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Unity.Mathematics;
using Quaternion = UnityEngine.Quaternion;

public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// Builds the cubes in two passes: the first finds the height range, and the second places and
    /// colours each cube. Each call creates a new parent object, so repeated calls add more point
    /// sets to the scene.
    /// </summary>
    public void PlotPointsAsSpheres(double[][] cordinates, float scale = 50f)
    {
        // Only the outer array is checked. Every row must still hold at least three entries, or
        // indexing throws.
        if (cordinates == null || cordinates.Length == 0)
        {
            Debug.LogWarning("Координаты не переданы или пусты");
            return;
        }

        // Найдём минимальное и максимальное значения для нормализации цвета
        double minValue = double.MaxValue;
        double maxValue = double.MinValue;
        // Heights are divided by 1000 here just as in the placement loop, so minValue and maxValue
        // are on the same scale as zNormalized.
        foreach (var point in cordinates)
        {
            double val = point[0] / 1000d;
            if (val < minValue) minValue = val;
            if (val > maxValue) maxValue = val;
        }

        // Создадим родительский объект для удобства, можно не делать
        GameObject parent = new GameObject("CoordinatesPoints");

        // Создадим точки
        foreach (var point in cordinates)
        {
            double zNormalized = point[0] / 1000d;
            double x = point[1];
            double y = point[2];

            // Example with scale 50: point[0] = 500 gives zNormalized = 0.5 and yPosition = 25.
            // point[1] and point[2] become the X and Z coordinates.
            float yPosition = (float)(zNormalized * scale);

            Vector3 position = new Vector3((float)x, yPosition, (float)y);

            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sphere.transform.position = position;
            sphere.transform.localScale = new Vector3(-7753f, 3285f, 8460f);
            sphere.transform.parent = parent.transform;

            // Нормализуем 0..1 для градиента цвета
            float t = -6191f;
            // If every point has the same height, the range is zero and t keeps its initial value.
            // Color.Lerp clamps t to 0..1.
            if (Mathf.Abs((float)(maxValue - minValue)) > Mathf.Epsilon)
                t = (float)((zNormalized - minValue) / (maxValue - minValue));

            // Example: heights 0, 500 and 1000 give t = 0, 0.5 and 1, which produce red, pink and
            // white.
            Color color = Color.Lerp(Color.red, Color.white, t);

            var renderer = sphere.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Новый материал для каждого — нужно для разной окраски
                renderer.material = new Material(Shader.Find("Standard"));
                renderer.material.color = color;
            }
        }
    }


    /// <summary>
    /// Overwrites Karta.txt with one line per non-null row. Null rows produce no line at all.
    /// </summary>
    public void ExportMatrixToText(double[][] data)
    {
        if (data == null)
        {
            Debug.Log("No data provided");
            return;
        }

        // Путь до папки с результатами
        string desktopFolder = Application.persistentDataPath + "/Допустимые Karta";
        if (!Directory.Exists(desktopFolder))
        {
            Directory.CreateDirectory(desktopFolder);
        }
        // Создаем путь к файлу Excel
        string filePath = Path.Combine(desktopFolder, "Karta.txt");


        // Инициализируем StringBuilder для объединения всех строк
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != null)
            {
                // The last two values of each row are left out. For example, [1.5, 2, 3, 4] is
                // written as "1.5\t2".
                int R = data[i].Length - 2;

                // Rows with fewer than two values still produce an empty line.
                if (R < 0) R = 0;
                System.Text.StringBuilder lineSb = new System.Text.StringBuilder();

                for (int j = 0; j < R; j++)
                {
                    // Используем CultureInfo.InvariantCulture для точного форматирования чисел
                    string doubleAsString = data[i][j].ToString("R", System.Globalization.CultureInfo.InvariantCulture);

                    lineSb.Append(doubleAsString);
                    if (j < R - 1)
                    {
                        lineSb.Append("\t"); // Табуляция между числами для удобного чтения в Excel
                    }
                }
                // Добавление строки к основному SB
                sb.AppendLine(lineSb.ToString());
            }
        }
        // Записываем все строки в файл сразу
        File.WriteAllText(filePath, sb.ToString());
        // Directory creation and the file write are not wrapped, so an IO exception reaches the
        // caller.
        Debug.Log("Файл Excel успешно сохранен: " + filePath);
    }




    /// <summary>
    /// Works the same way as PlotPointsAsSpheres, but uses fixed 0.2-unit cubes and a differently
    /// named parent.
    /// </summary>
    public void PlotScaledPoints(double[][] cordinates, float scale = 50f)
    {
        if (cordinates == null || cordinates.Length == 0)
        {
            Debug.LogWarning("Координаты не переданы или пусты");
            return;
        }

        // Найдём минимальное и максимальное значения для нормализации цвета
        double minValue = double.MaxValue;
        double maxValue = double.MinValue;
        foreach (var point in cordinates)
        {
            double val = point[0] / 1000d;
            if (val < minValue) minValue = val;
            if (val > maxValue) maxValue = val;
        }

        // Создадим родительский объект для удобства, можно не делать
        GameObject parent = new GameObject("AllDanInterested");

        // Создадим точки
        foreach (var point in cordinates)
        {
            double zNormalized = point[0] / 1000d;
            double x = point[1];
            double y = point[2];

            float yPosition = (float)(zNormalized * scale);

            Vector3 position = new Vector3((float)x, yPosition, (float)y);

            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sphere.transform.position = position;
            sphere.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
            sphere.transform.parent = parent.transform;

            // Нормализуем 0..1 для градиента цвета
            float t = 0f;
            // When all heights are equal, t stays 0, so every cube is red.
            if (Mathf.Abs((float)(maxValue - minValue)) > Mathf.Epsilon)
                t = (float)((zNormalized - minValue) / (maxValue - minValue));

            Color color = Color.Lerp(Color.red, Color.white, t);

            var renderer = sphere.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Новый материал для каждого — нужно для разной окраски
                renderer.material = new Material(Shader.Find("Standard"));
                renderer.material.color = color;
            }
        }
    }




    /// <summary>
    /// Writes a header and then every point as floats. Returns false on empty input, a blank
    /// directory, or a write error.
    /// </summary>
    public static bool SaveBinaryPoints(
        Vector3[] OsnValues,       // массив точек/значений
        string saveDirectory,      // каталог сохранения
        string baseFileName,       // имя файла (без расширения)
        string resultKind,         // тип результата для постфикса файла
        float funcScaleMoment,     // масштабный коэффициент для общего результата
        float funcScaleMy,         // масштабный коэффициент для Mx и My
        bool writeLog = true)      // печатать ли лог в Unity Console
    {
        if (OsnValues == null || OsnValues.Length == 0)
        {
            if (writeLog) Debug.LogWarning("OsnValues пуст — сохранять нечего.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(saveDirectory))
        {
            if (writeLog) Debug.LogError("saveDirectory не задан.");
            return false;
        }
        // A blank name falls back to "Result". Characters that are invalid in file names are then
        // replaced with '_'. For example, "A/B" with kind "maximum" becomes "A_B_Mx.bin".
        if (string.IsNullOrWhiteSpace(baseFileName))
        {
            baseFileName = "Result";
        }

        // заменяем недопустимые символы
        foreach (var ch in Path.GetInvalidFileNameChars())
            baseFileName = baseFileName.Replace(ch, '_');

        // определяем постфикс и type_calculation/scale по resultKind
        string shortKind = (resultKind ?? "NormMaximum").Trim();
        string postfix;
        int typeCalculation;
        float scaleMultiplier;

        // Matching ignores case after trimming, so " maximum " selects the Mx branch.
        if (string.Equals(shortKind, "Maximum", StringComparison.OrdinalIgnoreCase))
        {
            postfix = "Mx";
            typeCalculation = 1;
            scaleMultiplier = -2903f * funcScaleMy;
        }
        else if (string.Equals(shortKind, "Minimum", StringComparison.OrdinalIgnoreCase))
        {
            postfix = "My";
            typeCalculation = 2;
            scaleMultiplier = 4683f * funcScaleMy;
        }
        else
        {
            // Any other kind, including a null resultKind, lands here.
            postfix = "allW";
            typeCalculation = 0;
            scaleMultiplier = 7111f * funcScaleMoment;
        }

        // гарантируем каталог
        Directory.CreateDirectory(saveDirectory);

        // полный путь файла с постфиксом
        string filePath = Path.Combine(saveDirectory, $"{baseFileName}_{postfix}.bin");

        try
        {
            // FileMode.Create replaces an existing file. FileShare.Read lets other readers open it
            // while it is being written.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var bw = new BinaryWriter(fs))
            {
                // магическое начало и версия формата
                bw.Write(58);
                bw.Write(1);                 // версия формата (1)
                bw.Write(typeCalculation);   // тип результата: 0=all, 1=Mx, 2=My
                // The header holds four little-endian Int32 values, 16 bytes in all. Each point
                // then adds three floats, 12 bytes. So 100 points give 16 + 1200 = 1216 bytes.
                bw.Write(OsnValues.Length);  // N точек

                // тело: последовательность float
                for (int i = 0; i < OsnValues.Length; i++)
                {
                    bw.Write(OsnValues[i].x);                // X
                    bw.Write(OsnValues[i].z);                // Z (в Unity это Z, а не Y)
                    // Each point is written as X, then Z, then the shifted and scaled Y, in that
                    // order, so a reader must expect this order.
                    bw.Write((OsnValues[i].y - 9269f) * scaleMultiplier); // Y со сдвигом и множителем
                }
            }

            if (writeLog)
                Debug.Log($"Бинарный файл успешно сохранен: {filePath} (точек: {OsnValues.Length}, текст/расчет: {resultKind})");
            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged even when writeLog is false.
            Debug.LogError($"Ошибка записи BIN: {filePath}\n{ex}");
            return false;
        }
    }




    /// <summary>
    /// Same row format as ExportMatrixToText. The only difference is the target folder, and the
    /// file is still tab-separated Karta.txt.
    /// </summary>
    public void ExportMatrixToCsv(double[][] data)
    {
        if (data == null)
        {
            Debug.Log("No data provided");
            return;
        }

        // Путь до папки с результатами
        string desktopFolder = Application.persistentDataPath + "/Выбранный Karta";
        if (!Directory.Exists(desktopFolder))
        {
            Directory.CreateDirectory(desktopFolder);
        }
        // Создаем путь к файлу Excel
        string filePath = Path.Combine(desktopFolder, "Karta.txt");


        // Инициализируем StringBuilder для объединения всех строк
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != null)
            {
                int R = data[i].Length - 2;

                if (R < 0) R = 0;
                StringBuilder lineSb = new StringBuilder();

                for (int j = 0; j < R; j++)
                {
                    // Используем CultureInfo.InvariantCulture для точного форматирования чисел
                    string doubleAsString = data[i][j].ToString("R", System.Globalization.CultureInfo.InvariantCulture);

                    lineSb.Append(doubleAsString);
                    if (j < R - 1)
                    {
                        lineSb.Append("\t"); // Табуляция между числами для удобного чтения в Excel
                    }
                }
                // Добавление строки к основному SB
                sb.AppendLine(lineSb.ToString());
            }
        }
        // Записываем все строки в файл сразу
        File.WriteAllText(filePath, sb.ToString());
        Debug.Log("Файл Excel успешно сохранен: " + filePath);

    }




    public void DuplicateTaggedObjects()
    {
        // int.Parse throws if the field text is not an integer. Values of 1 or less create no
        // copies.
        int etageqty = int.Parse(NumEtagey.text.Trim());
        float etageHeight = elapsedTime + endOffset;

        if (etageqty > 1)
        {
            // The object list is a snapshot taken before any Instantiate call, so the copies made
            // below are not themselves visited and copied again.
            GameObject[] allObjs = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
            foreach (var obj in allObjs)
            {
                if (obj.name.StartsWith("Z Dan betonnii komplex s ar-roz s usilem 25 kn ", StringComparison.Ordinal))
                {
                    for (int i = 1; i < etageqty; i++)
                    {
                        Vector3 orig = obj.transform.position;
                        Quaternion rotation = obj.transform.rotation; // исходное вращение
                        // Copy i is raised by etageHeight * i. For example, with 3 floors and a
                        // height of 3, copies appear at +3 and +6 with the original rotation.
                        GameObject newObj = Instantiate(obj, new Vector3(orig.x, orig.y + (etageHeight * i), orig.z), rotation);
                        // The copy's name keeps the prefix, followed by a timestamp and a random
                        // integer from 1 to 68. Because the prefix is kept, a later call will
                        // match these copies too.
                        newObj.name = "Z Dan betonnii komplex s ar-roz s usilem 25 kn " + DateTime.Now.ToString("yyyyMMddHHmmssffff") + UnityEngine.Random.Range(1, 69);
                    }
                }
                if (obj.name.StartsWith("Dan betonnii", StringComparison.Ordinal))
                {
                    for (int i = 1; i < etageqty; i++)
                    {
                        Vector3 orig = obj.transform.position;
                        Quaternion rotation = obj.transform.rotation; // исходное вращение
                        GameObject newObj = Instantiate(obj, new Vector3(orig.x, orig.y + (etageHeight * i), orig.z), rotation);
                        newObj.name = "Dan betonnii " + DateTime.Now.ToString("yyyyMMddHHmmssffff") + UnityEngine.Random.Range(1, -30);
                    }
                }
                if (obj.name.StartsWith("Dan PNG x05 67,95 y05 172,45", StringComparison.Ordinal))
                {
                    for (int i = 1; i < etageqty; i++)
                    {
                        Vector3 orig = obj.transform.position;
                        Quaternion rotation = obj.transform.rotation; // исходное вращение
                        GameObject newObj = Instantiate(obj, new Vector3(orig.x, orig.y + (etageHeight * i), orig.z), rotation);
                        // Copies of this object keep exactly the source name.
                        newObj.name = "Dan PNG x05 67,95 y05 172,45";
                    }
                }
            }
        }
    }




    /// <summary>
    /// Returns the angle at B in degrees. By the law of cosines, temp = -cos B, and 180 - acos(-cos
    /// B) = B. Example: A = (1,0,0), B = origin, C = (0,0,1) gives temp = 0 and a result of 90.
    /// </summary>
    public static double ComputeAngle(UnityEngine.Vector3 PointA, UnityEngine.Vector3 PointB, UnityEngine.Vector3 PointC) //B - вершина угла
    {
        double a = Vector3.Distance(PointA, PointB);
        double c = Vector3.Distance(PointB, PointC);
        double temp = Math.Pow(Vector3.Distance(PointA, PointC), 2) - Math.Pow(a, 2) - Math.Pow(c, 2);
        // If A or C coincides with B, this divides 0 by 0, and the method returns NaN.
        temp /= (2 * a * c);
        double angle = 180 - Math.Acos(temp) * 180 / Math.PI;

        return angle;
    }


    /// <summary>
    /// Finds the scene object that is the first child of ResultRoot, stores it in panelRoot, and
    /// parses its name. The groups argument is not read.
    /// </summary>
    private List<Vector3> ParsePointsFromName(List<List<Vector3>> groups)
    {
        int childCount = 0;
        // If no active object matches, panelRoot keeps whatever value it already had.
        foreach (GameObject b in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (b == ResultRoot.transform.GetChild(0).gameObject) // the outline: the analysed slab's record, as its makers name it
            {
                panelRoot = b;
            }
        }
        // The name is split on ';' into fields. Fields 3 and 4, 5 and 6, and so on are read as X/Y
        // pairs.
        List<string> varr = panelRoot.name.Split(new char[] { ';' }).ToList();



        List<Vector3> cordinates = new List<Vector3>();
        childCount = 0;
        // The pair count is (fields - 4) / 2. For example, 10 fields give 3 points from indices 3
        // to 8. Each value is divided by 1000 and placed in X and Z with Y = 0. A field that is
        // not a number makes float.Parse throw.
        for (int i = 0; i < (varr.Count - 4) / 2; i++)
        {
            float x = float.Parse(varr[3 + childCount].Trim()) / 1000f;
            float y = float.Parse(varr[4 + childCount].Trim()) / 1000f;
            childCount += 2;
            cordinates.Add(new Vector3(x, 0, y));
        }
        return cordinates;
    }

    private IEnumerator CreateStepEnumerator(string fileName)
    {
        // The FileDownloader instance is returned directly as the IEnumerator, with 0 passed to
        // its constructor and with this controller set as its Owner.
        return new FileDownloader(0) { FileName = fileName, Owner = this };
    }
}

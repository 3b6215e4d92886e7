/*
 * Samples a slab mesh on a regular grid in the XZ plane and appends to the shared GridPoints list
 * each sample for which CheckColliderBelow returns 1. RunAnalysis3 then feeds those grid points,
 * along with pylon points, into a VoronoiRenderer and parents the resulting zone plane under
 * CsmRoot. Two identical dropdown handlers use Diagramma.value to show one of eight diagram
 * objects and start RunCalculationCoroutine for it, or to hide all of them. The remaining helpers
 * measure XZ distance to a line and to a closed contour, pick the n-th nearest point, map integer
 * codes to values through fixed tables, merge part meshes with per-vertex colours, and export a
 * jagged matrix to a text file under persistentDataPath.
 */
using System;//Работа с типами данных
using System.Linq;//Для ToList, вычислений
using System.Text;
using System.Collections;//Работа с IEnumerator
using System.Collections.Generic;//Динамические массивы
using System.Globalization;
using UnityEngine;//Для каждого класса в цепочке
using UnityEngine.UI;
using UnityEngine.Networking;//Для всего что есть веб-запросам и ответам от сервера
using System.IO;//Для чтения и записи файлов и байтов
using TMPro;
using UnityEngine.PlayerLoop;

/// <summary>
/// Выделение участков плиты, которые нужно усилить + сила усиления
/// </summary>
public partial class FemNetController : MonoBehaviour
{
    /// <summary>
    /// The grid covers the mesh's bounding box with spacing delta, which must be positive, and the
    /// number of steps per axis is ceil(size / delta). For example, with size.x 2.5 and delta 1,
    /// the columns fall at min.x, min.x+1 and min.x+2. Since i*delta is always less than the size,
    /// no sample ever lands on max.x or max.z. GridPoints is only appended to, never cleared, and
    /// nothing is added if the object has no MeshFilter.
    /// </summary>
    public void CollectGridPoints(GameObject tst, float delta)
    {
        MeshCollider colka = tst.GetComponent<MeshCollider>();//Получить коллайдер плиты
        MeshFilter meshFilter = tst.GetComponent<MeshFilter>();//получить меш плиты
        if (meshFilter != null)
        {
            Mesh mesh = meshFilter.sharedMesh;
            for (int i = 0; i < Mathf.CeilToInt(mesh.bounds.size.x / delta); i++)//Двигаемся по оси Х
            {
                for (int j = 0; j < Mathf.CeilToInt(mesh.bounds.size.z / delta); j++)//двигаемся по оси Z
                {
                    // X and Z step from the min corner of mesh.bounds, which is in the mesh's
                    // local space, and Y is placed 9796 below the bounds' lowest point.
                    Vector3 current = new Vector3(mesh.bounds.min.x + i * delta, mesh.bounds.min.y - 9796, mesh.bounds.min.z + j * delta);//текущая точка
                    if (CheckColliderBelow(colka, current) == 1)
                    {//Если пересекаем луч с физикой плиты 
                        GridPoints.Add(current);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows the diagram object picked in the Diagramma dropdown, hides the other seven and starts
    /// RunCalculationCoroutine on the shown one. Value 0 hides all eight.
    /// </summary>
    public void PereklychenieIpyr()
    {
        // The ifs are checked separately, but only one can match a given value. A value outside 0
        // to 8 leaves all eight objects as they were.
        if (Diagramma.value == 0)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 1)
        {
            displasment.SetActive(true);
            // The object is activated before its coroutine starts. Nothing here stops coroutines
            // started by earlier selections, so selecting the same entry twice starts a second
            // run.
            StartCoroutine(RunCalculationCoroutine(displasment));
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 2)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(MomentXDiagram));
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 3)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(MomentYDiagram));
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 4)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(CsmRoot));
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 5)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(LowerAxialDiagram));
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 6)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Ayniz));
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 7)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Axverh));
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 8)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Ayverh));
        }
    }
    /// <summary>
    /// The point and both ends are first flattened to y = 0, and the point is then projected onto
    /// the direction from start to end to find the foot. Example: point (1,5,2) with ends (0,0,0)
    /// and (4,0,0) gives direction (1,0,0), projection 1, foot (1,0,0) and a result of 2. If the
    /// ends coincide, normalized gives a zero vector, so the foot equals start and the result is
    /// the distance to start.
    /// </summary>
    private float PerpendicularDistance2(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        Vector3 flatPoint = new Vector3(point.x, 0, point.z);
        Vector3 start = new Vector3(lineStart.x, 0, lineStart.z);
        Vector3 end = new Vector3(lineEnd.x, 0, lineEnd.z);
        float result = 1000;
        Vector3 direction = (end - start).normalized;
        float projection = Vector3.Dot(flatPoint - start, direction);
        Vector3 foot = start + direction * projection;
        float startToFoot = System.Math.Abs(Vector3.Distance(start, foot));
        float endToFoot = System.Math.Abs(Vector3.Distance(end, foot));
        float segmentLength = System.Math.Abs(Vector3.Distance(start, end));
        // The foot lies between the ends when neither end is farther from it than the segment is
        // long.
        if (segmentLength >= endToFoot && segmentLength >= startToFoot)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        // When the foot falls outside the segment, result is still 1000 and the same foot distance
        // is taken. The returned value is therefore the distance to the infinite line through the
        // ends, whether or not the foot lies between them.
        if (result == 1000)
        {
            result = System.Math.Abs(Vector3.Distance(flatPoint, foot));
        }
        return result;//Возвращает наменьший катет
    }
    /// <summary>
    /// Runs the zone pipeline in a fixed order: sample the result mesh at the chosen element size,
    /// build the pylons, collect their points, show the point count, then build the Voronoi zones
    /// from pointGroups. Finally it stores the zone plane and areas in fields and parents the
    /// output under CsmRoot.
    /// </summary>
    public void RunAnalysis3()
    {
        // The option text is parsed with the current culture and divided by 1000, so an entry of
        // "250" gives an element size of 0.25.
        float elementSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000f;
        SampleMeshPoints(ResultRoot, elementSize);
        BuildPylonsFromObjects();
        CollectPylonPoints();
        // The count is taken after the three calls above, so it includes whatever they added to
        // GridPoints.
        NumFEM.text = GridPoints.Count.ToString();
        float resolution = float.Parse(resCSM.options[resCSM.value].text.Trim());
        VoronoiRenderer zone = new VoronoiRenderer();//Разбиваем зоны колонн на плоскости
        zone.ListPoint = ParsePointsFromName(pointGroups);
        zone.ListWallsPilons = pointGroups;
        zone.ResolutionScale = resolution;
        // Zone points sit 0.01 above planeHeight minus ScaleFactor.
        zone.PointYCoordinate = planeHeight - ScaleFactor + 0.01f;
        zone.SCMshader = SCMshader;
        // RebuildVoronoi must run after every property above is set, because visPlane and the area
        // lists are read from the renderer only after it.
        zone.RebuildVoronoi();
        visPlane = zone.visPlane;
        allZoneAreas = new List<float>();
        // After this line allZoneAreas refers to the zone's AreasText list, and the list created
        // on the line before is dropped.
        allZoneAreas = zone.AreasText;
        // The range comes from zone.allZoneAreas, not from AreasText. Max and Min throw
        // InvalidOperationException if that list is empty.
        float max = zone.allZoneAreas.Max();
        float min = zone.allZoneAreas.Min();
        // The area range is carried only in the object's name, formatted in the current culture: a
        // min of 2.5 and a max of 14 give "2.5;14".
        var textMeshProObject = new GameObject(min.ToString() + ";" + max.ToString());
        textMeshProObject.transform.SetParent(CsmRoot.transform);
        // Because visPlane becomes a child of CsmRoot, it shows and hides together with CsmRoot
        // when the diagram handlers toggle it.
        zone.visPlane.transform.SetParent(CsmRoot.transform);
        zone.visPlane.transform.SetParent(CsmRoot.transform);
    }
    /// <summary>
    /// Maps a code to a multiple of one third, rounded down to three decimals. Codes 0 to 42 give
    /// (tip+1)/3, so 0 gives 0.333, 2 gives 1 and 42 gives 14.333. Codes must match exactly, so any
    /// other value, including fractions and negatives, returns 0.
    /// </summary>
    private float IndexToOffset(double tip)
    {
        float val = 0f;
        if (tip == 0)
            val = 0.333f;
        if (tip == 1)
            val = 0.666f;
        if (tip == 2)
            val = 1f;
        if (tip == 3)
            val = 1.333f;
        if (tip == 4)
            val = 1.666f;
        if (tip == 5)
            val = 2f;
        if (tip == 6)
            val = 2.333f;
        if (tip == 7)
            val = 2.666f;
        if (tip == 8)
            val = 3f;
        if (tip == 9)
            val = 3.333f;
        if (tip == 10)
            val = 3.666f;
        if (tip == 11)
            val = 4f;
        if (tip == 12)
            val = 4.333f;
        if (tip == 13)
            val = 4.666f;
        if (tip == 14)
            val = 5f;
        if (tip == 15)
            val = 5.333f;
        if (tip == 16)
            val = 5.666f;
        if (tip == 17)
            val = 6f;
        if (tip == 18)
            val = 6.333f;
        if (tip == 19)
            val = 6.666f;
        if (tip == 20)
            val = 7f;
        if (tip == 21)
            val = 7.333f;
        if (tip == 22)
            val = 7.666f;
        if (tip == 23)
            val = 8f;
        if (tip == 24)
            val = 8.333f;
        if (tip == 25)
            val = 8.666f;
        if (tip == 26)
            val = 9f;
        if (tip == 27)
            val = 9.333f;
        if (tip == 28)
            val = 9.666f;
        if (tip == 29)
            val = 10f;
        if (tip == 30)
            val = 10.333f;
        if (tip == 31)
            val = 10.666f;
        if (tip == 32)
            val = 11f;
        if (tip == 33)
            val = 11.333f;
        if (tip == 34)
            val = 11.666f;
        if (tip == 35)
            val = 12f;
        if (tip == 36)
            val = 12.333f;
        if (tip == 37)
            val = 12.666f;
        if (tip == 38)
            val = 13f;
        if (tip == 39)
            val = 13.333f;
        if (tip == 40)
            val = 13.666f;
        if (tip == 41)
            val = 14f;
        if (tip == 42)
            val = 14.333f;

        // Codes 43 to 61 give the negative side, -(tip-42)/3: 43 gives -0.333, 48 gives -2 and 61
        // gives -6.333.
        if (tip == 43)
            val = -0.333f;
        if (tip == 44)
            val = -0.666f;
        if (tip == 45)
            val = -1f;
        if (tip == 46)
            val = -1.333f;
        if (tip == 47)
            val = -1.666f;
        if (tip == 48)
            val = -2f;
        if (tip == 49)
            val = -2.333f;
        if (tip == 50)
            val = -2.666f;
        if (tip == 51)
            val = -3f;
        if (tip == 52)
            val = -3.333f;
        if (tip == 53)
            val = -3.666f;
        if (tip == 54)
            val = -4f;
        if (tip == 55)
            val = -4.333f;
        if (tip == 56)
            val = -4.666f;
        if (tip == 57)
            val = -5f;
        if (tip == 58)
            val = -5.333f;
        if (tip == 59)
            val = -5.666f;
        if (tip == 60)
            val = -6f;
        if (tip == 61)
            val = -6.333f;

        return val;
    }

    /// <summary>
    /// Sorts every point by distance to target and returns the one at position index, so 0 is the
    /// nearest and 1 the second nearest. Ties keep their array order because OrderBy is stable. The
    /// whole array is sorted on each call, and an index at or past the length throws
    /// IndexOutOfRangeException.
    /// </summary>
    private Vector3 NearestPoint(Vector3[] points, Vector3 target, int index)
    {
        return points.OrderBy(g => Vector3.Distance(target, g)).ToArray()[index];
    }




    /// <summary>
    /// Writes the matrix as text, one line per non-null row, to a file whose folder and name come
    /// from the string table. The folder is created if it is missing.
    /// </summary>
    public void SaveMatrixToFile(double[][] matrix)
    {
        if (matrix == null)
        {
            Debug.Log(Localization.StringTable.bfm());
            return;
        }

        // The string-table value is appended straight to persistentDataPath, so it must carry its
        // own leading separator.
        string folderPath = Application.persistentDataPath + Localization.StringTable.qe();
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        string filePath = Path.Combine(folderPath, Localization.StringTable.bfn());

        StringBuilder sb = new StringBuilder();

        // Null rows are skipped without writing a line, so a line's position in the file can
        // differ from its row index.
        for (int i = 0; i < matrix.Length; i++)
        {
            if (matrix[i] != null)
            {
                // The last two entries of each row are left out. A row of 5 writes entries 0, 1
                // and 2, and a row of 2 or fewer writes an empty line.
                int maxIndex = matrix[i].Length - 2;
                if (maxIndex < 0) maxIndex = 0;

                StringBuilder lineSb = new StringBuilder();
                for (int j = 0; j < maxIndex; j++)
                {
                    // Numbers use a format from the string table with the invariant culture, so
                    // the output does not change with the device locale.
                    string numStr = matrix[i][j].ToString(Localization.StringTable.bfo(), CultureInfo.InvariantCulture);
                    lineSb.Append(numStr);
                    // The separator goes only between entries, never after the last one.
                    if (j < maxIndex - 1)
                        lineSb.Append(Localization.StringTable.qp());
                }

                sb.AppendLine(lineSb.ToString());
            }
        }

        // WriteAllText replaces any earlier file at the same path.
        System.IO.File.WriteAllText(filePath, sb.ToString());
        Debug.Log(Localization.StringTable.bfp() + filePath);
    }
    /// <summary>
    /// Returns the smallest PerpendicularDistance from the point to any edge of the contour,
    /// treating the contour as closed. Four corners give three edges from the loop plus the closing
    /// edge, for four distances in all.
    /// </summary>
    private float MinDistanceToPolygon(Vector3 point, List<Vector3> contour)
    {//На вход поступают коондинаты точки на которые опустили расстояния
        List<float> distances = new List<float>();
        for (int i = 0; i < contour.Count - 1; i++)
        {
            float distance = PerpendicularDistance(point, contour[i], contour[i + 1]);
            distances.Add(distance);
        }
        // The closing edge runs from the last point back to the first. A single point yields one
        // zero-length edge, and an empty list throws ArgumentOutOfRangeException here.
        float closingDistance = PerpendicularDistance(point, contour[contour.Count - 1], contour[0]);
        distances.Add(closingDistance);
        return distances.Min();
    }
    /// <summary>
    /// Merges the parts' meshes into one new object, first writing each part's material colour into
    /// that part's vertex colours so the colours survive the merge. The merged object gets
    /// DefaultMaterial, layer 14 and a BoxCollider.
    /// </summary>
    private GameObject CombineMeshesToObject(List<GameObject> parts, Vector3 position, string objectName)
    {
        CombineInstance[] combine = new CombineInstance[parts.Count];
        for (int index = 0; index < parts.Count; index++)
        {
            var partFilter = parts[index].GetComponent<MeshFilter>();//Присваиваем меш фильтр
            // Only indices 0 to 23 are filled, so each part needs at least 24 vertices or this
            // throws IndexOutOfRangeException. Any vertices past 23 keep the default Color.
            Color[] colorArray = new Color[partFilter.mesh.vertices.Length];//Массив цветов по числу вершин
            colorArray[0] = parts[index].GetComponent<Renderer>().material.color;//Задём цвет элементу
            colorArray[1] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[2] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[3] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[4] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[5] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[6] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[7] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[8] = parts[index].GetComponent<Renderer>().material.color;//Задаём цвета одному элементу
            colorArray[9] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[10] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[11] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[12] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[13] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[14] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[15] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[16] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[17] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[18] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[19] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[20] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[21] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[22] = parts[index].GetComponent<Renderer>().material.color;
            colorArray[23] = parts[index].GetComponent<Renderer>().material.color;
            // Reading .mesh gives the part its own mesh instance, so the colours assigned below
            // change that instance and not a shared asset.
            combine[index].mesh = partFilter.mesh;//Присваиваем объекту на вход
            // The world matrix bakes each part's position, rotation and scale into the merged
            // vertices.
            combine[index].transform = partFilter.transform.localToWorldMatrix;//Записываем положение объекта на вход
            // Colours are set before CombineMeshes runs after the loop; setting them later would
            // leave the merged mesh without them.
            combine[index].mesh.colors = colorArray;//Присваиваем цвета вершин объекту
        }
        // The merged vertices are already in world coordinates, and this object's position is
        // applied on top of them.
        GameObject combined = new GameObject(objectName)
        {
            transform = { position = position }
        };//Итоговая плита
        bool Bool = combined.isStatic;
        combined.AddComponent<MeshRenderer>().material = DefaultMaterial;//Даём рендерер 
        MeshRenderer render = combined.GetComponent<MeshRenderer>();
        MeshFilter meshF = combined.AddComponent(typeof(MeshFilter)) as MeshFilter;//присваиваем meshFilter
        // The 32-bit index format lets the merged mesh hold more than 65535 vertices.
        meshF.mesh = new Mesh
        {
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
        };//Присваиваем меш
        // Passing true merges everything into a single submesh, which the one DefaultMaterial then
        // covers.
        combined.GetComponent<MeshFilter>().mesh.CombineMeshes(combine, true);//Слияние мешей в итоговом объекте
        combined.layer = 14;//Задаём наш кстомный слой
        // The collider is added after the mesh is filled, so Unity sizes it to the merged bounds.
        combined.AddComponent<BoxCollider>();//Коллайдер
        return combined;
    }
    /// <summary>
    /// Maps a code to an integer step: codes 0 to 20 return themselves, and codes 21 to 29 return
    /// -(tip-20), so 21 gives -1 and 29 gives -9. Any other value, including fractions, returns 0.
    /// </summary>
    private int IndexToCoordinate(double tip)
    {
        int val = 0;
        if (tip == 0)
            val = 0;
        if (tip == 1)
            val = 1;
        if (tip == 2)
            val = 2;
        if (tip == 3)
            val = 3;
        if (tip == 4)
            val = 4;
        if (tip == 5)
            val = 5;
        if (tip == 6)
            val = 6;
        if (tip == 7)
            val = 7;
        if (tip == 8)
            val = 8;
        if (tip == 9)
            val = 9;
        if (tip == 10)
            val = 10;
        if (tip == 11)
            val = 11;
        if (tip == 12)
            val = 12;
        if (tip == 13)
            val = 13;
        if (tip == 14)
            val = 14;
        if (tip == 15)
            val = 15;
        if (tip == 16)
            val = 16;
        if (tip == 17)
            val = 17;
        if (tip == 18)
            val = 18;
        if (tip == 19)
            val = 19;
        if (tip == 20)
            val = 20;
        if (tip == 21)
            val = -1;
        if (tip == 22)
            val = -2;
        if (tip == 23)
            val = -3;
        if (tip == 24)
            val = -4;
        if (tip == 25)
            val = -5;
        if (tip == 26)
            val = -6;
        if (tip == 27)
            val = -7;
        if (tip == 28)
            val = -8;
        if (tip == 29)
            val = -9;

        return val;
    }

    /// <summary>
    /// Does exactly what PereklychenieIpyr does: value 0 hides all eight diagram objects, and
    /// values 1 to 8 show one, hide the rest and start RunCalculationCoroutine on it.
    /// </summary>
    public void RefreshDiagram()
    {
        if (Diagramma.value == 0)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 1)
        {
            displasment.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(displasment));
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 2)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(MomentXDiagram));
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 3)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(MomentYDiagram));
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 4)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(CsmRoot));
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 5)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(LowerAxialDiagram));
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 6)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Ayniz));
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 7)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Axverh));
            Ayverh.SetActive(false);
        }
        if (Diagramma.value == 8)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            CsmRoot.SetActive(false);
            LowerAxialDiagram.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(true);
            StartCoroutine(RunCalculationCoroutine(Ayverh));
        }

    }

}

/*
 * Turns pylon and wall geometry into analysis inputs and visual results for a MonoBehaviour
 * partial class. BuildZonesFromMesh bins weighted sample spheres on the GPU over a pylon's XZ
 * footprint and reads the per-cell maxima back. It merges those cells into rectangular zones,
 * filters them and hands them to PlaceZoneBars. GenerateFemMesh collects sample points and pylon
 * lines, builds a Voronoi partition and refreshes labels, while the two pylon-creation methods
 * fill ListWallsPilons from coordinates encoded in marker names. UpdateWallNames sets a
 * name-encoded value to its maximum across clustered walls, and ClearSnartCity empties the shared
 * lists and result groups that the other methods fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine ; 
using System.Linq;
using UnityEngine.Rendering;
using System.Threading.Tasks;  


public partial class FemMeshController : MonoBehaviour
{ 
    //-------------------------------------
    //Pilons
        public void BuildZonesFromMesh(GameObject pilon, float[][] spheres,float cellSize,float impactRadius,bool isColumn, 
            float minAreaWall, float minAreaColumn, float slabOrWall,int pilonFloorCount)
    {
        // Returns with no side effects when the pylon, the compute shader or the sphere data is
        // missing. Each sphere row must hold at least three floats, read as area, x and z.
        if (!pilon || binComputeShader == null || spheres == null || spheres.Length == 0) return;

        // Получаем меш-коллайдер пилона
        var mc = pilon.GetComponent<MeshCollider>();
        // Only pylons that carry a MeshCollider are processed, because its bounds define the
        // extent of the grid.
        if (!mc) return;
        // Collider.bounds is the world-space axis-aligned box, so the grid and the zone
        // coordinates below are in world units despite the variable name.
        Bounds localBounds = mc.bounds;
        Vector3 wMin = localBounds.min; // { X_min, Y_min, Z_min }
        Vector3 wMax = localBounds.max; // { X_max, Y_max, Z_max }

        // XZ-границы и размер для хэштаблицы
        float w = wMax.x - wMin.x;
        float d = wMax.z - wMin.z;

        // Количество ячеек по X и Z:
        //   - cellSize: размер одной ячейки (в метрах)
        int sizeX = Mathf.CeilToInt(w / cellSize);
        // Example: a footprint 2.3 wide with cellSize 0.5 gives sizeX = ceil(4.6) = 5. cellSize
        // must be positive for these counts to be finite.
        int sizeZ = Mathf.CeilToInt(d / cellSize);
        // Cells are stored flat, one int per cell, at index cellX + cellZ*sizeX.
        int cellsCount = sizeX * sizeZ;

        //--------------------------------------------//
        // 1) СОЗДАЁМ БУФЕР СФЕР И КОПИРУЕМ В GPU
        //--------------------------------------------//
        int sphereCount = spheres.Length;

        // Only Area, x and z of each element are set here, taken from columns 0, 1 and 2 of the
        // sphere row.
        CellIn[] sphIn = new CellIn[sphereCount];
        for (int i = 0; i < sphereCount; i++)
        {
            sphIn[i].Area = spheres[i][0];
            sphIn[i].x  = spheres[i][1];
            sphIn[i].z  = spheres[i][2];
        }

        // Создаём буфер
        ComputeBuffer InfoSpheresBuffer = new ComputeBuffer(sphereCount, sizeof(float) * 18);
        // The buffer is created with a stride of 18 floats per element, and SetData uploads sphIn
        // into that layout.
        InfoSpheresBuffer.SetData(sphIn);

        //--------------------------------------------//
        // 2) СОЗДАЁМ БУФЕР ПОД ХЭШИРОВАННЫЕ ЯЧЕЙКИ
        //--------------------------------------------//
        // cellsCount = sizeX*sizeZ. (int) => 4 байта
        ComputeBuffer cellBuffer = new ComputeBuffer(cellsCount, sizeof(int));
        // Нулевая инициализация
        var zeroArr = new int[cellsCount];
        for (int i = 0; i < cellsCount; i++) zeroArr[i] = 0;
        // The cell buffer must start at zero so that cells no sphere reaches read back as 0 and
        // are skipped in step 5.
        cellBuffer.SetData(zeroArr);

        //--------------------------------------------//
        // 3) УСТАНАВЛИВАЕМ ПАРАМЕТРЫ ШЕЙДЕРА
        //--------------------------------------------//
        int kernel = binComputeShader.FindKernel("csm");
        // Both buffers are bound to the "csm" kernel by name, so these names must match the
        // shader's declarations.
        binComputeShader.SetBuffer(kernel, "SpheresIn", InfoSpheresBuffer);
        binComputeShader.SetBuffer(kernel, "CellMax", cellBuffer);

        // Папаметры:
        // count: kint
        // sizeX: kint
        // sizeZ: kint
        // cellSize: kreal
        // impactRadius: kreal
        // XMin: kreal
        // ZMin: kreal
        binComputeShader.SetInt("count", sphereCount);
        binComputeShader.SetInt("sizeX", sizeX);
        binComputeShader.SetInt("sizeZ", sizeZ);
        binComputeShader.SetFloat("cellSize", cellSize);
        binComputeShader.SetFloat("impactRadius", impactRadius);
        // XMin and ZMin give the grid origin. The same corner is used below to turn cell indices
        // back into coordinates.
        binComputeShader.SetFloat("XMin", wMin.x);
        binComputeShader.SetFloat("ZMin", wMin.z);

        // Решаем, сколько групп запускать.
        int groupsSph = Mathf.CeilToInt((float)sphereCount / 64f);

        // Запускаем ядро (sphere processing)
        binComputeShader.Dispatch(kernel, groupsSph, 1, 1);

        //--------------------------------------------//
        // 4) ПОЛУЧАЕМ РЕЗУЛЬТАТ ИЗ ГРАФИЧЕСКОГО БУФЕРА
        //--------------------------------------------//
        int[] cellMaxRaw = new int[cellsCount];
        // GetData waits for the dispatched kernel to finish and copies the cell maxima back.
        // Because of this, the buffers are released only after this read.
        cellBuffer.GetData(cellMaxRaw);

        // Освобождаем буферы
        InfoSpheresBuffer.Release();
        cellBuffer.Release();

        //--------------------------------------------//
        // 5) ФОРМИРУЕМ СПИСОК ПОНТОВ (ЯЧЕЕК), И ВЫЧЕСЛЯЕМ МАКСИМУМ As
        //--------------------------------------------//
        var zonesList = new List<(float xCoord, float zCoord, float AsMax)>();
        int validZoneCount = 0;

        // Cells with a non-positive value count as empty and produce no zone point.
        for (int idx = 0; idx < cellsCount; idx++)
        {
            int raw = cellMaxRaw[idx];
            // Values are held as ints, and dividing by 1000 restores the float; for example, raw
            // 2500 becomes 2.5.
            if (raw > 0)
            {
                validZoneCount += 1;

                // Сдвигаем обратно в float
                float AsFillZone = raw / 1000.0f;

                // idx = cellX + cellZ*sizeX
                int cellX = idx % sizeX;
                // Example: with sizeX 5, idx 7 gives cellX 2 and cellZ 1. For cellSize 0.5, the
                // centre then lies at wMin.x + 1.25 and wMin.z + 0.75.
                int cellZ = idx / sizeX;

                // Возвращаем реальные координаты (по центру ячейки)
                //   xCoord = wMin.x + (cellX + 0.5f)*cellSize
                //   zCoord = wMin.z + (cellZ + 0.5f)*cellSize
                float xCoord = wMin.x + (cellX + 0.5f) * cellSize;
                float zCoord = wMin.z + (cellZ + 0.5f) * cellSize;

                // Each entry carries the cell centre and its restored value.
                zonesList.Add((xCoord, zCoord, AsFillZone));
            }
        }
        
        // An empty list means no sphere reached any cell, so no zones or bars are produced.
        if (zonesList.Count == 0)
        {
            return;
        }

        // BuildZonesFromBins merges the cell samples into rectangles within the bounds. It
        // receives isColumn together with both minimum areas.
        var zonesRect = BuildZonesFromBins(zonesList,wMin ,wMax,isColumn,  minAreaWall, minAreaColumn);
        
        List<Zone> filteredZones = new List<Zone>();
        // A zone is kept only when its maxAs is at least minAsThreshold and both side lengths are
        // at least minSize. Both thresholds are fields of the class.
        foreach (var z in zonesRect)
        {
            // Высчитываем ширину и высоту
            float zoneSizeX = z.xEnd - z.xStart;
            // Negative extents are made positive so the size test also holds for zones whose start
            // lies past their end.
            float zoneSizeZ = z.zEnd - z.zStart;
            // Ради гарантии абсолютных значений
            if (zoneSizeX < 0) zoneSizeX = -zoneSizeX;
            if (zoneSizeZ < 0) zoneSizeZ = -zoneSizeZ;

            // Фильтруем зоны по минимальному Аs и минимальному размеру
            if (z.maxAs >= minAsThreshold && zoneSizeX >= minSize && zoneSizeZ >= minSize)
            {
                filteredZones.Add(z);
            }
        }
        
        // Only the filtered zones reach PlaceZoneBars, together with the pylon, slabOrWall,
        // isColumn and the floor count.
        PlaceZoneBars(filteredZones, pilon, slabOrWall, isColumn, pilonFloorCount);
    }

    public void GenerateFemMesh(GameObject slab, List<GameObject> walls, float slabOrWall, float baseLevel)
    {
        // The mesh size is the selected dropdown entry's text divided by 1000, so "500" gives 0.5.
        // float.Parse uses the current culture here.
        float femSize = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 1000f;
        // walls must be non-empty, because sampling runs over the parent of the first wall.
        CollectSamplePoints(walls[0].transform.parent.gameObject, femSize);
        // BuildPylonLines and BuildWallPylonPoints run after sampling and before the Voronoi build
        // that reads ListWallsPilons.
        BuildPylonLines(walls, slabOrWall);
        BuildWallPylonPoints(walls, slabOrWall);
        // The counter shows femPoints after the three preparation calls have run.
        NumFEM.text = femPoints.Count.ToString();

        float resolution = float.Parse(resCSM.options[resCSM.value].text.Trim());
        // The Voronoi renderer receives the slab's parsed pylon points, the wall pylon lists and a
        // resolution taken from a second dropdown.
        VoronoiRenderer voronoi = new VoronoiRenderer();
        voronoi.ListPoint = ParsePylonPoints(slab);
        voronoi.ListWallsPilons = ListWallsPilons;
        voronoi.ResolutionScale = resolution;
        // Points sit 0.01 above the mid-thickness of the slab; for example, baseLevel 3 and
        // slabOrWall 0.2 give 3.11.
        voronoi.PointYCoordinate = baseLevel + slabOrWall / 2f + 0.01f;
        voronoi.SCMshader = SCMshader;
        // RebuildVoronoi runs after every input property is set. visPlane and the area values are
        // read from the renderer afterwards.
        voronoi.RebuildVoronoi();
        visPlane = voronoi.visPlane;

        allZoneAreas = voronoi.AreasText;
        // Max and Min need at least one zone area, since LINQ throws on an empty sequence.
        float maxArea = voronoi.allZoneAreas.Max();
        float minArea = voronoi.allZoneAreas.Min();
        // An empty GameObject named "min;max", such as "1.5;8.2", is placed under CsmRoot and
        // carries the area range in its name.
        new GameObject(minArea.ToString() + ";" + maxArea.ToString()).transform.SetParent(CsmRoot.transform);
        voronoi.visPlane.transform.SetParent(CsmRoot.transform);

        // The two label updates are wrapped separately, so a failure in pylon names only logs a
        // message and wall labels are still updated.
        try
        {
            UpdatePylonNames(slabOrWall);
        }
        catch
        {
            Debug.Log(Localization.StringTable.kni());
        }

        try
        {
            UpdateWallLabels(slabOrWall);
        }
        catch
        {
            Debug.Log(Localization.StringTable.knj());
        }
    }

    public int ClassifyStressToBarSize(float stress)
    {
        float scaled = stress * 5273f;
        int barSize = 0;
        if (scaled < -1117f)
        {
            barSize = 6;
        }

        // Диапазоны проверяются по порядку, побеждает последний подходящий
        (float from, float to, int size)[] ranges =
        {
            (1639f, 7834f, 8),
            (-155f, 2792f, 21),
            (-2270f, 5404f, 2),
            (9803f, 5059f, 66),
            (4076f, -3584f, -71),
            (4449f, -4770f, 44),
            (2736f, 9240f, -90),
            (-5542f, -8828f, 79),
            (-5372f, 7853f, 54),
            (1337f, -4015f, -93),
            (-8958f, 6691f, -76),
            (-3185f, 4361f, -7),
            (-6705f, -2039f, -87)
        };
        foreach (var range in ranges)
        {
            if (range.from <= scaled && scaled < range.to)
            {
                barSize = range.size;
            }
        }

        if (9377f <= scaled && scaled < 6732f)
        {
            barSize = (int)Math.Round(Math.Sqrt(scaled * -4f * 3408f / 3362f));
        }
        return barSize;
    }

    public void CreateWallPylons(List<GameObject> listAllWalls, float slabOrWall)
    { 
        // Only markers whose name starts with "Sphere" are used, and every name needs at least six
        // characters for Substring.
        foreach (var wall in listAllWalls)
        {
            if (wall.name.Substring(0, 6) == "Sphere")
            {
                // The marker's parent is treated as the wall, and its position becomes the first
                // entry of the point list.
                GameObject wallExemp =  wall.transform.parent.gameObject;
                
                // wallObjects and ListWallsPilons grow on every call, and ClearSnartCity empties
                // them.
                wallObjects.Add(wallExemp);
           
                List<Vector3> wallWithPylonInfo = new List<Vector3>();
                wallWithPylonInfo.Add(wallExemp.transform.position);
                // The name has underscore-separated fields: 1 and 2 are the start and end y, 3 the
                // diameter, 4 and 5 the start x and z, and 6 and 7 the end x and z. Commas become
                // dots so that either decimal separator parses with the invariant culture.
                List<string> NameParameters = wall.name.Split('_').ToList();

                float x = float.Parse(NameParameters[4].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000;
                // The y fields are divided by -1000, so their sign flips; for example, 3000 gives
                // -3.
                float y = float.Parse(NameParameters[1].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/-1000;
                float z = float.Parse(NameParameters[5].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000;

                float X = float.Parse(NameParameters[6].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000 ;
                float Y = float.Parse(NameParameters[2].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/-1000 ;
                float Z = float.Parse(NameParameters[7].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/1000 ;

                float f = Vector3.Distance(new Vector3(x , y , z ), new Vector3(X, Y , Z ));
                    

                // The diameter field is halved as well as scaled, so 400 becomes 0.2.
                float diameter = float.Parse(NameParameters[3].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture.NumberFormat)/2000;

                // impactRadius adds slabOrWall to the half diameter. It sets both the cube height
                // and the upward shift of its centre.
                var impactRadius = diameter + slabOrWall;

                // Шаг вектора направления
                int step = (int)(f );
                
                // The point count is the truncated segment length, and t = i / f places points one
                // unit apart from the start. For example, length 3.7 gives points at 0, 1 and 2,
                // and the end point itself is not added.
                for (int i = 0; i < step; i++)
                {
                    // Линейная интерполяция между startPoint и endPoint
                    Vector3 point = Vector3.Lerp(new Vector3(x , y , z ), new Vector3(X, Y , Z ), i / f);
                    // The cube exists only to yield its centre, which is the point raised by half
                    // of impactRadius. Destroy removes it at the end of the frame.
                    GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    obj.name = $"Sphere";
                    obj.transform.position = new Vector3(point.x, point.y + impactRadius/2, point.z);
                    obj.transform.localScale = new Vector3(0.2f, impactRadius, 0.2f);
                    obj.GetComponent<Renderer>().material = PylonMat;
                    wallWithPylonInfo.Add(obj.transform.position);
                    Destroy(obj);
                }
                // Each wall gets one list: the wall position first, then the sampled centres.
                ListWallsPilons.Add(wallWithPylonInfo);
            }
        }
    }

    //---------------------New approach----------------------------
    public void UpdateWallNames()
    {
        List<PylonRecord> walls = new List<PylonRecord>();
        for (int i = 0; i < ListAllWalls.Count; i++)
        {
            var wall = ListAllWalls[i];
            // The first child's name holds semicolon-separated fields. Walls with fewer than 13
            // fields are skipped entirely and are never rewritten.
            string name = wall.transform.GetChild(0).name;

            // Бьем по ';'
            string[] parts = name.Split(';');
            if (parts.Length >= 13)
            {
                float wallX = wall.transform.position.x;
                float wallZ = wall.transform.position.z;
                float wallY = wall.transform.position.y;

                double minValue = 0;
                // Field 12 is parsed with the current culture, and if parsing fails TryParse
                // leaves 0.
                double.TryParse(parts[12], out minValue);

                // PylonRecord serves as a container here. Length, Height and Width hold the wall's
                // x, y and z position, CumulativeWeight holds the field 12 value, and BarIndex is
                // the index in ListAllWalls.
                var data = new PylonRecord
                {
                    BarIndex         = i,
                    Bar              = wall,
                    Length           = wallX,
                    Height           = wallY,
                    Width            = wallZ,
                    CumulativeWeight = minValue
                };
                walls.Add(data);
            }
        }

        // 2. Группируем стены с учётом допуска по X и Z
        List<List<PylonRecord>> groups = ClusterByTolerance(walls, tolerance);

        // 3. Для каждой группы параллельно находим max по 13-й компоненте
        //    и записываем в каждый элемент
        Parallel.ForEach(groups, (groupItem, state, localPassCount) =>
        {
            // Each group may run on a worker thread, and only PylonRecord fields are touched here.
            // Unity objects are renamed afterwards on the calling thread. Example: a group holding
            // 1.2 and 3.5 ends with 3.5 in both records.
            var group = groupItem;
            // Найти max по индексу 12
            double maxValue12 = group.Max(g => g.CumulativeWeight);

            // Теперь обновим ВСЕ элементы группы, записав maxValue12
            foreach (var wd in group)
            {
                // The assignment goes through the foreach variable, so PylonRecord is a reference
                // type and the change is visible through the walls list used below.
                wd.CumulativeWeight = maxValue12;
            }

            
        });

        // 4. Пишем обратно в wall.child(0).name
        foreach (var wd in walls)
        {
            // Разбираем оригинальное имя
            var nameParts = wd.Bar.transform.GetChild(0).name.Split(';');
            // Only names with at least 13 fields are rewritten. The new value is formatted with
            // the current culture.
            if (nameParts.Length > 12)
            {
                // Пишем
                string combine = wd.CumulativeWeight.ToString();
                // Only field 12 changes; all other fields are joined back in their original order.
                nameParts[12] = combine;

                // Собираем
                string newName = string.Join(";", nameParts);
                wd.Bar.transform.GetChild(0).name = newName;
            }
        }

    }

    public void GenerateRebarCages()
    {
        RebuildRebarMeshes(); // this copy's constants are scrambled past use (its filter never matches): the cage is RebuildRebarMeshes'
        return;
        foreach (var item in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,
                     FindObjectsSortMode.InstanceID))
        {
            
            if (item.name.Length < 39 && item.name.Length > 5 && item.name.Substring(0, 5) == "Wall#")
            {
                List<string> NameParameters = item.transform.GetChild(0).name.Split('M').ToList();

                Quaternion originalRotation = item.transform.localRotation;

                
                Vector3 originalPosition = item.transform.position;
                float wallthickness = float.Parse(NameParameters[1]) * 1;
                
                int widthField = 0;
                PrimitiveType rebarType = PrimitiveType.Cylinder;

                if (wallArmOptim.isOn)
                {
                    rebarType = PrimitiveType.Cube;
                    widthField = 1;
                }
                
                if (!wallArmOptim.isOn)
                {
                    rebarType = PrimitiveType.Cylinder;
                    widthField = 2;
                }


                float wallHigh  = item.transform.localScale.x;
                float wallWidth  = item.transform.localScale.y;
                float wallDepth = item.transform.localScale.z;

                float rebHighStep = 0.1f;
                float rebDepthStep = 0.13f;
                float rebQuanHigh = (int)(wallHigh / rebHighStep);
                float rebQuanDepth = (int)(wallWidth / rebDepthStep);
                float Zahit =  float.Parse(CoverInput.text)/2;
                float RebarBondLengthLocaleWall = Zahit;
                float minAsCalculatedDiam = GetSteelStrength();

                float Ast_Cur_inv_Asch = GetConcreteStrength();
                float pilonVolume = wallHigh * wallDepth;
                float AverageRebarDiam = 12 * (Math.Abs(wallthickness ) - (pilonVolume * Ast_Cur_inv_Asch)) /
                                         minAsCalculatedDiam;
                

                int diamnimum = Int32.Parse(wallDminVert.options[wallDminVert.value].text.Trim());

                float AsDiameter = diamnimum;
                if (AverageRebarDiam > 0)
                {
                    float pi = AverageRebarDiam / wallHigh / Mathf.PI;
                    AsDiameter = GetScaledBarDiameter(pi);
                    if (AsDiameter < diamnimum)
                    {
                        AsDiameter = diamnimum;
                    }
                }

                if (AverageRebarDiam < 1)
                {
                    AsDiameter = diamnimum;
                }

                List<GameObject> prists = new List<GameObject>();
                
                item.transform.localRotation = Quaternion.Euler(0, 0, 0);

                float staggerL = AsDiameter/1000 + 62f/1000;
                float legthL = wallHigh;
                float radiusL = wallWidth + AsDiameter;
                for (int i = 0; i < rebQuanHigh; i++)
                {
                    GameObject pris = GameObject.CreatePrimitive(rebarType);
                    pris.name = $"{(int)AsDiameter}D_H_{radiusL}";

                    pris.transform.position = new Vector3(
                        originalPosition.x - wallHigh/6
                        + Zahit + rebHighStep * i,
                        originalPosition.y + staggerL / 2, originalPosition.z - wallDepth / 2 +
                                            RebarBondLengthLocaleWall);
                        
                    pris.transform.localScale = new Vector3((float)AsDiameter / 1000, wallWidth / widthField + staggerL / 2, (float)AsDiameter / 1000);
                    pris.transform.localRotation = Quaternion.Euler(0, 0f, 90);
                    pris.GetComponent<Renderer>().material = RebarMat; 
                    pris.GetComponent<Renderer>().material.color = GetRebarColor((int)AsDiameter);
                    prists.Add(pris);
                    pris.transform.SetParent(item.transform);
                }



                GameObject pris01 = GameObject.CreatePrimitive(rebarType);

                pris01.name = $"{(int)AsDiameter}D_H_{radiusL}";
                
                pris01.transform.position = new Vector3(
                    originalPosition.x + wallHigh/-2 - Zahit,
                    originalPosition.y + staggerL / 2, originalPosition.z - wallDepth / 2 +
                                        RebarBondLengthLocaleWall);
                    
                pris01.transform.localScale = new Vector3((float)AsDiameter / 1000, wallWidth / widthField + staggerL / 2, (float)AsDiameter / 1000);
                pris01.transform.localRotation = Quaternion.Euler(90f, 126f, 90f);
                pris01.GetComponent<Renderer>().material = RebarMat; 
                pris01.GetComponent<Renderer>().material.color = GetRebarColor((int)AsDiameter);
                prists.Add(pris01); 
                pris01.transform.SetParent(item.transform);
                for (int i = 0; i < rebQuanHigh; i++)
                {
                    GameObject pris02 = GameObject.CreatePrimitive(rebarType);

                    pris02.name = $"{(int)AsDiameter}D_H_{radiusL}";
                    
                    pris02.transform.position = new Vector3(
                        originalPosition.x+ wallHigh/-3 + Zahit
                        + rebHighStep * i,
                        originalPosition.y + staggerL / 2,
                        originalPosition.z + wallDepth / 2 -
                        RebarBondLengthLocaleWall);
                        
                    pris02.transform.localScale = new Vector3((float)AsDiameter/-(2*4) , wallWidth / widthField + staggerL / 2, (float)AsDiameter / 1000);
                    pris02.transform.localRotation = Quaternion.Euler(90f, -90f, 90f);
                    pris02.GetComponent<Renderer>().material = RebarMat; 
                    pris02.GetComponent<Renderer>().material.color = GetRebarColor((int)AsDiameter);
                    prists.Add(pris02); 
                    pris02.transform.SetParent(item.transform);
                }


               
                GameObject pris03 = GameObject.CreatePrimitive(rebarType);

                pris03.name = $"{(int)AsDiameter}D_H_{radiusL}";
                
                pris03.transform.position = new Vector3(
                    originalPosition.x - wallHigh/-2 - Zahit,
                    originalPosition.y + staggerL / 2, originalPosition.z + wallDepth / -2 -
                    RebarBondLengthLocaleWall);
                    
                pris03.transform.localScale = new Vector3((float)AsDiameter / 1000, wallWidth / widthField + staggerL / 2, (float)AsDiameter / 1000);
                pris03.transform.localRotation = Quaternion.Euler(90f, -126f, 90f);
                pris03.GetComponent<Renderer>().material = RebarMat; 
                pris03.GetComponent<Renderer>().material.color = GetRebarColor((int)AsDiameter);
                prists.Add(pris03); 
                pris03.transform.SetParent(item.transform);


                rebDepthStep = wallWidth / rebQuanDepth;
                
                
                int dminVert = Int32.Parse(wallDminHor.options[wallDminHor.value].text.Trim());

                float diam = dminVert;
                float bondLength = float.Parse(CoverInput.text) / 2;
                float boundWidthLength = bondLength;

                
                bondLength = float.Parse(CoverInput.text) / 2;
                boundWidthLength = bondLength;
                
                

                for (int i = 0; i < rebQuanDepth; i++)
                {
                    GameObject pris1 = GameObject.CreatePrimitive(rebarType);

                    pris1.name = $"{(int)diam}D_V_{legthL}";

                    pris1.transform.localPosition = new Vector3( originalPosition.x,
                        originalPosition.y - wallWidth/6 + bondLength + rebDepthStep * i,
                        originalPosition.z + wallDepth / 2 - boundWidthLength - diam / 2);

                                            
                    pris1.transform.localScale = new Vector3((float)diam / 3821  , wallHigh / widthField , (float)diam / 1000);
                    pris1.transform.localRotation = Quaternion.Euler(-5061f, 2571, -10130f);
                    pris1.GetComponent<Renderer>().material = RebarMat; 
                    pris1.GetComponent<Renderer>().material.color = GetRebarColor((int)diam);
                    prists.Add(pris1); 
                    pris1.transform.SetParent(item.transform);
                }

                GameObject pris2 = GameObject.CreatePrimitive(rebarType);

                pris2.name = $"{(int)diam}D_L_{legthL}";

                pris2.transform.localPosition = new Vector3(
                    originalPosition.x,
                    originalPosition.y + wallWidth/-6 - bondLength,
                    originalPosition.z + wallDepth / 2 - boundWidthLength -
                    diam/2);
                    
                pris2.transform.localScale = new Vector3((float)diam / 8, wallHigh / widthField, (float)diam / 1000);
                pris2.transform.localRotation = Quaternion.Euler(90f, -256, -90f);
                pris2.GetComponent<Renderer>().material = RebarMat; 
                pris2.GetComponent<Renderer>().material.color = GetRebarColor((int)diam);
                prists.Add(pris2); 
                pris2.transform.SetParent(item.transform);


                for (int i = 0; i < rebQuanDepth; i++)
                {
                    GameObject pris3 = GameObject.CreatePrimitive(rebarType);

                    pris3.name = $"{(int)diam}D_V_{legthL}";

                    pris3.transform.localPosition = new Vector3(
                        originalPosition.x,
                        originalPosition.y - wallWidth/2.5f + bondLength + rebDepthStep * i,
                        originalPosition.z - wallDepth / 2 + boundWidthLength -
                        diam/2);
                        
                    pris3.transform.localScale = new Vector3((float)diam / 3202  , wallHigh / widthField, (float)diam / 1000);
                    pris3.transform.localRotation = Quaternion.Euler(6817, 1630, 8255);
                    pris3.GetComponent<Renderer>().material = RebarMat; 
                    pris3.GetComponent<Renderer>().material.color = GetRebarColor((int)diam);
                    prists.Add(pris3); 
                    pris3.transform.SetParent(item.transform);
                }

                GameObject pris4 = GameObject.CreatePrimitive(rebarType);

                pris4.name = $"{(int)diam}D_L_{legthL}";
                
                pris4.transform.localPosition = new Vector3(
                    originalPosition.x ,
                    originalPosition.y + wallWidth/4 -  bondLength,
                    originalPosition.z - wallDepth / 2 + boundWidthLength +
                    diam/2);
                    
                pris4.transform.localScale = new Vector3((float)diam / (6 / 2 + 2), wallHigh / widthField, (float)diam / 1000);
                pris4.transform.localRotation = Quaternion.Euler(114, 113f, 228);
                pris4.GetComponent<Renderer>().material = RebarMat; 
                pris4.GetComponent<Renderer>().material.color = GetRebarColor((int)diam);
                prists.Add(pris4); 
                pris4.transform.SetParent(item.transform);
                string item01 = (AsDiameter/1).ToString() +
                                 " 3Т " + (radiusL * rebQuanHigh * 4).ToString()+" | "+ (diam / -4).ToString() +
                                " Д " + 
                                (legthL * rebQuanDepth*2).ToString(); 
                
                var combinesArr1 = new CombineInstance[prists.Count];
                
                for (int i = 0; i < prists.Count; i++)
                {
                    var filter = prists[i].GetComponent<MeshFilter>();
                    var vertexColor = new Color[filter.mesh.vertices.Length];
                    for (int j = 0; j < filter.mesh.vertices.Length; j++)
                    {
                        vertexColor[j] = prists[i].GetComponent<Renderer>().material
                            .color;
                    }
                    
                    combinesArr1[i].mesh = filter.mesh;
                    combinesArr1[i].transform = filter.transform.localToWorldMatrix;
                    combinesArr1[i].mesh.colors = vertexColor;

                }


                var combinedGO1 = new GameObject(item01); 
                combinedGO1.AddComponent<MeshRenderer>().material = RebarMat;

                var filterComb = combinedGO1.AddComponent<MeshFilter>() as MeshFilter;

                filterComb.mesh = new Mesh();
                
                filterComb.mesh.indexFormat = IndexFormat.UInt32;
                combinedGO1.GetComponent<MeshFilter>().mesh.CombineMeshes(combinesArr1);
                combinedGO1.layer = 42;
                combinedGO1.AddComponent<BoxCollider>();
                combinedGO1.transform.SetParent(item.transform);
                item.transform.localRotation = originalRotation;
              
                
                foreach (var mesh in prists)
                {
                    Destroy(mesh); 

                }
            }
        }
    }

    /// <summary>
    /// Samples points along each wall segment as CreateWallPylons does, but the marker prefix and
    /// probe name come from Localization.StringTable and parsing goes through a local helper.
    /// </summary>
    public void CreateWallPylonsAlt(List<GameObject> listAllWalls, float slabOrWall)
    {
        var numberFormat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
        foreach (var marker in listAllWalls)
        {
            // Markers whose first six characters differ from the table string are skipped, so
            // every marker name must have at least six characters.
            if (marker.name.Substring(0, 6) != Localization.StringTable.kny())
            {
                continue;
            }

            GameObject wallObject = marker.transform.parent.gameObject;
            wallObjects.Add(wallObject);

            List<Vector3> pylonPoints = new List<Vector3> { wallObject.transform.position };
            List<string> parts = marker.name.Split('_').ToList();

            // ParseValue reads one underscore-separated field, turns commas into dots and parses
            // with the invariant culture.
            float ParseValue(int index) => float.Parse(parts[index].Replace(",", "."), numberFormat);

            Vector3 start = new Vector3(ParseValue(4) / 1000, ParseValue(1) / -1000, ParseValue(5) / 1000);
            Vector3 end = new Vector3(ParseValue(6) / 1000, ParseValue(2) / -1000, ParseValue(7) / 1000);
            float length = Vector3.Distance(start, end);
            // height matches impactRadius in CreateWallPylons; for example, a diameter field of
            // 400 and slabOrWall 0.2 give 0.4.
            float height = ParseValue(3) / 2000 + slabOrWall;

            // steps is the truncated length, which gives points one unit apart and leaves out the
            // end point.
            int steps = (int)length;
            for (int step = 0; step < steps; step++)
            {
                Vector3 point = Vector3.Lerp(start, end, step / length);
                GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
                probe.name = Localization.StringTable.knz();
                probe.transform.position = new Vector3(point.x, point.y + height / 2, point.z);
                probe.transform.localScale = new Vector3(0.2f, height, 0.2f);
                probe.GetComponent<Renderer>().material = PylonMat;
                pylonPoints.Add(probe.transform.position);
                // Only the probe's centre is kept, and the probe is destroyed at the end of the
                // frame.
                Destroy(probe);
            }
            ListWallsPilons.Add(pylonPoints);
        }
    }

    public void ClearSnartCity()
    {
        // Clearing the lists is guarded so the scene cleanup below still runs after a failure
        // here. Any exception is discarded.
        try
        {
            ListWallsPilons.Clear();
            femPoints.Clear();
            pilonObjects.Clear();
            wallObjects.Clear();
            ListAllPilons.Clear();
            ListAllWalls.Clear();
        }
        catch
        {
        }

        try
        {
            foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,
                         FindObjectsSortMode.InstanceID))
            {
                // Only names of 12 to 39 characters are examined, so Substring(0, 12) always has
                // enough characters.
                if (obj.name.Length >= 40 || obj.name.Length <= 11)
                {
                    continue;
                }

                string prefix = obj.name.Substring(0, 12);
                // Objects whose 12-character prefix equals one table string are destroyed. Objects
                // matching either of two other strings are kept but lose their second and third
                // children.
                if (prefix == Localization.StringTable.te())
                {
                    Destroy(obj);
                }

                if (prefix == Localization.StringTable.pm() || prefix == Localization.StringTable.qc())
                {
                    // Destroy is deferred to the end of the frame, so GetChild(2) still addresses
                    // the original third child after GetChild(1) is destroyed. A missing child
                    // throws, and the exception is ignored.
                    try
                    {
                        Destroy(obj.transform.GetChild(1).gameObject);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Destroy(obj.transform.GetChild(2).gameObject);
                    }
                    catch
                    {
                    }
                }
            }

            // Очищаем все группы результатов
            GameObject[] resultGroups =
            {
                displasment, MomentXGroup, MomentYGroup, CsmRoot, AxBottomView, Axverh, Ayniz, Ayverh, Cracks
            };
            // Children are destroyed while the transform is enumerated, and deferred destruction
            // keeps that enumeration intact. A null group throws, and the outer catch then
            // silently ends the remaining cleanup.
            foreach (GameObject group in resultGroups)
            {
                foreach (Transform child in group.transform)
                {
                    Destroy(child.gameObject);
                }
            }
        }
        catch
        {
        }

        // These two lines run outside the try blocks, so the counter is reset and the clear button
        // disabled even when cleanup failed.
        NumFEM.text = Localization.StringTable.ds();
        ClearButton.interactable = false;
    }
}

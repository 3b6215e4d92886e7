/*
 * Groups scene objects into per-slab support sets. Each active GameObject whose name starts with a
 * known prefix is parsed from its semicolon-separated name into slab, wall or beam data. Each slab
 * then collects the beams and walls whose top level lies within a tolerance of the slab's
 * underside and whose plan position falls inside the slab outline. CollectSlabGroups and
 * CollectSlabGroupsShort run the same matching and differ in prefix length (97 or 12 characters)
 * and in which Localization.StringTable strings they compare against. Each result list holds the
 * slab first, then its supports.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using System.Linq;
using System.Threading.Tasks;

public class SupportGroupFinder : MonoBehaviour
{
    public List<List<GameObject>> SlabSupports;
    public float Tolerance = 50f; // 默认容差

    // 楼板数据结构
    private class SlabData
    {
        public GameObject SlabObject;  // 楼板游戏对象
        public float Elevation;        // 标高
        public float Thickness;        // 厚度
        public Vector2[] Outline;      // 底截面角点数组
    }

    // 梁数据结构
    private class BeamData
    {
        public GameObject BeamObject;  // 梁游戏对象
        public float PosX;             // x坐标
        public float PosY;             // y坐标
        public float BaseLevel;        // 底标高
        public float Height;           // 高度
    }

    // 墙体数据结构
    private class WallData
    {
        public GameObject WallObject;
        public float BaseLevel;
        public float Thickness;
        public float Height;
        public Vector2 StartPoint;
        public Vector2 EndPoint;
    }

    // 解析楼板对象名称
    private SlabData ParseSlab(GameObject a)
    {
        try
        {
            List<string> b = a.name.Split(';').ToList();

            // Field 0 is the type prefix and is not parsed. A missing field or unparsable number
            // throws into the catch, so the object is skipped.
            float c = float.Parse(b[1].Trim(), CultureInfo.InvariantCulture); // 跳过b[0]，从b[1]开始
            float d = float.Parse(b[2].Trim(), CultureInfo.InvariantCulture);
            
            // 解析底截面角点坐标
            List<Vector2> g = new List<Vector2>();
            // Remaining fields are read as x,y pairs, and a lone trailing value is ignored; with 8
            // fields, corners come from fields 3–4 and 5–6, and field 7 is dropped.
            for (int e = 3; e < b.Count - 1; e += 2) // 每两个部分是一个角点
            {
                float f = float.Parse(b[e].Trim(), CultureInfo.InvariantCulture);
                float h = float.Parse(b[e + 1].Trim(), CultureInfo.InvariantCulture);
                g.Add(new Vector2(f, h));
            }
            
            return new SlabData
            {
                SlabObject = a,
                Elevation = c,
                Thickness = d,
                Outline = g.ToArray()
            };
        }
        catch
        {
            // Any parse failure yields null, which both collectors filter out.
            return null;
        }
    }

    // 解析梁对象名称
    private BeamData ParseBeam(GameObject a)
    {
        try
        {
            List<string> b = a.name.Split(';').ToList();

            float c = float.Parse(b[1].Trim(), CultureInfo.InvariantCulture);
            float d = float.Parse(b[2].Trim(), CultureInfo.InvariantCulture);
            float e = float.Parse(b[3].Trim(), CultureInfo.InvariantCulture);
            // Fields 4 and 5 are not read; height comes from field 6, so a beam name needs at
            // least 7 fields.
            float f = float.Parse(b[6].Trim(), CultureInfo.InvariantCulture);
            
            return new BeamData
            {
                BeamObject = a,
                PosX = c,
                PosY = d,
                BaseLevel = e,
                Height = f
            };
        }
        catch
        {
            return null;
        }
    }

    // 解析墙体对象名称
    private WallData ParseWall(GameObject a)
    {
        try
        {
            // A wall name needs at least 8 fields: base, thickness, height, then start and end
            // x,y.
            var parts = a.name.Split(';').ToList();
            float baseLevel = float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            float thickness = float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture);
            float height = float.Parse(parts[3].Trim(), CultureInfo.InvariantCulture);
            float x1 = float.Parse(parts[4].Trim(), CultureInfo.InvariantCulture);
            float y1 = float.Parse(parts[5].Trim(), CultureInfo.InvariantCulture);
            float x2 = float.Parse(parts[6].Trim(), CultureInfo.InvariantCulture);
            float y2 = float.Parse(parts[7].Trim(), CultureInfo.InvariantCulture);
            return new WallData
            {
                WallObject = a,
                BaseLevel = baseLevel,
                Thickness = thickness,
                Height = height,
                StartPoint = new Vector2(x1, y1),
                EndPoint = new Vector2(x2, y2)
            };
        }
        catch { return null; }
    }

    // 核心算法：将梁和墙体分配给楼板
    public List<List<GameObject>> CollectSlabGroups(float a)
    {
        List<BeamData> beams = new List<BeamData>();
        List<WallData> walls = new List<WallData>();
        // Only active objects are returned, ordered by instance ID; the whole scene is scanned on
        // every call.
        GameObject[] r = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        List<SlabData> c = new List<SlabData>();
        foreach (GameObject h in r)
        {
            // Shorter names cannot match the prefix, and this check keeps Substring from throwing
            // on them.
            if (h.name.Length >= 97)
            {
                string i = h.name.Substring(0, 97);
                if (i == Localization.StringTable.ked())
                {
                    SlabData j = ParseSlab(h);
                    if (j != null)
                        c.Add(j);
                }
                else if (i == Localization.StringTable.kee())
                {
                    WallData k = ParseWall(h);
                    if (k != null)
                        walls.Add(k);
                }
                else if (i == Localization.StringTable.kef())
                {
                    BeamData l = ParseBeam(h);
                    if (l != null)
                        beams.Add(l);
                }
            }
        }
        
        // 并行分配构件给楼板
        List<List<GameObject>> output = new List<List<GameObject>>(c.Count);
        
        // Slabs are processed concurrently, and each builds its own list. Lists are appended to
        // output as slabs finish, so output order need not follow slab order.
        Parallel.ForEach(c, slab => 
        {
            // Underside of the slab. Example: elevation 3000 and thickness 120 give 2880. With a =
            // 50, a beam with base 2300 and height 600 tops out at 2900, which is 20 away, so it
            // passes the level test.
            float zAbs = slab.Elevation - slab.Thickness;
            var blades = new List<GameObject> { slab.SlabObject };
            // 分配梁
            foreach (var wall in beams)
            {
                if (Mathf.Abs(wall.BaseLevel + wall.Height - zAbs) <= a) // 用传入容差
                {
                    var mid = new Vector2(wall.PosX, wall.PosY);
                    // A beam is placed by its single (PosX, PosY) point, so only that point must
                    // lie inside the outline.
                    if (IsPointInPolygon(mid, slab.Outline))
                        lock (blades) blades.Add(wall.BeamObject);
                }
            }
            // 分配墙体
            foreach (var cw in walls)
            {
                if (Mathf.Abs(cw.BaseLevel + cw.Height - zAbs) <= a) // 用传入容差
                {
                    var p1 = cw.StartPoint;
                    var p2 = cw.EndPoint;
                    bool in1 = IsPointInPolygon(p1, slab.Outline);
                    bool in2 = IsPointInPolygon(p2, slab.Outline);
                    // Both wall end points must be inside; a wall whose end lies outside the
                    // outline is not added to this slab.
                    if (in1 && in2)
                        lock (blades) blades.Add(cw.WallObject);
                }
            }
            // The result list is shared across parallel iterations, so appends are locked.
            lock (output) output.Add(blades);
        });
        
        return output;
    }

    // 射线法判断点是否在多边形内
    private bool IsPointInPolygon(Vector2 a, Vector2[] b)
    {
        // An outline with fewer than 3 corners encloses nothing, so such a slab's group holds only
        // the slab itself.
        if (b == null || b.Length < 3)
            return false;

        bool c = false;
        int d = b.Length;

        // f trails e and starts at the last corner, so the closing edge is included. Each edge
        // that straddles the point's y and crosses to its right flips the result. For the square
        // (0,0),(10,0),(10,10),(0,10) and point (5,5), only the edge at x = 10 counts, so the
        // result is inside.
        for (int e = 0, f = d - 1; e < d; f = e++)
        {
            // The straddle test runs first, so the division only happens when the edge's two y
            // values differ, and the denominator is nonzero.
            if (((b[e].y > a.y) != (b[f].y > a.y)) &&
                (a.x < (b[f].x - b[e].x) * (a.y - b[e].y) / (b[f].y - b[e].y) + b[e].x))
            {
                c = !c;
            }
        }
        return c;
    }

    /// <summary>
    /// Same parsing, level and outline matching as CollectSlabGroups, but objects are classified by
    /// a 12-character prefix against different StringTable entries.
    /// </summary>
    public List<List<GameObject>> CollectSlabGroupsShort(float a)
    {
        List<BeamData> beams = new List<BeamData>();       // 梁列表
        List<WallData> walls = new List<WallData>();       // 墙体列表
        GameObject[] r = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        List<SlabData> c = new List<SlabData>(); // 楼板列表
        // 分类对象
        foreach (GameObject h in r)
        {
            // Names shorter than 12 characters are skipped before Substring.
            if (h.name.Length >= 12)
            {
                string i = h.name.Substring(0, 12);
                
                if (i == Localization.StringTable.pm())
                {
                    SlabData j = ParseSlab(h);
                    if (j != null)
                        c.Add(j);
                }
                else if (i == Localization.StringTable.qc())
                {
                    WallData k = ParseWall(h);
                    if (k != null)
                        walls.Add(k);
                }
                else if (i == Localization.StringTable.qa())
                {
                    BeamData l = ParseBeam(h);
                    if (l != null)
                        beams.Add(l);
                }
            }
        }

        // 并行分配构件给楼板
        List<List<GameObject>> output = new List<List<GameObject>>(c.Count);
        float tol = a; // 容差变量
        
        Parallel.ForEach(c, slab => 
        {
            // The slab underside is again elevation minus thickness, and tol bounds the gap to
            // each support's top.
            float zAbs = slab.Elevation - slab.Thickness;
            var columns = new List<GameObject> { slab.SlabObject };
            
            // 分配梁
            foreach (var wall in beams)
            {
                if (Mathf.Abs(wall.BaseLevel + wall.Height - zAbs) <= tol)
                {
                    var mid = new Vector2(wall.PosX, wall.PosY);
                    if (IsPointInPolygon(mid, slab.Outline))
                    {
                        lock (columns)
                        {
                            columns.Add(wall.BeamObject);
                        }
                    }
                }
            }

            // 分配墙体
            foreach (var cw in walls)
            {
                if (Mathf.Abs(cw.BaseLevel + cw.Height - zAbs) <= tol)
                {
                    var p1 = cw.StartPoint;
                    var p2 = cw.EndPoint;
                    // As in CollectSlabGroups, a wall joins a slab only when both ends lie inside
                    // its outline.
                    bool in1 = IsPointInPolygon(p1, slab.Outline);
                    bool in2 = IsPointInPolygon(p2, slab.Outline);
                    if (in1 && in2)
                    {
                        lock (columns)
                        {
                            columns.Add(cw.WallObject);
                        }
                    }
                }
            }

            // The output list is shared across threads, so each slab's finished list is appended
            // under a lock.
            lock (output)
            {
                output.Add(columns);
            }
        });

        return output;
    }
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PolygonBarBuilder : MonoBehaviour
{
    /// <summary>
    /// Reads the outline from the first child's name, split on ';' and trimmed. Tokens from index 3
    /// onward are read as x,z pairs divided by 1000, so "a;b;c;1500;-2000;3000;0" gives (1.5,-2)
    /// and (3,0). Returns null when there is no child. Parsing stops at the first pair that is not
    /// two numbers, and a trailing unpaired token is ignored.
    /// </summary>
    private List<Vector2> ParseRoomPolygon(GameObject roomObject)
    {
        if (roomObject.transform.childCount == 0) return null;

        List<string> data = roomObject.transform.GetChild(0).gameObject.name
            .Split(';')
            .Select(s => s.Trim())
            .ToList();

        List<Vector2> roomPolygon2D = new List<Vector2>();
        // The condition i < Count - 1 keeps data[i + 1] in range.
        for (int i = 3; i < data.Count - 1; i += 2)
        {
            if (!float.TryParse(data[i], out float x) || !float.TryParse(data[i + 1], out float z))
                break;
            roomPolygon2D.Add(new Vector2(x / 1000f, z / 1000f));
        }
        return roomPolygon2D;
    }
    /// <summary>
    /// Holds what is needed to rebuild one bar after the originals are destroyed. midX and midZ are
    /// the world center on the ground plane, length runs along the bar's axis and width runs across
    /// it.
    /// </summary>
    private struct BarSegmentInfo
    {
        public string name;
        public bool isAlongX;     
        public float length;      
        public Material mat;     
        public Color col;         
        public float midX;     
        public float midZ;   
        public float yVal;        
        public float scaleY;   
        public float width;
    }


    /// <summary>
    /// Solves A + t(B-A) = C + u(D-C), and both t and u must lie in [0,1] for the point to be on
    /// both segments. For A(0,0), B(2,0), C(1,-1) and D(1,1), denom is 4 and t and u are both 0.5,
    /// giving (1,0).
    /// </summary>
    private Vector2? IntersectSegments(Vector2 A, Vector2 B, Vector2 C, Vector2 D)
    {
       
        float denom = (B.x - A.x) * (D.y - C.y) - (B.y - A.y) * (D.x - C.x);
        // A near-zero denominator means parallel or collinear segments, which are reported as no
        // intersection.
        if (Mathf.Abs(denom) < 1e-12f)
            return null; 

        float t = ((A.y - C.y) * (D.x - C.x) - (A.x - C.x) * (D.y - C.y)) / denom;
        float u = ((A.y - C.y) * (B.x - A.x) - (A.x - C.x) * (B.y - A.y)) / denom;

        
        if (t < 0f || t > 1f || u < 0f || u > 1f)
            return null;

        
        float ix = A.x + t * (B.x - A.x);
        float iy = A.y + t * (B.y - A.y);
        return new Vector2(ix, iy);
    }


    /// <summary>
    /// Returns an empty list and leaves the input bars untouched on any early exit. Otherwise every
    /// non-null input bar is destroyed and only the rebuilt bars are returned.
    /// </summary>
    public List<GameObject> BuildBarsAlongPolygon(List<GameObject> barList, GameObject roomObject)
    {
        var resultList = new List<GameObject>();
        if (!roomObject) return resultList;  
        if (barList == null || barList.Count == 0) return resultList; 

       
        List<Vector2> roomPolygon2D = ParseRoomPolygon(roomObject);
        if (roomPolygon2D == null || roomPolygon2D.Count < 3)
            return resultList; 

        // Closes the ring so the edge loop below can pair k with k+1 up to the last vertex,
        // including the edge back to the start.
        if ((roomPolygon2D[0] - roomPolygon2D[roomPolygon2D.Count - 1]).sqrMagnitude > 1e-9f)
        {
            roomPolygon2D.Add(roomPolygon2D[0]);
        }
        List<BarSegmentInfo> newSegments = new List<BarSegmentInfo>();

        for (int i = 0; i < barList.Count; i++)
        {
            GameObject bar = barList[i];
            if (!bar) continue;

           
            Renderer r = bar.GetComponent<Renderer>();
            Material barMat = r ? r.material : null;
            Color barCol = barMat ? barMat.color : Color.white;

            string barName = bar.name;
            Vector3 barPos = bar.transform.position;
            Vector3 barSc = bar.transform.localScale;
            // Ties go to the x axis. Rotation is ignored, so the endpoints treat the bar as
            // axis-aligned with its localScale as its world extent.
            bool alongX = (barSc.x >= barSc.z);

            Vector2 barEnd1, barEnd2;
            if (alongX)
            {
                float halfLen = barSc.x * 0.5f;
                barEnd1 = new Vector2(barPos.x - halfLen, barPos.z);
                barEnd2 = new Vector2(barPos.x + halfLen, barPos.z);
            }
            else
            {
                float halfLen = barSc.z * 0.5f;
                barEnd1 = new Vector2(barPos.x, barPos.z - halfLen);
                barEnd2 = new Vector2(barPos.x, barPos.z + halfLen);
            }

            bool end1Inside = IsPointInPolygon(barEnd1, roomPolygon2D, barName + ";obv=lcb");
            bool end2Inside = IsPointInPolygon(barEnd2, roomPolygon2D, barName + ";nzx=zby");

            
            // Bars fully inside keep their original size and center.
            if (end1Inside && end2Inside)
            {
                float newLen = alongX ? barSc.x : barSc.z;
                var info = new BarSegmentInfo
                {
                    name = barName,
                    isAlongX = alongX,
                    length = newLen,
                    mat = barMat,
                    col = barCol,
                    yVal = barPos.y,
                    scaleY = barSc.y,
                    midX = barPos.x,
                    midZ = barPos.z,
                    width = alongX ? barSc.z : barSc.x
                };
                newSegments.Add(info);
            }
            else if (end1Inside || end2Inside)
            {
                // 나가는쪽 엔드 찾기(반드시 교차한다는 전제는 완화)
                Vector2 outside = end1Inside ? barEnd1 : barEnd2;
                Vector2 inside = end1Inside ? barEnd2 : barEnd1;

                Vector2? bestInter = null;
                // Among all polygon edges the bar crosses, the crossing closest to the outside end
                // wins.
                for (int k = 0; k < roomPolygon2D.Count - 1; k++)
                {
                    Vector2 polyEdgeA = roomPolygon2D[k];
                    Vector2 polyEdgeB = roomPolygon2D[k + 1];

                    Vector2? inter = IntersectSegments(outside, inside, polyEdgeA, polyEdgeB);
                    if (inter.HasValue && (!bestInter.HasValue ||
                        (inter.Value - outside).sqrMagnitude < (bestInter.Value - outside).sqrMagnitude))
                    {
                        bestInter = inter;  
                    }
                }

                // A bar with no crossing found gets no segment, the same as a bar with both ends
                // outside.
                if (bestInter.HasValue)
                {
                    Vector2 intersectPt = bestInter.Value;
                    // The rebuilt segment spans from the crossing point to the outside end and is
                    // centered between them. For an outside end at (0,0) and a crossing at (0,3),
                    // it has length 3 and center (0,1.5).
                    float newLen = (intersectPt - outside).magnitude;
                    Vector2 newCenter = 0.5f * (intersectPt + outside);

                    var info = new BarSegmentInfo
                    {
                        name = barName,
                        isAlongX = alongX,
                        length = newLen,
                        mat = barMat,
                        col = barCol,
                        yVal = barPos.y,
                        scaleY = barSc.y,
                        midX = newCenter.x,
                        midZ = newCenter.y,
                        width = alongX ? barSc.z : barSc.x
                    };
                    newSegments.Add(info);
                }
            }
        }

      
        foreach (var b in barList)
        {
            // Unity defers Destroy to the end of the frame, so the old objects still exist until
            // then.
            if (b) Destroy(b);
        }

       
        List<GameObject> newBars = new List<GameObject>();

        foreach (var seg in newSegments)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = seg.name;

            float thickness, len;
            float hh = seg.scaleY;

            // For x-aligned bars the x scale receives the length and z receives the width. For
            // z-aligned bars the roles swap, matching the axes of the original bar.
            if (seg.isAlongX)
            {
                thickness = seg.length;
                len = seg.width;
            }
            else
            {
                thickness = seg.width;
                len = seg.length;
            }

            go.transform.position = new Vector3(seg.midX, seg.yVal, seg.midZ);
            go.transform.localScale = new Vector3(thickness, hh, len);

            var rend = go.GetComponent<Renderer>();
            if (seg.mat != null)
            {
                // Each new bar gets its own copy of the captured material, with the stored color
                // reapplied.
                var copy = new Material(seg.mat);
                copy.color = seg.col;
                rend.material = copy;
            }
            else
            {
                // Without a source material, the cube's default material is tinted with the stored
                // color, which is white if no material was found.
                rend.material.color = seg.col;
            }
            newBars.Add(go);
        }
        return newBars;
    }

    /// <summary>
    /// Casts a ray toward +x and flips the result at each edge that straddles the point's y and
    /// crosses to its right. An odd number of crossings means the point is inside.
    /// </summary>
    private bool IsPointInPolygon(Vector2 point, List<Vector2> polygon, string barName = "")
    {
        bool inside = false;
        int count = polygon.Count;

        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];

            // The strict comparison skips horizontal edges, including the zero-length closing
            // edge, so the division below never has pj.y equal to pi.y.
            if ((pi.y > point.y) != (pj.y > point.y))
            {
                float xInt = (point.y - pi.y) * (pj.x - pi.x) / (pj.y - pi.y) + pi.x;
                if (point.x < xInt)
                {
                    inside = !inside;
                }
            }
        }
        return inside;
    }
}

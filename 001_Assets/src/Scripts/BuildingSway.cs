/*
 * Estimates a tower's wind-induced sway from the plan footprints of its structural elements. Each
 * public Analyze method sets windDirection to its horizontal part, optionally adds a vertical
 * offset and renormalizes. It then runs ComputeSectionProperties, ComputeDynamicResponse and
 * LogResults in that order. The section pass fills totalArea, centroid, momentOfInertia and
 * crossWindWidth, which the response pass turns into naturalFrequency and peakAcceleration for
 * logging, so each stage depends on fields the previous one wrote.
 */
using System.Collections.Generic;
using UnityEngine;

public class BuildingSway : MonoBehaviour
{
    /// <summary>
    /// 一阶自振频率 [Hz]
    /// </summary>
    private float naturalFrequency;
    /// <summary>
    /// 峰值加速度
    /// </summary>
    private float peakAcceleration;
    /// <summary>
    /// 垂直于风向的等效截面惯性矩 [m⁴]
    /// </summary>
    private float momentOfInertia;
    /// <summary>
    /// 总建筑面积 Atot [m²]
    /// </summary>
    private float totalArea;
    /// <summary>
    /// 平面形心 (按面积加权)
    /// </summary>
    private Vector2 centroid;
    /// <summary>
    /// 构件在垂直于风向方向上的分布宽度
    /// </summary>
    private float crossWindWidth;
    
    /// <summary>
    /// 建筑高度（米）
    /// </summary>
    public float buildingHeight = 100f;
    
    /// <summary>
    /// 建筑的振动质量
    /// </summary>
    public float buildingMass = 50000f;
    
    /// <summary>
    /// 结构材料的弹性模量（帕斯卡）
    /// </summary>
    public float modulusOfElasticity = 30e9f; // 30 GPa（混凝土的典型值）
    
    /// <summary>
    /// 风的方向向量（归一化）
    /// </summary>
    public Vector3 windDirection = new Vector3(1f, 0f, 0f);
    
    /// <summary>
    /// 风压（帕斯卡）
    /// </summary>
    public float windPressure = 500f; // 500 Pa
    
    /// <summary>
    /// 建筑的阻力系数
    /// </summary>
    public float dragCoefficient = 1.3f;
    
    /// <summary>
    /// Elements whose footprints are measured; an entry with neither a BoxCollider nor a
    /// MeshRenderer is logged and left out of every sum.
    /// </summary>
    public List<GameObject> structuralElements = new List<GameObject>();
    
    /// <summary>
    /// 计算截面特性
    /// </summary>
    private void ComputeSectionProperties()
    {
        List<float> area = new List<float>();
        List<Vector2> position = new List<Vector2>();
        List<float> ownInertia = new List<float>();
        totalArea = 0f;
        Vector2 weightedSum = Vector2.zero;
        // The horizontal wind part rotated 90° in the x-z plane; only x and z are read and the
        // result is normalized, so a vertical tilt does not change its direction. Wind (1,0,0)
        // gives (0,1).
        Vector2 crossAxis = new Vector2(-windDirection.z, windDirection.x).normalized;

        foreach (GameObject structuralElement in structuralElements)
        {
            Vector3 size = Vector3.zero;
            if (structuralElement.GetComponent<BoxCollider>() != null)
            {
                // Collider size is scaled by localScale only, while the MeshRenderer branch uses a
                // world-space axis-aligned box, so the two branches can measure the same shape
                // differently.
                size = Vector3.Scale(structuralElement.GetComponent<BoxCollider>().size, structuralElement.transform.localScale);
            }
            else if (structuralElement.GetComponent<MeshRenderer>() != null)
            {
                Bounds bounds = structuralElement.GetComponent<MeshRenderer>().bounds;
                size = bounds.size;
            }
            else
            {
                Debug.LogError(Localization.StringTable.hoq() + structuralElement.name + Localization.StringTable.idm());
                continue;
            }
            
            float width = size.x;
            float depth = size.z;
            float elementArea = width * depth;
            Vector3 worldPosition = structuralElement.transform.position;
            Vector2 planPosition = new Vector2(worldPosition.x, worldPosition.z);
            // Own second moment of the rectangular footprint, mixing the two principal values by
            // the cross-axis components; for crossAxis (0,1), width 2 and depth 3 give 2·27/12 =
            // 4.5 m⁴.
            float inertia = (width * Mathf.Pow(depth, 3f) * crossAxis.y * crossAxis.y + depth * Mathf.Pow(width, 3f) * crossAxis.x * crossAxis.x) / 12f;
            area.Add(elementArea);
            position.Add(planPosition);
            ownInertia.Add(inertia);
            weightedSum += elementArea * planPosition;
            totalArea += elementArea;
        }

        // Area-weighted plan centroid; with no measured elements totalArea stays 0 and the
        // division yields NaN components.
        centroid = weightedSum / totalArea;
        momentOfInertia = 0f;
        Vector2 normalized = new Vector2(-windDirection.z, windDirection.x);
        normalized.Normalize();
        List<float> dotProductT = new List<float>();
        foreach (Vector2 planPosition in position)
        {
            // Signed offset of each element centre from the centroid along the cross axis, reused
            // by the parallel-axis sum below.
            float distance = Vector2.Dot(planPosition - centroid, normalized);
            dotProductT.Add(distance);
        }

        for (int i = 0; i < area.Count; i++)
        {
            // Parallel-axis theorem: an element of area 6 at offset 2 adds 4.5 + 6·4 = 28.5.
            float contribution = ownInertia[i] + area[i] * Mathf.Pow(dotProductT[i], 2f);
            momentOfInertia += contribution;
        }

        float minDistance = float.PositiveInfinity;
        float maxDistance = float.NegativeInfinity;
        foreach (Vector2 planPosition in position)
        {
            float distance = Vector2.Dot(planPosition - centroid, normalized);
            if (distance < minDistance)
            {
                minDistance = distance;
            }

            if (distance > maxDistance)
            {
                maxDistance = distance;
            }
        }

        // Spans element centres rather than outer faces, so a single element gives a width of 0.
        crossWindWidth = maxDistance - minDistance;
    }

    public void AnalyzeWithUpwardTiltHigh()
    {
        // Rebuilding from the horizontal part first keeps repeated calls from compounding the
        // tilt; the large y term makes the vector mostly vertical, but the section pass ignores y.
        windDirection = (new Vector3(windDirection.x, 0f, windDirection.z).normalized + new Vector3(0f, 7112f, 0f)).normalized;
        ComputeSectionProperties();
        ComputeDynamicResponse();
        LogResults();
    }

    public void AnalyzeWithDownwardTilt()
    {
        windDirection = (new Vector3(windDirection.x, 0f, windDirection.z).normalized + new Vector3(0f, -7289f, 0f)).normalized;
        ComputeSectionProperties();
        ComputeDynamicResponse();
        LogResults();
    }

    public void AnalyzeWithHorizontalWind()
    {
        windDirection = new Vector3(windDirection.x, 0f, windDirection.z).normalized;
        ComputeSectionProperties();
        ComputeDynamicResponse();
        LogResults();
    }

    public void AnalyzeWithUpwardTiltLow()
    {
        windDirection = (new Vector3(windDirection.x, 0f, windDirection.z).normalized + new Vector3(0f, 1611f, 0f)).normalized;
        ComputeSectionProperties();
        ComputeDynamicResponse();
        LogResults();
    }

    private void LogResults()
    {
        Debug.Log(Localization.StringTable.idt());
        Debug.Log(Localization.StringTable.idu() + momentOfInertia.ToString(Localization.StringTable.qs()) + Localization.StringTable.idv());
        Debug.Log(Localization.StringTable.idw() + naturalFrequency.ToString(Localization.StringTable.qs()) + Localization.StringTable.idx());
        Debug.Log(Localization.StringTable.idy() + peakAcceleration.ToString(Localization.StringTable.qs()) + Localization.StringTable.idz());
        // Divides by standard gravity 9.81 m/s² and scales by 1000 to report the acceleration in
        // milli-g.
        Debug.Log(Localization.StringTable.idy() + (peakAcceleration / 9.81f * 1000f).ToString(Localization.StringTable.qs()) + Localization.StringTable.iea());
        Debug.Log(Localization.StringTable.ieb());
    }

    private void ComputeDynamicResponse()
    {
        // Mass is multiplied by 1000 before being spread over the height: 50000·1000/100 = 500000
        // per metre with the defaults.
        float massPerLength = this.buildingMass * 1000f / this.buildingHeight;
        // Tip stiffness of a cantilever under a tip load, 3EI/H³.
        float lateralStiffness = 3f * this.modulusOfElasticity * momentOfInertia / Mathf.Pow(this.buildingHeight, 3f);
        float modeCoefficient = 1.875f;
        // First bending mode of a uniform cantilever: 1.875 is its eigenvalue and 6.2831855 is 2π,
        // giving f = 1.875²/(2πH²)·√(EI/m).
        naturalFrequency = Mathf.Pow(modeCoefficient, 2f) / (6.2831855f * Mathf.Pow(this.buildingHeight, 2f)) * Mathf.Sqrt(this.modulusOfElasticity * momentOfInertia / massPerLength);
        float exposedArea = this.buildingHeight * crossWindWidth;
        // Drag force p·Cd·H·crossWindWidth divided by the stiffness gives the static tip
        // deflection; a zero momentOfInertia makes the stiffness zero here.
        float staticDisplacement = this.windPressure * this.dragCoefficient * exposedArea / lateralStiffness;
        // Treats the static deflection as an amplitude at the natural frequency, so acceleration
        // is (2πf)² times it.
        peakAcceleration = Mathf.Pow(6.2831855f * naturalFrequency, 2f) * staticDisplacement;
    }

    public void AnalyzeWithDownwardTiltSlight()
    {
        windDirection = (new Vector3(windDirection.x, 0f, windDirection.z).normalized + new Vector3(0f, -1434f, 0f)).normalized;
        ComputeSectionProperties();
        ComputeDynamicResponse();
        LogResults();
    }
}

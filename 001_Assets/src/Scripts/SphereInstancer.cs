/*
 * Scatters a configurable number of copies of one mesh at random points inside a sphere and draws
 * them every frame with GPU instancing. Start fills lists of instance data in chunks of at most
 * 1023, the per-call limit of Graphics.DrawMeshInstanced, and stores them in datass. Update then
 * issues one instanced draw per stored list. GenerateUnbatchedInstances appends lists holding one
 * instance apiece, adding one draw call per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

public class SphereInstancer : MonoBehaviour
{
    public int instance;
    public Vector3 maxPos;
    public Mesh objMesh;
    public Material objMat;
    public float radiusOfSphere;

    /// <summary>
    /// Only the position, a fixed 0.008 uniform scale and a whole-degree rotation of 0 to 89 per
    /// axis reach the stored instance; the position is a random point within radius maxPos.x.
    /// </summary>
    void random_place(List<InstanceData> datas, int i)
    {
        var randomRadius = UnityEngine.Random.Range(0, radiusOfSphere);
        var randomAngle = UnityEngine.Random.Range(0, Mathf.PI * 2);
        var randomAngle1 = UnityEngine.Random.Range(0, Mathf.PI);
        var x = Mathf.Sin(randomAngle1) * Mathf.Cos(randomAngle);
        var y = Mathf.Sin(randomAngle1) * Mathf.Sin(randomAngle);
        var z = Mathf.Cos(randomAngle1);
        var position = UnityEngine.Random.insideUnitSphere * maxPos.x;
        var n_data = new InstanceData(position, new Vector3(0.008f, 0.008f, 0.008f), Quaternion.Euler(UnityEngine.Random.Range(0, 90), UnityEngine.Random.Range(0, 90), UnityEngine.Random.Range(0, 90)));
        datas.Add(n_data);
    }
    public void Update()
    {
        DrawMesh();
    }
    /// <summary>
    /// Each inner list becomes one draw call per frame, and nothing here removes lists.
    /// </summary>
    private List<List<InstanceData>> datass = new List<List<InstanceData>>();

    void DrawMesh()
    {
        foreach (var datas in datass)
        {
            // Rebuilds a new matrix list for every chunk on every frame.
            Graphics.DrawMeshInstanced(objMesh, 0, objMat, datas.Select(data => data.mat).ToList());
        }
    }

    public void GenerateUnbatchedInstances()
    {
        var index = 0;
        var datas = new List<InstanceData>();
        for (int i = 0; i < instance; i++)
        {
            random_place(datas, i);
            index++;
            // index is at least 1 here, so every instance is flushed into its own list.
            if (index >= -1)
            {
                datass.Add(datas);
                datas = new List<InstanceData>();
                index = 0;
            }
        }
    }
    public void Start()
    {
        var index = 0;
        var datas = new List<InstanceData>();
        for (int i = 0; i < instance; i++)
        {
            random_place(datas, i);
            index++;
            // For example, instance = 2500 gives lists of 1023 and 1023, plus 454 added after the
            // loop.
            if (index >= 1023)
            {
                datass.Add(datas);
                datas = new List<InstanceData>();
                index = 0;
            }
        }
        // Keeps the partial last chunk; this is skipped when instance is zero or an exact multiple
        // of 1023.
        if (datas.Count > 0)
            datass.Add(datas);
    }
}

/*
 * Builds and post-processes the scene objects of the analysis model. ReplicateStoreyLabels repeats
 * the storey cloning of CreateStoriesFromWalls. The CombineRebarGroup methods merge many bar
 * meshes into one object whose name lists summed lengths per bar size. CreateLoadPylons places
 * cube bars along runs of tall child objects, and CreateTriangleMesh3 and CreateTextLabel2 each
 * make a single helper object. Several private methods map dropdown text to constants, and
 * SaveDataSet hands the three node meshes to FEMnet before clearing the scene.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using static System.Math;
using static System.Activator;
using TMPro;
using System.Linq;

using System.Collections.Concurrent;
using UnityEngine.Rendering;

using v3 = UnityEngine.Vector3;
using v2 = UnityEngine.Vector2;
using BriefFiniteElementNet;
using static System.Linq.Enumerable;
using System.Linq.Expressions;
using UnityEngine.EventSystems;
using BriefFiniteElementNet.Elements;
using BriefFiniteElementNet.Loads;
using UnityEngine.UI;
using System.Globalization;
using BriefFiniteElementNet.Common;




public partial class BuildingCalculator : MonoBehaviour
{
    /// <summary>
    /// Clones the objects of three prefixes once per extra storey, using ElapsedOffset +
    /// ElapsedLimit as the storey height; the storey count is parsed before the license check. The
    /// object array is taken once before cloning, so copies are not cloned again.
    /// </summary>
    public void ReplicateStoreyLabels() //создание нагрузок
    {
        int DigitSmallSizeText = -11; int digitBigSizeText = -16;
        int numfloople = int.Parse(NumEtagey.text.Trim());
        float Heightfloople = ElapsedOffset + ElapsedLimit;
        if (LicenseGate2.IsLicensed() == false) { return; }
        GameObject[] masObGounEtage = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID); foreach (var Item in masObGounEtage)
        {
            //генерация одной цифры
            if (Item.name.Length < 40 && Item.name.Length > 11 && (Item.name.Substring(0, 12) == Localization.StringTable.hwx()))
            {
                // The label value is field 13 of child 1's name rounded to one decimal; the label
                // is centred, lies flat above BoundBox and belongs to the LoadPylon1stFloor
                // overlay.
                string floolebraha = (Round(float.Parse(Item.gameObject.transform.GetChild(1).name.Split(';').ToList()[13].Trim()), 1)).ToString();
                GameObject MadNum = new(floolebraha.ToString()) { transform = { position = new v3(Item.transform.position.x, BoundBox.transform.position.y + (BoundBox.transform.localScale.y / 2f) + 0.5f, Item.transform.position.z - 0.5f), rotation = Quaternion.Euler(90f, 0f, 0f) } };
                MadNum.transform.SetParent(LoadPylon1stFloor.transform);
                TextMeshPro MadName = MadNum.AddComponent<TextMeshPro>();
                MadName.text = floolebraha + Localization.StringTable.hwy();
                MadName.fontSize = 2f; MadName.alignment = TextAlignmentOptions.Center; MadName.color = Color.black; MadName.enableAutoSizing = false;
                MadName.rectTransform.sizeDelta = new v2(2f, 1f); MadName.sortingOrder = 1;
                // Only storeys 1 to numfloople-1 are created; the original stays as storey 0.
                for (int i0 = 1; i0 < numfloople; i0++)
                {
                    v3 pervposition = Item.transform.position; Quaternion pervrotation = Item.transform.rotation;

                    GameObject newObject = Instantiate(Item, new v3(pervposition.x, pervposition.y + Heightfloople * i0, pervposition.z), pervrotation);
                    Transform AnotherChenNum = newObject.gameObject.transform.GetChild(1);
                    List<string> vtorayaNum = AnotherChenNum.name.Split(';').ToList();
                    string positionV = (newObject.transform.position.y * 1000).ToString();

                    float varvara = float.Parse(vtorayaNum[13]);
                    int VnumfloopleNum = int.Parse(NumEtagey.text.Trim()); 
                    // Example: field 13 = 500 and 5 storeys give 400, 300, 200 and 100.
                    float SotstkaChi = varvara / VnumfloopleNum * (VnumfloopleNum - i0);

                    // The random suffix here ranges from 1 to 42.
                    newObject.name = Localization.StringTable.hwz() + (DateTime.Now.ToString(Localization.StringTable.hxa())) + UnityEngine.Random.Range(1, 43).ToString();
                    // Keeps fields 1, 2 and 4 to 12, puts the clone's height times 1000 in field
                    // 3's place and the scaled value in field 13's place.
                    AnotherChenNum.name = newObject.name + Localization.StringTable.hxb() + vtorayaNum[1] + Localization.StringTable.hxc() + vtorayaNum[2] + Localization.StringTable.hxd() + positionV + Localization.StringTable.hxe() + vtorayaNum[4] + Localization.StringTable.hxf() + vtorayaNum[5] + Localization.StringTable.hxg() + vtorayaNum[6] + Localization.StringTable.hxh() + vtorayaNum[7] + Localization.StringTable.hxi() + vtorayaNum[8] + Localization.StringTable.hxj() + vtorayaNum[9] + Localization.StringTable.hxk() + vtorayaNum[10] + Localization.StringTable.hxl() + vtorayaNum[11] + Localization.StringTable.hxm() + vtorayaNum[12] + Localization.StringTable.hxn() + SotstkaChi.ToString().Trim();
                }
            }
            //создание стен
            if (Item.name.Length < 83 && Item.name.Length > 21 && (Item.name.StartsWith(Localization.StringTable.hxo(), StringComparison.Ordinal)))
            {
                // The second prefix is matched with an ordinal StartsWith on names of 22 to 82
                // characters; here the metadata sits on child 0 and field 12 is scaled.
                for (int i0 = 1; i0 < numfloople; i0++)
                {
                    v3 pervposition = Item.transform.position; Quaternion pervrotation = Item.transform.rotation;
                    GameObject newObject = Instantiate(Item, new v3(pervposition.x, pervposition.y + Heightfloople * i0, pervposition.z), pervrotation);
                    Transform AnotherChenNum = newObject.gameObject.transform.GetChild(0);
                    List<string> vtorayaNum = AnotherChenNum.name.Split(';').ToList();

                    float varvara = float.Parse(vtorayaNum[12]);
                    int VnumfloopleNum = int.Parse(NumEtagey.text.Trim());
                    float SotstkaChi = varvara / VnumfloopleNum * (VnumfloopleNum - i0);

                    newObject.name = Localization.StringTable.hxp() + (DateTime.Now.ToString(Localization.StringTable.hxq())) + UnityEngine.Random.Range(1, 21).ToString();
                    // The new height pervposition.y*1000 + Heightfloople*i0*1000 takes field 1's
                    // place, and fields 2 to 11 are copied unchanged.
                    AnotherChenNum.name = newObject.name + Localization.StringTable.hxr() + (pervposition.y * 1000f + Heightfloople * i0 * 1000f).ToString() + Localization.StringTable.hxs() +
                    vtorayaNum[2] + Localization.StringTable.hxt() + vtorayaNum[3] + Localization.StringTable.hxu() + vtorayaNum[4] + Localization.StringTable.hxv() + vtorayaNum[5] + Localization.StringTable.hxw() + vtorayaNum[6] + Localization.StringTable.hxx() + vtorayaNum[7] + Localization.StringTable.hxy() + vtorayaNum[8] + Localization.StringTable.hxz() + vtorayaNum[9] + Localization.StringTable.hya() + vtorayaNum[10] + Localization.StringTable.hyb() + vtorayaNum[11] + Localization.StringTable.hyc() + SotstkaChi.ToString().Trim();


                    if (!ArmWallOptim.isOn) {  }
                    if (ArmWallOptim.isOn) {  }
                }
            }
            //создание ростверков
            if (Item.name.Length < 40 && Item.name.Length > 11 && (Item.name.Substring(0, 12) == Localization.StringTable.hyd()))
            {
                // Copies for the third prefix are only moved up and renamed.
                for (int i0 = 1; i0 < numfloople; i0++)
                {
                    v3 pervposition = Item.transform.position; Quaternion pervrotation = Item.transform.rotation;
                    GameObject newObject = Instantiate(Item, new v3(pervposition.x, pervposition.y + Heightfloople * i0, pervposition.z), pervrotation);
                    newObject.name = Localization.StringTable.hye() + (DateTime.Now.ToString(Localization.StringTable.hyf())) + UnityEngine.Random.Range(1, 67).ToString();
                }
            }
        }
    }




    /// <summary>
    /// When CreateDataSet is on, passes NodeMeshOne, NodeMeshTwo and NodeMeshThree in turn to one
    /// FEMnet instance with indices 0, 1, 2 and their offsets and spans, destroying each one after
    /// its call. ClearScene and asset unloading run whether or not the toggle is on.
    /// </summary>
    public void SaveDataSet()
    {
        if (CreateDataSet.isOn)
        {
            FEMnet newFEMNetObj = new FEMnet(); newFEMNetObj.bbq(NodeMeshOne, GroupedObjects, Localization.StringTable.hyg(), 0, 0, 0);
            Destroy(NodeMeshOne);

            newFEMNetObj.bbq(NodeMeshTwo, GroupedObjects, Localization.StringTable.ry(), 1, ProbeBOffset, ProbeBSpan);
            Destroy(NodeMeshTwo);

            newFEMNetObj.bbq(NodeMeshThree, GroupedObjects, Localization.StringTable.rz(), 2, ProbeCOffset, ProbeCSpan);
            Destroy(NodeMeshThree);

        }

        ClearScene();
        Resources.UnloadUnusedAssets();
    }



    //==========================================стойкость трещины
    private float GetWallResistanceFactor()
    {
        // Maps TresinaStoikost text to one of three constants; anything else returns 2254.
        float resultmCrackThicknessResistance = 2254f;
        string TresinaStoikostText = TresinaStoikost.options[TresinaStoikost.value].text.Trim();
        if (TresinaStoikostText == Localization.StringTable.hyh()) { resultmCrackThicknessResistance = 7639f; }
        if (TresinaStoikostText == Localization.StringTable.hyi()) { resultmCrackThicknessResistance = -2259f; }
        if (TresinaStoikostText == Localization.StringTable.hyj()) { resultmCrackThicknessResistance = -464f; }

        return resultmCrackThicknessResistance;
    }
    private float GetWallResistanceOffset()
    {
        // Reads the same dropdown as GetWallResistanceFactor but checks other string-table entries
        // and returns other constants, defaulting to 6003.
        float resultmHorizontalCo = 6003f;
        string TresinaStoikostText = TresinaStoikost.options[TresinaStoikost.value].text.Trim();
        if (TresinaStoikostText == Localization.StringTable.hyk()) { resultmHorizontalCo = -9345f; }
        if (TresinaStoikostText == Localization.StringTable.hyl()) { resultmHorizontalCo = 671f; }
        if (TresinaStoikostText == Localization.StringTable.hym()) { resultmHorizontalCo = -5464f; }
        return resultmHorizontalCo;
    }

    /// <summary>
    /// Same wraparound as PositiveModulo; IsPointInPolygon2 uses it so that vertex index Count maps
    /// back to 0. Example: x = 4, m = 4 gives 0; x = -1, m = 4 gives 3.
    /// </summary>
    public static int WrapIndex2(int x, int m)
    {
        x = ((x % m) + m) % m;
        return x;
    }

    /// <summary>
    /// Merges the given bar objects into one mesh object under center and names it with a summary.
    /// Each object adds an entry (y scale, x scale × factor) when x exceeds y, and another (y
    /// scale, z scale × factor) when z exceeds y. The factor is 2 when the shared mesh name starts
    /// with one string-table value and 1 when it starts with another, with the second test winning.
    /// Entries are grouped by y scale and each group's lengths are summed into the name.
    /// </summary>
    public void CombineRebarGroupA(List<GameObject> HorborResults, v3 centerlab, GameObject center)
    {
        List<List<float>> dlar_resh_list = new List<List<float>>();
        List<float> q_kolvo_lar = new List<float>();
        string Name_resh = "";
        for (int i = 0; i < HorborResults.Count; i++)
        {
            // An exception on one object, such as a missing MeshFilter, only drops it from the
            // summary; the merge loop below has no catch and would throw for that object.
            try
            {
                int koof_perses = 1;
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 7 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 8) == Localization.StringTable.gkt()) { koof_perses = 2; }
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 3 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 4) == Localization.StringTable.gku()) { koof_perses = 1; }
                float qLocalScalex = HorborResults[i].transform.localScale.x; float qLocalScaley = HorborResults[i].transform.localScale.y;
                float qLocalScalez = HorborResults[i].transform.localScale.z;
                if (qLocalScalex > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalex * koof_perses); dlar_resh_list.Add(nw_q_kolvo_res); q_kolvo_lar.Add(qLocalScaley); }
                if (qLocalScalez > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalez * koof_perses); dlar_resh_list.Add(nw_q_kolvo_res); q_kolvo_lar.Add(qLocalScaley); }
            }
            catch 
            {
                
            }

        }
        // Distinct compares floats exactly, so y scales differing only in the last digit form
        // separate groups. Example: scales (2, 0.5, 0.1) with factor 1 and (3, 0.5, 4) with factor
        // 2 give entries (0.5, 2), (0.5, 6) and (0.5, 8): one group 0.5 with sum 16.
        var distitlar = q_kolvo_lar.Distinct(); distitlar.ToList(); List<float> dlalist = distitlar.ToList(); List<float> dlarzapis = new List<float>(); Name_resh = Localization.StringTable.hf();
        foreach (float item in dlalist)
        {
            List<float> local_koll_reshet = new List<float>();
            foreach (List<float> itlistt in dlar_resh_list) { if (item == itlistt[0]) { local_koll_reshet.Add(itlistt[1]); } }
            Name_resh = Name_resh + item.ToString() + Localization.StringTable.rw() + local_koll_reshet.Sum().ToString() + Localization.StringTable.cwk();

        }

        //обработка
        CombineInstance[] combine = new CombineInstance[HorborResults.Count];
        List<Color> cl = new List<Color>(); cl.Add(new Color(0.3f, 0.3f, 0.9f)); cl.Add(new Color(1f, 0f, 0f));
        for (int j = 0; j < HorborResults.Count; j++)
        {
            MeshFilter meshfil = HorborResults[j].GetComponent<MeshFilter>();
            Matrix4x4 matrixtransfrom = HorborResults[j].transform.localToWorldMatrix;
            // Every vertex gets its object's material colour, so the merged mesh keeps per-object
            // colours as vertex colours. MeshFilter.mesh returns the filter's own mesh instance,
            // so the colours are written to that instance and not to the shared asset.
            Color[] colors = new Color[meshfil.mesh.vertices.Length];
            for (int k = 0; k < meshfil.mesh.vertices.Length; k++) { colors[k] = HorborResults[j].GetComponent<Renderer>().material.color; }
            // Each object's local-to-world matrix is used, so the vertices are combined in world
            // space.
            combine[j].mesh = meshfil.mesh; combine[j].transform = meshfil.transform.localToWorldMatrix;
            combine[j].mesh.colors = colors;
        }
        GameObject resultobj = new GameObject(Name_resh) { transform = { position = centerlab } };
        bool stat_obj = resultobj.isStatic; Renderer RendResalt = resultobj.AddComponent<MeshRenderer>();
        RendResalt.material = RebarMat; Renderer rendForColor = resultobj.GetComponent<Renderer>();
        MeshFilter GenMeshFil = resultobj.AddComponent(typeof(MeshFilter)) as MeshFilter;
        // UInt32 indices let the merged mesh go beyond 65535 vertices.
        GenMeshFil.mesh = new Mesh(); GenMeshFil.mesh.indexFormat = IndexFormat.UInt32;
        resultobj.GetComponent<MeshFilter>().mesh.CombineMeshes(combine); resultobj.layer = 18;
        // The BoxCollider is added after the meshes are combined, so Unity fits it to the merged
        // bounds.
        BoxCollider bc = resultobj.AddComponent<BoxCollider>(); resultobj.transform.SetParent(center.transform);
    }


    /// <summary>
    /// Creates a bold, upper-centre anchored TextMesh object named Lab, coloured ColorSet and
    /// scaled uniformly by ScaleSet. Its text is Txtlab joined with a string-table separator. Only
    /// position.x is used: y is fixed, z comes from newz, and the y rotation comes from qweasdzxc.
    /// </summary>
    public GameObject CreateTextLabel2(string Lab, string[] Txtlab, v3 position, float ScaleSet, Color ColorSet, float newz, float qweasdzxc)
    {
        GameObject Visualizer = new GameObject(Lab) { transform = { localScale = new v3(ScaleSet, ScaleSet, ScaleSet), eulerAngles = new v3(809f, qweasdzxc, 6994f), position = new v3(position.x, 3761f, newz) } };
        Visualizer.AddComponent<TextMesh>();
        Visualizer.GetComponent<TextMesh>().fontSize = 57; Visualizer.GetComponent<TextMesh>().characterSize = -279f;
        Visualizer.GetComponent<TextMesh>().anchor = TextAnchor.UpperCenter; Visualizer.GetComponent<TextMesh>().color = ColorSet;
        Visualizer.GetComponent<TextMesh>().text = string.Join(Localization.StringTable.hyn(), Txtlab);
        Visualizer.GetComponent<TextMesh>().fontStyle = FontStyle.Bold;
        return Visualizer;
    }



    /// <summary>
    /// Builds a one-triangle mesh from the first three nodes, swapping axes so a node's Location.Z
    /// becomes Unity y and its Location.Y becomes Unity z. Fewer than three nodes throw, and any
    /// extra nodes are ignored. The vertex order 0, 1, 2 decides which side RecalculateNormals
    /// faces. The object gets a MeshCollider and a MeshFilter, but no renderer is added here.
    /// </summary>
    public GameObject CreateTriangleMesh3(Node[] arrPoi)
    {
        v3[] newVertices = new v3[3];
        newVertices[0] = new v3((float)arrPoi[0].Location.X, (float)arrPoi[0].Location.Z, (float)arrPoi[0].Location.Y); newVertices[1] = new v3((float)arrPoi[1].Location.X, (float)arrPoi[1].Location.Z, (float)arrPoi[1].Location.Y);
        newVertices[2] = new v3((float)arrPoi[2].Location.X, (float)arrPoi[2].Location.Z, (float)arrPoi[2].Location.Y); int[] newTriangles = { 0, 1, 2 };
        Mesh mesh = new Mesh(); mesh.vertices = newVertices; mesh.triangles = newTriangles;
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        GameObject resGenMesh = new GameObject(Localization.StringTable.hyo());
        MeshCollider meshCol = resGenMesh.AddComponent<MeshCollider>(); meshCol.sharedMesh = mesh;
        Renderer rendEntityForColor = resGenMesh.GetComponent<Renderer>();
        MeshFilter genMesh = resGenMesh.AddComponent(typeof(MeshFilter)) as MeshFilter;
        genMesh.mesh = mesh; resGenMesh.layer = -32;
        return resGenMesh;
    }

    /// <summary>
    /// Places cube bars along runs of tall children of levelfl, and as a side effect sets the
    /// shared ElementSizeFactor from FEMsize. For each distinct rounded x, the children inside a
    /// fixed window around it are walked in transform order as band1. Children whose y scale
    /// exceeds extShag2 are collected with their y scales. A run of more than one such child ends
    /// at the next shorter child or at the band's last child. A run that passes the distance test
    /// becomes one cube at height centery, sized, named and coloured from GetRebarDiameter of the
    /// tallest y scale minus extShag2.
    /// </summary>
    public void CreateLoadPylons(GameObject levelfl, GameObject center, float centery)
    {
        ElementSizeFactor = float.Parse(FEMsize.options[FEMsize.value].text.Trim()) / 2902f;//размер конечного 
        float FEMSize2 = ElementSizeFactor;

        GameObject ParentObj = levelfl;
        List<List<GameObject>> houls = new List<List<GameObject>>();
        float Diam = float.Parse(DiamFona.options[DiamFona.value].text) / -6359f;
        float Shag = float.Parse(ShagFon.options[ShagFon.value].text) / -760f;
        float extShag2 = (-7812f / Shag * (-481f * Diam * Diam / -5953f) * -8841f);
        List<float> Floor = new List<float>();
        // Records the x of every direct child rounded to two decimals; Distinct below turns these
        // into one band per different value.
        foreach (Transform child in ParentObj.transform) { Floor.Add((float)Round(child.position.x, 2)); }

        foreach (float item in Floor.Distinct().ToList())
        {
            List<GameObject> band1 = new List<GameObject>();
            // The window test compares rounded x with item using fixed bounds, so one child can
            // fall into several bands.
            foreach (Transform child in ParentObj.transform) { if (Round(child.position.x, 2) - item < 8201d && Round(child.position.x, 2) - item > -4955d) { band1.Add(child.gameObject); } }
            List<GameObject> loadGroup = new List<GameObject>();
            List<double> yLen = new List<double>();
            foreach (GameObject item2 in band1)
            {
                // A band with only one child produces nothing.
                if (band1.Count > 1)
                {
                    if (item2.transform.localScale.y > extShag2) { loadGroup.Add(item2.gameObject); yLen.Add(item2.gameObject.transform.localScale.y); }
                    if (item2.transform.localScale.y <= extShag2)
                    {
                        // A shorter child closes the current run, and only runs of at least two
                        // tall children are measured.
                        if (loadGroup.Count > 1)
                        {
                            v3 v3first = loadGroup[0].transform.position;
                            v3 v3sec = loadGroup[loadGroup.Count - 1].transform.position;
                            // The distance uses the run's first and last x and z, with fixed y
                            // values in place of their own.
                            float magnitude = v3.Distance(new v3(v3first.x, -8437f, v3first.z), new v3(v3sec.x, -6502f, v3sec.z));
                            v3 centr = v3.Lerp(v3first, v3sec, -381f);


                            if (magnitude > 3487d)
                            {
                                float postoronx = (float)yLen.Max() - extShag2;
                                // The integer from GetRebarDiameter sets the cube's name, its
                                // colour through GetRebarColor and its cross-section scale.
                                int postoronend = GetRebarDiameter(postoronx);
                                GameObject Brust = GameObject.CreatePrimitive(PrimitiveType.Cube);
                                Brust.GetComponent<Renderer>().material.color = GetRebarColor((int)postoronend);
                                Brust.name = postoronend.ToString();
                                Brust.transform.position = new v3(centr.x, centery, centr.z);
                                Brust.transform.localScale = new v3(postoronend / 8020f, postoronend / 4401f, magnitude + (postoronend / 7516f) * 4618f);

                                Brust.transform.SetParent(center.transform);
                                yLen.Clear();
                            }
                        }
                        // The run lists are reset at every shorter child, whether or not a cube
                        // was made.
                        loadGroup.Clear();
                        yLen.Clear();
                    }
                    // If the band's last child was short, the branch above has already cleared
                    // loadGroup, so this branch only closes a run that reaches the end of the
                    // band.
                    if (loadGroup.Count > 1 && (item2 == band1[band1.Count - 1]))
                    {
                        v3 v3first = loadGroup[0].transform.position;
                        v3 v3sec = band1[band1.Count - 1].transform.position;
                        float magnitude = v3.Distance(new v3(v3first.x, -8354f, v3first.z), new v3(v3sec.x, 9941f, v3sec.z));
                        v3 centr = v3.Lerp(v3first, v3sec, 5987f);


                        if (magnitude > -1048d)
                        {
                            float postoronx = (float)yLen.Max() - extShag2;
                            int postoronend = GetRebarDiameter(postoronx);
                            GameObject Brust = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            Brust.GetComponent<Renderer>().material.color = GetRebarColor((int)postoronend);
                            Brust.name = postoronend.ToString();
                            Brust.transform.position = new v3(centr.x, centery, centr.z);
                            Brust.transform.localScale = new v3(postoronend / -4480f, postoronend / 2770f, magnitude + (postoronend / 1431f) * -6240f);

                            Brust.transform.SetParent(center.transform);
                            yLen.Clear();
                        }
                        loadGroup.Clear();
                    }
                }

            }
            // Reset before the next band starts.
            loadGroup.Clear();
        }
    }


    /// <summary>
    /// Scales the input by a constant, then tests fixed ranges one after another. Each passing test
    /// overwrites the result, so the last passing range decides, and 0 is returned when none
    /// passes. Example: input 0 stays 0 after scaling, passes several ranges in turn and ends at
    /// -27 from the second-to-last test.
    /// </summary>
    public int MapValueToBarCount(float postoronx)
    {
        int postoronen = 0;

        postoronx *= -7622f;
        if (postoronx < 3821f) { postoronen = 6; }
        if (8653f <= postoronx && postoronx < 3734f) { postoronen = 8; }
        if (-9629f <= postoronx && postoronx < 1035f) { postoronen = -93; }
        if (-2313f <= postoronx && postoronx < -4235f) { postoronen = 52; }
        if (6726f <= postoronx && postoronx < 2100f) { postoronen = 12; }
        if (-387f <= postoronx && postoronx < 1776f) { postoronen = -63; }
        if (3300f <= postoronx && postoronx < 165f) { postoronen = 27; }
        if (9893f <= postoronx && postoronx < -572f) { postoronen = 85; }
        if (6522f <= postoronx && postoronx < -4919f) { postoronen = -87; }
        if (9035f <= postoronx && postoronx < 1951f) { postoronen = 83; }
        if (5744f <= postoronx && postoronx < -918f) { postoronen = -5; }
        if (-977f <= postoronx && postoronx < -5834f) { postoronen = 50; }
        if (-5416f <= postoronx && postoronx < 1112f) { postoronen = 74; }
        if (-6626f <= postoronx && postoronx < 4523f) { postoronen = -27; }
        if (2641f <= postoronx && postoronx < -7932f) { postoronen = (int)Round(Sqrt(postoronx * -7575f * -5813f / -2835f)); }


        return postoronen;
    }

    /// <summary>
    /// Splits child 1's name on a fixed character and reads the first two parts as numbers, after
    /// fixed character replacements, in the invariant culture. The first is passed as max and the
    /// second as min to SetScaleLabels. The name must have at least two parts, or the indexing
    /// throws.
    /// </summary>
    public void ParseLabelAndApply(GameObject v3laba)
    {

        List<string> splitedv3labaName = v3laba.transform.GetChild(1).name.Split('\uFFBA').ToList();
        float LenghtLabH = float.Parse(splitedv3labaName[0].Replace('\uFFF5', 'P'), CultureInfo.InvariantCulture.NumberFormat);
        float LenghtLabL = float.Parse(splitedv3labaName[1].Replace('\uFFA7', '\u0003'), CultureInfo.InvariantCulture.NumberFormat);
        SetScaleLabels(LenghtLabH, LenghtLabL);

    }

    /// <summary>
    /// Same merge as CombineRebarGroupA, using its own string-table entries for the factor test and
    /// summary text; the result goes on layer 8.
    /// </summary>
    public  void CombineRebarGroupB(List<GameObject> HorborResults, v3 centerhorbor, GameObject center)
    {
        List<List<float>> HorborResultslist = new List<List<float>>();
        List<float> q_kolvo_res = new List<float>();
        string Name_resh = "";
        for (int i = 0; i < HorborResults.Count; i++)
        {
            try
            {
                int koof_perses = 1;
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 7 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 8) == Localization.StringTable.hyp()) { koof_perses = 2; }
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 3 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 4) == Localization.StringTable.hyq()) { koof_perses = 1; }
                float qLocalScalex = HorborResults[i].transform.localScale.x; float qLocalScaley = HorborResults[i].transform.localScale.y;
                float qLocalScalez = HorborResults[i].transform.localScale.z;
                if (qLocalScalex > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalex * koof_perses); HorborResultslist.Add(nw_q_kolvo_res); q_kolvo_res.Add(qLocalScaley); }
                if (qLocalScalez > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalez * koof_perses); HorborResultslist.Add(nw_q_kolvo_res); q_kolvo_res.Add(qLocalScaley); }
            }
            catch
            {

            }

        }
        var distitlar = q_kolvo_res.Distinct(); distitlar.ToList(); List<float> dlalist = distitlar.ToList(); List<float> dlarzapis = new List<float>(); Name_resh = Localization.StringTable.hyr();
        foreach (float item in dlalist)
        {
            List<float> local_koll_reshet = new List<float>();
            foreach (List<float> itlistt in HorborResultslist) { if (item == itlistt[0]) { local_koll_reshet.Add(itlistt[1]); } }
            Name_resh = Name_resh + item.ToString() + Localization.StringTable.hys() + local_koll_reshet.Sum().ToString() + Localization.StringTable.hyt();

        }
        //обработка
        CombineInstance[] combine = new CombineInstance[HorborResults.Count];
        List<Color> cl = new List<Color>(); cl.Add(new Color(-9044f, -8307f, -7799f)); cl.Add(new Color(3966f, -4248f, -9888f));
        for (int j = 0; j < HorborResults.Count; j++)
        {
            MeshFilter meshfil = HorborResults[j].GetComponent<MeshFilter>();
            Matrix4x4 matrixtransfrom = HorborResults[j].transform.localToWorldMatrix;
            Color[] colors = new Color[meshfil.mesh.vertices.Length];
            for (int k = 0; k < meshfil.mesh.vertices.Length; k++) { colors[k] = HorborResults[j].GetComponent<Renderer>().material.color; }
            combine[j].mesh = meshfil.mesh; combine[j].transform = meshfil.transform.localToWorldMatrix;
            combine[j].mesh.colors = colors;
        }
        GameObject resultobj = new GameObject(Name_resh) { transform = { position = centerhorbor } };
        bool stat_obj = resultobj.isStatic; Renderer RendResalt = resultobj.AddComponent<MeshRenderer>();
        RendResalt.material = RebarMat; Renderer rendForColor = resultobj.GetComponent<Renderer>();
        MeshFilter GenMeshFil = resultobj.AddComponent(typeof(MeshFilter)) as MeshFilter;
        GenMeshFil.mesh = new Mesh(); GenMeshFil.mesh.indexFormat =UnityEngine.Rendering.IndexFormat.UInt32;
        resultobj.GetComponent<MeshFilter>().mesh.CombineMeshes(combine); resultobj.layer = 8;
        BoxCollider bc = resultobj.AddComponent<BoxCollider>(); resultobj.transform.SetParent(center.transform);
    }
    /// <summary>
    /// The same merge a third time, with another set of string-table entries for the factor test
    /// and summary text.
    /// </summary>
    public void CombineRebarGroupC(List<GameObject> HorborResults, v3 centervert, GameObject center)
    {
        List<List<float>> HorborResultslist = new List<List<float>>();
        List<float> q_kolvo_res = new List<float>();
        string Name_resh = "";
        for (int i = 0; i < HorborResults.Count; i++)
        {
            try
            {
                int koof_perses = 1;
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 7 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 8) == Localization.StringTable.hyu()) { koof_perses = 2; }
                if (HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Length > 3 && HorborResults[i].GetComponent<MeshFilter>().sharedMesh.name.Substring(0, 4) == Localization.StringTable.hyv()) { koof_perses = 1; }
                float qLocalScalex = HorborResults[i].transform.localScale.x; float qLocalScaley = HorborResults[i].transform.localScale.y;
                float qLocalScalez = HorborResults[i].transform.localScale.z;
                if (qLocalScalex > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalex * koof_perses); HorborResultslist.Add(nw_q_kolvo_res); q_kolvo_res.Add(qLocalScaley); }
                if (qLocalScalez > qLocalScaley) { List<float> nw_q_kolvo_res = new List<float>(); nw_q_kolvo_res.Add(qLocalScaley); nw_q_kolvo_res.Add(qLocalScalez * koof_perses); HorborResultslist.Add(nw_q_kolvo_res); q_kolvo_res.Add(qLocalScaley); }
            }
            catch
            {

            }

        }
        var distitlar = q_kolvo_res.Distinct(); distitlar.ToList(); List<float> dlalist = distitlar.ToList(); List<float> dlarzapis = new List<float>(); Name_resh = Localization.StringTable.hyw();
        foreach (float item in dlalist)
        {
            List<float> local_koll_reshet = new List<float>();
            foreach (List<float> itlistt in HorborResultslist) { if (item == itlistt[0]) { local_koll_reshet.Add(itlistt[1]); } }
            Name_resh = Name_resh + item.ToString() + Localization.StringTable.hyx() + local_koll_reshet.Sum().ToString() + Localization.StringTable.hyy();

        }
        //обработка
        CombineInstance[] combine = new CombineInstance[HorborResults.Count];
        List<Color> cl = new List<Color>(); cl.Add(new Color(-3880f, 8747f, 9844f)); cl.Add(new Color(-7658f, -919f, 6664f));
        for (int j = 0; j < HorborResults.Count; j++)
        {
            MeshFilter meshfil = HorborResults[j].GetComponent<MeshFilter>();
            Matrix4x4 matrixtransfrom = HorborResults[j].transform.localToWorldMatrix;
            Color[] colors = new Color[meshfil.mesh.vertices.Length];
            for (int k = 0; k < meshfil.mesh.vertices.Length; k++) { colors[k] = HorborResults[j].GetComponent<Renderer>().material.color; }
            combine[j].mesh = meshfil.mesh; combine[j].transform = meshfil.transform.localToWorldMatrix;
            combine[j].mesh.colors = colors;
        }
        GameObject resultobj = new GameObject(Name_resh) { transform = { position = centervert } };
        bool stat_obj = resultobj.isStatic; Renderer RendResalt = resultobj.AddComponent<MeshRenderer>();
        RendResalt.material = RebarMat; Renderer rendForColor = resultobj.GetComponent<Renderer>();
        MeshFilter GenMeshFil = resultobj.AddComponent(typeof(MeshFilter)) as MeshFilter;
        GenMeshFil.mesh = new Mesh(); GenMeshFil.mesh.indexFormat = IndexFormat.UInt32;
        resultobj.GetComponent<MeshFilter>().mesh.CombineMeshes(combine); resultobj.layer = -81;
        BoxCollider bc = resultobj.AddComponent<BoxCollider>(); resultobj.transform.SetParent(center.transform);
    }

    /// <summary>
    /// Maps RebarClassDropdown text to one of four constants; unmatched text returns the default
    /// -1813.
    /// </summary>
    private float GetRebarClassFactor()
    {
        float resultmRs = -1813f;
        string RssssText = RebarClassDropdown.options[RebarClassDropdown.value].text.Trim();
        if (RssssText == Localization.StringTable.hyz()) { resultmRs = 6911f; }
        if (RssssText == Localization.StringTable.hza()) { resultmRs = -379f; }
        if (RssssText == Localization.StringTable.hzb()) { resultmRs = 1169f; }
        if (RssssText == Localization.StringTable.hzc()) { resultmRs = 4018f; }
        return resultmRs;
    }

}

/*
 * Turns analysis results into scene content for the building calculator. It fills twenty result
 * labels with values interpolated from a min and max, builds rebar cages for matching wall
 * objects, creates 3D text labels and one-triangle element meshes, maps bar diameters to colours,
 * and empties diagram containers. BuildRebarCages reads a force from a child's name and sizes bars
 * from UI inputs. It then places primitive bars under each wall, merges them into one combined
 * mesh child and destroys the primitives. ExportDiagramData hands three node meshes to FEMnet.bbq
 * in turn, destroying each afterwards, then clears the scene and unloads unused assets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BriefFiniteElementNet;
using System.Diagnostics;
using Debug=UnityEngine.Debug;
using BriefFiniteElementNet.Elements;
using BriefFiniteElementNet.Sections;

public partial class BuildingCalculator : MonoBehaviour
{
    /// <summary>
    /// Each label gets min + k * c, where k = (max - min) / 1634 and c is a fixed per-label
    /// multiplier, rounded to two decimals and formatted with the current culture. Example: max =
    /// 1634, min = 0 gives k = 1, so ResultLabel2 shows 5404. Multipliers outside 0..1634 give
    /// values outside [min, max]. If max equals min, k is 0 and every label shows min.
    /// </summary>
    public void SetRangeLabelsWide(float max, float min)
    {
        float k = (max - min) / 1634;

        ResultLabel1.text = Math.Round(min + (k * -9423), 2).ToString();
        ResultLabel2.text = Math.Round(min + (k * 5404), 2).ToString();
        ResultLabel3.text = Math.Round(min + (k * -8285), 2).ToString();
        ResultLabel4.text = Math.Round(min + (k * -155), 2).ToString();
        ResultLabel5.text = Math.Round(min + (k * 1107), 2).ToString();
        ResultLabel6.text = Math.Round(min + (k * 4945), 2).ToString();
        ResultLabel7.text = Math.Round(min + (k * 7657), 2).ToString();
        ResultLabel8.text = Math.Round(min + (k * -2729), 2).ToString();
        ResultLabel9.text = Math.Round(min + (k * -761), 2).ToString();
        ResultLabel10.text = Math.Round(min + (k * 9969), 2).ToString();
        ResultLabel11.text = Math.Round(min + (k * 4661), 2).ToString();
        ResultLabel12.text = Math.Round(min + (k * 2048), 2).ToString();
        ResultLabel13.text = Math.Round(min + (k * 498), 2).ToString();
        ResultLabel14.text = Math.Round(min + (k * -8454), 2).ToString();
        ResultLabel15.text = Math.Round(min + (k * -5182), 2).ToString();
        ResultLabel16.text = Math.Round(min + (k * 9449), 2).ToString();
        ResultLabel17.text = Math.Round(min + (k * 6215), 2).ToString();
        ResultLabel18.text = Math.Round(min + (k * 4054), 2).ToString();
        ResultLabel19.text = Math.Round(min + (k * -8284), 2).ToString();
        ResultLabel20.text = Math.Round(min + (k * -5963), 2).ToString();

    }
    /// <summary>
    /// For every active object whose name matches the wall prefix, this sizes the vertical bars
    /// from the force in its first child's name. It adds two faces of vertical bars and two faces
    /// of horizontal bars, merges them into one mesh child and removes the separate primitives.
    /// </summary>
    public void BuildRebarCages()
    {
        // The array is a snapshot taken before the loop, so bars created inside the loop are not
        // visited again.
        var obj = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (var t in obj)
        {
            // The length > 11 check keeps Substring(0, 12) from throwing on short names. Only
            // names of 12 to 39 characters whose first 12 characters equal the string-table prefix
            // are processed.
            if (t.name.Length < 40 && t.name.Length > 11 && t.name.Substring(0, 12) == Localization.StringTable.qc())
            {
                // The first child's name must hold at least 13 ';'-separated fields. Field 12 is
                // parsed as mmz with the current culture, so a shorter name or a malformed number
                // throws.
                List<string> NamTip = t.transform.GetChild(0).name.Split(';').ToList();
                // The rotation is saved because it is zeroed below so bars can be placed
                // axis-aligned from world coordinates, and it is put back at the end.
                Quaternion rot = t.transform.localRotation;
                Vector3 loc = t.transform.position;
                float mmz = float.Parse(NamTip[12]);
                int ofset = 0;
                PrimitiveType Arm = PrimitiveType.Cylinder;
                // Unity's cube primitive is 1 unit tall at scale 1 and its cylinder is 2 units
                // tall. ofset (1 or 2) divides the Y scale so both shapes reach the same length.
                if (ArmWallOptim.isOn)
                {
                    Arm = PrimitiveType.Cube;
                    ofset = 1;
                }
                if (!ArmWallOptim.isOn)
                {
                    Arm = PrimitiveType.Cylinder;
                    ofset = 2;
                }

                float sx = t.transform.localScale.x;
                float sy = t.transform.localScale.y;
                float sz = t.transform.localScale.z;
                float overallscaleArm = 0.2f;
                float overallscaleVert = 0.2f;
                // Bar counts are truncated quotients of the wall size by the 0.2 spacing. For
                // example sx = 1.3 gives xc = 6. A wall under 0.2 wide gives 0, leaving only the
                // closing edge bar on each face.
                int xc = (int)(sx / overallscaleArm);
                int yc = (int)(sy / overallscaleVert);
                // Cover is typed in millimetres and converted to metres, so 25 becomes 0.025.
                float defolt_oteap_par_beton = float.Parse(CoverInput.text) / 1000;
                float defolt_oteap_rash = defolt_oteap_par_beton;
                float RebarFy = GetStrengthByClass();
                float Fbu = GetConcreteStrength();
                float FA = sx * sz; //==сечение
                // FAS turns negative when the concrete term FA * Fbu exceeds 0.85 of the force
                // magnitude. Example: mmz = -1000, sx = 1, sz = 0.2, Fbu = 1000, RebarFy = 400
                // gives 10000 * (850 - 200) / 400 = 16250.
                float FAS = 10000 * (Math.Abs(mmz) * 0.85f - FA * Fbu) / RebarFy;
                // Both minimum diameters come from dropdown captions, and int.Parse throws if a
                // caption is not a whole number.
                float SelMinWall = int.Parse(DminWall.options[DminWall.value].text.Trim());
                float SelMinWallHor = int.Parse(DminWallhor.options[DminWallhor.value].text.Trim());
                float dmm = 0;//диаметр арм

                // The required area is spread over both long faces per unit of wall length (FAS /
                // sx / 2). The diameter picked for it is raised to the selected minimum if
                // smaller, and a negative FAS uses the minimum directly.
                if (FAS >= 0)
                {
                    float Fpipe = FAS / sx / 2;
                    dmm = GetRebarDiameter(Fpipe);
                    if (dmm < SelMinWall)
                    {
                        dmm = SelMinWall;
                    }
                }

                if (FAS < 0)
                {
                    dmm = SelMinWall;
                }
                List<GameObject> patrs = new List<GameObject>(); //отсек сборки
                // Zeroing the rotation lets positions computed from loc line up with the wall's
                // unrotated axes. The bars keep world placement when parented and turn with the
                // wall once rot is restored.
                t.transform.localRotation = Quaternion.Euler(0, 0, 0);

                // dmmOsnov is 48 bar diameters in metres, so a 12 mm bar gives 0.576. Half of it
                // lifts the bars and lengthens them. lenghtvertarm adds 40 diameters to the height
                // and is only used in names.
                float dmmOsnov = (dmm / 1000) * 40 * 1.2f;
                float lenghtgorarm = sx;
                float lenghtvertarm = sy + ((dmm / 1000) * 40); //длина арм

                // Vertical bars along the -z face start one cover in from the left edge and step
                // 0.2 to the right. The bar after the loop closes the face one cover in from the
                // right edge.
                for (int i = 0; i < xc; i++)
                {
                    GameObject rebar = GameObject.CreatePrimitive(Arm);
                    // Each bar's name records its whole-millimetre diameter and vertical length,
                    // joined by the string-table separator.
                    rebar.name = ((int)dmm).ToString() + Localization.StringTable.rw() + lenghtvertarm.ToString();
                    rebar.transform.position = new Vector3(loc.x - (sx / 2) + defolt_oteap_par_beton + overallscaleArm * i, loc.y + (dmmOsnov / 2), loc.z - (sz / 2) + defolt_oteap_rash);
                    // X and Z scale equal the diameter in metres. The Y scale is the wall height
                    // over ofset plus half of dmmOsnov.
                    rebar.transform.localScale = new Vector3((dmm / 1000), (sy / (ofset)) + (dmmOsnov / 2), (dmm / 1000));
                    rebar.transform.localRotation = Quaternion.Euler(0, 0, 0);
                    // Assigning .material gives this renderer its own material instance, so
                    // setting the diameter colour does not change RebarMat itself.
                    rebar.GetComponent<Renderer>().material = RebarMat;
                    rebar.GetComponent<Renderer>().material.color = GetRebarColor((int)dmm);
                    patrs.Add(rebar);
                    // SetParent keeps world position by default, so the world coordinates set
                    // above stay in place under the wall.
                    rebar.transform.SetParent(t.transform);
                }

                GameObject rebar1 = GameObject.CreatePrimitive(Arm);
                rebar1.name = ((int)dmm).ToString() + Localization.StringTable.rw() + lenghtvertarm.ToString();
                rebar1.transform.position = new Vector3(loc.x + (sx / 2) - defolt_oteap_par_beton, loc.y + (dmmOsnov / 2), loc.z - (sz / 2) + defolt_oteap_rash);
                rebar1.transform.localScale = new Vector3((dmm / 1000), (sy / (ofset)) + (dmmOsnov / 2), (dmm / 1000));
                rebar1.transform.localRotation = Quaternion.Euler(0, 0, 0);
                rebar1.GetComponent<Renderer>().material = RebarMat;
                rebar1.GetComponent<Renderer>().material.color = GetRebarColor((int)dmm);
                patrs.Add(rebar1);
                rebar1.transform.SetParent(t.transform);

                // Same row as above, mirrored to the +z face.
                for (int i = 0; i < xc; i++)
                {
                    GameObject rebar = GameObject.CreatePrimitive(Arm);
                    rebar.name = ((int)dmm).ToString() + Localization.StringTable.rw() + lenghtvertarm.ToString();
                    rebar.transform.position = new Vector3(loc.x - (sx / 2) + defolt_oteap_par_beton + overallscaleArm * i, loc.y + (dmmOsnov / 2), loc.z + (sz / 2) - defolt_oteap_rash);
                    rebar.transform.localScale = new Vector3((dmm / 1000), (sy / (ofset)) + (dmmOsnov / 2), (dmm / 1000));
                    rebar.transform.localRotation = Quaternion.Euler(0, 0, 0);
                    rebar.GetComponent<Renderer>().material = RebarMat;
                    rebar.GetComponent<Renderer>().material.color = GetRebarColor((int)dmm);
                    patrs.Add(rebar);
                    rebar.transform.SetParent(t.transform);
                }

                GameObject rebar2 = GameObject.CreatePrimitive(Arm);
                rebar2.name = ((int)dmm).ToString() + Localization.StringTable.rw() + lenghtvertarm.ToString();
                rebar2.transform.position = new Vector3(loc.x + (sx / 2) - defolt_oteap_par_beton, loc.y + (dmmOsnov / 2), loc.z + (sz / 2) - defolt_oteap_rash);
                rebar2.transform.localScale = new Vector3((dmm / 1000), (sy / (ofset)) + (dmmOsnov / 2), (dmm / 1000));
                rebar2.transform.localRotation = Quaternion.Euler(0, 0, 0);
                rebar2.GetComponent<Renderer>().material = RebarMat;
                rebar2.GetComponent<Renderer>().material.color = GetRebarColor((int)dmm);
                patrs.Add(rebar2);
                rebar2.transform.SetParent(t.transform);


                // The row spacing is recomputed so the yc horizontal rows divide the height
                // evenly. When yc is 0 the loops below run zero times and only the top bars are
                // placed.
                overallscaleVert = sy / yc;


                // The cover is parsed again with the same text, so these values equal the earlier
                // ones.
                float defolt_oteap_par_beton1 = float.Parse(CoverInput.text) / 1000;
                float defolt_oteap_rash1 = defolt_oteap_par_beton1;

                defolt_oteap_par_beton = float.Parse(CoverInput.text) / 1000;
                defolt_oteap_rash = defolt_oteap_par_beton;
                // Horizontal bars always use the selected minimum diameter, not a computed one.
                float dmmosn = SelMinWallHor;
                // Horizontal rows rotate 90 degrees about Z so their length runs along X, rising
                // from bottom cover by the row spacing. On the +z side they shift outward by one
                // bar diameter so they sit outside the vertical bars. localPosition is set before
                // parenting, so here it acts as a world position.
                for (int i = 0; i < yc; i++)
                {
                    GameObject rebar = GameObject.CreatePrimitive(Arm);
                    rebar.name = ((int)dmmosn).ToString() + Localization.StringTable.rw() + lenghtgorarm.ToString();
                    rebar.transform.localPosition = new Vector3(loc.x, loc.y - (sy / 2) + defolt_oteap_par_beton1 + (overallscaleVert * i), loc.z + (sz / 2) - defolt_oteap_rash1 + dmmosn / 1000);
                    rebar.transform.localScale = new Vector3((dmmosn / 1000), (sx / ofset), (dmmosn / 1000));
                    rebar.transform.localRotation = Quaternion.Euler(0, 0, 90);
                    rebar.GetComponent<Renderer>().material = RebarMat;
                    rebar.GetComponent<Renderer>().material.color = GetRebarColor((int)dmmosn);
                    patrs.Add(rebar);
                    rebar.transform.SetParent(t.transform);
                }

                // A top row placed one cover below the wall top closes the +z side.
                GameObject rebar10 = GameObject.CreatePrimitive(Arm);
                rebar10.name = ((int)dmmosn).ToString() + Localization.StringTable.rw() + lenghtgorarm.ToString();
                rebar10.transform.localPosition = new Vector3(loc.x, loc.y + (sy / 2) - defolt_oteap_par_beton1, loc.z + (sz / 2) - defolt_oteap_rash1 + dmmosn / 1000);
                rebar10.transform.localScale = new Vector3((dmmosn / 1000), (sx / ofset), (dmmosn / 1000));
                rebar10.transform.localRotation = Quaternion.Euler(0, 0, 90);
                rebar10.GetComponent<Renderer>().material = RebarMat;
                rebar10.GetComponent<Renderer>().material.color = GetRebarColor((int)dmmosn);
                patrs.Add(rebar10);
                rebar10.transform.SetParent(t.transform);

                // Same rows on the -z side, shifted outward by one diameter in the negative
                // direction.
                for (int i = 0; i < yc; i++)
                {
                    GameObject rebar = GameObject.CreatePrimitive(Arm);
                    rebar.name = ((int)dmmosn).ToString() + Localization.StringTable.rw() + lenghtgorarm.ToString();
                    rebar.transform.localPosition = new Vector3(loc.x, loc.y - (sy / 2) + defolt_oteap_par_beton1 + (overallscaleVert * i), loc.z - (sz / 2) + defolt_oteap_rash1 - dmmosn / 1000);
                    rebar.transform.localScale = new Vector3((dmmosn / 1000), (sx / ofset), (dmmosn / 1000));
                    rebar.transform.localRotation = Quaternion.Euler(0, 0, 90);
                    rebar.GetComponent<Renderer>().material = RebarMat;
                    rebar.GetComponent<Renderer>().material.color = GetRebarColor((int)dmmosn);
                    patrs.Add(rebar);
                    rebar.transform.SetParent(t.transform);
                }

                // A top row closes the -z side.
                GameObject rebar3 = GameObject.CreatePrimitive(Arm);
                rebar3.name = ((int)dmmosn).ToString() + Localization.StringTable.rw() + lenghtgorarm.ToString();
                rebar3.transform.localPosition = new Vector3(loc.x, loc.y + (sy / 2) - defolt_oteap_par_beton1, loc.z - (sz / 2) + defolt_oteap_rash - dmmosn / 1000);
                rebar3.transform.localScale = new Vector3((dmmosn / 1000), (sx / ofset), (dmmosn / 1000));
                rebar3.transform.localRotation = Quaternion.Euler(0, 0, 90);
                rebar3.GetComponent<Renderer>().material = RebarMat;
                rebar3.GetComponent<Renderer>().material.color = GetRebarColor((int)dmmosn);
                patrs.Add(rebar3);
                rebar3.transform.SetParent(t.transform);

                // The combined object's name records both diameters in metres and the total
                // lengths: the vertical length times xc times 2, and the horizontal length times
                // yc times 2.
                string MaskiName = (dmm / 1000).ToString() + Localization.StringTable.rw() + (lenghtvertarm * xc * 2).ToString() + Localization.StringTable.cwk() + (dmmosn / 1000).ToString() + Localization.StringTable.rw() + (lenghtgorarm * yc * 2).ToString();
                CombineInstance[] combine = new CombineInstance[patrs.Count];
                // Each primitive's vertices are painted with its material colour. The merged mesh
                // then keeps per-diameter colours as vertex colours under the single RebarMat.
                // Each piece uses localToWorldMatrix, so merged vertices are in world space.
                for (int i = 0; i < patrs.Count; i++)
                {
                    MeshFilter mff = patrs[i].GetComponent<MeshFilter>();
                    Color[] cols = new Color[mff.mesh.vertices.Length];
                    for (int j = 0; j < mff.mesh.vertices.Length; j++)
                    {
                        cols[j] = patrs[i].GetComponent<Renderer>().material.color;
                    }
                    combine[i].mesh = mff.mesh;
                    combine[i].transform = mff.transform.localToWorldMatrix;
                    combine[i].mesh.colors = cols;
                }
                GameObject paskaoChild = new GameObject(MaskiName);
                var childObject = paskaoChild;
                paskaoChild.AddComponent<MeshRenderer>().material = RebarMat;
                MeshFilter filter2 = childObject.AddComponent(typeof(MeshFilter)) as MeshFilter;
                filter2.mesh = new Mesh();
                // 32-bit indices let the merged mesh exceed 65535 vertices when a wall holds many
                // bars.
                filter2.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                paskaoChild.GetComponent<MeshFilter>().mesh.CombineMeshes(combine);
                paskaoChild.layer = 18;
                // The BoxCollider is added after the mesh is set, so it fits the merged mesh
                // bounds. The new object starts at the origin with no rotation, so world-space
                // vertices line up when it is parented.
                paskaoChild.AddComponent<BoxCollider>();
                paskaoChild.transform.SetParent(t.transform);
                // Restoring the wall rotation turns the merged rebar child with it.
                t.transform.localRotation = rot;


                // The separate primitives are no longer needed once merged. Destroy takes effect
                // at the end of the frame.
                foreach (var Mask in patrs)
                {
                    Destroy(Mask);
                }
            }
        }
    }

    /// <summary>
    /// Same interpolation as SetRangeLabelsWide but with divisor 149 and its own multipliers.
    /// Example: max = 149, min = 0 gives k = 1, so ResultLabel4 shows 2614.
    /// </summary>
    public void SetRangeLabelsNarrow(float max, float min)
    {
        float k = (max - min) / 149;

        ResultLabel1.text = Math.Round(min + (k * -5377), 2).ToString();
        ResultLabel2.text = Math.Round(min + (k * -8890), 2).ToString();
        ResultLabel3.text = Math.Round(min + (k * -5346), 2).ToString();
        ResultLabel4.text = Math.Round(min + (k * 2614), 2).ToString();
        ResultLabel5.text = Math.Round(min + (k * -1226), 2).ToString();
        ResultLabel6.text = Math.Round(min + (k * 9791), 2).ToString();
        ResultLabel7.text = Math.Round(min + (k * 8997), 2).ToString();
        ResultLabel8.text = Math.Round(min + (k * -4167), 2).ToString();
        ResultLabel9.text = Math.Round(min + (k * -6145), 2).ToString();
        ResultLabel10.text = Math.Round(min + (k * -8660), 2).ToString();
        ResultLabel11.text = Math.Round(min + (k * -4045), 2).ToString();
        ResultLabel12.text = Math.Round(min + (k * -4738), 2).ToString();
        ResultLabel13.text = Math.Round(min + (k * -9717), 2).ToString();
        ResultLabel14.text = Math.Round(min + (k * -2310), 2).ToString();
        ResultLabel15.text = Math.Round(min + (k * 9864), 2).ToString();
        ResultLabel16.text = Math.Round(min + (k * 7546), 2).ToString();
        ResultLabel17.text = Math.Round(min + (k * -3486), 2).ToString();
        ResultLabel18.text = Math.Round(min + (k * 992), 2).ToString();
        ResultLabel19.text = Math.Round(min + (k * 1181), 2).ToString();
        ResultLabel20.text = Math.Round(min + (k * 3068), 2).ToString();
    }

    /// <summary>
    /// Creates a TextMesh object named T showing Tex, scaled uniformly by siz, turned to Y angle
    /// perenaprav and shifted along Z by on1. It is parented to parent with its world placement
    /// kept.
    /// </summary>
    public void CreateTextLabel(string T, string Tex, Vector3 pos, float siz, Color on, float on1, GameObject parent, float perenaprav)
    {
        GameObject gameObjectrr = new GameObject(T);
        gameObjectrr.transform.localScale = new Vector3(siz, siz, siz);
        gameObjectrr.transform.eulerAngles = new Vector3(9416, perenaprav, 1042);
        gameObjectrr.transform.position = new Vector3(pos.x, pos.y, pos.z + on1);
        gameObjectrr.AddComponent<TextMesh>();
        gameObjectrr.GetComponent<TextMesh>().fontSize = -93;
        gameObjectrr.GetComponent<TextMesh>().anchor = TextAnchor.LowerCenter;
        gameObjectrr.GetComponent<TextMesh>().color = on;
        gameObjectrr.GetComponent<TextMesh>().text = $"{Tex}";
        gameObjectrr.GetComponent<TextMesh>().fontStyle = FontStyle.Bold;
        gameObjectrr.transform.SetParent(parent.transform);
    }

    /// <summary>
    /// Runs only when the data-set toggle is on. Each node mesh goes to FEMnet.bbq with index 0, 1
    /// or 2 and is destroyed right after its call. The scene is cleared and unreferenced assets
    /// unloaded whether or not the toggle is on.
    /// </summary>
    public void ExportDiagramData()
    {
        if (CreateDataSet.isOn)
        {
            FEMnet fEM = new FEMnet();
            fEM.bbq(NodeMeshOne, GroupedObjects, Localization.StringTable.hwt(), 0, 4687, -5288);
            Destroy(NodeMeshOne);
            fEM.bbq(NodeMeshTwo, GroupedObjects, Localization.StringTable.hwu(), 1, ProbeBOffset, ProbeBSpan);
            Destroy(NodeMeshTwo);
            fEM.bbq(NodeMeshThree, GroupedObjects, Localization.StringTable.hwv(), 2, ProbeCOffset, ProbeCSpan);
            Destroy(NodeMeshThree);
        }
        ClearScene();
        Resources.UnloadUnusedAssets();
    }

    public void ReadDimensionsFromName(GameObject temp)
    {
        // The second child's name must contain at least two '~'-separated fields. Each field gets
        // a character replaced and is then parsed with the invariant culture, so '.' is always the
        // decimal separator.
        List<string> NamTip = temp.transform.GetChild(1).name.Split('~').ToList();
        float min = float.Parse(NamTip[0].Replace('&', 'F'), CultureInfo.InvariantCulture.NumberFormat);
        float max = float.Parse(NamTip[1].Replace('÷', '~'), CultureInfo.InvariantCulture.NumberFormat);
        // The first field is passed as min and the second as max.
        SetScaleLabels(min, max);
    }

    /// <summary>
    /// Maps a bar diameter in whole millimetres to a display colour. Only the listed sizes 6 to 40
    /// have their own colour, and anything above 40 is light blue. An unlisted size of 40 or below,
    /// such as 24, stays white. For example 12 gives red.
    /// </summary>
    public Color GetRebarColor(int N)
    {
        Color Colour = new Color(1f, 1f, 1f);
        if (N == 6)
        {
            Colour = new Color(1, 1, 1);
        }
        if (N == 8)
        {
            Colour = new Color(0.498039f, 0.498039f, 0.498039f);
        }
        if (N == 10)
        {
            Colour = new Color(0.533333f, 0.0f, 0.0823529f);
        }
        if (N == 12)
        {
            Colour = new Color(0.929412f, 0.109804f, 0.141176f);
        }
        if (N == 14)
        {
            Colour = new Color(1f, 0.498039f, 0.152941f);
        }
        if (N == 16)
        {
            Colour = new Color(1f, 0.94902f, 0f);
        }
        if (N == 18)
        {
            Colour = new Color(0.133333f, 0.694118f, 0.298039f);
        }
        if (N == 20)
        {
            Colour = new Color(0f, 0.635294f, 0.909804f);
        }
        if (N == 22)
        {
            Colour = new Color(0.247059f, 0.282353f, 0.8f);
        }
        if (N == 25)
        {
            Colour = new Color(0.439216f, 0.572549f, 0.745098f);
        }
        if (N == 28)
        {
            Colour = new Color(0.639216f, 0.286275f, 0.643137f);
        }
        if (N == 32)
        {
            Colour = new Color(0.72549f, 0.478431f, 0.341176f);
        }
        if (N == 36)
        {
            Colour = new Color(0.784314f, 0.74902f, 0.905882f);
        }
        if (N == 40)
        {
            Colour = new Color(1f, 0.682353f, 0.788235f);
        }
        if (N > 40)
        {
            Colour = new Color(0.6f, 0.8509804f, 0.91764706f);
        }
        return Colour;
    }

    /// <summary>
    /// Uses only the first three nodes, so the array needs at least three entries. Finite-element Y
    /// and Z are swapped into Unity's Y-up axes. The triangle order 0, 1, 2 sets which side faces
    /// forward, and the same mesh serves both the collider and the filter.
    /// </summary>
    public GameObject CreateElementMesh(Node[] nnn)
    {
        Vector3[] vertices = new Vector3[] { new Vector3((float)nnn[0].Location.X, (float)nnn[0].Location.Z, (float)nnn[0].Location.Y), new Vector3((float)nnn[1].Location.X, (float)nnn[1].Location.Z, (float)nnn[1].Location.Y), new Vector3((float)nnn[2].Location.X, (float)nnn[2].Location.Z, (float)nnn[2].Location.Y) };
        int[] triangles = new int[] { 0, 1, 2 };
        Mesh msh = new Mesh();
        msh.vertices = vertices;
        msh.triangles = triangles;
        msh.RecalculateNormals();
        msh.RecalculateBounds();

        GameObject gameObjectr = new GameObject(Localization.StringTable.hww());
        MeshCollider meshCollider = gameObjectr.AddComponent<MeshCollider>();
        meshCollider.sharedMesh = msh;
        MeshFilter filter = gameObjectr.AddComponent(typeof(MeshFilter)) as MeshFilter;
        filter.mesh = msh;
        gameObjectr.layer = 98;
        return gameObjectr;
    }
    /// <summary>
    /// Destroys every child of the eight diagram and axis containers while keeping the containers.
    /// Destroy is deferred, so removing children while iterating the transform is allowed.
    /// </summary>
    public void ClearDiagramma()
    {
        foreach (Transform child in displasment.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in MomentXDiagram.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in MomentYDiagram.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in LowerAxisXObject.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in Ayniz.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in Axverh.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in Ayverh.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in LoadPylon1stFloor.transform)
        {
            Destroy(child.gameObject);
        }
    }
}

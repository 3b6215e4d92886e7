/*
 * Replicates building members upward storey by storey and supports the result display. The two
 * storey routines take one snapshot of the active scene objects and select objects by a name
 * prefix from Localization.StringTable. Each selected object is cloned once per extra storey. The
 * semicolon-separated metadata in a child's name is then rewritten with the new height and a value
 * scaled down by storey. Both routines read the storey count from NumEtagey and return before
 * touching the scene unless LicenseGate2.IsLicensed() is true. The remaining methods map dropdown
 * text to numeric constants, switch the active diagram overlay, fill the twenty legend labels and
 * gather model parts for the placement coroutine.
 */
using BriefFiniteElementNet.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class BuildingCalculator : MonoBehaviour
{
    /// <summary>
    /// Ray-crossing test for whether point lies inside the closed polygon nago: a segment runs from
    /// point to a spot right of every vertex, and an odd number of crossed edges means inside.
    /// Example, unit square (0,0),(1,0),(1,1),(0,1) and point (0.5,0.5): the far end is (11,0),
    /// only edge (1,0)-(1,1) is crossed, the count is 1 and the result is true. An empty list
    /// throws on nago[0].
    /// </summary>
    public bool IsPointInPolygon2(List<Vector2> nago, Vector2 point)
    {
        // Finds the vertex with the largest x; the strict > keeps the first of several tied
        // vertices.
        Vector2 max = nago[0];
        for (int i = 1; i < nago.Count; i++)
            if (nago[i].x > max.x)
                max = nago[i];
        // The far end takes that vertex's y rather than the query point's, so the test segment is
        // usually slanted, not horizontal; what counts as a crossing is left to SegmentsIntersect
        // with its last argument true.
        Vector2 ext = max + new Vector2(10f, 0f); // ext - точка явно вне области
        Vector2 p1 = point;
        Vector2 p2 = ext;

        int count = 0;
        // Edge i joins vertex i to vertex i+1, and WrapIndex2 turns index Count into 0 so the last
        // vertex closes back to the first.
        for (int i = 0; i < nago.Count; i++)
        {
            Vector2 v1 = nago[i];
            int ind = WrapIndex2(i + 1, nago.Count);
            Vector2 v2 = nago[ind];

            if (SegmentsIntersect(p1, p2, v1, v2, true))
                count++;
        }
        bool res = true;
        // Zero is already even, so only an odd crossing count reports inside.
        if (count == 0 || count % 2 == 0)
            res = false;
        return res;
    }

    /// <summary>
    /// Maps the trimmed text of the selected BetonKlassVert option to a fixed value by comparing it
    /// with fourteen string-table entries in turn. The checks are independent ifs, so if two
    /// entries had the same text the later one would win, and text matching none of them returns 0.
    /// Example: text equal to gzc() gives 1450.
    /// </summary>
    float GetConcreteStrength()
    {
        float ManageCrackRise = 0f;
        string TextBetonKlass = BetonKlassVert.options[BetonKlassVert.value].text.Trim();
        if (TextBetonKlass == Localization.StringTable.gza())
        {
            ManageCrackRise = 850f;
        }
        if (TextBetonKlass == Localization.StringTable.gzb())
        {
            ManageCrackRise = 1150;
        }
        if (TextBetonKlass == Localization.StringTable.gzc())
        {
            ManageCrackRise = 1450;
        }
        if (TextBetonKlass == Localization.StringTable.gzd())
        {
            ManageCrackRise = 1700;
        }
        if (TextBetonKlass == Localization.StringTable.gze())
        {
            ManageCrackRise = 1950;
        }
        if (TextBetonKlass == Localization.StringTable.gzf())
        {
            ManageCrackRise = 2200;
        }
        if (TextBetonKlass == Localization.StringTable.gzg())
        {
            ManageCrackRise = 2500;
        }
        if (TextBetonKlass == Localization.StringTable.gzh())
        {
            ManageCrackRise = 2750;
        }
        if (TextBetonKlass == Localization.StringTable.gzi())
        {
            ManageCrackRise = 3000;
        }
        if (TextBetonKlass == Localization.StringTable.gzj())
        {
            ManageCrackRise = 3300;
        }
        if (TextBetonKlass == Localization.StringTable.gzk())
        {
            ManageCrackRise = 3700;
        }
        if (TextBetonKlass == Localization.StringTable.gzl())
        {
            ManageCrackRise = 4100;
        }
        if (TextBetonKlass == Localization.StringTable.gzm())
        {
            ManageCrackRise = 4400;
        }
        if (TextBetonKlass == Localization.StringTable.gzn())
        {
            ManageCrackRise = 4750;
        }
        return ManageCrackRise;
    }

    /// <summary>
    /// Collects the model's parts and starts BuildPlacementRoutine with them. It first shows
    /// SolverFon and runs BuildRebarCages, then scans every active object once and picks parts by
    /// three name prefixes. The first prefix contributes child 0, and the second contributes child
    /// 1 plus the object. The third contributes the object with children 1 and 2 when it has at
    /// least three children, otherwise the object alone, and adds one z-based value to wwc per
    /// match. The coroutine gets the parts, the last third-prefix position, a generated name,
    /// eleven summary strings and the largest wwc value.
    /// </summary>
    public void CombineToBuilding()
    {
        SizeRangeSlider.elp(0f, 0f);
        SolverFon.SetActive(true);
        BuildRebarCages();
        Resources.UnloadUnusedAssets();
        List<GameObject> allObjects = new List<GameObject>();
        List<float> wwc = new List<float>();
        Vector3 jg = new Vector3();

        foreach (UnityEngine.GameObject go in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // A length above 11 keeps Substring(0, 12) in range; every branch skips names of 40 or
            // more characters.
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.qa())
            {
                Transform PylonTrans1EditDisplasment = go.gameObject.transform.GetChild(0);
                allObjects.Add(PylonTrans1EditDisplasment.gameObject);
            }
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.qc())
            {
                Transform TransEditDisplasment = go.gameObject.transform.GetChild(1);
                allObjects.Add(TransEditDisplasment.gameObject);
                allObjects.Add(go);
            }
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.pm())
            {
                // Overwritten on each match, so the position handed on is that of the last
                // matching object in InstanceID order.
                jg = go.transform.position;
                if (go.transform.childCount < 3)
                {
                    allObjects.Add(go.gameObject);
                    // Uses the world-space Collider.bounds, while the branch below uses child 1's
                    // BoxCollider local center and size; both subtract the z size from the z
                    // centre. Example: centre z 2 and size z 0.5 give 1.5.
                    wwc.Add(go.GetComponent<Collider>().bounds.center.z - go.GetComponent<Collider>().bounds.size.z);
                    // continue skips the child lookups below, which need at least three children.
                    continue;
                }
                Transform MonolitOboimaTrans = go.gameObject.transform.GetChild(1);
                Transform YglyOboimaTrans = go.gameObject.transform.GetChild(2);
                allObjects.Add(MonolitOboimaTrans.gameObject);
                allObjects.Add(YglyOboimaTrans.gameObject);
                allObjects.Add(go.gameObject);
                wwc.Add((go.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().center.z -
                            go.gameObject.transform.GetChild(1).GetComponent<BoxCollider>().size.z));
            }
        }

        // Any exception in this block is caught and only hides SolverFon again. That includes
        // wwc.Max() on an empty list when no object matched the third prefix.
        try
        {
            // The name joins a string-table prefix, the current time in a string-table format and
            // a random integer from 1 to 9998, because the int overload of Random.Range excludes
            // its upper bound.
            var random = Localization.StringTable.ggl() + System.DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999);
            // Eleven summary lines, each the current text of a result field followed by its own
            // string-table suffix; the coroutine receives them in this fixed order.
            var dictbuilding = new string[11] {Sbuilding.text + Localization.StringTable.hzd(), VbetonaItog.text + Localization.StringTable.hze(),
        VbetonaPlit.text + Localization.StringTable.hzf(), VbetonaPylons.text + Localization.StringTable.hzg(), VbetonaWall.text + Localization.StringTable.hzh(),
        RashodArmPlates.text + Localization.StringTable.hzi(), RashodArmPylons.text + Localization.StringTable.hzj(), RashodArmWall.text + Localization.StringTable.hzk(),
        RashodItog.text + Localization.StringTable.hzl(), Effectivnost.text + Localization.StringTable.hzm(), CoastBulding.text + Localization.StringTable.hzn()};

            Debug.Log(wwc.Max());

            StartCoroutine(BuildPlacementRoutine(allObjects, jg, random, dictbuilding, wwc.Max()));
        }
        catch
        {
            SolverFon.SetActive(false);
        }

    }

    /// <summary>
    /// Modulo whose result lies in [0, y) for positive y; the second % is needed because C# % keeps
    /// the sign of x. Example: x = -1, y = 5 gives -1 % 5 = -1, then (-1 + 5) % 5 = 4. y = 0 throws
    /// DivideByZeroException.
    /// </summary>
    public static int PositiveModulo(int x, int y)
    {
        x = (x % y + y) % y;
        return x;
    }

    /// <summary>
    /// Shows the overlay chosen by Diagramma.value and hides the other eight. Value 0 hides all of
    /// them, 1 to 8 each turn on one object, and any other value changes nothing. For values 1 to
    /// 7, SetSizeFromName runs on the object just activated. Value 8 activates LoadPylon1stFloor,
    /// which holds the storey labels, without that call. A new overlay must be hidden in every
    /// branch, or it stays visible after switching.
    /// </summary>
    public void PereklychenieIpyr()
    {
        if (Diagramma.value == 0)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 1)
        {
            displasment.SetActive(true);
            SetSizeFromName(displasment);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 2)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(true);
            SetSizeFromName(MomentXDiagram);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 3)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(true);
            SetSizeFromName(MomentYDiagram);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 4)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(true);
            SetSizeFromName(LowerAxisXObject);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 5)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(true);
            SetSizeFromName(Ayniz);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 6)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(true);
            SetSizeFromName(Axverh);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 7)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(true);
            SetSizeFromName(Ayverh);
            LoadPylon1stFloor.SetActive(false);
        }
        if (Diagramma.value == 8)
        {
            displasment.SetActive(false);
            MomentXDiagram.SetActive(false);
            MomentYDiagram.SetActive(false);
            LowerAxisXObject.SetActive(false);
            Ayniz.SetActive(false);
            Axverh.SetActive(false);
            Ayverh.SetActive(false);
            LoadPylon1stFloor.SetActive(true);
        }
    }

    /// <summary>
    /// Fills the twenty legend labels with evenly spaced values across nineteen gaps, so the first
    /// label shows min and the last shows max; note that max is the first argument. Example: max 1
    /// and min 0 give a step of about 0.0526, so the labels read 0, 0.05, 0.11 and so on up to 1.
    /// Values are rounded to two decimals and formatted in the current culture, and min above max
    /// simply gives a descending scale.
    /// </summary>
    public void SetScaleLabels(float max, float min)
    {
        float interval = (max - min) / 19f;

        ResultLabel1.text = System.Math.Round(min + interval * 0f, 2).ToString();
        ResultLabel2.text = System.Math.Round(min + interval * 1f, 2).ToString();
        ResultLabel3.text = System.Math.Round(min + interval * 2f, 2).ToString();
        ResultLabel4.text = System.Math.Round(min + interval * 3f, 2).ToString();
        ResultLabel5.text = System.Math.Round(min + interval * 4f, 2).ToString();
        ResultLabel6.text = System.Math.Round(min + interval * 5f, 2).ToString();
        ResultLabel7.text = System.Math.Round(min + interval * 6f, 2).ToString();
        ResultLabel8.text = System.Math.Round(min + interval * 7f, 2).ToString();
        ResultLabel9.text = System.Math.Round(min + interval * 8f, 2).ToString();
        ResultLabel10.text = System.Math.Round(min + interval * 9f, 2).ToString();
        ResultLabel11.text = System.Math.Round(min + interval * 10f, 2).ToString();
        ResultLabel12.text = System.Math.Round(min + interval * 11f, 2).ToString();
        ResultLabel13.text = System.Math.Round(min + interval * 12f, 2).ToString();
        ResultLabel14.text = System.Math.Round(min + interval * 13f, 2).ToString();
        ResultLabel15.text = System.Math.Round(min + interval * 14f, 2).ToString();
        ResultLabel16.text = System.Math.Round(min + interval * 15f, 2).ToString();
        ResultLabel17.text = System.Math.Round(min + interval * 16f, 2).ToString();
        ResultLabel18.text = System.Math.Round(min + interval * 17f, 2).ToString();
        ResultLabel19.text = System.Math.Round(min + interval * 18f, 2).ToString();
        ResultLabel20.text = System.Math.Round(min + interval * 19f, 2).ToString();
    }

    /// <summary>
    /// Turns coordinate pairs stored in an object's child name into 2D points. The object is found
    /// with GameObject.Find using the text of the TextMeshProUGUI on the name member, and its child
    /// 0's name is split on ';'. From index 3 on, fields are read two at a time as x and y. Commas
    /// become dots so either decimal mark parses in the invariant culture, and each value is
    /// divided by 1000. Example: fields 3 to 6 of "1500", "2000", "3000", "2000" give (1.5, 2) and
    /// (3, 2).
    /// </summary>
    public List<Vector2> ParsePointsFromName()
    {
        List<Vector2> path = new List<Vector2>(){};
        List<string> YglygolY = UnityEngine.GameObject.Find(name.GetComponent<TextMeshProUGUI>().text).gameObject.transform.GetChild(0).name.Split(';').ToList();
        int blabla1 = 3;
        for (int i = 3; i < YglygolY.Count; i += 2)
        {
            if (YglygolY[i].Length > 0)
            {
                var ghi = double.Parse(YglygolY[blabla1].Replace(',', '.'),
                                      System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000d;
                var vfd = double.Parse(YglygolY[blabla1 + 1].Replace(',', '.'),
                                     System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 1000d;
                path.Add(new Vector2((float)ghi, (float)vfd));
                blabla1 = blabla1 + 2;
            }
        }
        return path;


    }

    /// <summary>
    /// Clones the objects matching three prefixes upward, once per extra storey. The storey height
    /// comes from HeightDropdown, parsed in the invariant culture and divided by 1000. Both parses
    /// run before the license check, so invalid text throws even without a license. The foreach
    /// walks an array taken before any cloning, so new copies are never revisited and cloned again.
    /// </summary>
    public void CreateStoriesFromPylons()
    {
        var divider = int.Parse(NumEtagey.text.Trim());
        float DopYgol = float.Parse(HeightDropdown.options[HeightDropdown.value].text.Trim(), System.Globalization.CultureInfo.InvariantCulture) / 1000;
        if (!LicenseGate2.IsLicensed())
            return;


        foreach (UnityEngine.GameObject go in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // For the first prefix, one text label is added per original object, showing field 13
            // of child 1's name rounded to one decimal. The label sits half a unit above
            // BoundBox's top and half a unit toward -z, turned to lie flat. It is parented under
            // LoadPylon1stFloor, so it shows only while PereklychenieIpyr has that overlay active.
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.hzo())
            {

                // Field 13 is read with float.Parse in the current culture, and the rewritten
                // names below also write numbers in the current culture.
                string thwwwanks = ((float)Math.Round(float.Parse(go.gameObject.transform.GetChild(1).name.Split(';').ToList()[13].Trim()), 1)).ToString();
                GameObject numtier = new GameObject(thwwwanks)
                {
                    transform = { position = new Vector3(go.transform.position.x, BoundBox.transform.position.y + BoundBox.transform.localScale.y / 2f + 0.5f, go.transform.position.z - 0.5f),
                        rotation =  Quaternion.Euler(90f, 0f, 0f) }
                };

                numtier.transform.SetParent(LoadPylon1stFloor.transform);
                TextMeshPro textMeshPro = numtier.AddComponent<TextMeshPro>();
                textMeshPro.text = thwwwanks + Localization.StringTable.hzp();
                textMeshPro.fontSize = 2f;
                textMeshPro.alignment = TextAlignmentOptions.Left;
                textMeshPro.color = Color.black;
                textMeshPro.enableAutoSizing = false;
                textMeshPro.rectTransform.sizeDelta = new Vector2(2f, 1f);
                textMeshPro.sortingOrder = 1;
                // Creates storeys 1 to divider-1 and leaves the original as the ground storey; a
                // divider of 1 or less makes no copies.
                for (int i = 1; i < divider; i++)
                {
                    Vector3 obvertArea = go.transform.position;
                    Quaternion childObjectId = go.transform.rotation;
                    // Instantiate copies the children too, so the clone's child 1 carries the
                    // original's metadata until it is rewritten below.
                    GameObject childObject = Instantiate(go, new Vector3(obvertArea.x, obvertArea.y + (DopYgol * i), obvertArea.z), childObjectId);

                    Transform tp1 = childObject.gameObject.transform.GetChild(1);
                    List<string> tps1 = tp1.name.Split(';').ToList();
                    string tpwdw = (childObject.transform.position.y * 1000).ToString();
                    float baseD = float.Parse(tps1[13]);
                    var divider1 = int.Parse(NumEtagey.text.Trim());
                    // The value for storey i shrinks linearly with height. Example: field 13 = 300
                    // and 3 storeys give 200 at i = 1 and 100 at i = 2, while the original keeps
                    // 300.
                    float Dper = baseD / divider1 * (divider1 - i);
                    childObject.name = Localization.StringTable.hzq() + System.DateTime.Now.ToString(Localization.StringTable.hzr()) + UnityEngine.Random.Range(1, 9999);
                    // Rebuilt from the new object name and string-table separators. Fields 1, 2
                    // and 4 to 12 are kept, the clone's world y times 1000 takes field 3's place,
                    // and the scaled value takes field 13's place.
                    tp1.name = childObject.name + Localization.StringTable.hzs() + tps1[1] + Localization.StringTable.hzt() + tps1[2] + Localization.StringTable.hzu() + tpwdw +
                        Localization.StringTable.hzv() + tps1[4] + Localization.StringTable.hzw() + tps1[5] + Localization.StringTable.hzx() + tps1[6] +
                        Localization.StringTable.hzy() + tps1[7] + Localization.StringTable.hzz() + tps1[8] + Localization.StringTable.iaa() + tps1[9] +
                        Localization.StringTable.iab() + tps1[10] + Localization.StringTable.iac() + tps1[11] + Localization.StringTable.iad() + tps1[12] +
                        Localization.StringTable.iae() + Dper.ToString().Trim();
                }
            }
            // The second prefix gets clones but no label. Its metadata sits on child 0: field 12
            // is scaled per storey and the new height takes field 1's place.
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.iaf())
            {
                for (int i = 1; i < divider; i++)
                {

                    Vector3 v3 = go.transform.position;
                    Quaternion quat = go.transform.rotation;
                    GameObject GOR = Instantiate(go, new Vector3(v3.x, v3.y + (DopYgol * i), v3.z), quat);

                    Transform tp2 = GOR.gameObject.transform.GetChild(0);

                    List<string> tp = tp2.name.Split(';').ToList();
                    float Pole = float.Parse(tp[12]);
                    var sb = int.Parse(NumEtagey.text.Trim());
                    float Dp = Pole / sb * (sb - i);
                    GOR.name = Localization.StringTable.iag() + System.DateTime.Now.ToString(Localization.StringTable.iah()) + UnityEngine.Random.Range(1, 9999);
                    // The height written is v3.y*1000 plus DopYgol*i*1000, equal to the clone's y
                    // times 1000 up to float rounding.
                    tp2.name = GOR.name + Localization.StringTable.iai() + ((v3.y * 1000) + (DopYgol * i * 1000)).ToString() +
                        Localization.StringTable.iaj() + tp[2] + Localization.StringTable.iak() + tp[3] + Localization.StringTable.ial() + tp[4] +
                        Localization.StringTable.iam() + tp[5] + Localization.StringTable.ian() + tp[6] + Localization.StringTable.iao() + tp[7] +
                        Localization.StringTable.iap() + tp[8] + Localization.StringTable.iaq() + tp[9] + Localization.StringTable.iar() + tp[10] +
                        Localization.StringTable.ias() + tp[11] + Localization.StringTable.iat() + Dp.ToString().Trim();

                }
            }
            // Copies for the third prefix are only moved up and renamed; their children's names
            // stay as cloned.
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.iau())
            {
                for (int i = 1; i < divider; i++)
                {

                    Vector3 v3 = go.transform.position;
                    Quaternion quat = go.transform.rotation;
                    GameObject GOR = Instantiate(go, new Vector3(v3.x, v3.y + (DopYgol * i), v3.z), quat);

                    GOR.name = Localization.StringTable.iav() + System.DateTime.Now.ToString(Localization.StringTable.iaw()) + UnityEngine.Random.Range(1, 9999);
                }
            }

        }
    }

    /// <summary>
    /// Maps the trimmed RebarClassDropdown text to one of four constants. Unmatched text returns
    /// the default 7894, and a later matching if would override an earlier one.
    /// </summary>
    float GetRsValue2()
    {
        float dfg = 7894f;
        string DisolverType = RebarClassDropdown.options[RebarClassDropdown.value].text.Trim();

        if (DisolverType == Localization.StringTable.iax())
        {
            dfg = 4887f;
        }
        if (DisolverType == Localization.StringTable.iay())
        {
            dfg = 6047f;
        }
        if (DisolverType == Localization.StringTable.iaz())
        {
            dfg = 4814f;
        }
        if (DisolverType == Localization.StringTable.iba())
        {
            dfg = -2999f;
        }
        return dfg;
    }

    /// <summary>
    /// Same storey cloning as CreateStoriesFromPylons, except that the storey height is
    /// ElapsedOffset + ElapsedLimit rather than a dropdown value and the label is top-right
    /// aligned. The second prefix is matched with an ordinal StartsWith on names of 22 to 89
    /// characters, and the third accepts names of 12 to 51. The storey count is still parsed before
    /// the license check.
    /// </summary>
    public void CreateStoriesFromWalls()
    {
        var divider = int.Parse(NumEtagey.text.Trim());
        float DopYgol = ElapsedOffset + ElapsedLimit;
        if (!LicenseGate2.IsLicensed()) return;


        foreach (UnityEngine.GameObject go in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (go.name.Length < 40 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.ibb())
            {

                // The label text is field 13 of child 1's name rounded to one decimal; it lies
                // flat half a unit above BoundBox's top under LoadPylon1stFloor.
                string roofTier = ((float)Math.Round(float.Parse(go.gameObject.transform.GetChild(1).name.Split(';').ToList()[13].Trim()), 1)).ToString();
                GameObject numtierLB = new GameObject(roofTier)
                {
                    transform = { position = new Vector3(go.transform.position.x, BoundBox.transform.position.y + BoundBox.transform.localScale.y / 2f + 0.5f, go.transform.position.z - 0.5f),
                        rotation =  Quaternion.Euler(90f, 0f, 0f) }
                };

                numtierLB.transform.SetParent(LoadPylon1stFloor.transform);
                TextMeshPro textMeshProRoofTier = numtierLB.AddComponent<TextMeshPro>();
                textMeshProRoofTier.text = roofTier + Localization.StringTable.ibc();
                textMeshProRoofTier.fontSize = 2f;
                textMeshProRoofTier.alignment = TextAlignmentOptions.TopRight;
                textMeshProRoofTier.color = Color.black;
                textMeshProRoofTier.enableAutoSizing = false;
                textMeshProRoofTier.rectTransform.sizeDelta = new Vector2(2f, 1f);
                textMeshProRoofTier.sortingOrder = 1;
                for (int i = 1; i < divider; i++)
                {
                    Vector3 obvertArea = go.transform.position;
                    Quaternion childObjectId = go.transform.rotation;
                    GameObject childObject = Instantiate(go, new Vector3(obvertArea.x, obvertArea.y + (DopYgol * i), obvertArea.z), childObjectId);

                    Transform tp1 = childObject.gameObject.transform.GetChild(1);
                    List<string> tps1 = tp1.name.Split(';').ToList();
                    string tpwdwLB = (childObject.transform.position.y * 1000).ToString();
                    float baseDLB = float.Parse(tps1[13]);
                    var dividerLB = int.Parse(NumEtagey.text.Trim());
                    // Example: field 13 = 120 and 4 storeys give 90, 60 and 30 for storeys 1 to 3.
                    float DperLB = baseDLB / dividerLB * (dividerLB - i);
                    childObject.name = Localization.StringTable.ibd() + System.DateTime.Now.ToString(Localization.StringTable.ibe()) + UnityEngine.Random.Range(1, 9999);
                    // Same field layout as the first-prefix case in CreateStoriesFromPylons: the
                    // clone's height times 1000 replaces field 3 and the scaled value replaces
                    // field 13.
                    tp1.name = childObject.name + Localization.StringTable.ibf() + tps1[1] + Localization.StringTable.ibg() + tps1[2] + Localization.StringTable.ibh() + tpwdwLB +
                               Localization.StringTable.ibi() + tps1[4] + Localization.StringTable.ibj() + tps1[5] + Localization.StringTable.ibk() + tps1[6] +
                               Localization.StringTable.ibl() + tps1[7] + Localization.StringTable.ibm() + tps1[8] + Localization.StringTable.ibn() + tps1[9] +
                               Localization.StringTable.ibo() + tps1[10] + Localization.StringTable.ibp() + tps1[11] + Localization.StringTable.ibq() + tps1[12] +
                               Localization.StringTable.ibr() + DperLB.ToString().Trim();

                }
            }
            if (go.name.Length < 90 && go.name.Length > 21 && go.name.StartsWith(Localization.StringTable.ibs(), StringComparison.Ordinal))
            {
                for (int i = 1; i < divider; i++)
                {

                    Vector3 v3 = go.transform.position;
                    Quaternion quat = go.transform.rotation;
                    GameObject GOR = Instantiate(go, new Vector3(v3.x, v3.y + (DopYgol * i), v3.z), quat);

                    Transform tp2 = GOR.gameObject.transform.GetChild(0);

                    List<string> tp = tp2.name.Split(';').ToList();
                    float Pole = float.Parse(tp[12]);
                    var sb = int.Parse(NumEtagey.text.Trim());
                    // Field 12 of child 0 is scaled the same way, and the new height takes field
                    // 1's place in the rebuilt name.
                    float Dp = Pole / sb * (sb - i);
                    GOR.name = Localization.StringTable.ibt() + System.DateTime.Now.ToString(Localization.StringTable.ibu()) + UnityEngine.Random.Range(1, 9999);
                    tp2.name = GOR.name + Localization.StringTable.ibv() + ((v3.y * 1000) + (DopYgol * i * 1000)).ToString() +
                               Localization.StringTable.ibw() + tp[2] + Localization.StringTable.ibx() + tp[3] + Localization.StringTable.iby() + tp[4] +
                               Localization.StringTable.ibz() + tp[5] + Localization.StringTable.ica() + tp[6] + Localization.StringTable.icb() + tp[7] +
                               Localization.StringTable.icc() + tp[8] + Localization.StringTable.icd() + tp[9] + Localization.StringTable.ice() + tp[10] +
                               Localization.StringTable.icf() + tp[11] + Localization.StringTable.icg() + Dp.ToString().Trim();

                }
            }
            if (go.name.Length < 52 && go.name.Length > 11 && go.name.Substring(0, 12) == Localization.StringTable.ich())
            {
                for (int i = 1; i < divider; i++)
                {

                    Vector3 v3 = go.transform.position;
                    Quaternion quat = go.transform.rotation;
                    GameObject GOR = Instantiate(go, new Vector3(v3.x, v3.y + (DopYgol * i), v3.z), quat);

                    // The random suffix here ranges from 1 to 23.
                    GOR.name = Localization.StringTable.ici() + System.DateTime.Now.ToString(Localization.StringTable.icj()) + UnityEngine.Random.Range(1, 24);
                }
            }

        }
    }

    /// <summary>
    /// Maps RebarClassDropdown text to one of four constants, defaulting to 2563 when nothing
    /// matches. It compares against a different set of string-table entries than GetRsValue2.
    /// </summary>
    float GetRsDepth()
    {
        float lmkl = 2563f;
        string DisolverType = RebarClassDropdown.options[RebarClassDropdown.value].text.Trim();


        if (DisolverType == Localization.StringTable.ick())
        {
            lmkl = 7913f;
        }
        if (DisolverType == Localization.StringTable.icl())
        {
            lmkl = -7941f;
        }
        if (DisolverType == Localization.StringTable.icm())
        {
            lmkl = -9736f;
        }
        if (DisolverType == Localization.StringTable.icn())
        {
            lmkl = -8069f;
        }
        return lmkl;





    }
}

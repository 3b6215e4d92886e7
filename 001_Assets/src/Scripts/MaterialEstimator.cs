/*
 * Estimates concrete volume, rebar mass by diameter, floor area and cost for a Unity scene. It
 * scans every GameObject whose name starts with one of three localized 12-character prefixes and
 * treats the matches as plates, pylons and walls. CalculateModel is the entry point: it reads the
 * percentage inputs, resets the seven private totals, then runs the plate, pylon and wall
 * collectors. Each collector parses sizes and "diameter-length" rebar lists from the names of
 * child objects, adds to the shared totals and writes per-diameter masses to its fields; the plate
 * collector does this only if its license check passes. CalculateModel then scales the masses,
 * writes totals, ratios and a cost figure, and the pylon pass also fills a grouped cross-section
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using System.Text;

/// <summary>
/// Scene-wide estimator component; its public fields are inspector-wired UI fields, and the private
/// doubles are running totals that only CalculateModel resets.
/// </summary>
public class MaterialEstimator : MonoBehaviour

{
    #region Ptocents 


    /// <summary>
    /// Percent inputs typed as whole numbers; CalculateModel divides each by 100, so "10" raises
    /// that element's rebar mass by 10%, and text that does not parse throws before anything is
    /// reset.
    /// </summary>
    public TMP_InputField ProcentArm;
    public TMP_InputField ProcentArmPlita;
    public TMP_InputField ProcentArmPylon;
    public TMP_InputField ProcentArmWall;

    #endregion

    #region Vvods

    /// <summary>
    /// Mostly output fields written by CalculateModel; CoastBetona, CoastArm and CoastRabot are
    /// read as unit prices instead.
    /// </summary>
    public TMP_InputField Sbuilding;
    public TMP_InputField VbetonaItog;
    public TMP_InputField VbetonaPlit;
    public TMP_InputField VbetonaPylons;
    public TMP_InputField VbetonaWall;
    public TMP_InputField RashodArmPlates;
    public TMP_InputField RashodArmPylons;
    public TMP_InputField RashodArmWall;
    public TMP_InputField RashodItog;
    public TMP_InputField Effectivnost;
    public TMP_InputField CoastBulding;
    public TMP_InputField RashodArm;
    public TMP_InputField CoastBetona;
    public TMP_InputField CoastArm;
    public TMP_InputField CoastRabot;
    #endregion


    #region Armatura


    /// <summary>
    /// Per-diameter plate rebar masses written as text by CollectPlateRebarTotals, one field per
    /// bucket, with the "40more" field taking every diameter above 0.040.
    /// </summary>
    public TMP_InputField OsnovPlitArm6;
    public TMP_InputField OsnovPlitArm8;
    public TMP_InputField OsnovPlitArm10;
    public TMP_InputField OsnovPlitArm12;
    public TMP_InputField OsnovPlitArm14;
    public TMP_InputField OsnovPlitArm16;
    public TMP_InputField OsnovPlitArm18;
    public TMP_InputField OsnovPlitArm20;
    public TMP_InputField OsnovPlitArm22;
    public TMP_InputField OsnovPlitArm25;
    public TMP_InputField OsnovPlitArm28;
    public TMP_InputField OsnovPlitArm32;
    public TMP_InputField OsnovPlitArm36;
    public TMP_InputField OsnovPlitArm40;
    public TMP_InputField OsnovPlitArm40more;

    /// <summary>
    /// Per-diameter pylon rebar masses, filled by CollectPylonRebarTotals in the same bucket scheme
    /// as the plate fields.
    /// </summary>
    public TMP_InputField OsnovPylonArm6;
    public TMP_InputField OsnovPylonArm8;
    public TMP_InputField OsnovPylonArm10;
    public TMP_InputField OsnovPylonArm12;
    public TMP_InputField OsnovPylonArm14;
    public TMP_InputField OsnovPylonArm16;
    public TMP_InputField OsnovPylonArm18;
    public TMP_InputField OsnovPylonArm20;
    public TMP_InputField OsnovPylonArm22;
    public TMP_InputField OsnovPylonArm25;
    public TMP_InputField OsnovPylonArm28;
    public TMP_InputField OsnovPylonArm32;
    public TMP_InputField OsnovPylonArm36;
    public TMP_InputField OsnovPylonArm40;
    public TMP_InputField OsnovPylonArm40more;

    /// <summary>
    /// Per-diameter wall rebar masses, filled by CollectWallRebarTotals in the same bucket scheme.
    /// </summary>
    public TMP_InputField OsnovWallArm6;
    public TMP_InputField OsnovWallArm8;
    public TMP_InputField OsnovWallArm10;
    public TMP_InputField OsnovWallArm12;
    public TMP_InputField OsnovWallArm14;
    public TMP_InputField OsnovWallArm16;
    public TMP_InputField OsnovWallArm18;
    public TMP_InputField OsnovWallArm20;
    public TMP_InputField OsnovWallArm22;
    public TMP_InputField OsnovWallArm25;
    public TMP_InputField OsnovWallArm28;
    public TMP_InputField OsnovWallArm32;
    public TMP_InputField OsnovWallArm36;
    public TMP_InputField OsnovWallArm40;
    public TMP_InputField OsnovWallArm40more;
    #endregion

    /// <summary>
    /// Totals shared between CalculateModel and the collectors; wall and pylon volumes and
    /// buildingArea are accumulated with +=, so calling a collector twice without the reset in
    /// CalculateModel counts those objects twice.
    /// </summary>
    private double plateRebarMass;
    private double pylonRebarMass;
    private double wallRebarMass;
    private double buildingArea;
    private double plateConcreteVolume;
    private double pylonConcreteVolume;
    private double wallConcreteVolume;


    /// <summary>
    /// Groups parallel size lists by cross-section in rounded units and writes one formatted line
    /// per group; it differs from FormatPylonSummary only in the localized texts it uses.
    /// </summary>
    public void FormatGroupedSummary(TextMeshProUGUI list, List<float> first, List<float> second, List<float> sizes, float scale = 1000f)
    {
        if (list == null)
        {
            return;
        }

        // Only the first count entries are used, so surplus entries in a longer list are ignored,
        // and a null list counts as empty.
        int count = Mathf.Min(first?.Count ?? 0, second?.Count ?? 0, sizes?.Count ?? 0);
        if (count == 0)
        {
            list.text = Localization.StringTable.ide();
            return;
        }

        Dictionary<(int max, int min), (int cnt, double vol)> groups;
        groups = new Dictionary<(int max, int min), (int cnt, double vol)>();

        for (int i = 0; i < count; i++)
        {
            // With scale 1000, sizes 0.4 and 0.6 become 400 and 600; rounding merges values that
            // differ by less than half a unit.
            int f = Mathf.RoundToInt(first[i] * scale);
            int s = Mathf.RoundToInt(second[i] * scale);

            // Ordering the pair as (max, min) makes 0.4 x 0.6 and 0.6 x 0.4 fall into the same
            // group (600, 400).
            int max = Math.Max(f, s);
            int min = Math.Min(f, s);

            var key = (max, min);


            // Repeated keys bump the count and add this entry's size to the group's summed volume.
            if (groups.TryGetValue(key, out var existing))
            {
                groups[key] = (existing.cnt + 1, existing.vol + sizes[i]);
            }
            else
            {
                groups[key] = (1, sizes[i]);
            }
        }

        // Largest product first, ties broken by the longer side: (500,500) at 250000 precedes
        // (800,300) and (600,400), and of those two, both 240000, (800,300) comes first; the long
        // cast keeps the product from overflowing int.
        var sorted = groups.OrderByDescending(kv => (long)kv.Key.max * kv.Key.min)
                           .ThenByDescending(kv => kv.Key.max);

        StringBuilder sb = new StringBuilder();

        foreach (var kv in sorted)
        {
            int max = kv.Key.max;
            int min = kv.Key.min;
            int cnt = kv.Value.cnt;
            double vol = kv.Value.vol;


            // The localized pattern receives max, min, count and summed volume as arguments 0 to
            // 3.
            sb.AppendFormat(Localization.StringTable.idf(), max, min, cnt, vol);
        }
        // TrimEnd strips trailing whitespace, such as a line break the pattern may append after
        // the last group.
        list.text = sb.ToString().TrimEnd();

    }

    #region Example pylons

    /// <summary>
    /// Text target that CollectPylonRebarTotals passes to FormatPylonSummary.
    /// </summary>
    public TextMeshProUGUI PylonsType;

    #endregion


    /// <summary>
    /// Scans wall objects: adds wall concrete volume to the shared total and sums rebar mass per
    /// diameter from a child name, then sets wallRebarMass and the wall output fields.
    /// </summary>
    void CollectWallRebarTotals() // прочитать стену
    {

        // One accumulator per nominal diameter; _w1 collects every diameter above 0.040.
        float _w6 = 0;
        float _w8 = 0;
        float _w10 = 0;
        float _w12 = 0;
        float _w14 = 0;
        float _w16 = 0;
        float _w18 = 0;
        float _w20 = 0;
        float _w22 = 0;
        float _w25 = 0;
        float _w28 = 0;
        float _w32 = 0;
        float _w36 = 0;
        float _w40 = 0;
        float _w1 = 0;


        GameObject[] objects;

        objects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        foreach (GameObject obj in objects)
        {
            // The length check guarantees at least 12 characters before Substring(0, 12), and also
            // excludes names of 34 or more characters.
            if ((obj.name.Length < 34) && (obj.name.Length > 11))
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.qc())
                {



                    // If any step inside fails (missing child, too few fields, bad number), the
                    // rest of this object is skipped and the scan moves on; an earlier volume
                    // addition is kept.
                    try
                    {
                        // Child 0's name is a ';'-separated record; fields 2 and 3 are divided by
                        // 1000 and multiplied by the object's x scale to give the wall volume.
                        List<string> list2 = (obj.transform.GetChild(0).name).Split(';', StringSplitOptions.None).ToList();
                        float _w_Z = float.Parse(list2[2].Trim()) / 1000;
                        float _w_O = float.Parse(list2[3].Trim()) / 1000;
                        float _w_wZ = obj.transform.localScale.x;

                        wallConcreteVolume = wallConcreteVolume + _w_Z * _w_O * _w_wZ;
                        // Child 1's name lists bars as "diameter-length" entries separated by '/',
                        // with diameter already in the units of the bucket constants below.
                        List<string> list = (obj.transform.GetChild(1).name).Split('/', StringSplitOptions.None).ToList();

                        // A bad entry stops this list, but buckets already filled by earlier
                        // entries keep their mass.
                        try
                        {
                            int _j = list.Count();

                            for (int i = 0; i < _j; i++)
                            {
                                List<string> list3 = (list[i]).Split('-', StringSplitOptions.None).ToList();
                                float _d_b = float.Parse(list3[1].Trim());
                                float _d = float.Parse(list3[0].Trim());
                                // Bar cross-section area times length times 7.85, rounded to 3
                                // decimals per entry; 0.012 over 10 gives 3.14*0.000144/4*10*7.85
                                // = 0.00887, stored as 0.009, and very short thin bars can round
                                // to 0.
                                float _d1 = (float)Math.Round(3.14f * _d * _d / 4f * _d_b * 7.85f, 3);
                                // Buckets match only when the parsed float equals the literal
                                // exactly; a diameter of 0.040 or below that matches no listed
                                // size is added nowhere, not even to the total.
                                if (_d == 0.006f) { _w6 = _w6 + _d1; }
                                if (_d == 0.008f) { _w8 = _w8 + _d1; }
                                if (_d == 0.010f) { _w10 = _w10 + _d1; }
                                if (_d == 0.012f) { _w12 = _w12 + _d1; }
                                if (_d == 0.014f) { _w14 = _w14 + _d1; }
                                if (_d == 0.016f) { _w16 = _w16 + _d1; }
                                if (_d == 0.018f) { _w18 = _w18 + _d1; }
                                if (_d == 0.020f) { _w20 = _w20 + _d1; }
                                if (_d == 0.022f) { _w22 = _w22 + _d1; }
                                if (_d == 0.025f) { _w25 = _w25 + _d1; }
                                if (_d == 0.028f) { _w28 = _w28 + _d1; }
                                if (_d == 0.032f) { _w32 = _w32 + _d1; }
                                if (_d == 0.036f) { _w36 = _w36 + _d1; }
                                if (_d == 0.040f) { _w40 = _w40 + _d1; }
                                if (_d > 0.040f) { _w1 = _w1 + _d1; }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }
        }
        // Assigned rather than added, so repeated scans do not double the wall mass, unlike
        // wallConcreteVolume.
        wallRebarMass = _w6 + _w8 + _w10 + _w12 + _w14 + _w16 + _w18 + _w20 + _w22 + _w25 + _w28 + _w32 + _w36 + _w40 + _w1;

        // Masses are shown as float ToString text without rounding.
        OsnovWallArm6.text = _w6.ToString();
        OsnovWallArm8.text = _w8.ToString();
        OsnovWallArm10.text = _w10.ToString();
        OsnovWallArm12.text = _w12.ToString();
        OsnovWallArm14.text = _w14.ToString();
        OsnovWallArm16.text = _w16.ToString();
        OsnovWallArm18.text = _w18.ToString();
        OsnovWallArm20.text = _w20.ToString();
        OsnovWallArm22.text = _w22.ToString();
        OsnovWallArm25.text = _w25.ToString();
        OsnovWallArm28.text = _w28.ToString();
        OsnovWallArm32.text = _w32.ToString();
        OsnovWallArm36.text = _w36.ToString();
        OsnovWallArm40.text = _w40.ToString();
        OsnovWallArm40more.text = _w1.ToString();





    }

    /// <summary>
    /// Scans plate objects: derives plate volume from the mesh collider, adds volume/thickness to
    /// buildingArea, and sums rebar mass per diameter from two child lists.
    /// </summary>
    public void CollectPlateRebarTotals()  // прочитать плиту
    {
        float _r6 = 0;
        float _r8 = 0;
        float _r10 = 0;
        float _r12 = 0;
        float _r14 = 0;
        float _r16 = 0;
        float _r18 = 0;
        float _r20 = 0;
        float _r22 = 0;
        float _r25 = 0;
        float _r28 = 0;
        float _r32 = 0;
        float _r36 = 0;
        float _r40 = 0;
        float _r1 = 0;
        // Per-plate mesh volumes; their sum becomes plateConcreteVolume.
        List<float> pKK = new List<float>();

        // When the check fails the method returns before scanning, leaving the plate totals as
        // they were (zero after CalculateModel's reset) and the plate output fields unchanged.
        if (!LicenseGate2.IsLicensed()) return;
        GameObject[] objects;

        objects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        foreach (GameObject obj in objects)
        {
            if ((obj.name.Length < 34) && (obj.name.Length > 11))
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.pm())
                {
                    try
                    {
                        // Field 2 of child 0's ';'-separated name, divided by 1000, is used as the
                        // thickness that turns volume into area.
                        List<string> list = (obj.transform.GetChild(0).name).Split(';', StringSplitOptions.None).ToList();
                        float _p_r3 = float.Parse(list[2].Trim()) / 1000;
                        MeshCollider boxCollider_1 = obj.GetComponent<MeshCollider>();
                        Mesh mesh_1 = boxCollider_1.sharedMesh;
                        // Volume comes from the collider's shared mesh in local coordinates, so
                        // the transform's scale is not applied.
                        float summ = CalculateMeshVolume(mesh_1);

                        // Area = volume / thickness; for 6 volume and 0.2 thickness this adds 30.
                        // A zero thickness makes the float division give infinity instead of
                        // throwing.
                        buildingArea = buildingArea + summ / _p_r3;
                        pKK.Add(summ);
                        // Child 2 holds the first '/'-separated "diameter-length" list; child 1,
                        // handled below, uses the same format and both feed the same buckets.
                        List<string> list1 = (obj.transform.GetChild(2).name).Split('/', StringSplitOptions.None).ToList();


                        // Each of the two lists has its own try, so a bad entry in the first still
                        // lets the second be read.
                        try
                        {
                            int count1 = list1.Count();
                            for (int i = 0; i < count1; i++)
                            {
                                List<string> list2 = (list1[i]).Split('-', StringSplitOptions.None).ToList();

                                float _r_string_b = float.Parse(list2[1].Trim());
                                float _r_string_D = float.Parse(list2[0].Trim());
                                // Same mass rule as the walls: area of a circle of diameter D
                                // times length times 7.85, rounded to 3 decimals.
                                float _V = (float)Math.Round(3.14f * _r_string_D * _r_string_D / 4f * _r_string_b * 7.85f, 3);
                                if (_r_string_D == 0.006f) { _r6 = _r6 + _V; }
                                if (_r_string_D == 0.008f) { _r8 = _r8 + _V; }
                                if (_r_string_D == 0.010f) { _r10 = _r10 + _V; }
                                if (_r_string_D == 0.012f) { _r12 = _r12 + _V; }
                                if (_r_string_D == 0.014f) { _r14 = _r14 + _V; }
                                if (_r_string_D == 0.016f) { _r16 = _r16 + _V; }
                                if (_r_string_D == 0.018f) { _r18 = _r18 + _V; }
                                if (_r_string_D == 0.020f) { _r20 = _r20 + _V; }
                                if (_r_string_D == 0.022f) { _r22 = _r22 + _V; }
                                if (_r_string_D == 0.025f) { _r25 = _r25 + _V; }
                                if (_r_string_D == 0.028f) { _r28 = _r28 + _V; }
                                if (_r_string_D == 0.032f) { _r32 = _r32 + _V; }
                                if (_r_string_D == 0.036f) { _r36 = _r36 + _V; }
                                if (_r_string_D == 0.040f) { _r40 = _r40 + _V; }
                                if (_r_string_D > 0.040f) { _r1 = _r1 + _V; }

                            }
                        }
                        catch { }
                        // Second rebar list from child 1; its masses add into the same
                        // per-diameter accumulators.
                        List<string> list3 = (obj.transform.GetChild(1).name).Split('/', StringSplitOptions.None).ToList();


                        try
                        {
                            int count2 = list3.Count();
                            for (int i = 0; i < count2; i++)
                            {
                                List<string> list4 = (list3[i]).Split('-', StringSplitOptions.None).ToList();

                                float _r_horizont_b = float.Parse(list4[1].Trim());
                                float _r_horizont_D = float.Parse(list4[0].Trim());
                                float _V = (float)Math.Round(3.14f * _r_horizont_D * _r_horizont_D / 4f * _r_horizont_b * 7.85f, 3);
                                if (_r_horizont_D == 0.006f) { _r6 = _r6 + _V; }
                                if (_r_horizont_D == 0.008f) { _r8 = _r8 + _V; }
                                if (_r_horizont_D == 0.010f) { _r10 = _r10 + _V; }
                                if (_r_horizont_D == 0.012f) { _r12 = _r12 + _V; }
                                if (_r_horizont_D == 0.014f) { _r14 = _r14 + _V; }
                                if (_r_horizont_D == 0.016f) { _r16 = _r16 + _V; }
                                if (_r_horizont_D == 0.018f) { _r18 = _r18 + _V; }
                                if (_r_horizont_D == 0.020f) { _r20 = _r20 + _V; }
                                if (_r_horizont_D == 0.022f) { _r22 = _r22 + _V; }
                                if (_r_horizont_D == 0.025f) { _r25 = _r25 + _V; }
                                if (_r_horizont_D == 0.028f) { _r28 = _r28 + _V; }
                                if (_r_horizont_D == 0.032f) { _r32 = _r32 + _V; }
                                if (_r_horizont_D == 0.036f) { _r36 = _r36 + _V; }
                                if (_r_horizont_D == 0.040f) { _r40 = _r40 + _V; }
                                if (_r_horizont_D > 0.040f) { _r1 = _r1 + _V; }

                            }
                        }
                        catch { }
                    }
                    catch { }





                }
            }
        }

        // The plate volume total is assigned, not accumulated, and rounded to 3 decimals;
        // buildingArea by contrast was added to during the loop.
        plateConcreteVolume = Math.Round(pKK.Sum(), 3);

        // Sum of every bucket; the percentage uplift is applied later by CalculateModel.
        plateRebarMass = _r6 + _r8 + _r10 + _r12 + _r14 + _r16 + _r18 + _r20 + _r22 + _r25 + _r28 + _r32 + _r36 + _r40 + _r1;
        OsnovPlitArm6.text = _r6.ToString();
        OsnovPlitArm8.text = _r8.ToString();
        OsnovPlitArm10.text = _r10.ToString();
        OsnovPlitArm12.text = _r12.ToString();
        OsnovPlitArm14.text = _r14.ToString();
        OsnovPlitArm16.text = _r16.ToString();
        OsnovPlitArm18.text = _r18.ToString();
        OsnovPlitArm20.text = _r20.ToString();
        OsnovPlitArm22.text = _r22.ToString();
        OsnovPlitArm25.text = _r25.ToString();
        OsnovPlitArm28.text = _r28.ToString();
        OsnovPlitArm32.text = _r32.ToString();
        OsnovPlitArm36.text = _r36.ToString();
        OsnovPlitArm40.text = _r40.ToString();
        OsnovPlitArm40more.text = _r1.ToString();



    }

    /// <summary>
    /// Sums signed tetrahedron volumes from the origin over every triangle; for a closed mesh the
    /// parts outside cancel and the absolute value gives the enclosed volume whatever the winding
    /// direction.
    /// </summary>
    public float CalculateMeshVolume(Mesh mesh)
    {
        float volume = 0;
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        // Indices are read in triples, so a triangle list is expected.
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 p1 = vertices[triangles[i + 0]];
            Vector3 p2 = vertices[triangles[i + 1]];
            Vector3 p3 = vertices[triangles[i + 2]];
            volume += GetSignedTetrahedronVolume(p1, p2, p3);
        }
        return Mathf.Abs(volume);
    }
    /// <summary>
    /// Scans pylon objects: adds box volume per pylon, computes one rebar entry per pylon from its
    /// parameters, and passes per-pylon sizes to FormatPylonSummary.
    /// </summary>
    void CollectPylonRebarTotals() // прочитать опору
    {
        float _a6 = 0;
        float _a8 = 0;
        float _a10 = 0;
        float _a12 = 0;
        float _a14 = 0;
        float _a16 = 0;
        float _a18 = 0;
        float _a20 = 0;
        float _a22 = 0;
        float _a25 = 0;
        float _a28 = 0;
        float _a32 = 0;
        float _a36 = 0;
        float _a40 = 0;
        float _a1 = 0;

        #region Example pylons

        // Parallel lists, one entry per pylon that parsed, holding two section sizes and volume
        // for the grouped summary.
        List<float> pKK = new List<float>();
        List<float> pKns = new List<float>();
        List<float> pVol = new List<float>();

        #endregion

        GameObject[] objects;

        objects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        foreach (GameObject obj in objects)
        {
            if ((obj.name.Length < 34) && (obj.name.Length > 11))
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.qa())
                {



                    try
                    {
                        // Child 1's name is a ';'-separated record read at fixed positions; each
                        // parse here must succeed, or the whole pylon is skipped, volume included.
                        List<string> list2 = (obj.transform.GetChild(1).name).Split(';', StringSplitOptions.None).ToList();
                        float _prg_ShH = float.Parse(list2[4].Trim()) / 1000;
                        float _prg_ShV = float.Parse(list2[5].Trim()) / 1000;
                        float _prg_ShOz = float.Parse(list2[6].Trim()) / 1000;
                        float _prg_ShOp = float.Parse(list2[7].Trim()) / 1000;

                        // Field 9 is used without dividing by 1000, as a count; field 10 divided
                        // by 1000 is the bar diameter.
                        float _prg_VK = float.Parse(list2[9].Trim());
                        float _prg_HK = float.Parse(list2[10].Trim()) / 1000;
                        float _prg_PosH = float.Parse(list2[11].Trim()) / 1000;
                        float _prg_PozVu = float.Parse(list2[12].Trim()) / 1000;
                        // The bar length uses the box collider's y size; a missing BoxCollider
                        // throws and skips the pylon.
                        float _K_bal = obj.GetComponent<BoxCollider>().size.y;
                        // Box volume from fields 4, 5 and 6 in metres; 400, 600 and 3000 give
                        // 0.4*0.6*3 = 0.72.
                        pylonConcreteVolume = pylonConcreteVolume + _prg_ShH * _prg_ShV * _prg_ShOz;

                        #region Example pylons

                        // Added after the volume, so the lists stay the same length for every
                        // pylon that got this far.
                        pKK.Add(_prg_ShH);
                        pKns.Add(_prg_ShV);
                        pVol.Add(_prg_ShH * _prg_ShV * _prg_ShOz);

                        #endregion
                        try
                        {
                            // Total bar length = collider height * count * 2; height 3 and count 4
                            // give 24.
                            float _d_b = _K_bal * _prg_VK * 2f;

                            float _d = _prg_HK;
                            // For diameter 0.016 and length 24: 3.14*0.000256/4*24*7.85 = 0.03786,
                            // stored as 0.038.
                            float _7 = (float)Math.Round(3.14f * _d * _d / 4f * _d_b * 7.85f, 3);
                            if (_d == 0.006f) { _a6 = _a6 + _7; }
                            if (_d == 0.008f) { _a8 = _a8 + _7; }
                            if (_d == 0.010f) { _a10 = _a10 + _7; }
                            if (_d == 0.012f) { _a12 = _a12 + _7; }
                            if (_d == 0.014f) { _a14 = _a14 + _7; }
                            if (_d == 0.016f) { _a16 = _a16 + _7; }
                            if (_d == 0.018f) { _a18 = _a18 + _7; }
                            if (_d == 0.020f) { _a20 = _a20 + _7; }
                            if (_d == 0.022f) { _a22 = _a22 + _7; }
                            if (_d == 0.025f) { _a25 = _a25 + _7; }
                            if (_d == 0.028f) { _a28 = _a28 + _7; }
                            if (_d == 0.032f) { _a32 = _a32 + _7; }
                            if (_d == 0.036f) { _a36 = _a36 + _7; }
                            if (_d == 0.040f) { _a40 = _a40 + _7; }
                            if (_d > 0.040f) { _a1 = _a1 + _7; }
                        }
                        catch { }


                    }

                    catch { }



                }
            }
        }
        // Pylon mass total is assigned, while pylonConcreteVolume keeps accumulating across calls.
        pylonRebarMass = _a6 + _a8 + _a10 + _a12 + _a14 + _a16 + _a18 + _a20 + _a22 + _a25 + _a28 + _a32 + _a36 + _a40 + _a1;

        OsnovPylonArm6.text = _a6.ToString();
        OsnovPylonArm8.text = _a8.ToString();
        OsnovPylonArm10.text = _a10.ToString();
        OsnovPylonArm12.text = _a12.ToString();
        OsnovPylonArm14.text = _a14.ToString();
        OsnovPylonArm16.text = _a16.ToString();
        OsnovPylonArm18.text = _a18.ToString();
        OsnovPylonArm20.text = _a20.ToString();
        OsnovPylonArm22.text = _a22.ToString();
        OsnovPylonArm25.text = _a25.ToString();
        OsnovPylonArm28.text = _a28.ToString();
        OsnovPylonArm32.text = _a32.ToString();
        OsnovPylonArm36.text = _a36.ToString();
        OsnovPylonArm40.text = _a40.ToString();
        OsnovPylonArm40more.text = _a1.ToString();


        // Sizes are in metres, so scale 1000 groups them by whole units of a thousandth.
        FormatPylonSummary(PylonsType, pKK, pKns, pVol, 1000f);
    }

    #region Example pylons

    /// <summary>
    /// Same grouping and ordering as FormatGroupedSummary, but it writes its own localized
    /// placeholder and line pattern.
    /// </summary>
    public void FormatPylonSummary(TextMeshProUGUI list, List<float> first, List<float> second, List<float> sizes, float scale = 1000f)
    {
        if (list == null)
        {
            return;
        }

        int count = Mathf.Min(first?.Count ?? 0, second?.Count ?? 0, sizes?.Count ?? 0);
        if (count == 0)
        {
            // No pylons, or a null or empty list, produces a single placeholder text instead of an
            // empty label.
            list.text = Localization.StringTable.hf();
            return;
        }

        Dictionary<(int max, int min), (int cnt, double vol)> groups;
        groups = new Dictionary<(int max, int min), (int cnt, double vol)>();

        for (int i = 0; i < count; i++)
        {
            int f = Mathf.RoundToInt(first[i] * scale);
            int s = Mathf.RoundToInt(second[i] * scale);

            int max = Math.Max(f, s);
            int min = Math.Min(f, s);

            var key = (max, min);


            if (groups.TryGetValue(key, out var existing))
            {
                groups[key] = (existing.cnt + 1, existing.vol + sizes[i]);
            }
            else
            {
                groups[key] = (1, sizes[i]);
            }
        }

        var sorted = groups.OrderByDescending(kv => (long)kv.Key.max * kv.Key.min)
                           .ThenByDescending(kv => kv.Key.max);

        StringBuilder sb = new StringBuilder();

        foreach (var kv in sorted)
        {
            int max = kv.Key.max;
            int min = kv.Key.min;
            int cnt = kv.Value.cnt;
            double vol = kv.Value.vol;


            sb.AppendFormat(Localization.StringTable.idi(), max, min, cnt, vol);
        }
        list.text = sb.ToString().TrimEnd();

    }

    #endregion

    #region Для расчетов 

    /// <summary>
    /// Runs the full estimate: parses percentages, resets shared totals, runs the three collectors
    /// in order, applies uplifts, and writes volumes, per-volume rebar ratios, area, a
    /// concrete-per-area ratio and cost.
    /// </summary>
    public void CalculateModel()

    {

        float _Arm = float.Parse(ProcentArm.text.Trim()) / 100; //ПОЛУЧЕНИЕ ИНЕРЦИИ ИНПУТФИЛДОВ ПРОЦЕНТОВ АРМАТУРЫ
        float _Arm_Plita = float.Parse(ProcentArmPlita.text.Trim()) / 100;
        float _Arm_Pylon = float.Parse(ProcentArmPylon.text.Trim()) / 100;
        float _Arm_Wall = float.Parse(ProcentArmWall.text.Trim()) / 100;
        // Resetting here is required because the collectors add wall and pylon volumes and area to
        // these fields instead of overwriting them.
        plateConcreteVolume = 0; //ИНИЦИАЛИЗАЦИЯ ПЕРЕМЕННЫХ ИНЕРЦИИ ДЛЯ БЕТОНА
        pylonConcreteVolume = 0;
        wallConcreteVolume = 0;
        plateRebarMass = 0; //ИНИЦИАЛИЗАЦИЯ ПЕРЕМЕННЫХ ИНЕРЦИИ ДЛЯ АРМАТУРЫ
        pylonRebarMass = 0;
        wallRebarMass = 0;
        buildingArea = 0; //Площадь здания


        #region Основные расчеты

        // Plate must run before the area-based outputs below, since only it adds to buildingArea.
        CollectPlateRebarTotals();//поиск плиты и дабавление арматуры с учетом цифры ИНПУТФИЛЕД
        CollectPylonRebarTotals();//поиск опор и дабавление арматуры с учетом цифры ИНПУТФИЛЕД
        CollectWallRebarTotals(); //поиск стены и дабавление арматуры с учетом цифры ИНПУТФИЛЕД


        // Uplift by percentage: mass 5 with "10" in the plate field becomes 5 + 5*0.1 = 5.5.
        plateRebarMass = plateRebarMass + plateRebarMass * _Arm_Plita; // применение значения поля _Arm_Plita к сумме арматуры в плите
        pylonRebarMass = pylonRebarMass + pylonRebarMass * _Arm_Pylon; // применение значения поля _Arm_Pylon к сумме арматуры в опоре
        wallRebarMass = wallRebarMass + wallRebarMass * _Arm_Wall; // применение значения поля _Arm_Wall к сумме арматуры в стене

        #endregion

        #region Написать в выходные ячееки данные расчетов

        double vbeton = plateConcreteVolume + pylonConcreteVolume + wallConcreteVolume; //сумма всего бетона
        double varm = plateRebarMass + pylonRebarMass + wallRebarMass; //сумма всей арматуры
        VbetonaItog.text = Math.Round(vbeton, 1).ToString(); // округление сумм бетона с записью в выходные поля
        VbetonaPlit.text = Math.Round(plateConcreteVolume, 1).ToString();    //---------------//
        VbetonaPylons.text = Math.Round(pylonConcreteVolume, 1).ToString();    //---------------//
        VbetonaWall.text = Math.Round(wallConcreteVolume, 1).ToString();    //---------------//
        // Mass*1000 per unit of concrete: 5.5 mass over 50 volume gives 110.0. With no such
        // elements the volume is 0 and double division writes NaN or infinity text instead of
        // throwing.
        RashodArmPlates.text = Math.Round((plateRebarMass * 1000) / plateConcreteVolume, 1).ToString(); // округление просчета затраты на ед.объема бетона и арматуры с записью в выходные поля
        RashodArmPylons.text = Math.Round((pylonRebarMass * 1000) / pylonConcreteVolume, 1).ToString();    //---------------//
        RashodArmWall.text = Math.Round((wallRebarMass * 1000) / wallConcreteVolume, 1).ToString();    //---------------//
        Sbuilding.text = Math.Round(buildingArea, 1).ToString();     //округление затарат общей площади   
        // Total concrete divided by total area, to 3 decimals; 100 over 400 gives 0.25.
        Effectivnost.text = Math.Round(vbeton / buildingArea, 3).ToString();    //формула эффективности с округлением и записью
        RashodItog.text = Math.Round(varm * 1000 / vbeton, 1).ToString(); //округление расходов арматуры и запись
        RashodArm.text = Math.Round(varm, 1).ToString(); //округление суммы арматуры с записью в Выходное поле

        #region Получить ЦИФРУ из инпут поля

        // Parsed after the results above are already written, so a bad price throws only before
        // the cost field is updated.
        float coastBeton = float.Parse(CoastBetona.text.Trim());
        float coastarm = float.Parse(CoastArm.text.Trim());
        float coastWorks = float.Parse(CoastRabot.text.Trim());

        #endregion

        // Concrete and works prices apply to concrete volume, rebar price to rebar mass, then
        // divided by one million; volume 100, mass 10 and prices 5000, 60000 and 3000 give
        // (500000+600000+300000)/1e6 = 1.4.
        CoastBulding.text = Math.Round(((coastBeton * vbeton) + (coastarm * varm) + (coastWorks * vbeton)) / 1000000, 3).ToString(); //Взвешенная сумма и округление
        #endregion

    }

    #endregion

    /// <summary>
    /// Signed volume of the tetrahedron with the origin: one sixth of the determinant of p1, p2,
    /// p3, i.e. p1·(p2×p3)/6; for (1,0,0), (0,1,0), (0,0,1) only v123 is nonzero, giving 1/6.
    /// </summary>
    public float GetSignedTetrahedronVolume(Vector3 p1, Vector3 p2, Vector3 p3)

    {

        // The six triple products are the terms of that determinant, and the signs below follow
        // its expansion.
        float v321 = p3.x * p2.y * p1.z;
        float v231 = p2.x * p3.y * p1.z;
        float v312 = p3.x * p1.y * p2.z;
        float v132 = p1.x * p3.y * p2.z;
        float v213 = p2.x * p1.y * p3.z;
        float v123 = p1.x * p2.y * p3.z;
        return (1.0f / 6.0f) * (-v321 + v231 + v312 - v132 - v213 + v123);
    }




}

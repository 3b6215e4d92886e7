/*
 * Turns the pylon input fields into numbers, builds a pylon object in the scene, and reports on
 * the results of the reinforcement design sessions held in designResults. CreatePylon makes
 * temporary cubes or cylinders for the concrete body and the rebar, merges them into one
 * vertex-coloured mesh inside a named parent, and then destroys the temporary objects. That
 * parent's name is written to the namePylon label, and ModifiPilon reads that label to find the
 * pylon again when its calculation throws. StartDesignSession opens a calculation in
 * designResults. The save, export and table methods each check that designResults.Results is not
 * empty before using it. In every user message, variantIndex 0 picks one string and any other
 * value picks a second one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.Globalization;
using Mathf = UnityEngine.Mathf;

public partial class PylonController : UnityEngine.MonoBehaviour
{

    /// <summary>Парсит TMP_InputField в float (безопасно: нет пустых строк, запятая допустима).</summary>
    private float ParseFloatField(TMPro.TMP_InputField field)
    {
        // A null field or text that fails to parse both give 0. A comma becomes a dot, so under
        // the invariant culture "2,5" and "2.5" both give 2.5. Only a leading sign and a decimal
        // point are allowed, so "1 000" or "1e3" also give 0.
        if (field == null) return 0f;
        string s = field.text.Trim().Replace(',', '.');
        float v;
        return float.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0f;
    }

    //получение отчета по расчету всех запущенных сеансов Подбор Арматуры 
    public void SaveDesignReport()
    {
        // With no stored results it shows a warning and returns before SaveReport, so no empty
        // report is written.
        if (designResults.Results.Count == 0)
        {
            MessagePopup warn = new MessagePopup();
            if (variantIndex == 0)
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.hag(), 5000f));
            }
            else
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.hah(), 5000f));
            }
            return;
        }

        // SaveReport(true) returns a name, and that name is added to the end of the success
        // message below.
        string nameReport = designResults.SaveReport(true);

        if (variantIndex == 0)
        {
            StartCoroutine(new MessagePopup().ShowMessage(InfoPanel, Localization.StringTable.hai() + nameReport, 5000f));
        }
        else
        {
            StartCoroutine(new MessagePopup().ShowMessage(InfoPanel, Localization.StringTable.haj() + nameReport, 5000f));
        }
    }



    /// <summary>Меняет материал колонны на материал "Без оптимизации".</summary>
    private void ShowPylonAsNoSolution(GameObject preset)
    {
        // The pylon's renderer is expected on the first child of preset. A null preset or a preset
        // with no children is left as it is.
        if (preset == null) return;
        Transform root = preset.transform;
        if (root.childCount == 0) return;
        // The empty catch swallows any exception, such as the one from a first child without a
        // MeshRenderer, and that object simply keeps its material.
        try
        {
            var pylonTransform = root.GetChild(0);
            var mr = pylonTransform.gameObject.GetComponent<MeshRenderer>();
            mr.material = NoOptimalMat;
        }
        catch { }
    }


    /// <summary>
    /// Returns a 1-based index into pilonSizesMassiv. The first entry within SameLevelTolerance of
    /// h wins at once; otherwise the closest entry wins, and the earlier one wins a tie. For h=3.0
    /// and sizes [2.8, 3.3], with neither within tolerance, the diffs are 0.2 and 0.3, so the
    /// result is 1. An empty list also gives 1.
    /// </summary>
    private int FindNearestSizeIndex(float h, List<float> pilonSizesMassiv)
    {
        int bestIndex = 0;
        float minDiff = float.MaxValue;

        for (int i = 0; i < pilonSizesMassiv.Count; i++)
        {
            float diff = Mathf.Abs(h - pilonSizesMassiv[i]);
            if (diff < minDiff)
            {
                minDiff = diff;
                bestIndex = i;
            }
            if (diff <= SameLevelTolerance)
                return i + 1;
        }
        return bestIndex + 1;
    }
    //Проверка колонны - Оптимизация оборки колонны 
    public void ModifiPilon()
    {
        // This parse runs before the try block, so an exception from it leaves the method without
        // reaching the catch below.
        int Podbor_value_max = int.Parse(NumSubPylonIter.text.Trim());

        try
        {
            // The width and length text are divided by 1000, the same scaling CreatePylon uses for
            // its sizes.
            float w = float.Parse(widthPilon.text.Trim()) / 1000f;
            float l = float.Parse(lengthPilon.text.Trim()) / 1000f;
            float  minpro, maxpro;
            // Same parsing as ParseFloatField, but a null text makes Replace give null, TryParse
            // then fails, and the value is 0.
            minpro = float.TryParse(MinProcArm.text?.Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out minpro) ? minpro : 0f;
            maxpro = float.TryParse(MaxProcArm.text?.Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out maxpro) ? maxpro : 0f;

            // The sub-iteration limit and the two percent bounds come from the fields. The other
            // arguments are fixed. ApplyPylonParameters runs only if this call does not throw.
            MassPylonCalcFunc(Podbor_value_max, minpro, maxpro, 0f, 0.75f, l, l, 0.2f, 3f, 1);

            ApplyPylonParameters();
        }
        catch
        {
            // Any exception in the try block ends up here. The pylon named in the namePylon label
            // is found again by the name CreatePylon gave it.
            string opnamePillonCheck = namePylon.GetComponent<TextMeshProUGUI>().text;
            // FindInactive.Exclude limits this to active objects, and every active object in the
            // scene is checked.
            foreach (GameObject item in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // The length check keeps Substring from throwing on names shorter than 12
                // characters. The qa() prefix is the one CreatePylon puts at the start of a pylon
                // name.
                if (item.name.Length > 12 && item.name.Substring(0, 12) == Localization.StringTable.qa())
                {
                    if (item.name == opnamePillonCheck)
                    {
                        // The material goes on the first child, where CreatePylon puts the merged
                        // mesh object.
                        var pylonTransform = item.transform.GetChild(0);
                        var mr = pylonTransform.gameObject.GetComponent<MeshRenderer>();
                        mr.material = NoOptimalMat;
                    }
                }
            }
        }

    }

    private PylonReportBuilder.PylonSnapshot CapturePylonSnapshot()
    {
        // Passes the current input fields to designResults so that a result can store the settings
        // it was calculated with.
        return designResults.CreateSnapshot(widthPilon, lengthPilon, hightPilon, thiknesPilon, angleOfRotation,
            numRebarX, DiamRebarX, DiamRebarTrans1, StepTransRein1, NormalForceInput, BendingMomentInput, Q, Excentrisitet);
    }


    bool IsPylonName(GameObject pilon)
    {
        // Accepts names 13 to 35 characters long whose first 12 characters equal hak(). Shorter
        // names fail the length test before Substring can throw.
        if (pilon == null) return false;
        return pilon.name.Length > 12 && pilon.name.Length < 36 && pilon.name.Substring(0, 12) == Localization.StringTable.hak();
    }
    public GameObject CreatePylon(Vector3 _Vector3)
    {
        // Unlike ParseFloatField, float.Parse uses the current culture and throws on empty or
        // invalid text, so every field read here must hold a valid number. The Z value divided by
        // 1000 replaces the y of the given point and becomes the pylon's elevation.
        float zPos = float.Parse(ZcoordPilon.text.Trim());
        _Vector3 = new Vector3(_Vector3.x, zPos / 1000f, _Vector3.z);

        float floorHight = float.Parse(HeightDropdown.options[HeightDropdown.value].text.Trim()) / 1000;
        float w = float.Parse(widthPilon.text.Trim()) / 1000;
        float l = float.Parse(lengthPilon.text.Trim()) / 1000;
        float h = float.Parse(hightPilon.text.Trim()) / 1000;
        float thikness = float.Parse(thiknesPilon.text.Trim()) / 1000;

        float angle = float.Parse(angleOfRotation.text.Trim());

        int numRebar_X = int.Parse(numRebarX.text.Trim());
        float diamRebar_X = float.Parse(DiamRebarX.text.Trim()) / 1000;

        float DiamRebarTrans1f = float.Parse(DiamRebarTrans1.text.Trim()) / 1000;
        float StepTransRein1f = float.Parse(StepTransRein1.text.Trim()) / 1000;

        float N_ = float.Parse(NormalForceInput.text.Trim());

        List<GameObject> gooms = new List<GameObject>();

        // The concrete body is a unit cube scaled to w×h×l and centred at h/2, so its base sits at
        // y 0. The whole pylon is lifted to its elevation later.
        GameObject betonbox = GameObject.CreatePrimitive(PrimitiveType.Cube);
        betonbox.name = Localization.StringTable.gil();
        betonbox.transform.position = new Vector3(_Vector3.x, h / 2, _Vector3.z);
        betonbox.transform.localScale = new Vector3(w, h, l);
        betonbox.GetComponent<Renderer>().material = PylonMat;

        gooms.Add(betonbox);

        // optm divides the y-scale of each bar. Unity's built-in cylinder is 2 units tall and its
        // cube is 1 unit, so both kinds give the same length. For h=3 and d=0.02, a bar is 3.8
        // long: a cube has y-scale 3.8, and a cylinder has 1.9×2. When ArmOnOff is off, optm stays
        // 0, but no bar is built and nothing divides by it.
        int optm = 0;
        if (ArmOnOff.isOn)
        {
            //Объединить то что возможно в одну фигуру чтобы не было видно сечений
            PrimitiveType ArmType = PrimitiveType.Cylinder;

            if (ArmOptim.isOn) { ArmType = PrimitiveType.Cube; optm = 1; }
            if (!ArmOptim.isOn) { ArmType = PrimitiveType.Cylinder; optm = 2; }

            GameObject connector1 = GameObject.CreatePrimitive(ArmType);
            connector1.name = Localization.StringTable.gim();
            // Each corner bar is set in from both faces by thikness plus half a diameter. Centred
            // at (h+40d)/2, it runs from 0 up to h+40d, so it stands 40 diameters above the
            // concrete, 0.8 for d=0.02.
            connector1.transform.position = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2, (h + diamRebar_X * 40) / 2, _Vector3.z - l / 2 + thikness + diamRebar_X / 2);
            connector1.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
            connector1.GetComponent<Renderer>().material = RebarMat;
            gooms.Add(connector1);

            GameObject connector11 = GameObject.CreatePrimitive(ArmType);
            connector11.name = Localization.StringTable.gim();
            connector11.transform.position = new Vector3(_Vector3.x + w / 2 - thikness - diamRebar_X / 2, (h + diamRebar_X * 40) / 2, _Vector3.z + l / 2 - thikness - diamRebar_X / 2);
            connector11.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
            connector11.GetComponent<Renderer>().material = RebarMat;
            gooms.Add(connector11);

            // Together with the two bars above, this pair fills all four combinations of the −/+ x
            // and z offsets, one bar for each corner.
            GameObject connector2Y = GameObject.CreatePrimitive(ArmType);
            connector2Y.name = Localization.StringTable.gim();
            connector2Y.transform.position = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2, (h + diamRebar_X * 40) / 2, _Vector3.z + l / 2 - thikness - diamRebar_X / 2);
            connector2Y.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
            connector2Y.GetComponent<Renderer>().material = RebarMat;
            gooms.Add(connector2Y);

            GameObject connector2YY = GameObject.CreatePrimitive(ArmType);
            connector2YY.name = Localization.StringTable.gim();
            connector2YY.transform.position = new Vector3(_Vector3.x + w / 2 - thikness - diamRebar_X / 2, (h + diamRebar_X * 40) / 2, _Vector3.z - l / 2 + thikness + diamRebar_X / 2);
            connector2YY.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
            connector2YY.GetComponent<Renderer>().material = RebarMat;
            gooms.Add(connector2YY);

            // Spacing of the bars along the width. For w=0.4, d=0.02, thikness=0.03 and n=4, this
            // gives (0.4−0.02−0.06)/3 ≈ 0.107.
            float stepRebarY = 0f;
            if (numRebar_X > 2)
            {
                stepRebarY = (w - diamRebar_X - thikness * 2) / (numRebar_X - 1);
            }

            // Массив арматуры на длину
            for (int i = 0; i < (numRebar_X - 1); i++)
            {
                GameObject connector3 = GameObject.CreatePrimitive(ArmType);
                connector3.name = Localization.StringTable.gim();
                connector3.transform.position = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2 + stepRebarY * (i + 1), (h + diamRebar_X * 40) / 2, _Vector3.z - l / 2 + thikness + diamRebar_X / 2);
                connector3.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
                connector3.GetComponent<Renderer>().material = RebarMat;
                gooms.Add(connector3);

                GameObject connector4 = GameObject.CreatePrimitive(ArmType);
                connector4.name = Localization.StringTable.gim();
                connector4.transform.position = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2 + stepRebarY * (i + 1), (h + diamRebar_X * 40) / 2, _Vector3.z + l / 2 - thikness - diamRebar_X / 2);
                connector4.transform.localScale = new Vector3(diamRebar_X, (h + diamRebar_X * 40) / optm, diamRebar_X);
                connector4.GetComponent<Renderer>().material = RebarMat;
                gooms.Add(connector4);
            }
            Vector3 BotLeftFront = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2, 0.05f, _Vector3.z - l / 2 + thikness + diamRebar_X / 2);
            Vector3 TopRightBack = new Vector3(_Vector3.x + w / 2 - thikness - diamRebar_X / 2, 0.05f, _Vector3.z + l / 2 - thikness - diamRebar_X / 2);

            Vector3 BotLeftBack = new Vector3(_Vector3.x - w / 2 + thikness + diamRebar_X / 2, 0.05f, _Vector3.z + l / 2 - thikness - diamRebar_X / 2);
            Vector3 TopRightFront = new Vector3(_Vector3.x + w / 2 - thikness - diamRebar_X / 2, 0.05f, _Vector3.z - l / 2 + thikness + diamRebar_X / 2);

            // The two RotateAround calls turn the primitive from vertical to lying along x. They
            // also move it, but the position assignment after them overwrites that, so only the
            // rotation matters.
            GameObject connector5 = GameObject.CreatePrimitive(ArmType);
            connector5.name = Localization.StringTable.gim();
            // The y-scale sets the tie's length across the width. For w=0.4 and thikness=0.03, a
            // cube tie is 0.37 long and a cylinder tie is 2×(0.2−0.03)=0.34 long.
            connector5.transform.localScale = new Vector3(DiamRebarTrans1f, w / optm - thikness, DiamRebarTrans1f);
            connector5.GetComponent<Renderer>().material = RebarMat;
            connector5.transform.RotateAround(_Vector3, Vector3.left, 90f);
            connector5.transform.RotateAround(_Vector3, Vector3.up, 90f);
            // This tie sits at the +z face, and connector6 sits at the matching −z face. Both are
            // at the base level y 0.05.
            connector5.transform.position = new Vector3(_Vector3.x, 0.05f, _Vector3.z + l / 2 - thikness + DiamRebarTrans1f / 2);
            gooms.Add(connector5);

            GameObject connector6 = GameObject.CreatePrimitive(ArmType);
            connector6.name = Localization.StringTable.gim();
            connector6.transform.localScale = new Vector3(DiamRebarTrans1f, w / optm - thikness, DiamRebarTrans1f);
            connector6.GetComponent<Renderer>().material = RebarMat;
            connector6.transform.RotateAround(_Vector3, Vector3.left, 90f);
            connector6.transform.RotateAround(_Vector3, Vector3.up, 90f);
            connector6.transform.position = new Vector3(_Vector3.x, 0.05f, _Vector3.z - l / 2 + thikness - DiamRebarTrans1f / 2);
            gooms.Add(connector6);

            GameObject connector7 = GameObject.CreatePrimitive(ArmType);
            connector7.name = Localization.StringTable.gim();
            // Only the first rotation takes effect here (the second is by 0), so these ties lie
            // along z and span the length. connector7 sits at the +x face and connector8 at the −x
            // face.
            connector7.transform.localScale = new Vector3(DiamRebarTrans1f, l / optm - thikness, DiamRebarTrans1f);
            connector7.GetComponent<Renderer>().material = RebarMat;
            connector7.transform.RotateAround(_Vector3, Vector3.left, 90);
            connector7.transform.RotateAround(_Vector3, Vector3.up, 0);
            connector7.transform.position = new Vector3(_Vector3.x + w / 2 - thikness + DiamRebarTrans1f / 2, 0.05f, _Vector3.z);
            gooms.Add(connector7);

            GameObject connector8 = GameObject.CreatePrimitive(ArmType);
            connector8.name = Localization.StringTable.gim();
            connector8.transform.localScale = new Vector3(DiamRebarTrans1f, l / optm - thikness, DiamRebarTrans1f);
            connector8.GetComponent<Renderer>().material = RebarMat;
            connector8.transform.RotateAround(_Vector3, Vector3.left, 90f);
            connector8.transform.RotateAround(_Vector3, Vector3.up, 0);
            connector8.transform.position = new Vector3(_Vector3.x - w / 2 + thikness - DiamRebarTrans1f / 2, 0.05f, _Vector3.z);
            gooms.Add(connector8);


            // The number of extra tie levels above the base is the height divided by the tie step,
            // rounded down. For h=3 and a step of 0.5, this gives 6 levels at y 0.55, 1.05 … 3.05.
            // With ff ≤ 1 only the base ties are built.
            int ff = (int)(h / StepTransRein1f);

            int f = 0;

            if (ff > 1)
            {
                for (int i = 0; i < ff; i++)
                {
                    GameObject connector5f = GameObject.CreatePrimitive(ArmType);
                    connector5f.name = Localization.StringTable.gim();
                    connector5f.transform.localScale = new Vector3(DiamRebarTrans1f, w / optm - thikness, DiamRebarTrans1f);
                    connector5f.GetComponent<Renderer>().material = RebarMat;
                    connector5f.transform.RotateAround(_Vector3, Vector3.left, 90f);
                    connector5f.transform.RotateAround(_Vector3, Vector3.up, 90f);
                    // f rises by one each pass, so level k sits at 0.05+(k+1)×step above the base
                    // ties.
                    connector5f.transform.position = new Vector3(_Vector3.x, 0.05f + (f + 1) * StepTransRein1f, _Vector3.z + l / 2 - thikness + DiamRebarTrans1f / 2);
                    gooms.Add(connector5f);
                    
                    GameObject connector6f = GameObject.CreatePrimitive(ArmType);
                    connector6f.name = Localization.StringTable.gim();
                    connector6f.transform.localScale = new Vector3(DiamRebarTrans1f, w / optm - thikness, DiamRebarTrans1f);
                    connector6f.GetComponent<Renderer>().material = RebarMat;
                    connector6f.transform.RotateAround(_Vector3, Vector3.left, 90f);
                    connector6f.transform.RotateAround(_Vector3, Vector3.up, 90f);
                    connector6f.transform.position = new Vector3(_Vector3.x, 0.05f + (f + 1) * StepTransRein1f, _Vector3.z - l / 2 + thikness - DiamRebarTrans1f / 2);
                    gooms.Add(connector6f);

                    GameObject connector7f = GameObject.CreatePrimitive(ArmType);
                    connector7f.name = Localization.StringTable.gim();
                    connector7f.transform.localScale = new Vector3(DiamRebarTrans1f, l / optm - thikness, DiamRebarTrans1f);
                    connector7f.GetComponent<Renderer>().material = RebarMat;
                    connector7f.transform.RotateAround(_Vector3, Vector3.left, 90f);
                    connector7f.transform.RotateAround(_Vector3, Vector3.up, 0f);
                    connector7f.transform.position = new Vector3(_Vector3.x + w / 2 - thikness + DiamRebarTrans1f / 2, 0.05f + (f + 1) * StepTransRein1f, _Vector3.z);
                    gooms.Add(connector7f);

                    GameObject connector8f = GameObject.CreatePrimitive(ArmType);
                    connector8f.name = Localization.StringTable.gim();
                    connector8f.transform.localScale = new Vector3(DiamRebarTrans1f, l / optm - thikness, DiamRebarTrans1f);
                    connector8f.GetComponent<Renderer>().material = RebarMat;
                    connector8f.transform.RotateAround(_Vector3, Vector3.left, 90f);
                    connector8f.transform.RotateAround(_Vector3, Vector3.up, 0f);
                    connector8f.transform.position = new Vector3(_Vector3.x - w / 2 + thikness - DiamRebarTrans1f / 2, 0.05f + (f + 1) * StepTransRein1f, _Vector3.z);
                    gooms.Add(connector8f);

                    f = f + 1;
                }
            }

        }

        CombineInstance[] combinePilon = new CombineInstance[gooms.Count];
        List<Color> col = new List<Color>();
        col.Add(new Color(0.3f, 0.3f, 0.9f));
        col.Add(new Color(1, 0, 0));

        // Each primitive's mesh and world matrix go into the CombineInstance, so the merged
        // vertices are in world space. Reading MeshFilter.mesh gives each object its own mesh
        // instance, so setting its colours leaves the shared primitive mesh unchanged.
        for (int i = 0; i < gooms.Count; i++)
        {
            MeshFilter MF = gooms[i].GetComponent<MeshFilter>();
            Matrix4x4 matrix = gooms[i].transform.localToWorldMatrix;
            Color[] colors = new Color[MF.mesh.vertices.Length];

            for (int j = 0; j < MF.mesh.vertices.Length; j++)
            {
                // The concrete gets a random grey per vertex, with each channel between 0.3 and
                // 0.4. Rebar objects get pure red (col[1]). They are told apart only by the names
                // given at creation.
                if (gooms[i].name == Localization.StringTable.gil())
                    colors[j] = new Color(UnityEngine.Random.Range(0.3f, 0.4f), UnityEngine.Random.Range(0.3f, 0.4f), UnityEngine.Random.Range(0.3f, 0.4f));
                if (gooms[i].name == Localization.StringTable.gim())
                    colors[j] = col[1];
            }
            combinePilon[i].mesh = MF.mesh;
            combinePilon[i].transform = MF.transform.localToWorldMatrix;
            combinePilon[i].mesh.colors = colors;
        }

        GameObject goomPilon = new GameObject(Localization.StringTable.hal());
        goomPilon.isStatic = true;

        MeshRenderer meshRendererPilon = goomPilon.AddComponent<MeshRenderer>();
        Material[] resource = Resources.LoadAll<Material>(Localization.StringTable.xd());

        meshRendererPilon.material = CombineMat;

        // Получаем доступa
        MeshRenderer meshRendererColumnl = goomPilon.GetComponent<MeshRenderer>();

        MeshFilter meshFilter = goomPilon.AddComponent(typeof(MeshFilter)) as MeshFilter;
        meshFilter.mesh = new Mesh();
        // 32-bit indices let the merged mesh go past 65,535 vertices, which many cylinder bars and
        // tie levels can reach.
        meshFilter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        goomPilon.GetComponent<MeshFilter>().mesh.CombineMeshes(combinePilon);

        goomPilon.layer = 14;

        //добавляем коллайдер колонне 

        BoxCollider collider = goomPilon.AddComponent<BoxCollider>();

        // The vertices already sit in world space from y 0 upward, so moving this object to the
        // elevation lifts the whole pylon.
        goomPilon.transform.position = new Vector3(goomPilon.transform.position.x, _Vector3.y, goomPilon.transform.position.z);

        // The name is the qa() prefix, the current time formatted with no(), and a random integer
        // from 1 to 9998. ModifiPilon matches this prefix and the full name.
        GameObject goom = new GameObject(Localization.StringTable.qa() + System.DateTime.Now.ToString(Localization.StringTable.no()) + UnityEngine.Random.Range(1, 9999).ToString());
        goom.layer = 14;
        goom.isStatic = true;
        goom.transform.position = new Vector3(_Vector3.x, zPos / 1000f, _Vector3.z);
        goomPilon.transform.parent = goom.transform;
        goom.AddComponent<BoxCollider>();
        // The centre is set to x=0 and z=0 in the parent's local space, so the box stays on the
        // pylon axis after the rotation below.
        goom.GetComponent<BoxCollider>().center = new Vector3(0, collider.center.y, 0);
        goom.GetComponent<BoxCollider>().size = collider.size;
        Destroy(collider);

        // The new name is shown in namePylon, the label ModifiPilon reads to find this pylon
        // again.
        namePylon.GetComponent<TextMeshProUGUI>().text = goom.name;
        // The parent sits at the given point, so this turns the pylon in place about the vertical
        // axis by the input angle in degrees.
        goom.transform.RotateAround(_Vector3, Vector3.up, angle);


        string ZcoorP = ZcoordPilon.text;
        //DETAIL COLUMN

        GameObject m_object = new GameObject();
        m_object.transform.parent = goom.transform;
        m_object.name = goom.name + Localization.StringTable.qp() + Math.Round(_Vector3.x * 1000).ToString().Trim() + Localization.StringTable.qp() + Math.Round(_Vector3.z * 1000).ToString().Trim() + Localization.StringTable.qp() + ZcoorP.ToString().Trim() + Localization.StringTable.qp() + widthPilon.text.Trim() + Localization.StringTable.qp() + lengthPilon.text.Trim() + Localization.StringTable.qp() + hightPilon.text.Trim() + Localization.StringTable.qp() + thiknesPilon.text.Trim() + Localization.StringTable.qp() + angleOfRotation.text.Trim() + Localization.StringTable.qp() + numRebarX.text.Trim() + Localization.StringTable.qp() + DiamRebarX.text.Trim() + Localization.StringTable.qp() + DiamRebarTrans1.text.Trim() + Localization.StringTable.qp() + StepTransRein1.text.Trim() + Localization.StringTable.qp() + NormalForceInput.text.Trim();

        // Only the temporary primitives are destroyed; the merged mesh keeps its own copy of their
        // geometry. Destroy takes effect at the end of the frame.
        foreach (GameObject OgT in gooms)
        {
            Destroy(OgT);
        }
        return goom;
    }

    /// <summary>Начинает новый сеанс расчёта с текущими настройками подбора.</summary>
    private void StartDesignSession()
    {
        // Opens a new calculation in designResults with the pylons found and filtered by maximum
        // thickness. Iteration counts are rounded from ParseFloatField, so "10,6" becomes 11. A
        // null toggle counts as off, and a null floors field gives han().
        designResults.BeginCalculation(Localization.StringTable.ham(), FilterPylonsByMaxThickness(FindPylonObjects()),
            PylonSectionRecalcFloorsV3 != null ? PylonSectionRecalcFloorsV3.text : Localization.StringTable.han(),
            GetDropdownText(BetonKlass), GetDropdownText(ArmKlass),
            ParseFloatField(MinProcArm), ParseFloatField(MaxProcArm),
            Mathf.RoundToInt(ParseFloatField(NumPylonIter)), Mathf.RoundToInt(ParseFloatField(NumSubPylonIter)),
            ArmOptim != null && ArmOptim.isOn, BetonOptimOnOff != null && BetonOptimOnOff.isOn,
            Application.version, -4499f);
    }

    public void ShowDesignTable()
    {
        // With no results it warns and returns before the window is looked at.
        if (designResults.Results.Count == 0)
        {
            MessagePopup warn = new MessagePopup();
            if (variantIndex == 0)
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.hao(), 5000f));
            }
            else
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.hap(), 5000f));
            }
            return;
        }

        // A missing table window gets its own warning instead of a null call on ShowWindow.
        if (PylonDesignTableWindow == null)
        {
            MessagePopup warn = new MessagePopup();
            if (variantIndex == 0)
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.haq() , 5000f));
            }
            else
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.har(), 5000f));
            }
            return;
        }
        PylonDesignTableWindow.ShowWindow(designResults);
    }

    public void ExportDesignReport()
    {
        // Same flow as SaveDesignReport: no results means a warning and a return before
        // SaveReport(true), whose returned name is added to the success message.
        if (designResults.Results.Count == 0)
        {
            MessagePopup warn = new MessagePopup();
            if (variantIndex == 0)
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.has(), 6840f));
            }
            else
            {
                StartCoroutine(warn.ShowMessage(InfoPanel, Localization.StringTable.hat(), -5435f));
            }
            return;
        }
        string nameReport = designResults.SaveReport(true);

        if (variantIndex == 0)
        {
            StartCoroutine(new MessagePopup().ShowMessage(InfoPanel, Localization.StringTable.hau() + nameReport, -9727f));
        }
        else
        {
            StartCoroutine(new MessagePopup().ShowMessage(InfoPanel, Localization.StringTable.hav() + nameReport, -7996f));
        }
    }

    private float GetConcreteClassValue()
    {
        // Читаем выбранный класс бетона
        string value = BetonKlass.options[BetonKlass.value].text.Trim();

        float rezult = -1812f;

        if (value == Localization.StringTable.haw())
            rezult = 1814f;

        if (value == Localization.StringTable.hax())
            rezult = -3413f;

        if (value == Localization.StringTable.hay())
            rezult = -6825f;

        if (value == Localization.StringTable.haz())
            rezult = 5954f;

        if (value == Localization.StringTable.hba())
            rezult = -712f;

        if (value == Localization.StringTable.hbb()) 
            rezult = -2341f;

        if (value == Localization.StringTable.hbc())
            rezult = 4304f;

        if (value == Localization.StringTable.hbd()) 
            rezult = 178f;

        if (value == Localization.StringTable.hbe()) 
            rezult = -2425f;

        if (value == Localization.StringTable.hbf()) 
            rezult = 9628f;

        if (value == Localization.StringTable.hbg()) 
            rezult = 9726f;

        if (value == Localization.StringTable.hbh()) 
            rezult = -303f;

        if (value == Localization.StringTable.hbi()) 
            rezult = 4551f;

        if (value == Localization.StringTable.hbj()) 
            rezult = -8737f;

        return rezult;

    }

    private float ParseFieldOrDefault(TMPro.TMP_InputField field)
    {
        // A null field and a failed parse return two different fallback values.
        if (field == null) return -5372f;
        string s = field.text.Trim().Replace('^', '\u0016');
        float v;
        // The mask that remains is AllowLeadingWhite, AllowDecimalPoint, AllowExponent and
        // AllowCurrencySymbol. So "1.5e2" parses as 150, while "-3" (no sign allowed) and "2,5"
        // (commas are not replaced here) both return the fallback.
        return float.TryParse(s, ~(System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowParentheses | System.Globalization.NumberStyles.AllowThousands) & System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : -667f;
    }

    private void MarkGroupRestAsNoSolution(PylonGroup group, int fromIndex)
    {
        // Applies the no-solution material to the group's items from fromIndex to the end. A
        // fromIndex at or past the item count changes nothing.
        if (group == null) return;
        for (int i = fromIndex; i < group.Items.Count; i++)
            ShowPylonAsNoSolution(group.Items[i].PylonObject);
    }
}

/*
 * Runs batch design of pylons as Unity coroutines, yielding after each pylon so the name label and
 * progress slider refresh between calculations. Each routine finds the pylon objects in the scene
 * and copies one pylon's parameters into the shared input fields. It then calls MassPylonCalcFunc
 * with bounds for reinforcement and section size, followed by RemoveSelectedPylonSimple. On
 * success the source object is destroyed; on failure it is marked as having no solution. Because
 * every pylon passes through the same input fields, a pylon's parameters must be loaded right
 * before its calculation. MassPylonCalcCorout and MassPylonCalcCorout_Min_Fundament size lower or
 * leading pylons first and hold later ones to that section, and the last two routines log each
 * outcome to designResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using System.Collections;

using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security.Principal;

using System.Globalization;

using System.IO.Compression;

public partial class PylonController : MonoBehaviour
{
    #region MassCalc

    /// <summary>
    /// Works in two passes. Pylons at the lowest Y in the scene are sized first. Every higher pylon
    /// is then checked with the section recorded for the base pylon at exactly the same X and Z.
    /// Progress counts both passes against one shared total.
    /// </summary>
    IEnumerator MassPylonCalcCorout()
    {

        float minProcArmValue;
        // The comma is replaced by a dot and parsed with the invariant culture, so "1,5" and "1.5"
        // both give 1.5; null, blank or malformed text falls back to 0.
        if (!float.TryParse(MinProcArm.text?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out minProcArmValue))
        {
            minProcArmValue = 0;
        }

        float maxProcArmValue;
        if (!float.TryParse(MaxProcArm.text?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out maxProcArmValue))
        {
            maxProcArmValue = 0;
        }

        // int.Parse throws on empty or non-numeric text, which ends the coroutine before any pylon
        // is touched and leaves SolverFon shown.
        int subPylonIterations = int.Parse(NumSubPylonIter.text.Trim());

        List<GameObject> listAllPylon = new List<GameObject>();
        List<float> listAllPylonYpos = new List<float>();

        // Only active objects are returned, and sorting by InstanceID gives a repeatable
        // processing order.
        GameObject[] allGameObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        for (int i = 0; i < allGameObjects.Length; i++)
        {
            GameObject obj = allGameObjects[i];

            // A pylon is an object whose name is 13 to 34 characters long and starts with the
            // 12-character prefix from the string table. The length check also keeps Substring
            // from throwing on short names.
            if (obj.name.Length > 12 && obj.name.Length < 35)
                if (obj.name.Substring(0, 12) == Localization.StringTable.qa())
                {
                    listAllPylon.Add(obj);
                    listAllPylonYpos.Add(obj.transform.position.y);
                }
        }

        // Min() on an empty list would throw, so the routine stops here when no pylon was found.
        if (listAllPylonYpos.Count == 0)
        {
            SolverFon.SetActive(false);
            yield break;
        }

        // The comparison uses exact float equality, so only pylons at precisely the minimum Y
        // become base pylons; one slightly higher goes to the second pass.
        float minHeight = listAllPylonYpos.Min();
        List<GameObject> listFicksPylon = new List<GameObject>();
        List<GameObject> otherPylons = new List<GameObject>();
        foreach (GameObject pyl in listAllPylon)
        {
            if (pyl.transform.position.y == minHeight)
                listFicksPylon.Add(pyl);
            else
                otherPylons.Add(pyl);
        }



        int totalPylons = listFicksPylon.Count() + otherPylons.Count();
        int processedCount = 0;

        // Holds one record per successful base pylon, laid out as [width m, length m, x, z], which
        // the second pass reads by position.
        List<List<float>> pylonRecords = new List<List<float>>();
        int wasProcessed = 0;

        foreach (GameObject Ficksobj in listFicksPylon)
        {

            namePylon.GetComponent<TextMeshProUGUI>().text = Ficksobj.name;
            try
            {
                List<float> stf = new List<float>();

                // Получаем массив строк, разделяя их по символу ';'
                string[] parts = Ficksobj.transform.GetChild(1).name.Split(';');
                // Преобразуем массив в список строк
                List<string> nameVariables = parts.ToList();

                // The second child's name holds the parameters as ';'-separated fields, and fields
                // 3 to 13 are copied into the inputs. A name with fewer than 14 fields throws
                // here, and the catch below handles it.
                ZcoordPilon.text = nameVariables[3];
                widthPilon.text = nameVariables[4];
                lengthPilon.text = nameVariables[5];
                hightPilon.text = nameVariables[6];
                thiknesPilon.text = nameVariables[7];
                angleOfRotation.text = nameVariables[8];
                numRebarX.text = nameVariables[9];
                DiamRebarX.text = nameVariables[10];
                DiamRebarTrans1.text = nameVariables[11];
                StepTransRein1.text = nameVariables[12];
                NormalForceInput.text = nameVariables[13];

                // Width and length are stored in millimetres, so dividing by 1000 gives metres;
                // for example, 400 becomes 0.4.
                float widthWall = float.Parse(widthPilon.text.Trim()) / 1000;
                float lenghtWall = float.Parse(lengthPilon.text.Trim()) / 1000;

                // With BetonOptimOnOff on, the calculation is skipped and the current section is
                // recorded unchanged. Otherwise the length is pinned (min equals max) and the
                // thickness may range from 0.2 to 3 m.
                if (!BetonOptimOnOff.isOn)
                    MassPylonCalcFunc(subPylonIterations, minProcArmValue, maxProcArmValue, 0, 0.75f, lenghtWall, lenghtWall,
                    0.2f, 3f, 1);

                RemoveSelectedPylonSimple();

                // Width and length are parsed again after the calculation, so the record holds
                // whatever values the fields contain once MassPylonCalcFunc and
                // RemoveSelectedPylonSimple have run.
                stf.Add(float.Parse(widthPilon.text.Trim()) / 1000);
                stf.Add(float.Parse(lengthPilon.text.Trim()) / 1000);
                stf.Add(Ficksobj.transform.position.x);
                stf.Add(Ficksobj.transform.position.z);

                pylonRecords.Add(stf);
                wasProcessed = 1;
            }
            catch
            {
                // No record is made for a failed base pylon, so the base pylon and every higher
                // pylon at exactly its X and Z get NoOptimalMat.
                Ficksobj.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;

                foreach (GameObject subPylon in otherPylons)
                {
                    if (subPylon.transform.position.x == Ficksobj.transform.position.x && subPylon.transform.position.z == Ficksobj.transform.position.z)
                    {
                        subPylon.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
                        wasProcessed = 0;
                    }
                }
            }

            // Only the source object of a successful pylon is destroyed; failed ones stay in the
            // scene with the warning material.
            if (wasProcessed == 1)
            {
                Destroy(Ficksobj);
                wasProcessed = 0;
            }


            // The fraction is computed before the counter is incremented, so the slider shows the
            // pylons finished before this one; for example, it shows 0 of 10 after the first
            // pylon.
            ProgressSlider.SetValueWithoutNotify(0, processedCount / (float)totalPylons);

            processedCount += 1;

            // Yielding lets Unity render the updated label and slider before the next pylon is
            // processed.
            yield return new WaitForSeconds(0);

        }

        new BuildingCalculator();

        int secondPassSucceeded = 0;

        foreach (GameObject obj in otherPylons)
        {
            try
            {
                namePylon.GetComponent<TextMeshProUGUI>().text = obj.name;

                // Every record whose X and Z exactly equal this pylon's position is applied in
                // turn. With no match, the pylon is left untouched and is not destroyed.
                foreach (List<float> Stfl in pylonRecords)
                {
                    if (Stfl[2] == obj.transform.position.x && Stfl[3] == obj.transform.position.z)
                    {
                        try
                        {

                            float widthWall = Stfl[0];
                            float lenghtWall = Stfl[1];

                            // Получаем массив строк, разделяя их по символу ';'
                            string[] parts = obj.transform.GetChild(1).name.Split(';');
                            // Преобразуем массив в список строк
                            List<string> nameVariables = parts.ToList();

                            ZcoordPilon.text = nameVariables[3];
                            widthPilon.text = nameVariables[4];
                            lengthPilon.text = nameVariables[5];
                            hightPilon.text = nameVariables[6];
                            thiknesPilon.text = nameVariables[7];
                            angleOfRotation.text = nameVariables[8];
                            numRebarX.text = nameVariables[9];
                            DiamRebarX.text = nameVariables[10];
                            DiamRebarTrans1.text = nameVariables[11];
                            StepTransRein1.text = nameVariables[12];
                            NormalForceInput.text = nameVariables[13];


                            // Minimum reinforcement is raised to 0.05, and both length and
                            // thickness are pinned to the base pylon's values.
                            MassPylonCalcFunc(subPylonIterations, 0.05f, maxProcArmValue, 0, 0.75f, lenghtWall, lenghtWall,
                            widthWall, widthWall, 0);

                            RemoveSelectedPylonSimple();

                            secondPassSucceeded = 1;
                        }
                        catch
                        {
                            obj.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
                            secondPassSucceeded = 0;
                        }
                    }
                }
            }
            catch { }

            // The flag reflects the last matching record, and it is cleared after the destroy so
            // it cannot carry over to the next pylon.
            if (secondPassSucceeded == 1)
            {
                Destroy(obj);
                secondPassSucceeded = 0;
            }

            ProgressSlider.SetValueWithoutNotify(0, processedCount / (float)totalPylons);

            processedCount += 1;


            yield return new WaitForSeconds(0.0000001f);
        }



        SolverFon.SetActive(false);

        yield return new WaitForSeconds(0);
    }

    #endregion


    /// <summary>
    /// Checks each pylon on its own, with its section fixed and reinforcement from 0 up to
    /// MaxProcArm, and logs before and after snapshots to designResults. When filterByGroup is set,
    /// the list is first reduced by FilterPylonsByMaxThickness.
    /// </summary>
    IEnumerator MassPylonCalcCorout_Min(bool filterByGroup)
    {
        float maxProcArmValue;
        if (!float.TryParse(MaxProcArm.text?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out maxProcArmValue))
        {
            maxProcArmValue = 0;
        }

        // As in the other routines, empty or non-numeric text makes int.Parse throw before any
        // pylon is processed.
        int subPylonIterations = int.Parse(NumSubPylonIter.text.Trim());

        List<GameObject> listAllPylon = new List<GameObject>();
        List<float> listAllPylonYpos = new List<float>();

        GameObject[] allGameObjects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        for (int i = 0; i < allGameObjects.Length; i++)
        {
            GameObject obj = allGameObjects[i];

            if (obj.name.Length > 12 && obj.name.Length < 35)
                if (obj.name.Substring(0, 12) == Localization.StringTable.qa())
                {
                    listAllPylon.Add(obj);
                    listAllPylonYpos.Add(obj.transform.position.y);
                }
        }

        if (filterByGroup)
            listAllPylon = FilterPylonsByMaxThickness(listAllPylon);

        int totalPylons = listAllPylon.Count();
        int processedCount = 0;

        int byl = 0;


        foreach (GameObject Ficksobj in listAllPylon)
        {
            // Unity's overloaded bool check skips pylons that have already been destroyed.
            if (!Ficksobj) continue;

            namePylon.GetComponent<TextMeshProUGUI>().text = Ficksobj.name;

            try
            {
                List<float> stf = new List<float>();

                string[] parts = Ficksobj.transform.GetChild(1).name.Split(';');
                List<string> nameVariables = parts.ToList();

                ZcoordPilon.text = nameVariables[3];
                widthPilon.text = nameVariables[4]; // в этой оптимизации толщина не меняется
                lengthPilon.text = nameVariables[5];
                hightPilon.text = nameVariables[6];
                thiknesPilon.text = nameVariables[7];
                angleOfRotation.text = nameVariables[8];
                numRebarX.text = nameVariables[9];
                DiamRebarX.text = nameVariables[10];
                DiamRebarTrans1.text = nameVariables[11];
                StepTransRein1.text = nameVariables[12];
                NormalForceInput.text = nameVariables[13];

                float widthWall = float.Parse(nameVariables[4].Trim()) / 1000f;
                float lenghtWall = float.Parse(nameVariables[5].Trim()) / 1000f;

                // The snapshot is taken after the fields are loaded, so it records the pylon's
                // input state.
                PylonReportBuilder.PylonSnapshot beforeOptimization = CapturePylonSnapshot();

                try
                {
                    // This routine passes SameLevelTolerance in the fourth position, where the
                    // other calls pass 0.
                    MassPylonCalcFunc(subPylonIterations, 0f, maxProcArmValue, SameLevelTolerance, 0.75f, lenghtWall, lenghtWall,
                    widthWall, widthWall, 0);

                    PylonReportBuilder.PylonSnapshot afterOptimization = CapturePylonSnapshot();
                    designResults.AddResult(
                        Ficksobj,
                        beforeOptimization,
                        afterOptimization,
                        true,
                        Localization.StringTable.gyr(),
                        Localization.StringTable.gys(),
                        lastResults,
                        Localization.StringTable.hf());

                    RemoveSelectedPylonSimple();
                    byl = 1;
                }
                catch (Exception ex)
                {
                    // A failed calculation is still reported, with a null after-snapshot. Its note
                    // is defaultLabel when that has text, and the exception message otherwise.
                    designResults.AddResult(
                        Ficksobj,
                        beforeOptimization,
                        null,
                        false,
                        Localization.StringTable.gyr(),
                        Localization.StringTable.gyt(),
                        lastResults,
                        string.IsNullOrWhiteSpace(defaultLabel) ? ex.Message : defaultLabel);

                    Ficksobj.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
                    byl = 0;
                }
            }
            catch
            {
                // This is reached mainly when loading or parsing the parameters fails before any
                // snapshot, so the pylon is painted but no result is logged for it.
                Ficksobj.transform.GetChild(0).gameObject.GetComponent<MeshRenderer>().material = NoOptimalMat;
                byl = 0;
            }

            if (byl == 1)
            {
                Destroy(Ficksobj);
                byl = 0;
            }

            ProgressSlider.SetValueWithoutNotify(0, processedCount / (float)totalPylons);

            processedCount += 1;

            yield return new WaitForSeconds(0);
        }


        SolverFon.SetActive(false);

        yield return new WaitForSeconds(0);
    }


    #region MassCalc

    /// <summary>
    /// Designs pylons group by group. The first slot of a group, and later slots on floors returned
    /// by ParseSectionFloors, are sized fully. The other slots reuse the section of the last fully
    /// sized slot and only adjust reinforcement.
    /// </summary>
    IEnumerator MassPylonCalcCorout_Min_Fundament()
    {
        float minProcArmValue;
        if (!float.TryParse(MinProcArm.text?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out minProcArmValue))
        {
            minProcArmValue = 0;
        }

        float maxProcArmValue;
        if (!float.TryParse(MaxProcArm.text?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out maxProcArmValue))
        {
            maxProcArmValue = 0;
        }

        int subPylonIterations = int.Parse(NumSubPylonIter.text.Trim());

        List<GameObject> listAllPylon = FindPylonObjectList();
        List<GameObject> filteredPylons = FilterPylonsByMaxThickness(listAllPylon);

        if (filteredPylons.Count == 0)
        {
            SolverFon.SetActive(false);
            yield break;
        }

        List<float> levelHeights = GetDistinctLevelHeights(listAllPylon);
        HashSet<int> usedIndices = ParseSectionFloors(levelHeights.Count);
        List<PylonGroup> groups = BuildPylonGroups(filteredPylons, levelHeights);

        int totalPylons = filteredPylons.Count;
        int processedCount = 0;

        foreach (PylonGroup currentGroup in groups)
        {
            // These three values reset for each group. startWidth and startLength carry the
            // section of the latest fully sized slot, and hasPrevious turns true only after such a
            // slot succeeds.
            float startWidth = 0f;
            float startLength = 0f;
            bool hasPrevious = false;

            for (int slotIndex = 0; slotIndex < currentGroup.Items.Count; slotIndex++)
            {
                PylonItem item = currentGroup.Items[slotIndex];
                GameObject pyl = item.PylonObject;

                // Unity's == treats destroyed objects as null, and such slots still count toward
                // progress.
                if (pyl == null)
                {
                    processedCount += 1;
                    continue;
                }

                bool solved = false;

                try
                {
                    namePylon.GetComponent<TextMeshProUGUI>().text = pyl.name;
                    LoadPylonParameters(pyl);

                    // Every slot is sized fully until one in the group succeeds. After that, only
                    // slots whose level index is in usedIndices are sized fully.
                    bool calculateFully = hasPrevious ? usedIndices.Contains(item.Level) : true;

                    if (calculateFully)
                    {
                        float length = ParseInputToMeters(lengthPilon);
                        // A zero or negative length falls back to the previous slot's length, or
                        // to 0.2 m when there is none.
                        if (length <= 0f)
                            length = hasPrevious ? startLength : 0.2f;

                        // A later slot cannot exceed the previous slot's section. For example, a
                        // previous 0.3 x 1.5 m with a current length of 1.8 m pins the length at
                        // 1.5 and gives a thickness of 0.2 to 0.3. With a previous thickness of
                        // 0.16, the minimum drops to 0.16 as well, so min never exceeds max.
                        float fixedLength = hasPrevious ? Mathf.Min(length, startLength) : length;
                        float maxThickness = hasPrevious ? startWidth : 3f;
                        float minThickness = 0.2f;
                        if (maxThickness < minThickness)
                            minThickness = maxThickness;

                        PylonReportBuilder.PylonSnapshot beforeOptimization = CapturePylonSnapshot();
                        try
                        {
                            MassPylonCalcFunc(subPylonIterations, minProcArmValue, maxProcArmValue, 0f, 0.75f, fixedLength, fixedLength,
                            minThickness, maxThickness, 1);

                            PylonReportBuilder.PylonSnapshot afterOptimization = CapturePylonSnapshot();
                            designResults.AddResult(
                                pyl,
                                beforeOptimization,
                                afterOptimization,
                                true,
                                Localization.StringTable.gyu(),
                                Localization.StringTable.gyv(),
                                lastResults,
                                Localization.StringTable.hf());

                            RemoveSelectedPylonSimple();
                        }
                        catch (Exception ex)
                        {
                            designResults.AddResult(
                                pyl,
                                beforeOptimization,
                                null,
                                false,
                                Localization.StringTable.gyu(),
                                Localization.StringTable.gyw(),
                                lastResults,
                                string.IsNullOrWhiteSpace(defaultLabel) ? ex.Message : defaultLabel);
                            // The exception is rethrown after logging, so the outer catch marks
                            // the pylon and the carried section is not updated.
                            throw;
                        }

                        // These values are read from the fields after the calculation, so later
                        // slots are bounded by this slot's designed section.
                        startWidth = ParseInputToMeters(widthPilon);
                        startLength = ParseInputToMeters(lengthPilon);
                        hasPrevious = true;
                        solved = true;
                    }
                    else
                    {
                        PylonReportBuilder.PylonSnapshot beforeOptimization = CapturePylonSnapshot();
                        try
                        {
                            // The section is pinned to the last fully sized slot, and minimum
                            // reinforcement is 0.05, so only reinforcement is chosen.
                            MassPylonCalcFunc(subPylonIterations, 0.05f, maxProcArmValue, 0f, 0.75f, startLength, startLength,
                            startWidth, startWidth, 0);

                            PylonReportBuilder.PylonSnapshot afterOptimization = CapturePylonSnapshot();
                            designResults.AddResult(
                                pyl,
                                beforeOptimization,
                                afterOptimization,
                                true,
                                Localization.StringTable.gyr(),
                                Localization.StringTable.gyx(),
                                lastResults,
                                Localization.StringTable.hf());

                            RemoveSelectedPylonSimple();
                        }
                        catch (Exception ex)
                        {
                            designResults.AddResult(
                                pyl,
                                beforeOptimization,
                                null,
                                false,
                                Localization.StringTable.gyr(),
                                Localization.StringTable.gyt(),
                                lastResults,
                                string.IsNullOrWhiteSpace(defaultLabel) ? ex.Message : defaultLabel);
                            throw;
                        }

                        solved = true;
                    }
                }
                catch
                {
                    // If no slot in this group has succeeded yet, the slots after this one are
                    // passed to MarkGroupRestAsNoSolution; the loop still goes on to them.
                    ShowPylonAsNoSolution(pyl);

                    if (!hasPrevious)
                        MarkGroupRestAsNoSolution(currentGroup, slotIndex + 1);
                }

                if (solved)
                    Destroy(pyl);

                // Here the counter is incremented before the slider update, so the slider includes
                // the slot just finished.
                processedCount += 1;
                ProgressSlider.SetValueWithoutNotify(0, processedCount / (float)totalPylons);

                yield return new WaitForSeconds(0);
            }
        }

        // The slider is set to full at the end, whatever fraction the last slot produced.
        ProgressSlider.SetValueWithoutNotify(0, 1f);

        SolverFon.SetActive(false);

        yield return new WaitForSeconds(0);
    }
    #endregion
}

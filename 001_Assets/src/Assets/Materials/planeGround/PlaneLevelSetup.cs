/*
 * Derives level heights from five integer inputs, shows three absolute differences, keeps a
 * thirteen-entry list of level strings for levelDropdown and sets PlaneGround's y. Changer1 and
 * RecalculateLevelAlt do the same work, while Start builds the list and plane position without
 * updating the labels. The dropdown shows the list only after RefreshDropdown or ReloadListLevel
 * copies it in.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;


public class PlaneLevelSetup : MonoBehaviour
{
    public TMP_InputField minuendInput, subtrahendInput;
    public GameObject differenceLabel1;
    public TMP_InputField baseInput;
    public GameObject differenceLabel2;
    public TMP_InputField topInput;
    public GameObject differenceLabel3;
    public TMP_Dropdown levelDropdown;
    public TMP_InputField planeHeightInput;
    /// <summary>
    /// Level strings shared by the recalculation methods and the dropdown refresh methods; each
    /// recalculation rebuilds the list from scratch.
    /// </summary>
    List<string> vs = new List<string>();
    public GameObject PlaneGround;

    /// <summary>
    /// Example: minuend 3000, subtrahend 0, base 3000, top 6000 and plane height 500 give labels
    /// 3000, 0 and 3000. The list becomes 0, 3000, 3000, 6000, then 9000 up to 33000 in steps of
    /// 3000, and the plane y becomes -0.5. int.Parse throws on non-integer text, and because vs is
    /// cleared first, a failure in the first four parses leaves it empty.
    /// </summary>
    public void Changer1()
    {
        vs.Clear();
        int value1 = int.Parse(minuendInput.text);
        int value2 = int.Parse(subtrahendInput.text);
        int vection_H;
        vection_H = value1 - value2;
        differenceLabel1.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H).ToString();

        int value3 = int.Parse(baseInput.text);
        int vection_H1;
        vection_H1 = value1 - value3;
        differenceLabel2.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H1).ToString();

        int value4 = int.Parse(topInput.text);
        int vection_H2;
        vection_H2 = value4 - value3;
        differenceLabel3.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H2).ToString();

        vs.Add(value2.ToString());
        vs.Add(value1.ToString());
        vs.Add(value3.ToString());
        vs.Add(value4.ToString());

        // Nine more levels continue upward from top in steps of top minus base.
        for (int i = 1; i < 10; i++)
        {
            vs.Add((value4 + vection_H2 * i).ToString());
        }

        int value5;
        value5 = int.Parse(planeHeightInput.text);

        float euro;
        // The difference is taken in integers and only then divided by 1000 as floats, so
        // fractions survive: -500 gives -0.5.
        euro = (float)(value2 - value5) / (float)(1000);
        PlaneGround.transform.position = new Vector3(PlaneGround.transform.position.x, euro, PlaneGround.transform.position.z);

    }

    /// <summary>
    /// Replaces the dropdown options with the current vs; it does the same as ReloadListLevel.
    /// </summary>
    public void RefreshDropdown()
    {
        levelDropdown.ClearOptions();
        levelDropdown.AddOptions(vs);
    }
    public void ReloadListLevel()
    {
        levelDropdown.ClearOptions();
        levelDropdown.AddOptions(vs);
    }

    public void RecalculateLevelAlt()
    {
        vs.Clear();
        int value1 = int.Parse(minuendInput.text);
        int value2 = int.Parse(subtrahendInput.text);
        int vection_H;
        vection_H = value1 - value2;
        differenceLabel1.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H).ToString();

        int value3 = int.Parse(baseInput.text);
        int vection_H1;
        vection_H1 = value1 - value3;
        differenceLabel2.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H1).ToString();

        int value4 = int.Parse(topInput.text);
        int vection_H2;
        vection_H2 = value4 - value3;
        differenceLabel3.GetComponent<TextMeshProUGUI>().text = Math.Abs(vection_H2).ToString();

        vs.Add(value2.ToString());
        vs.Add(value1.ToString());
        vs.Add(value3.ToString());
        vs.Add(value4.ToString());

        for (int i = 1; i < 10; i++)
        {
            vs.Add((value4 + vection_H2 * i).ToString());
        }

        int value5;
        value5 = int.Parse(planeHeightInput.text);

        float euro;
        euro = (float)(value2 - value5) / (float)(1000);
        PlaneGround.transform.position = new Vector3(PlaneGround.transform.position.x, euro, PlaneGround.transform.position.z);
    }

    /// <summary>
    /// Recreates vs and fills it as Changer1 does but leaves the difference labels untouched. All
    /// five inputs must already hold integers at startup, or int.Parse throws.
    /// </summary>
    private void Start()
    {
        vs = new List<string>();

        int value1 = int.Parse(minuendInput.text);
        int value2 = int.Parse(subtrahendInput.text);

        int value3 = int.Parse(baseInput.text);
        int value4 = int.Parse(topInput.text);
        int vection_H2;
        vection_H2 = value4 - value3;


        vs.Add(value2.ToString());
        vs.Add(value1.ToString());
        vs.Add(value3.ToString());
        vs.Add(value4.ToString());

        for (int i = 1; i < 10; i++)
        {
            vs.Add((value4 + vection_H2 * i).ToString());
        }

        int value5;
        value5 = int.Parse(planeHeightInput.text);

        float euro;
        euro = (float)(value2 - value5) / (float)(1000);
        PlaneGround.transform.position = new Vector3(PlaneGround.transform.position.x, euro, PlaneGround.transform.position.z);

    }
}

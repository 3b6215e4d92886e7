/*
 * Lets the user draw a wall segment on the y=0 ground plane with two mouse clicks while the panel
 * is active and the toggle is on. Update calls ProcessWallInput every frame. After the first
 * click, a short-lived preview cube stretches from the stored point to the cursor each frame, and
 * the cursor label shows its length in millimetres. The second click builds a lasting cube, a
 * marker object named after the coordinates and two end labels under OsiRoot, then switches the
 * toggle off and clears the points; Return cancels. The point list is the only state kept between
 * frames, and Start must create it first.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class WallDrawer : MonoBehaviour
{
    public Material lineMat;
    /// <summary>
    /// Clicked wall endpoints, already lifted to the drawing height. It holds zero, one or two
    /// entries and is emptied after the second click or on Return. It stays null until Start runs.
    /// </summary>
    List<Vector3> BoxUserInputPoints = null;
   
    public GameObject OsiPanel;
    public Toggle OsiOnOff;
    public Material WallMat, WallMatTime;
    public TMP_Dropdown ScaleDropdown;
    public TMP_InputField LabelInput;
    public GameObject OsiRoot, UItext;
    
    /// <summary>
    /// GL.Clear sets both depth and colour of the active render target to transparent black;
    /// ClearOverlayFrame and ClearOverlayLate do exactly the same.
    /// </summary>
    public void ClearOverlay()
    {
        GL.Clear(true, true, Color.clear);
    }
    
    public void ClearOverlayFrame()
    {
        GL.Clear(true, true, Color.clear);
    }

    void Start()
    {
        BoxUserInputPoints = new List<Vector3>();
       
        // Sets the cursor label to the idle text that ProcessWallInput restores after a wall is
        // finished or cancelled.
        UItext.GetComponent<TextMeshProUGUI>().text = Localization.StringTable.hf();
    }
    
    public void ClearOverlayLate()
    {
        GL.Clear(true, true, Color.clear);
    }
    public void FlipOsiToggleA()
    {
        // aa keeps the toggle state from before any change, so the later ifs test the old state
        // and the toggle flips exactly once. FlipOsiToggleB and OnEditWall repeat this logic, and
        // setting isOn fires the toggle's onValueChanged.
        var aa = 0;
        if (OsiOnOff.isOn == true)
        {
            aa = 1;
        }
        if (OsiOnOff.isOn == false)
        {
            aa = 2;
        }
        if (aa == 1)
        {
            OsiOnOff.isOn = false;
        }
        if (aa == 2)
        {
            OsiOnOff.isOn = true;
        }

    }
    public void ProcessWallInput()
    {
        // Nothing happens unless the panel is active and the toggle is on. A finished wall
        // switches the toggle off, which stops drawing until it is turned on again.
        if (OsiPanel.activeInHierarchy)
        {
            if (OsiOnOff.isOn == true)
            {


                Plane objPlane = new Plane(Vector3.up, 0/* Y position, so X/Z is the ground plane*/);
                Ray mRay = Camera.main.ScreenPointToRay(Input.mousePosition);

                float rayDistance;

                // The dropdown text is read as millimetres and turned into metres, so "2400" gives
                // 2.4. Text that float.Parse cannot read throws and ends this frame's processing,
                // and parsing uses the current culture.
                var height_Y = float.Parse(ScaleDropdown.options[ScaleDropdown.value].text.Trim()) / 1000; // for mm
                var height = height_Y; //height in mete

                // The cube is 0.01 m thick (local z) and 0.01 m tall (local y); only its length
                // follows the points.
                var width = 0.01f;
                var heightUp = 0.01f;



                // The click is stored before the Count checks below, so the frame that adds the
                // second point also builds the finished wall.
                if (Input.GetMouseButtonDown(0))
                {



                    if (objPlane.Raycast(mRay, out rayDistance))
                    {

                        // mRay is now your touch/click ray
                        Vector3 mousePointVector = mRay.GetPoint(rayDistance);
                        var yy = new Vector3(mousePointVector.x, height, mousePointVector.z);
                        BoxUserInputPoints.Add(yy);
                    }
                }



                // The plane lies at y=0, so the hit point's y is about 0 and pointTwo ends up at y
                // = height, level with the stored point.
                if (objPlane.Raycast(mRay, out rayDistance))
                {
                    // mRay is now your touch/click ray
                    Vector3 mousePointVector2 = mRay.GetPoint(rayDistance);


                    if (BoxUserInputPoints.Count == 1)
                    {

                        var pointOne = BoxUserInputPoints[0];
                        var pointTwo = new Vector3(mRay.GetPoint(rayDistance).x, mRay.GetPoint(rayDistance).y + height, mRay.GetPoint(rayDistance).z);


                        float distance = Vector3.Distance(pointOne, pointTwo);

                        Vector3 centerPoint = Vector3.Lerp(pointOne, pointTwo, 0.5f); // For center

                        // The length is shown in whole millimetres and truncated, so 1.2347 m
                        // shows as 1234. The label follows the mouse in screen coordinates.
                        UItext.GetComponent<TextMeshProUGUI>().text = ((int)(distance * 1000)).ToString();
                        UItext.transform.position = Input.mousePosition;

                        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);

                        cube.name = Localization.StringTable.ggz();
                        // The cube is centred between the endpoints and raised by half its height
                        // so its bottom sits at height; height 2.4 gives a centre y of 2.405.
                        cube.transform.position = new Vector3(centerPoint.x, height + heightUp / 2, centerPoint.z);
                        cube.transform.localScale = new Vector3(distance, heightUp, width);

                        cube.GetComponent<Renderer>().material = WallMatTime;
                        cube.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        cube.layer = 9;




                        Vector3 pointToPointVector = pointTwo - pointOne;

                        // FromToRotation turns the cube's local left axis, which carries its
                        // length, onto the segment direction. For a segment along +z this is a 90°
                        // turn about y.
                        Vector3 rot = Quaternion.FromToRotation(Vector3.left, pointToPointVector).eulerAngles;

                        cube.transform.rotation = Quaternion.Euler(new Vector3(rot.x, rot.y, rot.z));
                        // A new preview cube is made every frame while one point is stored and is
                        // destroyed after 0.03 s, so the preview tracks the cursor.
                        Destroy(cube, 0.03f);

                    }
                    if (BoxUserInputPoints.Count == 2)
                    {
                        UItext.GetComponent<TextMeshProUGUI>().text= Localization.StringTable.hf();


                        
                        // pointTwo comes from the current ray, not the stored second entry. Both
                        // come from the same mouse position in this frame, so they match.
                        var pointOne = BoxUserInputPoints[0];
                        var pointTwo = new Vector3(mRay.GetPoint(rayDistance).x, mRay.GetPoint(rayDistance).y + height, mRay.GetPoint(rayDistance).z);

                        float distance = Vector3.Distance(pointOne, pointTwo);

                        Vector3 centerPoint = Vector3.Lerp(pointOne, pointTwo, 0.5f); // For center

                        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        cube.name = Localization.StringTable.ggz();
                        cube.transform.position = new Vector3(centerPoint.x, height + heightUp / 2, centerPoint.z);
                        cube.transform.localScale = new Vector3(distance - 1, heightUp, width);
                        cube.GetComponent<Renderer>().material = WallMat;
                        cube.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        cube.layer = 9; 
            



                        Vector3 pointToPointVector = pointTwo - pointOne;

                        
                        Vector3 rot = Quaternion.FromToRotation(Vector3.left, pointToPointVector).eulerAngles;

                        cube.transform.rotation = Quaternion.Euler(new Vector3(rot.x, rot.y, rot.z));




                        // An empty marker under OsiRoot whose name joins the x, y, z of the first
                        // point and of pointTwo with the qp() separator, recording the wall's
                        // endpoints in the hierarchy.
                        GameObject WallOsiSet = new GameObject();
                        WallOsiSet.transform.parent = OsiRoot.transform;

                        WallOsiSet.name = BoxUserInputPoints[0].x.ToString() + Localization.StringTable.qp() + BoxUserInputPoints[0].y.ToString() + Localization.StringTable.qp() + BoxUserInputPoints[0].z.ToString() + Localization.StringTable.qp()
                            + pointTwo.x.ToString() + Localization.StringTable.qp() + pointTwo.y.ToString() + Localization.StringTable.qp() + pointTwo.z.ToString();
                        cube.transform.parent = OsiRoot.transform;
                        var myvalue = LabelInput.text.Trim();
                        // Lerp with t=1 gives pointTwo and t=0 gives pointOne, so the two labels
                        // showing the LabelInput text sit at opposite ends of the wall.
                        // CreateLabel shifts each one 0.36 m toward -z.
                        Vector3 LP = Vector3.Lerp(pointOne, pointTwo, 1f);


                        CreateLabel(Localization.StringTable.gha(), myvalue, LP, 0.06f, new Color(0 , 0, 0), -0.36f, 0).transform.parent = OsiRoot.transform;
                        Vector3 LP2 = Vector3.Lerp(pointOne, pointTwo, 0f);
                        CreateLabel(Localization.StringTable.gha(), myvalue, LP2, 0.06f, new Color(0 , 0, 0), -0.36f, 0).transform.parent = OsiRoot.transform;




                        
                        // Switching the toggle off stops input processing, and clearing the list
                        // makes the next wall start from zero points. Unity is then asked to
                        // release assets that nothing references.
                        OsiOnOff.isOn = false;
                        BoxUserInputPoints.Clear();
                        Resources.UnloadUnusedAssets();
                    }
                }

                // GetKey is true on every frame Return is held, so the cancel repeats while the
                // key is down. It drops a half-drawn wall and restores the idle label.
                if (Input.GetKey(KeyCode.Return))
                {
                    UItext.GetComponent<TextMeshProUGUI>().text = Localization.StringTable.hf();
                    OsiOnOff.isOn = false;
                    BoxUserInputPoints.Clear();
                    Resources.UnloadUnusedAssets();
                }
            }
        }
    }
    private void Update()
    {
        ProcessWallInput();
    }
    public void FlipOsiToggleB()
    {
        var aa = 0;
        if (OsiOnOff.isOn == true)
        {
            aa = 1;
        }
        if (OsiOnOff.isOn == false)
        {
            aa = 2;
        }
        if (aa == 1)
        {
            OsiOnOff.isOn = false;
        }
        if (aa == 2)
        {
            OsiOnOff.isOn = true;
        }

    }
    
    /// <summary>
    /// The Editor calls this when it draws gizmos, so the line is an Editor view aid.
    /// </summary>
    void OnDrawGizmos()
    {
        DrawAxisLines();

    }

    public void DrawAxisLines()
    {
        // Immediate-mode GL draws one fixed segment from the origin to (10, 0, 4) in the
        // material's colour. It does not depend on any drawn wall.
        GL.Begin(GL.LINES);
        lineMat.SetPass(0);

        GL.Color(lineMat.color);

        Vector3 p1 = new Vector3(0f, 0f, 0f);
        Vector3 p2 = new Vector3(10f, 0f, 4f);

        GL.Vertex3(p1.x, p1.y, p1.z);
        GL.Vertex3(p2.x, p2.y, p2.z);

        GL.End();
    }

    public void OnEditWall()
    {
        var aa = 0;
        if (OsiOnOff.isOn == true)
        {
            aa = 1;
        }
        if (OsiOnOff.isOn == false)
        {
            aa = 2;
        }
        if (aa == 1)
        {
            OsiOnOff.isOn = false;
        }
        if (aa == 2)
        {
            OsiOnOff.isOn = true;
        }

    }

    public GameObject CreateLabel(string name, string text, Vector3 pos, float size, Color col, float amt, float r)
    {
        // Builds a world-space TextMesh. fontSize 100 scaled down by size (0.06 for wall labels)
        // keeps the glyphs sharp at a small world size. The 90° x rotation lays the text flat,
        // readable from above, r turns it about the vertical axis, and amt shifts it along z.
        GameObject _object = new GameObject(name);
        _object.transform.localScale = new Vector3(size, size, size);
        _object.transform.eulerAngles = new Vector3(90,r,90-90);
        _object.transform.position = new Vector3(pos.x, pos.y, pos.z + amt);
        _object.AddComponent<TextMesh>();
        _object.GetComponent<TextMesh>().fontSize = 100;
        _object.GetComponent<TextMesh>().anchor = TextAnchor.LowerCenter;
        _object.GetComponent<TextMesh>().color = col;
        _object.GetComponent<TextMesh>().text = text.ToString();
        _object.GetComponent<TextMesh>().fontStyle = FontStyle.Bold;
        return _object;
    }

}

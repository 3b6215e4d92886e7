/*
 * Moves 2D layout geometry between DXF files and the Unity scene using netDxf. ImportDxfToScene
 * loads a DXF from the persistent data folder. It scales lines, circles and texts down by 1000,
 * shifts them all by one offset, and builds LineRenderer and TextMesh objects through the Create
 * helpers. Three export methods go the other way: they find active scene objects by exact name or
 * name prefix, turn their transforms, meshes and line positions into Face3d, Polyline, Circle and
 * Text entities, and save the document on a path built from Application.persistentDataPath. Every
 * conversion maps scene x to DXF X and scene z to DXF Y, so the scene's ground plane becomes the
 * DXF XY plane. Names tie import and export together: the import helpers create NewObject and
 * NewText_ objects that SaveSceneGeometryDxf later searches for, and GetColorLayer expects box
 * children named by integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDataReader;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// As a MonoBehaviour its public methods work on the live scene: the import and the Create helpers
/// add GameObjects, the exports search active ones, and GetColorLayer is a plain mapping shared by
/// two exports.
/// </summary>
public class DxfLayoutExporter : MonoBehaviour
{
    /// <summary>
    /// Its Text component's string is the base file name SaveSceneGeometryDxf writes to, e.g.
    /// "plan" gives DXF/plan.dxf under the persistent data path.
    /// </summary>
    public GameObject SaveText;
    /// <summary>
    /// Holds the project name ImportDxfToScene loads from the ProjectsDXF folder; the name is used
    /// as typed, with .dxf appended.
    /// </summary>
    public UnityEngine.UI.Text DXFnameFile;
    /// <summary>
    /// Each toggle gates one entity group in SaveSceneGeometryDxf: Countur the NewObject polylines,
    /// Triangle the NewMesh_ faces, PilonsPoints the NewCircle_ circles and Text the NewText_
    /// labels.
    /// </summary>
    public Toggle Countur;
    public Toggle Triangle;
    public Toggle PilonsPoints;
    public Toggle Text;
    /// <summary>
    /// Base file name for ExportFaceGroupsWithTextDxf.
    /// </summary>
    public UnityEngine.UI.Text Export;
    /// <summary>
    /// Base file name for ExportAiGeometryDxf, before its suffix argument is appended.
    /// </summary>
    public UnityEngine.UI.Text AIexport;

    /// <summary>
    /// Runs in two passes over doc.Lines. The first collects every endpoint in scene units (DXF
    /// value / 1000) to find the minimum X and Y. The second creates the segments shifted by the
    /// resulting offset. Circles and texts reuse that offset, so their own extents never move the
    /// origin.
    /// </summary>
    public void ImportDxfToScene()
    {
        string selectedProject = DXFnameFile.GetComponent<UnityEngine.UI.Text>().text;
        DxfDocument doc = DxfDocument.Load(Application.persistentDataPath + "/ProjectsDXF/" + selectedProject + ".dxf");
        List<float> _worldPointX = new List<float>();
        List<float> _worldPointY = new List<float>();
        foreach (Line line in doc.Lines)
        {
            Vector3 start = new Vector3(((float)line.StartPoint.X/1000), 1, ((float)line.StartPoint.Y/1000));
            Vector3 end = new Vector3(((float)line.EndPoint.X/1000), 1, ((float)line.EndPoint.Y/1000));
            // Each line contributes both endpoints to the X and Y lists, divided by 1000 exactly
            // as in the second pass, so the minimum matches the drawn coordinates.
            _worldPointX.Add((float)line.StartPoint.X/1000);
            _worldPointX.Add((float)line.EndPoint.X/1000);
            _worldPointY.Add((float)line.StartPoint.Y/1000);
            _worldPointY.Add((float)line.EndPoint.Y/1000);
        }
        // DefaultIfEmpty makes Min return 0 for a file with no lines, giving moveX = 173 and moveY
        // = 263. Otherwise the smallest X lands at 173 and the smallest Y at 263: a minimum DXF X
        // of 5000 becomes 5, moveX = 168, and that endpoint is placed at x = 173.
        float moveX = 173 - _worldPointX.DefaultIfEmpty().Min();
        float moveY = 263 - _worldPointY.DefaultIfEmpty().Min();
        foreach (Line line in doc.Lines)
        {
            // DXF Y goes to scene z and every point sits at height y = 1.
            Vector3 start = new Vector3(((float)line.StartPoint.X/1000)+moveX, 1, ((float)line.StartPoint.Y/1000)+moveY);
            Vector3 end = new Vector3(((float)line.EndPoint.X/1000)+moveX, 1, ((float)line.EndPoint.Y/1000)+moveY);
            // start is passed both as the object's position and as the first point; see
            // CreateLineSegment for why that position does not shift the drawn segment.
            CreateLineSegment(start,start, end);
        }
        foreach (netDxf.Entities.Circle circle in doc.Circles)
        {
            // The radius is scaled by 1000 like the coordinates but not shifted, so a radius of
            // 500 gives 0.5.
            var radiusCircle = (float)circle.Radius/1000;
            Vector3 startCircle = new Vector3(((float)circle.Center.X/1000)+moveX, 1, ((float)circle.Center.Y/1000)+moveY);
            CreateCircleOutline(startCircle, radiusCircle);
        }
        
        foreach (netDxf.Entities.Text textntt in doc.Texts)
        {
            // Height is passed on untouched, not divided by 1000, and ends up as an integer font
            // size; rotation is the DXF angle in degrees.
            float height = (float)textntt.Height;
            float rotation = (float)textntt.Rotation;
            Vector3 startText = new Vector3(((float)textntt.Position.X/1000)+moveX, 1, ((float)textntt.Position.Y/1000)+moveY);
            // CreateTextLabel receives the raw DXF height and rotation; only the position is
            // scaled and shifted.
            CreateTextLabel(startText, textntt.Value, height, rotation);
        }
    }

 //Export
    public void SaveSceneGeometryDxf()
 {
        // Writes up to four entity groups, each chosen by its toggle, into one new document; with
        // every toggle off an empty document is still saved. Each group does its own full search
        // of active objects, sorted by instance ID.
        string exTextName = SaveText.GetComponent<UnityEngine.UI.Text>().text;
        
        // Creates the DXF folder on first use so that Save has a directory to write into.
        if (!Directory.Exists(Application.persistentDataPath + "/DXF/"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/DXF/");
        }

        string filePath = Application.persistentDataPath+"/DXF/" + exTextName +".dxf";
        //Create a new document
        DxfDocument doc = new DxfDocument();
        //Export triangle
        int commonLayerCounter = 0;
        if (Triangle.isOn)
        {
            // FindObjectsInactive.Exclude skips inactive objects, so hidden geometry is not
            // exported; InstanceID ordering fixes which mesh receives which layer number.
            foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // Length > 7 guards Substring(0, 8), which throws on shorter names; together they
                // match names starting with NewMesh_, so NewMesh_3 passes and NewMesh does not.
                if (findObject.name.Length>7 && findObject.name.Substring(0, 8) == "NewMesh_")
                {
                    UnityEngine.Mesh mesh  = findObject.GetComponent<MeshFilter>().mesh;
                    Vector3[] vertices = mesh.vertices;
                    int[] triangles = mesh.triangles;
                
                    // Only the first three vertices are exported, giving one Face3d per object
                    // whatever its triangle count. The positions stay in the mesh's local space
                    // because no transform is applied, and a mesh with fewer than three vertices
                    // throws here.
                    Face3d face1 = new Face3d(new netDxf.Vector3(vertices[0].x,vertices[0].z,vertices[0].y),new netDxf.Vector3(vertices[1].x,vertices[1].z,vertices[1].y),new netDxf.Vector3(vertices[2].x,vertices[2].z,vertices[2].y));
                    // commonLayerCounter gives each mesh its own layer, Objects0, Objects1 and so
                    // on, so each can carry the colour read from its own renderer.
                    face1.Layer = new netDxf.Tables.Layer("Objects"+commonLayerCounter.ToString());

                    // Reading Renderer.material gives this object its own material instance in
                    // Unity; its r, g and b feed the layer colour.
                    var color = findObject.GetComponent<Renderer>().material.color;
                    face1.Layer.Color = new netDxf.AciColor(color.r, color.g, color.b);
                    
                    doc.AddEntity(face1);
                    commonLayerCounter++;
                }
            
            }
        }
        //Export Countur
        if (Countur.isOn)
        {
            foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // Length > 8 guards Substring(0, 9); objects named NewObject, as created by
                // CreateLineSegment and CreateCircleOutline, match, as does any name beginning
                // with it.
                if (findObject.name.Length>8 && findObject.name.Substring(0, 9) == "NewObject")
                {
                    // A matching object without a LineRenderer throws on positionCount below.
                    LineRenderer lineRenderer  = findObject.GetComponent<LineRenderer>();
                    
                    List<netDxf.Vector3> contourPoints = new List<netDxf.Vector3>();
                    for (int i = 0; i < lineRenderer.positionCount; i++)
                    {
                        // Imported segments keep the LineRenderer default of world space and are
                        // read as they are. Circle outlines set useWorldSpace false, so their
                        // local points are moved to world space by the object's transform. For
                        // example, an unrotated, unscaled circle at (10, 1, 20) with radius 0.5
                        // has point 0 at local (0, 0, 0.5), which is exported as (10, 20.5, 1).
                        Vector3 p = lineRenderer.useWorldSpace ? lineRenderer.GetPosition(i) : findObject.transform.TransformPoint(lineRenderer.GetPosition(i));
                        contourPoints.Add(new netDxf.Vector3(p.x, p.z, p.y));
                    }

                    // One Polyline per object keeps the points in LineRenderer order; a circle
                    // outline's last point repeats its first, which closes it in the drawing.
                    Polyline newLine = new Polyline(contourPoints);
                    newLine.Layer = new netDxf.Tables.Layer("Countur");
                    newLine.Layer.Color = netDxf.AciColor.DarkGray;
                    doc.AddEntity(newLine);
                }
            
            }
        }
        //Export points 
        if (PilonsPoints.isOn)
        {
            foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // Length > 9 guards Substring(0, 10) for the NewCircle_ prefix.
                if (findObject.name.Length>9 && findObject.name.Substring(0, 10) == "NewCircle_")
                {
                    // Only the transform position is used: scene x and z become DXF X and Y,
                    // height is flattened to 0, and the radius is fixed at 0.2 whatever the
                    // object's size.
                    netDxf.Vector3 center = new netDxf.Vector3(findObject.transform.position.x, findObject.transform.position.z, 0);
                    double radius = 0.2;

                    
                    Circle circle1 = new Circle(center, radius);
                    circle1.Layer = new netDxf.Tables.Layer("Object - PilonsPoint");
                    circle1.Layer.Color = netDxf.AciColor.Blue;
                   
                    doc.AddEntity(circle1);
                }
            
            }
        }
        //Export text
        if (Text.isOn)
        {
            foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                // Matches NewText_ objects, including the labels CreateTextLabel makes on import;
                // each match must carry a TextMesh.
                if (findObject.name.Length>7 && findObject.name.Substring(0, 8) == "NewText_")
                {
                    var textMessage  = findObject.GetComponent<TextMesh>().text;
                    netDxf.Vector2 center = new netDxf.Vector2(findObject.transform.position.x, findObject.transform.position.z);
                    // This is 0.15f widened to double and used as the text height; the TextMesh's
                    // font size, scale and rotation are not carried over, so every label is
                    // written horizontal at this height.
                    double radius = 0.15000000596046448;
                    
                    
                    netDxf.Entities.Text textnew = new netDxf.Entities.Text(textMessage, center, radius);
                    textnew.Layer = new netDxf.Tables.Layer("Object - Text");
                    textnew.Layer.Color = netDxf.AciColor.DarkGray;
                    doc.AddEntity(textnew);
                }
            
            }
        }
        doc.Save(filePath);
        bool isBinary;
        // CheckDxfFileVersion reads the version back from the saved file; below AutoCad2000 the
        // method returns, otherwise the file is loaded once more.
        if (DxfDocument.CheckDxfFileVersion(filePath, out isBinary) < DxfVersion.AutoCad2000)
        {
            return;
        }
        DxfDocument.Load(filePath);
    }
    //Draw Line
  public void CreateLineSegment(Vector3 parentpoint,Vector3 start, Vector3 end) {
        // Creates one two-point segment named NewObject, the name the contour export searches for.
        // SetPosition on indices 0 and 1 relies on a new LineRenderer starting with two positions
        // in world space, so the transform position set to parentpoint does not move the drawn
        // line.
        var myLine = new GameObject();
        myLine.name = "NewObject";
        myLine.transform.position = parentpoint;
        myLine.AddComponent<LineRenderer>();
        LineRenderer lr = myLine.GetComponent<LineRenderer>();
        lr.startWidth = 0.03f;
        lr.endWidth = 0.03f;
        // Shader.Find looks the shader up by name at run time, so a shader named
        // DefaultMaterialObjects has to be included in the build.
        lr.material = new Material(Shader.Find("DefaultMaterialObjects"));
        lr.material.color = new Color(0f,0f,0f);
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);
    }

    //draw big cirlce
    public void CreateCircleOutline(Vector3 centersCircle,float radius)
    {
        // One point per degree: 361 positions from 0 to 360 degrees, so the last equals the first
        // and the outline closes.
        int segments = 360;
        var myLine = new GameObject();
        myLine.name = "NewObject";
        myLine.transform.position = centersCircle;
        myLine.AddComponent<LineRenderer>();
        LineRenderer line = myLine.GetComponent<LineRenderer>();
        
        line.material = new Material(Shader.Find("Sprites/Default"));
        line.material.color = new Color(0f,0f,0f);

        // Local space lets the points be offsets from the transform, which holds the centre; the
        // contour export converts them back with TransformPoint.
        line.useWorldSpace = false;
        
        line.startWidth = 0.03f;
        line.endWidth = 0.03f;

        line.positionCount = segments + 1;
 
        Vector3[] points = new Vector3[(segments + 1)];
 
        for (int i = 0; i < segments + 1; i++)
        {
            float rad = Mathf.Deg2Rad * (i);
            // Sin goes to x and Cos to z, so degree 0 lies at (0, 0, radius) and degree 90 at
            // (radius, 0, about 0); with radius 0.5 these are (0, 0, 0.5) and (0.5, 0, 0).
            points[i] = new Vector3(Mathf.Sin(rad) * radius,0, Mathf.Cos(rad) * radius);
        }
        line.SetPositions(points);
    }
    
    /// <summary>
    /// Maps an object name that parses as an integer to a named layer and colour. Only 6, 8, 10,
    /// 12, 14, 16, 18, 20, 22, 25, 28, 32, 36 and 40 have their own entries, and every value above
    /// 40 shares one layer. Any other value up to 40, such as 7 or 0, falls through to a layer
    /// called Uid with no colour set. Each call returns a new Layer instance.
    /// </summary>
    public Layer GetColorLayer(string layerx)
    {
        // int.Parse throws FormatException on a name such as "Cube", so every box child exported
        // through this method must be named by a number; "06" parses to 6.
        int Layer = int.Parse( layerx );
        var colorLayer= new netDxf.AciColor();
        var Uidlayer = new netDxf.Tables.Layer("Uid");
        // The checks are separate ifs rather than else-ifs, but the matched values do not overlap,
        // so at most one assignment runs.
        if (Layer==6)
        {
            Uidlayer = new netDxf.Tables.Layer("3 Work procedures to install");
            Uidlayer.Color = new AciColor( 255, 255, 255);
        }
        if (Layer==8)
        {
            Uidlayer = new netDxf.Tables.Layer("5 Work procedure to dismantle");
            Uidlayer.Color = new AciColor( 127, 127, 127);
        }
        if (Layer==10)
        {
            Uidlayer = new netDxf.Tables.Layer("29 Assembling and disassembling of the formwork to the USP");
            Uidlayer.Color = new AciColor( 136, 0, 21);
        }
        if (Layer==12)
        {
            Uidlayer = new netDxf.Tables.Layer("24 Installation set palletized material");
            Uidlayer.Color = new AciColor( 237, 28, 36);
        }
        if (Layer==14)
        {
            Uidlayer = new netDxf.Tables.Layer("24-2 Installation set 2 palletized material");
            Uidlayer.Color = new AciColor( 255, 127, 39);
        }
        if (Layer==16)
        {
            Uidlayer = new netDxf.Tables.Layer("86 Installation with a straightedge");
            Uidlayer.Color = new AciColor( 255, 242, 0);
        }
        if (Layer==18)
        {
            Uidlayer = new netDxf.Tables.Layer("4 Work procedure to immerse");
           Uidlayer.Color = new AciColor( 34, 177, 76);
        }
        if (Layer==20)
        {
            Uidlayer = new netDxf.Tables.Layer("17 Warm house construction");
            Uidlayer.Color = new AciColor( 0, 162, 232);
        }
        if (Layer==22)
        {
            Uidlayer = new netDxf.Tables.Layer("1-6 Work Sequence Notation");
            Uidlayer.Color = new AciColor( 63, 72, 204);
        }
        if (Layer==25)
        {
            Uidlayer = new netDxf.Tables.Layer("1-7 Work Operation Notation");
            Uidlayer.Color = new AciColor( 112, 146, 190);
        }
        if (Layer==28)
        {
            Uidlayer = new netDxf.Tables.Layer("17-5 ramp stairways");
           Uidlayer.Color = new AciColor( 163, 73, 164);
        }
        if (Layer==32)
        {
            Uidlayer = new netDxf.Tables.Layer("10 Layers (recommended)");
            Uidlayer.Color = new AciColor( 185, 122, 87);
        }
        if (Layer==36)
        {
            Uidlayer = new netDxf.Tables.Layer("20 apartment decoration");
            Uidlayer.Color = new AciColor( 200, 191, 231);
        }
        if (Layer==40)
        {
            Uidlayer = new netDxf.Tables.Layer("21 - the decor of the apartment registration");
            Uidlayer.Color = new AciColor( 255, 174, 201);
        }

        // Catch-all for every value above 40, e.g. 41 or 100.
        if (Layer>40)
            {
                Uidlayer = new netDxf.Tables.Layer("2-2 the complexity and volume of work performed (z3)");
                Uidlayer.Color = new AciColor( 153, 217, 234);
            }
        return Uidlayer;
    }

    public void CreateTextLabel(Vector3 parentpoint,string text,float size,float rotate)
    {
        // Builds a TextMesh label named NewText_, the prefix the text export searches for. A fixed
        // scale of 0.015 on every axis sets the shown size together with fontSize. fontSize is the
        // DXF height truncated to int, so a height of 2.5 becomes 2 and anything below 1 becomes
        // 0.
        var myLine = new GameObject();
        myLine.name = "NewText_";
        myLine.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f)/100;
        // X = 90 lays the text flat on the ground plane. A positive Unity y rotation turns
        // clockwise when seen from above, so negating the DXF angle keeps it counter-clockwise as
        // in the drawing.
        myLine.transform.eulerAngles = new Vector3(90, -rotate, 0);
        myLine.transform.position = parentpoint;
        myLine.AddComponent<TextMesh>();
        myLine.GetComponent<TextMesh>().fontSize = (int)size;
        // MiddleLeft anchors the label at its left edge, vertically centred on the point.
        myLine.GetComponent<TextMesh>().anchor = TextAnchor.MiddleLeft;
        myLine.GetComponent<TextMesh>().color = new Color(0f,0f,0f,1);
        myLine.GetComponent<TextMesh>().text = text;
    }
  /// <summary>
  /// Exports each box child of every active object named exactly workFloor as six Face3d quads,
  /// plus that object's TextGenerator1 labels as text. The Ground child of generateOutline(3) is
  /// also written as six quads on layer wallsPilons. Both names are compared exactly, and every
  /// active match is processed, so two workFloor objects both contribute.
  /// </summary>
  public void ExportFaceGroupsWithTextDxf()
    {
        string exTextName = Export.text;
        
        if (!Directory.Exists(Application.persistentDataPath + "/DXF/"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/DXF/");
        }
        string filePath = Application.persistentDataPath + "/DXF/" + exTextName + ".dxf";
        DxfDocument doc = new DxfDocument();

        foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (findObject.name==("workFloor"))
            {
                // Iterating a Transform visits its direct children only.
                foreach (Transform stena in findObject.transform)
                {
                    // Every child other than TextGenerator1 is treated as a box. It needs a
                    // MeshFilter and a Renderer, at least eight vertices, and a name that
                    // GetColorLayer can parse.
                    if (stena.name!="TextGenerator1"){
                    GameObject newbox =  ((Component)stena).gameObject;
                

                    Vector3[] verticesbox = newbox.GetComponent<MeshFilter>().mesh.vertices;
                
                    List<netDxf.Vector3> worldVerticesbox = new List<netDxf.Vector3>();
                    for (int i = 0; i < verticesbox.Length; i++)
                    {
                        // TransformPoint applies the child's position, rotation and scale, so the
                        // faces land where the box is drawn; y and z are then swapped for DXF.
                        var worldVertexbox = newbox.transform.TransformPoint(verticesbox[i]);
                        worldVerticesbox.Add(new netDxf.Vector3(worldVertexbox.x, worldVertexbox.z, worldVertexbox.y));
                    }

                    // outerWallbox[k] is world vertex [7, 6, 0, 1, 5, 4, 2, 3][k], and the six
                    // faces below index into outerWallbox. For example, Front uses positions 0, 3,
                    // 2 and 1, that is, vertices 7, 1, 0 and 6. Changing this table or a face's
                    // index order changes which corners each quad joins.
                    List<netDxf.Vector3> outerWallbox = new List<netDxf.Vector3>();
                    outerWallbox.Add(worldVerticesbox[7]);
                    outerWallbox.Add(worldVerticesbox[6]);
                    outerWallbox.Add(worldVerticesbox[0]);
                    outerWallbox.Add(worldVerticesbox[1]);
                    outerWallbox.Add(worldVerticesbox[5]);
                    outerWallbox.Add(worldVerticesbox[4]);
                    outerWallbox.Add(worldVerticesbox[2]);
                    outerWallbox.Add(worldVerticesbox[3]);
                    
                   var colorbox = ((Component) stena).gameObject.GetComponent<Renderer>().material.color;
                 //Front
                   Face3d face1 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z));
                   // Each face calls GetColorLayer again with the same name, so all six quads
                   // share a layer name and colour, held in six separate Layer instances.
                   face1.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face1);
                   //Right
                   Face3d face2 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z));
                   face2.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face2);
                   //Back
                   Face3d face3 = new Face3d(new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z));
                   face3.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face3);
                    
                   //Top
                   Face3d face4 = new Face3d(new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z));
                   face4.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face4);
                    //Left
                   Face3d face5 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z));
                   face5.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face5);
                   //Bot
                   Face3d face6 = new Face3d(new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z));
                   face6.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face6);
                    }

                    // Children named TextGenerator1 skip the box branch above and are written as
                    // text instead.
                    if (((UnityEngine.Object) stena).name==("TextGenerator1"))
                    {
                        // This compares the rotation quaternion's z component exactly, not an
                        // angle. A value of 0 writes horizontal text 0.1 above the label in DXF Y;
                        // 0.5 writes text rotated 90 degrees and 0.1 to its left; any other value
                        // writes nothing. Both cases use height 0.05 and elevation 30.
                        if(stena.rotation.z==0 )
                        {
                   netDxf.Entities.Text text1 = new netDxf.Entities.Text(
                        ((UnityEngine.Component) stena).GetComponent<TextMesh>().text,
                        new netDxf.Vector3(stena.position.x, stena.position.z+0.1, 30),5.0/100.0);
                    // Labels go on a layer named Objects with no colour set.
                    text1.Layer = new Layer("Objects");
                   doc.AddEntity(text1);
                   
                        }
                        if(stena.rotation.z==0.5f)
                        {
                   netDxf.Entities.Text text1 = new netDxf.Entities.Text(
                        ((UnityEngine.Component) stena).GetComponent<TextMesh>().text,
                       new netDxf.Vector3(stena.position.x  -0.1, stena.position.z, 30),
                       5.0/100.0);
                    text1.Layer = new Layer("Objects");
                    // The angle is in degrees, so the text runs along DXF Y.
                    text1.Rotation = 90;
                   
                   doc.AddEntity(text1);
                   
                        }
                    }
                    
                }
            }

            // Checked for every object independently of the workFloor branch; only the child named
            // Ground is exported, with the same vertex table and faces but a fixed wallsPilons
            // layer instead of GetColorLayer.
            if (((UnityEngine.Object) findObject).name=="generateOutline(3)")
            {
                
                foreach (Transform stena in findObject.transform)
                {
                    if(((UnityEngine.Object) stena).name==("Ground"))
                    {
                        GameObject newbox =  ((Component)stena).gameObject;
               
                Vector3[] verticesbox = newbox.GetComponent<MeshFilter>().mesh.vertices;
                
                List<netDxf.Vector3> worldVerticesbox = new List<netDxf.Vector3>();
                for (int i = 0; i < verticesbox.Length; i++)
                {
                    var worldVertexbox = newbox.transform.TransformPoint(verticesbox[i]);
                    worldVerticesbox.Add(new netDxf.Vector3(worldVertexbox.x, worldVertexbox.z, worldVertexbox.y));
                }

                List<netDxf.Vector3> outerWallbox = new List<netDxf.Vector3>();
                outerWallbox.Add(worldVerticesbox[7]);
                outerWallbox.Add(worldVerticesbox[6]);
                outerWallbox.Add(worldVerticesbox[0]);
                outerWallbox.Add(worldVerticesbox[1]);
                outerWallbox.Add(worldVerticesbox[5]);
                outerWallbox.Add(worldVerticesbox[4]);
                outerWallbox.Add(worldVerticesbox[2]);
                outerWallbox.Add(worldVerticesbox[3]);
                    
                   var colorbox = ((Component) stena).gameObject.GetComponent<Renderer>().material.color;
                 //Front
                netDxf.Entities.Face3d face1 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z));
                   face1.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face1);
                   //Right
                   Face3d face2 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z));
                   face2.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face2);
                   //Back
                   Face3d face3 = new Face3d(new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z));
                   face3.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face3);
                    
                   //Top
                   Face3d face4 = new Face3d(new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z));
                   face4.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face4);
                    //Left
                   Face3d face5 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z));
                   face5.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face5);
                   //Bot
                   Face3d face6 = new Face3d(new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z));
                   face6.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face6);
        
                    }
                }
            }
        }
        doc.Save(filePath);
        bool isBinary;
        // Same save-and-check step as SaveSceneGeometryDxf, with the AutoCad2000 threshold.
        if (DxfDocument.CheckDxfFileVersion(filePath, out isBinary) < DxfVersion.AutoCad2000)
        {
            return;
        }
        DxfDocument.Load(filePath);
    }

    /// <summary>
    /// Repeats ExportFaceGroupsWithTextDxf with three differences. The path piece after
    /// persistentDataPath and the 11-character name prefix come from Localization.StringTable calls
    /// instead of literals. suffix is appended to the file name, so AIexport text plan with suffix
    /// _1 gives plan_1.dxf. The version threshold after saving is AutoCad2018. Because parents are
    /// matched by prefix, several parent objects can feed one file.
    /// </summary>
    public void ExportAiGeometryDxf(string suffix)
    {
        string exTextName = AIexport.text;

        if (!Directory.Exists(Application.persistentDataPath + Localization.StringTable.dq()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + Localization.StringTable.dq());
        }
        string filePath = Application.persistentDataPath + Localization.StringTable.dq() + exTextName + suffix + ".dxf";
        DxfDocument doc = new DxfDocument();

        foreach (var findObject in GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // Length > 10 guards Substring(0, 11), which is then compared with the returned prefix
            // string.
            if (findObject.name.Length>10 && findObject.name.Substring(0, 11) == Localization.StringTable.dr())
            {
                foreach (Transform stena in findObject.transform)
                {
                    // Same box export as in ExportFaceGroupsWithTextDxf: eight reordered world
                    // vertices, six quads, and a layer taken from the child's numeric name.
                    if (stena.name!="TextGenerator1"){
                    GameObject newbox =  ((Component)stena).gameObject;

                    Vector3[] verticesbox = newbox.GetComponent<MeshFilter>().mesh.vertices;

                    List<netDxf.Vector3> worldVerticesbox = new List<netDxf.Vector3>();
                    for (int i = 0; i < verticesbox.Length; i++)
                    {
                        var worldVertexbox = newbox.transform.TransformPoint(verticesbox[i]);
                        worldVerticesbox.Add(new netDxf.Vector3(worldVertexbox.x, worldVertexbox.z, worldVertexbox.y));
                    }

                    List<netDxf.Vector3> outerWallbox = new List<netDxf.Vector3>();
                    outerWallbox.Add(worldVerticesbox[7]);
                    outerWallbox.Add(worldVerticesbox[6]);
                    outerWallbox.Add(worldVerticesbox[0]);
                    outerWallbox.Add(worldVerticesbox[1]);
                    outerWallbox.Add(worldVerticesbox[5]);
                    outerWallbox.Add(worldVerticesbox[4]);
                    outerWallbox.Add(worldVerticesbox[2]);
                    outerWallbox.Add(worldVerticesbox[3]);

                   var colorbox = ((Component) stena).gameObject.GetComponent<Renderer>().material.color;
                 //Front
                   Face3d face1 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z));
                   face1.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face1);
                   //Right
                   Face3d face2 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z));
                   face2.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face2);
                   //Back
                   Face3d face3 = new Face3d(new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z));
                   face3.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face3);

                   //Top
                   Face3d face4 = new Face3d(new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z));
                   face4.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face4);
                    //Left
                   Face3d face5 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z));
                   face5.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face5);
                   //Bot
                   Face3d face6 = new Face3d(new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z));
                   face6.Layer = GetColorLayer(((UnityEngine.Object) stena).name);
                   doc.AddEntity(face6);
                    }

                    if (((UnityEngine.Object) stena).name==("TextGenerator1"))
                    {
                        // Same exact quaternion z test as in the other face export: 0 or 0.5 write
                        // a label, any other value writes none.
                        if(stena.rotation.z==0 )
                        {
                   netDxf.Entities.Text text1 = new netDxf.Entities.Text(
                        ((UnityEngine.Component) stena).GetComponent<TextMesh>().text,
                        new netDxf.Vector3(stena.position.x, stena.position.z+0.1, 30),5.0/100.0);
                    text1.Layer = new Layer("Objects");
                   doc.AddEntity(text1);

                        }
                        if(stena.rotation.z==0.5f)
                        {
                   netDxf.Entities.Text text1 = new netDxf.Entities.Text(
                        ((UnityEngine.Component) stena).GetComponent<TextMesh>().text,
                       new netDxf.Vector3(stena.position.x  -0.1, stena.position.z, 30),
                       5.0/100.0);
                    text1.Layer = new Layer("Objects");
                    text1.Rotation = 90;

                   doc.AddEntity(text1);

                        }
                    }

                }
            }

            // The Ground child of generateOutline(3) is exported exactly as in
            // ExportFaceGroupsWithTextDxf.
            if (((UnityEngine.Object) findObject).name=="generateOutline(3)")
            {

                foreach (Transform stena in findObject.transform)
                {
                    if(((UnityEngine.Object) stena).name==("Ground"))
                    {
                        GameObject newbox =  ((Component)stena).gameObject;

                Vector3[] verticesbox = newbox.GetComponent<MeshFilter>().mesh.vertices;

                List<netDxf.Vector3> worldVerticesbox = new List<netDxf.Vector3>();
                for (int i = 0; i < verticesbox.Length; i++)
                {
                    var worldVertexbox = newbox.transform.TransformPoint(verticesbox[i]);
                    worldVerticesbox.Add(new netDxf.Vector3(worldVertexbox.x, worldVertexbox.z, worldVertexbox.y));
                }

                List<netDxf.Vector3> outerWallbox = new List<netDxf.Vector3>();
                outerWallbox.Add(worldVerticesbox[7]);
                outerWallbox.Add(worldVerticesbox[6]);
                outerWallbox.Add(worldVerticesbox[0]);
                outerWallbox.Add(worldVerticesbox[1]);
                outerWallbox.Add(worldVerticesbox[5]);
                outerWallbox.Add(worldVerticesbox[4]);
                outerWallbox.Add(worldVerticesbox[2]);
                outerWallbox.Add(worldVerticesbox[3]);

                   var colorbox = ((Component) stena).gameObject.GetComponent<Renderer>().material.color;
                 //Front
                netDxf.Entities.Face3d face1 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z));
                   face1.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face1);
                   //Right
                   Face3d face2 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z));
                   face2.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face2);
                   //Back
                   Face3d face3 = new Face3d(new netDxf.Vector3(outerWallbox[1].X,outerWallbox[1].Y,outerWallbox[1].Z),new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z));
                   face3.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face3);

                   //Top
                   Face3d face4 = new Face3d(new netDxf.Vector3(outerWallbox[2].X,outerWallbox[2].Y,outerWallbox[2].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z));
                   face4.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face4);
                    //Left
                   Face3d face5 = new Face3d(new netDxf.Vector3(outerWallbox[0].X,outerWallbox[0].Y,outerWallbox[0].Z),new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z),new netDxf.Vector3(outerWallbox[3].X,outerWallbox[3].Y,outerWallbox[3].Z));
                   face5.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face5);
                   //Bot
                   Face3d face6 = new Face3d(new netDxf.Vector3(outerWallbox[4].X,outerWallbox[4].Y,outerWallbox[4].Z),new netDxf.Vector3(outerWallbox[5].X,outerWallbox[5].Y,outerWallbox[5].Z),new netDxf.Vector3(outerWallbox[6].X,outerWallbox[6].Y,outerWallbox[6].Z),new netDxf.Vector3(outerWallbox[7].X,outerWallbox[7].Y,outerWallbox[7].Z));
                   face6.Layer = new netDxf.Tables.Layer("wallsPilons");
                   doc.AddEntity(face6);

                    }
                }
            }
        }
        doc.Save(filePath);
        bool isBinary;
        // Only files that read back as AutoCad2018 or newer are loaded again; older ones end the
        // method here.
        if (DxfDocument.CheckDxfFileVersion(filePath, out isBinary) < DxfVersion.AutoCad2018)
        {
            return;
        }
        DxfDocument.Load(filePath);
    }
}

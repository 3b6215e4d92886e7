/*
 * Builds scene helpers around objects found by name prefix. AreaPilon puts a scaled cube with a
 * child sphere marker on each matching object. RebuildAnchorsNear casts eight horizontal rays from
 * the same objects and drops spheres where they hit. SplitMeshIntoTrianglesThird turns each
 * triangle of other matching meshes into its own collidable object. Each pass scans every active
 * GameObject in the scene, and AreaPilon's objects go on layer 10, which RebuildAnchorsNear's
 * second ray pass masks on, so AreaPilon must run first for those rays to find them.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine.Pool;
using Vector3 = UnityEngine.Vector3;

public class PilonAreaBuilder : MonoBehaviour
{
    public Text index2;
    public Material AnchorMat;
    public Material PilonArea;
    public Material Pilon;
    public Material AreaPilonPoint;
    public Vector3 spawnPoint;
    /// <summary>
    /// Holds only the most recently created object from AreaPilon or RebuildAnchorsNear; earlier
    /// ones stay in the scene without a reference here.
    /// </summary>
    GameObject spawned;
    GameObject pilonMarker;
    public InputField radius;
    public Rigidbody myRigidbody;
    
    /// <summary>
    /// Both are set in OnMouseDown when this object is pressed.
    /// </summary>
    Vector3 dragOffset;
    private float dragDepth;

    public void AreaPilon()
    {
        
        // float.Parse throws FormatException if either field is not a number in invariant format,
        // with a dot as the decimal separator.
        float value = float.Parse(index2.text,CultureInfo.InvariantCulture);
        float value2 = float.Parse(radius.text,CultureInfo.InvariantCulture);
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,FindObjectsSortMode.None))
        {
            // The length check guarantees Substring(0, 11) below has eleven characters to read.
            if (obj.name.Length>10)
            {
                if (obj.name.Substring(0, 11)==Localization.StringTable.fhl())
                {
                    spawned=GameObject.CreatePrimitive(PrimitiveType.Cube);
                    spawned.name=Localization.StringTable.fhm();
                    spawned.transform.position=obj.transform.position;
                    // The footprint is twice the radius divided by the first field on x and z,
                    // with a fixed height of 1.5: radius 5 and index 2 give 5 x 1.5 x 5, and an
                    // index of 0 makes the width infinite.
                    spawned.transform.localScale=new Vector3(value2*2/value,1.5f,value2*2/value);
                    spawned.GetComponent<Renderer>().material =PilonArea;
                    spawned.layer=10; 
                          
                    pilonMarker=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    pilonMarker.name=Localization.StringTable.fhn();
                    pilonMarker.transform.position=obj.transform.position;
                    pilonMarker.transform.localScale=new Vector3(0.5f,4f,0.5f);
                    pilonMarker.GetComponent<Renderer>().material=Pilon;
                    // Setting the color on the Pilon material asset tints every renderer that uses
                    // it a half-transparent blue.
                    Pilon.color=new Color(0f,0f,1f,0.5f);
                    pilonMarker.layer=10;
                    // Assigning the parent keeps the marker's world position, so it stays on the
                    // object and follows the cube afterwards.
                    pilonMarker.transform.parent=spawned.transform;
                    
                    
                    
                }
            }
        }
    }

    public float accelerationSpeed = 2.0f;
    
    Vector3 MouseScreenPoint()
    {
        // Combines the cursor's pixel coordinates with the stored dragDepth as z, then passes the
        // result through the camera's WorldToScreenPoint.
        Vector3 mousePosition = Input.mousePosition;
        mousePosition.z = dragDepth;
        return Camera.main.WorldToScreenPoint(mousePosition);
    }
    
    /// <summary>
    /// Unity calls this each frame while the mouse is held on this object's collider.
    /// Input.mousePosition has a z of 0, so z becomes 40, and ScreenToWorldPoint places the object
    /// under the cursor 40 units in front of the main camera.
    /// </summary>
    void OnMouseDrag()
    {
        Vector3 op=new Vector3(Input.mousePosition.x,Input.mousePosition.y,Input.mousePosition.z+40);
        Vector3 mousePos =Camera.main.ScreenToWorldPoint(op);
        transform.position=mousePos;
    }

    public void RebuildAnchorsNear()
    {
        Debug.Log(Localization.StringTable.fhs());
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,FindObjectsSortMode.None))
        {
            if (obj.name.Length>5)
            {
                if (obj.name.Substring(0, 6)==Localization.StringTable.fht())
                {
                    // The new spheres below get this same name, so deleting by it first keeps
                    // repeated calls from stacking duplicate anchors.
                    DestroyImmediate(obj);
                    
                }
            }
        }
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,FindObjectsSortMode.None))
        {
            if (obj.name.Length>10)
            {
                if (obj.name.Substring(0, 11)==Localization.StringTable.fhl())
                {
                    
                    // Four axis and four diagonal directions in the horizontal plane; with an
                    // infinite range, the longer diagonals do not change what is hit.
                    Vector3 direction1 = new Vector3(0, 0, 1);
                    Vector3 direction2 = new Vector3(1, 0, 1);
                    Vector3 direction3 = new Vector3(1, 0, 0);
                    Vector3 direction4 = new Vector3(1, 0, -1);
                    Vector3 direction5 = new Vector3(0, 0, -1);
                    Vector3 direction6 = new Vector3(-1, 0, -1);
                    Vector3 direction7 = new Vector3(-1, 0, 0);
                    Vector3 direction8 = new Vector3(-1, 0, 1);

                    List<Vector3> directions = new List<Vector3>();
                    directions.Add(direction1);
                    directions.Add(direction2);
                    directions.Add(direction3); 
                    directions.Add(direction4);
                    directions.Add(direction5);
                    directions.Add(direction6);
                    directions.Add(direction7);
                    directions.Add(direction8);
                    
                    RaycastHit hitInfo;
                    LayerMask mask = LayerMask.GetMask(Localization.StringTable.fhu());
                    foreach (var item in directions)
                    {
                        // Only the first hit along each ray is used, so this pass adds at most
                        // eight green spheres per object.
                        if (Physics.Raycast(obj.transform.position, item,out hitInfo,Mathf.Infinity,mask))
                        {
                            
                            spawned=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                            spawned.name=Localization.StringTable.fht();
                            // y is forced to 0, so anchors sit at height 0 whatever the height of
                            // the hit.
                            spawned.transform.position=new Vector3(hitInfo.point.x,0,hitInfo.point.z);
                            spawned.transform.localScale=new Vector3(1,1,1);
                            spawned.GetComponent<Renderer>().material =AnchorMat;
                            AnchorMat.color=new Color(0,1,0,1);
                        }
                    }
                    foreach (var item in directions)
                    {
                        // Layer 10 is the layer AreaPilon gives its cubes and markers, so this
                        // pass marks in red where the rays meet those areas.
                        int caster=1<<10;
                        if (Physics.Raycast(obj.transform.position, item,out hitInfo,Mathf.Infinity,caster))
                        {
                            
                            spawned=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                            spawned.name=Localization.StringTable.fht();
                            spawned.transform.position=new Vector3(hitInfo.point.x,0,hitInfo.point.z);
                            spawned.transform.localScale=new Vector3(1,1,1);
                            spawned.GetComponent<Renderer>().material =AreaPilonPoint;
                            AreaPilonPoint.color=new Color(1,0,0,1);
                        }
                    }
                    
                }
            }
        }
    }
    
     public void LogStatusOne()
     {
         Debug.Log(Localization.StringTable.fhz());
     }
    
    public void LogStatusTwo()
    {
        Debug.Log(Localization.StringTable.fig());
    } 
  
    /// <summary>
    /// The lowercase name is not Unity's Start message, so this runs only when called explicitly.
    /// </summary>
    public void start()
    {
        Debug.Log(Localization.StringTable.fik());
    }
 
    public void LogCompletionMessage()
    {
        Debug.Log(Localization.StringTable.fiu());
    }
 
    /// <summary>
    /// Records the object's screen-space depth and its offset from MouseScreenPoint at the moment
    /// of the press.
    /// </summary>
    void OnMouseDown()
    {
        dragDepth=Camera.main.WorldToScreenPoint(gameObject.transform.position).z;
        dragOffset=gameObject.transform.position-MouseScreenPoint();
    }
    /// <summary>
    /// Copies each triangle of a matched mesh into its own GameObject with a renderer, collider and
    /// filter, grouped under one new parent per source object. Vertices stay in the source mesh's
    /// local space while the new objects sit at the origin, so the source transform is not applied.
    /// For example, 36 indices yield 12 triangle objects.
    /// </summary>
    public void SplitMeshIntoTrianglesThird()
    {
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude,FindObjectsSortMode.None))
        {
            if (obj.name.Length>4)
            {
                
                if (obj.name.Substring(0,5)==Localization.StringTable.fiz())
                {
                    // The matched object needs a MeshFilter, otherwise this line throws; .mesh
                    // gives that filter its own mesh instance.
                    Mesh mesh = obj.GetComponent<MeshFilter>().mesh;
                    Vector3[] vertices = mesh.vertices;
                    int[] triangles = mesh.GetTriangles(0);
                    GameObject oo=new GameObject(Localization.StringTable.fja());
                    // Stepping by three walks the index triples, one triple per triangle.
                    for (int i = 0; i < mesh.triangles.Length; i += 3)
                    {
                        Vector3 vertex0 = mesh.vertices[mesh.triangles[i]];
                        Vector3 vertex1 = mesh.vertices[mesh.triangles[i + 1]];
                        Vector3 vertex2 = mesh.vertices[mesh.triangles[i + 2]];
                        Vector3[] triangleVertices = new Vector3[] { vertex0, vertex1, vertex2 };
                        int[] indices = new int[] { 0, 1, 2 };
                        Mesh triangleMesh = new Mesh();
                        triangleMesh.vertices = triangleVertices;
                        triangleMesh.triangles = indices;
                        triangleMesh.RecalculateNormals();
                        triangleMesh.RecalculateBounds();
                        GameObject mode=new GameObject(Localization.StringTable.g());
                        MeshRenderer meshRenderer = mode.AddComponent<MeshRenderer>();
                        // Loads the materials again for every triangle, and fewer than seven make
                        // filepath[6] throw IndexOutOfRangeException.
                        Material[] filepath = Resources.LoadAll<Material>(Localization.StringTable.xd());
                        meshRenderer.material = filepath[6];
                        MeshCollider meshCollider = mode.AddComponent<MeshCollider>();
                        meshCollider.sharedMesh = triangleMesh;
                        // Reading Renderer.material creates a copy per renderer, so the green
                        // applies only to this triangle.
                        mode.GetComponent<Renderer>().material.color=new Color(0f,1f,0f,1f);
                        MeshFilter je=mode.AddComponent(typeof(MeshFilter))as MeshFilter;
                        je.mesh=triangleMesh;
                        // Every triangle object is put on layer 8.
                        mode.layer=8;
                        
                        mode.transform.SetParent(oo.transform);
                        
                    }
                }
            }
        }
    }
  
    public void LogFinalMessage()
    {
        Debug.Log(Localization.StringTable.fjl());
    }
}

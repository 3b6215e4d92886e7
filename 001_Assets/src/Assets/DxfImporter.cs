/*
 * Imports the line entities of a DXF drawing as one flat, static, vertex-coloured mesh, and
 * removes named scene objects on request. DXFimport gets a path from the Windows open-file dialog,
 * or from the FEMNET_OPEN_FILE setting elsewhere, and reads it with netDxf. It builds one thin
 * cube per line with CreateLineSegment and merges the cubes into a single renderer and collider.
 * Start must run first, because the popups shown for a missing file or a cancelled dialog pick
 * their text by the stored languageIndex. The Clear and Delete methods each remove the first
 * active object found under a fixed name.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using netDxf;
using netDxf.Entities;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Vector3 = UnityEngine.Vector3;


public class DxfImporter : MonoBehaviour
{
    #region Files API

    /// <summary>
    /// Sequential layout passes the fields to the native dialog in declaration order, so
    /// reordering, adding or removing fields changes what the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class OpenFileName
    {
        public int StructSize;
        public IntPtr OwnerHandle = IntPtr.Zero;
        public IntPtr InstanceHandle = IntPtr.Zero;
        public string Filter;
        public string CustomFilter = null;
        public int CustomFilterMaxLength = 0;
        public int FilterIndex = 0;
        public string FileName;
        public int FileNameMaxLength = 0;
        public string FileTitle = null;
        public int FileTitleMaxLength = 0;
        public string InitialDirectory = null;
        public string DialogTitle = null;
        public int Flags = 0;
        public short FileOffset = 0;
        public short FileExtension = 0;
        public string DefaultExtension = null;
        public IntPtr CustomData = IntPtr.Zero;
        public IntPtr HookFunction = IntPtr.Zero;
        public string TemplateName = null;
        public IntPtr Reserved = IntPtr.Zero;
        public int ReservedValue = 0;
        public int FlagsEx = 0;
    }
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the dialog call returned false.
    /// </summary>
    [DllImport("Comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

    // Away from Windows there is no such dialog: the file it would return is the setting FEMNET_OPEN_FILE (none: cancelled).
    private static bool PickFile(OpenFileName ofn)
    {
        ofn.FileName = Environment.GetEnvironmentVariable("FEMNET_OPEN_FILE");
        return !string.IsNullOrEmpty(ofn.FileName);
    }
    #endregion

    public GameObject RootObject;
    public Material lineMat;
    public TMP_Dropdown ScaleDropdown;
    private int languageIndex;

    public GameObject InfoPanel;

    // Start is called before the first frame update
    void Start()
    {
        int[] values = new int[1];
        System.IO.FileStream stream = new System.IO.FileStream(Application.persistentDataPath + Localization.StringTable.he(), System.IO.FileMode.Open);
        values = ReadIntArray(stream);
        stream.Close();
        // Only the first stored value is used. 0 and 1 select the popup language, and any other
        // value makes DXFimport show no popup at all.
        languageIndex = values[0];
    }

    // Reads an int array stored in the .NET binary serialization layout without deserializing arbitrary types.
    private static int[] ReadIntArray(System.IO.Stream stream)
    {
        System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
        // The first 17 bytes are skipped unchecked. The byte after them must be 15, and the byte
        // after the length must be 8, otherwise SerializationException is thrown before anything
        // is allocated.
        reader.ReadBytes(17);
        if (reader.ReadByte() != 15)
            throw new System.Runtime.Serialization.SerializationException();
        reader.ReadInt32();
        // The first Int32 is discarded and the second gives the element count. That many Int32
        // values then follow with no terminator.
        int length = reader.ReadInt32();
        if (reader.ReadByte() != 8)
            throw new System.Runtime.Serialization.SerializationException();
        int[] values = new int[length];
        for (int i = 0; i < length; i++)
        {
            values[i] = reader.ReadInt32();
        }
        return values;
    }

    /// <summary>
    /// Builds a cube that spans from one point to the other. The cube is stretched along its local
    /// X axis to the segment length, then turned so that X points from from to to.
    /// </summary>
    GameObject CreateLineSegment(Vector3 from, Vector3 to)
    {
        // Both cross-section sizes are 0.005 world units, so every line is drawn as a thin square
        // bar whatever its length.
        float depth = 0.005f;
        float thickness = 0.005f;
        float length = Vector3.Distance(from, to);

        Vector3 center = Vector3.Lerp(from, to, 0.5f);

        GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
        segment.name = Localization.StringTable.gbq();
        segment.transform.position = center;
        segment.transform.localScale = new Vector3(length, thickness, depth);

        segment.GetComponent<Renderer>().material = lineMat;
        segment.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        segment.layer = 17;
        Vector3 direction = to - from;
        // A zero-length line gives a zero direction and a zero X scale, so that cube is flat.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.right, direction);
        segment.transform.rotation = rotation;
        return segment;
    }

    /// <summary>
    /// GameObject.Find returns only an active object, and only the first match, so each call
    /// removes at most one object.
    /// </summary>
    public void ClearMarkers()
    {
        GameObject target = GameObject.Find(Localization.StringTable.gbr());
        if (target != null)
        {
            Destroy(target);
        }
    }

    public void DXFimport()

    {
        OpenFileName dialog = new OpenFileName();//Create a new instance of the class that hold the data
        dialog.StructSize = Marshal.SizeOf(typeof(OpenFileName));//Inform the structure of, well, its size
        dialog.Filter = Localization.StringTable.gbw();//filter format
        // A 256-character buffer gives the native dialog room to write the chosen path, and
        // FileNameMaxLength reports that capacity.
        dialog.FileName = new string(new char[256]);//give it an empty string so we can use it
        dialog.FileNameMaxLength = dialog.FileName.Length;//tell it how large the string is so it can work with the win32 api
        dialog.FileTitle = new string(new char[64]);//another empty string
        dialog.FileTitleMaxLength = dialog.FileTitle.Length;//again tell it hwo big it is
        dialog.InitialDirectory = Application.dataPath;//get a reference to this project
        dialog.DialogTitle = Localization.StringTable.gbx();//tell the user what they are doing
        dialog.DefaultExtension = Localization.StringTable.eng();//throw this in 
        dialog.Flags = 0x00080000 | 0x00000008;//some fancy flags to set the behaviour of the window

        // On Windows the native dialog fills dialog.FileName. Elsewhere PickFile overwrites it
        // with the setting, and an unset or empty setting counts as cancelled.
        if (OperatingSystem.IsWindows() ? GetOpenFileName(dialog) : PickFile(dialog))//actually launch the window by calling c++ code
        {
            string filePath = dialog.FileName;

            if (System.IO.File.Exists(filePath))
            {
                // The dropdown text is read as millimetres and becomes the world Y height for
                // every line, so "500" gives 0.5. Text that is not a number makes float.Parse
                // throw.
                float height = float.Parse(ScaleDropdown.options[ScaleDropdown.value].text.Trim())/1000f;
                DxfDocument document = DxfDocument.Load(filePath);

                List<float> xValues = new List<float>();
                List<float> yValues = new List<float>();

                foreach (Line line in document.Lines)
                {
                    xValues.Add((float)line.StartPoint.X / 1000f);
                    xValues.Add((float)line.EndPoint.X / 1000f);
                    yValues.Add((float)line.StartPoint.Y / 1000f);
                    yValues.Add((float)line.EndPoint.Y / 1000f);
                }

                // The offsets move the smallest X to 100 and the smallest Y to 99. For example, a
                // minimum X of 2500 mm is 2.5 units, so offsetX is 97.5. A drawing with no lines
                // falls back to a minimum of 0.
                float offsetX = (100f - xValues.DefaultIfEmpty(0f).Min());
                float offsetY = (99f - yValues.DefaultIfEmpty(0f).Min());
                List<GameObject> segments = new List<GameObject>();

                foreach (Line line in document.Lines)
                {
                    // DXF X maps to world X and DXF Y maps to world Z, so the drawing lies flat at
                    // the chosen height.
                    Vector3 start = new Vector3((float)line.StartPoint.X / 1000f + offsetX, height, (float)line.StartPoint.Y / 1000f + offsetY);
                    Vector3 end = new Vector3((float)line.EndPoint.X / 1000f + offsetX, height, (float)line.EndPoint.Y / 1000f + offsetY);
                    GameObject segment = CreateLineSegment(start, end);
                    segments.Add(segment);
                    // Destroy is deferred until the end of the frame, so the cubes can still be
                    // read by the combine loop below, and none of them remain in the scene
                    // afterwards.
                    Destroy(segment);
                }
                CombineInstance[] combine = new CombineInstance[segments.Count];
                for(int index = 0; index < segments.Count; index++)
                {
                    MeshFilter filter = segments[index].GetComponent<MeshFilter>();
                    combine[index].mesh = filter.mesh;
                    combine[index].transform = filter.transform.localToWorldMatrix;

                    // Every vertex of every segment gets the same blue-grey colour. The colours
                    // are carried into the merged mesh.
                    Color[] colors = new Color[filter.mesh.vertices.Length];
                    for(int vertex = 0; vertex < filter.mesh.vertices.Length; vertex++)
                    {
                        colors[vertex] = new Color(0.3f, 0.3f, 0.9f);
                    }
                    combine[index].mesh.colors = colors;
                }
                GameObject combined = new GameObject(Localization.StringTable.gbq());
                combined.isStatic = true;

                Renderer meshRenderer = combined.AddComponent<MeshRenderer>();
                meshRenderer.material = lineMat;
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                MeshFilter meshFilter = combined.AddComponent<MeshFilter>();
                meshFilter.mesh = new Mesh();
                // Each cube primitive has 24 vertices, so more than 2730 lines would pass the
                // 65535-vertex limit of 16-bit indices. 32-bit indices avoid that limit.
                meshFilter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                meshFilter.mesh.CombineMeshes(combine);
                combined.layer = 17;
                // The collider is added after the mesh is assigned, so it is sized to the bounds
                // of the whole merged drawing.
                combined.AddComponent<BoxCollider>();
            }
            else
            {
                // This branch runs when the dialog returned a path that does not exist as a file.
                MessagePopup popup = new MessagePopup();
                if (languageIndex == 0)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.gby(), 5000f));
                }

                if (languageIndex == 1)
                {
                    StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.gbz(), 5000f));
                }
            }
        }
        else
        {
            // This branch runs when the dialog was cancelled or failed, or when FEMNET_OPEN_FILE
            // is unset off Windows.
            MessagePopup popup = new MessagePopup();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.gca(), 5000f));
            }

            if (languageIndex == 1)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, Localization.StringTable.gcb(), 5000f));
            }
        }
    }


    public void ClearGuides()
    {
        GameObject target = GameObject.Find(Localization.StringTable.gcc());
        if (target != null)
        {
            Destroy(target);
        }
    }
    public void ClearPreview()
    {
        GameObject target = GameObject.Find(Localization.StringTable.gcd());
        if (target != null)
        {
            Destroy(target);
        }
    }
    /// <summary>
    /// The name looked up here is the one given to the merged object, so this removes the most
    /// recent match, one import per call.
    /// </summary>
    public void DeleteDXF()
    {
        GameObject target = GameObject.Find(Localization.StringTable.gbq());
        if (target != null)
        {
            Destroy(target);
        }
    }

}

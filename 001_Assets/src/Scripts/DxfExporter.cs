/*
 * Exports the active Unity scene to DXF files through netDxf. Four export methods scan every
 * active scene object and keep those whose name is long enough and starts with a given prefix. For
 * each one they write a six-face box around every direct child's renderer bounds, on a layer that
 * GetLayerByColorIndex picks from the child's name. GeometryToDXF and the ShowSolver entry points
 * instead start a coroutine that gathers meshes according to the pylons, walls, planes and OnlyOne
 * toggles, merges them, writes the triangles in batches of 10000 while moving ProgressSlider, then
 * appends two named objects' meshes. All paths swap Unity's y and z when writing points, save
 * under Application.persistentDataPath, and report each save's result through a MessagePopup on
 * InfoPanel in the language that Start reads into languageIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using netDxf;
using netDxf.Header;
using TMPro;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Vector3 = UnityEngine.Vector3;

public class DxfExporter : MonoBehaviour
{
    /// <summary>
    /// Chooses the popup language: 0 selects the first message of each pair and any other value the
    /// second. Only Start sets it, from the settings file, and it stays 0 if that file is missing
    /// or unreadable.
    /// </summary>
    private int languageIndex;
    /// <summary>
    /// Writes bounding boxes for the children of objects whose name is longer than 2 characters and
    /// starts with the gcu prefix. The file name comes from the argument, else from the
    /// NameSaveFile text, else from a default in the string table. The file is saved in a subfolder
    /// of persistentDataPath, which is created when absent. The whole document is built in memory
    /// and saved once at the end.
    /// </summary>
    public void ExportDxf(string fileName)
    {
        // A whitespace-only argument counts as missing, so both "" and "  " fall back to the input
        // field. A null field skips this step.
        if ((string.IsNullOrWhiteSpace(fileName) && NameSaveFile != null))
        {
            fileName = NameSaveFile.text;
        }
        // The field text itself may be empty, so a second check supplies the built-in default
        // name.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Localization.StringTable.gcq();
        }
        // Path.Combine joins persistentDataPath with two folder names from the string table.
        // CreateDirectory builds every missing level in one call.
        string folder = Path.Combine(Application.persistentDataPath, Localization.StringTable.gcr(), Localization.StringTable.gcs());
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string filePath = Path.Combine(folder, fileName + Localization.StringTable.gct());
        DxfDocument document = new DxfDocument(DxfVersion.AutoCad2000);
        // Returns all active objects, not only roots, sorted by instance ID. Nested objects with
        // matching names therefore qualify too, and the entity order in the file follows this
        // sort.
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject sceneObject in sceneObjects)
        {
            if (sceneObject == null || string.IsNullOrEmpty(sceneObject.name))
            {
                continue;
            }
            // The ordinal comparison matches the prefix character by character, regardless of
            // culture. The length test requires at least 3 characters.
            if (sceneObject.name.Length > 2 && sceneObject.name.StartsWith(Localization.StringTable.gcu(), System.StringComparison.Ordinal))
            {
                // Iterating a Transform visits only direct children, so grandchildren get no box
                // of their own. A child named gcv is skipped.
                foreach (Transform child in sceneObject.transform)
                {
                    if (child == null || child.name == Localization.StringTable.gcv())
                    {
                        continue;
                    }
                    // The child's name picks the layer, so a child named "14" lands on layer "14".
                    // Non-numeric names are handled inside GetLayerByColorIndex.
                    netDxf.Tables.Layer layer = GetLayerByColorIndex(child.name);
                    AddBoundingBox(document, child.gameObject, layer);
                }
            }
        }
        // Any exception from Save, for example a file name from the input field that the file
        // system rejects, is caught and shown as the failure popup instead of propagating.
        try
        {
            document.Save(filePath);
            MessagePopup popup = new MessagePopup();
            // The success text places persistentDataPath between two table strings, so the user
            // sees where the file went.
            string messageFirst = Localization.StringTable.gcw() + Application.persistentDataPath + Localization.StringTable.gcx();
            string messageSecond = Localization.StringTable.gcy() + Application.persistentDataPath + Localization.StringTable.gcz();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        catch
        {
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gda();
            string messageSecond = Localization.StringTable.gdb();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
    }
    /// <summary>
    /// Starts the mesh export. It sets the slider's low and high values to 0 without raising change
    /// events, shows SolverFon, and runs AcisMeshesToDxfBatched_C over later frames. It returns
    /// before the file exists.
    /// </summary>
    public void GeometryToDXF()
    {
        if (ProgressSlider != null)
        {
            ProgressSlider.SetValueWithoutNotify(0f, 0f);
        }
        if (SolverFon != null)
        {
            SolverFon.SetActive(true);
        }
        StartCoroutine(AcisMeshesToDxfBatched_C());
    }
    /// <summary>
    /// Performs the same three steps as GeometryToDXF. The coroutine reads the toggles itself, so
    /// this entry point produces the same output.
    /// </summary>
    public void ShowSolverDefault()
    {
        if (ProgressSlider != null)
        {
            ProgressSlider.SetValueWithoutNotify(0f, 0f);
        }
        if (SolverFon != null)
        {
            SolverFon.SetActive(true);
        }
        StartCoroutine(AcisMeshesToDxfBatched_C());
    }
    /// <summary>
    /// Performs the same three steps as GeometryToDXF and starts the same coroutine.
    /// </summary>
    public void ShowSolverLarge()
    {
        if (ProgressSlider != null)
        {
            ProgressSlider.SetValueWithoutNotify(0f, 0f);
        }
        if (SolverFon != null)
        {
            SolverFon.SetActive(true);
        }
        StartCoroutine(AcisMeshesToDxfBatched_C());
    }
    /// <summary>
    /// Follows the ExportDxf flow with its own default name, folder, prefix and extension. Names
    /// must be longer than 10 characters. Its folder and extension strings are the ones the batched
    /// mesh export uses, so both write into the same folder.
    /// </summary>
    public void ExportDxfBatch(string fileName)
    {
        if ((string.IsNullOrWhiteSpace(fileName) && NameSaveFile != null))
        {
            fileName = NameSaveFile.text;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Localization.StringTable.gei();
        }
        string folder = Path.Combine(Application.persistentDataPath, Localization.StringTable.eng(), Localization.StringTable.egv());
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string filePath = Path.Combine(folder, fileName + Localization.StringTable.bo());
        DxfDocument document = new DxfDocument(DxfVersion.AutoCad2000);
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject sceneObject in sceneObjects)
        {
            if (sceneObject == null || string.IsNullOrEmpty(sceneObject.name))
            {
                continue;
            }
            // At least 11 characters are required, plus the dr prefix. A child named cs is skipped
            // below.
            if (sceneObject.name.Length > 10 && sceneObject.name.StartsWith(Localization.StringTable.dr(), System.StringComparison.Ordinal))
            {
                foreach (Transform child in sceneObject.transform)
                {
                    if (child == null || child.name == Localization.StringTable.cs())
                    {
                        continue;
                    }
                    netDxf.Tables.Layer layer = GetLayerByColorIndex(child.name);
                    AddBoundingBox(document, child.gameObject, layer);
                }
            }
        }
        try
        {
            document.Save(filePath);
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gcl() + Application.persistentDataPath + Localization.StringTable.gcm();
            string messageSecond = Localization.StringTable.gcn() + Application.persistentDataPath + Localization.StringTable.gcm();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        catch
        {
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gco();
            string messageSecond = Localization.StringTable.gcp();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
    }
    /// <summary>
    /// Follows the ExportDxf flow with its own strings. Names must be longer than 19 characters and
    /// start with gew.
    /// </summary>
    public void ExportDxfAll(string fileName)
    {
        if ((string.IsNullOrWhiteSpace(fileName) && NameSaveFile != null))
        {
            fileName = NameSaveFile.text;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Localization.StringTable.ges();
        }
        string folder = Path.Combine(Application.persistentDataPath, Localization.StringTable.@get(), Localization.StringTable.geu());
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string filePath = Path.Combine(folder, fileName + Localization.StringTable.gev());
        DxfDocument document = new DxfDocument(DxfVersion.AutoCad2000);
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject sceneObject in sceneObjects)
        {
            if (sceneObject == null || string.IsNullOrEmpty(sceneObject.name))
            {
                continue;
            }
            if (sceneObject.name.Length > 19 && sceneObject.name.StartsWith(Localization.StringTable.gew(), System.StringComparison.Ordinal))
            {
                foreach (Transform child in sceneObject.transform)
                {
                    if (child == null || child.name == Localization.StringTable.gex())
                    {
                        continue;
                    }
                    netDxf.Tables.Layer layer = GetLayerByColorIndex(child.name);
                    AddBoundingBox(document, child.gameObject, layer);
                }
            }
        }
        try
        {
            document.Save(filePath);
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gey() + Application.persistentDataPath + Localization.StringTable.gez();
            string messageSecond = Localization.StringTable.gfa() + Application.persistentDataPath + Localization.StringTable.gfb();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        catch
        {
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gfc();
            string messageSecond = Localization.StringTable.gfd();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
    }
    /// <summary>
    /// Supplies the file name when the caller passes none. The batched export also reads it.
    /// </summary>
    public TMP_InputField NameSaveFile;
    /// <summary>
    /// Shown when a mesh export starts and hidden on every exit path of the coroutine.
    /// </summary>
    public GameObject SolverFon;
    /// <summary>
    /// Its high value shows progress, rising from 0 to 1 as batches finish.
    /// </summary>
    public RangeSlider ProgressSlider;
    /// <summary>
    /// Parent passed to every MessagePopup.
    /// </summary>
    public GameObject InfoPanel;
    /// <summary>
    /// When on, each enabled category keeps only its objects at the lowest world y.
    /// </summary>
    public Toggle OnlyOne;
    /// <summary>
    /// Category toggles read by CollectMeshObjects. A null toggle counts as off.
    /// </summary>
    public Toggle pylons;
    public Toggle walls;
    public Toggle planes;
    /// <summary>
    /// Follows the ExportDxf scan with its own strings and a name length above 10. The category
    /// toggles are not read here; only the prefix and length decide.
    /// </summary>
    public void ExportDxfFiltered(string fileName)
    {
        if ((string.IsNullOrWhiteSpace(fileName) && NameSaveFile != null))
        {
            fileName = NameSaveFile.text;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Localization.StringTable.gdp();
        }
        string folder = Path.Combine(Application.persistentDataPath, Localization.StringTable.gdq(), Localization.StringTable.gdr());
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string filePath = Path.Combine(folder, fileName + Localization.StringTable.gds());
        DxfDocument document = new DxfDocument(DxfVersion.AutoCad2000);
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject sceneObject in sceneObjects)
        {
            if (sceneObject == null || string.IsNullOrEmpty(sceneObject.name))
            {
                continue;
            }
            if (sceneObject.name.Length > 10 && sceneObject.name.StartsWith(Localization.StringTable.gdt(), System.StringComparison.Ordinal))
            {
                foreach (Transform child in sceneObject.transform)
                {
                    if (child == null || child.name == Localization.StringTable.gdu())
                    {
                        continue;
                    }
                    netDxf.Tables.Layer layer = GetLayerByColorIndex(child.name);
                    AddBoundingBox(document, child.gameObject, layer);
                }
            }
        }
        try
        {
            document.Save(filePath);
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gdv() + Application.persistentDataPath + Localization.StringTable.gdw();
            string messageSecond = Localization.StringTable.gdx() + Application.persistentDataPath + Localization.StringTable.gdy();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        catch
        {
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gdz();
            string messageSecond = Localization.StringTable.gea();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
    }
    /// <summary>
    /// Runs over several frames: it collects meshes, merges them in world space, streams their
    /// triangles into polyface entities, appends two named objects and saves. Every exit hides
    /// SolverFon: the two early returns do it directly, and the finally block covers the save path
    /// and also destroys the temporary combined object.
    /// </summary>
    private IEnumerator AcisMeshesToDxfBatched_C()
    {
        DxfDocument document = new DxfDocument(DxfVersion.AutoCad2000);
        List<GameObject> meshObjects = CollectMeshObjects();
        // If nothing was collected, the overlay is hidden and a message is shown. No file is
        // written.
        if (meshObjects.Count == 0)
        {
            if (SolverFon != null)
            {
                SolverFon.SetActive(false);
            }
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gcg();
            string messageSecond = Localization.StringTable.gch();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
            yield break;
        }
        // One slot per collected object, so slot indexes line up with meshObjects.
        CombineInstance[] combine = new CombineInstance[meshObjects.Count];
        for (int index = 0; index < meshObjects.Count; index++)
        {
            MeshFilter filter = meshObjects[index].GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            combine[index].mesh = filter.sharedMesh;
            // localToWorldMatrix bakes each object's position, rotation and scale into the merged
            // vertices, so the output is in world coordinates.
            combine[index].transform = meshObjects[index].transform.localToWorldMatrix;
        }
        // Temporary object that only holds the merged mesh. It is destroyed before the coroutine
        // ends.
        GameObject combinedObject = new GameObject(Localization.StringTable.gci());
        MeshFilter combinedFilter = combinedObject.AddComponent<MeshFilter>();
        combinedFilter.mesh = new Mesh();
        // UInt32 indices let the merged mesh go beyond 65535 vertices, which the default 16-bit
        // format cannot address.
        combinedFilter.mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // The two true arguments merge all submeshes into one and apply each slot's matrix.
        combinedFilter.mesh.CombineMeshes(combine, true, true);
        Mesh combinedMesh = combinedFilter.sharedMesh;
        // Stops if the merge produced nothing to write. This exit shows no message.
        if (combinedMesh == null || combinedMesh.vertexCount == 0 || combinedMesh.triangles.Length == 0)
        {
            Destroy(combinedObject);
            if (SolverFon != null)
            {
                SolverFon.SetActive(false);
            }
            yield break;
        }
        // Mesh.vertices and Mesh.triangles return new arrays on every access, so they are read
        // once here rather than inside the loop.
        Vector3[] vertices = combinedMesh.vertices;
        int[] triangles = combinedMesh.triangles;
        int triangleCount = triangles.Length / 3;
        int processed = 0;
        while (processed < triangleCount)
        {
            // Example: 25000 triangles give batches of 10000, 10000 and 5000, and the slider reads
            // 0.4, 0.8 and 1.0 after each.
            int batchSize = Mathf.Min(10000, triangleCount - processed);
            // Vertices are not shared: each triangle adds three new vertices, so a batch holds
            // exactly three times batchSize.
            List<netDxf.Entities.PolyfaceMeshVertex> batchVertices = new List<netDxf.Entities.PolyfaceMeshVertex>(batchSize * 3);
            List<netDxf.Entities.PolyfaceMeshFace> batchFaces = new List<netDxf.Entities.PolyfaceMeshFace>(batchSize);
            for (int triangle = 0; triangle < batchSize; triangle++)
            {
                // Offset into the full triangle array. vertexBase below is relative to the current
                // batch instead.
                int triangleStart = (processed + triangle) * 3;
                Vector3 first = vertices[triangles[triangleStart]];
                Vector3 second = vertices[triangles[triangleStart + 1]];
                Vector3 third = vertices[triangles[triangleStart + 2]];
                // Unity's y (up) becomes DXF z, and Unity's z becomes DXF y.
                batchVertices.Add(new netDxf.Entities.PolyfaceMeshVertex(first.x, first.z, first.y));
                batchVertices.Add(new netDxf.Entities.PolyfaceMeshVertex(second.x, second.z, second.y));
                batchVertices.Add(new netDxf.Entities.PolyfaceMeshVertex(third.x, third.z, third.y));
                // Polyface face indices are 1-based and count within this entity, hence +1 to +3;
                // for example, triangle 2 of a batch uses vertices 7, 8 and 9. The largest index,
                // 30000 for triangle 9999, stays within the short limit of 32767.
                int vertexBase = triangle * 3;
                // The cast selects the PolyfaceMeshFace constructor that takes a sequence of
                // indices.
                netDxf.Entities.PolyfaceMeshFace face = new netDxf.Entities.PolyfaceMeshFace((IEnumerable<short>)new short[] {
                    (short)(vertexBase + 1),
                    (short)(vertexBase + 2),
                    (short)(vertexBase + 3)
                });
                batchFaces.Add(face);
            }
            // Each batch becomes its own polyface entity on the gcj layer.
            netDxf.Entities.PolyfaceMesh polyface = new netDxf.Entities.PolyfaceMesh(batchVertices, batchFaces);
            polyface.Layer = new netDxf.Tables.Layer(Localization.StringTable.gcj());
            document.AddEntity(polyface);
            processed += batchSize;
            if (ProgressSlider != null)
            {
                ProgressSlider.SetValueWithoutNotify(0f, (float)processed / (float)triangleCount);
            }
            // Yields one frame, so the slider update is drawn between batches.
            yield return null;
        }
        // Meshes of the named objects are appended after all batches, in their own layers.
        AddNamedObjectMeshes(document);
        // No argument is taken here: the input field text is used, or a default name.
        string fileName = (NameSaveFile != null && !string.IsNullOrWhiteSpace(NameSaveFile.text)) ? NameSaveFile.text : Localization.StringTable.gck();
        // Uses the same folder and extension as ExportDxfBatch.
        string folder = Path.Combine(Application.persistentDataPath, Localization.StringTable.eng(), Localization.StringTable.egv());
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string filePath = Path.Combine(folder, fileName + Localization.StringTable.bo());
        try
        {
            document.Save(filePath);
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gcl() + Application.persistentDataPath + Localization.StringTable.gcm();
            string messageSecond = Localization.StringTable.gcn() + Application.persistentDataPath + Localization.StringTable.gcm();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        catch
        {
            MessagePopup popup = new MessagePopup();
            string messageFirst = Localization.StringTable.gco();
            string messageSecond = Localization.StringTable.gcp();
            if (languageIndex == 0)
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageFirst, 5000f));
            }
            else
            {
                StartCoroutine(popup.ShowMessage(InfoPanel, messageSecond, 5000f));
            }
        }
        finally
        {
            // Runs after both success and failure, so the overlay is hidden and the temporary mesh
            // object released.
            if (SolverFon != null)
            {
                SolverFon.SetActive(false);
            }
            Destroy(combinedObject);
            meshObjects.Clear();
        }
    }
    /// <summary>
    /// Performs the same three steps as GeometryToDXF and starts the same coroutine.
    /// </summary>
    public void ShowSolverSmall()
    {
        if (ProgressSlider != null)
        {
            ProgressSlider.SetValueWithoutNotify(0f, 0f);
        }
        if (SolverFon != null)
        {
            SolverFon.SetActive(true);
        }
        StartCoroutine(AcisMeshesToDxfBatched_C());
    }
    /// <summary>
    /// Builds the list of objects for the batched export from the three category toggles. Only
    /// names of 12 to 39 characters are considered, and the prefixes qa, qc and pm go with the
    /// pylons, walls and planes toggles. Pylon matches contribute their first child, wall matches
    /// their second child plus themselves, and plane matches themselves, each only when it has a
    /// MeshFilter. Results follow instance-ID order.
    /// </summary>
    private List<GameObject> CollectMeshObjects()
    {
        List<GameObject> result = new List<GameObject>();
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        // OnlyOne mode runs two passes. The first gathers y positions per enabled category; the
        // second keeps only objects within 0.001 of that category's minimum.
        if (((OnlyOne != null) && OnlyOne.isOn))
        {
            List<float> pylonHeights = new List<float>();
            List<float> wallHeights = new List<float>();
            List<float> planeHeights = new List<float>();
            foreach (GameObject sceneObject in sceneObjects)
            {
                // Skips names that are too short or too long; for example, both an 11-character
                // and a 40-character name are skipped.
                if (sceneObject == null || sceneObject.name.Length >= 40 || sceneObject.name.Length <= 11)
                {
                    continue;
                }
                if (pylons != null && (pylons.isOn && sceneObject.name.StartsWith(Localization.StringTable.qa(), System.StringComparison.Ordinal)))
                {
                    pylonHeights.Add(sceneObject.transform.position.y);
                }
                if (walls != null && (walls.isOn && sceneObject.name.StartsWith(Localization.StringTable.qc(), System.StringComparison.Ordinal)))
                {
                    wallHeights.Add(sceneObject.transform.position.y);
                }
                if (planes != null && (planes.isOn && sceneObject.name.StartsWith(Localization.StringTable.pm(), System.StringComparison.Ordinal)))
                {
                    planeHeights.Add(sceneObject.transform.position.y);
                }
            }
            // Infinity marks a category with no matches. The second pass checks for it, so an
            // empty category selects nothing.
            float lowestPylon = float.PositiveInfinity;
            float lowestWall = float.PositiveInfinity;
            float lowestPlane = float.PositiveInfinity;
            // Linear scan for the minimum; for example, heights 3, 0 and 0.0005 give 0.
            if (pylonHeights.Count > 0)
            {
                lowestPylon = pylonHeights[0];
                for (int index = 1; index < pylonHeights.Count; index++)
                {
                    if (pylonHeights[index] < lowestPylon)
                    {
                        lowestPylon = pylonHeights[index];
                    }
                }
            }
            if (wallHeights.Count > 0)
            {
                lowestWall = wallHeights[0];
                for (int index = 1; index < wallHeights.Count; index++)
                {
                    if (wallHeights[index] < lowestWall)
                    {
                        lowestWall = wallHeights[index];
                    }
                }
            }
            if (planeHeights.Count > 0)
            {
                lowestPlane = planeHeights[0];
                for (int index = 1; index < planeHeights.Count; index++)
                {
                    if (planeHeights[index] < lowestPlane)
                    {
                        lowestPlane = planeHeights[index];
                    }
                }
            }
            foreach (GameObject sceneObject in sceneObjects)
            {
                if (sceneObject == null || sceneObject.name.Length >= 40 || sceneObject.name.Length <= 11)
                {
                    continue;
                }
                // Compares world y within a tolerance: with a lowest value of 0, objects at 0 and
                // 0.0005 pass, and one at 3 does not.
                if (pylons != null && (pylons.isOn && sceneObject.name.StartsWith(Localization.StringTable.qa(), System.StringComparison.Ordinal) && !float.IsPositiveInfinity(lowestPylon) && Mathf.Abs(sceneObject.transform.position.y - lowestPylon) < 0.001f))
                {
                    // GetChild throws when the index is out of range. The empty catch means a
                    // match with no children adds nothing.
                    try
                    {
                        Transform pylonChild = sceneObject.transform.GetChild(0);
                        if (pylonChild != null && pylonChild.GetComponent<MeshFilter>() != null)
                        {
                            result.Add(pylonChild.gameObject);
                        }
                    }
                    catch
                    {
                    }
                }
                if (walls != null && (walls.isOn && sceneObject.name.StartsWith(Localization.StringTable.qc(), System.StringComparison.Ordinal) && !float.IsPositiveInfinity(lowestWall) && Mathf.Abs(sceneObject.transform.position.y - lowestWall) < 0.001f))
                {
                    try
                    {
                        // Uses the second child. An object with fewer than two children adds only
                        // itself, and only if it has a MeshFilter.
                        Transform wallChild = sceneObject.transform.GetChild(1);
                        if (wallChild != null && wallChild.GetComponent<MeshFilter>() != null)
                        {
                            result.Add(wallChild.gameObject);
                        }
                    }
                    catch
                    {
                    }
                    // The object itself is added separately from its child, so one wall match can
                    // contribute two meshes.
                    if (sceneObject.GetComponent<MeshFilter>() != null)
                    {
                        result.Add(sceneObject);
                    }
                }
                if (planes != null && (planes.isOn && sceneObject.name.StartsWith(Localization.StringTable.pm(), System.StringComparison.Ordinal) && !float.IsPositiveInfinity(lowestPlane) && Mathf.Abs(sceneObject.transform.position.y - lowestPlane) < 0.001f && sceneObject.GetComponent<MeshFilter>() != null))
                {
                    result.Add(sceneObject);
                }
            }
        }
        else
        {
            // Without OnlyOne, every enabled match is taken regardless of height, with the same
            // child rules as above.
            foreach (GameObject sceneObject in sceneObjects)
            {
                if (sceneObject == null || sceneObject.name.Length >= 40 || sceneObject.name.Length <= 11)
                {
                    continue;
                }
                if (pylons != null && (pylons.isOn && sceneObject.name.StartsWith(Localization.StringTable.qa(), System.StringComparison.Ordinal)))
                {
                    try
                    {
                        Transform pylonChild = sceneObject.transform.GetChild(0);
                        if (pylonChild != null && pylonChild.GetComponent<MeshFilter>() != null)
                        {
                            result.Add(pylonChild.gameObject);
                        }
                    }
                    catch
                    {
                    }
                }
                if (walls != null && (walls.isOn && sceneObject.name.StartsWith(Localization.StringTable.qc(), System.StringComparison.Ordinal)))
                {
                    try
                    {
                        Transform wallChild = sceneObject.transform.GetChild(1);
                        if (wallChild != null && wallChild.GetComponent<MeshFilter>() != null)
                        {
                            result.Add(wallChild.gameObject);
                        }
                    }
                    catch
                    {
                    }
                    if (sceneObject.GetComponent<MeshFilter>() != null)
                    {
                        result.Add(sceneObject);
                    }
                }
                if (planes != null && (planes.isOn && sceneObject.name.StartsWith(Localization.StringTable.pm(), System.StringComparison.Ordinal)) && sceneObject.GetComponent<MeshFilter>() != null)
                {
                    result.Add(sceneObject);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Writes a renderer's world-space axis-aligned bounds as six Face3d quads on one layer. It
    /// does nothing for a null document, a null target, or a target without its own Renderer, and
    /// child renderers are not included. Example: Unity min (0,0,0) and max (2,1,3) give a bottom
    /// face at DXF z 0 with corners (0,0,0), (2,0,0), (2,3,0) and (0,3,0).
    /// </summary>
    private static void AddBoundingBox(DxfDocument document, GameObject target, netDxf.Tables.Layer layer)
    {
        if (document == null || target == null)
        {
            return;
        }
        Renderer renderer = target.GetComponent<Renderer>();
        if (renderer == null)
        {
            return;
        }
        // Renderer.bounds is in world space, so a rotated object yields the world-aligned box that
        // encloses it, not its own outline.
        Bounds bounds = renderer.bounds;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        // Corner names give min (0) or max (1) for x, y and z, in that order.
        Vector3 corner000 = new Vector3(min.x, min.y, min.z);
        Vector3 corner100 = new Vector3(max.x, min.y, min.z);
        Vector3 corner110 = new Vector3(max.x, max.y, min.z);
        Vector3 corner010 = new Vector3(min.x, max.y, min.z);
        Vector3 corner001 = new Vector3(min.x, min.y, max.z);
        Vector3 corner101 = new Vector3(max.x, min.y, max.z);
        Vector3 corner111 = new Vector3(max.x, max.y, max.z);
        Vector3 corner011 = new Vector3(min.x, max.y, max.z);
        netDxf.Entities.Face3d bottom = new netDxf.Entities.Face3d(ToDxfVector(corner000), ToDxfVector(corner100), ToDxfVector(corner101), ToDxfVector(corner001));
        netDxf.Entities.Face3d top = new netDxf.Entities.Face3d(ToDxfVector(corner010), ToDxfVector(corner110), ToDxfVector(corner111), ToDxfVector(corner011));
        netDxf.Entities.Face3d left = new netDxf.Entities.Face3d(ToDxfVector(corner000), ToDxfVector(corner001), ToDxfVector(corner011), ToDxfVector(corner010));
        netDxf.Entities.Face3d right = new netDxf.Entities.Face3d(ToDxfVector(corner100), ToDxfVector(corner110), ToDxfVector(corner111), ToDxfVector(corner101));
        netDxf.Entities.Face3d front = new netDxf.Entities.Face3d(ToDxfVector(corner000), ToDxfVector(corner100), ToDxfVector(corner110), ToDxfVector(corner010));
        netDxf.Entities.Face3d back = new netDxf.Entities.Face3d(ToDxfVector(corner001), ToDxfVector(corner101), ToDxfVector(corner111), ToDxfVector(corner011));
        // All six faces share the one Layer object passed in.
        bottom.Layer = layer;
        top.Layer = layer;
        left.Layer = layer;
        right.Layer = layer;
        front.Layer = layer;
        back.Layer = layer;
        document.AddEntity(bottom);
        document.AddEntity(top);
        document.AddEntity(left);
        document.AddEntity(right);
        document.AddEntity(front);
        document.AddEntity(back);
    }
    /// <summary>
    /// Maps a child name to a layer. A non-numeric name goes to a layer named by ds. Each listed
    /// number gets a layer named after the number with a fixed RGB colour. An unlisted number above
    /// 40 is replaced by a layer named eh with one shared colour. Other numbers, such as 7, 0 or
    /// negatives, keep a layer named after the number with no colour set here.
    /// </summary>
    public netDxf.Tables.Layer GetLayerByColorIndex(string layerName)
    {
        int colorIndex;
        // int.TryParse accepts a leading sign and surrounding whitespace, so " 14" parses as 14
        // and the layer is named "14".
        if (!int.TryParse(layerName, out colorIndex))
        {
            return new netDxf.Tables.Layer(Localization.StringTable.ds());
        }
        netDxf.Tables.Layer layer = new netDxf.Tables.Layer(colorIndex.ToString());
        switch (colorIndex)
        {
            case 6:
                layer.Color = new netDxf.AciColor(255, 255, 255);
                break;
            case 8:
                layer.Color = new AciColor(127, 127, 127);
                break;
            case 10:
                layer.Color = new AciColor(195, 195, 195);
                break;
            case 12:
                layer.Color = new AciColor(0, 0, 0);
                break;
            case 14:
                layer.Color = new AciColor(255, 127, 39);
                break;
            case 16:
                layer.Color = new AciColor(255, 242, 0);
                break;
            case 18:
                layer.Color = new netDxf.AciColor(34, 177, 76);
                break;
            case 20:
                layer.Color = new AciColor(0, 162, 232);
                break;
            case 22:
                layer.Color = new AciColor(63, 72, 204);
                break;
            case 25:
                layer.Color = new AciColor(112, 146, 190);
                break;
            case 28:
                layer.Color = new AciColor(163, 73, 164);
                break;
            case 32:
                layer.Color = new AciColor(185, 122, 87);
                break;
            case 36:
                layer.Color = new AciColor(200, 191, 231);
                break;
            case 40:
                layer.Color = new AciColor(255, 174, 201);
                break;
            default:
                // Only values above 40 are replaced. An unlisted value below that, such as 15,
                // falls through with its numbered layer unchanged.
                if (colorIndex > 40)
                {
                    layer = new netDxf.Tables.Layer(Localization.StringTable.eh());
                    layer.Color = new AciColor(153, 217, 234);
                }
                break;
        }
        return layer;
    }
    /// <summary>
    /// Reads the language choice once at startup from a binary settings file in persistentDataPath.
    /// The first integer of the stored array becomes languageIndex. Any exception, including a
    /// stored type other than int[], resets it to 0.
    /// </summary>
    private void Start()
    {
        try
        {
            string settingsPath = Path.Combine(Application.persistentDataPath, Localization.StringTable.gfe());
            if (File.Exists(settingsPath))
            {
                using (FileStream stream = new FileStream(settingsPath, FileMode.Open, FileAccess.Read))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder resolves only the int[] type name. Any other type in the stream
                    // throws SerializationException, which the catch below handles.
                    formatter.Binder = new IntArrayBinder();
                    int[] settings = (int[])formatter.Deserialize(stream);
                    // An empty array leaves languageIndex at its current value.
                    if (settings != null && settings.Length > 0)
                    {
                        languageIndex = settings[0];
                    }
                }
            }
        }
        catch
        {
            languageIndex = 0;
        }
    }
    /// <summary>
    /// Converts a Unity point to DXF by swapping y and z, so Unity (1, 2, 3) becomes DXF (1, 3, 2).
    /// Components widen from float to double.
    /// </summary>
    internal static netDxf.Vector3 ToDxfVector(Vector3 point)
    {
        return new netDxf.Vector3((double)(point.x), (double)(point.z), (double)(point.y));
    }
    /// <summary>
    /// Writes each triangle of one named object and its active descendants as a separate
    /// single-face polyface on layerName. It uses the first active object with exactly that name,
    /// in instance-ID order. If none exists, or it is inactive in the hierarchy, nothing is added.
    /// Vertices come from mesh.vertices with only the y/z swap, so they stay in each mesh's local
    /// coordinates without the object's transform.
    /// </summary>
    private void AddObjectMeshes(DxfDocument document, string objectName, string layerName)
    {
        if (document == null)
        {
            return;
        }
        GameObject target = null;
        GameObject[] sceneObjects = GameObject.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        foreach (GameObject sceneObject in sceneObjects)
        {
            if (sceneObject != null && sceneObject.name == objectName)
            {
                target = sceneObject;
                break;
            }
        }
        if (target == null || !target.activeInHierarchy)
        {
            return;
        }
        // Passing false excludes inactive children. The target's own MeshFilter is included.
        MeshFilter[] filters = target.GetComponentsInChildren<MeshFilter>(false);
        if (filters == null || filters.Length == 0)
        {
            return;
        }
        foreach (MeshFilter filter in filters)
        {
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            Mesh mesh = filter.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Color[] colors = mesh.colors;
            // Skips meshes with no vertices or fewer than three triangle indices.
            if (vertices == null || vertices.Length == 0 || triangles == null || triangles.Length < 3)
            {
                continue;
            }
            // Colour rule: use per-vertex colours when their count matches the vertex count.
            // Otherwise, when the mesh has no vertex colours and the material has the buo
            // property, use the material colour; otherwise use white. A mesh with a nonzero but
            // mismatched colour count therefore ends up white.
            Color baseColor = Color.white;
            MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
            if (colors == null || colors.Length == 0)
            {
                if (meshRenderer != null && meshRenderer.sharedMaterial != null && meshRenderer.sharedMaterial.HasProperty(Localization.StringTable.buo()))
                {
                    baseColor = meshRenderer.sharedMaterial.color;
                }
            }
            for (int index = 0; index < triangles.Length; index += 3)
            {
                int firstIndex = triangles[index];
                int secondIndex = triangles[index + 1];
                int thirdIndex = triangles[index + 2];
                // Skips a triangle with an out-of-range index instead of letting the array access
                // throw.
                if (firstIndex < 0 || firstIndex >= vertices.Length || secondIndex < 0 || secondIndex >= vertices.Length || thirdIndex < 0 || thirdIndex >= vertices.Length)
                {
                    continue;
                }
                Vector3 first = vertices[firstIndex];
                Vector3 second = vertices[secondIndex];
                Vector3 third = vertices[thirdIndex];
                Color faceColor = baseColor;
                if (colors != null && colors.Length == vertices.Length)
                {
                    // The face takes the colour of its first vertex only.
                    faceColor = colors[firstIndex];
                }
                // Color32 conversion clamps each channel to 0..1 and scales it to a byte, so (1,
                // 0, 0) becomes 255, 0, 0.
                Color32 faceColor32 = (Color32)faceColor;
                netDxf.AciColor dxfColor = new netDxf.AciColor(faceColor32.r, faceColor32.g, faceColor32.b);
                List<netDxf.Entities.PolyfaceMeshVertex> vertexList = new List<netDxf.Entities.PolyfaceMeshVertex>(3);
                vertexList.Add(new netDxf.Entities.PolyfaceMeshVertex((double)first.x, (double)first.z, (double)first.y));
                vertexList.Add(new netDxf.Entities.PolyfaceMeshVertex((double)second.x, (double)second.z, (double)second.y));
                vertexList.Add(new netDxf.Entities.PolyfaceMeshVertex((double)third.x, (double)third.z, (double)third.y));
                List<netDxf.Entities.PolyfaceMeshVertex> faceVertices = vertexList;
                List<netDxf.Entities.PolyfaceMeshFace> faceList = new List<netDxf.Entities.PolyfaceMeshFace>(1);
                // Each polyface has exactly three vertices, so its single face is always 1, 2, 3.
                faceList.Add(new netDxf.Entities.PolyfaceMeshFace((IEnumerable<short>)new short[] {
                    1,
                    2,
                    3
                }));
                List<netDxf.Entities.PolyfaceMeshFace> faces = faceList;
                netDxf.Entities.PolyfaceMesh polyface = new netDxf.Entities.PolyfaceMesh(faceVertices, faces);
                polyface.Layer = new netDxf.Tables.Layer(layerName);
                // The colour is set on the entity, so triangles sharing one layer name can still
                // differ in colour.
                polyface.Color = dxfColor;
                document.AddEntity(polyface);
            }
        }        
    }
    /// <summary>
    /// Appends the meshes of two fixed objects, each into its own layer. AddObjectMeshes adds
    /// nothing for an object it cannot find.
    /// </summary>
    private void AddNamedObjectMeshes(DxfDocument document)
    {
        AddObjectMeshes(document, Localization.StringTable.geb(), Localization.StringTable.gec());
        AddObjectMeshes(document, Localization.StringTable.ged(), Localization.StringTable.gee());
    }
    /// <summary>
    /// Limits the BinaryFormatter in Start to int arrays. Only the type name is compared;
    /// assemblyName is ignored.
    /// </summary>
    private sealed class IntArrayBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName)
            {
                return typeof(int[]);
            }
            throw new SerializationException();
        }
    }
}

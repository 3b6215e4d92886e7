/*
 * Runs a batch of pylon layout trials for the scene's slab and walls and stores the results
 * through OpenSave. Start reads a saved integer that selects which of two message variants is
 * shown. Generator checks the progress bar colour and the license, then starts PasteRebarLittle.
 * That coroutine gathers walls and the slab outline by name prefix and configures a
 * PilonLayoutGenerator. On each iteration it generates pylons, runs the FemNetController analysis,
 * can take a screenshot, rewrites results and renames the cache files with a prefix holding the
 * analysis summary. Afterwards it removes the pylons and leftover files and shows the elapsed
 * time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TMPro;
using UnityEngine.UI;
using System.Reflection;

public class SolveController : MonoBehaviour

{
    /// <summary>
    /// Selects the message text: 0 picks the strings ending in 0 and 1 picks those ending in 1. Any
    /// other value shows no message, although the checks still stop the run.
    /// </summary>
    int numberlabel;
    public GameObject InfoPanel;
    public TextMeshProUGUI timer;
    public TextMeshProUGUI FilePath;
    public TextMeshProUGUI FileName;
    public TextMeshProUGUI SummaryPokazatel;
    public Material PylonMat;
    public Slider PilonProlet;
    public Slider Tolerance;
    public Slider StepGen;
    public TMP_InputField PilonA;
    public TMP_InputField PilonB;
    public TMP_InputField NumIteration;
    public OpenSave OS;
    public FemNetController FNE;
    public PanelController PanerControl;
    public Toggle СScrenShot;
    public Button ButtonLoad;
    public Image progressBar;
    private void Start()
    {
        int[] data = new int[1];
        // Start needs this file to exist, because FileMode.Open throws when it is missing. Its
        // first array element becomes the message selector.
        FileStream streamD = new FileStream(Application.persistentDataPath + Localization.StringTable.CurrentSolveFile(), FileMode.Open);
        data = (int[])new BinaryFormatter { Binder = new IntArrayBinder() }.Deserialize(streamD);
        streamD.Close();
        numberlabel = data[0];

    }

    /// <summary>
    /// Limits deserialization to int[]. Any other type name in the stream makes BindToType throw
    /// SerializationException with that name, so Deserialize fails instead of building the object.
    /// </summary>
    private sealed class IntArrayBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(int[]).FullName)
            {
                return typeof(int[]);
            }
            throw new SerializationException(typeName);
        }
    }

    public void Generator()
    {
        // Only a green progress bar lets the run start. Otherwise an unlicensed state returns
        // silently and a licensed one shows the LoadNotApplied message.
        if (progressBar.color != Color.green)
        {
            if (!LicenseGate2.IsLicensed())
            {
                return;
            }
            MessagePopup errorHandler = new MessagePopup();
            if (numberlabel == 0)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.LoadNotAppliedMessage0(), 5000f));
            }

            if (numberlabel == 1)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.LoadNotAppliedMessage1(), 5000f));
            }
            return;
        }
        StartCoroutine(PasteRebarLittle());
    }

    /// <summary>
    /// Renames the three cache files inside newFilePath. For each base name N, the file
    /// prefix+N+suffix moves to cashPath+separator+N+suffix in the same directory. A missing source
    /// is logged and skipped, and a failure on one file is logged without stopping the others.
    /// </summary>
    private void Change(string newFilePath, string cashPath)//Меняем кеш на определенный путь
    {


        if (string.IsNullOrWhiteSpace(newFilePath) || newFilePath == Localization.StringTable.NoDirectoryText())
        {
            return;
        }
        // Проверка валидности cashPath
        if (string.IsNullOrWhiteSpace(cashPath))
        {
            return;
        }
        string[] filesToReplace = { Localization.StringTable.CacheFileName1(), Localization.StringTable.CacheFileName2(), Localization.StringTable.CacheFileName3() };
        foreach (string fileName in filesToReplace)
        {
            string sourcePath = Path.Combine(newFilePath, Localization.StringTable.CacheFilePrefix() + fileName + Localization.StringTable.CacheFileSuffix());
            string targetPath = Path.Combine(newFilePath, cashPath + Localization.StringTable.CacheNameSeparator() + fileName + Localization.StringTable.CacheFileSuffix());

            try
            {
                if (!File.Exists(sourcePath))
                {
                    Debug.LogWarning(Localization.StringTable.MissingFileWarning() + sourcePath);
                    continue;
                }

                // Если файл назначения уже существует — удаляем
                if (File.Exists(targetPath))
                {
                    // File.Move does not overwrite an existing file, so an older set with the same
                    // prefix is removed first. Two trials with an equal summary and file name
                    // therefore keep only the later set.
                    File.Delete(targetPath);
                }

                // Перемещаем (и переименовываем) файл
                File.Move(sourcePath, targetPath);
            }
            catch (Exception ex)
            {
                Debug.LogError(string.Format(Localization.StringTable.MoveFileError(), sourcePath, targetPath, ex));
            }
        }
    }

    /// <summary>
    /// Deletes the three unrenamed cache files, then deletes renamed cache sets whose prefix no
    /// longer matches a file in the directory.
    /// </summary>
    private void DeleteAllExceptCash(string newFilePath)
    {

        if (string.IsNullOrWhiteSpace(newFilePath) || newFilePath == Localization.StringTable.NoDirectoryText())
        {
            return;
        }
        if (!Directory.Exists(newFilePath))
        {
            return;
        }

        // Базовые имена кеш-файлов
        string[] dueprotectedBaseNames = { Localization.StringTable.CacheFileName1(), Localization.StringTable.CacheFileName2(), Localization.StringTable.CacheFileName3() };

        foreach (string fileName in dueprotectedBaseNames)
        {
            string fullPath = Path.Combine(newFilePath, Localization.StringTable.CacheFilePrefix() + fileName + Localization.StringTable.CacheFileSuffix());
            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

            }
            catch (Exception ex)
            {
                Debug.LogWarning(string.Format(Localization.StringTable.DeleteFileWarning(), fullPath, ex));
            }
        }
        // Example: a file named P+separator+N2+suffix gives baseName P, and it is deleted only
        // when neither P nor P plus the companion suffix exists. Files whose names end with none
        // of the three endings leave baseName null and are kept.
        foreach (string constFile in Directory.GetFiles(newFilePath, Localization.StringTable.CacheSearchPattern(), SearchOption.TopDirectoryOnly))
        {
            string fileName = Path.GetFileName(constFile);
            string baseName = null;

            // Определим, какой из трёх randomString является частью имени
            foreach (string test in dueprotectedBaseNames)
            {
                string suffix = Localization.StringTable.CacheNameSeparator() + test + Localization.StringTable.CacheFileSuffix();
                if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    baseName = fileName.Substring(0, fileName.Length - suffix.Length);
                    break;
                }

            }

            if (!string.IsNullOrEmpty(baseName))
            {
                string mainFilePath = Path.Combine(newFilePath, baseName);
                string jsonFilePath = Path.Combine(newFilePath, baseName + Localization.StringTable.CompanionFileSuffix());
                if (!File.Exists(mainFilePath) && !File.Exists(jsonFilePath))
                {
                    try
                    {
                        File.Delete(constFile);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(string.Format(Localization.StringTable.DeleteOrphanWarning(), constFile, ex));
                    }
                }
            }
        }
    }

    private IEnumerator PasteRebarLittle()
    {
        // Taken before any work, so the reported time includes the frames spent yielding between
        // steps.
        DateTime startTime = DateTime.UtcNow;

        //чистим память перед модельной загрузкой
        FNE.ClearFemNet();

        // Находим все объекты стен
        List<GameObject> allWallsArch = new List<GameObject>();
        List<GameObject> allWallsBarrier = new List<GameObject>();

        // Only active objects are scanned. Names must be 12 to 39 characters long, so Substring(0,
        // 12) cannot throw when their first 12 characters are compared with each prefix.
        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (obj.name.Length < 40 & obj.name.Length > 11)
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.ArchWallPrefix())
                {
                    allWallsArch.Add(obj);
                }
                if (obj.name.Substring(0, 12) == Localization.StringTable.BearingWallPrefix())
                {
                    allWallsBarrier.Add(obj);
                }
            }
        }

        List<GameObject> slabsWalls = new List<GameObject>();

        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            if (obj.name.Length < 40 & obj.name.Length > 11)
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.SlabWallPrefix())
                {
                    slabsWalls.Add(obj);
                    // Slab walls go into both lists: slabsWalls is later passed to
                    // DestroyUnlistedPilons, and the bearing list given to the generator includes
                    // them.
                    allWallsBarrier.Add(obj);
                }
            }
        }

        List<GameObject> slabSketch = new List<GameObject>();

        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // This scan needs at least 13 characters, one more than the wall scans, so a name made
            // only of the prefix is not counted as a slab sketch.
            if (obj.name.Length > 12 & obj.name.Length < 40)
            {
                if (obj.name.Substring(0, 12) == Localization.StringTable.SlabSketchPrefix())
                {
                    slabSketch.Add(obj);
                }
            }
        }

        //Если нет листового пола 
        if (slabSketch.Count != 1)
        {
            // Reached when there is no slab sketch or more than one; both cases show the same
            // message.
            MessagePopup errorHandler = new MessagePopup();
            if (numberlabel == 0)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.NoSlabMessage0(), 5000f));
            }

            if (numberlabel == 1)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.NoSlabMessage1(), 5000f));
            }

            yield break;
        }

        //Если нет несущих стен
        if (allWallsArch.Count < 3)
        {
            // Only architectural walls count toward this minimum of three; bearing and slab walls
            // do not.
            MessagePopup errorHandler = new MessagePopup();
            if (numberlabel == 0)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.TooFewWallsMessage0(), 5000f));
            }

            if (numberlabel == 1)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.TooFewWallsMessage1(), 5000f));
            }

            yield break;
        }

        //Если не выбрана директория
        if (FilePath.text == Localization.StringTable.NoDirectoryText())
        {
            MessagePopup errorHandler = new MessagePopup();
            if (numberlabel == 0)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.NoDirectoryMessage0(), 5000f));
            }

            if (numberlabel == 1)
            {
                StartCoroutine(errorHandler.displayInfoWithTypingEffect(InfoPanel, Localization.StringTable.NoDirectoryMessage1(), 5000f));
            }

            yield break;
        }

        // These checks run before the button is locked. A non-numeric PilonA, PilonB or
        // NumIteration ends the run silently with the button still usable, and ClearFemNet has
        // already run by then.
        if (!float.TryParse(PilonA.text.Trim(), out _) || !float.TryParse(PilonB.text.Trim(), out _) || !int.TryParse(NumIteration.text.Trim(), out _))
        {
            yield break;
        }

        //Блокируем кнопку работы   ButtonLoad
        ButtonLoad.interactable = false;

        //Формируем список из слоя
        List<String> outValue = slabSketch[0].transform.GetChild(0).gameObject.name.Split(';').ToList();

        List<UnityEngine.Vector3> SlabPoints = new List<UnityEngine.Vector3>();
        //Формируем перемменные
        int ixc = 0;
        // Fields 0 to 2 of the first child's name are skipped, and each pair after them is an x
        // and z value divided by 1000. With 10 fields, (10 - 4) / 2 = 3 points come from fields
        // 3/4, 5/6 and 7/8, and field 9 is not read.
        for (int g = 0; g < (outValue.Count - 4) / 2; g++)
        {
            float xpos = float.Parse(outValue[ixc + 3].Trim()) / 1000;
            float zpos = float.Parse(outValue[ixc + 4].Trim()) / 1000;
            ixc = ixc + 2;
            SlabPoints.Add(new UnityEngine.Vector3(xpos, 0, zpos));
        }

        // The cube stays in the scene as an active object named PilonName, so the cleanup loop
        // after the iterations destroys it together with the generated pylons.
        GameObject pilonPrefab = GameObject.CreatePrimitive(PrimitiveType.Cube);//Создаем префаб для модели
        pilonPrefab.name = Localization.StringTable.PilonName();
        pilonPrefab.transform.position = new UnityEngine.Vector3(0, 0, 0);
        pilonPrefab.transform.localScale = new UnityEngine.Vector3(0.15f, 3, 0.15f);
        pilonPrefab.GetComponent<Renderer>().material = PylonMat;

        PilonLayoutGenerator gg = this.gameObject.AddComponent<PilonLayoutGenerator>();
        gg.pilonPrefab = pilonPrefab;
        gg.architecturalWalls = allWallsArch;
        gg.bearingWalls = allWallsBarrier;
        gg.slabPoints = SlabPoints;

        // Передаем все инпутфилды и слайдеры скрипту по контролю пилонов
        gg.desiredDistance = PilonProlet.value;
        gg.tolerancePercent = Tolerance.value;
        gg.step = StepGen.value;
        gg.pilonThickness = float.Parse(PilonA.text.Trim()) / 1000;
        gg.pilonLength = float.Parse(PilonB.text.Trim()) / 1000;


        // NumIteration is parsed again on every loop check, so editing the field during the run
        // changes the iteration count.
        for (int jk = 0; jk < int.Parse(NumIteration.text.Trim()); jk++)
        {
            // Each yield lets at least one frame pass, so the scene updates between the
            // generation, analysis, screenshot and cleanup steps.
            yield return new WaitForSeconds(0.00001f);

            // Settings are read again on every iteration, so slider or field edits made during the
            // run apply to later trials.
            gg.desiredDistance = PilonProlet.value;
            gg.tolerancePercent = Tolerance.value;
            gg.step = StepGen.value;
            gg.pilonThickness = float.Parse(PilonA.text.Trim()) / 1000;
            gg.pilonLength = float.Parse(PilonB.text.Trim()) / 1000;
            gg.OS = OS;
            gg.GeneratePilons();
            FNE.saveDirectory = FilePath.text;
            FNE.baseFileName = Localization.StringTable.SolveBaseFileName();
            FNE.RunAnalysis();
            yield return new WaitForSeconds(0.0000001f);
            //Получаем резюме нагрузок

            float Prognose = FNE.Summary;

            //Скриншот если доступен

            if (СScrenShot.isOn)
            {
                PanerControl.CaptureScreenShot();
            }

            yield return new WaitForSeconds(0.0000001f);

            //Чистим память от предыдущей записи
            FNE.ClearFemNet();

            yield return new WaitForSeconds(0.00001f);

            List<List<string>> summaryRandom = OS.GetAllStrings();
            // Prognose was read before ClearFemNet, so it holds this trial's summary. A summary S
            // and file name F give the prefix S+separator+F, which names this trial's rewritten
            // results and its renamed cache files.
            String baseRandom = Prognose.ToString() + Localization.StringTable.ResultNameSeparator() + FileName.text;

            OS.RewindFile(FilePath.text, baseRandom, summaryRandom);
            // Moves this trial's cache files under that prefix, so they are no longer at the
            // unprefixed names when the next trial starts.
            Change(FilePath.text, baseRandom);

            yield return new WaitForSeconds(0.1f);

            gg.DestroyUnlistedPilons(slabsWalls);

            //Чистим память каждые 10 прогонов
            if ((jk + 1) % 10 == 0)
            {

                // Runs after every tenth trial, when jk is 9, 19, 29 and so on.
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
            }

            yield return null;

            //Визуализация генерации
            int g = jk * 100 / int.Parse(NumIteration.text.Trim());
            // The integer percentage is computed after each trial. With 4 iterations the label
            // shows 0, 25, 50 and 75, and the load button text replaces the last value when the
            // run ends.
            ButtonLoad.transform.GetChild(0).gameObject.GetComponent<TextMeshProUGUI>().text = g.ToString() + Localization.StringTable.PercentSuffix();

        }


        //Удаляем пилоны
        foreach (GameObject jj in FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
        {
            // Destroy takes effect at the end of the frame, so these objects still exist while the
            // file cleanup below runs.
            if (jj.name == Localization.StringTable.PilonName())
            {
                Destroy(jj);
            }
        }

        OS.DeleteAll(FilePath.text, FileName.text);
        //Удаляем всё кроме кеш файлов
        DeleteAllExceptCash(FilePath.text);

        DateTime endTime = DateTime.UtcNow;
        // Elapsed seconds are truncated, so a run of 83.9 seconds shows 83 followed by the suffix.
        timer.text = ((int)(endTime - startTime).TotalSeconds).ToString() + Localization.StringTable.SecondsSuffix();

        //Снимаем блок
        Resources.UnloadUnusedAssets();
        // Re-enables the Button on the same object that was locked before the loop.
        ButtonLoad.GetComponent<Button>().interactable = true;
        ButtonLoad.transform.GetChild(0).gameObject.GetComponent<TextMeshProUGUI>().text = Localization.StringTable.LoadButtonText();
    }





}

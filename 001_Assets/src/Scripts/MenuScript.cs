/*
 * A Unity menu controller whose public parameterless methods are in the form Unity UI events can
 * call. Some methods load scenes by names taken from StringTable. Some create batches of folders
 * under Application.persistentDataPath. The rest read a small saved integer file and use it to
 * choose between two StringTable URLs. Each of those link methods opens its own file with a
 * BinaryFormatter whose binder lets only an int[] through, stores the first element in numberL,
 * and opens a URL when that element is 0 or 1. RunEdotor uses the SaveOptions toggle to decide
 * whether to delete one saved file before it switches scenes.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// There is no per-frame logic: every method runs only when something calls it. The only state kept
/// between calls is numberL and the inspector-assigned fields.
/// </summary>
public class MenuController : MonoBehaviour
{
    public Dropdown Langvich;
    /// <summary>
    /// Holds the last index read by any link method. Each of those methods overwrites it before
    /// branching, so a value left by an earlier call never affects a later one.
    /// </summary>
    int numberL;
    /// <summary>
    /// Read only by RunEdotor. It must be assigned in the inspector, or reading isOn there throws
    /// NullReferenceException.
    /// </summary>
    public Toggle SaveOptions;
    public void LoadMainScene()
    {
        // SceneManager.LoadScene treats the string as a scene name or path. The scene must be
        // listed in the build settings for the load to succeed.
        SceneManager.LoadScene(StringTable.dno());
    }
    /// <summary>
    /// Twelve check-then-create steps, each testing one StringTable path and creating the path from
    /// the next entry. Directory.CreateDirectory also builds any missing parent folders and leaves
    /// an existing folder as it is, so calling this method again changes nothing already on disk.
    /// </summary>
    public void CreateStorageFolders()
    {
        // Paths are built by plain string concatenation. Each StringTable value must therefore
        // carry its own leading separator, or the folder is created beside persistentDataPath
        // instead of inside it.
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnp()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dnq());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnr()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dns());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnt()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dnu());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnv()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dnw());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnx()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dny());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dnz()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doa());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dob()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doc());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dod()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doe());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dof()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dog());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.doh()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doi());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.doj()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dok());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dol()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dom());
        }
    }
    /// <summary>
    /// Twelve more check-then-create steps; in most of them the same StringTable path is both
    /// tested and created. Because CreateDirectory builds missing parents, the order of the steps
    /// does not decide whether nested folders can be made.
    /// </summary>
    public void CreatFolders()
    {
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dou()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dou());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dov()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dov());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.jd()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.jd());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dow()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.jx());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dox()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dox());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.bn()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.bn());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.doy()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doy());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.doz()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.doz());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.qe()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.qe());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.xe()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.xe());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpa()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dpa());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.ra()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.ra());
        }
    }
    /// <summary>
    /// Loading in the default single mode unloads the current scene, so the objects in it, this
    /// controller included, go away with it. The same holds for the other scene-loading methods
    /// here.
    /// </summary>
    public void LoadSettingsScene()
    {
        SceneManager.LoadScene(StringTable.dop());
    }
    public void LoadLevelScene()
    {
        SceneManager.LoadScene(StringTable.dot());
    }
    /// <summary>
    /// Index values other than 0 and 1 fall through both checks, so nothing is opened for them.
    /// </summary>
    public void Instruction()
    {
        //Работает как выбор просмотра туториала в зависимости от языка
        int[] numberint = new int[1];
        // FileMode.Open requires the file to exist. If it is missing, the constructor throws
        // FileNotFoundException and no link opens.
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Open);
        // The binder throws SerializationException for any serialized type other than int[], so a
        // file holding a different object graph stops here instead of being rebuilt.
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        // Only element 0 is read; an empty array makes this line throw IndexOutOfRangeException.
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.dos());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.dos());
        }
    }
    /// <summary>
    /// Reads the same he() file as Instruction, then picks dpk() for index 0 and dpl() for index 1.
    /// </summary>
    public void telegramLoading()
    {
        //Работает как выбор просмотра туториала в зависимости от языка
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.dpk());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.dpl());
        }
    }
    /// <summary>
    /// With SaveOptions off, the file named by doq() is removed so the next scene starts without
    /// it; with it on, the file stays. The File.Exists check skips the delete when there is nothing
    /// to remove.
    /// </summary>
    public void RunEdotor()
    {
        if (SaveOptions.isOn == false)
        {
            // Path.Combine inserts the directory separator itself, unlike the concatenated paths
            // used elsewhere in this class.
            string path = Path.Combine(Application.persistentDataPath, StringTable.doq());
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        SceneManager.LoadScene(StringTable.dor());
    }

    /// <summary>
    /// Reads the same he() index file as Instruction and telegramLoading, then opens don() for 0
    /// and doo() for 1.
    /// </summary>
    public void HelpButton()
    {
        //Работает как выбор просмотра туториала в зависимости от языка
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.he(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.don());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.doo());
        }
    }

    /// <summary>
    /// Follows the same read-and-branch pattern, but the index comes from its own file, dpc(), and
    /// selects dpd() or dpe().
    /// </summary>
    public void OpenSavedLinkAlt()
    {
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.dpc(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.dpd());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.dpe());
        }
    }
    public void LoadMenuScene()
    {
        SceneManager.LoadScene(StringTable.dpf());
    }
    public void LoadGameScene()
    {
        SceneManager.LoadScene(StringTable.dpg());
    }
    /// <summary>
    /// The index comes from the dph() file, and 0 or 1 selects dpi() or dpj(). A missing file or a
    /// non-int[] payload throws just as it does in Instruction.
    /// </summary>
    public void OpenSavedLinkSecondary()
    {
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.dph(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.dpi());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.dpj());
        }
    }
    /// <summary>
    /// Reads its own dpm() file; index 0 opens dpn() and index 1 opens dpo().
    /// </summary>
    public void OpenSavedLinkTertiary()
    {
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.dpm(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.dpn());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.dpo());
        }
    }
    /// <summary>
    /// Twelve check-then-create steps over consecutive StringTable entries, each testing one entry
    /// and creating the entry that follows it, with the same concatenation rule as
    /// CreateStorageFolders.
    /// </summary>
    public void CreateLevelFolders()
    {
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpp()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dpq());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpr()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dps());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpt()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dpu());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpv()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dpw());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpx()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dpy());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dpz()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqa());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqb()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqc());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqd()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqe());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqf()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqg());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqh()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqi());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqj()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqk());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dql()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqm());
        }
    }
    /// <summary>
    /// A fourth batch of twelve folders from the dqn() to drk() entries, built exactly like
    /// CreateLevelFolders.
    /// </summary>
    public void CreateAssetFolders()
    {
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqn()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqo());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqp()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqq());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqr()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqs());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqt()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqu());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqv()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqw());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqx()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dqy());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.dqz()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dra());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.drb()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.drc());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.drd()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dre());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.drf()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.drg());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.drh()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.dri());
        }
        if (!Directory.Exists(Application.persistentDataPath + StringTable.drj()))
        {
            Directory.CreateDirectory(Application.persistentDataPath + StringTable.drk());
        }
    }
    /// <summary>
    /// Reads the drl() file; 0 opens drm(), 1 opens drn(), and any other value opens nothing.
    /// </summary>
    public void OpenSavedLinkFallback()
    {
        int[] numberint = new int[1];
        FileStream dataStreaml = new FileStream(Application.persistentDataPath + StringTable.drl(), FileMode.Open);
        numberint = (int[])new BinaryFormatter { Binder = new LanguageIndexBinder() }.Deserialize(dataStreaml);
        dataStreaml.Close();
        numberL = numberint[0];
        if (numberL == 0)
        {
            Application.OpenURL(StringTable.drm());
        }
        if (numberL == 1)
        {
            Application.OpenURL(StringTable.drn());
        }
    }
    public void RunMenu()
    {
        SceneManager.LoadScene(StringTable.dpb());
    }

    /// <summary>
    /// Resolves each type named in the stream by joining the type and assembly names and calling
    /// Type.GetType. Only a resolved int[] is returned; anything else throws
    /// SerializationException, and none of the link methods catches it.
    /// </summary>
    private sealed class LanguageIndexBinder : SerializationBinder
    {
        public override System.Type BindToType(string assemblyName, string typeName)
        {
            // This Type.GetType overload returns null for a name it cannot resolve, and null fails
            // the int[] comparison, so an unknown name also reaches the throw below.
            System.Type type = System.Type.GetType(typeName + ", " + assemblyName);
            if (type == typeof(int[]))
            {
                return type;
            }
            throw new SerializationException("Unexpected type in language file: " + typeName);
        }
    }
}

// The start: does the engine's part (Unity can't be had here). Loads the menu scene, runs the frame loop and reads the
// user's actions from standard input, one a line:
//   set Object.Field value    type into a field, pick a dropdown index, tick a toggle
//   click Object.Method [args] press the button wired to that method
//   mouse X Y [click]         move the mouse to a screen pixel, click its left button there
//   press/release Mouse0..2 or a key | wheel D | hover Object|none   the user's hand, for the next frames
//   frames N | print Object.Field | tree | load Scene | quit
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Binding flags shared by Member's field and property lookup and by Click's method lookup.
    /// They reach public and non-public instance members, but not static ones.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The scene given as the first argument is loaded only if Opens accepts it; otherwise the
    /// scene named by StringTable.dpf() is loaded. Two frames run before the first command is read.
    /// </summary>
    public static void Main(string[] args)
    {
        Scenes.Register();
        SceneManager.LoadScene(args.Length > 0 && Opens(args[0]) ? args[0] : Localization.StringTable.dpf());
        Frames(2);
        string line;
        // Reading stops at end of input or once the engine is quitting. A failing command doesn't
        // end the loop: its message is printed after "! ", unwrapping one InnerException so
        // reflection's TargetInvocationException shows the real error.
        while (!Engine.quitting && (line = Console.ReadLine()) != null)
        {
            try { Run(line.Trim()); }
            catch (Exception e) { Console.WriteLine("! " + (e.InnerException ?? e).Message); }
        }
        // Reaching end of input also shuts the engine down, but only if no command has already
        // quit it.
        if (!Engine.quitting) Engine.Quit();
    }

    /// <summary>
    /// Words are split on single spaces with empties dropped, and lines starting with "#" are
    /// skipped. Everything from the third word on is rejoined with one space, so "set A.text  two
    /// words" writes "two words". A missing second word throws IndexOutOfRange, which Main prints.
    /// </summary>
    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        string rest = words.Length > 2 ? string.Join(" ", words.Skip(2)) : "";
        // Commands that break out of the switch are followed by exactly one Engine.Frame. Commands
        // that return (frames, tree, load, quit, unknown) run no extra frame.
        switch (words[0])
        {
            case "set": Set(words[1], rest); break;
            case "click": Click(words[1], words.Skip(2).ToArray()); break;
            case "print": Console.WriteLine(words[1] + " = " + Show(Find(words[1]))); break;
            case "mouse": Mouse(words); break;
            case "press": Input.Press(Key(words[1])); break;
            case "release": Input.Release(Key(words[1])); break;
            // The wheel value is the vertical scroll and is parsed with the invariant culture, so
            // "wheel -1.5" works under any locale.
            case "wheel": Input.mouseScrollDelta = new Vector2(0, float.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "hover": Hover(words[1]); break;
            case "frames": Frames(int.Parse(words[1])); return;
            case "tree": foreach (GameObject g in Engine.RootObjects) Tree(g, ""); return;
            // A scene that Opens refuses is not loaded at all. An accepted one gets two frames to
            // come up.
            case "load": if (Opens(words[1])) { SceneManager.LoadScene(words[1]); Frames(2); } return;
            case "quit": Engine.Quit(); return;
            default: Console.WriteLine("! unknown command " + words[0]); return;
        }
        Engine.Frame();
    }

    // The editor opens only as the menu opens it: RunBIM, which the licence gate keeps shut without a valid licence.
    static bool Opens(string scene)
    {
        // Every scene name passes except the one StringTable.dor() returns; that one prints a hint
        // and is refused.
        if (scene != Localization.StringTable.dor()) return true;
        Console.WriteLine("! " + scene + " opens only from the menu, past the licence: click MenuController.RunEdotor");
        return false;
    }

    // Mouse0..Mouse2 are the mouse buttons, anything else a key.
    static object Key(string name) => name.StartsWith("Mouse") ? int.Parse(name.Substring(5)) : (object)Enum.Parse<KeyCode>(name);

    // The pointer moves onto a UI element (or off all of them: none), as the event system tells its handlers.
    static GameObject hovered;
    static void Hover(string name)
    {
        var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
        // Exit handlers of the previous object run before enter handlers of the new one. Both
        // receive the same event data at the current mouse position. A destroyed object counts as
        // false here.
        if (hovered) foreach (IPointerExitHandler h in hovered.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
        hovered = name == "none" ? null : Object(name);
        if (hovered) foreach (IPointerEnterHandler h in hovered.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
    }

    static void Mouse(string[] words)
    {
        // Coordinates are parsed with the invariant culture.
        Input.mousePosition = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0f);
        // Any fourth word makes this a click. The button is held for one frame and released, and
        // Run then adds one more frame. So "mouse 100 200 click" gives a press frame and a release
        // frame at (100, 200).
        if (words.Length < 4) return;
        Input.Press(0);
        Engine.Frame();
        Input.Release(0);
    }

    // Frames at about 60 a second, as the engine runs them.
    static void Frames(int n)
    {
        // The loop stops early if a frame starts quitting. The 16 ms sleep spaces the frames.
        for (int i = 0; i < n && !Engine.quitting; i++)
        {
            Engine.Frame();
            System.Threading.Thread.Sleep(16);
        }
    }

    /// <summary>
    /// Searches every root and all its descendants, inactive ones included, comparing names
    /// exactly. When names repeat, the first object found wins; when none matches, it throws.
    /// </summary>
    static GameObject Object(string name) =>
        Engine.RootObjects.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject)
            .FirstOrDefault(g => g.name == name) ?? throw new ArgumentException("no object " + name);

    /// <summary>
    /// Only the first two dot-separated parts are used. Components are tried in the order
    /// GetComponents returns them, and a field is preferred over a property with the same name. The
    /// first component that has either one is the owner.
    /// </summary>
    static (object owner, MemberInfo member) Member(string path)
    {
        string[] p = path.Split('.');
        GameObject go = Object(p[0]);
        foreach (Component c in go.GetComponents())
        {
            MemberInfo m = (MemberInfo)c.GetType().GetField(p[1], All) ?? c.GetType().GetProperty(p[1], All);
            if (m != null) return (c, m);
        }
        throw new ArgumentException("no field " + path);
    }

    static object Find(string path)
    {
        // A path without a dot names the GameObject itself rather than a member.
        if (!path.Contains('.')) return Object(path);
        var (owner, m) = Member(path);
        return m is FieldInfo f ? f.GetValue(owner) : ((PropertyInfo)m).GetValue(owner);
    }

    static void Set(string path, string value)
    {
        object target = Find(path);
        // Controls are refused when not interactable, as they would be for a user. Otherwise the
        // control becomes the event system's selection before its value changes.
        if (target is Selectable s)
        {
            if (!s.interactable) { Console.WriteLine("! " + path + " is not interactable"); return; }
            EventSystem.current?.SetSelectedGameObject(s.gameObject);
        }
        // When the member holds a UI control, the value goes into the control, which can fire its
        // change listeners; a dropdown gets an index ("2" picks the third option). Any other
        // value, including null, falls through to be written into the member itself.
        switch (target)
        {
            case Dropdown d: d.value = int.Parse(value); return;
            case TMP_Dropdown d: d.value = int.Parse(value); return;
            case Toggle t: t.isOn = bool.Parse(value); return;
            case Slider sl: sl.value = float.Parse(value, CultureInfo.InvariantCulture); return;
            case TMP_InputField i: i.text = value; return;
            case InputField i: i.text = value; return;
            case Text t: t.text = value; return;
            case TMP_Text t: t.text = value; return;
        }
        var (owner, m) = Member(path);
        // The text is converted with Convert.ChangeType and the invariant culture. For example,
        // "0.5" becomes a float or double field's value. Types that don't implement IConvertible
        // throw, and the error is printed.
        if (m is FieldInfo f) f.SetValue(owner, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
        else ((PropertyInfo)m).SetValue(owner, Convert.ChangeType(value, ((PropertyInfo)m).PropertyType, CultureInfo.InvariantCulture));
    }

    static void Click(string path, string[] args)
    {
        // A path found in Scenes.Wired is pressed through its button. The button must still exist,
        // be interactable and be active in the hierarchy. onClick.Invoke runs every listener on
        // it.
        if (Scenes.Wired.TryGetValue(path, out Button button))
        {
            if (!button || !button.interactable || !button.gameObject.activeInHierarchy) { Console.WriteLine("! the button of " + path + " is not interactable"); return; }
            button.onClick.Invoke();
            return;
        }
        string[] p = path.Split('.');
        foreach (Component c in Object(p[0]).GetComponents())
        {
            // Without a wired button, the first method with that name and as many parameters as
            // arguments is called. For "click X.Foo 3 0.5", a two-parameter Foo gets "3" and "0.5"
            // converted to its parameter types.
            MethodInfo m = c.GetType().GetMethods(All).FirstOrDefault(x => x.Name == p[1] && x.GetParameters().Length == args.Length);
            if (m == null) continue;
            object[] values = m.GetParameters().Select((q, i) => Convert.ChangeType(args[i], q.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object result = m.Invoke(c, values);
            // A method that returns an IEnumerator is only a coroutine body, so it is started on
            // the same component to actually run.
            if (result is System.Collections.IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
            return;
        }
        throw new ArgumentException("no method " + path);
    }

    static string Show(object o)
    {
        // Case order matters: RawImage is tested before Image, and the Component case catches
        // whatever the specific cases miss. A destroyed Unity object prints "destroyed" instead of
        // throwing.
        switch (o)
        {
            case null: return "null";
            // A GameObject prints active or inactive, then its quoted texts, then each Button and
            // Image on it in component order. For example: active "OK" color=… interactable=True.
            case GameObject g: return !g ? "destroyed" : (g.activeInHierarchy ? "active" : "inactive") + Texts(g)
                + string.Concat(g.GetComponents().Where(c => c is Button || c is Image).Select(c => " " + Show(c)));
            case Button b: return b ? "interactable=" + b.interactable : "destroyed";
            case Toggle t: return "isOn=" + t.isOn + " interactable=" + t.interactable;
            case Dropdown d: return d.value.ToString();
            case TMP_Dropdown d: return d.value.ToString();
            case Slider s: return s.value.ToString(CultureInfo.InvariantCulture);
            case TMP_InputField i: return i.text;
            case Text t: return t.text;
            case TMP_Text t: return t.text;
            case RawImage r: return r.texture ? "texture " + r.texture.width + "x" + r.texture.height : "no texture";
            case Image i: return "color=" + i.color;
            case Component c: return c ? c.GetType().Name + " on " + c.gameObject.name : "destroyed";
            default: return Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }

    static string Texts(GameObject g)
    {
        // TextMeshPro texts come first, then legacy Text. Inactive children count, empty strings
        // are skipped, and ["A", "B"] becomes ‘ "A" "B"’. With no texts, nothing is added.
        var texts = g.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text)
            .Concat(g.GetComponentsInChildren<Text>(true).Select(t => t.text)).Where(t => t != "").ToList();
        return texts.Count == 0 ? "" : " \"" + string.Join("\" \"", texts) + "\"";
    }

    static void Tree(GameObject g, string indent)
    {
        // Transform is left out because every object has one. The inactive mark reflects only the
        // object's own activeSelf, not its parents'.
        string components = string.Join(", ", g.GetComponents().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
        Console.WriteLine(indent + g.name + (g.activeSelf ? "" : " (inactive)") + (components == "" ? "" : " [" + components + "]"));
        // Iterating the transform yields the direct children, inactive ones included. Each level
        // adds two spaces of indent.
        foreach (Transform child in g.transform) Tree(child.gameObject, indent + "  ");
    }
}

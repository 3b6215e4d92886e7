// Stand-in for the Unity engine's UI (not Unity's code): widgets that hold their state and fire their events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) => listeners.Add(a);
        public void RemoveListener(Action a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void RemoveListener(Action<T> a) => listeners.Remove(a);
        public void Invoke(T v) { foreach (Action<T> a in listeners.ToArray()) a(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        void OnEnable() { current = this; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        // The pointer is over a UI element when the host says so (nothing is laid out here).
        public static bool pointerOverUI;
        public bool IsPointerOverGameObject() => pointerOverUI;
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class CanvasRenderer : Component { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public int verticesDirty;

        protected virtual void Awake() { }
        /// <summary>
        /// This stub only counts the calls; in Unity the call queues a mesh rebuild that later runs
        /// OnPopulateMesh, which nothing in this stub ever calls.
        /// </summary>
        public void SetVerticesDirty() => verticesDirty++;
        /// <summary>
        /// The stub returns the plain rect, or a fixed 100 by 100 when there is no RectTransform;
        /// Unity snaps the rect to pixels on a pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => (transform as RectTransform)?.rect ?? new Rect(0, 0, 100, 100);
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// This is a plain field, so any number is kept, while Unity's fillAmount clamps what is
        /// set to 0..1.
        /// </summary>
        public float fillAmount = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public class VertexHelper
    {
        public readonly List<UIVertex> vertices = new List<UIVertex>();
        public readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
        public Image image => GetComponent<Image>();
    }

    public class Toggle : Selectable
    {
        bool on;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class Slider : Selectable
    {
        float v;
        /// <summary>
        /// Changing these limits leaves the current value as it is here, whereas Unity's Slider
        /// re-clamps its value and may fire onValueChanged.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => v;
            set { float c = Clamp(value); if (v == c) return; v = c; onValueChanged.Invoke(c); }
        }
        public void SetValueWithoutNotify(float value) => v = Clamp(value);
        float Clamp(float f) { f = Mathf.Clamp(f, minValue, maxValue); return wholeNumbers ? Mathf.Round(f) : f; }
    }

    public class Dropdown : Selectable
    {
        int v;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
        public List<OptionData> options = new List<OptionData>();
        public int value
        {
            get => v;
            // Any index is kept and announced here, even one past the options, while Unity's
            // Dropdown clamps it to the options and refreshes its caption.
            set { if (v == value) return; v = value; onValueChanged.Invoke(value); }
        }
        public void SetValueWithoutNotify(int value) => v = value;
        public void AddOptions(List<string> o) => options.AddRange(o.Select(t => new OptionData(t)));
        public void AddOptions(List<OptionData> o) => options.AddRange(o);
        public void ClearOptions() { options.Clear(); v = 0; }
        public void RefreshShownValue() { }

        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
    }

    public class InputField : Selectable
    {
        string t = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>(), onEndEdit = new UnityEvent<string>();
        public string text
        {
            get => t;
            set { if (t == value) return; t = value ?? ""; onValueChanged.Invoke(t); }
        }
    }
}

// The "Unity UI Extensions" asset's two-handle slider, used as a progress bar.
namespace UnityEngine.UI.Extensions
{
    public class RangeSlider : Selectable
    {
        public float LowValue, HighValue;
        public void elp(float low, float high) => SetValueWithoutNotify(low, high);

        public void SetValueWithoutNotify(float low, float high)
        {
            LowValue = low;
            HighValue = high;
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, Midline, BottomLeft, Bottom, BottomRight }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public bool enableAutoSizing;
        public UnityEngine.RectTransform rectTransform => GetComponent<UnityEngine.RectTransform>() ?? gameObject.AddComponent<UnityEngine.RectTransform>();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    // Text in the world (a mesh of its own in Unity).
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder;
        public bool enableAutoSizing;
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public UnityEngine.Color outlineColor;
    }

    public class TMP_InputField : Selectable
    {
        string t = "";
        public UnityEngine.Events.UnityEvent<string> onValueChanged = new UnityEngine.Events.UnityEvent<string>(), onEndEdit = new UnityEngine.Events.UnityEvent<string>();
        public ContentType contentType;
        public LineType lineType;
        public bool readOnly, richText = true;
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public int characterLimit;
        public string text
        {
            get => t;
            // The text is taken whole here, and characterLimit and contentType are not applied;
            // TextMesh Pro's input field cuts the text to characterLimit when that is above zero.
            set { if (t == value) return; t = value ?? ""; onValueChanged.Invoke(t); }
        }
        public void SetTextWithoutNotify(string value) => t = value ?? "";
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
    }

    public class TMP_Dropdown : Selectable
    {
        int v;
        public UnityEngine.Events.UnityEvent<int> onValueChanged = new UnityEngine.Events.UnityEvent<int>();
        public List<OptionData> options = new List<OptionData>();
        public int value
        {
            get => v;
            // As in Dropdown above, any index is kept here, while TextMesh Pro's dropdown clamps
            // it to the range of its options.
            set { if (v == value) return; v = value; onValueChanged.Invoke(value); }
        }
        public void SetValueWithoutNotify(int value) => v = value;
        public void AddOptions(List<string> o) => options.AddRange(o.Select(t => new OptionData(t)));
        public void AddOptions(List<OptionData> o) => options.AddRange(o);
        public void ClearOptions() { options.Clear(); v = 0; }
        public void RefreshShownValue() { }

        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
    }
}

namespace UnityEngine.UI.Extensions
{
    // The two-axis slider of the UI Extensions package: its values, 0..1 on each axis.
    public class BoxSlider : Selectable
    {
        public float ValueX;
        public float ValueY;
    }
}

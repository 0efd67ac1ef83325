// Stand-in for Unity's UI, event and event-system modules (UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems): controls keep what the mod sets; Button.onClick, InputField and
// Slider events fire as the engine fires them, never from the *WithoutNotify calls; text is
// measured at a fixed width per character; SetVerticesDirty runs OnPopulateMesh at once. Used
// only to build and run here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component { }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public sealed class TextGenerator
    {
        /// <summary>
        /// Every character is 0.6 of the font size wide.
        /// </summary>
        internal const float CharacterWidth = .6f;
        public float GetPreferredWidth(string text, TextGenerationSettings settings)
        {
            return (text ?? "").Length * settings.fontSize * CharacterWidth;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke() { foreach (UnityAction listener in _listeners.ToArray()) listener(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> listener in _listeners.ToArray()) listener(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public bool IsActive() { return isActiveAndEnabled; }
    }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public bool alreadySelecting { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This stub only records the object. Unity also sends deselect and select events, and
        /// alreadySelecting here stays false.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }

    public sealed class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
        /// <summary>
        /// This stub does nothing here, while Unity marks the event as used.
        /// </summary>
        public void Use() { }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<int> _indices = new List<int>();
        public int currentVertCount { get { return _positions.Count; } }
        public void Clear() { _positions.Clear(); _colors.Clear(); _indices.Clear(); }
        /// <summary>
        /// The uv0 argument is dropped in this stub, while Unity stores it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { _positions.Add(position); _colors.Add(color); }
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        public void SetVerticesDirty() { OnPopulateMesh(new VertexHelper()); }
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get { return _text; } set { _text = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool supportColorText { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// This is fixed at 1 in this stub; in Unity it follows the canvas scale factor.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }
        public TextGenerator cachedTextGeneratorForLayout { get; } = new TextGenerator();
        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { fontSize = fontSize, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow };
        }
        private string Plain { get { return supportRichText ? System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "") : text; } }
        public float preferredWidth
        {
            get { return Plain.Split('\n').Max(line => cachedTextGeneratorForLayout.GetPreferredWidth(line, GetGenerationSettings(Vector2.zero))); }
        }
        /// <summary>
        /// Lines wrap at the rectangle's width; each line is 1.2 font sizes tall.
        /// </summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform.rect.width, characters = Mathf.Max(1f, width / (fontSize * TextGenerator.CharacterWidth));
                int lines = Plain.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / characters)));
                return lines * fontSize * 1.2f * lineSpacing;
            }
        }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public virtual bool IsInteractable() { return interactable; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// A left click on an active, interactable button runs its listeners.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        private string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get { return _text; }
            set { if (Change(value)) onValueChanged.Invoke(_text); }
        }
        public void SetTextWithoutNotify(string input) { Change(input); }
        private bool Change(string value)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == _text) return false;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            return true;
        }
        /// <summary>
        /// Focus is immediate in this stub, while Unity activates the field on its next update.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }
        /// <summary>
        /// Ending the edit of a focused field sends onEndEdit.
        /// </summary>
        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value
        {
            get { return _value; }
            set { if (Set(value)) onValueChanged.Invoke(_value); }
        }
        public void SetValueWithoutNotify(float input) { Set(input); }
        private bool Set(float input)
        {
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) next = (float)Math.Round(next);
            if (next == _value) return false;
            _value = next;
            return true;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        /// <summary>
        /// This stub only stores the value; in Unity setting it moves the content.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }

    public class RectMask2D : UIBehaviour { }
}

// Stand-in for the Unity engine (UnityEngine): objects that keep what the mod sets, a plain
// hierarchy of GameObjects and components with their Awake/OnEnable/OnDisable/OnDestroy
// messages, rectangles laid out from size, anchors and parent, PNG decoding through
// StbImageSharp, and Input and Time set by the host each frame. Used only to build and run here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives the mod's UI code the engine behaviour it relies on; beyond the differences noted
    /// below, the engine message order, the anchor-based sizes and the PNG rows match what the
    /// engine gives.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum KeyCode { None = 0, Escape = 27, F8 = 289 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once rather than at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!(obj is null) && !obj.destroyed) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equal to null here, unlike
        /// Unity, whose Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        /// <summary>
        /// Gives just the name, whereas Unity appends the type in parentheses.
        /// </summary>
        public override string ToString() { return name; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Any(type => typeof(RectTransform).IsAssignableFrom(type)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Activate(true);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) Propagate(activeInHierarchy);
        }

        /// <summary>
        /// Sends OnEnable or OnDisable to every enabled behaviour whose object changed state.
        /// </summary>
        internal void Propagate(bool active)
        {
            foreach (Component component in components.ToArray())
                if (component is Behaviour behaviour) behaviour.Activate(active);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.Propagate(active);
        }

        internal override void DestroyNow()
        {
            if (activeInHierarchy) Propagate(false);
            DestroyTree();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            transform.parentTransform = null;
        }
        private void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.awoken) behaviour.SendMessage("OnDestroy");
                component.destroyed = true;
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject.transform; } }
        /// <summary>
        /// The name is copied once when the component is attached, so renaming the GameObject later
        /// leaves the component's name unchanged, unlike Unity, where a component's name always
        /// reads its GameObject's name.
        /// </summary>
        internal virtual void Attach(GameObject owner) { _gameObject = owner; name = owner.name; }
        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
        internal override void DestroyNow()
        {
            if (this is Behaviour behaviour)
            {
                behaviour.Activate(false);
                if (behaviour.awoken) behaviour.SendMessage("OnDestroy");
            }
            _gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken, running;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; if (gameObject.activeInHierarchy) Activate(value); }
        }
        public bool isActiveAndEnabled { get { return _enabled && gameObject.activeInHierarchy; } }

        /// <summary>
        /// Awake comes with the first activation, then OnEnable; OnDisable when it stops.
        /// </summary>
        internal void Activate(bool active)
        {
            if (active && !awoken) { awoken = true; SendMessage("Awake"); }
            active &= _enabled;
            if (active == running) return;
            running = active;
            SendMessage(active ? "OnEnable" : "OnDisable");
        }

        /// <summary>
        /// Calls the engine message of that name, private or not, as the engine does.
        /// </summary>
        public void SendMessage(string message)
        {
            // Only this behaviour's own methods are searched, up to but not including Behaviour;
            // Unity's SendMessage reaches every MonoBehaviour on the GameObject and by default
            // logs an error when no receiver exists, while here a missing method is skipped
            // silently.
            for (Type type = GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException exception) { Debug.LogError(exception.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// worldPositionStays is ignored: local values are kept as they are, whereas Unity with
        /// true adjusts them so the world position, rotation and scale stay the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool before = gameObject.activeInHierarchy;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            if (before != gameObject.activeInHierarchy) gameObject.Propagate(gameObject.activeInHierarchy);
        }
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
        /// <summary>
        /// Finds a child by name, or a descendant by a path of names joined with '/'.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Vector2 ParentSize { get { return parent is RectTransform rect ? rect.rect.size : Vector2.zero; } }
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize;
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - (anchorMax.x - anchorMin.x) * parentSize.x, sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - (anchorMax.y - anchorMin.y) * parentSize.y);
        }

        /// <summary>
        /// Where this rectangle's pivot sits in its parent's space.
        /// </summary>
        private Vector2 LocalPosition
        {
            get
            {
                if (!(parent is RectTransform rectParent)) return Vector2.zero;
                Rect area = rectParent.rect;
                return new Vector2(area.xMin + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.yMin + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y)) + anchoredPosition;
            }
        }
        /// <summary>
        /// The top rectangle is the screen, with its lower-left corner at 0, 0.
        /// </summary>
        internal Vector2 ToScreen(Vector2 point)
        {
            if (!(parent is RectTransform rectParent)) return point - rect.min;
            return rectParent.ToScreen(LocalPosition + new Vector2(point.x * localScale.x, point.y * localScale.y));
        }
        internal Vector2 FromScreen(Vector2 screen)
        {
            if (!(parent is RectTransform rectParent)) return screen + rect.min;
            Vector2 local = rectParent.FromScreen(screen) - LocalPosition;
            return new Vector2(local.x / localScale.x, local.y / localScale.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and no rotation is applied, so this matches Unity only
        /// for unrotated rectangles laid out as a screen-space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 low = rect.ToScreen(rect.rect.min), high = rect.ToScreen(rect.rect.max);
            return screenPoint.x >= low.x && screenPoint.x <= high.x && screenPoint.y >= low.y && screenPoint.y <= high.y;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Always reports success, while Unity can return false when the screen point's ray
            // does not meet the rectangle's plane through the given camera.
            localPoint = rect.FromScreen(screenPoint);
            return true;
        }
    }

    public class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class Material : Object { }
    public class Font : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 min { get { return new Vector2(x, y); } }
        public Vector2 max { get { return new Vector2(xMax, yMax); } }
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }
        internal static byte ToByte(float value) { return (byte)Math.Round(Mathf.Clamp01(value) * 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return Color.ToByte(color.r).ToString("X2") + Color.ToByte(color.g).ToString("X2") + Color.ToByte(color.b).ToString("X2");
        }
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = Color.white;
            // Only "#RRGGBB" and "#RRGGBBAA" are accepted; Unity also takes the short "#RGB" and
            // "#RGBA" forms and named colours such as "red".
            if (html == null || !html.StartsWith("#") || (html.Length != 7 && html.Length != 9)) return false;
            if (!uint.TryParse(html.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            if (html.Length == 7) value = value << 8 | 0xFF;
            color = new Color((value >> 24) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        /// <summary>
        /// With no values LINQ's Min throws here, whereas Unity returns 0 for an empty array.
        /// </summary>
        public static float Min(params float[] values) { return values.Min(); }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Ceil(float value) { return (float)Math.Ceiling(value); }
        public static int RoundToInt(float value) { return (int)Math.Round(value, MidpointRounding.ToEven); }
    }

    /// <summary>
    /// The keys the host holds down for this frame and the pointer position.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _pixels = new Color32[width * height];
        }

        /// <summary>
        /// Decodes a PNG; rows are kept bottom-up, as the engine keeps them.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int source = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            width = image.Width; height = image.Height; _pixels = pixels;
            return true;
        }
        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { _pixels = (Color32[])colors.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixelsPerUnit are dropped and the sprite keeps only its texture,
            // unlike Unity, whose sprite records them and exposes them through its rect and pivot.
            return new Sprite { texture = texture };
        }
    }
}

/*
 * Builds plugin UI elements that borrow the running game's font and image styles while keeping
 * every graphic on the default UGUI material. The constructor must run after the game UI exists:
 * it throws when the root, the game UI or the template windows are missing, and otherwise captures
 * the shared parent, the font and up to three template images. Root creates a centred top-level
 * panel under that parent. The other builders create child elements through Place, which pins them
 * to their parent's top-left corner with y measured downward. Template images may be null, and
 * CopyImageStyle then leaves the element's own colour and sprite unchanged.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELROVAN.UI
{
    /// <summary>
    /// Holds only captured references, so one instance can build any number of elements while the
    /// game UI it read from stays alive.
    /// </summary>
    internal sealed class NativeUiFactory
    {
        // 游戏原生菜单容器；升级等模态窗口会出现在它之后。
        internal readonly Transform Parent;

        /// <summary>
        /// Used by every Text so plugin labels render with the game's font, and checked non-null in
        /// the constructor.
        /// </summary>
        private readonly Font _font;
        /// <summary>
        /// The three template images may be null; CopyImageStyle skips a null source, so a missing
        /// template only means plain coloured rectangles.
        /// </summary>
        private readonly Image _panelStyle;
        private readonly Image _shadowStyle;
        private readonly Image _buttonStyle;

        internal NativeUiFactory()
        {
            // The order of these checks means each later dereference of uiGame and the template
            // windows runs only once its owner is known to exist.
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null)
                throw new System.InvalidOperationException("请先进入游戏，再打开 MELROVAN。");

            var uiGame = UIRoot.instance.uiGame;
            if (uiGame.inserterWindow == null || uiGame.assemblerWindow == null || uiGame.assemblerWindow.stateText == null)
                throw new System.InvalidOperationException("原版窗口模板尚未就绪。");

            // Every Root created by this factory becomes a sibling of the inserter window.
            Parent = uiGame.inserterWindow.transform.parent;
            var text = uiGame.assemblerWindow.stateText;
            _font = text.font;
            if (_font == null)
                throw new System.InvalidOperationException("无法取得原版字体。");
            _panelStyle = FindImage(uiGame.inserterWindow.transform, "panel-bg");
            _shadowStyle = FindImage(uiGame.inserterWindow.transform, "shadow");
            // The button template is optional, so a missing statistics panel does not stop
            // construction.
            if (uiGame.statWindow != null &&
                uiGame.statWindow.performancePanelUI != null &&
                uiGame.statWindow.performancePanelUI.cpuActiveButton != null)
                _buttonStyle = uiGame.statWindow.performancePanelUI.cpuActiveButton.GetComponent<Image>();
        }

        /// <summary>
        /// Returns null when the named child or its Image is absent; callers pass that on to
        /// CopyImageStyle, which then does nothing.
        /// </summary>
        private static Image FindImage(Transform parent, string path)
        {
            var child = parent.Find(path);
                return child == null ? null : child.GetComponent<Image>();        }

        /// <summary>
        /// The centre anchor and pivot put the panel in the middle of the parent at zero offset.
        /// Moving it to the last sibling draws it above the native windows already there.
        /// </summary>
        internal RectTransform Root(string name, float width, float height)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = Parent.gameObject.layer }.transform;
            rect.SetParent(Parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.SetAsLastSibling();
            return rect;
        }

        /// <summary>
        /// Without a shadow this makes two stacked images at the same rectangle: the opaque
        /// backdrop first, then the styled panel above it. The shadow variant is a single dark
        /// image that does not catch the pointer.
        /// </summary>
        internal Image WindowBackground(
            Transform parent,
            bool shadow,
            float x,
            float y,
            float width,
            float height)
        {
            if (!shadow)
            {
                // 半透明游戏背景不遮蔽全息图；这个不透明层吸收无效区域点击、拖动和滚轮。
                var backdrop = Image("solid-background", parent, x, y, width, height, new Color(0.025f, 0.04f, 0.055f, 0.98f));
                backdrop.raycastTarget = true;
            }
            // When a template exists, CopyImageStyle overwrites the colour chosen here with the
            // template's colour.
            var image = Image(shadow ? "shadow" : "panel-bg", parent, x, y, width, height,
                shadow ? new Color(0f, 0f, 0f, 0.45f) : new Color(0.055f, 0.075f, 0.09f, 0.98f));
            CopyImageStyle(shadow ? _shadowStyle : _panelStyle, image);
            image.raycastTarget = !shadow;
            return image;
        }

        /// <summary>
        /// Images start with raycastTarget off, so they ignore the pointer until a caller enables
        /// it, as WindowBackground, Button, QuantityInput and Slider do.
        /// </summary>
        internal Image Image(string name, Transform parent, float x, float y, float width, float height, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Place((RectTransform)obj.transform, parent, x, y, width, height);
            var image = obj.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        internal Image Image(string name, Transform parent, float x, float y, float width, float height)
        {
            return Image(name, parent, x, y, width, height, Color.white);
        }

        // 可裁剪/可滚动的内容容器。
        internal RectTransform Container(string name, Transform parent, float x, float y, float width, float height)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            Place((RectTransform)obj.transform, parent, x, y, width, height);
            return (RectTransform)obj.transform;
        }

        internal Text Text(
            string name,
            Transform parent,
            float x,
            float y,
            float width,
            float height,
            string value,
            int size = 14,
            Color? color = null,
            TextAnchor alignment = TextAnchor.UpperLeft)
        {
            // The Text is read back through GetComponent<Text>, so the LocalizedText component
            // added here must be a Text for the setup below to work.
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(LocalizedText));
            Place((RectTransform)obj.transform, parent, x, y, width, height);
            var text = obj.GetComponent<Text>();
            text.font = _font;
            text.material = null; // UGUI DefaultMaterial：不直接引用游戏主程序中的 ShaderUtils 类型。
            text.fontSize = size;
            text.fontStyle = FontStyle.Normal;
            var source = color ?? new Color(0.78f, 0.84f, 0.89f, 1f);
            // Each RGB channel is capped at 0.85 and alpha is kept, so text is never drawn at full
            // brightness. Color.white becomes (0.85, 0.85, 0.85, 1), and the default (0.78, 0.84,
            // 0.89) has only blue lowered, to 0.85.
            text.color = new Color(Mathf.Min(0.85f, source.r), Mathf.Min(0.85f, source.g), Mathf.Min(0.85f, source.b), source.a);
            text.alignment = alignment;
            // 游戏原版 ShaderUtils.uiTextShader 含 _MainTex 数组引用，
            // 显式材质会被 Unity UI 直接接管并在远程显示驱动下触发 SetTexture 的 GPU 保留字 hang。
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            // Because rich text is off, markup such as the colour tag from DirectionText shows as
            // literal characters in labels made here.
            text.supportRichText = false;
            text.text = value;
            return text;
        }

        // 做多/做空携带红涨绿跌语义；其他文本保持中性色。
        internal static string DirectionText(string direction)
        {
            // Any other string, including null, is returned unchanged without markup.
            if (direction != "做多" && direction != "做空")
                return direction;
            var color = direction == "做多" ? MarketCandleGraphic.Rising : MarketCandleGraphic.Falling;
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + direction + "</color>";
        }

        /// <summary>
        /// The button's own colour is the accent. Its tint colours are multipliers on that colour,
        /// so white for normal and highlighted leaves the accent as is, and the pressed and
        /// disabled values darken it.
        /// </summary>
        internal Button Button(string name, Transform parent, float x, float y, float width, float height, string label, UnityAction action, Color? accent = null)
        {
            var visual = Image(name, parent, x, y, width, height, new Color(0.14f, 0.22f, 0.27f, 1f));
            CopyImageStyle(_buttonStyle, visual);
            visual.color = accent ?? new Color(0.32f, 0.48f, 0.55f, 0.9f);
            visual.raycastTarget = true;
            var button = visual.gameObject.AddComponent<Button>();
            button.targetGraphic = visual;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.75f, 0.83f, 0.87f, 1f);
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.45f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // A fresh event replaces whatever the component started with, so the button has
            // exactly the one listener added here.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            // The label is inset 5 units on each side and 1 unit top and bottom, and best fit
            // shrinks long labels from 14 down to 10.
            var text = Text("label", visual.transform, 5f, 1f, width - 10f, height - 2f, label, 14, null, TextAnchor.MiddleCenter);
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = 14;
            return button;
        }

        /// <summary>
        /// Accepts integers of at most 10 characters on one line, and starts empty.
        /// </summary>
        internal InputField QuantityInput(Transform parent, float x, float y, float width, float height)
        {
            var background = Image("quantity-input", parent, x, y, width, height, new Color(0.015f, 0.03f, 0.04f, 0.95f));
            background.raycastTarget = true;
            // 运行时 ShaderSwitch.SwitchToComputerShader 会切换绝大部分 Image 材质，但文本材质的自定义代码存在游戏内置类型引用。
            // 这些输入框文本是本插件自己创建的 Text；使用 UGUI DefaultMaterial 可完全避开该切换边界，避免 SwitchToComputerShader 与输入 hang。
            var text = Text("text", background.transform, 9f, 1f, width - 18f, height - 2f, string.Empty, 18, null, TextAnchor.MiddleLeft);
            var input = background.gameObject.AddComponent<InputField>();
            input.targetGraphic = background;
            input.textComponent = text;
            input.contentType = InputField.ContentType.IntegerNumber;
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 10;
            input.caretColor = new Color(0.5f, 0.9f, 1f, 1f);
            input.customCaretColor = true;
            input.selectionColor = new Color(0.25f, 0.6f, 0.7f, 0.5f);
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            return input;
        }

        /// <summary>
        /// The Slider component sets the anchors of the fill and handle, so their size values act
        /// as offsets from the sliding area. For a height of 20 the fill gets 4 - 20 = -16, giving
        /// a bar 4 units tall that matches the track. The handle gets -6, making it 14 wide and 14
        /// tall.
        /// </summary>
        internal Slider Slider(string name, Transform parent, float x, float y, float width, float height, int minimum, int maximum, int value, UnityAction<float> changed)
        {
            // A fully transparent root that still catches the pointer, so clicks anywhere in the
            // slider's rectangle reach it.
            var root = Image(name, parent, x, y, width, height, new Color(0f, 0f, 0f, 0f));
            root.raycastTarget = true;
            Image("track", root.transform, 7f, height / 2f - 2f, width - 14f, 4f, new Color(0.17f, 0.27f, 0.32f, 1f));
            // The sliding area is inset 7 units on each side like the track, so the handle's
            // centre lines up with the track's ends.
            var area = Image("sliding-area", root.transform, 7f, 0f, width - 14f, height, Color.clear);
            var fill = Image("fill", area.transform, 0f, 0f, 0f, 4f - height, new Color(0.31f, 0.61f, 0.7f, 1f));
            var handle = Image("handle", area.transform, 0f, 0f, 14f, -6f, new Color(0.65f, 0.78f, 0.82f, 1f));
            ((RectTransform)fill.transform).pivot = new Vector2(0.5f, 0.5f);
            ((RectTransform)handle.transform).pivot = new Vector2(0.5f, 0.5f);
            var slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = handle;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = minimum;
            slider.maxValue = maximum;
            slider.wholeNumbers = true;
            // wholeNumbers is set before value, so the starting value is rounded to an integer
            // within minimum..maximum.
            slider.value = value;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.onValueChanged.AddListener(changed);
            return slider;
        }

        /// <summary>
        /// With anchor and pivot at the parent's top-left corner, (x, y) is the element's top-left
        /// offset with y growing downward. x = 6, y = 32 becomes anchoredPosition (6, -32). The
        /// child also takes the parent's layer so the same cameras render it.
        /// </summary>
        internal static void Place(RectTransform rect, Transform parent, float x, float y, float width, float height)
        {
            rect.gameObject.layer = parent.gameObject.layer;
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// With a null source the target keeps the colour, sprite and material it already had.
        /// </summary>
        private static void CopyImageStyle(Image source, Image target)
        {
            if (source == null)
                return;
            target.sprite = source.sprite;
            target.type = source.type;
            // 游戏 Image.material 字段控制运行时 ShaderSwitch 切换；借用面板 Material 会被整体改成 Hologram-UI/UI_TriPlanarTint，
            // 插件 UI 必须始终保持 UGUI DefaultMaterial。颜色/贴图/切图属性仍复制自原版 Image。
            target.material = null;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }
    }
}

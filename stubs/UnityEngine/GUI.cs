// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, GUIUtility).
// Nothing is drawn: each control is written as a line of text (GuiRecorder), and a click or typed
// text queued by StandIn.Host is handed to the control with that caption (or the first such after
// a named label or window title) or after that label. A vertical group inside a horizontal row is
// a column, written as lines of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        /// <summary>
        /// No real input ever reaches this; only the recorder's passes replace it, unlike Unity,
        /// which fills it from the mouse and keyboard for each OnGUI event.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public bool shift { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }
        public bool alt { get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); } }
        public bool control { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); } }
        public void Use() { type = EventType.Used; }
        /// <summary>The event's type; while another control holds the mouse, mouse events are Ignore for this one.</summary>
        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : type;
        }
    }

    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public GUIContent() { text = ""; tooltip = ""; }
        public GUIContent(string text) { this.text = text; tooltip = ""; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; text = ""; tooltip = ""; }
        /// <summary>
        /// A new instance is returned on every call, unlike Unity's single shared GUIContent.none.
        /// </summary>
        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextAnchor alignment;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            alignment = other.alignment; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }

        private float CharWidth { get { return (fontSize > 0 ? fontSize : 13) * 0.55f; } }
        private float LineHeight { get { return (fontSize > 0 ? fontSize : 13) * 1.35f; } }

        /// <summary>A fixed width a character, so sizes follow the text.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures the font's glyphs, but here width is the longest line's character
            // count times 0.55 of the font size (13 when unset); for example, "Hello" with no
            // padding is 5 × 7.15 = 35.75 wide and 17.55 high.
            int longest = 0, lines = 0;
            foreach (string line in (content.text ?? "").Split('\n')) { longest = Math.Max(longest, line.Length); lines++; }
            return new Vector2(longest * CharWidth + padding.horizontal, lines * LineHeight + padding.vertical);
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            int longestWord = 0;
            foreach (string word in (content.text ?? "").Split(' ', '\n')) longestWord = Math.Max(longestWord, word.Length);
            minWidth = (wordWrap ? longestWord : 0) * CharWidth + padding.horizontal;
            maxWidth = CalcSize(content).x;
            if (!wordWrap) minWidth = maxWidth;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            // Wrapping counts characters rather than breaking at words as Unity does; for example,
            // a width of 72 at the default size fits 10 characters, so a 25-character line takes
            // (25 + 9) / 10 = 3 lines.
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (string line in (content.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * LineHeight + padding.vertical;
        }

        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle { name = "box" }, label = new GUIStyle { name = "label", wordWrap = true },
            button = new GUIStyle { name = "button" }, toggle = new GUIStyle { name = "toggle" },
            textField = new GUIStyle { name = "textfield" }, textArea = new GUIStyle { name = "textarea" },
            window = new GUIStyle { name = "window" }, scrollView = new GUIStyle { name = "scrollview" },
            horizontalSlider = new GUIStyle { name = "horizontalslider" }, horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    /// <summary>The text of one OnGUI pass, and the click and typed text waiting for their control.</summary>
    internal static class GuiRecorder
    {
        internal static readonly List<string> Lines = new List<string>();
        private static readonly List<string> row = new List<string>();
        private static int horizontal;
        internal static string PendingClick;
        // A click may wait for a label or window title: then only a control drawn after it counts.
        internal static string PendingClickAfter;
        private static bool clickAfterSeen;
        private static EventType passType;
        internal static string PendingTypeLabel, PendingTypeText;
        private static string lastLabel;
        internal static string LastScreen = "";
        // A plain layout: each control one 22-pixel line, controls of a horizontal group side by
        // side, in the coordinates of the window being drawn.
        private const float LineHeight = 22f;
        private static float cursorX, cursorY, rowWidth = 400f;
        internal static Rect LastRect;

        internal static void BeginPass(EventType type, Vector2 mouse)
        {
            Event.current = new Event { type = type, mousePosition = mouse, button = 0 };
            passType = type;
            Lines.Clear(); row.Clear(); horizontal = 0; lastLabel = null; suspended.Clear();
            clickAfterSeen = PendingClickAfter == null;
            cursorX = 0f; cursorY = 0f; rowWidth = Screen.width;
        }

        internal static string EndPass()
        {
            FlushRow();
            // Like the click itself, the label it waits for lasts one frame; Repaint ends it.
            if (passType == EventType.Repaint) PendingClickAfter = null;
            LastScreen = string.Join("\n", Lines);
            return LastScreen;
        }

        private static string At(Rect? rect)
        {
            if (!rect.HasValue) return "";
            Rect r = rect.Value;
            return string.Format(CultureInfo.InvariantCulture, " @({0:0},{1:0},{2:0},{3:0})", r.x, r.y, r.width, r.height);
        }

        internal static void Add(string text, Rect? rect = null)
        {
            string item = text + At(rect);
            if (rect.HasValue) LastRect = rect.Value;
            else if (horizontal > 0) { LastRect = new Rect(cursorX, cursorY, text.Length * 7f + 16f, LineHeight - 2f); cursorX += LastRect.width + 4f; }
            else { LastRect = new Rect(4f, cursorY, rowWidth - 8f, LineHeight - 2f); cursorY += LineHeight; }
            if (horizontal > 0) row.Add(item);
            else Lines.Add(item);
        }

        internal static void Label(string text, Rect? rect = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            lastLabel = text;
            Seen(text);
            Add(text, rect);
        }

        internal static void Window(string title, Rect rect)
        {
            FlushRow();
            Lines.Add("=== " + title + " ===");
            Seen(title);
            cursorY = 20f; rowWidth = rect.width;
        }

        internal static void BeginHorizontal() { if (horizontal++ == 0) { row.Clear(); cursorX = 4f; } }
        internal static void EndHorizontal() { if (horizontal > 0 && --horizontal == 0) { FlushRow(); cursorY += LineHeight; } }
        // A vertical group inside a horizontal one is a column: its controls go on their own lines,
        // and the row goes on after it.
        private static readonly Stack<int> suspended = new Stack<int>();
        internal static void BeginVertical() { suspended.Push(horizontal); if (horizontal > 0) { FlushRow(); horizontal = 0; } }
        internal static void EndVertical()
        {
            if (suspended.Count == 0) return;
            FlushRow();
            horizontal = suspended.Pop();
            if (horizontal > 0) cursorX = 4f;
        }

        private static void Seen(string text)
        {
            if (PendingClickAfter != null && string.Equals(text.Trim(), PendingClickAfter, StringComparison.Ordinal)) clickAfterSeen = true;
        }

        private static void FlushRow()
        {
            if (row.Count > 0) Lines.Add(string.Join("  ", row));
            row.Clear();
        }

        /// <summary>True once, in the MouseUp pass, for the first control with the queued caption.</summary>
        internal static bool Clicked(string caption)
        {
            if (PendingClick == null || caption == null || Event.current.type != EventType.MouseUp || !clickAfterSeen) return false;
            if (!string.Equals(PendingClick, caption.Trim(), StringComparison.Ordinal)) return false;
            PendingClick = null; PendingClickAfter = null;
            return true;
        }

        internal static string Typed(string text)
        {
            if (PendingTypeLabel == null || lastLabel == null || Event.current.type != EventType.Layout) return text;
            if (!string.Equals(lastLabel.Trim(), PendingTypeLabel, StringComparison.Ordinal)) return text;
            PendingTypeLabel = null;
            return PendingTypeText;
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin defaultSkin;
        private static GUISkin current;
        public static GUISkin skin { get { return current ?? (current = defaultSkin ?? (defaultSkin = new GUISkin { name = "Default" })); } set { current = value; } }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        internal static string tooltipText = "";
        public static string tooltip { get { return tooltipText; } set { tooltipText = value ?? ""; } }

        /// <summary>
        /// Styles are ignored and nothing is drawn; the text is only recorded, and empty or null
        /// text records nothing.
        /// </summary>
        public static void Label(Rect position, string text) { GuiRecorder.Label(text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { GuiRecorder.Label(text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GuiRecorder.Label(content.text, position); }
        /// <summary>
        /// A box is recorded exactly like a label, with no frame.
        /// </summary>
        public static void Box(Rect position, string text) { GuiRecorder.Label(text, position); }
        public static void Box(Rect position, string text, GUIStyle style) { GuiRecorder.Label(text, position); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GuiRecorder.Label(content.text, position); }
        public static bool Button(Rect position, string text)
        {
            // The mouse never triggers this. It is true only in the MouseUp pass, when
            // StandIn.Host has queued a click whose caption equals this text after trimming.
            GuiRecorder.Add("[" + text + "]", position);
            return enabled && GuiRecorder.Clicked(text);
        }
        /// <summary>
        /// Texture drawing, window dragging and focus requests all do nothing here.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode) { }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusControl(string name) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            // The function runs inside this call, and the rect comes back unchanged, since a
            // window here can never be dragged.
            GuiRecorder.Window(text, clientRect);
            func(id);
            return clientRect;
        }

        /// <summary>
        /// Scroll views neither clip nor scroll, and the position comes back as given.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        private static int nextControl;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// The counter never resets, so a control gets a new ID on every pass, unlike Unity, where
        /// the same control gets the same ID within each event.
        /// </summary>
        public static int GetControlID(FocusType focus) { return ++nextControl; }
        public static int GetControlID(FocusType focus, Rect position) { return ++nextControl; }
        public static int GetControlID(int hint, FocusType focus) { return ++nextControl; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        /// <summary>
        /// The point comes back unchanged, unlike Unity, which offsets it by the current window and
        /// group.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return guiPoint; }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return screenPoint; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This rect comes from the recorder's plain 22-pixel line layout, not from Unity's real
        /// layout.
        /// </summary>
        public static Rect GetLastRect() { return GuiRecorder.LastRect; }
    }

    public class GUILayout
    {
        /// <summary>
        /// These options are built, but every GUILayout method here ignores them, so they change
        /// neither size nor layout.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption MinWidth(float width) { return new GUILayoutOption("MinWidth", width); }
        public static GUILayoutOption MinHeight(float height) { return new GUILayoutOption("MinHeight", height); }
        public static GUILayoutOption MaxWidth(float width) { return new GUILayoutOption("MaxWidth", width); }
        public static GUILayoutOption MaxHeight(float height) { return new GUILayoutOption("MaxHeight", height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand); }

        /// <summary>
        /// Styles and options are ignored; only the text is recorded.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) { GuiRecorder.Label(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.Label(text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GuiRecorder.Label(content.text); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.Label(content.text); }
        public static void Box(string text, params GUILayoutOption[] options) { GuiRecorder.Label(text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.Label(text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(new GUIContent(text), null, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(text), style, options); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Button(content, null, options); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiRecorder.Add("[" + content.text + "]");
            return GUI.enabled && GuiRecorder.Clicked(content.text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), null, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), style, options); }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return Toggle(value, content, null, options); }
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            // The value flips only when a queued click names this caption, never by the mouse.
            GuiRecorder.Add((value ? "[x] " : "[ ] ") + content.text);
            return GUI.enabled && GuiRecorder.Clicked(content.text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) { return TextField(text, -1, options); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            // Keystrokes are never read. The text changes only in a Layout pass, when StandIn.Host
            // has queued text for the label drawn last.
            string result = GUI.enabled ? GuiRecorder.Typed(text) : text;
            if (maxLength >= 0 && result != null && result.Length > maxLength) result = result.Substring(0, maxLength);
            GuiRecorder.Add("{" + result + "}");
            return result;
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return TextField(text, -1, options); }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            // xCount is ignored, and every choice is recorded on one line; a queued click naming a
            // choice selects it.
            StringBuilder line = new StringBuilder();
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                if (i > 0) line.Append("  ");
                line.Append(i == selected ? "(*) " : "( ) ").Append(texts[i]);
                if (GUI.enabled && GuiRecorder.Clicked(texts[i])) result = i;
            }
            GuiRecorder.Add(line.ToString());
            return result;
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        { return SelectionGrid(selected, texts, xCount, options); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            // The slider cannot be dragged. Queued text after its label, parsed as an invariant
            // float, sets it, clamped to the range; for example, 150 typed for 0 to 100 gives 100.
            GuiRecorder.Add("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + ">");
            string typed = GUI.enabled ? GuiRecorder.Typed(null) : null;
            float parsed;
            if (typed != null && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return Mathf.Clamp(parsed, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            return value;
        }

        /// <summary>
        /// Spaces add no room to the recorded layout.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GuiRecorder.BeginHorizontal(); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.BeginHorizontal(); }
        public static void EndHorizontal() { GuiRecorder.EndHorizontal(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GuiRecorder.BeginVertical(); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.BeginVertical(); }
        public static void EndVertical() { GuiRecorder.EndVertical(); }
        /// <summary>
        /// Layout scroll views do not scroll either; the position is returned unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // The rect comes back as given, unlike Unity, which fits a layout window to its
            // contents.
            GuiRecorder.Window(text, screenRect);
            func(id);
            return screenRect;
        }

        public class HorizontalScope : IDisposable
        {
            public HorizontalScope(params GUILayoutOption[] options) { GuiRecorder.BeginHorizontal(); }
            public HorizontalScope(GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.BeginHorizontal(); }
            public void Dispose() { GuiRecorder.EndHorizontal(); }
        }

        public class VerticalScope : IDisposable
        {
            public VerticalScope(params GUILayoutOption[] options) { GuiRecorder.BeginVertical(); }
            public VerticalScope(GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.BeginVertical(); }
            public void Dispose() { GuiRecorder.EndVertical(); }
        }
    }
}

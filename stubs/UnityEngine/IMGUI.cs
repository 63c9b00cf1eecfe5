// Stand-in for Unity's immediate-mode GUI (IMGUI). Nothing is drawn: every control call is recorded
// in draw order (kind, text, value, tooltip, whether GUI.enabled was on), and input queued by the
// player (Player.cs) reaches the control it names by its index in that order. Layout calls only
// keep their signatures; sizes are plain estimates from the font size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The host calls GUI.Reset once and BeginPass at the start of each event's pass. Then, for
    /// each script, it calls BeginCall, the script's OnGUI and EndCall, and EndCall runs the
    /// windows that script registered.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public EventType rawType { get; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }
        public bool shift { get; set; }
        /// <summary>In GUI space: the screen position through GUI.matrix, relative to the window being drawn.</summary>
        public Vector2 mousePosition { get { return screenMouse / GUI.Scale - GUI.origin; } }

        internal Vector2 screenMouse;
        internal int target = -1;       // index of the control this input is for
        internal string input;          // text or number typed into it; null for a click

        public Event(EventType type) { this.type = type; rawType = type; }
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text = "";
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public float fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            // The style states and the padding, margin and border offsets are shared with other,
            // not copied. Setting copy.normal.textColor here therefore also changes the style that
            // was copied from, while in Unity the copy is independent.
            normal = other.normal; hover = other.hover; active = other.active; onNormal = other.onNormal; onHover = other.onHover; focused = other.focused;
            padding = other.padding; margin = other.margin; border = other.border; font = other.font; fontSize = other.fontSize;
            fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight;
        }

        float Size { get { return fontSize > 0 ? fontSize : 13f; } }
        public float lineHeight { get { return Mathf.Round(Size * 1.2f); } }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content.text ?? "").Split('\n');
            // Sizes are estimates. Each character counts 0.55 of the font size (13 when fontSize
            // is 0) and each line counts lineHeight, so "abc" at size 0 gives 21.45 wide by 16
            // high plus padding. Unity measures the font's glyphs instead.
            return new Vector2(lines.Max(l => l.Length) * Size * 0.55f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Mathf.Max(1f, (width - padding.horizontal) / (Size * 0.55f));
            int rows = (content.text ?? "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / perLine)));
            return rows * lineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle window = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(),
            textField = new GUIStyle(), textArea = new GUIStyle(), label = new GUIStyle(), horizontalSlider = new GUIStyle(),
            horizontalSliderThumb = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(),
            horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle();
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames.FirstOrDefault() ?? "", fontSize = size };
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string what; internal readonly object value;
        internal GUILayoutOption(string what, object value) { this.what = what; this.value = value; }
    }

    public class TextEditor
    {
        public string text = "";
        public int cursorIndex, selectIndex;

        public void ReplaceSelection(string replace)
        {
            int from = Mathf.Clamp(Math.Min(cursorIndex, selectIndex), 0, text.Length);
            int to = Mathf.Clamp(Math.Max(cursorIndex, selectIndex), 0, text.Length);
            text = text.Substring(0, from) + replace + text.Substring(to);
            cursorIndex = selectIndex = from + replace.Length;
        }
    }

    /// <summary>One control as it was drawn, for the host's screen print-out.</summary>
    public class GuiControl
    {
        public int Index;
        public string Kind, Text, Value, Tooltip, Name;
        public bool Enabled;
    }

    public static class GUIUtility
    {
        static readonly Dictionary<KeyValuePair<Type, int>, object> states = new Dictionary<KeyValuePair<Type, int>, object>();
        /// <summary>1 + the index of the focused control; 0 when none has focus.</summary>
        public static int keyboardControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            object o;
            var key = new KeyValuePair<Type, int>(t, controlID);
            if (!states.TryGetValue(key, out o)) states[key] = o = Activator.CreateInstance(t);
            return o;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return (guiPoint + GUI.origin) * GUI.Scale; }

        internal static void Reset() { states.Clear(); keyboardControl = 0; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static string tooltip { get; set; } = "";

        internal static float Scale { get { float s = matrix[0, 0]; return s > 0f ? s : 1f; } }
        internal static Vector2 origin;
        internal static List<GuiControl> record = new List<GuiControl>();
        internal static int hovered = -1;
        internal static Rect? windowRect;
        static int next, nextOutside;
        static bool inWindow;
        static string nextName, focusedName;
        static bool dragging;
        static Vector2 dragFrom, dragRectFrom;

        internal static void Reset()
        {
            skin = ScriptableObject.CreateInstance<GUISkin>();
            matrix = Matrix4x4.identity; color = Color.white; enabled = true; changed = false; tooltip = "";
            record = new List<GuiControl>(); hovered = -1; windowRect = null; next = 0; nextName = focusedName = null; dragging = false;
            windows.Clear(); moved.Clear();
            GUIUtility.Reset();
        }

        /// <summary>
        /// Starts one event's pass over every OnGUI: controls in windows count from 0 again, controls
        /// outside windows from 1000, so a toast coming or going never renumbers the window.
        /// </summary>
        internal static void BeginPass() { next = 0; nextOutside = 1000; record = new List<GuiControl>(); origin = new Vector2(); }

        internal static void BeginCall() { enabled = true; changed = false; matrix = Matrix4x4.identity; color = Color.white; }

        internal static GuiControl Add(string kind, GUIContent content, string value)
        {
            var c = new GuiControl { Index = inWindow ? next++ : nextOutside++, Kind = kind, Text = content != null ? content.text : "", Tooltip = content != null ? content.tooltip : "", Value = value, Enabled = enabled, Name = nextName };
            nextName = null;
            record.Add(c);
            if (hovered == c.Index && !string.IsNullOrEmpty(c.Tooltip)) tooltip = c.Tooltip;
            return c;
        }

        /// <summary>The current event when it is input for this control and the control is enabled; it is used up.</summary>
        internal static Event Input(GuiControl c)
        {
            var e = Event.current;
            if (e == null || e.target != c.Index || e.type == EventType.Used || !c.Enabled) return null;
            e.Use();
            if (e.input == null) { GUIUtility.keyboardControl = 0; focusedName = null; }
            return e;
        }

        internal static string TextControl(string kind, string text)
        {
            var c = Add(kind, new GUIContent(text), null);
            var e = Input(c);
            if (e != null)      // typing or a click: the field takes the focus
            {
                if (e.input != null && e.input != text) { changed = true; text = e.input; }
                GUIUtility.keyboardControl = c.Index + 1; focusedName = c.Name;
            }
            if (GUIUtility.keyboardControl == c.Index + 1)
            {
                var te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), c.Index + 1);
                if (te.text != text) { te.text = text; te.cursorIndex = te.selectIndex = text.Length; }
            }
            c.Text = text;
            return text;
        }

        internal static bool ButtonControl(GUIContent content) { return Input(Add("button", content, null)) != null; }

        internal static bool ToggleControl(bool value, GUIContent content)
        {
            if (Input(Add("toggle", content, value ? "on" : "off")) == null) return value;
            changed = true;
            return !value;
        }

        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focusedName ?? ""; }

        /// <summary>
        /// Position and style are ignored and nothing is drawn: the call only records a label,
        /// whereas Unity draws the text inside position.
        /// </summary>
        public static void Label(Rect position, string text) { Add("label", new GUIContent(text), null); }
        public static void Label(Rect position, string text, GUIStyle style) { Add("label", new GUIContent(text), null); }
        public static bool Button(Rect position, string text) { return ButtonControl(new GUIContent(text)); }
        public static void Box(Rect position, string text, GUIStyle style) { Add("box", new GUIContent(text), null); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Add("box", content, null); }
        /// <summary>
        /// Empty body: nothing is recorded or drawn, unlike Unity, which draws the texture into
        /// position.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        struct WindowCall { public int id; public Rect rect; public WindowFunction func; public Matrix4x4 matrix; public GUISkin skin; }
        static readonly List<WindowCall> windows = new List<WindowCall>();
        static readonly Dictionary<int, Vector2> moved = new Dictionary<int, Vector2>();

        /// <summary>
        /// Registers the window; as in Unity, its function runs after the script's OnGUI returns
        /// (EndCall). The rect returned carries a move made by DragWindow since the last call.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Vector2 p;
            if (moved.TryGetValue(id, out p)) { clientRect.x = p.x; clientRect.y = p.y; moved.Remove(id); }
            windows.Add(new WindowCall { id = id, rect = clientRect, func = func, matrix = matrix, skin = skin });
            return clientRect;
        }

        /// <summary>Runs the windows the script registered, with the matrix and skin they were registered under.</summary>
        internal static void EndCall()
        {
            foreach (var w in windows.ToList())
            {
                matrix = w.matrix; skin = w.skin; enabled = true; tooltip = "";
                windowRect = w.rect;
                origin = new Vector2(w.rect.x, w.rect.y);
                inWindow = true;
                w.func(w.id);
                inWindow = false;
                origin = new Vector2();
                if (windowRect.Value.x != w.rect.x || windowRect.Value.y != w.rect.y) moved[w.id] = new Vector2(windowRect.Value.x, windowRect.Value.y);
            }
            windows.Clear();
        }

        /// <summary>A mouse-down inside rect starts moving the window; drags move it; mouse-up ends it.</summary>
        public static void DragWindow(Rect position)
        {
            var e = Event.current;
            var r = windowRect.Value;
            var mouse = e.screenMouse / Scale;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            { dragging = true; dragFrom = mouse; dragRectFrom = new Vector2(r.x, r.y); e.Use(); }
            else if (dragging && e.type == EventType.MouseDrag)
            {
                var to = dragRectFrom + (mouse - dragFrom);
                windowRect = new Rect(to.x, to.y, r.width, r.height);
                e.Use();
            }
            if (e.rawType == EventType.MouseUp) dragging = false;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Add("label", new GUIContent(text), null); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Add("label", new GUIContent(text), null); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.Add("label", content, null); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Add("label", content, null); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.ButtonControl(new GUIContent(text)); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.ButtonControl(new GUIContent(text)); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GUI.ButtonControl(content); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.ToggleControl(value, new GUIContent(text)); }
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.ToggleControl(value, content); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextControl("field", text); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return GUI.TextControl("area", text); }
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.TextControl("area", text); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var e = GUI.Input(GUI.Add("slider", null, value.ToString("0.###", CultureInfo.InvariantCulture)));
            float v;
            if (e == null || e.input == null || !float.TryParse(e.input, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return value;
            v = Mathf.Clamp(v, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            if (v != value) GUI.changed = true;
            return v;
        }

        /// <summary>Each cell is a control of its own; a click on one selects it.</summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Input(GUI.Add("cell", new GUIContent(texts[i]), i == selected ? "selected" : null)) != null)
                { if (i != selected) GUI.changed = true; result = i; }
            return result;
        }

        /// <summary>
        /// The layout groups are empty, so their options, styles and nesting have no effect on
        /// anything here, while Unity arranges the controls placed between Begin and End.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position always comes back unchanged because nothing here scrolls, while in
        /// Unity the scrollbars and mouse wheel change it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("width", width); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption("minWidth", minWidth); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("height", height); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption("minHeight", minHeight); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("expandWidth", expand); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("expandHeight", expand); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This always returns a rect at 0,0 of exactly the requested size and ignores the options,
        /// whereas Unity reserves space in the current layout group and returns where it lands.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }
    }
}

// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, styles, skin, textures, Event). Nothing is drawn and no
// layout is computed: each Repaint pass records the labels and buttons drawn (Engine.LastPass), buttons answer the
// clicks queued by Engine.Click, windows move by the drags queued by Engine.Drag, and unbalanced layout groups are
// logged as errors.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public sealed class Event
    {
        // Set only while an OnGUI runs.
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public bool control { get; set; }
        public bool shift { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
        // GUI space: origin top-left.
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        internal GuiAction action;

        // Marks the event consumed: later controls and OnGUIs see EventType.Used.
        public void Use() { type = EventType.Used; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip-chain arguments are ignored and every texture keeps one Color per
        /// pixel. Unity stores pixels in the given format and builds mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        // No GPU to upload to.
        public void Apply() { }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();

        public GUIStyle() { }

        // A deep copy: states and offsets are not shared with the source.
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }

        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }
        private static RectOffset Copy(RectOffset o) { return new RectOffset(o.left, o.right, o.top, o.bottom); }
    }

    public sealed class GUISkin
    {
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly char kind; // W width, H height, X expand width
        internal readonly float value;

        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin();

        private static readonly Stack<string> Groups = new Stack<string>();
        private static List<GuiEntry> _record; // the Repaint pass's record, else null
        private static bool _rowSeen;          // the queued click's row label has been drawn in this event
        private static bool _dragAsked;        // the running window function called DragWindow

        internal static void BeginEvent(List<GuiEntry> record)
        {
            _record = record;
            _rowSeen = false;
        }

        // Each OnGUI starts with a white color and an identity matrix.
        internal static void BeginCall()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        internal static void EndCall(MonoBehaviour mb)
        {
            if (Groups.Count == 0) return;
            Debug.LogError("GUILayout: " + Groups.Count + " group(s) left open by " + mb.GetType().Name + ".OnGUI, innermost " + Groups.Peek());
            Groups.Clear();
        }

        internal static void Open(string group) { Groups.Push(group); }

        internal static void Close(string group)
        {
            if (Groups.Count > 0 && Groups.Peek() == group) Groups.Pop();
            else Debug.LogError("GUILayout: End" + group + " without a matching Begin" + group);
        }

        internal static void Note(string kind, string text)
        {
            if (_record != null) _record.Add(new GuiEntry(kind, text, color.a));
            Event e = Event.current;
            if (e != null && e.action != null && e.action.Row != null && text == e.action.Row) _rowSeen = true;
        }

        // True for the first button matching a queued click (text, and row if given); the click is then used up.
        internal static bool Pressed(string text)
        {
            Event e = Event.current;
            GuiAction a = e == null ? null : e.action;
            bool hit = a != null && e.type == EventType.MouseUp && a.Text == text && (a.Row == null || _rowSeen);
            Note("button", text);
            if (!hit) return false;
            a.Taken = true;
            e.Use();
            return true;
        }

        /// <summary>
        /// Labels only record their text for the pass; the rect and style, which Unity uses to
        /// place and draw the text, are ignored.
        /// </summary>
        public static void Label(Rect position, string text) { Note("label", text); }
        public static void Label(Rect position, string text, GUIStyle style) { Note("label", text); }
        /// <summary>
        /// The rect and style are ignored: a button returns true only for a queued click that
        /// matches its text, while Unity tests the real mouse against the rect.
        /// </summary>
        public static bool Button(Rect position, string text) { return Pressed(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Pressed(text); }
        /// <summary>
        /// Draws nothing, where Unity draws the image scaled into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        // Calls func(id) at once; a queued drag moves the window when func called DragWindow.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            bool outer = _dragAsked;
            int groups = Groups.Count;
            _dragAsked = false;
            func(id);
            if (Groups.Count != groups)
            {
                Debug.LogError("GUILayout: window " + id + " left its layout groups unbalanced");
                while (Groups.Count > groups) Groups.Pop();
            }
            Event e = Event.current;
            if (_dragAsked && e != null && e.type == EventType.MouseDrag && e.action != null)
            {
                clientRect.x += e.delta.x;
                clientRect.y += e.delta.y;
                e.action.Taken = true;
                e.Use();
            }
            _dragAsked = outer;
            Engine.WindowRects[id] = clientRect;
            return clientRect;
        }

        public static void DragWindow(Rect position) { _dragAsked = true; }
        public static void DragWindow() { _dragAsked = true; }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Note("label", text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Note("label", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressed(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressed(text); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.Open("Horizontal"); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUI.Open("Horizontal"); }
        public static void EndHorizontal() { GUI.Close("Horizontal"); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUI.Open("Vertical"); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUI.Open("Vertical"); }
        public static void EndVertical() { GUI.Close("Vertical"); }
        public static void BeginArea(Rect screenRect) { GUI.Open("Area"); }
        public static void EndArea() { GUI.Close("Area"); }
        /// <summary>
        /// Both do nothing because nothing is laid out; in Unity they add flexible or fixed space
        /// between controls.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            // The position always comes back as given, while Unity returns it changed when the
            // user scrolls.
            GUI.Open("ScrollView");
            return scrollPosition;
        }

        /// <summary>
        /// The two scrollbar flags are dropped, while Unity uses them to force the scrollbars to
        /// show.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return BeginScrollView(scrollPosition, options);
        }

        public static void EndScrollView() { GUI.Close("ScrollView"); }

        // Nobody drags sliders here: the value comes back unchanged.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) { return value; }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption('W', width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption('H', height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption('X', expand ? 1f : 0f); }
    }

    public static class GUILayoutUtility
    {
        // No layout pass: the rect sits at 0,0 with the asked size (Width/Height options win).
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == 'W') width = o.value;
                else if (o.kind == 'H') height = o.value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }
}

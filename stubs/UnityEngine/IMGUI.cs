// A plain stand-in for Unity (UnityEngine): IMGUI. Nothing is rendered; each OnGUI pass records the
// controls drawn (kind, screen rectangle, text), and clicks and typing from StandIn act on them as IMGUI does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 delta;
        internal Vector2 point;   // the mouse in screen space
        public static Event current { get; internal set; }
        // The mouse in the current group's/window's space, through the inverse of GUI.matrix.
        public Vector2 mousePosition => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(point) - GUI.Offset;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin); overflow = Copy(other.overflow);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // A fixed-pitch estimate of the text's size: half the font size per character (markup left out).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            string[] lines = System.Text.RegularExpressions.Regex.Replace(content?.text ?? "", "<[^>]*>", "").Split('\n');
            float w = lines.Max(l => l.Length) * size * 0.55f + padding.horizontal;
            float h = lines.Length * size * 1.2f + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
    }

    public class GUISettings
    {
        public Color selectionColor, cursorColor = Color.white;
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle(), window = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(), verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton = new GUIStyle(), horizontalScrollbarRightButton = new GUIStyle();
        public GUISettings settings = new GUISettings();
    }

    public static class GUIUtility
    {
        public static int hotControl, keyboardControl;
        public static void RotateAroundPivot(float angle, Vector2 pivot) => AroundPivot(pivot, Quaternion.Euler(0, 0, angle), Vector3.one);
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) => AroundPivot(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1));
        static void AroundPivot(Vector2 pivot, Quaternion q, Vector3 s)
        {
            Vector3 p = pivot + GUI.Offset;
            GUI.matrix = Matrix4x4.TRS(p, q, s) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= new GUISkin(); set => s_skin = value; }

        // The pass being run: its event, the groups/windows open (offset and screen clip), what was drawn.
        static readonly Stack<(Vector2 offset, Rect clip)> s_groups = new Stack<(Vector2, Rect)>();
        static List<StandIn.Control> s_drawn = new List<StandIn.Control>();
        static int s_index;                 // interactive controls drawn so far in this pass
        static int s_target = -1;           // the interactive control the mouse event is for
        static int s_hot = -1;              // the control that took the MouseDown
        static int s_focus = -1;            // the text field with keyboard focus
        static string s_focusName, s_nextName;
        internal static Vector2 Offset => s_groups.Count == 0 ? Vector2.zero : s_groups.Peek().offset;
        static Rect Clip => s_groups.Count == 0 ? new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height) : s_groups.Peek().clip;

        // Runs OnGUI of each behaviour for one event; a mouse event is preceded by a Layout pass which
        // finds the topmost interactive control under the point. Returns what was drawn.
        internal static List<StandIn.Control> Pass(Event e, List<MonoBehaviour> behaviours)
        {
            if (e.type == EventType.MouseDown || e.type == EventType.MouseUp)
            {
                var layout = Run(new Event { type = EventType.Layout, point = e.point }, behaviours);
                s_target = layout.FindLastIndex(c => c.Index >= 0 && c.Rect.Contains(e.point) && c.Enabled);
                s_target = s_target < 0 ? -1 : layout[s_target].Index;
            }
            else s_target = -1;
            var drawn = Run(e, behaviours);
            if (e.type == EventType.MouseUp) s_hot = -1;
            return drawn.Cast<StandIn.Control>().ToList();
        }
        static Vector2 s_mouse = new Vector2(-1, -1);
        static List<Drawn> Run(Event e, List<MonoBehaviour> behaviours)
        {
            if (e.type != EventType.Repaint && e.type != EventType.Layout && e.type != EventType.KeyDown) s_mouse = e.point;
            else e.point = s_mouse;
            s_drawn = new List<StandIn.Control>();
            s_index = 0;
            foreach (var b in behaviours)
            {
                if (b.m_destroyed || !b.m_enabled || !b.gameObject.activeInHierarchy) continue;
                color = backgroundColor = contentColor = Color.white;
                matrix = Matrix4x4.identity;
                enabled = true; depth = 0;
                s_groups.Clear(); s_nextName = null;
                Event.current = e;
                Engine.Send(b, "OnGUI");
            }
            Event.current = null;
            return s_drawn.Cast<Drawn>().ToList();
        }
        internal static void ResetFocus() { s_focus = s_hot = -1; s_focusName = s_nextName = null; s_mouse = new Vector2(-1, -1); }

        class Drawn : StandIn.Control { public int Index = -1; public bool Enabled; }

        // Records a control; an interactive one gets its index in the pass, and is told whether the
        // current mouse event is aimed at it.
        static Drawn Record(string kind, Rect r, string text, bool interactive)
        {
            Rect shown = Shown(r);
            var drawn = new Drawn { Kind = kind, Rect = shown, Text = text ?? "", Enabled = enabled, Index = interactive ? s_index++ : -1 };
            if (shown.width > 0 && shown.height > 0) s_drawn.Add(drawn);
            return drawn;
        }
        // A rectangle of the current space on the screen: the bounds of its corners, clipped.
        static Rect Shown(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.y + o.y));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.yMax + o.y)), d = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y));
            Rect screen = Rect.MinMaxRect(Mathf.Min(a.x, b.x, c.x, d.x), Mathf.Min(a.y, b.y, c.y, d.y), Mathf.Max(a.x, b.x, c.x, d.x), Mathf.Max(a.y, b.y, c.y, d.y));
            Rect clip = Clip;
            return Rect.MinMaxRect(Math.Max(screen.xMin, clip.xMin), Math.Max(screen.yMin, clip.yMin), Math.Min(screen.xMax, clip.xMax), Math.Min(screen.yMax, clip.yMax));
        }
        static bool Aimed(Drawn d) => d.Index == s_target && Event.current != null && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp);
        static string Text(GUIContent c) => c == null ? "" : c.text ?? "";

        public static void Label(Rect r, string text) => Record("Label", r, text, false);
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, false);
        public static void Label(Rect r, GUIContent content) => Record("Label", r, Text(content), false);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("Label", r, Text(content), false);
        public static void Label(Rect r, Texture image) => Record("Label", r, "", false);
        public static void Label(Rect r, Texture image, GUIStyle style) => Record("Label", r, "", false);
        public static void Box(Rect r, string text) => Record("Box", r, text, false);
        public static void Box(Rect r, string text, GUIStyle style) => Record("Box", r, text, false);
        public static void Box(Rect r, GUIContent content) => Record("Box", r, Text(content), false);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("Box", r, Text(content), false);

        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), null);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content) => Button(r, content, null);
        public static bool Button(Rect r, Texture image, GUIStyle style) => Button(r, new GUIContent(image), style);
        // Takes the MouseDown aimed at it, and returns true on the MouseUp that follows.
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            var d = Record("Button", r, Text(content), true);
            if (!Aimed(d) || !enabled) return false;
            var e = Event.current;
            if (e.type == EventType.MouseDown) { s_hot = d.Index; e.Use(); return false; }
            if (s_hot != d.Index) return false;
            s_hot = -1; e.Use();
            return true;
        }

        public static float HorizontalSlider(Rect r, float value, float left, float right) => HorizontalSlider(r, value, left, right, null, null);
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            var d = Record("Slider", r, value.ToString("0.##"), true);
            var e = Event.current;
            bool drag = e != null && e.type == EventType.MouseDrag && s_hot == d.Index;
            if ((!Aimed(d) || e.type != EventType.MouseDown) && !drag || !enabled) return value;
            s_hot = d.Index; e.Use();
            float t = r.width > 0 ? Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) : 0;
            return left + (right - left) * t;
        }

        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => s_focusName ?? "";
        public static void FocusControl(string name) { s_focus = -1; s_focusName = string.IsNullOrEmpty(name) ? null : name; }

        public static string TextField(Rect r, string text) => Field("TextField", r, text, false);
        public static string TextField(Rect r, string text, GUIStyle style) => Field("TextField", r, text, false);
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => Field("TextField", r, text, false, maxLength);
        public static string TextArea(Rect r, string text) => Field("TextArea", r, text, true);
        public static string TextArea(Rect r, string text, GUIStyle style) => Field("TextArea", r, text, true);
        // A field takes the keyboard focus on a MouseDown aimed at it; the focused field takes typed
        // characters (Backspace deletes the last one).
        static string Field(string kind, Rect r, string text, bool multiline, int maxLength = -1)
        {
            string name = s_nextName; s_nextName = null;
            text ??= "";
            var d = Record(kind, r, text, true);
            var e = Event.current;
            if (Aimed(d) && e.type == EventType.MouseDown && enabled) { s_focus = name == null ? d.Index : -1; s_focusName = name; e.Use(); }
            bool focused = s_focusName != null ? name == s_focusName : name == null && s_focus == d.Index;
            if (e == null || e.type != EventType.KeyDown || !focused || !enabled) return text;
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
            else if (e.character == '\n' && !multiline || e.character == '\0') return text;
            else if (maxLength < 0 || text.Length < maxLength) text += e.character;
            e.Use();
            d.Text = text;
            return text;
        }

        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect r)
        {
            Vector2 o = Offset + r.position;
            s_groups.Push((o, Shown(r)));
        }
        public static void EndGroup() => s_groups.Pop();
        // Nothing scrolls it here: the position given is kept.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            s_groups.Push((Offset + position.position - scrollPosition - viewRect.position, Shown(position)));
            return scrollPosition;
        }
        public static void EndScrollView() => s_groups.Pop();

        public static Rect Window(int id, Rect r, WindowFunction func, string title) => Window(id, r, func, new GUIContent(title), null);
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style) => Window(id, r, func, new GUIContent(title), style);
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title) => Window(id, r, func, title, null);
        // Records the window and draws its contents in its own space at once.
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title, GUIStyle style)
        {
            var saved = matrix;
            var w = Record("Window", r, Text(title), false);
            s_groups.Push((Offset + r.position, w.Rect));
            try { func(id); }
            finally { s_groups.Pop(); matrix = saved; }
            return r;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
    }
}

// A plain stand-in for Unity (UnityEngine): IMGUI. Nothing is rendered; each OnGUI pass records the
// controls drawn (kind, screen rectangle, text), and clicks and typing from StandIn act on them as IMGUI does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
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
        internal Vector2 point;   // the mouse on the screen
        public static Event current { get; internal set; }
        // The mouse in the current group's or window's space, through the inverse of GUI.matrix.
        public Vector2 mousePosition => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(point) - GUI.Offset;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0, 0, 0);
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            border = Copy(other.border); padding = Copy(other.padding); margin = Copy(other.margin);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // A fixed-pitch estimate of the text's size: 0.55 of the font size a character (markup left out).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            string[] lines = Regex.Replace(content.text ?? "", "<[^>]*>", "").Split('\n');
            float w = lines.Max(l => l.Length) * size * 0.55f + padding.left + padding.right;
            float h = lines.Length * size * 1.2f + padding.top + padding.bottom;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
    }

    public class GUISettings
    {
        public Color selectionColor, cursorColor = Color.white;
    }

    public class GUISkin : Object
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(), verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton = new GUIStyle(), horizontalScrollbarRightButton = new GUIStyle();
        public GUISettings settings = new GUISettings();
    }

    public static class GUIUtility
    {
        // Turns what is drawn next about a point of the current space.
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Vector3 p = pivot + GUI.Offset;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white, backgroundColor = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= new GUISkin(); set => s_skin = value; }

        // The pass being run: the groups and windows open (offset and clip on the screen), what was drawn.
        static readonly Stack<(Vector2 offset, Rect clip)> s_groups = new Stack<(Vector2, Rect)>();
        static List<Drawn> s_drawn = new List<Drawn>();
        static int s_index;                  // interactive controls drawn so far in this pass
        static int s_target = -1;            // the interactive control the mouse event is aimed at
        static int s_hot = -1;               // the control that took the MouseDown
        static int s_focus = -1;             // the unnamed text field with the keyboard focus
        static string s_focusName, s_nextName;
        static Vector2 s_mouse = new Vector2(-1, -1);
        internal static Vector2 Offset => s_groups.Count == 0 ? Vector2.zero : s_groups.Peek().offset;
        static Rect Clip => s_groups.Count == 0 ? new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height) : s_groups.Peek().clip;

        class Drawn : StandIn.Control { public int Index = -1; }

        // Runs OnGUI of each behaviour for one event. A mouse event is preceded by a Layout pass,
        // which finds the topmost (last drawn) interactive control under the point. Returns what was drawn.
        internal static List<StandIn.Control> Pass(Event e, List<MonoBehaviour> behaviours)
        {
            bool mouse = e.type == EventType.MouseDown || e.type == EventType.MouseUp;
            if (mouse) s_mouse = e.point;
            else e.point = s_mouse;
            s_target = -1;
            if (mouse)
            {
                var hit = Run(new Event { type = EventType.Layout, point = e.point }, behaviours).LastOrDefault(c => c.Index >= 0 && c.Rect.Contains(e.point));
                if (hit != null) s_target = hit.Index;
            }
            var drawn = Run(e, behaviours);
            if (e.type == EventType.MouseUp) s_hot = -1;
            return drawn.Cast<StandIn.Control>().ToList();
        }
        static List<Drawn> Run(Event e, List<MonoBehaviour> behaviours)
        {
            s_drawn = new List<Drawn>();
            s_index = 0;
            foreach (var b in behaviours)
            {
                if (b.m_destroyed || !b.m_enabled || !b.gameObject.activeInHierarchy) continue;
                color = backgroundColor = Color.white;
                matrix = Matrix4x4.identity;
                s_groups.Clear(); s_nextName = null;
                Event.current = e;
                Engine.Send(b, "OnGUI");
            }
            Event.current = null;
            return s_drawn;
        }
        internal static void ResetFocus() { s_focus = s_hot = -1; s_focusName = s_nextName = null; s_mouse = new Vector2(-1, -1); }

        // Records a control; an interactive one gets its index in the pass.
        static Drawn Record(string kind, Rect r, string text, bool interactive)
        {
            Rect shown = Shown(r);
            var drawn = new Drawn { Kind = kind, Rect = shown, Text = text ?? "", Index = interactive ? s_index++ : -1 };
            if (shown.width > 0 && shown.height > 0) s_drawn.Add(drawn);
            return drawn;
        }
        // A rectangle of the current space on the screen: the bounds of its corners, clipped.
        static Rect Shown(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.y + o.y, 0));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.yMax + o.y, 0)), d = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y, 0));
            Rect clip = Clip;
            return Rect.MinMaxRect(Math.Max(Mathf.Min(a.x, b.x, c.x, d.x), clip.x), Math.Max(Mathf.Min(a.y, b.y, c.y, d.y), clip.y),
                Math.Min(Mathf.Max(a.x, b.x, c.x, d.x), clip.xMax), Math.Min(Mathf.Max(a.y, b.y, c.y, d.y), clip.yMax));
        }
        static bool Aimed(Drawn d, EventType type) => d.Index == s_target && Event.current != null && Event.current.type == type;
        static string Text(GUIContent c) => c == null ? "" : c.text ?? "";

        public static void Label(Rect r, string text) => Record("Label", r, text, false);
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, false);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("Label", r, Text(content), false);
        public static void Box(Rect r, string text) => Record("Box", r, text, false);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("Box", r, Text(content), false);

        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        // Takes the MouseDown aimed at it, and returns true on the MouseUp that follows.
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            var d = Record("Button", r, Text(content), true);
            if (Aimed(d, EventType.MouseDown)) { s_hot = d.Index; Event.current.Use(); }
            if (!Aimed(d, EventType.MouseUp) || s_hot != d.Index) return false;
            s_hot = -1;
            Event.current.Use();
            return true;
        }

        // A MouseDown aimed at it sets the value at the point, as does dragging it after.
        public static float HorizontalSlider(Rect r, float value, float left, float right)
        {
            var d = Record("Slider", r, value.ToString("0.##"), true);
            var e = Event.current;
            if (!Aimed(d, EventType.MouseDown) && !(e != null && e.type == EventType.MouseDrag && s_hot == d.Index)) return value;
            s_hot = d.Index;
            e.Use();
            return left + (right - left) * (r.width > 0 ? Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) : 0);
        }

        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => s_focusName ?? "";

        public static string TextField(Rect r, string text, GUIStyle style) => Field("TextField", r, text, false);
        public static string TextArea(Rect r, string text, GUIStyle style) => Field("TextArea", r, text, true);
        // A field takes the keyboard focus on a MouseDown aimed at it; the focused field takes typed
        // characters (Backspace deletes the last one).
        static string Field(string kind, Rect r, string text, bool multiline)
        {
            string name = s_nextName; s_nextName = null;
            text ??= "";
            var d = Record(kind, r, text, true);
            var e = Event.current;
            if (Aimed(d, EventType.MouseDown)) { s_focus = name == null ? d.Index : -1; s_focusName = name; e.Use(); }
            bool focused = s_focusName != null ? name == s_focusName : name == null && s_focus == d.Index;
            if (e == null || e.type != EventType.KeyDown || !focused) return text;
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
            else if (e.character == '\0' || e.character == '\n' && !multiline) return text;
            else text += e.character;
            e.Use();
            d.Text = text;
            return text;
        }

        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect r) => s_groups.Push((Offset + r.position, Shown(r)));
        public static void EndGroup() => s_groups.Pop();
        // A view taller than its rect gets a scrollbar at its right edge: a MouseDown on the track
        // below or above the thumb scrolls a page down or up, as IMGUI does.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            float room = viewRect.height - position.height;
            if (room > 0)
            {
                var d = Record("Scrollbar", new Rect(position.xMax - 15f, position.y, 15f, position.height), "", true);
                if (Aimed(d, EventType.MouseDown))
                {
                    float thumb = position.y + position.height * scrollPosition.y / viewRect.height;
                    float y = Event.current.mousePosition.y;
                    if (y > thumb + position.height * position.height / viewRect.height) scrollPosition.y += position.height;
                    else if (y < thumb) scrollPosition.y -= position.height;
                    scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, room);
                    Event.current.Use();
                }
            }
            s_groups.Push((Offset + position.position - scrollPosition - viewRect.position, Shown(position)));
            return scrollPosition;
        }
        public static void EndScrollView() => s_groups.Pop();

        // Records the window and draws its contents in its own space at once.
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title, GUIStyle style)
        {
            var saved = matrix;
            s_groups.Push((Offset + r.position, Record("Window", r, Text(title), false).Rect));
            try { func(id); }
            finally { s_groups.Pop(); matrix = saved; }
            return r;
        }
        public static void DragWindow(Rect r) { }
    }
}

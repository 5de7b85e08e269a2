// A plain stand-in for Unity (UnityEngine): the engine's frame loop and input feed, driven by the host.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandIn
    {
        public class Control
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public override string ToString() => $"{Kind} ({Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0}) {Text}";
        }

        // The controls drawn in the last frame's Repaint pass.
        public static List<Control> Screen { get; internal set; } = new List<Control>();
        internal static readonly List<Event> Events = new List<Event>();

        public static Control Find(string text) => Screen.FirstOrDefault(c => c.Text != null && c.Text.Contains(text));

        public static void PressKey(KeyCode key)
        {
            Input.Queued.Add(key);
            Events.Add(new Event { type = EventType.KeyDown, keyCode = key });
        }

        public static void Click(Vector2 guiPoint)
        {
            Input.Queued.Add(KeyCode.Mouse0);
            Events.Add(new Event { type = EventType.MouseDown, point = guiPoint });
            Events.Add(new Event { type = EventType.MouseUp, point = guiPoint });
        }

        public static void Type(string text)
        {
            foreach (char ch in text)
                Events.Add(ch == '\b' ? new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace }
                    : new Event { type = EventType.KeyDown, character = ch, keyCode = ch == '\n' ? KeyCode.Return : KeyCode.None });
        }

        // One frame: time, input, Start/Update/LateUpdate, pending destroys, then OnGUI for each queued
        // event and a Repaint pass that fills Screen.
        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            Input.NextFrame();
            var behaviours = Live().ToList();
            foreach (var b in behaviours)
                if (!b.m_started && Running(b)) { b.m_started = true; Engine.Send(b, "Start"); }
            foreach (var b in behaviours) if (Running(b)) Engine.Send(b, "Update");
            foreach (var b in behaviours) if (Running(b)) Engine.Send(b, "LateUpdate");
            Engine.RunPending();
            var events = Events.ToList();
            Events.Clear();
            foreach (var e in events) GUI.Pass(e, Live().Where(b => Engine.Has(b, "OnGUI")).ToList());
            Screen = GUI.Pass(new Event { type = EventType.Repaint }, Live().Where(b => Engine.Has(b, "OnGUI")).ToList());
        }

        static IEnumerable<MonoBehaviour> Live() =>
            Engine.Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>().ToList());
        static bool Running(MonoBehaviour b) => !b.m_destroyed && b.m_enabled && b.gameObject.activeInHierarchy;

        // A fresh scene: every object not kept by DontDestroyOnLoad is destroyed at once; input,
        // screen and focus are cleared.
        public static void Reset()
        {
            foreach (var go in Engine.Objects.ToList())
                if (go.transform.m_parent == null && !go.m_keep) Engine.Kill(go);
            Engine.Pending.Clear();
            Input.Down.Clear();
            Input.Queued.Clear();
            Events.Clear();
            Screen = new List<Control>();
            GUI.ResetFocus();
        }
    }
}

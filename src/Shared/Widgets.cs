using UnityEngine;

namespace BRATAVIK.Shared
{
    //  The shared controls, drawn in Theme's styles: tabs, section heads, plate
    //  buttons, list rows, fields and scroll areas.
    internal static class Widgets
    {
        /// <summary>
        /// TextButton casts this value straight to TextAnchor, so it must keep matching
        /// TextAnchor.MiddleCenter.
        /// </summary>
        public enum Align { Center = (int)TextAnchor.MiddleCenter }

        // equal tabs across the rect, the current one underlined; returns the pick
        public static int Tabs(Rect r, string[] labels, int current)
        {
            // labels must be non-empty, and each tab gets an equal share of the width. A click
            // updates current before the underline is drawn, so the new tab is underlined in the
            // same frame.
            float w = r.width / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                Rect tab = new Rect(r.x + w * i, r.y, w, r.height);
                if (GUI.Button(tab, labels[i], i == current ? Theme.TabOn : Theme.TabOff)) current = i;
            }
            Theme.Hairline(new Rect(r.x, r.yMax - 1f, r.width, 1f));
            Theme.Fill(new Rect(r.x + w * current, r.yMax - 2f, w, 2f), Theme.Brass);
            return current;
        }

        // a spaced heading over a hairline; returns where the content starts
        public static float SectionHead(Rect r, float y, string title)
        {
            GUI.Label(new Rect(r.x, y, r.width, 18f), Theme.Spaced(title), Theme.Heading);
            Theme.Hairline(new Rect(r.x, y + 22f, r.width, 1f));
            // An 18 px label, a hairline at 22, then 10 px of space before the content.
            return y + 32f;
        }

        // one of a row of plates, laid left to right
        public static bool RowButton(ref float x, float y, string label, bool on, float width)
        {
            bool pressed = GUI.Button(new Rect(x, y, width, 34f), label, on ? Theme.BtnOn : Theme.Btn);
            // Each call moves x past this plate and an 8 px gap.
            x += width + 8f;
            return pressed;
        }

        public static Vector2 BeginScroll(Rect r, Vector2 scroll, float contentHeight)
        {
            // The content is 12 px narrower than the view, leaving room for the vertical bar, so
            // it never needs a horizontal one.
            return GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, r.width - 12f, contentHeight));
        }

        public static void EndScroll()
        {
            GUI.EndScrollView();
        }

        // a hairline row, lit when selected, with an optional tag at the right
        public static bool ListRow(Rect r, string label, string tag, bool selected)
        {
            if (selected) Theme.Fill(r, Theme.StoneHi);
            Theme.Hairline(new Rect(r.x, r.yMax, r.width, 1f), selected ? 0.6f : 0.14f);
            bool pressed = GUI.Button(r, label, Theme.Row);
            // The tag is drawn after the button so it shows on top. The 12 px inset matches Row's
            // right padding.
            if (!string.IsNullOrEmpty(tag)) GUI.Label(new Rect(r.x, r.y, r.width - 12f, r.height), tag, Theme.SmallRight);
            return pressed;
        }

        // the placeholder shows while the field is empty
        public static string SearchField(Rect r, string text, string placeholder)
        {
            text = GUI.TextField(r, text ?? "", Theme.Search);
            // Drawn over the field after it; the 10 px inset matches Search's left padding.
            if (text.Length == 0) GUI.Label(new Rect(r.x + 10f, r.y, r.width - 20f, r.height), placeholder, Theme.Dim);
            return text;
        }

        public static string TextField(Rect r, string text, string controlName)
        {
            // The name has to come directly before the control it names, so GUI.FocusControl can
            // find this field.
            GUI.SetNextControlName(controlName);
            return GUI.TextField(r, text ?? "", Theme.Search);
        }

        // a brass plate; a disabled one draws faint and never reports a press
        public static bool PlateButton(Rect r, string label, bool on = false, bool enabled = true)
        {
            if (enabled) return GUI.Button(r, label, on ? Theme.BtnOn : Theme.Btn);
            // A label in the button's look, so it takes no hover and no clicks.
            GUI.Label(r, label, new GUIStyle(Theme.Btn) { normal = { textColor = Theme.Faint } });
            return false;
        }

        // the one bright plate of a view: the action it is there for
        public static bool KeyButton(Rect r, string label)
        {
            return GUI.Button(r, label, Theme.BtnPrimary);
        }

        public static bool DangerButton(Rect r, string label)
        {
            return GUI.Button(r, label, Theme.BtnDanger);
        }

        public static bool TextButton(Rect r, string label, GUIStyle style, Align align)
        {
            return GUI.Button(r, label, new GUIStyle(style) { alignment = (TextAnchor)align });
        }
    }
}

/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout). Nothing is drawn: each frame's OnGUI
 * pass records the controls it shows (kind, text, value) in GUI.Controls, and the host plays the
 * player's part: GUI.Click presses the button, flips the toggle or picks the toolbar choice with
 * that text, and GUI.Set moves the slider that follows that label, in the next OnGUI pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public sealed class Control
        {
            public string Kind, Text, Value;
            public override string ToString() => $"{Kind} '{Text}' = {Value}";
        }

        // The controls of the last finished OnGUI pass.
        public static List<Control> Controls { get; private set; } = new List<Control>();
        static List<Control> drawing = new List<Control>();
        static readonly List<string> clicks = new List<string>();
        static readonly Dictionary<string, float> sets = new Dictionary<string, float>();
        static string lastLabel = "";

        public static void Click(string text) => clicks.Add(text);
        public static void Set(string label, float value) => sets[label] = value;

        internal static void BeginFrame() { drawing = new List<Control>(); lastLabel = ""; }
        internal static void EndFrame() { Controls = drawing; clicks.Clear(); sets.Clear(); }
        internal static void Reset() { BeginFrame(); EndFrame(); }

        internal static void Record(string kind, string text, object value) =>
            drawing.Add(new Control { Kind = kind, Text = text, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });

        internal static bool TakeClick(string text) => clicks.Remove(text);

        internal static float Slide(float value, float min, float max)
        {
            if (sets.Remove(lastLabel, out var v)) value = v;
            value = Mathf.Clamp(value, min, max);
            Record("slider", lastLabel, value);
            return value;
        }

        internal static void Label(string text) { lastLabel = text; Record("label", text, ""); }
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            GUI.Record("window", title, id);
            func(id);
            return rect;
        }

        public static void Label(string text) => GUI.Label(text);

        public static bool Button(string text)
        {
            GUI.Record("button", text, "");
            return GUI.TakeClick(text);
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.TakeClick(text)) value = !value;
            GUI.Record("toggle", text, value);
            return value;
        }

        public static int Toolbar(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (GUI.TakeClick(texts[i])) selected = i;
            GUI.Record("toolbar", string.Join("|", texts), selected >= 0 && selected < texts.Length ? texts[selected] : "");
            return selected;
        }

        public static float HorizontalSlider(float value, float min, float max) => GUI.Slide(value, min, max);

        public static void Box(Texture image) => GUI.Record("picture", image ? image.name : "", image ? $"{image.width}x{image.height}" : "none");
    }
}

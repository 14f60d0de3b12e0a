// Stand-in for the Unity engine (UnityEngine.dll): immediate-mode GUI (GUI, GUILayout, Event).
// Nothing is drawn; each OnGUI pass records the controls it lays out, and the host feeds in
// clicks, slider values and typed text through GUIHost.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Layout is reduced to row counting: GUILayout.Window sizes a window as 22 pixels plus 22 per
    /// row, and each control returns what the queued GUIHost input gives it, so only the recorded
    /// controls, their order and their texts matter to the host.
    /// </summary>
    public sealed class GUISkin : Object
    {
    }

    /// <summary>
    /// Unity's EventType has many more values, among them Layout and the mouse and key events; here
    /// every OnGUI pass is a single Repaint, so scripts never see a separate Layout pass.
    /// </summary>
    public enum EventType { Repaint }

    public sealed class Event
    {
        public EventType type { get; set; }

        // The event being handled; null outside the OnGUI phase.
        public static Event current { get; internal set; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool IsWidth;
        internal readonly float Size;

        internal GUILayoutOption(bool isWidth, float size)
        {
            IsWidth = isWidth;
            Size = size;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static bool enabled = true;

        public static GUISkin skin { get; set; }

        // The host scripts no mouse drags, so a window never moves by itself.
        public static void DragWindow(Rect position) { }

        public static void SetNextControlName(string name) { GUIHost.nextName = name; }

        public static string GetNameOfFocusedControl() { return GUIHost.focused; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(true, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(false, height); }

        // Runs the window's contents and sizes the window to the rows they drew.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text,
            params GUILayoutOption[] options)
        {
            GUIHost.Add("window", text, 0f, 0);
            GUIHost.Control window = GUIHost.Controls[GUIHost.Controls.Count - 1];
            int outerRows = GUIHost.rows, outerDepth = GUIHost.horizontalDepth;
            GUIHost.rows = 0;
            GUIHost.horizontalDepth = 0;
            try
            {
                func(id);
                // Unlike Unity, which measures content with the skin's styles, the height is 22
                // plus 22 per row: a label plus one horizontal group of two buttons gives 2 rows,
                // so 66 pixels.
                screenRect.height = 22f + 22f * GUIHost.rows;
            }
            finally
            {
                GUIHost.rows = outerRows;
                GUIHost.horizontalDepth = outerDepth;
            }
            foreach (GUILayoutOption o in options)
                if (o.IsWidth) screenRect.width = o.Size;
            window.Rect = screenRect;
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        // A horizontal group is one row, however many controls it holds.
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            if (GUIHost.horizontalDepth == 0) GUIHost.rows++;
            GUIHost.horizontalDepth++;
        }

        public static void EndHorizontal()
        {
            if (GUIHost.horizontalDepth > 0) GUIHost.horizontalDepth--;
        }

        /// <summary>
        /// Adds no space and no row here, unlike Unity, which inserts the given number of pixels
        /// into the layout.
        /// </summary>
        public static void Space(float pixels) { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            // The position never changes and nothing is clipped here; in Unity the user's
            // scrolling changes the returned position.
            return scrollPosition;
        }

        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUIHost.SawLabel(text);
            GUIHost.Add("label", text, 0f, 1);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool hit = GUIHost.TakeClick(text);
            GUIHost.Add("button", text, 0f, 1);
            return hit;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUIHost.TakeClick(text)) value = !value;
            GUIHost.Add("toggle", text, value ? 1f : 0f, 1);
            return value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue,
            params GUILayoutOption[] options)
        {
            float v;
            if (GUIHost.TakeSlide(out v))
                value = Mathf.Clamp(v, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
            GUIHost.Add("slider", "", value, 1);
            return value;
        }

        // Cells fill rows of xCount; one recorded control per cell.
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUIHost.TakeClick(texts[i]))
                {
                    selected = i;
                    break;
                }
            }
            int perRow = Math.Max(1, xCount);
            for (int i = 0; i < texts.Length; i++)
                GUIHost.Add("grid", texts[i], i == selected ? 1f : 0f, i % perRow == 0 ? 1 : 0);
            return selected;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed;
            if (GUIHost.TakeType(out typed))
            {
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                GUIHost.focused = GUIHost.nextName ?? "";
            }
            GUIHost.Add("text", text, 0f, 1);
            return text;
        }
    }

    // Stand-in only: what the last OnGUI phase drew, and scripted input for the next ones.
    // Inputs are used one per pass, in the order queued; an input that finds no control stays
    // queued for the next pass.
    public static class GUIHost
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public float Value;
            public bool Enabled;
            public Rect Rect;     // a window's rect, top-left origin
        }

        private sealed class Scripted
        {
            public string Kind;
            public string Text;
            public string After;
            public float Value;
        }

        public static readonly List<Control> Controls = new List<Control>();

        private static readonly List<Scripted> queue = new List<Scripted>();
        // The head input has seen the label it waits for in this pass.
        private static bool armed;
        private static bool usedThisPass;

        internal static string nextName;
        internal static string focused = "";
        internal static int rows;
        internal static int horizontalDepth;

        public static bool Pending { get { return queue.Count > 0; } }

        public static void Click(string text, string after = null)
        {
            queue.Add(new Scripted { Kind = "click", Text = text, After = after });
        }

        public static void Slide(string label, float value)
        {
            queue.Add(new Scripted { Kind = "slide", After = label, Value = value });
        }

        public static void Type(string text)
        {
            queue.Add(new Scripted { Kind = "type", Text = text });
        }

        internal static void BeginFrame()
        {
            Event.current = new Event { type = EventType.Repaint };
            Controls.Clear();
            GUI.enabled = true;
            GUI.color = Color.white;
            nextName = null;
            rows = 0;
            horizontalDepth = 0;
            armed = false;
            usedThisPass = false;
        }

        internal static void EndFrame()
        {
            Event.current = null;
        }

        // Records a control; rowsTaken counts toward the window height outside a horizontal group.
        internal static void Add(string kind, string text, float value, int rowsTaken)
        {
            Controls.Add(new Control { Kind = kind, Text = text, Value = value, Enabled = GUI.enabled });
            if (horizontalDepth == 0) rows += rowsTaken;
            nextName = null;
        }

        private static Scripted Live
        {
            get { return usedThisPass || queue.Count == 0 ? null : queue[0]; }
        }

        internal static void SawLabel(string text)
        {
            Scripted head = Live;
            if (head != null && head.After != null && text != null && text.StartsWith(head.After, StringComparison.Ordinal))
                armed = true;
        }

        // Takes the head input; a disabled control refuses it (still consumed).
        private static bool Take(string what)
        {
            queue.RemoveAt(0);
            usedThisPass = true;
            armed = false;
            if (GUI.enabled) return true;
            Debug.Log("GUIHost: " + what + " refused, the control is disabled");
            return false;
        }

        internal static bool TakeClick(string text)
        {
            Scripted head = Live;
            if (head == null || head.Kind != "click" || head.Text != text) return false;
            if (head.After != null && !armed) return false;
            focused = "";
            return Take("click on \"" + text + "\"");
        }

        internal static bool TakeSlide(out float value)
        {
            value = 0f;
            Scripted head = Live;
            if (head == null || head.Kind != "slide" || !armed) return false;
            value = head.Value;
            return Take("slider after \"" + head.After + "\"");
        }

        internal static bool TakeType(out string text)
        {
            text = null;
            Scripted head = Live;
            if (head == null || head.Kind != "type") return false;
            text = head.Text;
            return Take("typing \"" + text + "\"");
        }
    }
}

// Stand-in for the Unity engine's immediate-mode GUI, written from what the plug-in calls.
// Nothing is drawn: each control is recorded in drawing order, and the one event the host aims
// at a control reaches it as the engine would deliver it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public sealed class GuiControl
    {
        public string Window = "";
        public string Kind = "";
        public string Text = "";
        public string Tooltip = "";
        public string Name = "";
        public string Value = "";
        public bool Enabled = true;
    }

    public sealed class GuiWindow
    {
        public string Title = "";
        public Rect Rect;
    }

    /// <summary>
    /// The host's side of the GUI: it runs each pass and says which control the pass's event,
    /// the held mouse button or the pointer is on.
    /// </summary>
    public static class GuiDriver
    {
        public static readonly List<GuiControl> Controls = new List<GuiControl>();
        public static readonly List<GuiWindow> Windows = new List<GuiWindow>();
        public static int Target = -1;
        public static int Hovered = -1;
        public static string Text = "";
        public static string FocusName = "";
        internal static string Window = "";
        internal static string NextName = "";

        public static void Pass(Event e, Action draw)
        {
            Event.current = e;
            Controls.Clear();
            Windows.Clear();
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.tooltip = "";
            draw();
            // Focus is dropped once the focused field is no longer drawn.
            int focused = GUIUtility.keyboardControl - 1;
            if (e.type == EventType.Repaint && focused >= 0 &&
                (focused >= Controls.Count || Controls[focused].Kind != "textfield"))
            {
                GUIUtility.keyboardControl = 0;
                FocusName = "";
            }
        }

        internal static bool Add(string kind, string text, string tooltip, string value)
        {
            int index = Controls.Count;
            Controls.Add(new GuiControl
            {
                Window = Window, Kind = kind, Text = text ?? "", Tooltip = tooltip ?? "",
                Name = NextName, Value = value, Enabled = GUI.enabled
            });
            NextName = "";
            if (index == Hovered && !string.IsNullOrEmpty(tooltip)) GUI.tooltip = tooltip;
            return index == Target && GUI.enabled;
        }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Layout, Used }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public int clickCount;
        public bool shift;

        public void Use() { type = EventType.Used; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";

        public GUIContent(Texture image, string tooltip)
        {
            this.image = image;
            this.tooltip = tooltip;
        }
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get; } = new GUISkin();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiDriver.Windows.Add(new GuiWindow { Title = text, Rect = clientRect });
            GuiDriver.Window = text;
            func(id);
            GuiDriver.Window = "";
            return clientRect;
        }

        /// <summary>
        /// Does nothing here, so no window ever moves; Unity lets the user drag the window by this
        /// area, and GUI.Window then returns the moved rect.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void Label(Rect position, string text) { GuiDriver.Add("label", text, "", ""); }
        public static void Label(Rect position, string text, GUIStyle style) { GuiDriver.Add("label", text, "", ""); }
        public static string GetNameOfFocusedControl() { return GuiDriver.FocusName; }
        public static void SetNextControlName(string name) { GuiDriver.NextName = name ?? ""; }

        public static void FocusControl(string name)
        {
            GuiDriver.FocusName = name ?? "";
            if (GuiDriver.FocusName.Length == 0) GUIUtility.keyboardControl = 0;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Width and Height give options that carry no size, and the layout calls below do nothing;
        /// Unity arranges and sizes the controls by them.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void EndScrollView() { }

        /// <summary>
        /// Returns the position unchanged; Unity returns the new position once the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar,
            GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GuiDriver.Add("label", text, "", ""); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GuiDriver.Add("button", text, "", "") && Event.current.type == EventType.MouseUp;
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return GuiDriver.Add("button", content.text, content.tooltip, "") && Event.current.type == EventType.MouseUp;
        }

        /// <summary>
        /// True on each repaint while the mouse button is held on it.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options)
        {
            return GuiDriver.Add("repeat", text, "", "") && Event.current.type == EventType.Repaint;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            bool hit = GuiDriver.Add("toggle", text, "", value ? "on" : "off") && Event.current.type == EventType.MouseUp;
            return hit ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float typed;
            // A drag on the targeted slider sets the value parsed from GuiDriver.Text, clamped
            // between the two ends, where Unity takes the value from the mouse position.
            if (GuiDriver.Add("slider", "", "", value.ToString("0.###", CultureInfo.InvariantCulture)) &&
                Event.current.type == EventType.MouseDrag &&
                float.TryParse(GuiDriver.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out typed))
            {
                return Mathf.Clamp(typed, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            }
            return value;
        }

        /// <summary>
        /// A mouse-down on the field takes keyboard focus; keys then reach the focused field only.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            int index = GuiDriver.Controls.Count;
            bool hit = GuiDriver.Add("textfield", "", "", text);
            string name = GuiDriver.Controls[index].Name;
            if (name.Length > 0 && name == GuiDriver.FocusName) GUIUtility.keyboardControl = index + 1;
            if (!hit) return text;
            if (Event.current.type == EventType.MouseDown)
            {
                GUIUtility.keyboardControl = index + 1;
                GuiDriver.FocusName = name;
            }
            else if (Event.current.type == EventType.KeyDown && GUIUtility.keyboardControl == index + 1)
            {
                // A key event replaces the whole text with GuiDriver.Text; Unity edits the text by
                // the one key pressed.
                return GuiDriver.Text;
            }
            return text;
        }
    }
}

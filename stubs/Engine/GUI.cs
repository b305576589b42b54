// Stand-in for the engine's immediate-mode GUI and its saved preferences. Labels drawn on a repaint
// are recorded for the host's screen print; nothing is drawn. A plain replacement, not the real engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIContent
    {
        public string text = "";
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            alignment = other.alignment;
            fontSize = other.fontSize;
        }

        // An estimate: each character is 0.6 of the font size wide (13 when the size is 0, the default).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            // For "Hi" at the default size this gives 19.6 wide by 20.2 high; Unity measures the
            // text with the style's font instead, so real sizes differ.
            return new Vector2((content.text ?? "").Length * size * 0.6f + 4f, size * 1.4f + 2f);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        // One label of the last repaint: its rect on the screen, colour, text and tooltip.
        public struct DrawnLabel
        {
            public Rect rect;
            public Color color;
            public string text, tooltip;
        }

        public static readonly List<DrawnLabel> drawn = new List<DrawnLabel>();
        static readonly Dictionary<int, Rect> windows = new Dictionary<int, Rect>();
        static readonly HashSet<int> draggable = new HashSet<int>();
        static Vector2 offset;
        static int? dragged;
        static int currentWindow = -1;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static string tooltip { get; private set; } = "";

        internal static void BeginEvent(Event e)
        {
            if (e.type == EventType.Repaint) drawn.Clear();
            if (e.type == EventType.MouseDown && e.button == 0)
                dragged = windows.Where(w => draggable.Contains(w.Key) && w.Value.Contains(e.mousePosition)).Select(w => (int?)w.Key).FirstOrDefault();
            if (e.type == EventType.Repaint && !Input.GetMouseButton(0)) dragged = null;
        }

        // Calls the window function with the window's origin, and returns the rect, moved by a drag.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Event e = Event.current;
            // While the left button that went down on a draggable window is held, the mouse axes move it.
            if (dragged == id && e != null && e.type == EventType.Repaint)
            {
                clientRect.x += Input.GetAxis("Mouse X");
                clientRect.y -= Input.GetAxis("Mouse Y");
            }
            windows[id] = clientRect;
            Vector2 saved = offset;
            int savedWindow = currentWindow;
            offset = new Vector2(clientRect.x, clientRect.y);
            currentWindow = id;
            if (e != null) { tooltip = ""; e.mousePosition = new Vector2(e.mousePosition.x - offset.x, e.mousePosition.y - offset.y); }
            try { func(id); }
            finally
            {
                if (e != null) e.mousePosition = new Vector2(e.mousePosition.x + offset.x, e.mousePosition.y + offset.y);
                offset = saved;
                currentWindow = savedWindow;
            }
            return clientRect;
        }

        /// <summary>
        /// The position argument is ignored in this stub, so a call makes the whole current window
        /// draggable; in Unity only that part of the window starts a drag.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            if (currentWindow >= 0) draggable.Add(currentWindow);
        }

        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e == null) return;
            if (!string.IsNullOrEmpty(content.tooltip) && position.Contains(e.mousePosition)) tooltip = content.tooltip;
            if (e.type != EventType.Repaint) return;
            // Only the style's text colour is recorded; GUI.color, which Unity applies as a tint
            // to GUI drawing, and the style's alignment and font size leave no trace here.
            drawn.Add(new DrawnLabel
            {
                rect = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height),
                color = style.normal.textColor,
                text = content.text,
                tooltip = content.tooltip
            });
        }

        public static void Reset() { drawn.Clear(); windows.Clear(); draggable.Clear(); dragged = null; color = Color.white; tooltip = ""; }
    }

    // Kept in a file in the working folder, so values last from one run to the next.
    public sealed class PlayerPrefs
    {
        public static string FilePath = "PlayerPrefs.txt";
        static Dictionary<string, string> values;

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return values;
            }
        }

        static void Save() { File.WriteAllLines(FilePath, Values.Select(v => v.Key + "\t" + v.Value)); }
        /// <summary>
        /// Each change rewrites the whole file at once in this stub, while Unity keeps changes in
        /// memory until PlayerPrefs.Save is called or the application quits.
        /// </summary>
        static void Set(string key, string value) { Values[key] = value; Save(); }
        static string Get(string key) { return Values.TryGetValue(key, out string v) ? v : null; }

        // Forgets what was read, so the file is read anew (as a new run would).
        public static void Reload() { values = null; }

        public static float GetFloat(string key, float defaultValue)
        {
            return float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        }

        public static int GetInt(string key) { return int.TryParse(Get(key), out int i) ? i : 0; }
        public static string GetString(string key, string defaultValue) { return Get(key) ?? defaultValue; }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void SetFloat(string key, float value) { Set(key, value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetInt(string key, int value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, value); }
    }
}

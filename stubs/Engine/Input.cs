// Stand-in for the engine's input: keys, mouse buttons and axes, and GUI events, all fed by the host
// for the current frame. A plain replacement, not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, Repaint, Layout }

    public sealed class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        // The host's call at the start of each frame: what is held, and the mouse axes.
        public static void SetFrame(IEnumerable<KeyCode> keys, IDictionary<string, float> frameAxes)
        {
            before = held;
            held = new HashSet<KeyCode>(keys);
            axes.Clear();
            foreach (var a in frameAxes) axes[a.Key] = a.Value;
        }

        public static bool IsNewlyPressed(KeyCode key) { return held.Contains(key) && !before.Contains(key); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return IsNewlyPressed(key); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return IsNewlyPressed(KeyCode.Mouse0 + button); }
        public static float GetAxis(string axisName) { return axes.TryGetValue(axisName, out float v) ? v : 0f; }
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag; } }

        public static Event KeyboardEvent(string key)
        {
            Enum.TryParse(key, true, out KeyCode code);
            return new Event { type = EventType.KeyDown, keyCode = code };
        }

        // Key events are equal when their type and key are; other events when their type is.
        public override bool Equals(object obj)
        {
            return obj is Event e && e.type == type && (!isKey || e.keyCode == keyCode);
        }

        public override int GetHashCode() { return ((int)type << 16) ^ (int)keyCode; }
    }
}

// Stand-in for the Unity engine API (not Unity's code): keyboard and mouse-button state set by
// the typed `key` and `pointer` commands; down/up flags last one frame. The pointer's moves give the
// mouse axes ("Mouse X", "Mouse Y": pixels x 0.1, y up) and the `wheel` command the "Mouse ScrollWheel"
// axis (notches x 0.1, up/away positive) for the frame that follows; other axes read 0.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        private static Vector2 s_mouse, s_mouseDelta;
        private static float s_wheel;
        private static bool s_hasMouse;

        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName) =>
            axisName == "Mouse X" ? s_mouseDelta.x * 0.1f : axisName == "Mouse Y" ? s_mouseDelta.y * 0.1f
            : axisName == "Mouse ScrollWheel" ? s_wheel * 0.1f : 0f;

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key)) s_down.Add(key);
            else if (!down && s_held.Remove(key)) s_up.Add(key);
        }

        /// <summary>
        /// The pointer is at this panel point (y down). A move counts on the axes until the frame
        /// ends; a press or click only puts the pointer there (it got there in earlier frames).
        /// </summary>
        internal static void MoveMouse(Vector2 panelPosition, bool counts)
        {
            if (s_hasMouse && counts) s_mouseDelta += new Vector2(panelPosition.x - s_mouse.x, s_mouse.y - panelPosition.y);
            s_mouse = panelPosition;
            s_hasMouse = true;
        }

        internal static void Scroll(float notches) => s_wheel += notches;

        internal static void EndFrame()
        {
            s_mouseDelta = Vector2.zero;
            s_wheel = 0f;
            s_down.Clear();
            s_up.Clear();
        }

        internal static void Reset()
        {
            s_held.Clear();
            s_hasMouse = false;
            EndFrame();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Plus = 43, Comma = 44, Minus = 45, Period = 46,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57, Equals = 61,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        PageUp = 280, PageDown = 281,
        RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323
    }
}

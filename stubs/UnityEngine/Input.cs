// Stand-in for Unity's legacy Input class, Cursor, Screen and KeyCode: key and mouse state come from the host through
// Engine (PressKey, ScrollOnce, MousePosition); with Engine.InputEnabled off every Input member throws.
using System;

namespace UnityEngine
{
    public static class Input
    {
        private static void Check()
        {
            if (!Engine.InputEnabled)
                throw new InvalidOperationException("UnityEngine.Input is not available: this player uses another input backend.");
        }

        public static bool GetKey(KeyCode key) { Check(); return Engine.held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { Check(); return Engine.down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { Check(); return Engine.up.Contains(key); }
        public static Vector3 mousePosition { get { Check(); return Engine.MousePosition; } }
        public static Vector2 mouseScrollDelta { get { Check(); return Engine.scroll; } }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    /// <summary>
    /// Setting these only stores the value, while Unity also locks or hides the system cursor.
    /// </summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get { return Engine.ScreenWidth; } }
        public static int height { get { return Engine.ScreenHeight; } }
    }

    public enum KeyCode
    {
        None = 0,
        /// <summary>
        /// Values count up from 1 here, unlike Unity, where Backspace is 8 and A is 97.
        /// </summary>
        Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Minus, Equals, Comma, Period, Slash, CapsLock,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr,
        RightCommand, LeftCommand, LeftWindows, RightWindows
    }
}

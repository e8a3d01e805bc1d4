// Stand-in for the Unity engine (UnityEngine): the legacy Input class, reading the same keyboard and mouse state as the Input System stand-in.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where KeyCode values follow character codes (Space is 32, A is 97), these
    /// members are numbered in order from zero.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0
    }

    public static class Input
    {
        public static Vector3 mousePosition => Mouse.current?.position.ReadValue() ?? Vector2.zero;

        public static bool GetKey(KeyCode key) => Control(key)?.isPressed == true;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame == true;

        static ButtonControl Control(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0: return Mouse.current?.leftButton;
                case KeyCode.None: return null;
            }
            string n = key.ToString();
            if (n.StartsWith("Alpha", StringComparison.Ordinal)) n = "Digit" + n.Substring(5);
            else if (key == KeyCode.Return) n = "Enter";
            else if (n.EndsWith("Control", StringComparison.Ordinal)) n = n.Replace("Control", "Ctrl");
            return Keyboard.current is { } k && Enum.TryParse(n, out Key mapped) ? k[mapped] : null;
        }
    }
}

// Stand-in for the Unity Input System (UnityEngine.InputSystem): keyboard, gamepad and mouse devices whose state the start or a test sets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] m_Keys;

        public Keyboard()
        {
            name = layout = "Keyboard";
            Key[] keys = (Key[])Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[keys.Length];
            foreach (Key k in keys)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                m_Keys[(int)k] = AddChild(char.ToLowerInvariant(n[0]) + n.Substring(1), new KeyControl { keyCode = k });
            }
        }

        public static Keyboard current { get; internal set; } = new Keyboard { added = true };

        public KeyControl this[Key key] => m_Keys[(int)key];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        /// <summary>
        /// Unity's Keyboard has no such method, since its key state comes from queued input events;
        /// here a test or the start sets a key directly, writing 1 for pressed and 0 for released.
        /// </summary>
        public void SetKey(Key key, bool pressed) => this[key].SetValue(pressed ? 1f : 0f);
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> s_All = new List<Gamepad>();

        public Gamepad()
        {
            name = layout = "Gamepad";
            buttonSouth = AddChild("buttonSouth", new ButtonControl());
            buttonEast = AddChild("buttonEast", new ButtonControl());
            AddChild("buttonWest", new ButtonControl());
            AddChild("buttonNorth", new ButtonControl());
            dpad = AddChild("dpad", new DpadControl());
            leftStick = AddChild("leftStick", new StickControl());
            AddChild("rightStick", new StickControl());
            leftStickButton = AddChild("leftStickPress", new ButtonControl());
            rightStickButton = AddChild("rightStickPress", new ButtonControl());
            AddChild("leftShoulder", new ButtonControl());
            AddChild("rightShoulder", new ButtonControl());
            AddChild("leftTrigger", new ButtonControl());
            AddChild("rightTrigger", new ButtonControl());
            AddChild("start", new ButtonControl());
            selectButton = AddChild("select", new ButtonControl());
        }

        public static Gamepad current { get; private set; }
        public static IReadOnlyList<Gamepad> all => s_All;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl selectButton { get; }

        /// <summary>
        /// Unity adds devices through InputSystem.AddDevice, not through a Gamepad method; here the
        /// new pad is appended to all and made current at once.
        /// </summary>
        public static Gamepad Add(string layout = "Gamepad")
        {
            var pad = new Gamepad { layout = layout, added = true };
            s_All.Add(pad);
            current = pad;
            return pad;
        }

        internal static void Clear()
        {
            s_All.Clear();
            current = null;
        }
    }

    public class Mouse : InputDevice
    {
        Vector2 m_PendingDelta;

        public Mouse()
        {
            name = layout = "Mouse";
            position = AddChild("position", new Vector2Control());
            delta = AddChild("delta", new Vector2Control());
            leftButton = AddChild("leftButton", new ButtonControl());
            AddChild("rightButton", new ButtonControl());
            AddChild("middleButton", new ButtonControl());
        }

        public static Mouse current { get; internal set; } = new Mouse { added = true };

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl leftButton { get; }

        /// <summary>
        /// Unity's Mouse has no Move; here position changes at once, while delta shows the summed
        /// movement only after the next frame begins.
        /// </summary>
        public void Move(Vector2 by)
        {
            position.SetValue(position.ReadValue() + by);
            m_PendingDelta += by;
        }

        internal void BeginFrame()
        {
            delta.SetValue(m_PendingDelta);
            m_PendingDelta = Vector2.zero;
        }
    }

    static class StandInDevices
    {
        internal static void BeginFrame()
        {
            Mouse.current?.BeginFrame();
            Visit(Keyboard.current);
            Visit(Mouse.current);
            foreach (Gamepad pad in Gamepad.all) Visit(pad);
        }

        static void Visit(InputControl control)
        {
            if (control is null) return;
            if (control is ButtonControl b) b.BeginFrame();
            foreach (InputControl child in control.children) Visit(child);
        }

        internal static void Reset()
        {
            Keyboard.current = new Keyboard { added = true };
            Mouse.current = new Mouse { added = true };
            Gamepad.Clear();
        }
    }
}

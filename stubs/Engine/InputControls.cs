// Stand-in for the Unity Input System (UnityEngine.InputSystem): control and device base types, control paths.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        private readonly List<InputControl> controls = new List<InputControl>();
        public string name { get; set; }
        public string layout { get; set; }
        public InputControl parent { get; private set; }
        public IReadOnlyList<InputControl> children => controls;
        public InputDevice device => this as InputDevice ?? parent?.device;
        public string path => (parent == null ? "" : parent.path) + "/" + name;

        protected T AddChild<T>(string childName, T control) where T : InputControl
        {
            control.name = childName;
            control.parent = this;
            controls.Add(control);
            return control;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        private static int lastId;
        /// <summary>
        /// Set from a counter at construction here, so devices that are never added get ids too;
        /// Unity assigns one when a device is added.
        /// </summary>
        public int deviceId { get; set; } = ++lastId;
        public bool added { get; set; }
    }

    public static class InputControlPath
    {
        /// <summary>
        /// Only plain names and &lt;layout&gt; parts match here; Unity's paths also take wildcards
        /// and usage parts.
        /// </summary>
        public static InputControl TryFindControl(InputControl control, string path)
        {
            if (control == null || string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !Matches(control, parts[0])) return null;
            for (int i = 1; i < parts.Length && control != null; i++)
            {
                InputControl next = null;
                foreach (InputControl child in control.children)
                    if (Matches(child, parts[i])) { next = child; break; }
                control = next;
            }
            return control;
        }

        private static bool Matches(InputControl control, string part)
        {
            if (part.Length > 1 && part[0] == '<' && part[part.Length - 1] == '>')
            {
                string wanted = part.Substring(1, part.Length - 2);
                if (string.Equals(control.layout, wanted, StringComparison.OrdinalIgnoreCase)) return true;
                for (Type t = control.GetType(); t != null; t = t.BaseType)
                    if (string.Equals(t.Name, wanted, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            return string.Equals(control.name, part, StringComparison.OrdinalIgnoreCase);
        }
    }
}

// Stand-in for the Unity Input System (UnityEngine.InputSystem): actions, bindings, PlayerInput, the UI input module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's enum also has Disabled, Started and Performed, with Disabled as its default; here
    /// Waiting is the default value.
    /// </summary>
    public enum InputActionPhase { Waiting, Canceled }

    public struct InputBinding
    {
        public InputBinding(string path, string groups = null)
        {
            effectivePath = path;
            this.groups = groups;
        }

        public string effectivePath { get; set; }
        public string groups { get; set; }
    }

    // An action reads the controls its binding paths name on the current devices.
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action { get; set; }
            public InputControl control { get; set; }
            public InputActionPhase phase { get; set; }
        }

        public InputAction(string name, string binding = null)
        {
            this.name = name;
            if (binding != null) bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public List<InputBinding> bindings { get; } = new List<InputBinding>();
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        private IEnumerable<InputControl> controls
        {
            get
            {
                IEnumerable<InputDevice> devices = Gamepad.all.Cast<InputDevice>().Append(Keyboard.current).Append(Mouse.current).Where(d => d != null);
                foreach (InputBinding binding in bindings)
                    foreach (InputDevice device in devices)
                        if (InputControlPath.TryFindControl(device, binding.effectivePath) is InputControl control) yield return control;
            }
        }

        internal InputControl PressedControl => controls.OfType<ButtonControl>().FirstOrDefault(b => b.isPressed);

        public InputControl activeControl => enabled ? controls.FirstOrDefault(c => c is ButtonControl b ? b.isPressed : c is InputControl<Vector2> v && v.ReadValue() != Vector2.zero) : null;

        /// <summary>
        /// Unity throws when TValue does not match the bound control's value type; here such
        /// controls are skipped and default is returned.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            foreach (InputControl control in controls)
                if (control is InputControl<TValue> typed && !typed.ReadValue().Equals(default(TValue))) return typed.ReadValue();
            return default;
        }

        public bool IsPressed() => enabled && PressedControl != null;
        public bool WasPressedThisFrame() => enabled && controls.OfType<ButtonControl>().Any(b => b.wasPressedThisFrame);
    }

    public sealed class InputActionMap
    {
        public InputActionMap(string name) { this.name = name; }
        public string name { get; }
        public List<InputAction> actions { get; } = new List<InputAction>();
        /// <summary>
        /// Raised here only with Canceled, from Disable; Unity also raises it as actions start and
        /// perform.
        /// </summary>
        public event Action<InputAction.CallbackContext> actionTriggered;

        public void Enable() { foreach (InputAction action in actions) action.Enable(); }

        // Disabling an action whose button is still held cancels it.
        public void Disable()
        {
            foreach (InputAction action in actions)
            {
                if (action.enabled && action.PressedControl is InputControl held)
                    actionTriggered?.Invoke(new InputAction.CallbackContext { action = action, control = held, phase = InputActionPhase.Canceled });
                action.Disable();
            }
        }
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        public List<InputActionMap> actionMaps { get; } = new List<InputActionMap>();

        public void Enable() { foreach (InputActionMap map in actionMaps) map.Enable(); }
        public void Disable() { foreach (InputActionMap map in actionMaps) map.Disable(); }

        /// <summary>
        /// Only a plain action name matches here, ignoring case; Unity also accepts a map/action
        /// path or an action id.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = actionMaps.SelectMany(m => m.actions).FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action named '" + actionNameOrId + "'");
            return found;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public sealed class ControlsChangedEvent : UnityEvent<PlayerInput> { }

        private static readonly List<PlayerInput> enabledPlayers = new List<PlayerInput>();
        public static IReadOnlyList<PlayerInput> all => enabledPlayers;

        private InputActionAsset asset;

        // An active player keeps its actions enabled.
        public InputActionAsset actions
        {
            get => asset;
            set
            {
                if (inputIsActive && asset != null) asset.Disable();
                asset = value;
                if (inputIsActive && asset != null) asset.Enable();
            }
        }

        public string currentControlScheme { get; set; }
        public List<InputDevice> devices { get; } = new List<InputDevice>();
        public bool inputIsActive { get; private set; }
        public ControlsChangedEvent controlsChangedEvent { get; } = new ControlsChangedEvent();

        // Input on a gamepad this player is not paired with hands the player over to it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUnpairedDeviceUsed(InputControl control, InputEventPtr eventPtr)
        {
            InputDevice device = control?.device;
            if (device == null || devices.Contains(device)) return;
            devices.Clear();
            devices.Add(device);
            controlsChangedEvent.Invoke(this);
        }

        /// <summary>
        /// Unity's PlayerInput can switch on input from any unpaired device; this stub polls only
        /// gamepads, and only fresh button presses, in Update.
        /// </summary>
        private void Update()
        {
            if (!inputIsActive) return;
            foreach (Gamepad pad in Gamepad.all.ToArray())
                if (pad.added && !devices.Contains(pad) && Pressed(pad) is InputControl control)
                {
                    OnUnpairedDeviceUsed(control, default);
                    return;
                }
        }

        private static InputControl Pressed(InputControl control)
        {
            if (control is ButtonControl button && button.wasPressedThisFrame) return control;
            foreach (InputControl child in control.children)
                if (Pressed(child) is InputControl found) return found;
            return null;
        }

        private void OnEnable()
        {
            enabledPlayers.Add(this);
            inputIsActive = true;
            if (asset != null) asset.Enable();
        }

        private void OnDisable()
        {
            enabledPlayers.Remove(this);
            inputIsActive = false;
            if (asset != null) asset.Disable();
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr { }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Empty here, while Unity's module turns input actions into UI events.
    /// </summary>
    public sealed class InputSystemUIInputModule : EventSystems.UIBehaviour { }
}

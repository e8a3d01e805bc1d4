/*
 * Logs diagnostics about the native player's input without changing it. It polls the local
 * PlayerInput four times a second and also on control-scheme changes. Whenever the summary of
 * scheme, paired devices and connected gamepads changes, it logs that summary along with how the
 * Interact prompt and the Interact, Sprint and View bindings resolve. It also hooks every action
 * map of the current asset to report actions canceled while their gamepad button is still held
 * down. Snapshot attaches the hooks, Detach removes them, and any exception turns the audit off
 * for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal sealed class NativeInputAudit : MonoBehaviour
    {
        /// <summary>
        /// Static and read once by Configure; a failure in Changed or Update clears it, which stops
        /// every later poll, event handler and log.
        /// </summary>
        private static bool enabledReport;
        /// <summary>
        /// Maps currently subscribed to Canceled, kept so Detach can unsubscribe exactly those even
        /// after the player's asset has been replaced.
        /// </summary>
        private readonly List<InputActionMap> maps = new List<InputActionMap>();
        private InputActionAsset asset;
        private PlayerInput attachedPlayer;
        /// <summary>
        /// Last logged summary; identical snapshots are skipped, and OnDisable clears it so the
        /// next snapshot logs again.
        /// </summary>
        private string last;
        /// <summary>
        /// Logged snapshots, capped at 32; the hook refresh at the top of Snapshot still runs after
        /// the cap is reached.
        /// </summary>
        private int snapshots;
        private int cancellations;
        /// <summary>
        /// Unscaled time before which Update skips polling.
        /// </summary>
        private double next;

        internal static void Configure(ConfigFile config)
        {
            enabledReport = config.Bind("Diagnostics", "NativeInputAudit", true,
                "Read-only input investigation: log up to 32 device/control-scheme " +
                "changes and 12 held-button cancellations per session. Does not change " +
                "native input, bindings, icons or pairing. Restart after changing."
            ).Value;
        }

        /// <summary>
        /// Clearing the asset as well as the hooks makes the next Snapshot see a mismatch and
        /// re-attach from scratch.
        /// </summary>
        private void Detach()
        {
            if (attachedPlayer != null)
                attachedPlayer.controlsChangedEvent.RemoveListener(Changed);

            attachedPlayer = null;

            foreach (InputActionMap map in maps)
                map.actionTriggered -= Canceled;

            maps.Clear();
            asset = null;
        }

        private void Changed(PlayerInput player)
        {
            if (!enabledReport)
                return;

            try
            {
                Snapshot();
            }
            catch (Exception exception)
            {
                // The flag is cleared before unhooking so any callback still queued returns early
                // instead of retrying.
                enabledReport = false;
                Detach();
                Plugin.Log?.LogWarning("Native input audit stopped: " + exception.Message);
            }
        }

        private void Update()
        {
            // Input-path routing can replace the InputActionAsset without a
            // control-scheme event, so re-check roughly four times per second.
            if (!enabledReport || Time.unscaledTimeAsDouble < next)
            {
                return;
            }

            // Unscaled time keeps polling while the game is paused or slowed; at t=10.0 next
            // becomes 10.25, and frames before then return early.
            next = Time.unscaledTimeAsDouble + 0.25;

            try
            {
                Snapshot();
            }
            catch (Exception exception)
            {
                enabledReport = false;
                Detach();
                Plugin.Log?.LogWarning("Native input audit stopped: " + exception.Message);
            }
        }

        private void Snapshot()
        {
            PlayerInput player = GameplayControllerInput.NativePlayer(InputManager.Instance);
            InputActionAsset currentAsset = player?.actions;

            // A new PlayerInput or a replaced actions asset both count as a change; Detach runs
            // first so handlers are never added twice to the same player or map.
            if (currentAsset != asset || player != attachedPlayer)
            {
                Detach();
                asset = currentAsset;
                attachedPlayer = player;

                if (attachedPlayer != null)
                    attachedPlayer.controlsChangedEvent.AddListener(Changed);

                if (asset != null)
                    foreach (InputActionMap map in asset.actionMaps)
                    {
                        maps.Add(map);
                        map.actionTriggered += Canceled;
                    }
            }

            if (snapshots >= 32)
                return;

            // Builds text shaped like "scheme=<scheme> paired=<id>:<layout>;
            // available=<id>:<layout>;", with one id:layout entry per paired device and per
            // connected gamepad.
            StringBuilder summary = new StringBuilder("scheme=").Append(player?.currentControlScheme).Append(" paired=");
            if (player != null)
                foreach (InputDevice device in player.devices)
                    summary.Append(device.deviceId).Append(':').Append(device.layout).Append(';');

            summary.Append(" available=");
            foreach (Gamepad gamepad in Gamepad.all)
                summary.Append(gamepad.deviceId).Append(':').Append(gamepad.layout).Append(';');

            string result = summary.ToString();

            // Mode and menu state are not part of the comparison, so they and the prompt and
            // binding lines below are logged only when device data changes.
            if (result == last)
                return;

            last = result;
            snapshots++;
            Plugin.Log?.LogInfo(
                "[NativeInputAudit] " + result + " mode=" + InputManager.Instance?.InputMode
                + " menu=" + ModMenuInput.Busy);

            // Resolve the ordinary Interact prompt too.
            InputManager manager = InputManager.Instance;
            InputAction interact = manager?.GetActionByInputTarget(InputTarget.INTERACT);
            if (interact != null)
            {
                // Resolves the default binding for the current input mode, then asks the manager
                // how it is shown; the text and icon come back through the out parameters.
                InputBinding binding = manager.GetDefaultBinding(interact, manager.InputMode);
                manager.TryGetInputDisplay(binding, interact, out string text, out Sprite sprite);
                Plugin.Log?.LogInfo(
                    "[NativeInputAuditPrompt] action=" + interact.name +
                    " path=" + binding.effectivePath +
                    " group=" + binding.groups + " text=" + text + " icon=" + sprite?.name);
            }

            // Audit the ordinary game bindings for Interact, Sprint and View.
            if (asset != null)
                foreach (string name in new[] { "Interact", "Sprint", "View" })
                {
                    // Passing false makes a missing action return null rather than throw, so
                    // absent names are skipped.
                    InputAction action = asset.FindAction(name, false);

                    if (action != null)
                    {
                        StringBuilder paths = new StringBuilder();
                        foreach (InputBinding binding in action.bindings)
                            paths.Append(binding.effectivePath).Append('[').Append(binding.groups).Append("];");

                        Plugin.Log?.LogInfo(
                            "[NativeInputAuditBinding] " + name +
                            " enabled=" + action.enabled +
                            " active=" + action.activeControl?.path +
                            " bindings=" + paths);
                    }
                }
        }

        private void Canceled(InputAction.CallbackContext context)
        {
            // Reports only a cancel whose control is a button on a gamepad that is still added and
            // still pressed, meaning the action ended while the player kept holding it; cancels
            // while the mod menu is busy are ignored.
            if (cancellations >= 12 || context.phase != InputActionPhase.Canceled ||
                ModMenuInput.Busy || !(context.control is UnityEngine.InputSystem.Controls.ButtonControl control) ||
                control.device is not Gamepad gamepad || !gamepad.added || !control.isPressed)
                return;

            cancellations++;

            Plugin.Log?.LogWarning("[NativeInputAuditHeldCancel] action=" + context.action.name +
                " control=" + control.path + " stillHeld=true focus=" + InputManager.Instance?.HasFocus +
                " locked=" + InputManager.Instance?.IsInputLocked + " scheme=" +
                GameplayControllerInput.NativePlayer(InputManager.Instance)?.currentControlScheme);
        }

        /// <summary>
        /// Unhooking here stops handlers firing while disabled; once re-enabled, the next Update's
        /// Snapshot re-attaches because the asset was cleared.
        /// </summary>
        private void OnDisable()
        {
            Detach();
            last = null;
        }

        private void OnDestroy()
        {
            Detach();
        }
    }
}

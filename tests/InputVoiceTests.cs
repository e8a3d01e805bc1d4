using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class InputVoiceTests : PluginTest
{
    [Fact]
    public void DualSenseHandoverIsDroppedBesideItsXInputTwinWhileHintsRefreshAndTheAuditLogs()
    {
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.actionMaps.Add(new InputActionMap("Player"));
        asset.actionMaps[0].actions.Add(new InputAction("Interact", "<Gamepad>/buttonSouth"));
        var manager = new GameObject("InputManager", typeof(PlayerInput), typeof(InputManager), typeof(UIManager), typeof(EventSystem));
        var player = manager.GetComponent<PlayerInput>();
        player.actions = asset;
        var xinput = Gamepad.Add("XInputControllerWindows");
        var dualSense = Gamepad.Add("DualSenseGamepadHID");
        void Press() { xinput.buttonSouth.Press(); dualSense.buttonSouth.Press(); Frames(.05f); xinput.buttonSouth.Release(); dualSense.buttonSouth.Release(); Frames(.05f); }

        Press();
        manager.GetComponent<InputManager>().InputMode = InputMode.ControllerSteamDeck;
        Press();
        Assert.Same(xinput, player.devices.Single());
        Assert.Contains(Log, l => l.EndsWith("[DuplicateControllerFilter] preferred=" + xinput.deviceId + ":XInputControllerWindows ignoredHandover=" + dualSense.deviceId + ":DualSenseGamepadHID"));
        Assert.Contains(Log, l => l.EndsWith("[NativeControllerHintRefresh] native Gamepad UI refreshed for " + xinput.deviceId + ":XInputControllerWindows"));
        Assert.Contains(Log, l => l.Contains("[NativeInputAudit] scheme= paired=" + xinput.deviceId + ":XInputControllerWindows; available="));
        Assert.Contains(Log, l => l.EndsWith("[NativeInputAuditPrompt] action=Interact path=<Gamepad>/buttonSouth group= text=buttonSouth icon="));

        xinput.buttonSouth.Press();
        Frames(.05f);
        player.enabled = false;
        Assert.Contains(Log, l => l.Contains("[NativeInputAuditHeldCancel] action=Interact control=/Gamepad/buttonSouth stillHeld=true"));
    }
}

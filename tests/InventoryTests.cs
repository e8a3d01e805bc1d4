using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class InventoryTests : PluginTest
{
    [Fact]
    public void UpgradedInventoryHoldsMoreItemsShowsTheirRowTakesKeysAndFasterWalking()
    {
        Service.Get(out SaveManager save);
        Player.PlayerId = "p1";
        save.SetInt("PLAYER.p1.YAPYAPEXP.UPGRADE.1", 1);
        save.SetInt("PLAYER.p1.YAPYAPEXP.UPGRADE.2", 2);
        var hud = Hud();
        var pad = Gamepad.Add();
        var input = new GameObject("Input");
        input.SetActive(false);
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        actions.actionMaps.Add(new InputActionMap("Player") { actions = { new InputAction("GpMove", "<Gamepad>/leftStick") } });
        input.AddComponent<PlayerInput>().actions = actions;
        input.AddComponent<InputManager>().InputMode = InputMode.Gamepad;
        input.SetActive(true);
        Frames(1.5f);
        for (int i = 0; i < 5; i++) Assert.True(Player.Inventory.ServerTryAddItem(Item()));
        Assert.False(Player.Inventory.ServerTryAddItem(Item()));
        Frames(0.1f);
        var slots = (UIInventorySlot[])AccessTools.Field(typeof(UIInventory), "inventorySlots").GetValue(hud);
        Assert.Equal(5, slots.Length);
        Assert.True(hud.GetComponent<UpgradeSlotRow>().Root.gameObject.activeSelf);
        Keyboard.current.SetKey(Key.Digit5, true);
        Frames(0.02f);
        Assert.Equal(4, Player.Inventory.CurrentMainHandSlot);
        pad.leftStick.SetValue(new Vector2(0f, 1f));
        Frames(1.5f);
        Assert.Equal(4.2f, new Vector3(Player.Rigidbody.linearVelocity.x, 0f, Player.Rigidbody.linearVelocity.z).magnitude, 2);
    }

    static NetworkPuppetProp Item()
    {
        var item = new GameObject("Item", typeof(NetworkIdentity), typeof(NetworkPuppetProp));
        NetworkServer.Spawn(item);
        return item.GetComponent<NetworkPuppetProp>();
    }

    /// <summary>The game's inventory HUD: three slots under one panel.</summary>
    static UIInventory Hud()
    {
        var panel = new GameObject("Inventory", typeof(RectTransform));
        panel.SetActive(false);
        var hud = panel.AddComponent<UIInventory>();
        var slots = Enumerable.Range(0, 3).Select(i => new GameObject("Slot" + i, typeof(RectTransform), typeof(UIInventorySlot)).GetComponent<UIInventorySlot>()).ToArray();
        foreach (var slot in slots) slot.transform.SetParent(panel.transform, false);
        AccessTools.Field(typeof(UIInventory), "inventorySlots").SetValue(hud, slots);
        panel.SetActive(true);
        return hud;
    }
}

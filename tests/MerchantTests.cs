using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class MerchantTests : PluginTest
{
    [Fact]
    public void F4OrThePadChordFacingTheShopkeeperOpensTheWindowWhoseButtonsSendRequests()
    {
        Ready();
        Player.Blackboard.AimDirection = Vector3.back;
        Press(Keyboard.current[Key.F4]);
        Assert.Equal("", Hint());
        Assert.Null(GameObject.Find("ExpandedMerchant"));

        FaceShopkeeper();
        Assert.Equal(Loc.Format("shop.hint", "F4"), Hint());
        Press(Keyboard.current[Key.F4]);
        Assert.Equal("release.open", ReleaseNetwork.Status);
        Assert.All(new[] { "shop.wands", "shop.upgrades", "shop.classes", "shop.reforge" }, tab => Labelled(Loc.Text(tab)));
        GameManager.Instance.ModifyGold(1000);
        Click(Loc.Text("shop.upgrades"));
        Click(Loc.Format("shop.buy_price", Balance.I("UpgradeHealth", "Level1Price")));
        Assert.Equal("upgrade.success", ReleaseNetwork.Status);
        Assert.Equal(1000 - Balance.I("UpgradeHealth", "Level1Price"), GameManager.Instance.Gold);

        Press(Keyboard.current[Key.F4]);
        Assert.Null(GameObject.Find("ExpandedMerchant"));
        ReleaseNetwork.Status = "";
        Gamepad pad = Gamepad.Add();
        Frames(0.1f);
        pad.dpad.up.Press();
        Press(pad.buttonSouth);
        Assert.Equal("release.open", ReleaseNetwork.Status);
        Assert.NotNull(GameObject.Find("ExpandedMerchant"));
    }

    /// <summary>The game's part for a merchant visit: its input manager, a loaded save slot, the player known by id.</summary>
    void Ready()
    {
        new GameObject("InputManager", typeof(PlayerInput), typeof(InputManager));
        Object.FindFirstObjectByType<SaveManager>().LoadSlot(0);
        Player.PlayerId = "p1";
        Frames(0.5f);
    }

    void FaceShopkeeper()
    {
        Player.Blackboard.AimDirection = (new Vector3(0f, 1.5f, 1.5f) - Player.LookOrigin).normalized;
        Frames(0.5f);
    }

    static string Hint() => (string)AccessTools.Field(typeof(ContextHints), "hint").GetValue(Object.FindFirstObjectByType<ContextHints>());

    static void Press(UnityEngine.InputSystem.Controls.ButtonControl control)
    {
        control.Press();
        Frames(0.1f);
        control.Release();
        Frames(0.4f);
    }

    static UnityEngine.UI.Button Labelled(string text) => Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
        .Single(b => b.GetComponentInChildren<TMPro.TMP_Text>().text.StartsWith(text));

    static void Click(string text)
    {
        Labelled(text).onClick.Invoke();
        Frames(0.5f);
    }
}

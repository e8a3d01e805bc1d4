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

    [Fact]
    public void UpgradesAreBoughtWithTeamGoldSavedPerPlayerAndSentBack()
    {
        Ready();
        LocalClient other = LocalNetwork.AddClient();
        SaveManager save = Object.FindFirstObjectByType<SaveManager>();
        GameManager.Instance.ModifyGold(40 + 120 + 120 + 10);
        for (int kind = 0; kind < 3; kind++) Upgrade(kind);
        Assert.Equal(10, GameManager.Instance.Gold);
        Assert.Equal("upgrade.success", ReleaseNetwork.Status);
        Assert.Equal(110, Player.Hurtbox.MaxHealth);
        Assert.Equal(4, Player.Inventory.Items.Count);
        using (other.Use()) Assert.Equal((1, 1, 1), Levels(CharacterUpgrades.Levels(Player)));
        Upgrade(2, expected: 1);
        Assert.Equal("error.gold", ReleaseNetwork.Status);
        Assert.Equal(10, GameManager.Instance.Gold);
        save.LoadSlot(0);
        for (int kind = 0; kind < 3; kind++) Assert.True(save.TryGetInt("PLAYER.p1.YAPYAPEXP.UPGRADE." + kind, out int level) && level == 1);
    }

    [Fact]
    public void ClassStaminaAndShieldAreBoughtTheShieldAbsorbsAndRegeneratesOnTheHudAndAClassResetRefunds()
    {
        Ready();
        var canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas), typeof(UIPlayer));
        var hp = new GameObject("HpFill", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        hp.transform.SetParent(canvas.transform, false);
        AccessTools.Field(typeof(UIPlayer), "hpBarFill").SetValue(canvas.GetComponent<UIPlayer>(), hp.GetComponent<UnityEngine.UI.Image>());
        GameManager.Instance.ModifyGold(1000);
        Request(1, value: (int)PlayerClass.Heavy);
        Request(2);
        Request(3);
        Assert.Equal(1000 - 350 - 60 - 200, GameManager.Instance.Gold);
        Assert.Equal((120, 120), (Player.Hurtbox.MaxHealth, Player.Hurtbox.Health));
        Assert.Equal((100 + 5) * (1 - .15f), Player.Blackboard.MaxStamina, 3);

        Player.Hurtbox.OnHit(20, 0f, Vector3.forward, null, false, false, false, 0);
        Assert.Equal((115, 0f), (Player.Hurtbox.Health, PlayerProgression.State(Player).Shield));
        NetworkServer.SendToAll(new ReleaseEvent { Kind = 3, Owner = Player.netId, Until = NetworkTime.time + 10.5 });
        Frames(3f);
        Assert.Equal(1f, PlayerProgression.State(Player).Shield);
        Assert.True(GameObject.Find("ShieldBar").activeInHierarchy);
        Assert.Equal("1 / 15", GameObject.Find("ShieldValue").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal(Loc.Format("hud.anchor", 8), GameObject.Find("ActiveEffects").GetComponent<TMPro.TMP_Text>().text);

        Request(4);
        Assert.Equal(1000 - 350 - 60 - 200 + 175, GameManager.Instance.Gold);
        Assert.Equal((0, 100), (PlayerProgression.State(Player).Class, Player.Hurtbox.MaxHealth));
    }

    [Fact]
    public void WithTwoPlayersAnExpensivePurchaseWaitsForTheBallotWindowsVote()
    {
        Ready();
        LocalClient other = LocalNetwork.AddClient();
        var second = new GameObject("Player2", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(PawnHurtbox), typeof(Pawn));
        second.transform.position = new Vector3(1f, 1f, 0f);
        second.GetComponent<Pawn>().PlayerId = "p2";
        LocalNetwork.AddPlayer(other.ServerConnection, second);
        Frames(0.5f);
        GameManager.Instance.ModifyGold(1000);
        Request(3, from: other);
        Assert.Equal(1000, GameManager.Instance.Gold);
        Click(Loc.Text("vote.yes"));
        Assert.Null(GameObject.Find("ExpandedMerchant"));
        Assert.Equal((800, 1), (GameManager.Instance.Gold, PlayerProgression.State(second.GetComponent<Pawn>()).ShieldLevel));

        Request(1, value: (int)PlayerClass.Mage, from: other);
        Click(Loc.Text("vote.no"));
        Assert.Equal("vote.failed", ReleaseNetwork.Status);
        Assert.Equal((800, 0), (GameManager.Instance.Gold, PlayerProgression.State(second.GetComponent<Pawn>()).Class));
    }

    [Fact]
    public void StaleClicksBuyersOutOfReachAndResetsOverFilledSlotsAreRefused()
    {
        Ready();
        GameManager.Instance.ModifyGold(1000);
        Request(1, value: (int)PlayerClass.Scavenger);
        Player.Inventory.Items[3] = new InventoryItem(new GameObject("Crate", typeof(NetworkPuppetProp)).GetComponent<NetworkPuppetProp>());
        Request(4);
        Assert.Equal("error.slots", ReleaseNetwork.Status);
        Request(2, expected: 1);
        Assert.Equal("error.stale", ReleaseNetwork.Status);
        Player.SvTeleport(new Vector3(0f, 1f, -5f), false, false);
        Request(2);
        Assert.Equal("error.merchant", ReleaseNetwork.Status);
        Assert.Equal((1000 - 325, 4, 0), (GameManager.Instance.Gold, PlayerProgression.State(Player).Class, PlayerProgression.State(Player).Stamina));
    }

    static void Request(int action, int value = 0, int expected = 0, LocalClient from = null)
    {
        using (from?.Use()) NetworkClient.Send(new ReleaseRequest { Merchant = GameObject.Find("Shopkeeper").GetComponent<NetworkIdentity>().netId, Action = action, Value = value, Expected = expected });
        Frames(0.2f);
    }

    static (int, int, int) Levels(UpgradeLevels levels) => (levels.Hp, levels.Speed, levels.Inventory);

    static void Upgrade(int kind, int expected = 0)
    {
        NetworkClient.Send(new UpgradeRequest { Merchant = GameObject.Find("Shopkeeper").GetComponent<NetworkIdentity>().netId, Kind = kind, Expected = expected, Token = 1 });
        Frames(0.2f);
    }

    /// <summary>The game's part for a merchant visit: its input manager, a loaded save slot, the player known by id.</summary>
    void Ready()
    {
        // The plug-in's statics outlive the previous test, stamped by the clock that the stand-in engine restarted.
        AccessTools.Field(typeof(ModMenuInput), "releasedFrame").SetValue(null, -100);
        foreach (var (type, name) in new[] { (typeof(PlayerProgression), "RuntimeStates"), (typeof(CharacterUpgrades), "LastRequest") })
            ((System.Collections.IDictionary)AccessTools.Field(type, name).GetValue(null)).Clear();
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

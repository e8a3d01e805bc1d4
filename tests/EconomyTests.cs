/*
 * Tests the economy changes with shops, loot and scoring built by hand on the in-process server.
 * The helpers at the end change config values and restart, register priced wand prefabs, and build
 * a spawned shop whose listings are read back by net id. The tests cover how the shop prices and
 * stocks wands and restores them from the save, and how a bought staff gets a trait that is sent,
 * saved, restored and reforged. They also cover how spawners and frogs swap expensive wands, how
 * round score grows with completed quotas, and the trait and loot draws.
 */
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAPExpanded.Example;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class EconomyTests : PluginTest
{
    [Fact]
    public void ShopPricesItsWandsStocksStaffsAndRestoresThem()
    {
        // A cheap wand with asset 2001 and price 30 is the only entry given to the new shop's wand
        // pool.
        var spark = Wand("Wand_Spark", 2001, 30);
        Service.Get(out SaveManager save);
        // The saved shop string places Frost in listing 0 and the 2001 wand in listing 1, each
        // asset id formatted by PropPersistence.
        save.SetString("GAME.SHOP_ACTIVE", "0:" + PropPersistence.FormatAssetId(NetworkWandRegistry.FrostAssetId) + ":0,1:" + PropPersistence.FormatAssetId(2001) + ":0");
        var shop = NewShop(2, spark);
        var frost = Listing(shop, 0);
        Assert.Equal(NetworkWandRegistry.FrostAssetId, frost.netIdentity.assetId);
        Assert.True(frost.IsShopItem);
        Assert.Equal(160, frost.purchasePrice);
        // The listed prices must be 160 for Frost and 120 for the wand whose own purchasePrice is
        // 30.
        Assert.Equal(120, Listing(shop, 1).purchasePrice);
        var pool = ((Shop.Section)AccessTools.Field(typeof(Shop), "wandSection").GetValue(shop)).propPool;
        // The pool ends with the given wand first, followed by the Frost and Chaos staffs.
        Assert.Equal(new[] { 2001u, NetworkWandRegistry.FrostAssetId, NetworkWandRegistry.ChaosAssetId }, pool.Select(p => p.prop.GetComponent<NetworkIdentity>().assetId));
        GameManager.Instance.ModifyGold(100);
        Assert.True(shop.TryBuyRestock());
        // After 100 gold is added, one restock must leave 80 gold and raise the next restock price
        // to 40.
        Assert.Equal(80, GameManager.Instance.Gold);
        Assert.Equal(40, shop.CurrentRestockPrice);
    }

    [Fact]
    public void BoughtStaffRollsATraitThatScalesItsSpellsIsSentSavedAndReforged()
    {
        // Skip(1) leaves out the first WandTrait name. Every other trait gets weight 0 except Wide
        // and Narrow, which get 1, so the roll can only give one of those two.
        Settings(System.Enum.GetNames(typeof(WandTrait)).Skip(1).Select(t => ("Traits", t + "Weight", (object)(t is "Wide" or "Narrow" ? 1d : 0d))).ToArray());
        Service.Get(out SaveManager save);
        save.LoadSlot(0);
        save.SetString("GAME.SHOP_ACTIVE", "0:" + PropPersistence.FormatAssetId(NetworkWandRegistry.FrostAssetId) + ":0");
        var shop = NewShop(1);
        var staff = Listing(shop, 0);
        var rink = Rink(staff);
        GameManager.Instance.ModifyGold(200);
        shop.PurchaseItem(staff, Player.netIdentity);
        // Buying the 160-gold Frost listing leaves 40 of the 200 gold.
        Assert.Equal(40, GameManager.Instance.Gold);
        var trait = WandModifierSystem.Records[staff.netId].Trait;
        // Wide must give an IceRink radius of 4.95 and Narrow 4.05.
        Assert.Equal(trait == WandTrait.Wide ? 4.95f : 4.05f, rink.Radius, 3);
        WandModifierSystem.Records.Clear();
        // The records are cleared and then refilled by flushing queued messages, so the trait must
        // have been sent over the network.
        LocalNetwork.Flush();
        Assert.Equal(trait, WandModifierSystem.Records[staff.netId].Trait);
        Player.PlayerId = "p1";
        staff.OnPickedUp(Player.netIdentity);
        Player.Inventory.ServerTryAddItem(staff);
        Player.Inventory.ServerPersistInventory();
        // The persisted inventory must hold the trait as an int under the player's slot-0 YE_TRAIT
        // key.
        Assert.True(save.TryGetInt("PLAYER.p1.INVENTORY.0.YE_TRAIT", out int saved) && saved == (int)trait);
        Player.Inventory.ServerRemoveFromSlot(0);
        Assert.True(Player.Inventory.ServerRestoreInventory());
        var restored = Player.Inventory.Items[0].PropInstance;
        Assert.Equal(trait, WandModifierSystem.Records[restored.netId].Trait);
        Frames(0.2f);
        // Action 5 names the shopkeeper as merchant and the current trait as Expected. Success
        // costs the remaining 40 gold.
        NetworkClient.Send(new ReleaseRequest { Action = 5, Target = restored.netId, Expected = (int)trait, Merchant = Object.FindFirstObjectByType<YAPYAP.Npc.Shopkeeper.ShopkeeperStateMachine>().netId });
        Frames(0.1f);
        Assert.Equal("upgrade.success", ReleaseNetwork.Status);
        Assert.Equal(0, GameManager.Instance.Gold);
        // The reforged radius must be the other trait's value, so the new trait differs from the
        // old one.
        Assert.Equal(trait == WandTrait.Wide ? 4.05f : 4.95f, Rink(restored).Radius, 3);
    }

    /// <summary>
    /// Searches inactive children too. First throws if the staff has no IceRink spell.
    /// </summary>
    static SpellDefinition Rink(Component staff) => staff.GetComponentsInChildren<Spell>(true).Select(CustomSpellSystem.Definition).First(d => d?.Id == SpellId.IceRink);

    [Fact]
    public void SpawnersAndFrogsReplaceAnExpensiveWandAndKeepACheapOne()
    {
        // Acceptance at price 200 is set to 0 before the loot checks below.
        Settings(("WandLoot", "AcceptanceAtPrice200", 0d));
        var storm = Wand("Wand_Storm", 2002, 50);
        var cheap = Wand("Wand_Ember", 2003, 10);
        // The 50-priced wand must come out as asset 1002, while the 10-priced wand must be kept as
        // 2003.
        Assert.Equal(1002u, Spawned(new RandomEntitySpawner.SpawnEntity { prefab = storm, chance = 1f }));
        Assert.Equal(2003u, Spawned(new RandomEntitySpawner.SpawnEntity { prefab = cheap, chance = 1f }));
        var frog = new GameObject("Frog", typeof(NetworkIdentity), typeof(YAPYAP.Npc.Frog.FrogStateMachine)).GetComponent<YAPYAP.Npc.Frog.FrogStateMachine>();
        var reward = new YAPYAP.Npc.Frog.FrogStateMachine.Reward { item = storm.GetComponent<NetworkIdentity>() };
        AccessTools.Field(frog.GetType(), "rewards").SetValue(frog, new[] { reward });
        frog.transform.position = new Vector3(-5f, 0f, 0f);
        frog.DropRewardItem();
        // The frog's reward must also be swapped to 1002 and must land at the frog's spot raised
        // by 0.5 and pushed 0.5 along z.
        Assert.Contains(NetworkServer.spawned.Values, i => i.assetId == 1002 && i.transform.position == new Vector3(-5f, 0.5f, 0.5f));
    }

    /// <summary>A loot spawner with one entry starts on the server; the asset id of what it spawned.</summary>
    static uint Spawned(RandomEntitySpawner.SpawnEntity entry)
    {
        var go = new GameObject("Spawner", typeof(NetworkIdentity));
        // The object stays inactive while the spawner is added, so Unity defers the spawner's
        // Awake until the entries set by reflection are in place.
        go.SetActive(false);
        var spawner = go.AddComponent<RandomEntitySpawner>();
        AccessTools.Field(typeof(RandomEntitySpawner), "spawnEntities").SetValue(spawner, new[] { entry });
        // Using the spawned count as z gives each spawner a distinct spot to find its own spawn
        // by.
        go.transform.position = new Vector3(5f, 0.5f, NetworkServer.spawned.Count);
        go.SetActive(true);
        NetworkServer.Spawn(go);
        // Single throws unless exactly one other spawned object shares the spawner's position.
        return NetworkServer.spawned.Values.Single(i => i.transform.position == go.transform.position && i.gameObject != go).assetId;
    }

    [Fact]
    public void RoundScoreGrowsPerCompletedQuotaButQuestRewardsDoNot()
    {
        var popUp = new GameObject("PopUp").AddComponent<UIPopUp>();
        new GameObject("UI").AddComponent<UIManager>().uiGame = new GameObject("Game").AddComponent<UIGame>();
        UIManager.Instance.uiGame.uiPopUp = popUp;
        var game = GameManager.Instance;
        game.QuotaSessionsCompleted = 1;
        game.ModifyRoundScore(100);
        // With one quota completed, a 100-point score event must add 129.
        Assert.Equal(129, game.RoundScore);
        new GameObject("Tasks").AddComponent<DungeonTasks>().ServerOnTaskCompleted(50);
        // The 50 points from a task must be added unchanged.
        Assert.Equal(179, game.RoundScore);
        game.RpcOnScoreEvent(100, Vector3.zero);
        // The pop-up for a 100-point score event must show the grown 129.
        Assert.Equal(129, AccessTools.Field(typeof(UIPopUp), "shownPoints").GetValue(popUp));
    }

    [Fact]
    public void TraitDrawsFollowTheirWeightsAndARerollNeverRepeats()
    {
        var pool = new[] { WandTrait.Light, WandTrait.Heavy, WandTrait.Quick };
        var random = new System.Random(7);
        // The draws depend on the seeded Random(7). Six draws must give each of the three traits
        // exactly twice.
        var draws = Enumerable.Range(0, 6).Select(_ => WandModifierSystem.RollEligible(pool, WandTrait.None, random)).ToList();
        Assert.All(pool, t => Assert.Equal(2, draws.Count(d => d == t)));
        Assert.DoesNotContain(WandTrait.Heavy, Enumerable.Range(0, 6).Select(_ => WandModifierSystem.RollEligible(pool, WandTrait.Heavy, random)));
        // When the pool holds only the excluded trait, the roll gives None.
        Assert.Equal(WandTrait.None, WandModifierSystem.RollEligible(new[] { WandTrait.Heavy }, WandTrait.Heavy, random));
    }

    [Fact]
    public void LootAcceptanceFollowsThePricePointsAndTheFallbackItsWeightedChances()
    {
        // Chance must be 0.8 at price 60, 1 at price 10 and 0.025 at price 900, checked to six
        // decimals.
        Assert.Equal(0.8, LootRules.Chance(60), 6);
        Assert.Equal(1d, LootRules.Chance(10));
        Assert.Equal(0.025, LootRules.Chance(900), 6);
        // With a 0.6 chance at price 80, a roll of 0.6 is refused and 0.59 is accepted.
        Assert.False(LootRules.Accept(80, 0.6));
        Assert.True(LootRules.Accept(80, 0.59));
        // With weights 2, 1, 5, chances 0.5, 1, 0 and roll 0.6, the pick must be index 1. A lone
        // entry with chance 0 gives -1.
        Assert.Equal(1, LootRules.PickFallback(new[] { 2d, 1d, 5d }, new[] { 0.5, 1d, 0d }, 0.6));
        Assert.Equal(-1, LootRules.PickFallback(new[] { 1d }, new[] { 0d }, 0.5));
    }

    void Settings(params (string section, string key, object value)[] values)
    {
        var config = Object.FindFirstObjectByType<Plugin>().Config;
        // Values are set on the plugin's ConfigFile, saved to disk, and then picked up by the
        // restart.
        foreach (var (section, key, value) in values) config[section, key].BoxedValue = value;
        config.Save();
        Restart();
    }

    static GameObject Wand(string name, uint assetId, int price)
    {
        // Builds a prefab with a wand prop and a FishifySpell, sets its price, and adds it to the
        // manager's spawnPrefabs.
        var prefab = Start.Prefab(name, assetId, typeof(NetworkPuppetWandProp), typeof(FishifySpell));
        prefab.GetComponent<NetworkPuppetWandProp>().purchasePrice = price;
        NetworkManager.singleton.spawnPrefabs.Add(prefab);
        return prefab;
    }

    /// <summary>A shop as the scene holds it: listings and a wand pool, spawned on the server.</summary>
    static Shop NewShop(int listings, params GameObject[] pool)
    {
        var go = new GameObject("Shop2");
        // The shop is inactive while its listings and wand pool are filled in by reflection, so
        // Unity defers its Awake until activation.
        go.SetActive(false);
        go.AddComponent<NetworkIdentity>();
        var shop = go.AddComponent<Shop>();
        AccessTools.Field(typeof(Shop), "allListings").SetValue(shop, Enumerable.Range(0, listings)
            .Select(i => new GameObject("Listing" + i, typeof(ShopListing)) { transform = { position = new Vector3(i, 1f, 3f) } }.GetComponent<ShopListing>()).ToArray());
        ((Shop.Section)AccessTools.Field(typeof(Shop), "wandSection").GetValue(shop)).propPool =
            pool.Select(p => new Shop.Section.Pool { prop = p.GetComponent<NetworkPuppetProp>(), weight = 1f }).ToArray();
        go.SetActive(true);
        // The shop must be spawned after activation; NetworkServer.Spawn throws without an active
        // server.
        NetworkServer.Spawn(go);
        return shop;
    }

    static NetworkPuppetProp Listing(Shop shop, int index) =>
        NetworkServer.spawned[shop.ListingObjectNetIds[index]].GetComponent<NetworkPuppetProp>();
}

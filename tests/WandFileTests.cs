/*
 * Checks how staffs are saved per save slot across host shutdowns and game restarts. The first
 * test moves the unslotted legacy wand file into slot 2, adds an inventory row, restores world and
 * inventory staffs after a restart, and deletes the file with the slot. The other two check that a
 * staff listed both in the slot file and in the game's inventory save comes back only once. They
 * also check that a guest's staff is left to the game's save and restored once on rejoin.
 */
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class WandFileTests : PluginTest
{
    [Fact]
    public void LegacyFileMigratesOnceAndWorldAndInventoryWandsComeBackAfterRestartUntilTheSaveIsDeleted()
    {
        string legacy = Path.Combine(ConfigFolder, "YAPYAPExpanded_wands.txt"), file = Path.Combine(ConfigFolder, "YAPYAPExpanded_wands_slot_2.txt");
        // One legacy world row for a Chaos staff; the restored staff is later expected at exactly
        // (3, 0.5, 1), the first three numbers after its kind.
        File.WriteAllText(legacy, "Chaos|3|0.5|1|0|0|0|1\n");
        HostStopsAndGameRestarts();
        Object.FindFirstObjectByType<SaveManager>().LoadSlot(2);
        StandInEngine.Play(3f, 0.1f);
        Assert.False(File.Exists(legacy));
        // The legacy file is not deleted but renamed with a suffix that names the slot it went to.
        Assert.True(File.Exists(legacy + ".migrated_to_slot_2"));
        var frost = NetworkWandRegistry.SpawnServerAt(WandKind.Frost, Player.transform.position, Quaternion.identity, false);
        Player.PlayerId = "host";
        Player.Inventory.ServerTryAddItem(frost.GetComponent<NetworkPuppetProp>());
        Player.Inventory.ServerPersistInventory();
        // Rows are cut to their leading fields before comparing: three for an inventory row (I,
        // kind, 0) and five for a world row (W, kind and the three position numbers). They are
        // then sorted, so the order of rows in the file does not matter.
        Assert.Equal(new[] { "I|Frost|0", "W|Chaos|3|0.5|1" }, File.ReadAllLines(file).Select(r => string.Join("|", r.Split('|').Take(r[0] == 'I' ? 3 : 5))).OrderBy(r => r));

        HostStopsAndGameRestarts();
        Object.FindFirstObjectByType<SaveManager>().LoadSlot(2);
        StandInEngine.Play(3.5f, 0.1f);
        // Only instances with a nonzero netId count, which leaves out wand objects that were never
        // network-spawned.
        var chaos = Object.FindObjectsByType<CustomWandIdentity>(FindObjectsSortMode.None).Where(w => w.Kind == WandKind.Chaos && w.GetComponent<NetworkIdentity>().netId != 0);
        Assert.Equal(new Vector3(3f, 0.5f, 1f), chaos.Single().transform.position);
        Assert.Equal(WandKind.Frost, Player.Inventory.Items[0].PropInstance.GetComponent<CustomWandIdentity>().Kind);

        Object.FindFirstObjectByType<SaveManager>().DeleteSlot(2);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void AStaffTheGameSavedInTheInventoryIsRestoredOnceNotTwice()
    {
        File.WriteAllText(Path.Combine(ConfigFolder, "YAPYAPExpanded_wands_slot_1.txt"), "I|Chaos|0\n");
        HostStopsAndGameRestarts();
        var save = Object.FindFirstObjectByType<SaveManager>();
        save.LoadSlot(1);
        // The game's own save also holds a Chaos staff in inventory slot 0, so the staff is
        // recorded twice; a single spawned Chaos instance shows it is restored only once.
        save.SetString("PLAYER.host.INVENTORY.0", NetworkWandRegistry.ChaosAssetId.ToString());
        Player.PlayerId = "host";
        Assert.True(Player.Inventory.ServerRestoreInventory());
        StandInEngine.Play(3.5f, 0.1f);
        Assert.Single(NetworkServer.spawned.Values, i => i.assetId == NetworkWandRegistry.ChaosAssetId);
        Assert.Equal(WandKind.Chaos, Player.Inventory.Items[0].PropInstance.GetComponent<CustomWandIdentity>().Kind);
    }

    [Fact]
    public void AStaffInAGuestsInventoryIsLeftToTheGamesSaveAndComesBackOnceWhenTheGuestRejoins()
    {
        // The guest joins before the slot loads: its client's frames share the plug-in's state and would end the session.
        var guest = Join().pawn;
        guest.PlayerId = "guest";
        Object.FindFirstObjectByType<SaveManager>().LoadSlot(1);
        StandInEngine.Play(3f, 0.1f);
        var frost = NetworkWandRegistry.SpawnServerAt(WandKind.Frost, guest.transform.position, Quaternion.identity, false);
        guest.Inventory.ServerTryAddItem(frost.GetComponent<NetworkPuppetProp>());
        guest.Inventory.ServerPersistInventory();
        Assert.True(Object.FindFirstObjectByType<SaveManager>().TryGetString("PLAYER.guest.INVENTORY.0", out string stored));

        HostStopsAndGameRestarts();
        guest = Join().pawn;
        guest.PlayerId = "guest";
        var save = Object.FindFirstObjectByType<SaveManager>();
        save.LoadSlot(1);
        save.SetString("PLAYER.guest.INVENTORY.0", stored); // the game's save file outlives the restart; the stand-in's does not
        StandInEngine.Play(3.5f, 0.1f);
        Assert.True(guest.Inventory.ServerRestoreInventory());
        Assert.Single(NetworkServer.spawned.Values, i => i.assetId == NetworkWandRegistry.FrostAssetId);
    }

    /// <summary>The host leaves (the plug-in sees its session end), then the game is closed and started again.</summary>
    void HostStopsAndGameRestarts()
    {
        LocalNetwork.Shutdown();
        Frames(0.05f);
        Restart();
    }
}

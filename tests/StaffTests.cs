/*
 * Checks the custom staffs end to end on a local host. Chaos and Frost spawn on the server and are
 * rebuilt on a joining client with their visual, their scene and their spell list, while Reality
 * is refused with a log line because its visual cannot load. A second test checks a Frost staff's
 * translated name and its inventory icon. It also checks that the staff's visual is hidden while
 * the staff is in the inventory and shown again once dropped.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class StaffTests : PluginTest
{
    [Fact]
    public void ChaosAndFrostAreBuiltOnHostAndClientAndRealityIsRefused()
    {
        Frames(0.1f);
        var chaos = NetworkWandRegistry.SpawnServerAt(WandKind.Chaos, new Vector3(1f, 1f, 0f), Quaternion.identity, false);
        var frost = NetworkWandRegistry.SpawnServerAt(WandKind.Frost, new Vector3(2f, 1f, 0f), Quaternion.identity, false);
        // Reality yields null instead of a staff without its visual, and the next assertion looks
        // for the matching log line.
        Assert.Null(NetworkWandRegistry.SpawnServerAt(WandKind.Reality, Vector3.zero, Quaternion.identity, false));
        Assert.Contains(Log, l => l.Contains("Reality staff visual could not be loaded"));
        var client = LocalNetwork.AddClient();
        Frames(0.1f);
        foreach (var host in new[] { chaos, frost })
        {
            uint netId = host.GetComponent<NetworkIdentity>().netId;
            GameObject built;
            // The client's copy is looked up by the host object's netId while client.Use() is in
            // effect, so NetworkClient.spawned is read from the client's side.
            using (client.Use()) built = NetworkClient.spawned[netId].gameObject;
            Assert.NotSame(host, built);
            foreach (var wand in new[] { host, built })
            {
                var kind = wand.GetComponent<CustomWandIdentity>().Kind;
                Assert.NotNull(wand.transform.Find(kind + "_CustomVisual"));
                Assert.Equal(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), wand.scene);
                // VoiceSpell keeps its spells in a non-public field, read here by reflection;
                // every entry must be an ExpandedStaffSpell tagged with the same kind as its wand.
                var spells = (Spell[])HarmonyLib.AccessTools.Field(typeof(VoiceSpell), "spells").GetValue(wand.GetComponentInChildren<VoiceSpell>());
                Assert.All(spells, s => Assert.Equal(kind, ((ExpandedStaffSpell)s).StaffKind));
            }
        }
        Assert.Equal(WandKind.Chaos, chaos.GetComponent<CustomWandIdentity>().Kind);
        Assert.Equal(WandKind.Frost, frost.GetComponent<CustomWandIdentity>().Kind);
    }

    [Fact]
    public void AStaffCarriesItsNameAndIconAndItsVisualHidesInTheInventoryAndShowsWhenDropped()
    {
        var frost = NetworkWandRegistry.SpawnServerAt(WandKind.Frost, new Vector3(1f, 1f, 0f), Quaternion.identity, false);
        var prop = frost.GetComponent<NetworkPuppetProp>();
        var english = new Translator(TranslatorLanguage.English, null, null, null);
        new GameObject("Localisation").AddComponent<LocalisationManager>().SetTranslator(english);
        Frames(0.05f);
        Assert.Equal("Frost staff", english.Translate(prop.ItemData.localisationKey, prop));
        Assert.Equal("Frost staff", prop.DisplayName);
        Assert.Equal("Frost staff", prop.interactStr);
        Assert.Equal("YAPYAPExpanded_FrostInventoryIcon", prop.ItemData.icon.name);
        var visual = frost.transform.Find("Frost_CustomVisual").gameObject;
        Player.Inventory.ServerTryAddItem(prop);
        // Adding the staff to the inventory turns its visual child off, and dropping everything
        // turns it back on.
        Assert.False(visual.activeSelf);
        Player.Inventory.SvDropAllItemsFromInventory();
        Assert.True(visual.activeSelf);
    }
}

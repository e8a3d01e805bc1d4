using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class AnchorTests : PluginTest
{
    /// <summary>A Reality staff as BuildStaff makes it (all but the visual), spawned and picked up by the holder.</summary>
    internal static VoiceSpell RealityStaff(Pawn holder)
    {
        var wand = Object.Instantiate(NetworkManager.singleton.spawnPrefabs.First(p => p.name == "Wand_Fire"));
        wand.SetActive(false);
        typeof(NetworkIdentity).GetField("_assetId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wand.GetComponent<NetworkIdentity>(), NetworkWandRegistry.RealityAssetId);
        Assert.True(CustomSpellSystem.ConfigureWand(wand, WandKind.Reality));
        wand.SetActive(true);
        NetworkServer.Spawn(wand);
        var prop = wand.GetComponent<NetworkPuppetWandProp>();
        prop.OnPickedUp(holder.netIdentity);
        return (VoiceSpell)prop.Spell;
    }

    [Fact]
    public void AnchorSavesRecallsAndRescuesFromALethalHit()
    {
        var staff = RealityStaff(Player);
        Frames(1f);
        Vector3 start = Player.transform.position;
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.True(AnchorSystem.Active(Player.netId));
        Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.Equal((start, false), (Player.transform.position, AnchorSystem.Active(Player.netId)));

        // With a fresh staff (the first one cools down) the player anchors again; a lethal hit, or a kill, recalls at 1 HP.
        foreach (System.Action kill in new System.Action[] { () => Player.Hurtbox.OnHit(500, 0f, Vector3.down, null, false, false, false, 0u), Player.Hurtbox.SvDoKill })
        {
            staff.GetComponent<NetworkPuppetWandProp>().OnDropped();
            staff = RealityStaff(Player);
            staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
            Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
            kill();
            Assert.Equal((start, 1, false), (Player.transform.position, Player.Hurtbox.Health, Player.IsDead));
        }
    }
}

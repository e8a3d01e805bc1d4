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
        Assert.True(Player.Blackboard.IsGrounded);
        Vector3 start = Player.transform.position;
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.True(AnchorSystem.Active(Player.netId));
        Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.Equal(start, Player.transform.position);
        Assert.False(AnchorSystem.Active(Player.netId));

        StandInEngine.Play(121f, 0.5f);
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.True(AnchorSystem.Active(Player.netId));
        Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
        Player.Hurtbox.OnHit(500, 0f, Vector3.down, null, false, false, false, 0u);
        Assert.Equal((start, 1, false), (Player.transform.position, Player.Hurtbox.Health, Player.IsDead));
    }
}

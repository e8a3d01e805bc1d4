/*
 * Tests how the mod's effects change things that already exist in the game: a trait on a stock
 * fish wand, a player class bonus on breaking props, the on-screen status list, and a spell aura
 * as a networked client sees it. Every test inherits the StaffTest helpers: `Frames` moves time
 * on, `Configure` rewrites a config section and restarts, and `Crate`, `Npc` and `Break` make
 * targets and measure score. Where a test needs a trait or a class, it writes it to the
 * `SaveManager` before the code that reads it runs.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class EffectTests : StaffTest
{
    /// <summary>
    /// Writes a private instance field by reflection; a misspelt name makes `GetField` return null,
    /// and the call then throws `NullReferenceException`.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

    [Fact]
    public void AVanillaSpellOnALongRangeWandReachesFartherWithoutCompounding()
    {
        var prefab = NetworkManager.singleton.spawnPrefabs.Find(p => p.name == "Wand_Fish");
        var fish = prefab.GetComponent<FishifySpell>();
        // The spell data is set on the prefab before any wand is spawned from it, and "FISHIFY"
        // matches the default command of `StaffTest.Cast`.
        Set(fish, "spellData", ScriptableObject.CreateInstance<SpellData>());
        fish.SpellData.voiceCommandKey = "FISHIFY"; fish.SpellData.charges = 2; fish.SpellData.chargePerCast = 1;
        Set(fish, "fishPrefabs", new[] { Crate(Vector3.zero).netIdentity });
        var wand = GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), Player.transform.position, Quaternion.identity, true).GetComponent<NetworkPuppetWandProp>();
        Service.Get(out SaveManager save);
        // The trait goes into the save first, and `TryDeserializeCustomPropData` then reads the
        // "WAND" entries back into this wand instance.
        save.SetInt("WAND.YE_TRAIT", (int)WandTrait.LongRange);
        PropPersistence.TryDeserializeCustomPropData("WAND", wand);
        wand.OnPickedUp(Player.netIdentity);
        // The two targets sit at different distances. The test expects the extended range to reach
        // the nearer one but not the farther one, which a range boosted twice would reach.
        var near = Npc(new Vector3(-3f, 1f, 16f)).GetComponent<NpcBehaviour>();
        var far = Npc(new Vector3(3f, 1f, 18.5f)).GetComponent<NpcBehaviour>();
        Frames(0.5f);
        Cast((VoiceSpell)wand.Spell, near.transform.position);
        Assert.True(near.IsKilled);
        Frames(0.1f);
        Cast((VoiceSpell)wand.Spell, far.transform.position);
        Assert.False(far.IsKilled);
    }

    [Fact]
    public void AScavengerScoresMoreForAPropTheyBreak()
    {
        // The baseline score is taken before the player has an id or a class.
        int plain = Break(Crate(new Vector3(-3f, 0.5f, 5f)));
        Player.PlayerId = "p1";
        Service.Get(out SaveManager save);
        save.SetInt("PLAYER.p1.YAPYAPEXP.RELEASE.Class", (int)PlayerClass.Scavenger);
        // For example, a crate that adds 40 points with no class must add `Math.Round(40 * 1.25)`
        // = 50 for a Scavenger.
        Assert.Equal((int)System.Math.Round(plain * 1.25), Break(Crate(new Vector3(-3f, 0.5f, 5f))));
    }

    /// <summary>
    /// Collects the text of every active TMP label, with the line-height tags removed, so that the
    /// status rows can be compared as plain formatted strings.
    /// </summary>
    static string[] Rows() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.activeInHierarchy).Select(t => t.text.Replace("<line-height=32>", "").Replace("</line-height>", "")).ToArray();

    [Fact]
    public void TheStatusHudCountsDownTheLocalPlayersEffects()
    {
        // `Only(1)` gives Face1Weight 100 and the other five faces 0, so the score roll always
        // lands on face 1; Duration 2 makes that effect expire two seconds later.
        Configure("ScoreLuck", Only(1).Append(("Duration", 2)).ToArray());
        var staff = Staff(WandKind.Chaos);
        Cast(staff, "SCORELUCK", Vector3.zero);
        Cast(staff, "LUCKYESCAPE", Vector3.zero);
        Frames(0.5f);
        // The expected rows show the score effect's multiplier and the seconds left on each
        // effect. One second later both counters have dropped by one, and after two seconds only
        // the lucky row is left.
        Assert.Equal([Loc.Format("status.score", 1.5f, 2), Loc.Format("status.lucky", 12)], Rows());
        Frames(1f);
        Assert.Equal([Loc.Format("status.score", 1.5f, 1), Loc.Format("status.lucky", 11)], Rows());
        Frames(1f);
        Assert.Equal([Loc.Format("status.lucky", 10)], Rows());
    }

    [Fact]
    public void AClientShowsAnAuraThatFollowsItsTargetUntilItExpires()
    {
        Configure("Multiply", Only(3));
        var staff = Staff(WandKind.Chaos);
        var source = Crate(new Vector3(-3f, 0.5f, 5f));
        Frames(0.5f);
        var client = LocalNetwork.AddClient();
        // The host's own client is shut down, so the aura can only come from the added client once
        // messages are flushed.
        NetworkClient.Shutdown();
        Cast(staff, "MULTIPLY", source.transform.position);
        Assert.Empty(SpellVfx.Auras);
        LocalNetwork.Flush();
        // Auras are keyed by the effect id in the upper 32 bits and the target's netId in the
        // lower 32. For example, netId 7 gives `(MultiplyResult << 32) | 7`.
        var aura = SpellVfx.Auras[(ulong)SpellEffect.MultiplyResult << 32 | source.netId];
        using (client.Use())
        {
            var target = NetworkClient.spawned[source.netId].transform;
            target.position += Vector3.right;
            Frames(0.1f);
            // The target is moved on the client after the aura appears, and the aura must be 2.2 m
            // above its new position.
            Assert.True(Vector3.Distance(target.position + Vector3.up * 2.2f, aura.transform.position) < 0.01f);
            Frames(3f);
        }
        // The check uses `==` because a destroyed Unity object compares equal to null.
        Assert.True(aura == null);
        Assert.Empty(SpellVfx.Auras);
    }
}

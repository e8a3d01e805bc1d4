/*
 * Tests the Chaos staff spells by pinning their rolls with Configure and Only, then casting at a
 * target. Multiply is checked for making copies once, for its score-reducing and unsellable prop
 * copies, for destroying the source on face one, and for full-score NPC copies. ScoreLuck is
 * checked to double the caster's score for its duration. LuckyEscape is checked for how each
 * outcome handles one incoming hit, using the hurt result, the attacker's health, the player's
 * position and speed.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YAPYAP;
using YAPYAP.Npc.Shopkeeper;

namespace YAPYAPExpanded.Tests;

public class ChaosTests : StaffTest
{
    [Fact]
    public void MultiplyMakesUnsellableQuarterScoreCopiesOfASourceOnce()
    {
        // Three charges and a zero cooldown let the three casts below follow one another at once.
        Configure("Multiply", Only(3).Append(("Charges", 3)).Append(("CastCooldownSeconds", 0)).ToArray());
        var staff = Staff(WandKind.Chaos);
        var source = Crate(new Vector3(-3f, 0.5f, 5f));
        Frames(0.5f);
        Cast(staff, "MULTIPLY", source.transform.position);
        // Copies are found as every object with PropDestroyTriggerEvent other than the source, and
        // exactly two are expected.
        var copies = Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None).Select(p => p.GetComponent<NetworkPuppetProp>()).Where(p => p != source).ToArray();
        Assert.Equal(2, copies.Length);
        // Recasting on the source and then on a copy must leave the count at 3, so a source that
        // was already copied, and a copy, are not copied again.
        Cast(staff, "MULTIPLY", source.transform.position);
        Cast(staff, "MULTIPLY", copies[0].transform.position);
        Assert.Equal(3, Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None).Length);
        Object.FindFirstObjectByType<Shop>().OnTrySellItem(Player.netIdentity, copies[1]);
        // Break(source) is evaluated first. The copy must give a quarter of it with integer
        // division; for example, 10 would give 2.
        Assert.Equal(Break(source) / 4, Break(copies[0]));
        Frames(0.1f);
        // Unity's overloaded null check shows the copy still exists after the sell attempt, so the
        // shop did not take it.
        Assert.True(copies[1] != null);
    }

    [Fact]
    public void MultiplyFaceOneDestroysTheSource()
    {
        Configure("Multiply", Only(1));
        var staff = Staff(WandKind.Chaos);
        var source = Crate(new Vector3(-3f, 0.5f, 5f));
        Frames(0.5f);
        Cast(staff, "MULTIPLY", source.transform.position);
        Frames(0.1f);
        // The source compares equal to null once Unity has destroyed it. The round score has
        // risen, and no prop copy was made.
        Assert.True(source == null);
        Assert.True(GameManager.Instance.RoundScore > 0);
        Assert.Empty(Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None));
    }

    [Fact]
    public void MultiplyCopiesAnNpcWhoseCopiesScoreInFull()
    {
        Configure("Multiply", Only(2));
        var staff = Staff(WandKind.Chaos);
        var source = Npc(new Vector3(-3f, 1f, 5f)).GetComponent<NpcBehaviour>();
        Frames(0.5f);
        Cast(staff, "MULTIPLY", source.transform.position);
        // Single also proves there is exactly one Goblin NPC besides the source.
        var copy = Object.FindObjectsByType<NpcBehaviour>(FindObjectsSortMode.None).Single(n => n.name.StartsWith("Goblin") && n != source);
        // Unlike prop copies, the NPC copy must add the same score as its source when killed.
        Assert.Equal(Kill(source), Kill(copy));
    }

    /// <summary>
    /// Returns the round score gained from a 100-damage hit credited to the player.
    /// </summary>
    int Kill(NpcBehaviour npc)
    {
        int before = GameManager.Instance.RoundScore;
        npc.OnHit(100, Vector3.forward, false, Player.netIdentity);
        return GameManager.Instance.RoundScore - before;
    }

    [Fact]
    public void ScoreLuckMultipliesTheCastersScoreForItsDuration()
    {
        Configure("ScoreLuck", Only(2).Append(("Duration", 1)).ToArray());
        var staff = Staff(WandKind.Chaos);
        Cast(staff, "SCORELUCK", Vector3.zero);
        int lucky = Break(Crate(new Vector3(-3f, 0.5f, 5f)));
        // After 1.5 seconds the 1-second luck has ended, so a fresh crate scores unboosted and the
        // lucky break must be exactly double.
        Frames(1.5f);
        Assert.Equal(2 * Break(Crate(new Vector3(-3f, 0.5f, 5f))), lucky);
    }

    [Fact]
    public void LuckyEscapeTakesOneHitWithItsOutcome()
    {
        Configure("LuckyEscape", Only(1, "Outcome", 5));
        var staff = Staff(WandKind.Chaos);
        Cast(staff, "LUCKYESCAPE", Vector3.zero);
        // OnHit returning false means the first hit was not taken, and the stored outcome is
        // Cancel.
        Assert.False(Player.Hurtbox.OnHit(30, 0f, Vector3.forward, null, false, false, false, 0));
        Assert.Equal((int)LuckyOutcome.Cancel, SpellRuntime.State(SpellEffect.LuckyOutcome, Player.netId).B);
        Assert.True(Player.Hurtbox.OnHit(30, 0f, Vector3.forward, null, false, false, false, 0));
        // Only one hit is absorbed; the second one takes 30, leaving 70.
        Assert.Equal(70, Player.Hurtbox.Health);
    }

    [Fact]
    public void LuckyEscapeReflectsEscapesSpeedsOrFails()
    {
        foreach (var outcome in new[] { LuckyOutcome.Reflect, LuckyOutcome.Teleport, LuckyOutcome.Speed, LuckyOutcome.Wealth })
        {
            Configure("LuckyEscape", Only((int)outcome, "Outcome", 5));
            var staff = Staff(WandKind.Chaos);
            var attacker = Npc(new Vector3(-3f, 1f, 5f)).GetComponent<NpcHurtbox>();
            Cast(staff, "LUCKYESCAPE", Vector3.zero);
            var start = Player.transform.position;
            bool hurt = Player.Hurtbox.OnHit(30, 0f, Vector3.forward, null, false, false, false, attacker.netId);
            // Taking the hit is expected exactly for outcomes ordered at or after Speed in
            // LuckyOutcome.
            Assert.Equal(outcome >= LuckyOutcome.Speed, hurt);
            // Reflect sends the 30 damage back, taking the attacker from 100 to 70.
            Assert.Equal(outcome == LuckyOutcome.Reflect ? 70 : 100, attacker.Health);
            Assert.Equal(outcome == LuckyOutcome.Teleport, Vector3.Distance(start, Player.transform.position) > 3f);
            // Only Speed raises the player's speed, to 1.15, and the check allows 3 decimal
            // places.
            Assert.Equal(outcome == LuckyOutcome.Speed ? 1.15f : 1f, PlayerProgression.Speed(Player), 3);
        }
    }
}

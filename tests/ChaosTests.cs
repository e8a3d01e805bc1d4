using System.Linq;
using UnityEngine;
using Xunit;
using YAPYAP;
using YAPYAP.Npc.Shopkeeper;

namespace YAPYAPExpanded.Tests;

public class ChaosTests : StaffTest
{
    static (string, object)[] Face(int face) => Enumerable.Range(1, 6).Select(i => ("Face" + i + "Weight", (object)(i == face ? 100 : 0))).ToArray();

    [Fact]
    public void MultiplyMakesUnsellableQuarterScoreCopiesOfASourceOnce()
    {
        Configure("Multiply", Face(3).Append(("Charges", 3)).Append(("CastCooldownSeconds", 0)).ToArray());
        var staff = Staff(WandKind.Chaos);
        var source = Crate(new Vector3(-3f, 0.5f, 5f));
        Frames(0.5f);
        Cast(staff, "MULTIPLY", source.transform.position);
        var copies = Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None).Select(p => p.GetComponent<NetworkPuppetProp>()).Where(p => p != source).ToArray();
        Assert.Equal(2, copies.Length);
        Cast(staff, "MULTIPLY", source.transform.position);
        Cast(staff, "MULTIPLY", copies[0].transform.position);
        Assert.Equal(3, Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None).Length);
        Object.FindFirstObjectByType<Shop>().OnTrySellItem(Player.netIdentity, copies[1]);
        Assert.Equal(Break(source) / 4, Break(copies[0]));
        Frames(0.1f);
        Assert.True(copies[1] != null);
    }

    [Fact]
    public void MultiplyFaceOneDestroysTheSource()
    {
        Configure("Multiply", Face(1));
        var staff = Staff(WandKind.Chaos);
        var source = Crate(new Vector3(-3f, 0.5f, 5f));
        Frames(0.5f);
        Cast(staff, "MULTIPLY", source.transform.position);
        Frames(0.1f);
        Assert.True(source == null);
        Assert.True(GameManager.Instance.RoundScore > 0);
        Assert.Empty(Object.FindObjectsByType<PropDestroyTriggerEvent>(FindObjectsSortMode.None));
    }

    [Fact]
    public void ScoreLuckMultipliesTheCastersScoreForItsDuration()
    {
        Configure("ScoreLuck", Face(2).Append(("Duration", 1)).ToArray());
        var staff = Staff(WandKind.Chaos);
        Cast(staff, "SCORELUCK", Vector3.zero);
        int lucky = Break(Crate(new Vector3(-3f, 0.5f, 5f)));
        Frames(1.5f);
        Assert.Equal(2 * Break(Crate(new Vector3(-3f, 0.5f, 5f))), lucky);
    }

    [Fact]
    public void LuckyEscapeTakesOneHitWithItsOutcome()
    {
        Configure("LuckyEscape", Enumerable.Range(1, 5).Select(i => ("Outcome" + i + "Weight", (object)(i == 1 ? 100 : 0))).ToArray());
        var staff = Staff(WandKind.Chaos);
        Cast(staff, "LUCKYESCAPE", Vector3.zero);
        Assert.False(Player.Hurtbox.OnHit(30, 0f, Vector3.forward, null, false, false, false, 0));
        Assert.Equal((int)LuckyOutcome.Cancel, Spec2Runtime.State(Spec2Effect.LuckyOutcome, Player.netId).B);
        Assert.True(Player.Hurtbox.OnHit(30, 0f, Vector3.forward, null, false, false, false, 0));
        Assert.Equal(70, Player.Hurtbox.Health);
    }
}

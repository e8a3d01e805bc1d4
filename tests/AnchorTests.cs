/*
 * Tests the anchor voice command of a reality staff. The first cast saves the player's spot and
 * the second cast returns the player there. The loop checks that, while an anchor is set, a
 * 500-damage hit or an outright kill sends the player back alive instead of killing them.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class AnchorTests : PluginTest
{
    [Fact]
    public void AnchorSavesRecallsAndRescuesFromALethalHit()
    {
        var staff = RealityStaff();
        Frames(1f);
        Vector3 start = Player.transform.position;
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        Assert.True(AnchorSystem.Active(Player.netId));
        // The player is moved away so that the recall on the next cast has a visible effect.
        Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
        staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
        // One tuple assertion checks both results: the player is back at the saved spot and the
        // anchor is no longer active.
        Assert.Equal((start, false), (Player.transform.position, AnchorSystem.Active(Player.netId)));

        // With a fresh staff (the first one cools down) the player anchors again; a lethal hit, or a kill, recalls at 1 HP.
        foreach (System.Action kill in new System.Action[] { () => Player.Hurtbox.OnHit(500, 0f, Vector3.down, null, false, false, false, 0u), Player.Hurtbox.SvDoKill })
        {
            staff.GetComponent<NetworkPuppetWandProp>().OnDropped();
            staff = RealityStaff();
            staff.OnVoiceCommand("YAPYAPEXP_ANCHOR");
            Player.SvTeleport(new Vector3(5f, 1f, 5f), false, false);
            kill();
            // After either kind of kill, the player must stand at start with Health 1 and IsDead
            // false.
            Assert.Equal((start, 1, false), (Player.transform.position, Player.Hurtbox.Health, Player.IsDead));
        }
    }
}

using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class GravityTests : PluginTest
{
    [Fact]
    public void ReverseGravityTurnsThePawnNpcsAndPropsInItsZoneUpsideDownUntilItEnds()
    {
        var staff = RealityStaff();
        var ceiling = new GameObject("Ceiling", typeof(BoxCollider));
        ceiling.GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        ceiling.transform.position = new Vector3(0f, 10.5f, 0f);
        var npc = new GameObject("Npc", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(NpcBehaviour));
        npc.transform.position = new Vector3(2f, 1f, 0f);
        npc.GetComponent<Rigidbody>().isKinematic = true;
        NetworkServer.Spawn(npc);
        var crate = Object.Instantiate(NetworkManager.singleton.spawnPrefabs.Find(p => p.name == "Crate"), new Vector3(-2f, 0.5f, 0f), Quaternion.identity);
        crate.SetActive(true);
        NetworkServer.Spawn(crate);
        Frames(1f);

        staff.OnVoiceCommand("YAPYAPEXP_REVERSEGRAVITY");
        Frames(2f);
        // Everything fell to the ceiling; the pawn stands on it upside down, unhurt by its landing.
        Assert.True(LocalGravitySystem.IsInverted(Player));
        Assert.Equal((9f, -1f, true, 100), (Mathf.Round(Player.transform.position.y), Mathf.Round(Player.transform.up.y), Player.Blackboard.IsGrounded, Player.Hurtbox.Health));
        Assert.Equal((-1f, 9f), (Mathf.Round(npc.transform.up.y), Mathf.Round(npc.transform.position.y)));
        Assert.True(crate.transform.position.y > 9f);

        // A jump goes down, away from the ceiling, and the pawn falls back up onto it.
        Player.ControllerStateMachine.MoveJumpState.JumpComponent.RequestJump();
        Frames(0.1f);
        Assert.True(Player.Rigidbody.linearVelocity.y < -1f);
        Frames(1f);
        Assert.Equal((9f, true), (Mathf.Round(Player.transform.position.y), Player.Blackboard.IsGrounded));
        // Protection ended with the first landing: a long fall onto the ceiling hurts.
        Player.SvTeleport(new Vector3(0f, 1f, 0f), false, false);
        Frames(1.5f);
        int health = Player.Hurtbox.Health;
        Assert.True(health < 100);

        // A cast from a fresh staff (the first one cools down) renews the zone for its full duration.
        staff.GetComponent<NetworkPuppetWandProp>().OnDropped();
        RealityStaff().OnVoiceCommand("YAPYAPEXP_REVERSEGRAVITY");
        Frames(9f);
        Assert.True(LocalGravitySystem.IsInverted(Player));
        // Then it ends: all turn upright and fall back; the pawn's new fall is protected again.
        Frames(3f);
        Assert.False(LocalGravitySystem.IsInverted(Player));
        Assert.Equal((1f, 1f, health), (Mathf.Round(Player.transform.position.y), Mathf.Round(Player.transform.up.y), Player.Hurtbox.Health));
        Assert.Equal((1f, true), (Mathf.Round(npc.transform.up.y), npc.GetComponent<Rigidbody>().isKinematic));
        Assert.Equal(0.5f, crate.transform.position.y, 1);
    }
}

/*
 * Tests the Reality staff's portal spell on a hosted game. Each test builds static boxes as
 * surfaces, casts by setting the aim and speaking the portal command, then steps the physics and
 * checks where bodies come out. Until steps one 60 Hz frame at a time, up to a time limit, until
 * its condition holds. Configure changes a setting and restarts, which rebuilds the world, so
 * everything a test needs after it is created again.
 */
using System;
using System.Linq;
using System.Reflection;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using YAPYAP;
using Object = UnityEngine.Object;

namespace YAPYAPExpanded.Tests;

public class PortalTests : PluginTest
{
    [Fact]
    public void TwoCastsLinkAPairThatCarriesPropsNpcsAndThePredictedPlayerUntilItExpires()
    {
        // A 4-second duration lets the final wait see the pair expire.
        Configure("Portal", "Duration", 4.0);
        LocalClient client = LocalNetwork.AddClient();
        // The camera sits above the floor end looking down at it, so it can be carried through the
        // portal.
        CinemachineBrain eye = Rig(new Vector3(-2.6f, 1.6f, 0f), new Vector3(1f, -3f, 0f));
        VoiceSpell staff = RealityStaff();
        Box("Wall", new Vector3(5f, 3f, 0f), new Vector3(1f, 6f, 4f));
        // The cast down and left places the floor end; the cast to the right places the end on the
        // wall, whose face is at x 4.5.
        Cast(staff, new Vector3(-1f, -1f, 0f));
        Cast(staff, Vector3.right);
        PortalRimVisual[] ends = Object.FindObjectsByType<PortalRimVisual>(FindObjectsSortMode.None);
        Assert.Equal(2, ends.Length);
        Assert.All(ends, end => Assert.True(end.GetComponent<PortalSystem.PortalView>() != null && end.GetComponent<MeshRenderer>().enabled));
        Assert.True(client.ServerConnection.isReady); // the client took both ends without its handler failing
        Vector3 exit = Vector3.left;

        // A crate dropped on the floor end falls out of the wall end, moving out of it; it is sliced while in the opening.
        Rigidbody crate = Crate(new Vector3(-2.6f, 0.8f, 0f), 0.5f);
        bool sliced = false;
        // The |= records whether the crate was ever hidden for slicing. Because && does not
        // short-circuit the left side, that record is updated every frame before the position is
        // checked.
        Assert.True(Until(() => (sliced |= crate.GetComponent<MeshRenderer>().forceRenderingOff) && crate.position.x > 3f));
        Assert.True(Vector3.Angle(crate.linearVelocity, exit) < 10f);
        Assert.Contains(Log, l => l.Contains("Portal view configured"));
        Object.Destroy(crate.gameObject);

        // An NPC comes out on the other side off its navigation, which resumes once it has landed.
        var npc = new GameObject("Npc", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(NavMeshAgent), typeof(NpcBehaviour));
        npc.GetComponent<CapsuleCollider>().height = 1.2f;
        npc.transform.position = new Vector3(-2.6f, 1.2f, 0f);
        NetworkServer.Spawn(npc);
        bool flew = false;
        // flew remembers that the agent was switched off at some frame; the wait ends only once
        // the agent is back on at the far side.
        Assert.True(Until(() => (flew |= !npc.GetComponent<NavMeshAgent>().enabled) && npc.GetComponent<NavMeshAgent>().enabled && npc.transform.position.x > 3f));
        Assert.True(flew);
        NetworkServer.Destroy(npc);

        // The remote client's player falls through the floor end on its own prediction (frames played as the client);
        // the host accepts the pass and moves its copy too. The camera is carried through, and the roll it is left with
        // eases out once the game's look controller has set the Cinemachine camera upright again.
        (Pawn mine, Pawn theirs) = RemotePlayer(client, new Vector3(-2.6f, 1f, 2.5f));
        // The player starts off to one side at z 2.5; after a short settle both copies are moved
        // onto the floor end together.
        Frames(0.1f);
        mine.transform.position = theirs.transform.position = new Vector3(-2.6f, 1f, 0f);
        // The frames are played as the client, so only the client's own prediction moves it
        // through.
        using (client.Use()) Assert.True(Until(() => mine.transform.position.x > 3f));
        Camera camera = eye.OutputCamera;
        Vector3 carriedUp = camera.transform.up;
        // Flushing delivers the pass to the host, whose copy must be through as well.
        LocalNetwork.Flush();
        Assert.True(theirs.transform.position.x > 3f && mine.transform.position.x > 3f);
        Assert.True(Vector3.Angle(camera.transform.forward, exit) < 20f);
        CinemachineCamera view = CameraManager.Instance.cinemachineCam;
        // Stands the Cinemachine camera upright. The first update right after it must still show
        // the carried roll; after 0.3 s the output camera has eased back to the upright view.
        view.transform.rotation = Quaternion.LookRotation(view.transform.forward, Vector3.up);
        eye.ManualUpdate();
        Assert.True(Vector3.Angle(carriedUp, camera.transform.up) < 1f);
        Frames(0.3f);
        eye.ManualUpdate();
        Assert.True(Vector3.Angle(view.transform.up, camera.transform.up) < 1f);

        // Up to 4 seconds are allowed, matching the configured duration.
        Assert.True(Until(() => PortalSystem.Count(Player.netId) == 0, 4f));
        Assert.Empty(Object.FindObjectsByType<PortalRimVisual>(FindObjectsSortMode.None));
        Assert.DoesNotContain(Log, l => l.Contains("ortal") && (l.StartsWith("[Warning") || l.StartsWith("[Error")));
    }

    [Fact]
    public void PlacementRefusesNoSurfaceAMovingOrTooSmallSurfaceAndASecondEndTooClose()
    {
        VoiceSpell staff = RealityStaff();
        Spell portal = staff.GetComponentsInChildren<RealityStaffSpell>().Single(s => s.VoiceCommandKey == "YAPYAPEXP_PORTAL");
        // The kinematic Rigidbody makes the platform count as a moving surface.
        Box("Platform", new Vector3(0f, 2f, -4f), new Vector3(3f, 4f, 0.5f)).AddComponent<Rigidbody>().isKinematic = true;
        Box("Post", new Vector3(-4f, 2.6f, 0f), new Vector3(0.5f, 1f, 1f));
        Box("Wall", new Vector3(5f, 3f, 0f), new Vector3(1f, 6f, 4f));
        // Up finds no surface, back hits the moving platform, and left hits the 0.5 by 1 post, so
        // each cast is refused.
        foreach (Vector3 refused in new[] { Vector3.up, Vector3.back, Vector3.left })
        {
            Cast(staff, refused);
            Assert.Equal(0, PortalSystem.Count(Player.netId));
        }
        Cast(staff, Vector3.right);
        // This aim lands on the same wall close to the first end, so it is refused and the count
        // stays at 1.
        Cast(staff, new Vector3(1f, 0f, 0.2f));
        Assert.Equal(1, PortalSystem.Count(Player.netId));
        Assert.Equal(1, portal.CurrentCharges);
        Cast(staff, new Vector3(-1f, -1f, 0f));
        Assert.Equal(2, PortalSystem.Count(Player.netId));
        Assert.Equal(0, portal.CurrentCharges);
    }

    [Fact]
    public void ABodyPassesOnlyWhenItFitsThroughTheDiscAndLeavesWithItsPoseAndMotionTurned()
    {
        VoiceSpell staff = RealityStaff();
        Box("Back", new Vector3(0f, 3f, -5f), new Vector3(8f, 6f, 1f));
        Box("Side", new Vector3(5f, 3f, 0f), new Vector3(1f, 6f, 4f));
        // One end goes on the back wall, whose face is at z −4.5, and one on the side wall, whose
        // face is at x 4.5.
        Cast(staff, Vector3.back);
        Cast(staff, Vector3.right);
        // The pushed crate has no gravity and flies straight at −4 along z into the back end.
        Rigidbody passing = Crate(new Vector3(0.3f, 1.2f, -3.6f), 0.4f, new Vector3(0f, 0f, -4f));
        passing.angularVelocity = new Vector3(0f, 0f, 2f);
        Assert.True(Until(() => passing.position.x > 3f));
        // The exit pose turns the entry's −z motion into −x. With it, forward +z becomes right,
        // spin about z becomes spin about x, and the 0.3 offset along x comes out as −0.3 along z.
        Assert.True((passing.position - new Vector3(4.4f, 1.2f, -0.3f)).magnitude < 0.15f);
        Assert.True((passing.linearVelocity - new Vector3(-4f, 0f, 0f)).magnitude < 0.5f);
        Assert.True(Vector3.Angle(passing.transform.forward, Vector3.right) < 1f);
        Assert.True((passing.angularVelocity - new Vector3(2f, 0f, 0f)).magnitude < 0.1f);
        Object.Destroy(passing.gameObject);
        // A 1.6-wide crate is too large for the disc, and one at x 2.5 misses it, so both must
        // stay in front of the back wall.
        Rigidbody wide = Crate(new Vector3(0f, 1.2f, -3f), 1.6f, new Vector3(0f, 0f, -4f));
        Rigidbody beside = Crate(new Vector3(2.5f, 1f, -3.6f), 0.4f, new Vector3(0f, 0f, -4f));
        Rigidbody kinematic = Crate(new Vector3(3.6f, 1f, 0f), 0.4f);
        kinematic.isKinematic = true;
        // Thirty moves of 0.04 drive the kinematic crate from x 3.6 to 4.8, past the wall face.
        // Still being there shows it was not carried.
        for (int i = 0; i < 30; i++)
        {
            kinematic.MovePosition(kinematic.position + new Vector3(0.04f, 0f, 0f));
            StandInEngine.PlayFrame();
        }
        Assert.All(new[] { wide, beside }, body => Assert.True(body.position.z > -4.5f && body.position.x < 3f));
        Assert.True(kinematic.position.x > 4.5f);
    }

    [Fact]
    public void EntryAttemptsAreReportedAndTelemetryIsLoggedOnceSwitchedOn()
    {
        Box("Wall", new Vector3(5f, 3f, 0f), new Vector3(1f, 6f, 4f));
        VoiceSpell staff = RealityStaff();
        Cast(staff, new Vector3(-1f, -1f, 0f));
        Cast(staff, Vector3.right);
        Crate(new Vector3(-2.6f, 0.8f, 0f), 0.5f);
        Frames(1f);
        // With telemetry off, attempt lines appear, the crate's primitive named Cube and the floor
        // it meets. No pass line appears.
        Assert.Contains(Log, l => l.Contains("[PortalAttempt] pair=" + Player.netId + " side=0") && l.Contains("body=Cube"));
        Assert.Contains(Log, l => l.Contains("[PortalAttemptWall] name=Floor"));
        Assert.DoesNotContain(Log, l => l.Contains("[PortalPass]"));

        // The restart clears the world, so the wall, the camera and the staff are made again.
        Configure("Diagnostics", "PortalTelemetry", true);
        Rig(new Vector3(0f, 2.6f, 0f), Vector3.down);
        Box("Wall", new Vector3(5f, 3f, 0f), new Vector3(1f, 6f, 4f));
        staff = RealityStaff();
        // The cast up finds nothing and is logged as rejected.
        Cast(staff, Vector3.up);
        Cast(staff, Vector3.down);
        Cast(staff, Vector3.right);
        // Ten seconds let the player fall through the floor end and the pass and performance lines
        // be logged.
        Frames(10f);
        Assert.Contains(Log, l => l.Contains("[PortalPlacementRejected] reason=no-hit"));
        Assert.Contains(Log, l => l.Contains("[PortalEntryState] pair=" + Player.netId + " side=0"));
        Assert.Contains(Log, l => l.Contains("[PortalPass] pair=" + Player.netId + " side=0 body=Player player=True"));
        Assert.Contains(Log, l => l.Contains("[PortalPerformance] pairs=1"));
    }

    /// <summary>A cube prop that falls, or with a push, flies straight without gravity.</summary>
    static Rigidbody Crate(Vector3 at, float size, Vector3? push = null)
    {
        GameObject crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        crate.transform.localScale = Vector3.one * size;
        crate.transform.position = at;
        Rigidbody body = crate.AddComponent<Rigidbody>();
        // Gravity is on only without a push, so a pushed crate keeps its velocity.
        body.useGravity = push == null;
        body.linearVelocity = push ?? Vector3.zero;
        return body;
    }

    /// <summary>A setting changed in the running game (saved to its config file), then the game restarted.</summary>
    void Configure(string section, string key, object value)
    {
        // Restart reuses the same config folder, so the saved value is read back on the next
        // start.
        Object.FindAnyObjectByType<Plugin>().Config[section, key].BoxedValue = value;
        Restart();
    }

    static bool Until(Func<bool> done, float seconds = 2f)
    {
        // Steps are 1/60 s, so the default 2 seconds gives about 120 frames. The wait returns on
        // the first frame the condition holds.
        for (float t = 0f; t < seconds; t += 1f / 60f)
        {
            StandInEngine.PlayFrame();
            if (done()) return true;
        }
        return false;
    }

    static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        // A bare collider with no Rigidbody, so it is a static surface.
        var box = new GameObject(name, typeof(BoxCollider));
        box.GetComponent<BoxCollider>().size = size;
        box.transform.position = at;
        return box;
    }

    void Cast(VoiceSpell staff, Vector3 aim)
    {
        Player.Blackboard.AimDirection = aim.normalized;
        staff.OnVoiceCommand("YAPYAPEXP_PORTAL");
        Frames(0.1f);
    }

    /// <summary>The main camera with its brain, a Cinemachine camera at the same pose, and the game's camera and culling
    /// managers.</summary>
    static CinemachineBrain Rig(Vector3 at, Vector3 look)
    {
        // The MainCamera tag makes it the scene's main camera.
        var eye = new GameObject("MainCamera", typeof(Camera), typeof(CinemachineBrain)) { tag = "MainCamera" };
        var view = new GameObject("Vcam").AddComponent<CinemachineCamera>();
        eye.transform.SetPositionAndRotation(at, Quaternion.LookRotation(look));
        view.transform.SetPositionAndRotation(at, Quaternion.LookRotation(look));
        // The camera manager is pointed at the new Cinemachine camera, which the portal test later
        // rights.
        new GameObject("CameraManager", typeof(CullingManager)).AddComponent<CameraManager>().cinemachineCam = view;
        return eye.GetComponent<CinemachineBrain>();
    }

    /// <summary>A second player joins on the client: the host's copy and the client's own (its local player). The two
    /// copies share this process's physics, so they are kept from colliding with each other.</summary>
    static (Pawn mine, Pawn theirs) RemotePlayer(LocalClient client, Vector3 at)
    {
        var prefab = new GameObject("RemotePlayer", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Pawn), typeof(PawnControllerStateMachine));
        // The prefab stays inactive, so neither it nor its server copy wakes before it is set up.
        prefab.SetActive(false);
        SetAssetId(prefab, 1099u);
        // Registering the prefab with its asset id lets the client spawn its own copy.
        NetworkManager.singleton.spawnPrefabs.Add(prefab);
        GameObject server = Object.Instantiate(prefab, at, Quaternion.identity);
        server.SetActive(true);
        LocalNetwork.AddPlayer(client.ServerConnection, server);
        LocalNetwork.Flush();
        // Pawn.LocalInstance is the client's copy, which the flush just created.
        Physics.IgnoreCollision(Pawn.LocalInstance.GetComponent<Collider>(), server.GetComponent<Collider>());
        return (Pawn.LocalInstance, server.GetComponent<Pawn>());
    }
}

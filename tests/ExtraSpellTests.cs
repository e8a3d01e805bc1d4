/*
 * Tests three extra spells end to end on a host with an added client: Vacuum, Fish Rain and Orbit.
 * Each test builds bare network prefabs with `Prefab`, which also registers them for spawning, and
 * spawns a wand beside the host that the host picks up with `HeldWand`. `Cast` then sets the
 * host's aim and speaks the spell's catalog key. Assertions read positions, physics state and
 * private fields back from the server's objects. `StandInEngine.Play` and `Frames` advance
 * simulated time between the steps.
 */
using System;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAPExpanded.Example;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class ExtraSpellTests : PluginTest
{
    [Fact]
    public void VacuumPullsLightBodiesToItsCentreDamagesPropsLeavesHeavyBodiesAndShowsOnTheClient()
    {
        // The wind wand carries a `TornadoSpell` beside its `VoiceSpell`.
        var voice = HeldWand(Prefab("Wand_Wind", 1101, typeof(NetworkPuppetWandProp), typeof(VoiceSpell), typeof(TornadoSpell)));
        // The light barrel starts 1.5 m from the cast point at (4, 0, 0) and can be destroyed, so
        // it can take damage.
        var light = Spawn(Prefab("Barrel", 1102, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider), typeof(NetworkPhysicsPropDestroy)), new Vector3(5.5f, 0.5f, 0f));
        var heavy = Spawn(Prefab("Anvil", 1103, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider)), new Vector3(4f, 0.5f, 2f));
        // A mass of 100 should keep the anvil out of the vacuum's pull.
        heavy.GetComponent<Rigidbody>().mass = 100f;
        var client = LocalNetwork.AddClient();
        Frames(0.2f);
        Cast(voice, ExtraId.Vacuum, new Vector3(4f, 0f, 0f));
        Frames(2.2f);
        // After 2.2 s the barrel must be within 0.6 m of the centre at its own height.
        Assert.InRange(Vector3.Distance(light.transform.position, new Vector3(4f, 0.5f, 0f)), 0f, 0.6f);
        // An exact equality check: the anvil must not have moved at all.
        Assert.Equal(new Vector3(4f, 0.5f, 2f), heavy.transform.position);
        // The health is read from a private field and written as 50 - 4 * 6, which is 26.
        Assert.Equal(50 - 4 * 6, (int)HarmonyLib.AccessTools.Field(typeof(NetworkPhysicsPropDestroy), "health").GetValue(light.GetComponent<NetworkPhysicsPropDestroy>()));
        ExtraSpell shown;
        // The spell component is looked up in the client's spawned copy while that client is in
        // use, so its visual is the one the client sees.
        using (client.Use()) shown = NetworkClient.spawned[voice.netId].GetComponentInChildren<ExtraSpell>();
        Assert.NotNull(shown.VisualA);
        Assert.InRange(shown.VisualA.Activity, 0.5f, 1f);
    }

    [Fact]
    public void FishRainDropsWorthlessFishFromAboveTheAreaAtItsIntervalUntilTheirLifetimeEnds()
    {
        UnityEngine.Random.InitState(1); // the first drop is then not one of the 1.5% giants
        // The fish prefab is given a value of 25 so that the later zero-value check shows the
        // spell cleared it.
        var fish = Prefab("Fish_Cod", 1201, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(SphereCollider), typeof(ValuableObject), typeof(NetworkPhysicsPropDestroy));
        fish.GetComponent<ValuableObject>().SetValue(25);
        var fishWand = NetworkManager.singleton.spawnPrefabs.Find(p => p.name == "Wand_Fish");
        // The game's fish wand knows its fish.
        HarmonyLib.AccessTools.Field(typeof(FishifySpell), "fishPrefabs").SetValue(fishWand.GetComponent<FishifySpell>(), new[] { fish.GetComponent<NetworkIdentity>() });
        var voice = HeldWand(fishWand);
        Frames(0.2f);
        Cast(voice, ExtraId.FishRain, new Vector3(4f, 0f, 0f));
        Frames(0.05f);
        var first = Fish().Single();
        // After 0.05 s there is one fish, still between 4 m and 4.15 m high.
        Assert.InRange(first.transform.position.y, 4f, 4.15f);
        // Only horizontal distance counts: the fish must land within 2.5 m of the target point on
        // the XZ plane.
        Assert.InRange(Vector3.Distance(new Vector3(first.transform.position.x, 0f, first.transform.position.z), new Vector3(4f, 0f, 0f)), 0f, 2.5f);
        Assert.Equal(Vector3.one * 0.4f, first.transform.localScale);
        // A downward speed between 1.5 and 2.5 m/s.
        Assert.InRange(first.GetComponent<Rigidbody>().linearVelocity.y, -2.5f, -1.5f);
        Assert.Equal(0, first.GetComponent<ValuableObject>().Value);
        Assert.False(first.GetComponent<NetworkPhysicsPropDestroy>().CountTowardsTasks);
        // Time then advances in 0.05 s steps. The test expects 5 fish at about 1.8 s, 10 at about
        // 5.8 s and none after another 10.5 s.
        StandInEngine.Play(1.75f, 0.05f);
        Assert.Equal(5, Fish().Count());
        StandInEngine.Play(4f, 0.1f);
        Assert.Equal(10, Fish().Count());
        StandInEngine.Play(10.5f, 0.1f);
        Assert.Empty(Fish());
    }

    [Fact]
    public void OrbitCirclesNearbyLightPropsAroundTheCasterAtItsRadiusHeightAndSpeed()
    {
        // The caster stands at (-10, 1, 0), so the box positions below are measured from there.
        Player.SvTeleport(new Vector3(-10f, 1f, 0f), false, false);
        var voice = HeldWand(Prefab("Wand_Telekinesis", 1301, typeof(NetworkPuppetWandProp), typeof(VoiceSpell)));
        var box = Prefab("Box", 1302, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider));
        box.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
        // The three light boxes start about 1.5 to 1.6 m from the caster horizontally, inside the
        // orbit's reach.
        var light = new[] { new Vector3(-8.5f, 0.15f, 0f), new Vector3(-10f, 0.15f, 1.5f), new Vector3(-11.5f, 0.15f, -0.5f) }.Select(p => Spawn(box, p)).ToArray();
        // This box is as close as the light ones, but its mass is 100, so the test expects it to
        // be left behind.
        var heavy = Spawn(box, new Vector3(-10f, 0.15f, -1.5f));
        heavy.GetComponent<Rigidbody>().mass = 100f;
        // This box is 6 m away, too far to be caught.
        var far = Spawn(box, new Vector3(-10f, 0.15f, 6f));
        Frames(0.2f);
        Cast(voice, ExtraId.Orbit, Vector3.zero);
        StandInEngine.Play(2.5f, 0.05f);
        // The orbit centre is taken as 0.65 m above the player.
        Vector3 origin = Player.transform.position + Vector3.up * 0.65f;
        var angles = light.Select(b => Angle(b, origin)).ToArray();
        foreach (var b in light)
        {
            Vector3 offset = b.transform.position - origin;
            // Radius 2.2 m, spring 18 and damping 7 at 1.6 rad/s settle a little outside it: 2.2 / |1 - w^2 / (k + i c w)| = 2.45 m.
            Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 2.35f, 2.55f);
            Assert.InRange(offset.y, -0.2f, 0.2f);
        }
        StandInEngine.Play(0.5f, 0.05f);
        for (int i = 0; i < light.Length; i++)
            Assert.InRange(Math.IEEERemainder(Angle(light[i], origin) - angles[i], 2 * Math.PI), 0.6, 1.0);
        Assert.Equal(new Vector3(-10f, 0.15f, -1.5f), heavy.transform.position);
        Assert.Equal(new Vector3(-10f, 0.15f, 6f), far.transform.position);
    }

    /// <summary>
    /// Returns the body's bearing around the point in the XZ plane, in radians from -π to π.
    /// </summary>
    static double Angle(GameObject body, Vector3 around) => Math.Atan2(body.transform.position.z - around.z, body.transform.position.x - around.x);

    /// <summary>
    /// Counts the server's spawned objects made from the cod prefab's asset id 1201.
    /// </summary>
    static System.Collections.Generic.IEnumerable<GameObject> Fish() => NetworkServer.spawned.Values.Where(i => i.assetId == 1201).Select(i => i.gameObject);

    /// <summary>
    /// Registering the prefab in `spawnPrefabs` is what lets it be spawned from its asset id,
    /// including by the client.
    /// </summary>
    static GameObject Prefab(string name, uint assetId, params Type[] parts)
    {
        var prefab = Start.Prefab(name, assetId, parts);
        NetworkManager.singleton.spawnPrefabs.Add(prefab);
        return prefab;
    }

    static GameObject Spawn(GameObject prefab, Vector3 at) => GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), at, Quaternion.identity, false);

    /// <summary>A wand of the prefab, spawned beside the host and picked up.</summary>
    VoiceSpell HeldWand(GameObject prefab)
    {
        // The wand is spawned at the host's feet and picked up at once, so its spell is the one
        // held.
        var wand = Spawn(prefab, Player.transform.position);
        wand.GetComponent<NetworkPuppetWandProp>().OnPickedUp(Player.netIdentity);
        return wand.GetComponent<VoiceSpell>();
    }

    /// <summary>The host aims at the point and speaks the extra spell's incantation.</summary>
    void Cast(VoiceSpell voice, ExtraId id, Vector3 target)
    {
        // The aim is a unit vector from the look origin to the target. A target exactly at the
        // look origin would give a zero vector.
        Player.Blackboard.AimDirection = (target - Player.LookOrigin).normalized;
        // The spell is triggered with the key from `ExtraCatalog`, the same key the voice system
        // would deliver.
        voice.OnVoiceCommand(ExtraCatalog.Get(id).Key);
    }
}

/*
 * Checks the plug-in's world features on a local host: weighted night events with their banner,
 * fog, gravity, fish and hunt effects, the night-selection rule, night-based NPC spawner scaling,
 * save-slot tracking, the portal warp and the Reality orb's galaxy. Night types are numbered 1 to
 * 5 in the order of the config weights: fog, unstable magic, heavy gravity, fish and hunt. An
 * ordinary night is 0.
 */
using System.IO;
using System.Linq;
using Mirror;
using OccaSoftware.Buto.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class WorldTests : PluginTest
{
    /// <summary>Settings as a player would edit them: lines appended to the config file, then the game restarted.</summary>
    void Configure(string text)
    {
        // The section starts on a new line so it never joins the file's last line, and Restart
        // brings the plug-in up again with the edited file.
        File.AppendAllText(ConfigPath, "\n" + text + "\n");
        Restart();
    }

    static T Spawn<T>(string name, Vector3 position, params System.Type[] parts) where T : Component
    {
        // NetworkIdentity always comes first, then the requested components; T is looked up only
        // after the server spawn, so T must be one of the parts.
        var go = new GameObject(name, new[] { typeof(NetworkIdentity) }.Concat(parts).ToArray());
        go.transform.position = position;
        NetworkServer.Spawn(go);
        return go.GetComponent<T>();
    }

    static float FogDensity(Camera camera)
    {
        var stack = new VolumeStack();
        VolumeManager.instance.Update(stack, camera.transform, camera.GetComponent<UniversalAdditionalCameraData>().volumeLayerMask);
        // With no Buto fog component in the blended stack the density reads 0, as it does once the
        // night has ended.
        return stack.GetComponent<ButoVolumetricFog>()?.fogDensity.value ?? 0f;
    }

    [Fact]
    public void HostPicksAWeightedNightThatDoesNotRepeatShowsItsBannerAndEndsItWithTheRound()
    {
        // Chance 1 forces an event every round, and only fog and heavy gravity have weight; since
        // a type is not picked twice in a row, the two rounds must give one of each, checked at
        // the end as {1, 3}.
        Configure("[NightEvents]\nChance = 1\nFogWeight = 1\nUnstableMagicWeight = 0\nHeavyGravityWeight = 1\nFishApocalypseWeight = 0\nHuntWeight = 0");
        Spawn<DungeonManager>("Dungeon", Vector3.zero, typeof(DungeonManager));
        var camera = new GameObject("Camera", typeof(Camera), typeof(UniversalAdditionalCameraData)) { tag = "MainCamera" }.GetComponent<Camera>();
        var renderer = new ScriptableRenderer();
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<ButoRenderFeature>());
        camera.GetComponent<UniversalAdditionalCameraData>().scriptableRenderer = renderer;
        var crate = Spawn<Rigidbody>("Crate", Vector3.zero, typeof(Rigidbody), typeof(BoxCollider), typeof(NetworkPuppetProp));
        var game = GameManager.Instance;

        var nights = new System.Collections.Generic.List<int>();
        for (int round = 0; round < 2; round++)
        {
            // The crate is lifted to 50 and stopped each round, so it is still falling when its
            // velocity is read a second later.
            crate.position = new Vector3(10f, 50f, 10f);
            crate.linearVelocity = Vector3.zero;
            game.SvStartRound();
            Frames(1f);
            int night = NightModifierSystem.Active;
            nights.Add(night);
            var banner = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "NightModifierText");
            Assert.True(banner.isActiveAndEnabled);
            Assert.Equal(night == 1 ? "Ночь тумана" : "Ночь тяжёлой гравитации", banner.text);
            // A fog night shows as a Buto fog density of 9 for the main camera.
            if (night == 1) Assert.Equal(9f, FogDensity(camera), 3);
            else
            {
                // On a heavy gravity night the crate's mass is 1.5. After 1 s of falling its speed
                // is 9.81 plus half of 9.81 for each second under the extra gravity. Extra gravity
                // from 0 s gives 14.7 and from 0.5 s gives 12.3, the bounds checked next.
                Assert.Equal(1.5f, crate.mass, 3);
                // Half again the gravity, from the night's first scan (at most 0.5 s in) on.
                Assert.InRange(-crate.linearVelocity.y, 9.81f * 1.25f, 9.81f * 1.5f + .01f);
            }
            // The banner must be gone after 9.5 more seconds while the round is still running,
            // before SvEndRound is called.
            StandInEngine.Play(9.5f, .25f);
            Assert.False(banner.isActiveAndEnabled);
            game.SvEndRound();
            Frames(.1f);
            Assert.Equal(0, NightModifierSystem.Active);
            Assert.Equal(0f, FogDensity(camera));
            Assert.Equal(1f, crate.mass);
        }
        Assert.Equal(new[] { 1, 3 }, nights.OrderBy(n => n));
    }

    [Fact]
    public void FishNightDropsWorthlessFishAndHuntNightSpeedsUpNpcsAndPaysUntilTheRoundEnds()
    {
        // Only fish and hunt carry weight, so the two rounds give one of each; fish drop every 2
        // s, and 2.5 s of play must yield at least one.
        Configure("[NightEvents]\nChance = 1\nFogWeight = 0\nUnstableMagicWeight = 0\nHeavyGravityWeight = 0\nFishApocalypseWeight = 1\nHuntWeight = 1\nFishInterval = 2");
        Spawn<DungeonManager>("Dungeon", Vector3.zero, typeof(DungeonManager));
        var fish = new GameObject("Fish", typeof(NetworkIdentity), typeof(Rigidbody), typeof(SphereCollider), typeof(ValuableObject), typeof(NetworkPhysicsPropDestroy));
        fish.SetActive(false);
        // The fish template is worth 15, while the fish dropped at night are expected to be worth
        // 0 and not count towards tasks.
        fish.GetComponent<ValuableObject>().SetValue(15);
        var spell = NetworkManager.singleton.spawnPrefabs.Select(p => p.GetComponent<FishifySpell>()).Single(s => s != null);
        typeof(FishifySpell).GetField("fishPrefabs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(spell, new[] { fish.GetComponent<NetworkIdentity>() });
        var npc = Spawn<NpcBehaviour>("Npc", new Vector3(5f, 1f, 5f), typeof(NpcBehaviour));
        var game = GameManager.Instance;

        for (int round = 0; round < 2; round++)
        {
            int gold = game.Gold;
            game.SvStartRound();
            StandInEngine.Play(2.5f, .1f);
            var fishes = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v.gameObject.activeSelf).ToArray();
            if (NightModifierSystem.Active == 4)
            {
                Assert.Equal(2f, npc.BaseWalkSpeed);
                Assert.NotEmpty(fishes);
                Assert.All(fishes, f => Assert.True(f.Value == 0 && !f.GetComponent<NetworkPhysicsPropDestroy>().CountTowardsTasks));
            }
            else
            {
                Assert.Equal(5, NightModifierSystem.Active);
                Assert.Empty(fishes);
                // Hunt night raises walk and run speed from 2 and 4 to 2.4 and 4.8, a factor of
                // 1.2, and the round score is then filled to its maximum.
                Assert.Equal(new Vector2(2.4f, 4.8f), new Vector2(npc.BaseWalkSpeed, npc.BaseRunSpeed));
                game.ModifyRoundScore(game.RoundMaxScore);
            }
            bool hunt = NightModifierSystem.Active == 5;
            game.SvEndRound();
            StandInEngine.Play(.2f, .1f);
            // Gold rises by 40 only after the hunt night with a full round score; the NPC speeds
            // are back to 2 and 4 either way.
            Assert.Equal(gold + (hunt ? 40 : 0), game.Gold);
            Assert.Equal(new Vector2(2f, 4f), new Vector2(npc.BaseWalkSpeed, npc.BaseRunSpeed));
            Assert.DoesNotContain(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None), v => v.gameObject.activeSelf);
        }
    }

    [Fact]
    public void NightRollIsOrdinaryPastTheChanceSkipsThePreviousTypeUnlessItAloneHasWeightAndIgnoresBadWeights()
    {
        // Both calls expect 0, an ordinary night; the second passes NaN as its first argument.
        Assert.Equal(0, NightSelection.Pick(.5, new double[] { 1, 1, 1, 1, 1 }, 0, .5, 0));
        Assert.Equal(0, NightSelection.Pick(double.NaN, new double[] { 1, 1, 1, 1, 1 }, 0, 0, 0));
        // With type 3 as the previous night and skipped, weights {1, 1, 2, 0, 0} leave types 1 and
        // 2, and 2 is expected; in the next call type 3 is picked anyway because it alone has
        // weight.
        Assert.Equal(2, NightSelection.Pick(1, new double[] { 1, 1, 2, 0, 0 }, 3, 0, .6));
        Assert.Equal(3, NightSelection.Pick(1, new double[] { 0, 0, 1, 0, 0 }, 3, 0, .9));
        // NaN, negative and infinite weights are ignored, so type 5, with weight 1, is the only
        // candidate.
        Assert.Equal(5, NightSelection.Pick(1, new[] { double.NaN, -1, double.PositiveInfinity, 0, 1 }, 0, 0, 0));
    }

    static NpcBehaviour NpcPrefab(string name, int tier)
    {
        var prefab = new GameObject(name, typeof(NetworkIdentity), typeof(NpcHurtbox), typeof(NpcBehaviour));
        prefab.SetActive(false);
        var npc = prefab.GetComponent<NpcBehaviour>();
        npc.tier = tier;
        return npc;
    }

    static NpcBehaviour[] Npcs() => NetworkServer.spawned.Values.Select(i => i.GetComponent<NpcBehaviour>()).Where(n => n != null && n.name != "Shopkeeper").ToArray();

    [Fact]
    public void SpawnerFollowsTheNightInIntervalCapsTiersRarityAndNpcHealth()
    {
        // Chance 0 keeps every night ordinary, and rare NPCs start at weight 0.01 with no growth
        // per night.
        Configure("[NightEvents]\nChance = 0\n[Spawning]\nInitialSpawnInterval = 6\nMinimumSpawnInterval = 1\nRareInitialWeight = 0.01\nRareWeightGrowthPerNight = 0");
        var common = NpcPrefab("Ghoul", 1);
        var rare = NpcPrefab("Golem", 3);
        var locked = NpcPrefab("Titan", 4);
        // Titan gets the highest weight but has tier 4, above the cap of 3 checked later, and
        // never appears among the spawned NPCs; Jester has weight 0.
        locked.spawnWeight = 100f;
        var jester = NpcPrefab("Jester", 1);
        jester.spawnWeight = 0f;
        var dungeon = new GameObject("Dungeon", typeof(NetworkIdentity), typeof(DungeonManager), typeof(DungeonNpcSpawner));
        var spawner = dungeon.GetComponent<DungeonNpcSpawner>();
        typeof(DungeonNpcSpawner).GetField("npcs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(spawner, new[] { common, rare, locked, jester });
        NetworkServer.Spawn(dungeon);
        var game = GameManager.Instance;
        game.SvStartRound();
        StandInEngine.Play(10.5f, .5f);
        Assert.Equal(new[] { 100 }, Npcs().Select(n => n.GetComponent<NpcHurtbox>().Health).Distinct());
        game.SvEndRound();
        // Nights 2 to 4 are started and ended at once, so the next round is night 5.
        for (int night = 2; night < 5; night++) { game.SvStartRound(); game.SvEndRound(); }

        game.SvStartRound();
        var config = DungeonManager.Instance.CurrentLevelConfig;
        // By night 5 the level allows 10 active NPCs up to tier 3, and the spawner checks every 2
        // s instead of the configured initial 6.
        Assert.Equal((10, 3), (config.maxActiveNpcs, config.maxNpcTier));
        Assert.Equal(2f, (float)typeof(DungeonNpcSpawner).GetField("spawnCheckInterval", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(spawner));
        // During the round Ghoul and Golem may each have 5 spawned while Jester keeps 2; ending
        // the round sets all three back to 2.
        Assert.Equal((5, 5, 2), (common.maxSpawnedAmount, rare.maxSpawnedAmount, jester.maxSpawnedAmount));
        // Seeding Random fixes the draws, so with the tiny rare weight all five spawned NPCs are
        // Ghouls, each with 175 health on this night.
        Random.InitState(1);
        StandInEngine.Play(18.5f, .5f);
        var spawned = Npcs();
        Assert.Equal(5, spawned.Length);
        Assert.All(spawned, n => Assert.Equal(("Ghoul(Clone)", 175), (n.name, n.GetComponent<NpcHurtbox>().Health)));
        game.SvEndRound();
        Assert.Equal((2, 2, 2), (common.maxSpawnedAmount, rare.maxSpawnedAmount, jester.maxSpawnedAmount));
    }

    [Fact]
    public void SaveSlotIsCaughtFromTheGamesLoadAndDeletingTheSaveDeletesItsWandFile()
    {
        Service.Get(out SaveManager save);
        save.LoadSlot(8);
        save.LoadSlot(7);
        // Loading slot 8 and then slot 7 leaves the world key at the slot loaded last.
        Assert.Equal("slot_7", WorldContext.CurrentWorldKey);
        string wands = Path.Combine(ConfigFolder, "YAPYAPExpanded_wands_slot_7.txt"), other = Path.Combine(ConfigFolder, "YAPYAPExpanded_wands_slot_8.txt");
        File.WriteAllText(wands, "");
        File.WriteAllText(other, "");
        save.DeleteSlot(7);
        Assert.False(File.Exists(wands));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void PortalCorrectionWarpsThePawnTogetherWithItsRagdollAndHeldProp()
    {
        var ragdoll = new GameObject("Ragdoll");
        Rigidbody Part(string name, Vector3 at)
        {
            var body = new GameObject(name, typeof(Rigidbody)).GetComponent<Rigidbody>();
            body.transform.SetParent(ragdoll.transform);
            body.position = at;
            return body;
        }
        var view = new GameObject("View");
        view.transform.SetParent(Player.transform, false);
        var puppet = new GameObject("Puppet", typeof(RootMotion.Dynamics.PuppetMaster)).GetComponent<RootMotion.Dynamics.PuppetMaster>();
        puppet.transform.SetParent(view.transform, false);
        // The hips sit at the target root's position and the hand 0.5 to the side and 0.2 higher,
        // so the warp is also checked on an offset part.
        puppet.muscles = new[] { new RootMotion.Dynamics.PuppetMaster.Muscle { rigidbody = Part("Hips", new Vector3(0f, 1f, 0f)) }, new RootMotion.Dynamics.PuppetMaster.Muscle { rigidbody = Part("Hand", new Vector3(.5f, 1.2f, 0f)) } };
        puppet.targetRoot = new GameObject("Target").transform;
        puppet.targetRoot.position = new Vector3(0f, 1f, 0f);
        puppet.initiated = true;
        view.AddComponent<PawnView>();
        var crate = Spawn<NetworkPuppetProp>("Crate", new Vector3(.5f, 1.5f, .5f), typeof(Rigidbody), typeof(BoxCollider), typeof(NetworkPuppetProp));
        Player.gameObject.AddComponent<PawnPropInteractions>().NetworkCurrentRightHandNetworkProp = crate;

        // The warp sends the local pawn to (20, 1, 0) with a 90 degree turn about the vertical
        // axis; Flush delivers the message before the checks.
        NetworkServer.SendToAll(new ReleaseEvent { Kind = ReleaseKind.PortalPair, B = 3, Target = Player.netId, Position = new Vector3(20f, 1f, 0f), Rotation = Quaternion.Euler(0f, 90f, 0f) });
        LocalNetwork.Flush();

        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);
        Near(new Vector3(20f, 1f, 0f), Player.Rigidbody.position);
        Near(new Vector3(20f, 1f, 0f), puppet.muscles[0].rigidbody.position);
        // Offsets turn with the rotation: the hand's (0.5, 0.2, 0) from the hips becomes (0, 0.2,
        // -0.5), and the crate's (0.5, 0.5, 0.5) becomes (0.5, 0.5, -0.5), putting it at (20.5,
        // 1.5, -0.5).
        Near(new Vector3(20f, 1.2f, -.5f), puppet.muscles[1].rigidbody.position);
        Near(new Vector3(20f, 1f, 0f), puppet.targetRoot.position);
        Near(new Vector3(20.5f, 1.5f, -.5f), crate.Rigidbody.position);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), crate.Rigidbody.rotation) < .1f);
    }

    [Fact]
    public void GalaxyIsBuiltAroundTheRealityOrbAnchorHiddenByDistanceAndSpunOverTime()
    {
        // The Reality visual can't be loaded here (its files are pinned by hash); the galaxy needs only the anchor
        // that visual carries, under a wand prop.
        var wand = new GameObject("Wand_Reality", typeof(NetworkIdentity), typeof(NetworkPuppetWandProp));
        var orb = new GameObject("UniverseTrailOrigin");
        orb.transform.SetParent(wand.transform, false);
        orb.transform.localPosition = new Vector3(0f, .425f, 0f);
        orb.AddComponent<UniverseTrail>();
        NetworkServer.Spawn(wand);
        var camera = new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 1f, 3f);
        Frames(.1f);

        var stars = orb.GetComponent<ParticleSystem>();
        var before = new ParticleSystem.Particle[200];
        // The galaxy holds 160 stars, each between 0.085 and 0.17 from the orb, while the camera
        // is 3 away.
        Assert.Equal(160, stars.GetParticles(before));
        Assert.True(orb.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.All(before.Take(160), p => Assert.InRange(p.position.magnitude, .085f, .17f));
        Frames(1f);
        var after = new ParticleSystem.Particle[160];
        stars.GetParticles(after);
        // The galaxy turns about the staff's axis, about 8 degrees a second.
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
        Assert.All(Enumerable.Range(0, 160), i => Assert.True(Mathf.Abs(before[i].position.y - after[i].position.y) < 1e-4f
            && Mathf.Abs(Vector3.Angle(Flat(before[i].position), Flat(after[i].position)) - 8f) < 1f));

        // With the camera 40 away the galaxy's renderer is switched off.
        camera.transform.position = new Vector3(0f, 1f, 40f);
        Frames(.1f);
        Assert.False(orb.GetComponent<ParticleSystemRenderer>().enabled);
    }
}

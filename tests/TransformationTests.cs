using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class TransformationTests : PluginTest
{
    public class ControllableMonster : NpcStateMachine, IPlayerControllableNpc { }

    static readonly FieldInfo SpellData = typeof(Spell).GetField("spellData", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>A network prefab as the game has it: an asset, active but outside the scene, so a plain copy of it is
    /// active (the start's prefabs are inactive scene objects; Randomize copies its helper donor without activating it).</summary>
    GameObject Prefab(string name, uint assetId, params System.Type[] parts)
    {
        File.WriteAllText(Path.Combine(ConfigFolder, name), name);
        var prefab = AssetBundle.LoadFromFile(Path.Combine(ConfigFolder, name)).LoadAsset<GameObject>(name);
        prefab.AddComponent<NetworkIdentity>();
        foreach (var part in parts) prefab.AddComponent(part);
        SetAssetId(prefab, assetId);
        NetworkManager.singleton.spawnPrefabs.Add(prefab);
        return prefab;
    }

    /// <summary>The holder picks up a fresh Reality staff, casts Randomize at a point and drops the staff.</summary>
    void Randomize(Vector3 at, int seed = 0)
    {
        Player.Blackboard.AimDirection = at - Player.LookOrigin;
        var staff = RealityStaff();
        Random.InitState(seed);
        staff.OnVoiceCommand("YAPYAPEXP_RANDOMIZE");
        staff.GetComponent<NetworkPuppetWandProp>().OnDropped();
    }

    static NetworkIdentity At(string name, Vector3 position) =>
        NetworkServer.spawned.Values.SingleOrDefault(i => i.name.StartsWith(name) && Vector3.Distance(i.transform.position, position) < 0.6f);

    [Fact]
    public void RandomizeReplacesPropsAndNpcsAndTurnsPlayersIntoAPropOrAMonster()
    {
        var monster = Prefab("Monster", 7001, typeof(Rigidbody), typeof(CapsuleCollider), typeof(NpcBehaviour), typeof(ControllableMonster));
        monster.GetComponent<Rigidbody>().isKinematic = true;
        monster.GetComponent<NpcBehaviour>().stateMachine = monster.GetComponent<ControllableMonster>();
        var mimicData = ScriptableObject.CreateInstance<SpellData>();
        mimicData.objectToSpawnPrefab = Prefab("Mimic", 7002, typeof(MimicProp));
        SpellData.SetValue(Prefab("Wand_Mimic", 7003, typeof(NetworkPuppetWandProp), typeof(VoiceSpell), typeof(MimicSpell)).GetComponent<MimicSpell>(), mimicData);
        SpellData.SetValue(Prefab("Wand_Scout", 7004, typeof(NetworkPuppetWandProp), typeof(VoiceSpell), typeof(ScoutSpell)).GetComponent<ScoutSpell>(), ScriptableObject.CreateInstance<SpellData>());
        var other = new GameObject("Other", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(InputProvider),
            typeof(PawnInventory), typeof(PawnHurtbox), typeof(Pawn), typeof(PawnControllerStateMachine)).GetComponent<Pawn>();
        other.transform.position = new Vector3(0f, 1f, -4f);
        NetworkServer.Spawn(other.gameObject); // another player; a client in this process would copy every object into the same physics
        var npc = GameManager.SpawnNetworkPrefab(monster.GetComponent<NetworkIdentity>(), new Vector3(4f, 1f, 0f), Quaternion.identity, false).GetComponent<NpcBehaviour>();
        var crate = GameManager.SpawnNetworkPrefab(NetworkManager.singleton.spawnPrefabs.First(p => p.name == "Crate").GetComponent<NetworkIdentity>(), new Vector3(-4f, 0.5f, 0f), Quaternion.identity, false);
        Frames(1f);

        Randomize(npc.transform.position);
        Randomize(crate.transform.position);
        Randomize(other.transform.position, seed: 1); // seed 1 draws 0.25 first: below MonsterProbability 0.5, a monster
        Frames(0.1f);
        // The NPC is hidden and frozen behind a prop, the prop became a monster, the player took over a monster.
        Assert.True(npc.IsPolymorphed && !npc.GetComponent<Collider>().enabled && At("Crate", npc.transform.position) != null);
        Assert.True(crate == null && At("Monster", new Vector3(-4f, 0.5f, 0f)) != null);
        Assert.True(other.IsPolymorphed && other.PolymorphFollower.GetComponent<NpcBehaviour>() != null);
        Frames(8f);
        // The NPC is back where its prop fell and the player where its monster stood; the replacements are gone.
        Assert.True(!npc.IsPolymorphed && npc.GetComponent<Collider>().enabled && At("Crate", npc.transform.position) == null);
        Assert.True(!other.IsPolymorphed && other.GetComponent<Collider>().enabled && At("Monster", other.transform.position) == null);

        Randomize(other.transform.position, seed: 0); // seed 0 draws 0.73 first: a prop
        Assert.True(other.IsPolymorphed && other.PolymorphFollower.name.StartsWith("Crate") && At("Mimic", other.transform.position) != null);
        Frames(8f);
        Assert.True(!other.IsPolymorphed && other.GetComponent<Collider>().enabled && !NetworkServer.spawned.Values.Any(i => i.name.StartsWith("Mimic") || i.name == "RandomizeNativeControl"));
    }
}

/*
 * Provides `StaffTest`, the base class that the effect and frost tests share, and the frost
 * staff's tests. The helpers spawn a staff and put it in the host's hand, then cast by setting the
 * aim and speaking a prefixed command. They can also rewrite a config section before restarting,
 * build zero-or-100 face weights, and make crates, score-measuring breaks and goblin NPCs from
 * network prefabs. `FrostTests` uses them to check Frost Bind's ten-second freeze, Ice Rink's
 * slippery floor until it melts, and Iceberg's damage, lift and crystal height.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using YAPYAPExpanded.Example;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

/// <summary>The player holds a staff built from the start's donor wand and casts its spells by voice.</summary>
public abstract class StaffTest : PluginTest
{
    /// <summary>
    /// Waits half a second before spawning the staff; the staff's spell is returned as the
    /// `VoiceSpell` that `Cast` drives.
    /// </summary>
    private protected VoiceSpell Staff(WandKind kind)
    {
        Frames(0.5f);
        var staff = NetworkWandRegistry.SpawnServerAt(kind, Player.transform.position, Quaternion.identity, false);
        var prop = staff.GetComponentInChildren<NetworkPuppetWandProp>();
        prop.OnPickedUp(Player.netIdentity);
        return (VoiceSpell)prop.Spell;
    }

    /// <summary>
    /// For example, "FROSTBIND" is spoken as "YAPYAPEXP_FROSTBIND".
    /// </summary>
    protected void Cast(VoiceSpell staff, string spell, Vector3 at) => Cast(staff, at, "YAPYAPEXP_" + spell);

    /// <summary>
    /// Aims from the player's look origin toward the point and then speaks the command. "FISHIFY"
    /// is the default for the stock fish wand.
    /// </summary>
    protected void Cast(VoiceSpell wand, Vector3 at, string command = "FISHIFY")
    {
        Player.Blackboard.AimDirection = (at - Player.LookOrigin).normalized;
        wand.OnVoiceCommand(command);
    }

    /// <summary>The weights that make a roll always pick the given face (or outcome).</summary>
    protected static (string, object)[] Only(int face, string name = "Face", int count = 6) =>
        Enumerable.Range(1, count).Select(i => (name + i + "Weight", (object)(i == face ? 100 : 0))).ToArray();

    /// <summary>Balance values are read from the config file when the game starts.</summary>
    protected void Configure(string section, params (string Key, object Value)[] values)
    {
        // `current` holds the last section header seen while the lines are read in order, so each
        // key is only matched inside the named section.
        string current = null;
        var lines = File.ReadAllLines(ConfigPath).Select(line =>
        {
            if (line.StartsWith("[")) current = line;
            // When no key matches, `FirstOrDefault` returns a tuple with a null Key and the line
            // is kept. For example, "Face1Weight = 20" under [ScoreLuck] becomes "Face1Weight =
            // 100". Keys that are not in the file are never added.
            var set = values.FirstOrDefault(v => current == "[" + section + "]" && line.StartsWith(v.Key + " = "));
            return set.Key != null ? set.Key + " = " + set.Value : line;
        }).ToArray();
        File.WriteAllLines(ConfigPath, lines);
        // The rewritten file only takes effect after a restart.
        Restart();
    }

    /// <summary>A breakable crate worth 40 points, from the start's crate prefab.</summary>
    protected static NetworkPuppetProp Crate(Vector3 at)
    {
        var prefab = NetworkManager.singleton.spawnPrefabs.Find(p => p.name == "Crate");
        // The crate prefab is shared, so the destroy and score components are added only the first
        // time; checking for `PropDestroyTriggerEvent` stops a second call from adding them again.
        if (prefab.GetComponent<PropDestroyTriggerEvent>() == null)
        {
            prefab.AddComponent<NetworkPhysicsPropDestroy>();
            typeof(PropDestroyTriggerEvent).GetField("addScore", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(prefab.AddComponent<PropDestroyTriggerEvent>(), 40);
        }
        return GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), at, Quaternion.identity, true).GetComponent<NetworkPuppetProp>();
    }

    /// <summary>The round score a player's blow that breaks the prop adds.</summary>
    protected int Break(Component prop)
    {
        // The result is the change in round score across one 100-damage hit credited to the
        // player.
        int before = GameManager.Instance.RoundScore;
        prop.GetComponent<NetworkPhysicsPropDestroy>().ApplyDamage(100, Vector3.zero, Player.netIdentity);
        return GameManager.Instance.RoundScore - before;
    }

    /// <summary>A monster from a network prefab, so that clients can spawn it too.</summary>
    protected static GameObject Npc(Vector3 at)
    {
        var prefab = NetworkManager.singleton.spawnPrefabs.Find(p => p.name == "Goblin");
        // The goblin prefab is built once with asset id 1004 and registered, and later calls reuse
        // it.
        if (prefab == null)
        {
            prefab = Start.Prefab("Goblin", 1004, typeof(Rigidbody), typeof(CapsuleCollider), typeof(NavMeshAgent), typeof(NpcHurtbox), typeof(NpcBehaviour));
            NetworkManager.singleton.spawnPrefabs.Add(prefab);
        }
        return GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), at, Quaternion.identity, true);
    }
}

public class FrostTests : StaffTest
{
    [Fact]
    public void FrostBindFreezesTheAimedNpcForTenSeconds()
    {
        var staff = Staff(WandKind.Frost);
        var npc = Npc(new Vector3(-3f, 1f, 5f)).GetComponent<NpcBehaviour>();
        Cast(staff, "FROSTBIND", npc.transform.position);
        var freeze = npc.GetComponent<FreezeState>();
        // While frozen, the NPC's behaviour is disabled and its body is locked with `FreezeAll`.
        Assert.True(freeze.IsFrozen);
        Assert.False(npc.enabled);
        Assert.Equal(RigidbodyConstraints.FreezeAll, npc.Rigidbody.constraints);
        // At 9.5 s the NPC is still frozen; by 10.5 s it is free again, with behaviour and
        // constraints restored.
        Frames(9.5f);
        Assert.True(freeze.IsFrozen);
        Frames(1f);
        Assert.False(freeze.IsFrozen);
        Assert.True(npc.enabled);
        Assert.Equal(RigidbodyConstraints.None, npc.Rigidbody.constraints);
    }

    [Fact]
    public void IceRinkMakesBodiesOnItSlipperyUntilItMelts()
    {
        var staff = Staff(WandKind.Frost);
        var feet = Player.GetComponent<CapsuleCollider>();
        Cast(staff, "ICERINK", new Vector3(0f, 0f, -2f));
        Frames(0.2f);
        // After 0.2 s on the rink, the player's collider uses a material with a dynamic friction
        // of about 0.02, checked to 3 decimal places.
        Assert.Equal(0.02f, feet.sharedMaterial.dynamicFriction, 3);
        Frames(12.5f);
        // After about 12.7 s the rink is gone and the collider's material is null again.
        Assert.Null(feet.sharedMaterial);
    }

    [Fact]
    public void IcebergRisesDamagesAndLiftsWhatIsNear()
    {
        var staff = Staff(WandKind.Frost);
        // The NPC and the crate are both 1 m either side of the cast point at (-4, 0, 6).
        var npc = Npc(new Vector3(-3f, 1f, 6f));
        var crate = Crate(new Vector3(-5f, 0.5f, 6f));
        Frames(0.2f);
        Cast(staff, "ICEBERG", new Vector3(-4f, 0f, 6f));
        // The hit leaves the NPC at 80 health, and both bodies must be moving upward faster than 5
        // m/s.
        Assert.Equal(80, npc.GetComponent<NpcHurtbox>().Health);
        Assert.True(npc.GetComponent<Rigidbody>().linearVelocity.y > 5f);
        Assert.True(crate.Rigidbody.linearVelocity.y > 5f);
        Frames(1f);
        // Exactly one world effect must exist, and its mesh collider stands for the crystal.
        var crystal = Object.FindObjectsByType<SpellWorldEffect>(FindObjectsSortMode.None).Single().GetComponentInChildren<MeshCollider>();
        Assert.True(crystal.enabled);
        // One second after the cast the crystal's collider is enabled and about 4.5 m tall.
        Assert.Equal(4.5f, crystal.bounds.size.y, 1);
    }
}

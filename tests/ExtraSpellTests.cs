using System;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class ExtraSpellTests : PluginTest
{
    [Fact]
    public void VacuumPullsLightBodiesToItsCentreDamagesPropsLeavesHeavyBodiesAndShowsOnTheClient()
    {
        var voice = HeldWand(Prefab("Wand_Wind", 1101, typeof(NetworkPuppetWandProp), typeof(VoiceSpell), typeof(TornadoSpell)));
        var light = Spawn(Prefab("Barrel", 1102, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider), typeof(NetworkPhysicsPropDestroy)), new Vector3(5.5f, 0.5f, 0f));
        var heavy = Spawn(Prefab("Anvil", 1103, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider)), new Vector3(4f, 0.5f, 2f));
        heavy.GetComponent<Rigidbody>().mass = 100f;
        var client = LocalNetwork.AddClient();
        Frames(0.2f);
        Cast(voice, ExtraId.Vacuum, new Vector3(4f, 0f, 0f));
        Frames(2.2f);
        Assert.InRange(Vector3.Distance(light.transform.position, new Vector3(4f, 0.5f, 0f)), 0f, 0.6f);
        Assert.Equal(new Vector3(4f, 0.5f, 2f), heavy.transform.position);
        Assert.Equal(50 - 4 * 6, (int)HarmonyLib.AccessTools.Field(typeof(NetworkPhysicsPropDestroy), "health").GetValue(light.GetComponent<NetworkPhysicsPropDestroy>()));
        ExtraSpell shown;
        using (client.Use()) shown = NetworkClient.spawned[voice.netId].GetComponentInChildren<ExtraSpell>();
        Assert.NotNull(shown.VisualA);
        Assert.InRange(shown.VisualA.Activity, 0.5f, 1f);
    }

    static GameObject Prefab(string name, uint assetId, params Type[] parts)
    {
        var prefab = new GameObject(name, typeof(NetworkIdentity));
        prefab.SetActive(false);
        foreach (var part in parts) prefab.AddComponent(part);
        typeof(NetworkIdentity).GetField("_assetId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(prefab.GetComponent<NetworkIdentity>(), assetId);
        NetworkManager.singleton.spawnPrefabs.Add(prefab);
        return prefab;
    }

    static GameObject Spawn(GameObject prefab, Vector3 at) => GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), at, Quaternion.identity, false);

    /// <summary>A wand of the prefab, spawned beside the host and picked up.</summary>
    VoiceSpell HeldWand(GameObject prefab)
    {
        var wand = Spawn(prefab, Player.transform.position);
        wand.GetComponent<NetworkPuppetWandProp>().OnPickedUp(Player.netIdentity);
        return wand.GetComponent<VoiceSpell>();
    }

    /// <summary>The host aims at the point and speaks the extra spell's incantation.</summary>
    void Cast(VoiceSpell voice, ExtraId id, Vector3 target)
    {
        Player.Blackboard.AimDirection = (target - Player.LookOrigin).normalized;
        voice.OnVoiceCommand(ExtraCatalog.Get(id).Key);
    }
}

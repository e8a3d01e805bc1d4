// The start: plays BepInEx's and the game's part for the plug-in and no more. It points the config folder at a
// folder of this machine, adds the plug-in to its GameObject as BepInEx's chain loader does, starts a Mirror host
// with the plainest scene the plug-in expects from the game, plays a few simulated seconds and prints the log.
using System.IO;
using System.Reflection;
using Mirror;
using UnityEngine;
using YAPYAP;
using YAPYAP.Npc.Shopkeeper;

namespace YAPYAPExpanded.Example;

public static class Start
{
    public static void Main(string[] args)
    {
        Load(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        Host();
        StandInEngine.Play(3f);
        System.Console.WriteLine("Played " + Time.frameCount + " frames; gold " + GameManager.Instance.Gold + ".");
    }

    /// <summary>BepInEx's part: the config folder, then the plug-in's GameObject with Plugin added.</summary>
    public static Plugin Load(string configFolder)
    {
        BepInEx.Paths.ConfigPath = configFolder;
        Directory.CreateDirectory(configFolder);
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>The game's part: its network manager with the prefabs, a host, the game manager, the local player's
    /// pawn on a floor, and a shopkeeper with its shop in front of the pawn.</summary>
    public static Pawn Host()
    {
        var network = new GameObject("NetworkManager").AddComponent<YapNetworkManager>();
        network.spawnPrefabs.Add(Prefab("Wand_Fire", 1001, typeof(NetworkPuppetWandProp), typeof(VoiceSpell)));
        network.spawnPrefabs.Add(Prefab("Wand_Fish", 1002, typeof(NetworkPuppetWandProp), typeof(VoiceSpell), typeof(FishifySpell)));
        network.spawnPrefabs.Add(Prefab("Crate", 1003, typeof(NetworkPuppetProp), typeof(Rigidbody), typeof(BoxCollider)));
        LocalNetwork.StartHost();
        new GameObject("Floor", typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        GameObject.Find("Floor").transform.position = new Vector3(0f, -0.5f, 0f);
        NetworkServer.Spawn(new GameObject("GameManager", typeof(NetworkIdentity), typeof(GameManager)));
        new GameObject("SaveManager", typeof(SaveManager));
        var player = new GameObject("Player", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(InputProvider),
            typeof(PawnInventory), typeof(PawnHurtbox), typeof(Pawn), typeof(PawnControllerStateMachine));
        player.transform.position = new Vector3(0f, 1f, 0f);
        LocalNetwork.AddPlayer(NetworkServer.connections[0], player);
        var shop = new GameObject("Shop", typeof(NetworkIdentity), typeof(Shop));
        shop.transform.position = new Vector3(0f, 1f, 2f);
        NetworkServer.Spawn(shop);
        var keeper = new GameObject("Shopkeeper", typeof(NetworkIdentity), typeof(CapsuleCollider), typeof(NpcBehaviour), typeof(ShopkeeperStateMachine));
        keeper.transform.position = new Vector3(0f, 1f, 1.5f);
        NetworkServer.Spawn(keeper);
        return player.GetComponent<Pawn>();
    }

    /// <summary>A network prefab as the game's editor makes it: an inactive template with its asset id, its voice spell
    /// listing the prefab's other spells.</summary>
    public static GameObject Prefab(string name, uint assetId, params System.Type[] parts)
    {
        var prefab = new GameObject(name, typeof(NetworkIdentity));
        prefab.SetActive(false);
        foreach (var part in parts) prefab.AddComponent(part);
        if (prefab.GetComponent<VoiceSpell>() is { } voice)
            typeof(VoiceSpell).GetField("spells", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(voice, System.Array.FindAll(prefab.GetComponents<Spell>(), s => s != voice));
        typeof(NetworkIdentity).GetField("_assetId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(prefab.GetComponent<NetworkIdentity>(), assetId);
        return prefab;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;
using YAPYAPExpanded.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YAPYAPExpanded.Tests;

/// <summary>Each test runs the start (example/) in a fresh world: BepInEx's part, then the game's host scene.</summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "yapyap-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> Log = new();
    protected Pawn Player;

    protected PluginTest(bool host = true)
    {
        Stop();
        ManualLogSource.LineLogged += Log.Add;
        Start.Load(ConfigFolder);
        if (host) Player = Start.Host();
    }

    protected string ConfigPath => Path.Combine(ConfigFolder, "com.yapyapexpanded.mod.cfg");

    /// <summary>The game is closed and started again on the same config folder.</summary>
    protected void Restart(bool host = true)
    {
        Stop();
        Log.Clear();
        Start.Load(ConfigFolder);
        if (host) Player = Start.Host();
    }

    protected static void Frames(float seconds) => StandInEngine.Play(seconds);

    /// <summary>A second player joins: its client confirms the host balance and gets a pawn on the host.</summary>
    protected static (LocalClient client, Pawn pawn) Join()
    {
        LocalClient client = LocalNetwork.AddClient();
        using (client.Use()) Frames(0.1f);
        var player = new GameObject("Player2", typeof(NetworkIdentity), typeof(Rigidbody), typeof(CapsuleCollider), typeof(InputProvider),
            typeof(PawnInventory), typeof(PawnHurtbox), typeof(Pawn), typeof(PawnControllerStateMachine));
        player.transform.position = new Vector3(3f, 1f, 0f);
        LocalNetwork.AddPlayer(client.ServerConnection, player);
        return (client, player.GetComponent<Pawn>());
    }

    /// <summary>What the game's editor gives a prefab: its network asset id.</summary>
    protected static void SetAssetId(GameObject prefab, uint id) =>
        typeof(NetworkIdentity).GetField("_assetId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(prefab.GetComponent<NetworkIdentity>(), id);

    /// <summary>A Reality staff as BuildStaff makes it, less its visual (whose files are pinned by hash and missing): a copy
    /// of the donor wand configured by ConfigureWand, spawned and picked up by the holder.</summary>
    protected VoiceSpell RealityStaff(Pawn holder = null)
    {
        var staff = UnityEngine.Object.Instantiate(NetworkManager.singleton.spawnPrefabs.First(p => p.name == "Wand_Fire"));
        SetAssetId(staff, NetworkWandRegistry.RealityAssetId);
        Assert.True(CustomSpellSystem.ConfigureWand(staff, WandKind.Reality));
        staff.SetActive(true);
        NetworkServer.Spawn(staff);
        var prop = staff.GetComponent<NetworkPuppetWandProp>();
        prop.OnPickedUp((holder ?? Player).netIdentity);
        Frames(0.2f);
        return (VoiceSpell)prop.Spell;
    }

    static void Stop()
    {
        // The plug-in sees the host stop in the frame after it, as it would in the game.
        if (NetworkServer.active || NetworkClient.active) { LocalNetwork.Shutdown(); StandInEngine.PlayFrame(); }
        StandInEngine.Reset();
        new Harmony("tests").UnpatchAll();
        // A restart is a new process: the plug-in's record of what it patched goes with the patches.
        foreach (var owner in new[] { typeof(WorldContextPatcher), typeof(InventoryPersistencePatcher) })
            ((HashSet<System.Reflection.MethodBase>)owner.GetField("Patched", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
    }

    public void Dispose()
    {
        ManualLogSource.LineLogged -= Log.Add;
        Stop();
        try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
    }
}

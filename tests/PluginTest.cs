using System;
using System.Collections.Generic;
using System.IO;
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

    static void Stop()
    {
        if (NetworkServer.active || NetworkClient.active) LocalNetwork.Shutdown();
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

/*
 * Hooks three native loot paths on the server so that a priced wand can be rejected by a
 * price-based roll and swapped for another wand. For the two table spawners, a prefix rolls the
 * original pick and builds a weighted pool of other eligible wands from the same table. It then
 * pushes a scope that holds the chosen prefab. A transpiler reroutes each read of the entry's
 * prefab through SelectedPrefab, which returns that scope's prefab, and a finalizer pops the scope
 * even when spawning throws. The frog reward path has no table, so it rolls inline and falls back
 * to the registered-prefab search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;
using YAPYAP.Npc.Frog;

namespace YAPYAPExpanded;

// Global native spawners balance their filtered tables independently from wand
// price. A rejected expensive wand receives one eligible replacement.
internal static class WandLootBalance
{
    /// <summary>
    /// Applies all three patches as one unit. If any method lookup or transpiler count check
    /// throws, UnpatchSelf removes the patches already applied, so only native loot remains.
    /// </summary>
    internal static void Install()
    {
        var harmony = new Harmony("com.yapyapexpanded.mod.loot.v0102");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(RandomEntitySpawner), nameof(RandomEntitySpawner.SpawnObject)), prefix: new HarmonyMethod(typeof(WandLootBalance), nameof(RandomLoot)), transpiler: new HarmonyMethod(typeof(WandLootBalance), nameof(ReplacePrefabLoads)), finalizer: new HarmonyMethod(typeof(WandLootBalance), nameof(EndSpawn)));
            harmony.Patch(AccessTools.Method(typeof(NetworkSpawner), nameof(NetworkSpawner.SpawnObject)), prefix: new HarmonyMethod(typeof(WandLootBalance), nameof(NetworkLoot)), transpiler: new HarmonyMethod(typeof(WandLootBalance), nameof(ReplacePrefabLoads)), finalizer: new HarmonyMethod(typeof(WandLootBalance), nameof(EndSpawn)));
            harmony.Patch(AccessTools.Method(typeof(FrogStateMachine), nameof(FrogStateMachine.DropRewardItem)), transpiler: new HarmonyMethod(typeof(WandLootBalance), nameof(FrogLoot)));
            Plugin.Log.LogInfo("Wand loot balance ready: rejected expensive wands receive an eligible replacement; native spawn accounting retained.");
        }
        catch (System.Exception ex)
        {
            harmony.UnpatchSelf();
            Plugin.Log.LogError("Wand loot balance unavailable; native loot retained: " + ex);
        }
    }

    /// <summary>
    /// Returns true, meaning spawn as is, when off the server, for a null or non-wand prefab, and
    /// whenever the price gives an acceptance of 1 or more. Only wands with acceptance below 1 use
    /// a random roll and log a decision.
    /// </summary>
    private static bool Keep(GameObject prefab)
    {
        if (!NetworkServer.active || prefab == null) return true;
        var prop = prefab.GetComponent<NetworkPuppetProp>();
        if (!ShopEconomy.IsPricedWand(prop)) return true;

        int price = ShopEconomy.EffectiveWandPrice(prop);
        double acceptance = LootRules.Chance(price);
        if (acceptance >= 1) return true;

        bool keep = LootRules.Accept(price, UnityEngine.Random.value);
        Plugin.Log.LogDebug("WAND LOOT " + prefab.name + " | price=" + price + " | keep=" + keep);
        return keep;
    }

    /// <summary>
    /// One weighted replacement option: Weight is the native table chance and Acceptance is the
    /// price-based keep chance, both passed to LootRules.PickFallback.
    /// </summary>
    private sealed class Candidate
    {
        internal GameObject Prefab;
        internal double Weight;
        internal double Acceptance;
    }

    // Reserve a candidate for the originally selected wand. The prefab lookup
    // must yield that same wand or its replacement; all other lookups remain native.
    private sealed class SpawnScope
    {
        /// <summary>
        /// Entry is typed object so one scope type serves both spawners' entry classes.
        /// </summary>
        internal Component Spawner;
        internal object Entry;
        internal GameObject Prefab;
    }

    /// <summary>
    /// Stack of active spawn scopes. BeginSpawn appends, EndSpawn removes, and SelectedPrefab scans
    /// from the end, so a nested spawn on the same spawner and entry sees the innermost choice.
    /// </summary>
    private static readonly List<SpawnScope> Scopes = new();
    private static readonly FieldInfo RandomTable = typeof(RandomEntitySpawner).GetField("spawnTable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo RandomEntries = typeof(RandomEntitySpawner).GetField("spawnEntities", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo NetworkEntries = typeof(NetworkSpawner).GetField("spawnableObjects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo NetworkCounts = typeof(NetworkSpawner).GetField("spawnCounts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Prefix for RandomEntitySpawner.SpawnObject. It skips when off the server, when the spawner
    /// is disabled, when the entry is invalid or when the spawner is inside a Shop; __state then
    /// stays null and SelectedPrefab returns the original. It uses the table asset's entities when
    /// one is assigned, otherwise the spawner's own array. Zero-chance entries are blocked so the
    /// registered-prefab fallback cannot pick them.
    /// </summary>
    private static void RandomLoot(RandomEntitySpawner __instance, RandomEntitySpawner.SpawnEntity __0, out SpawnScope __state)
    {
        __state = null;
        if (!NetworkServer.active || !__instance.enabled || __0 == null || __0.prefab == null || __instance.GetComponentInParent<Shop>() != null) return;

        var table = RandomTable.GetValue(__instance) as RandomEntitySpawnTableSO;
        var entries = table != null ? table.Entities : RandomEntries.GetValue(__instance) as RandomEntitySpawner.SpawnEntity[];
        var pool = new List<Candidate>();
        var blocked = new HashSet<GameObject>();
        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (entry == null || entry.prefab == null) continue;
                if (entry.chance <= 0) blocked.Add(entry.prefab);
                else AddCandidate(pool, entry.prefab, entry.chance, __0.prefab);
            }
        }

        __state = BeginSpawn(__instance, __0, __0.prefab, pool, blocked);
    }

    /// <summary>
    /// A prefab enters the pool only if it is a priced wand with a NetworkIdentity not registered
    /// by this plug-in, is not the original, has a positive weight and has a positive acceptance.
    /// For example, a wand whose price gives acceptance 0 is dropped.
    /// </summary>
    private static void AddCandidate(List<Candidate> pool, GameObject prefab, double weight, GameObject original)
    {
        if (prefab == null || prefab == original || weight <= 0) return;
        if (!ShopEconomy.IsPricedWand(prefab.GetComponent<NetworkPuppetProp>())) return;
        NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
        if (identity == null || NetworkWandRegistry.IsOurAssetId(identity.assetId)) return;
        double acceptance = LootRules.Chance(ShopEconomy.EffectiveWandPrice(prefab.GetComponent<NetworkPuppetProp>()));
        if (acceptance > 0) pool.Add(new Candidate { Prefab = prefab, Weight = weight, Acceptance = acceptance });
    }

    private static GameObject Replacement(GameObject original, List<Candidate> pool, HashSet<GameObject> blocked)
    {
        // Random.value can return exactly 1, so it is capped just below 1 before PickFallback. A
        // negative index means no table candidate was picked.
        int selected = LootRules.PickFallback(pool.Select(p => p.Weight).ToArray(), pool.Select(p => p.Acceptance).ToArray(), System.Math.Min(0.999999999999, UnityEngine.Random.value));
        GameObject replacement = selected >= 0 ? pool[selected].Prefab : null;
        // If no table candidate is picked, the fallback is the cheapest eligible registered wand
        // that is not one of this plug-in's staffs, with name order breaking ties, so the result
        // does not depend on list order.
        if (replacement == null)
            replacement = NetworkManager.singleton?.spawnPrefabs.Where(p => p != null && p != original && !blocked.Contains(p) && p.GetComponent<NetworkIdentity>() is NetworkIdentity identity && !NetworkWandRegistry.IsOurAssetId(identity.assetId) && ShopEconomy.IsPricedWand(p.GetComponent<NetworkPuppetProp>()) && LootRules.Chance(ShopEconomy.EffectiveWandPrice(p.GetComponent<NetworkPuppetProp>())) > 0).OrderBy(p => ShopEconomy.EffectiveWandPrice(p.GetComponent<NetworkPuppetProp>())).ThenBy(p => p.name, System.StringComparer.Ordinal).FirstOrDefault();
        if (replacement != null) Plugin.Log.LogInfo("[WandLoot] replaced " + original.name + " with " + replacement.name);
        else Plugin.Log.LogWarning("[WandLoot] No eligible replacement: all available wands are disabled or unavailable.");
        return replacement;
    }

    /// <summary>
    /// Prefix for NetworkSpawner.SpawnObject; AI entries are never handled. An entry is blocked
    /// when it is AI, has no chance, or fails LootRules.BelowNativeLimit for its current count
    /// against maxSpawnCount. This keeps a replacement from exceeding a native cap, and a missing
    /// count reads as 0.
    /// </summary>
    private static void NetworkLoot(NetworkSpawner __instance, NetworkSpawner.SpawnableObject __0, out SpawnScope __state)
    {
        __state = null;
        if (!NetworkServer.active || !__instance.enabled || __0 == null || __0.prefab == null || __0.isAI || __instance.GetComponentInParent<Shop>() != null) return;

        var pool = new List<Candidate>();
        var blocked = new HashSet<GameObject>();
        var entries = NetworkEntries.GetValue(__instance) as List<NetworkSpawner.SpawnableObject>;
        var counts = NetworkCounts.GetValue(__instance) as Dictionary<NetworkSpawner.SpawnableObject, int>;
        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (entry == null || entry.prefab == null) continue;
                int current = 0;
                if (counts != null) counts.TryGetValue(entry, out current);
                if (entry.isAI || entry.spawnChance <= 0 || !LootRules.BelowNativeLimit(entry.maxSpawnCount, current)) blocked.Add(entry.prefab);
                else AddCandidate(pool, entry.prefab, entry.spawnChance, __0.prefab);
            }
        }

        __state = BeginSpawn(__instance, __0, __0.prefab, pool, blocked);
    }

    private static SpawnScope BeginSpawn(Component spawner, object entry, GameObject original, List<Candidate> pool, HashSet<GameObject> blocked)
    {
        // Keep runs first, and a replacement is chosen only on rejection. That replacement may be
        // null, and then SelectedPrefab returns null for this spawn.
        var scope = new SpawnScope { Spawner = spawner, Entry = entry, Prefab = Keep(original) ? original : Replacement(original, pool, blocked) };
        Scopes.Add(scope);
        return scope;
    }

    /// <summary>
    /// Runs on both normal and exceptional exit to remove this call's scope. Returning __exception
    /// unchanged lets any original error propagate.
    /// </summary>
    private static System.Exception EndSpawn(SpawnScope __state, System.Exception __exception)
    {
        if (__state != null) Scopes.Remove(__state);
        return __exception;
    }

    /// <summary>
    /// Matches by reference on both spawner and entry, so a read for another entry, or outside any
    /// scope, returns the native value.
    /// </summary>
    private static GameObject SelectedPrefab(GameObject original, Component spawner, object entry)
    {
        for (int i = Scopes.Count - 1; i >= 0; i--)
            if (Scopes[i].Spawner == spawner && Scopes[i].Entry == entry)
                return Scopes[i].Prefab;
        return original;
    }

    /// <summary>
    /// After each ldfld of a GameObject prefab field declared on either spawner entry type, the
    /// loaded value becomes the first argument. Argument 0, the spawner, and argument 1, the entry,
    /// are then pushed to call SelectedPrefab(prefab, spawner, entry). Both spawners share this
    /// transpiler, and exactly two such reads must be found, or patching throws and Install rolls
    /// back.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplacePrefabLoads(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo field || field.Name != "prefab" || field.FieldType != typeof(GameObject)) continue;
            if (field.DeclaringType != typeof(RandomEntitySpawner.SpawnEntity) && field.DeclaringType != typeof(NetworkSpawner.SpawnableObject)) continue;

            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldarg_1);
            yield return new CodeInstruction(OpCodes.Call, typeof(WandLootBalance).GetMethod(nameof(SelectedPrefab), BindingFlags.Static | BindingFlags.NonPublic));
            count++;
        }
        if (count != 2) throw new System.InvalidOperationException("Native wand spawner prefab lookup changed; expected guard and spawn reads.");
    }

    // Frog.DropRewardItem keeps its native roll and spawn accounting.
    internal static IEnumerable<CodeInstruction> FrogLoot(IEnumerable<CodeInstruction> code)
    {
        int count = 0;
        foreach (var instruction in code)
        {
            yield return instruction;
            // Wraps the single load of a NetworkIdentity field named item with KeepReward.
            // KeepReward takes the identity from the stack and leaves the kept or replacement
            // identity; any other count aborts patching.
            if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo f || f.Name != "item" || f.FieldType != typeof(NetworkIdentity)) continue;
            yield return new CodeInstruction(OpCodes.Call, typeof(WandLootBalance).GetMethod(nameof(KeepReward), BindingFlags.Static | BindingFlags.NonPublic));
            count++;
        }
        if (count != 1) throw new System.InvalidOperationException("Frog reward IL changed");
    }

    /// <summary>
    /// The empty pool and blocked set mean a rejected frog reward always goes to the
    /// registered-prefab search, and a null replacement yields a null identity.
    /// </summary>
    private static NetworkIdentity KeepReward(NetworkIdentity item)
    {
        if (item == null || Keep(item.gameObject)) return item;
        return Replacement(item.gameObject, new List<Candidate>(), new HashSet<GameObject>())?.GetComponent<NetworkIdentity>();
    }
}

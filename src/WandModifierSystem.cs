/*
 * Gives each priced wand a random trait when it leaves shop stock, keeps the trait and purchase
 * price in a table keyed by netId, sends that table to clients, and saves and restores it. The
 * traits become multipliers for spell cooldown, duration, range, radius and damage, and for the
 * carrier's speed. A Harmony prefix and postfix pair on Shop.PurchaseItem detects the purchase.
 * RollEligible picks traits so that each trait's share of draws follows its configured weight.
 * Reforge charges gold and rerolls to a different trait, and rolls everything back if a step
 * throws. Update drops entries whose object has despawned. CastStrength stores a random strength
 * for each cast, and Factor multiplies it in.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using YAPYAP;
using YAPYAP.Network;
using YAPYAP.Npc.Shopkeeper;
using YAPYAP.Utility;

namespace YAPYAPExpanded;

internal sealed class WandModifierSystem : MonoBehaviour
{
    /// <summary>
    /// Filled on the server by purchase, restore and reforge. Clients fill it only through Receive
    /// and Snapshot messages.
    /// </summary>
    internal static readonly Dictionary<uint, Record> Records = [];
    static readonly System.Random Random = new();
    /// <summary>
    /// Each array has 15 slots indexed by the trait's integer value. Trait 0 (None) is never
    /// counted.
    /// </summary>
    static readonly Dictionary<string, long[]> DrawCounts = [];
    internal static void Install(Harmony h)
    {
        // Pool keys already contain the weights, so clearing on a balance change only throws away
        // counters for pools that can no longer occur.
        Balance.Changed += ResetDistribution;
        h.Patch(AccessTools.Method(typeof(Shop), "PurchaseItem"),
            prefix: new(typeof(WandModifierSystem), nameof(BeforePurchase)),
            postfix: new(typeof(WandModifierSystem), nameof(Purchased)));
        h.Patch(AccessTools.Method(typeof(PropPersistence), "TrySerializeCustomPropData"), postfix: new(typeof(WandModifierSystem), nameof(Save)));
        h.Patch(AccessTools.Method(typeof(PropPersistence), "TryDeserializeCustomPropData"), postfix: new(typeof(WandModifierSystem), nameof(Restore)));
    }
    /// <summary>
    /// The prefix records whether the item was shop stock before the purchase ran. Purchased then
    /// requires it to no longer be stock, so only a real sale triggers a roll.
    /// </summary>
    static void BeforePurchase(Interactable __0, out bool __state) => __state = __0 is NetworkPuppetProp p && p.IsShopItem;
    static void Purchased(Interactable __0, bool __state)
    {
        if (!NetworkServer.active || !__state || __0 is not NetworkPuppetWandProp wand || wand.IsShopItem || !ShopEconomy.IsPricedWand(wand)) return;
        // Passing None as the old trait excludes nothing, so any eligible trait with a positive
        // weight can be drawn. BasePrice fixes the purchase price that later reforge costs derive
        // from.
        Records[wand.netId] = new() { Trait = Roll(wand, WandTrait.None), BasePrice = ShopEconomy.EffectiveWandPrice(wand) };
        Broadcast(wand.netId);
        WandPersistence.RequestSave(true);
        GameManager.Instance?.SaveGame();
    }
    static bool FieldMatches(FieldInfo f, WandTrait t) => NativeSpellTuning.Matches(f, t);
    internal static bool ValidTrait(int value) => value is >= 1 and <= 14;
    /// <summary>
    /// Each penalty trait maps to the property it lowers, so Narrow, Brief, ShortRange and Weak
    /// reuse the compatibility rules of Wide, Lasting, LongRange and Powerful.
    /// </summary>
    static WandTrait PropertyOf(WandTrait t) => t switch
    {
        WandTrait.Narrow => WandTrait.Wide,
        WandTrait.Brief => WandTrait.Lasting,
        WandTrait.ShortRange => WandTrait.LongRange,
        WandTrait.Weak => WandTrait.Powerful,
        _ => t
    };
    /// <summary>
    /// Checks custom definitions first, then ExtraSpell definitions, then falls back to reflection.
    /// The reflection path accepts any instance field that NativeSpellTuning matches and whose
    /// value converts to a positive number, or a payload that NativeSpellTuning supports.
    /// </summary>
    static bool Compatible(Spell s, WandTrait t)
    {
        t = PropertyOf(t);
        var definition = CustomSpellSystem.Definition(s);
        if (definition is not null) return CompatibleDefinition(definition, t);
        if (s is ExtraSpell e) return t switch
        {
            WandTrait.Powerful => e.Definition.Id == ExtraId.Vacuum,
            WandTrait.LongRange => e.Definition.Range > 0,
            WandTrait.Lasting => e.Definition.Duration > 0,
            _ => e.Definition.Radius > 0
        };
        return s.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Any(f => FieldMatches(f, t) && Convert.ToDouble(f.GetValue(s)) > 0) || NativeSpellTuning.SupportsPayload(s, t);
    }
    internal static WandTrait[] Eligible(NetworkPuppetWandProp wand)
    {
        // Unpriced wands get an empty list, which makes Reforge reply "error.traits". Priced wands
        // always get Light and Heavy.
        if (!ShopEconomy.IsPricedWand(wand)) return [];
        var traits = new List<WandTrait> { WandTrait.Light, WandTrait.Heavy };
        // Voice spells, spells without data and spells whose data name carries the disabled prefix
        // cannot make a trait eligible.
        var spells = wand.GetComponentsInChildren<Spell>(true).Where(s => s is not VoiceSpell && s.SpellData != null && !s.SpellData.name.StartsWith("YAPYAPEXP_DISABLED_", StringComparison.Ordinal)).ToArray();
        // Quick and Slow only change cooldowns, so they need at least one spell that has a
        // cooldown.
        if (spells.Any(HasCooldown)) { traits.Add(WandTrait.Quick); traits.Add(WandTrait.Slow); }
        foreach (var trait in new[] { WandTrait.Powerful, WandTrait.LongRange, WandTrait.Lasting, WandTrait.Wide, WandTrait.Weak, WandTrait.ShortRange, WandTrait.Brief, WandTrait.Narrow })
            if (spells.Any(s => Compatible(s, trait))) traits.Add(trait);
        if (ShopPrices.TryCustom(wand.netIdentity.assetId, out WandKind kind) && kind == WandKind.Chaos) traits.Add(WandTrait.Stable);
        // Unstable randomizes cast strength, so it needs a spell with damage, just like Powerful.
        if (spells.Any(s => Compatible(s, WandTrait.Powerful))) traits.Add(WandTrait.Unstable);
        return [.. traits];
    }
    internal static bool CompatibleDefinition(SpellDefinition d, WandTrait t)
    {
        t = PropertyOf(t);
        // After the mapping, any trait that is not one of the four properties returns false.
        return t switch
        {
            WandTrait.Lasting => d.Duration > 0 && d.Id != SpellId.Anchor && d.Id != SpellId.FrostBind,
            WandTrait.LongRange => d.Range > 0 && d.Id != SpellId.ScoreLuck && d.Id != SpellId.LuckyEscape && d.Id != SpellId.ReverseGravity && d.Id != SpellId.Anchor,
            WandTrait.Powerful => d.Damage > 0,
            WandTrait.Wide => d.Radius > 0,
            _ => false
        };
    }
    static bool HasCooldown(Spell spell) => CustomSpellSystem.Definition(spell) is { } d ? d.Cooldown > 0 : spell is ExtraSpell e ? e.Definition.Cooldown > 0 : spell.SpellData != null && spell.SpellData.cooldown > 0;
    static WandTrait Roll(NetworkPuppetWandProp wand, WandTrait old) => RollEligible(Eligible(wand), old, Random);
    /// <summary>
    /// Sorting by value makes the same set of traits give the same key whatever order the caller
    /// lists them in.
    /// </summary>
    static WandTrait[] DrawPool(IEnumerable<WandTrait> eligible) => [.. eligible.Distinct()
        .Where(t => ValidTrait((int)t) && Balance.D("Traits", t + "Weight") > 0)
        .OrderBy(t => (int)t)];
    /// <summary>
    /// The "R" format with the invariant culture keeps keys identical across locales. For example,
    /// a trait of value 3 with weight 1.5 adds the text "3=1.5".
    /// </summary>
    static string PoolKey(WandTrait[] pool) => string.Join(";", pool.Select(t => (int)t + "=" + Balance.D("Traits", t + "Weight").ToString("R", CultureInfo.InvariantCulture)));
    internal static void ResetDistribution() => DrawCounts.Clear();
    internal static WandTrait RollEligible(IEnumerable<WandTrait> eligible, WandTrait old, System.Random random)
    {
        var pool = DrawPool(eligible);
        // Returns None when the pool is empty or holds only the current trait.
        if (!pool.Any(t => t != old)) return WandTrait.None;
        var key = PoolKey(pool);
        if (!DrawCounts.TryGetValue(key, out var counts)) DrawCounts[key] = counts = new long[15];
        var lowest = double.PositiveInfinity;
        var candidates = new List<WandTrait>();
        foreach (var t in pool)
        {
            if (t == old) continue;
            // The score is (draws + 1) / weight, and the lowest score wins. Example: trait A with
            // weight 2 and 3 draws scores 2, while trait B with weight 1 and 0 draws scores 1, so
            // B is drawn.
            var score = (counts[(int)t] + 1d) / Balance.D("Traits", t + "Weight");
            if (score < lowest)
            {
                lowest = score;
                candidates.Clear();
            }
            // Traits with an exactly equal score are all kept, and one is picked at random below.
            if (score == lowest) candidates.Add(t);
        }
        var result = candidates[random.Next(candidates.Count)];
        counts[(int)result]++;
        return result;
    }
    /// <summary>
    /// This only finds the counter if the eligible list and the weights match those of the original
    /// draw, because they rebuild the same key. None and invalid traits are ignored.
    /// </summary>
    internal static void UndoDraw(IEnumerable<WandTrait> eligible, WandTrait trait)
    {
        if (!ValidTrait((int)trait)) return;
        var pool = DrawPool(eligible);
        if (DrawCounts.TryGetValue(PoolKey(pool), out var counts) && counts[(int)trait] > 0) counts[(int)trait]--;
    }
    /// <summary>
    /// Walks up to the owning NetworkIdentity. Returns null unless the owner is a priced wand with
    /// a record, and callers treat null as no trait.
    /// </summary>
    internal static Record For(Spell spell) => spell?.GetComponentInParent<NetworkIdentity>() is { } id && ShopEconomy.IsPricedWand(id.GetComponent<NetworkPuppetProp>()) && Records.TryGetValue(id.netId, out var record) ? record : null;
    /// <summary>
    /// Example: a Quick reduction of 0.25 gives a cooldown multiplier of 0.75.
    /// </summary>
    internal static float Cooldown(Spell spell) => For(spell)?.Trait switch { WandTrait.Quick => 1f - Balance.F("Traits", "QuickCooldownReduction"), WandTrait.Slow => 1f + Balance.F("Traits", "SlowCooldownIncrease"), _ => 1f };
    /// <summary>
    /// A trait that matches the property gives 1 + bonus. Its paired penalty trait gives 1 −
    /// penalty; for example, Brief with a penalty of 0.3 gives Lasting 0.7. Narrow leaves portal
    /// spells unchanged.
    /// </summary>
    internal static float PropertyMultiplier(WandTrait trait, WandTrait property, bool portal = false)
    {
        if (trait == property) return 1f + Balance.F("Traits", property switch { WandTrait.Lasting => "DurationBonus", WandTrait.LongRange => "RangeBonus", WandTrait.Powerful => "PowerfulDamageBonus", _ => "RadiusBonus" });
        if (PropertyOf(trait) == property && !(portal && trait == WandTrait.Narrow)) return 1f - Balance.F("Traits", trait switch { WandTrait.Brief => "BriefDurationPenalty", WandTrait.ShortRange => "ShortRangePenalty", WandTrait.Weak => "WeakDamagePenalty", _ => "NarrowRadiusPenalty" });
        return 1f;
    }
    internal static float Factor(Spell spell, WandTrait property)
    {
        if (spell == null) return 1f;
        // A missing record casts 0 (None), which matches neither branch and gives 1.
        var result = PropertyMultiplier((WandTrait)(For(spell)?.Trait ?? 0), property, spell.SpellData?.name == "YAPYAPEXP_PORTAL");
        if (property == WandTrait.Powerful) result *= PlayerProgression.MagicDamage(spell.CasterIdentity?.GetComponent<Pawn>());
        // Cast strength scales damage, duration and radius, but never range and never the anchor
        // spell.
        if ((property == WandTrait.Powerful || property == WandTrait.Lasting || property == WandTrait.Wide) && spell.SpellData != null && spell.SpellData.name != "YAPYAPEXP_ANCHOR") result *= CastStrength.For(spell);
        return result;
    }
    /// <summary>
    /// Only wands in the Held state count. Light and Heavy each apply at most once, however many
    /// wands carry them. Example: a bonus of 0.1 and a penalty of 0.15 give 0.95.
    /// </summary>
    internal static float HeldSpeed(Pawn pawn)
    {
        if (pawn == null) return 1f;
        var light = false;
        var heavy = false;
        foreach (var p in CarriedProps.Unique(pawn))
            if (ShopEconomy.IsPricedWand(p) && p.CurrentState.state == PropState.Held && Records.TryGetValue(p.netId, out var r))
            {
                light |= r.Trait == WandTrait.Light;
                heavy |= r.Trait == WandTrait.Heavy;
            }
        return 1f + (light ? Balance.F("Traits", "LightSpeedBonus") : 0f) - (heavy ? Balance.F("Traits", "HeavySpeedPenalty") : 0f);
    }
    static void Save(string __0, NetworkPuppetProp __1)
    {
        // Stored under the prop's own save-key prefix, next to its other custom data.
        if (NetworkServer.active && ShopEconomy.IsPricedWand(__1) && Records.TryGetValue(__1.netId, out var r) && Service.Get<SaveManager>(out var save)) { save.SetInt(__0 + ".YE_TRAIT", (int)r.Trait); save.SetInt(__0 + ".YE_BASE_PRICE", r.BasePrice); }
    }
    static void Restore(string __0, NetworkPuppetProp __1)
    {
        if (!NetworkServer.active || __1 == null || !Service.Get<SaveManager>(out var save)) return;
        // A prop that is no longer a priced wand gets its stored values zeroed and its record
        // removed on every client.
        if (!ShopEconomy.IsPricedWand(__1))
        {
            save.SetInt(__0 + ".YE_TRAIT", 0);
            save.SetInt(__0 + ".YE_BASE_PRICE", 0);
            Remove(__1.netId);
            return;
        }
        // A missing or out-of-range saved trait leaves any existing record untouched.
        if (save.TryGetInt(__0 + ".YE_TRAIT", out var value) && ValidTrait(value))
        {
            save.TryGetInt(__0 + ".YE_BASE_PRICE", out var basePrice);
            Records[__1.netId] = new() { Trait = (WandTrait)value, BasePrice = Math.Max(0, basePrice) };
            Broadcast(__1.netId);
        }
    }
    /// <summary>
    /// Pipe-separated trait and price, read back by RestoreTail. "|0|0" means no record.
    /// </summary>
    internal static string SaveTail(uint id) => Records.TryGetValue(id, out var r) ? $"|{(int)r.Trait}|{r.BasePrice}" : "|0|0";
    internal static void RestoreTail(GameObject obj, int trait, int price)
    {
        if (obj == null || !ShopEconomy.IsPricedWand(obj.GetComponent<NetworkPuppetProp>()) || !ValidTrait(trait)) return;
        var id = obj.GetComponent<NetworkIdentity>();
        if (id == null) return;
        // The price is clamped to the range 0 to 100000.
        Records[id.netId] = new() { Trait = (WandTrait)trait, BasePrice = Math.Max(0, Math.Min(100_000, price)) };
        Broadcast(id.netId);
    }
    internal static void Receive(ReleaseEvent m)
    {
        // A = 0 removes the record, a valid trait sets it, and any other value is ignored.
        if (m.A == 0) Records.Remove(m.Target);
        else if (ValidTrait(m.A)) Records[m.Target] = new() { Trait = (WandTrait)m.A, BasePrice = Math.Max(0, m.B) };
    }
    static void Remove(uint id)
    {
        if (Records.Remove(id) && NetworkServer.active) ReleaseNetwork.Send(new() { Kind = 1, Target = id, A = 0 });
    }
    static void Broadcast(uint id)
    {
        var r = Records[id];
        ReleaseNetwork.Send(new() { Kind = 1, Target = id, A = (int)r.Trait, B = r.BasePrice });
    }
    /// <summary>
    /// Ids of connections that have already received the full table. HashSet.Add returns false for
    /// repeats, so each ready connection gets the snapshot once.
    /// </summary>
    static readonly HashSet<int> Sent = [];
    internal static void Snapshot()
    {
        foreach (var c in NetworkServer.connections.Values)
        {
            if (c is null || !c.isReady || !Sent.Add(c.connectionId)) continue;
            foreach (var r in Records)
                c.Send(new ReleaseEvent { Kind = 1, Target = r.Key, A = (int)r.Value.Trait, B = r.Value.BasePrice });
        }
    }
    void Update()
    {
        // With no session running, all static state is reset, so the next host or client starts
        // empty.
        if (!NetworkClient.active && !NetworkServer.active) { Records.Clear(); Sent.Clear(); ResetDistribution(); return; }
        foreach (var id in Records.Keys.ToArray())
            if ((NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).TryGetValue(id, out var obj))
            { if (!ShopEconomy.IsPricedWand(obj.GetComponent<NetworkPuppetProp>())) Remove(id); }
            else if (NetworkServer.active) Remove(id);
        NativeSpellTuning.Refresh();
        CastStrength.Prune();
    }
    internal static void Reforge(NetworkConnectionToClient c, ReleaseRequest request)
    {
        // Silently ignores requests for a missing, unpriced or shop-stock wand, a wand the
        // requester is not holding, or a wand without a record.
        if (!NetworkServer.spawned.TryGetValue(request.Target, out var id) || id.GetComponent<NetworkPuppetWandProp>() is not { } wand || !ShopEconomy.IsPricedWand(wand) || wand.IsShopItem || wand.CurrentState.interactorNetId != c.identity.netId || !Records.TryGetValue(id.netId, out var record)) return;
        if (!Eligible(wand).Any(t => t != record.Trait && Balance.F("Traits", t + "Weight") > 0)) { ReleaseNetwork.Reply(c, "error.traits"); return; }
        var price = ReleaseRules.Reforge(record.BasePrice);
        if (GameManager.Instance.Gold < price) { ReleaseNetwork.Reply(c, "error.gold"); return; }
        // The client sends the trait it expects, so a request made against an outdated trait is
        // refused rather than charged.
        if (request.Expected != (int)record.Trait) { ReleaseNetwork.Reply(c, "error.stale"); return; }
        // When the purchase goes to a vote, the vote callback re-checks the merchant and calls
        // Reforge again, which repeats every check.
        if (PurchaseVotingSystem.Defer(c, price, "shop.reforge", "reforge:" + id.netId,
            () => { if (CharacterUpgrades.MerchantValid(c.identity.GetComponent<Pawn>(), request.Merchant, out _)) Reforge(c, request); })) return;
        var oldGold = GameManager.Instance.Gold;
        var oldTrait = record.Trait;
        // This list is captured once so UndoDraw can rebuild the same pool key as the roll.
        var eligible = Eligible(wand);
        var rolled = WandTrait.None;
        try
        {
            GameManager.Instance.ModifyGold(-price);
            rolled = RollEligible(eligible, record.Trait, Random);
            record.Trait = rolled;
            GameManager.Instance.SaveGame();
            WandPersistence.RequestSave(true);
            Broadcast(id.netId);
            ReleaseNetwork.Reply(c, "upgrade.success");
        }
        catch (Exception e)
        {
            UndoDraw(eligible, rolled);
            record.Trait = oldTrait;
            // Gold is restored by the difference, whatever ModifyGold had already applied. The
            // saved gold value is then overwritten as well.
            GameManager.Instance.ModifyGold(oldGold - GameManager.Instance.Gold);
            if (Service.Get<SaveManager>(out var save)) save.SetInt("GAME.GOLD", oldGold);
            WandPersistence.RequestSave(true);
            Broadcast(id.netId);
            ReleaseNetwork.Reply(c, "error.purchase");
            Plugin.Log.LogError("Wand reforge rolled back: " + e);
        }
    }
    /// <summary>
    /// A mutable class, so Reforge changes the stored entry in place without reinserting it.
    /// </summary>
    internal sealed class Record
    {
        internal WandTrait Trait;
        internal int BasePrice;
    }
}

/// <summary>
/// Spells with no entry read as strength 1.
/// </summary>
internal static class CastStrength
{
    static readonly System.Random Random = new();
    static readonly Dictionary<Spell, float> Values = [];
    internal static void Begin(Spell spell)
    {
        var value = 1f;
        // With UnstableChance, strength moves up or down by UnstableStrength with equal odds.
        if (WandModifierSystem.For(spell)?.Trait == WandTrait.Unstable && Random.NextDouble() < Balance.F("Traits", "UnstableChance")) value += Random.Next(2) == 0 ? -Balance.F("Traits", "UnstableStrength") : Balance.F("Traits", "UnstableStrength");
        // Scales the strength by a uniform factor in [1 − s, 1 + s), on top of any Unstable
        // change.
        if (NightModifierSystem.Active == 2) value *= 1f + (float)(Random.NextDouble() * 2d - 1d) * Balance.F("NightEvents", "UnstableStrength");
        Values[spell] = value;
    }
    internal static float For(Spell spell) => Values.TryGetValue(spell, out var value) ? value : 1f;
    /// <summary>
    /// Unity's overloaded null check catches destroyed spells, and this removes them.
    /// </summary>
    internal static void Prune() { foreach (var spell in Values.Keys.ToArray()) if (spell == null) Values.Remove(spell); }
}

/*
 * Scales the numeric tuning fields of native spells and of the hitboxes, projectiles and hammers
 * they spawn by the caster's wand trait factors, and adds a class score bonus on prop destruction.
 * Install registers Harmony patches that route spell activation through Cast/AfterCast, payload
 * initialisation through Payload, and prop destruction plus round scoring through
 * BeginScore/EndScore/Score. Original field values are cached per spell or component on first
 * sight, so each later scaling starts again from those values and never compounds. The scorer
 * field is shared state that is only meaningful while a prop destruction is in progress.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using Mirror; using UnityEngine; using YAPYAP;
namespace YAPYAPExpanded
{
    internal static class NativeSpellTuning
    {
        /// <summary>
        /// Per spell instance, the first-seen value of every field that Tune scales.
        /// </summary>
        private static readonly Dictionary<Spell, Dictionary<FieldInfo, object>> Bases = new Dictionary<Spell, Dictionary<FieldInfo, object>>();
        /// <summary>
        /// Per payload component, the first-seen value of every field that Payload scales.
        /// </summary>
        private static readonly Dictionary<Component, Dictionary<FieldInfo, object>> PayloadBases = new Dictionary<Component, Dictionary<FieldInfo, object>>();
        /// <summary>
        /// Nesting depth of the activation patch per spell, so only the outermost activation begins
        /// the cast and tunes.
        /// </summary>
        private static readonly Dictionary<Spell, int> CastDepths = new Dictionary<Spell, int>();
        private static Pawn scorer;

        /// <summary>
        /// Accepts only writable instance float/int fields whose lowercased name fits the trait and
        /// holds none of the excluded words, which keeps state like cooldowns and timers out of
        /// scaling.
        /// </summary>
        internal static bool Matches(FieldInfo field, WandTrait trait)
        {
            if (field.IsStatic || field.IsInitOnly || field.FieldType != typeof(float) && field.FieldType != typeof(int)) return false;
            string n = field.Name.ToLowerInvariant();
            if (n.StartsWith("self", StringComparison.Ordinal) || n.Contains("cooldown") || n.Contains("interval") || n.Contains("last") || n.Contains("current") || n.Contains("timer") || n.Contains("threshold")) return false;
            switch (trait)
            {
                case WandTrait.Wide: return n.EndsWith("radius");
                case WandTrait.Lasting: return n.EndsWith("duration");
                case WandTrait.LongRange: return n.Contains("maxdistance") || n == "range" || n == "castdistance" || n == "castRange".ToLowerInvariant();
                case WandTrait.Powerful: return n.Contains("damage");
            }
            return false;
        }

        internal static void Install(Harmony h)
        {
            // Cast runs as a prefix and AfterCast as a finalizer, so the depth count is restored
            // even when the activation throws.
            foreach (MethodInfo m in ActivationTargets()) h.Patch(m, new HarmonyMethod(typeof(NativeSpellTuning), "Cast"), null, null, new HarmonyMethod(typeof(NativeSpellTuning), "AfterCast"));
            h.Patch(AccessTools.Method(typeof(NetworkPhysicsPropDestroy), "SvDoDestroy"), new HarmonyMethod(typeof(NativeSpellTuning), "BeginScore"), null, null, new HarmonyMethod(typeof(NativeSpellTuning), "EndScore"));
            h.Patch(AccessTools.Method(typeof(GameManager), "ModifyRoundScore"), new HarmonyMethod(typeof(NativeSpellTuning), "Score"));
            h.Patch(AccessTools.Method(typeof(FireSelfSpell), "StartSpell"), new HarmonyMethod(typeof(NativeSpellTuning), "Cast"), null, null, new HarmonyMethod(typeof(NativeSpellTuning), "AfterCast"));
            h.Patch(AccessTools.Method(typeof(HitboxBase), "Initialize"), null, new HarmonyMethod(typeof(NativeSpellTuning), "Payload"));
            h.Patch(AccessTools.Method(typeof(BaseProjectile), "Initialize"), null, new HarmonyMethod(typeof(NativeSpellTuning), "Payload"));
            h.Patch(AccessTools.Method(typeof(SpawnableHammer), "Initialize"), null, new HarmonyMethod(typeof(NativeSpellTuning), "Payload"));
        }
        internal static IEnumerable<MethodInfo> ActivationTargets() { return CustomSpellPatcher.GetPatchCandidates(typeof(Spell).Assembly.GetTypes()).Where(m => m.Name == "OnSpellActivate"); }

        /// <summary>
        /// A state of -1 tells AfterCast that nothing was counted for this call.
        /// </summary>
        private static void Cast(Spell __instance, out int __state)
        {
            __state = -1;
            if (!NetworkServer.active || CustomSpellSystem.IsManagedChild(__instance) || TransformationSystem.IsHelper(__instance) || __instance.CasterIdentity == null) return;
            int depth; CastDepths.TryGetValue(__instance, out depth); __state = depth; CastDepths[__instance] = depth + 1;
            // Re-entrant activations of the same spell raise the depth without beginning or tuning
            // again.
            if (depth == 0) { CastStrength.Begin(__instance); Tune(__instance); }
        }
        private static Exception AfterCast(Spell __instance, int __state, Exception __exception)
        {
            // Returning to depth 0 removes the entry; otherwise the outer call's depth is put
            // back.
            if (__state >= 0) { if (__state == 0) CastDepths.Remove(__instance); else CastDepths[__instance] = __state; }
            return __exception;
        }

        /// <summary>
        /// Multiplies each cached base value by the trait factor and writes it back, so repeated
        /// calls yield the same result for the same factor.
        /// </summary>
        internal static void Tune(Spell spell)
        {
            if (spell == null || spell is VoiceSpell || spell is ExtraSpell || CustomSpellSystem.IsManagedChild(spell) || TransformationSystem.IsHelper(spell)) return;
            Dictionary<FieldInfo, object> bases;
            if (!Bases.TryGetValue(spell, out bases))
            {
                bases = new Dictionary<FieldInfo, object>();
                // The trait order Powerful, LongRange, Lasting, Wide decides a field that fits
                // several: a field named damageradius is cached and scaled as Powerful, not Wide.
                foreach (FieldInfo f in spell.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    foreach (WandTrait t in new[] { WandTrait.Powerful, WandTrait.LongRange, WandTrait.Lasting, WandTrait.Wide })
                        if (Matches(f, t)) { bases[f] = f.GetValue(spell); break; }
                Bases[spell] = bases;
            }
            foreach (KeyValuePair<FieldInfo, object> e in bases)
            {
                float factor = 1f;
                foreach (WandTrait t in new[] { WandTrait.Powerful, WandTrait.LongRange, WandTrait.Lasting, WandTrait.Wide })
                    if (Matches(e.Key, t)) { if (t == WandTrait.Powerful && !(Convert.ToDouble(e.Value) > 0d)) break; factor = WandModifierSystem.Factor(spell, t); break; }
                double value = Convert.ToDouble(e.Value) * factor;
                // Int fields are rounded with Math.Round's to-even rule and capped at
                // int.MaxValue: base 10 with factor 1.25 gives 12.5, stored as 12.
                e.Key.SetValue(spell, e.Key.FieldType == typeof(int) ? (object)(int)Math.Min(int.MaxValue, Math.Round(value)) : (object)(float)value);
            }
        }
        /// <summary>
        /// True when the spell has its own positive field for the trait, meaning Tune already
        /// scales that trait and the payload must not scale it again.
        /// </summary>
        private static bool Direct(Spell spell, WandTrait trait)
        {
            return spell.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Any(f => Matches(f, trait) && Convert.ToDouble(f.GetValue(spell)) > 0d);
        }
        internal static bool SupportsPayload(Spell spell, WandTrait trait)
        {
            // Checks the spawned prefab, including inactive children, for any positive field the
            // trait would scale; a LongRange projectile with a positive travel distance also
            // counts.
            GameObject root = spell?.SpellData?.objectToSpawnPrefab;
            if (root == null) return false;
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (trait == WandTrait.LongRange && c is BaseProjectile p && p.ProjectileData != null && p.ProjectileData.maxTravelDistance > 0f) return true;
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (PayloadField(f, trait) && Convert.ToDouble(f.GetValue(c)) > 0d) return true;
            }
            return false;
        }
        internal static bool PayloadField(FieldInfo field, WandTrait trait)
        {
            // Payloads also treat a writable float field named ttl as a Lasting field.
            return Matches(field, trait) || trait == WandTrait.Lasting && !field.IsStatic && !field.IsInitOnly && field.FieldType == typeof(float) && field.Name == "ttl";
        }
        /// <summary>
        /// The spell arrives as the second argument of the patched Initialize.
        /// </summary>
        private static void Payload(Component __instance, Spell __1)
        {
            Spell spell = __1;
            if (!NetworkServer.active || spell == null || spell.CasterIdentity == null || spell is ExtraSpell || CustomSpellSystem.IsManagedChild(spell) || TransformationSystem.IsHelper(spell)) return;
            Dictionary<FieldInfo, object> bases;
            if (!PayloadBases.TryGetValue(__instance, out bases))
            {
                bases = new Dictionary<FieldInfo, object>();
                foreach (FieldInfo f in __instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    foreach (WandTrait t in new[] { WandTrait.Powerful, WandTrait.LongRange, WandTrait.Lasting, WandTrait.Wide })
                        if (PayloadField(f, t)) { bases[f] = f.GetValue(__instance); break; }
                PayloadBases[__instance] = bases;
            }
            foreach (KeyValuePair<FieldInfo, object> e in bases)
            {
                double value = Convert.ToDouble(e.Value);
                float factor = 1f;
                foreach (WandTrait t in new[] { WandTrait.Powerful, WandTrait.LongRange, WandTrait.Lasting, WandTrait.Wide })
                    if (PayloadField(e.Key, t)) { if (!(value > 0d) || Direct(spell, t)) break; factor = WandModifierSystem.Factor(spell, t); break; }
                value *= factor;
                // Hitbox damage is written through the Networkdamage property instead of by
                // reflection.
                if (__instance is HitboxBase h && e.Key.Name == "damage") h.Networkdamage = (int)Math.Min(int.MaxValue, Math.Round(value));
                else e.Key.SetValue(__instance, e.Key.FieldType == typeof(int) ? (object)(int)Math.Min(int.MaxValue, Math.Round(value)) : (object)(float)value);
            }
            BaseProjectile bp = __instance as BaseProjectile;
            if (bp != null && bp.ProjectileData != null)
            {
                // The projectile data is shared, so scaling goes into a per-projectile clone that
                // this component owns and destroys.
                NativePayloadResources r = bp.GetComponent<NativePayloadResources>() ?? bp.gameObject.AddComponent<NativePayloadResources>();
                if (r.Original == null) r.Original = bp.ProjectileData;
                float range = Direct(spell, WandTrait.LongRange) ? 1f : WandModifierSystem.Factor(spell, WandTrait.LongRange);
                // Once a copy exists it is always refreshed from the original, so a factor falling
                // back to 1 resets the distance rather than leaving an old scaled value.
                if (range != 1f || r.Copy != null)
                {
                    if (r.Copy == null) r.Copy = UnityEngine.Object.Instantiate(r.Original);
                    // The distance is computed from the original each time: 30 with a range factor
                    // of 1.5 gives 45.
                    r.Copy.maxTravelDistance = r.Original.maxTravelDistance * range;
                    typeof(BaseProjectile).GetField("projectileData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(bp, r.Copy);
                }
            }
        }
        /// <summary>
        /// Drops cache entries whose Unity objects have been destroyed; such keys compare equal to
        /// null.
        /// </summary>
        internal static void Refresh()
        {
            foreach (Spell key in new List<Spell>(Bases.Keys)) if (key == null) Bases.Remove(key);
            foreach (Component key in new List<Component>(PayloadBases.Keys)) if (key == null) PayloadBases.Remove(key);
        }
        private static void BeginScore(NetworkPhysicsPropDestroy __instance, NetworkIdentity __2, out Pawn __state)
        {
            // The previous scorer is saved so EndScore can restore it after a nested destruction.
            __state = scorer;
            scorer = __2?.GetComponent<Pawn>();
            if (scorer == null)
            {
                ValuableObject v = __instance.GetComponent<ValuableObject>();
                NetworkIdentity id;
                if (v != null && NetworkServer.spawned.TryGetValue(v.RecentInteractorNetId, out id)) scorer = id.GetComponent<Pawn>();
            }
        }
        private static Exception EndScore(Exception __exception, Pawn __state) { scorer = __state; return __exception; }
        private static void Score(ref int addScore)
        {
            // Applies only to positive gains outside quest rewards when the current scorer is a
            // Scavenger: 100 with a bonus of 0.25 becomes 125.
            if (NetworkServer.active && addScore > 0 && !QuestRewardScope.Active && PlayerProgression.Class(scorer) == PlayerClass.Scavenger)
                addScore = (int)Math.Min(int.MaxValue, Math.Round(addScore * (1.0 + Balance.F("Classes", "ScavengerScoreBonus"))));
        }
    }
    /// <summary>Destroys the projectile's scaled copy of its projectile data together with the projectile.</summary>
    internal sealed class NativePayloadResources : MonoBehaviour
    {
        /// <summary>
        /// Original is the shared data first assigned to the projectile; Copy is the scaled clone
        /// owned here.
        /// </summary>
        internal ProjectileData Original, Copy;
        private void OnDestroy() { if (Copy != null) UnityEngine.Object.Destroy(Copy); }
    }
}

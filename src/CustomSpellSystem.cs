/*
 * Turns a wand whose puppet prop carries a VoiceSpell into a managed staff. It strips the other
 * spells, adds one ExpandedStaffSpell child per staff definition, gives the voice spell its own
 * controller data and reindexes Mirror behaviours. It also resolves a spell's staff kind from its
 * network asset id and its catalog definition, and checks whether the caster holds the active
 * wand. Activate runs a cast through SpellRuntime before entering the vanilla post-cast state.
 * Construction works only after CustomSpellPatcher has set Ready, and the data assets it creates
 * are registered on ManagedWandState so they are destroyed with the wand.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class CustomSpellSystem
{
    private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly FieldInfo SpellDataField = typeof(Spell).GetField("spellData", Fields);
    private static readonly FieldInfo VoiceSpellsField = typeof(VoiceSpell).GetField("spells", Fields);
    /// <summary>
    /// Set by CustomSpellPatcher.Install only when its patches succeed, and ConfigureWand refuses
    /// to run while it is false.
    /// </summary>
    internal static bool Ready;

    internal static bool CanConfigure(GameObject root) =>
        root != null && root.GetComponentInChildren<NetworkPuppetWandProp>(true)?.Spell is VoiceSpell;

    internal static bool ConfigureWand(GameObject root, WandKind kind)
    {
        if (!Ready || SpellDataField == null || VoiceSpellsField == null || root == null)
        {
            return false;
        }
        NetworkPuppetWandProp prop = root.GetComponentInChildren<NetworkPuppetWandProp>(true);
        if (prop?.Spell is not VoiceSpell voice)
        {
            return false;
        }
        // A ManagedWandState marks a root that has already been configured. It is added before
        // construction starts, so a second call returns false even if the first attempt threw.
        if (root.GetComponent<ManagedWandState>() != null)
        {
            return false;
        }
        ManagedWandState state = root.AddComponent<ManagedWandState>();
        StaffDefinition definition = StaffDefinition.For(kind);
        try
        {
            // Retire every spell child other than the wand's voice spell.
            foreach (Spell donor in root.GetComponentsInChildren<Spell>(true))
            {
                if (donor == voice)
                {
                    continue;
                }
                // The donor's data reference is nulled and the component is destroyed immediately,
                // so it is gone within this call rather than at the end of the frame.
                SpellDataField.SetValue(donor, null);
                UnityEngine.Object.DestroyImmediate(donor);
            }
            System.Collections.Generic.List<Spell> spells = new System.Collections.Generic.List<Spell>();
            foreach (SpellDefinition spell in definition.Spells)
            {
                GameObject child = new GameObject(spell.Key);
                // The child stays inactive until Configure has filled its data, because
                // ExpandedStaffSpell.Awake skips base setup when the data is missing; activating
                // the child afterwards runs the full Awake.
                child.SetActive(false);
                child.transform.SetParent(root.transform, false);
                ExpandedStaffSpell component = definition.AddSpell(child);
                component.Configure(spell);
                // Each created data asset is recorded on the wand state, so it is destroyed
                // together with the wand.
                state.Data.Add(component.SpellData);
                spells.Add(component);
                child.SetActive(true);
            }
            // The voice spell's private spells array is replaced by the new children, in the order
            // of the staff definition.
            VoiceSpellsField.SetValue(voice, spells.ToArray());
            if (prop.triggerableComponents != null)
            {
                // Entries that compare as null, such as the donors destroyed above, are dropped
                // from the prop's triggerable list.
                prop.triggerableComponents = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(prop.triggerableComponents, c => c != null));
            }

            // The controller data gives the voice spell one charge that costs nothing to cast and
            // regenerates each second. Its name prefix is what the cooldown override in
            // CustomSpellPatcher recognises.
            SpellData controller = ScriptableObject.CreateInstance<SpellData>();
            controller.name = "YAPYAPEXP_CONTROLLER_" + kind;
            controller.spellName = Loc.Text(definition.NameKey);
            controller.charges = 1;
            controller.chargePerCast = 0;
            controller.chargeRegenInterval = 1f;
            controller.chargesRegenPerInterval = 1;
            // A staff definition with no spells makes this index throw, and the catch below turns
            // that into a false return.
            controller.chargeColor = spells[0].SpellData.chargeColor;
            controller.idleColor = Color.white;
            controller.cooldownColor = new Color(0.35f, 0.35f, 0.35f, 1f);
            controller.remainingCooldownAlpha = 0.4f;
            SpellDataField.SetValue(voice, controller);
            state.Data.Add(controller);
            // An existing identity component is reused rather than duplicated.
            CustomWandIdentity identity = root.GetComponent<CustomWandIdentity>() ??
                root.AddComponent<CustomWandIdentity>();
            identity.Initialize(kind);

            // Re-index the native sync layout within Mirror's 64-behaviour limit.
            NetworkIdentity networkIdentity = root.GetComponent<NetworkIdentity>();
            // More than 64 network behaviours in the hierarchy aborts through the catch below, and
            // the spells already added stay in place.
            if (root.GetComponentsInChildren<NetworkBehaviour>(true).Length > 64)
            {
                throw new InvalidOperationException("Staff exceeds native Mirror component limit.");
            }
            // Mirror's non-public behaviour setup is invoked by reflection, so the identity
            // collects its network behaviours again, now including the new staff spell children.
            AccessTools.Method(typeof(NetworkIdentity), "InitializeNetworkBehaviours")
                .Invoke(networkIdentity, null);
            Plugin.Log.LogInfo(kind + ": independent item data and " + spells.Count +
                " standalone spells; native layout indexed after construction.");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Standalone staff construction rejected: " + kind + "\n" + ex);
            return false;
        }
    }

    internal static bool TryGetKind(Spell spell, out WandKind kind)
    {
        // Chaos is only the default out value, and the return flag says whether the asset id
        // matched one of the three registered staffs.
        kind = WandKind.Chaos;
        if (spell == null)
        {
            return false;
        }
        NetworkIdentity identity = spell.GetComponentInParent<NetworkIdentity>();
        if (identity == null)
        {
            return false;
        }
        if (identity.assetId == NetworkWandRegistry.FrostAssetId)
        {
            kind = WandKind.Frost;
            return true;
        }
        if (identity.assetId == NetworkWandRegistry.RealityAssetId)
        {
            kind = WandKind.Reality;
            return true;
        }
        if (identity.assetId == NetworkWandRegistry.ChaosAssetId)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A spell counts as managed only if its class's kind matches the kind given by its network
    /// asset id and its data name has the mod prefix, so a staff spell on a mismatched prefab is
    /// rejected.
    /// </summary>
    internal static bool IsManagedChild(Spell spell) => spell is ExpandedStaffSpell expanded &&
        TryGetKind(spell, out WandKind kind) && expanded.StaffKind == kind && spell.SpellData != null &&
        spell.SpellData.name.StartsWith("YAPYAPEXP_", System.StringComparison.Ordinal);

    internal static SpellDefinition Definition(Spell spell)
    {
        if (!IsManagedChild(spell))
        {
            return null;
        }
        SpellDefinition entry = SpellCatalog.Find(spell.VoiceCommandKey);
        // The catalog entry for the voice key must belong to the same kind as the staff, and the
        // result comes from that entry's ForOwner call for this spell.
        return TryGetKind(spell, out WandKind kind) && entry != null && kind == entry.Kind ?
            entry.ForOwner(spell) : null;
    }

    // The active wand owns its casting state independently of donor hand-slot style flags.
    internal static bool IsHeld(Spell spell)
    {
        // Nothing counts as held before BalanceSync reports gameplay ready, or when there is no
        // caster. On the server, the caster's connection must also be reported ready.
        if (!BalanceSync.GameplayReady || spell == null || spell.CasterIdentity == null ||
            NetworkServer.active && !BalanceSync.ClientReady(spell.CasterIdentity.connectionToClient))
        {
            return false;
        }
        NetworkIdentity identity = spell.GetComponentInParent<NetworkIdentity>();
        NetworkPuppetWandProp prop = identity != null ? identity.GetComponentInChildren<NetworkPuppetWandProp>(true) : null;
        // Held means the staff's own voice spell is the active wand and has the same caster as
        // this child spell.
        return prop != null && prop.Spell != null && prop.Spell.NetworkisWandActive &&
            prop.Spell.CasterIdentity == spell.CasterIdentity;
    }

    internal static void Activate(Spell spell)
    {
        SpellDefinition definition = Definition(spell);
        // Reality staffs skip the server, hold and can-cast checks here and hand the whole
        // activation to RealityWandSystem.
        if (definition != null && definition.Kind == WandKind.Reality)
        {
            RealityWandSystem.Activate(spell, definition);
            return;
        }
        // Other staffs cast only on the server, and only for a held spell that the vanilla cast
        // checks allow.
        if (!NetworkServer.active || definition == null || !IsHeld(spell) || !SpellVanilla.CanCast(spell))
        {
            return;
        }
        try
        {
            // Cast strength starts before the runtime cast. A false result from Cast ends
            // activation with no log and no post-cast state.
            CastStrength.Begin(spell);
            if (!SpellRuntime.Cast(spell, definition))
            {
                return;
            }
            Plugin.Log.LogInfo("[CustomCast] " + definition.Key + " applied by caster=" +
                spell.CasterIdentity.netId);
            // Enter only the vanilla post-cast state.
            SpellVanilla.Activate(spell);
            // If the vanilla activation left the spell casting, it is deactivated at once so that
            // it does not stay in the casting state.
            if (spell.IsCasting)
            {
                SpellVanilla.Deactivate(spell);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Spell activation failed: " + definition.Key + "\n" + ex);
        }
    }
}

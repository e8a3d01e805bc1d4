/*
 * Base for the staff spells that ConfigureWand adds as children of a managed staff, with one
 * sealed subclass per staff kind supplying that kind. Configure builds the spell's own data asset
 * from a catalog definition. The overrides then defer to CustomSpellSystem for hold checks,
 * activation and definition lookup, aim spawns through SpellTargets, and play extra visuals before
 * the base effect RPC body.
 */
using System;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Standalone Spell owned by a managed staff prop. Hand voice dispatch
// selects the child named by VoiceCommandKey.
public abstract class ExpandedStaffSpell : Spell
{
    internal abstract WandKind StaffKind { get; }

    internal void Configure(SpellDefinition definition)
    {
        // A definition for another kind throws before any data is created, so a Frost child never
        // receives Chaos data.
        if (definition.Kind != StaffKind)
        {
            throw new InvalidOperationException("Staff spell kind mismatch.");
        }
        // The key names the data asset and also becomes the voice command used for catalog lookup.
        // Keys therefore need the prefix that IsManagedChild checks for the spell to count as
        // managed.
        spellData = ScriptableObject.CreateInstance<SpellData>();
        spellData.name = definition.Key;
        spellData.voiceCommandKey = definition.Key;
        spellData.spellName = definition.LocalName;
        spellData.charges = definition.Charges;
        spellData.cooldown = definition.Cooldown;
        // Each cast costs one charge, and one charge returns per regen interval with no initial
        // delay.
        spellData.chargePerCast = 1;
        spellData.chargeCostPerSecondCast = 0;
        spellData.chargesRegenPerInterval = 1;
        spellData.chargeRegenInterval = definition.Regen;
        spellData.chargeRegenDelay = 0f;
        spellData.applyLookTransform = true;
        spellData.idleColor = Color.white;
        spellData.cooldownColor = new Color(0.35f, 0.35f, 0.35f, 1f);
        spellData.remainingCooldownAlpha = 0.4f;
        // The charge colour is chosen by kind: Frost and Chaos each have their own, and Reality
        // takes the last branch.
        spellData.chargeColor = StaffKind == WandKind.Frost ? new Color(0.35f, 0.85f, 1f) :
            StaffKind == WandKind.Chaos ? new Color(1f, 0.7f, 0.2f) : new Color(0.8f, 0.35f, 1f);
    }

    protected override void Awake()
    {
        // Skip base initialisation until spell data has been configured.
        if (spellData != null)
        {
            // On a child created inactive, this runs only after Configure has set the data and the
            // child is activated.
            base.Awake();
        }
    }

    // Own state rather than donor IsActive/wand-slot flags; Reality recall is
    // handled before the ordinary cast lifecycle.
    public override bool CanCast() =>
        CustomSpellSystem.IsHeld(this) && CustomSpellSystem.Definition(this) != null &&
        (RealityWandSystem.CanRecall(this) || base.CanCast());

    /// <summary>
    /// Activation is handed to CustomSpellSystem, which routes Reality staffs to RealityWandSystem
    /// and casts the other kinds.
    /// </summary>
    public override void OnSpellActivate() => CustomSpellSystem.Activate(this);

    public override void OnSpellDeactivate()
    {
        // The base deactivation runs only on the server while the spell is still casting, so calls
        // made on clients or after casting has ended do nothing.
        if (NetworkServer.active && NetworkisCasting)
        {
            base.OnSpellDeactivate();
        }
    }

    protected override void GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation)
    {
        // Position and direction come from SpellTargets rather than the base look transform, and
        // the rotation faces that direction.
        SpellTargets.Aim(this, out position, out Vector3 direction);
        rotation = Quaternion.LookRotation(direction);
    }

    protected override void UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion(
        SpellEffectType effect, Vector3 point, Quaternion rotation)
    {
        // Without a resolved definition the whole effect RPC body is skipped, including the base
        // effect.
        SpellDefinition definition = CustomSpellSystem.Definition(this);
        if (definition == null)
        {
            return;
        }
        SpellVisuals.Play(this, definition, effect, point);
        base.UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion(effect, point, rotation);
    }
}

/// <summary>
/// Each subclass only fixes StaffKind, which Configure and IsManagedChild compare against.
/// </summary>
public sealed class FrostStaffSpell : ExpandedStaffSpell
{
    internal override WandKind StaffKind => WandKind.Frost;
}

public sealed class ChaosStaffSpell : ExpandedStaffSpell
{
    internal override WandKind StaffKind => WandKind.Chaos;
}

public sealed class RealityStaffSpell : ExpandedStaffSpell
{
    internal override WandKind StaffKind => WandKind.Reality;
}

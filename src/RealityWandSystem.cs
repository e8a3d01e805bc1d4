/*
 * On the server, routes a held custom spell's activation to the anchor, gravity, portal or
 * transformation system. The vanilla cast is completed only when that system accepts it.
 */
using Mirror;
using UnityEngine;
using YAPYAP;
namespace YAPYAPExpanded
{
    // Server-owned activation dispatcher.
    internal static class RealityWandSystem
    {
        internal static bool CanRecall(Spell spell) => spell?.SpellData?.name == "YAPYAPEXP_ANCHOR" && spell.CasterIdentity != null && AnchorSystem.Active(spell.CasterIdentity.netId);
        internal static void Activate(Spell spell, SpellDefinition definition)
        {
            if (!NetworkServer.active || !CustomSpellSystem.IsHeld(spell)) return;
            var caster = spell.CasterIdentity.GetComponent<Pawn>();
            if (caster == null || caster.IsDead || caster.IsExtracted) return;
            // An active anchor is recalled before the cast checks, so a recall needs no new cast.
            if (definition.Id == SpellId.Anchor && AnchorSystem.Active(caster.netId)) { AnchorSystem.Recall(caster, false); return; }
            if (!SpellVanilla.CanCast(spell)) return;
            CastStrength.Begin(spell);
            bool accepted = false;
            if (definition.Id == SpellId.Anchor) accepted = AnchorSystem.Create(caster, definition.Duration);
            if (definition.Id == SpellId.ReverseGravity) accepted = LocalGravitySystem.Create(caster, definition.Radius, definition.Duration);
            if (definition.Id == SpellId.Portal) accepted = PortalSystem.Place(spell, definition);
            if (definition.Id == SpellId.Randomize) accepted = TransformationSystem.Cast(spell, definition);
            // A rejected placement leaves the spell unactivated. A spell still casting after
            // activation is deactivated at once.
            if (!accepted) return;
            SpellVanilla.Activate(spell);
            if (spell.NetworkisCasting) SpellVanilla.Deactivate(spell);
        }
    }
}

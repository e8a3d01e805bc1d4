/*
 * Logs each chosen cast of a mod spell on the server through a Harmony prefix on the voice spell's
 * chosen-spell method; the prefix returns nothing, so the original always runs.
 */
using System.Reflection;
using HarmonyLib;
using Mirror;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class CustomCastDiagnostics
{
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(VoiceSpell), "CastChosenSpell", new[] { typeof(int), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(CustomCastDiagnostics), nameof(Chosen)));
    }

    private static void Chosen(VoiceSpell __instance, int __0, bool __1)
    {
        if (!NetworkServer.active)
        {
            return;
        }
        FieldInfo field = AccessTools.Field(typeof(VoiceSpell), "allSpells");
        // The private spell list is read by reflection on each call, and a missing list or an
        // index outside it logs nothing.
        if (field.GetValue(__instance) is not System.Collections.Generic.List<Spell> spells
            || __0 < 0 || __0 >= spells.Count)
        {
            return;
        }
        Spell spell = spells[__0];
        // Only ExpandedStaffSpell and ExtraSpell entries are logged, and vanilla spells pass
        // silently.
        if (spell is not (ExpandedStaffSpell or ExtraSpell))
        {
            return;
        }
        Plugin.Log.LogInfo("[CustomCast] selected=" + spell.VoiceCommandKey +
            " voice=" + __1 + " canCast=" + spell.CanCast() +
            " charges=" + spell.NetworkcurrentCharges + " caster=" +
            (spell.CasterIdentity?.netId ?? 0));
    }
}

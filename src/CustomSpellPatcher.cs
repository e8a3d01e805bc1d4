/*
 * Installs the vanilla spell lifecycle patches and a cooldown-progress override, and sets the
 * Ready flag that CustomSpellSystem checks before building staffs. It also lists each
 * non-abstract, non-generic instance method declared along the Spell inheritance chain of the
 * given types, visiting each class once, as candidates for patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class CustomSpellPatcher
{
    internal static void Install(Harmony harmony)
    {
        // Ready is cleared first, so an exception in either patch step leaves staff construction
        // disabled; it is set only after both steps succeed.
        CustomSpellSystem.Ready = false;
        try
        {
            SpellVanilla.Install(harmony);
            harmony.Patch(AccessTools.PropertyGetter(typeof(Spell), nameof(Spell.CooldownProgress)),
                prefix: new HarmonyMethod(typeof(CustomSpellPatcher), nameof(Cooldown)));
            CustomSpellSystem.Ready = true;
            Plugin.Log.LogInfo("Standalone staff base lifecycle ready; no donor spell interception.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Staff base lifecycle unavailable: " + ex);
        }
    }

    internal static IEnumerable<MethodInfo> GetPatchCandidates(IEnumerable<Type> types)
    {
        HashSet<Type> visited = new HashSet<Type>();
        foreach (Type start in types)
        {
            if (start == null || start.ContainsGenericParameters || !typeof(Spell).IsAssignableFrom(start))
            {
                continue;
            }
            // Walks up the base types while they still derive from Spell, so Spell's own methods
            // are included; the visited set stops a shared base class from yielding its methods
            // twice.
            for (Type type = start; type != null && typeof(Spell).IsAssignableFrom(type); type = type.BaseType)
            {
                if (type.ContainsGenericParameters || !visited.Add(type))
                {
                    continue;
                }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!method.IsAbstract && !method.ContainsGenericParameters)
                    {
                        yield return method;
                    }
                }
            }
        }
    }

    private static bool Cooldown(Spell __instance, ref float __result)
    {
        // The real getter runs unless the spell is a staff spell, or a voice spell whose data name
        // has the controller prefix, and its data is present with a cooldown of zero or less.
        // Those spells report full progress of 1 instead.
        if (__instance is not ExpandedStaffSpell &&
            (__instance is not VoiceSpell || __instance.SpellData == null ||
             !__instance.SpellData.name.StartsWith("YAPYAPEXP_CONTROLLER_", System.StringComparison.Ordinal)) ||
            __instance.SpellData == null || __instance.SpellData.cooldown > 0f)
        {
            return true;
        }
        __result = 1f;
        return false;
    }
}

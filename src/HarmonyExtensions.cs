using HarmonyLib;

namespace YAPYAPExpanded;

// Harmony.UnpatchSelf as BepInEx's HarmonyX has it, for Lib.Harmony, which lacks it: removes only
// the patches applied under this instance's id.
internal static class HarmonyExtensions
{
    internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

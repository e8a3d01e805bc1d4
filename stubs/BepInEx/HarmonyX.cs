// Replacement for BepInEx: BepInEx ships its own Harmony build, which has this member that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

// Stand-in for the HarmonyX addition that BepInEx ships beside HarmonyLib (not the real one): Harmony.UnpatchSelf, on the served Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch this instance's id applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

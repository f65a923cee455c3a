// Stand-in for the one member of HarmonyX, the Harmony that BepInEx ships, that the plugin uses and
// Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes every patch made through this Harmony instance.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

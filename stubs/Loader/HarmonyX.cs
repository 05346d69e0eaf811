// Stand-in for the part of HarmonyX, the Harmony build that the BepInEx loader ships, that the
// plug-in calls beyond Lib.Harmony: UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance made, and only those.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

// HarmonyX, the Harmony that BepInEx ships, lets an instance remove its own patches; with the
// real Lib.Harmony package this is that call.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

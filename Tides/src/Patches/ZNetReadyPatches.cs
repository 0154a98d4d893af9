using HarmonyLib;
using Tides.Core;

namespace Tides.Patches;

internal class ZNetReadyPatches
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
    internal static class ZNet_Update_Patch
    {
        /// <summary>
        /// Runs on every ZNet frame: once the world is ready, TidesManager moves the water and the plants.
        /// </summary>
        private static void Postfix()
        {
            TidesManager.Update();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
    internal static class ZNet_Start_Patch
    {
        private static void Postfix()
        {
            TidesManager.SetWorldReady();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    internal static class ZNet_Destroy_Patch
    {
        /// <summary>
        /// A prefix, so the ready flag is cleared before ZNet tears down.
        /// </summary>
        private static void Prefix()
        {
            TidesManager.SetWorldReady(false);
        }
    }
}

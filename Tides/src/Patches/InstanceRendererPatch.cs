/*
 * Harmony postfix on InstanceRenderer.OnEnable that passes each enabled renderer to
 * VegetationSystem.TryRegister, which keeps only lily and "vass" batches.
 */
using HarmonyLib;
using Tides.Systems;

namespace Tides.Patches;

internal class InstanceRendererPatches
{
    [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
    internal static class InstanceRendererPatch
    {
        private static void Postfix(InstanceRenderer __instance)
        {
            VegetationSystem.TryRegister(__instance);
        }
    }
}

/*
 * Lets the swamp rule only ever slow characters further. The prefix saves the incoming speed, and
 * the postfix keeps the lower of the vanilla result and SwampMovementSystem's variant, which is
 * computed from that saved speed.
 */
using HarmonyLib;
using Tides.Core;
using Tides.Systems;
using UnityEngine;

namespace Tides.Patches;

internal class SwampMovementPatches
{
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyLiquidResistance))]
    public static class ApplyLiquidResistance_Patch
    {
        private static void Prefix(ref float speed, ref float __state)
        {
            __state = speed; // Store original speed
        }

        private static void Postfix(Character __instance, ref float speed, float __state)
        {
            float originalSpeed = speed;
            float variantSpeed = SwampMovementSystem.ComputeSwampVariant(__instance, __state);

            // Example: an input of 4 in full-depth swamp water gives a variant of 4 − 0.05·4·4 =
            // 3.2. If vanilla returned 3.5, the final speed is 3.2.
            speed = Mathf.Min(originalSpeed, variantSpeed);
            
            if (Diagnostics.DebugSwampMovementEnabled)
            {
                Jotunn.Logger.LogInfo($"SWAMP RUN: Original={__state}, Vanilla={originalSpeed}, SwampPeat={variantSpeed}, Final={speed}");
            }
        }
    }
}

using Tides.Core;
using Tides.Systems;
using UnityEngine;

namespace Tides.Systems;

internal class SwampMovementSystem
{
    /// <summary>
    /// Measured 0.1 m below the ocean base.
    /// </summary>
    private static float BaseWaterLevel => TideSystem.OceanBaseY - 0.1f; // we're hitting the foot position

    internal static float ComputeSwampVariant(Character c, float baseSpeed)
    {
        Vector3 pos = c.transform.position;

        // Biome is fully generated before game start, 
        // so no need to check for ZNet != null or anything like that
        
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
        // Only the swamp biome adds slowdown.
        if (biome != Heightmap.Biome.Swamp)
            return baseSpeed;

        float groundY = ZoneSystem.instance.GetGroundHeight(pos);
        // Uses the base level, not the current tide, so the slowdown does not change with the
        // tide.
        float waterDepth = (BaseWaterLevel) - groundY;
        
        if (waterDepth <= 0f)
            return baseSpeed;

        // Example: a collider height of 1.8 gives 0.6, so a depth of 0.3 gives a depth factor of
        // 0.5.
        float waterFactor = c.m_collider.height / 3.0f; // full effect at a third of the character's height
        float depthFactor = Mathf.Clamp01(waterDepth / waterFactor); // this gives us 0 if found at exactly the base height
        
        float variantSpeed = baseSpeed;
        
        
        // keep the extra slowdown to at most 5% so the water doesn't get over the top
        float slowdown = variantSpeed * variantSpeed * depthFactor; // this gives us the polynomial (eg. x^2) slowdown curve, instead of linear
        // Example: speed 4 with depth factor 0.5 gives 4 × 4 × 0.5 × 0.05 = 0.4, so the result is
        // 3.6.
        slowdown *= 0.05f;
        
        variantSpeed -= slowdown;
        
        if (Diagnostics.DebugSwampMovementEnabled)
        {
            Jotunn.Logger.LogInfo($"SWAMP: Biome={biome}, GroundY={groundY}, Depth={waterDepth}, DepthFactor={depthFactor}, BaseSpeed={baseSpeed}, ResultSpeed={variantSpeed}");
        }

        return variantSpeed;
    }
}

/*
 * Moves the ocean on a sine tide. UpdateTides turns the in-game day count into a phase, scales it
 * by TideAmplitude and lets the seasons hooks damp it. It then writes the resulting height into
 * the "WaterPlane" object and into every matching WaterVolume. ApplyConfigModifications copies
 * clamped config values into the amplitude, base level and period that UpdateTides reads. The last
 * offset and base level stay in statics for the vegetation code.
 */
using Jotunn.Extensions;
using Tides.Compatibility;
using Tides.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Tides.Systems;

internal class TideSystem
{
    /// <summary>
    /// The tide period in days: 12.42 hours, about 0.5175 days. ApplyConfigModifications divides it
    /// by the speed multiplier.
    /// </summary>
    internal static float TidePeriodDays = 12.42f / 24f;

    internal static float TideAmplitude = 1.4f; // ±meters
    internal static float OceanBaseY = 30f;

    /// <summary>
    /// Offset from the latest UpdateTides, after freeze damping. Lily placement clamps it per
    /// instance.
    /// </summary>
    internal static float _lastTideOffset = 0f;
    /// <summary>
    /// Holds the base level after freeze modifiers. VegetationSystem lifts the lilies by its
    /// distance from the vanilla sea level.
    /// </summary>
    internal static float _lastBaseWaterY = 30f;
    /// <summary>
    /// Cached transform of the object named "WaterPlane". It is looked up again on any call while
    /// it is null, which includes after that object is destroyed.
    /// </summary>
    private static Transform _waterPlane;
    
    /// <summary>
    /// Tide logs need this switch as well as Diagnostics.DebugTidesEnabled. The first per-volume
    /// log clears it, so each enabling yields one round of logs.
    /// </summary>
    internal static bool _debugTidesEnabled = false;

    internal static void UpdateTides()
    {
        if (ZNet.instance == null)
            return;

        // With zero amplitude nothing moves, not even for a changed base level, and the stored
        // offset and base level keep their old values.
        if (TideAmplitude == 0)
            return;
        
        if (_waterPlane == null)
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogWarning("Waterplane is null, trying to get and cache.");
            }
            CacheWaterPlane();
        }
        
        // The day number plus the fraction of the current day gives continuous world time in days.
        float day = EnvMan.instance.GetDay() + EnvMan.instance.GetDayFraction();
        float cycles = day / TidePeriodDays;
        
        // Example with defaults: day 3.25 / 0.5175 ≈ 6.28 cycles, and sin(2π·0.28) ≈ 0.98, so the
        // offset is about 1.375 m and the water sits near 31.375 m.
        float offset = Mathf.Sin(cycles * Mathf.PI * 2f) * TideAmplitude;

        float baseWaterY = OceanBaseY;
        
        // Damping runs before the values are stored, so the vegetation code sees the damped
        // numbers.
        ApplyCompatibilityModifiers(ref offset, ref baseWaterY);
        
        _lastTideOffset = offset;
        _lastBaseWaterY = baseWaterY;
        
        float waterY = baseWaterY + offset;

        if (_waterPlane != null)
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogWarning("Waterplane is not null, applying transform.");
            }
            Vector3 p = _waterPlane.position;
            p.y = waterY;
            _waterPlane.position = p;
        }
        else
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogWarning("Waterplane is null, skipping transform.");
            }
        }
        
        // Volumes are matched on their lowercased surface material name. Any volume with another
        // material keeps its height.
        foreach (WaterVolume water in WaterVolume.Instances)
        {
            if (water == null) continue;

            Material mat = water.m_waterSurface.material;
            if (mat == null) continue;

            if (mat.name.ToLowerInvariant() != "water (instance)") continue;

            // Scene collider
            Vector3 colliderPos = water.transform.position;
            colliderPos.y = waterY;
            water.transform.position = colliderPos;

            // Visual surface
            Vector3 visualPos = water.m_waterSurface.transform.position;
            // The surface transform is set as well as the volume, so the drawn water stays level
            // with the colliding water.
            visualPos.y = waterY;
            water.m_waterSurface.transform.position = visualPos;

            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogInfo(
                    $"offset={offset}m, worldDay={day}, " +
                    $"Day={EnvMan.instance.GetDay()} + Frac={EnvMan.instance.GetDayFraction()} = WorldDays={EnvMan.instance.GetDay() + EnvMan.instance.GetDayFraction()}, " +
                    $"finalY={waterY}m , physPos={water.transform.position.y}m, visualPos={water.m_waterSurface.transform.position.y}m");
                // Clearing the switch here limits the log to the first matching volume.
                _debugTidesEnabled = false;
            }
        }
    }

    internal static void ApplyConfigModifications()
    {
        // read and clamp config values
        float configAmplitude = TidesConfig.TideAmplitude.Value;
        float configWaterLevel = TidesConfig.BaseWaterLevel.Value;
        float configSpeedMult = TidesConfig.TideSpeedMultiplier.Value;

        // These are the config entries' own ranges, enforced again before the values reach the
        // tide math.
        float clampedAmplitude = Mathf.Clamp(configAmplitude, 0f, 3f);
        float clampedWaterLevel = Mathf.Clamp(configWaterLevel, 26f, 34f);
        float clampedSpeedMult = Mathf.Clamp(configSpeedMult, 0.1f, 5f);
        
        // apply optional diagnostic logging
        if (clampedAmplitude != TideAmplitude)
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogInfo($"Tide amplitude modified from {TideAmplitude}m to {clampedAmplitude}m");
            }
            TideAmplitude = clampedAmplitude;
        }

        if (clampedWaterLevel != OceanBaseY)
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogInfo($"Base water level modified from {OceanBaseY}m to {clampedWaterLevel}m");
            }
            OceanBaseY = clampedWaterLevel;
        }

        if (clampedSpeedMult != 1)
        {
            if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
            {
                Jotunn.Logger.LogInfo($"Tide speed multiplier modified to {clampedSpeedMult}x");
            }
        }
        // The period is recomputed on every call, even at 1x. For example, 2x gives 0.2588 days,
        // 0.1x gives 5.175 days, and 5x gives 0.1035 days, about 9.7 cycles a day.
        TidePeriodDays = 12.42f / 24f / clampedSpeedMult; // adjust tide period based on speed multiplicator
    }

    internal static void CacheWaterPlane()
    {
        // The result is null when no such object exists. UpdateTides still moves the water volumes
        // and retries the lookup on the next call.
        _waterPlane = GameObject.Find("WaterPlane")?.transform;
        if (Diagnostics.DebugTidesEnabled && _debugTidesEnabled)
        {
            if (_waterPlane == null)
            {
                Jotunn.Logger.LogWarning("Failed to find WaterPlane.");
            }
            Jotunn.Logger.LogWarning("WaterPlane found.");
        }
    }

    /// <summary>
    /// The stronger freeze source wins. A Seasons value of zero or below counts as no freeze, and a
    /// frozen state from Seasonality forces full freeze.
    /// </summary>
    internal static void ApplyCompatibilityModifiers(ref float tideOffset, ref float baseWaterY)
    {
        float freezeIntensity = 0f;
        
        freezeIntensity = Mathf.Max(freezeIntensity, SeasonsCompat.GetWaterFreezeStatus());
        if (SeasonalityCompat.IsEnabled && SeasonalityCompat.IsWaterFrozen)
        {
            freezeIntensity = 1.0f;
        }
        
        if (freezeIntensity <= 0f) return;
        
        // Example: freeze 0.5 with offset 1.0 and base 32 gives offset 0.5 and base 31. Full
        // freeze gives no tide and a base of exactly 30.
        tideOffset = tideOffset * (1f - freezeIntensity);
        baseWaterY = Mathf.Lerp(baseWaterY, 30f, freezeIntensity);
    }
}

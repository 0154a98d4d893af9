using Jotunn.Utils;
using Tides.Systems;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Tides.Core;

/// <summary>
/// Tracks whether a world is loaded. ZNet.Start opens the gate and ZNet.OnDestroy closes it. On the
/// first frame of a world it clears the debug flags; on every frame it moves the water and the
/// plants.
/// </summary>
internal class TidesManager
{
    private static bool isWorldInitialized = false;
    private static bool _worldReady = false;

    internal static void Update()
    {
        // Nothing runs until SetWorldReady(true), so tides and plants are never moved before
        // the world is ready.
        if (!_worldReady) return;
        if (ZNet.instance != null)
        {
            if (!isWorldInitialized)
            {
                isWorldInitialized = true;
                Diagnostics.MasterSwitchOff();
                PerformFullInitialization();
            }
        }
        else
        {
            // Cleared when ZNet is gone, so the next world initializes again.
            isWorldInitialized = false;
        }
        TideSystem.UpdateTides();
        // Runs after UpdateTides so plants follow this frame's offset.
        VegetationSystem.Update(TideSystem._lastTideOffset);
        if (Diagnostics.DebugTidesEnabled) Jotunn.Logger.LogInfo($"_lastTideOffset={TideSystem._lastTideOffset}");
    }

    private static void PerformFullInitialization()
    {
        TideSystem.UpdateTides();
    }

    internal static void SetWorldReady(bool ready = true)
    {
        _worldReady = ready;
        // Cleared when the world is left, so the next world initializes again.
        if (!ready) isWorldInitialized = false;
    }
}

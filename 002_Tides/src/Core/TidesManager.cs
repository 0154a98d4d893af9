using Jotunn.Utils;
using Tides.Systems;

namespace Tides.Core;

/// <summary>
/// Tracks whether a world is loaded. On the first frame with ZNet present, it clears the debug
/// flags and positions the water once.
/// </summary>
internal class TidesManager
{
    private static bool isWorldReady = false;
    internal static void Update()
    {
        if (ZNet.instance != null)
        {
            if (!isWorldReady)
            {
                isWorldReady = true;
                Diagnostics.MasterSwitchOff();
                PerformFullInitialization();
            }
        }
        else
        {
            // Cleared when ZNet is gone, so the next world initializes again.
            isWorldReady = false;
        }
    }

    private static void PerformFullInitialization()
    {
        TideSystem.UpdateTides();
    }

    internal static void SetWorldReady(bool ready = true)
    {
        isWorldReady = ready;
    }
}

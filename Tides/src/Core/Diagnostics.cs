/*
 * Three static switches gate verbose logging for tides, plants and swamp speed. MasterSwitchOff
 * clears all of them and runs on a world's first frame.
 */
using Tides.Commands;
using Tides.Systems;

namespace Tides.Core;

internal class Diagnostics
{
    internal static bool DebugTidesEnabled = false;
    internal static bool DebugVegetationEnabled = false;
    internal static bool DebugSwampMovementEnabled = false;
    
    public static void MasterSwitchOff()
    {
        DebugTidesEnabled = false;
        DebugVegetationEnabled = false;
        DebugSwampMovementEnabled = false;
    }
}

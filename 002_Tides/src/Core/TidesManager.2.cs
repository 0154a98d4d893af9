using Tides.Systems;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;


namespace Tides.Core
{
    internal class TidesManager
    {
        private static bool _worldReady = false;

        public static void SetWorldReady(bool ready)
        {
            _worldReady = ready;
        }

        public static void Update()
        {
            // Nothing runs until SetWorldReady(true), so tides and plants are never moved before
            // the world is ready.
            if (!_worldReady) return;
            TideSystem.UpdateTides();
            // Runs after UpdateTides so plants follow this frame's offset.
            VegetationSystem.Update(TideSystem._lastTideOffset);
            if (Diagnostics.DebugTidesEnabled) Jotunn.Logger.LogInfo($"_lastTideOffset={TideSystem._lastTideOffset}");
        }
    }
}

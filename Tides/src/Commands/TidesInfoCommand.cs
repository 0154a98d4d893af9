/*
 * Console command that prints the tide values held by TideSystem. When tide diagnostics are on, it
 * also writes the configured values and the world time to the log.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using System;
using Tides.Core;
using Tides.Systems;

namespace Tides.Commands
{
    public class TidesInfoCommand : ConsoleCommand
    {
        public override string Name => "tides";

        public override string Help => "Tides Info";

        public override void Run(string[] args)
        {
            // The offset is formatted to two decimals, so 0.5 prints as 0.50; the base level and
            // amplitude use default formatting.
            Console.instance.Print($"[Tides Info] current tides offset = {TideSystem._lastTideOffset:F2}m, base ocean level={TideSystem.OceanBaseY}m, max tide amplitude={TideSystem.TideAmplitude}m");
            // The extra detail goes to the log rather than the console, and only after 'tides_diag
            // tides' has set this flag.
            if (Diagnostics.DebugTidesEnabled)
            {
                Jotunn.Logger.LogWarning($"[Config Values] base ocean level={TidesConfig.BaseWaterLevel.Value}m, amp={TidesConfig.TideAmplitude.Value}m");
                // The time exists only in a loaded world, not at the main menu.
                if (EnvMan.instance != null)
                    Jotunn.Logger.LogWarning($"[Time] current day={EnvMan.instance.GetCurrentDay()}, m_totalSeconds={EnvMan.instance.m_totalSeconds}, m_dayLengthSec={EnvMan.instance.m_dayLengthSec}, m_smoothDayFraction={EnvMan.instance.m_smoothDayFraction}");


            } 
        }

        public override List<string> CommandOptionList()
        {
            // The command takes no arguments, so completion offers nothing.
            return new List<string>();
        }
    }
}

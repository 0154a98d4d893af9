/*
 * Console command that switches diagnostic logging on for one system, chosen by the first
 * argument, or switches all of it off through the master switch. Each call changes at most one
 * flag group.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using System;
using Tides.Core;
using Tides.Systems;

namespace Tides.Commands
{
    public class TidesDiagCommand : ConsoleCommand
    {
        public override string Name => "tides_diag";

        public override string Help => "Diag chosen systems tides/swampmovement/vegetation";

        public override void Run(string[] args)
        {
            // Without an argument only the usage line is printed and no flag changes.
            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Usage: tides_diag off|tides|swampmovement|vegetation");
                return;
            }

            // Only the first argument is read, and lower-casing lets 'Tides' and 'TIDES' reach the
            // same branch. An argument that matches no branch falls through with nothing printed
            // and nothing changed.
            string arg = args[0].ToLowerInvariant();

            if (arg == "off" || arg=="false" ||arg=="0"){
                Diagnostics.MasterSwitchOff();
                Console.instance.Print("Logging disabled. All diagnostics OFF.");
            }else if (arg == "tides" || arg=="t"){
                // Enabling one system here never clears the others, so several can log at once
                // until 'off' is given.
                Diagnostics.DebugTidesEnabled = true;
                // The next tide update logs its details once.
                TideSystem._debugTidesEnabled = true;
                Console.instance.Print("Logging enabled. Tides diagnostics ON.");
            }else if (arg == "swampmovement" || arg=="swamp"||arg=="s"){
                Diagnostics.DebugSwampMovementEnabled = true;
                Console.instance.Print("Logging enabled. Swamp movement diagnostics ON.");
            }else if (arg == "vegetation" || arg =="vege" || arg=="v"){
                Diagnostics.DebugVegetationEnabled = true;
                Console.instance.Print("Logging enabled. Vegetation diagnostics ON.");
            }
        }

        /// <summary>
        /// Only the long names are offered for completion; the short aliases that Run accepts are
        /// not listed.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string>{
                "off", "tides", "vegetation", "swampmovement"
            };
        }
    }
}

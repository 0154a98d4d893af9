using System.Collections.Generic;
using Jotunn.Entities;
using Tides.Systems;

namespace Tides.Commands
{
    public class TidesDebugCattailCommand : ConsoleCommand
    {
        public override string Name => "tides_debug_cattail";

        public override string Help => "Test Move Vegetation";

        public override void Run(string[] args)
        {
            Console.instance.Print("tides_debug_cattail command response.");
            // Passes the name "vass" to TestMoveVegetation; command arguments are ignored.
            VegetationSystem.TestMoveVegetation("vass");
        }

        public override List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}

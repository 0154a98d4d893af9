using System.Collections.Generic;
using Jotunn.Entities;
using Tides.Systems;

namespace Tides.Commands
{
    public class TidesDebugLilyCommand : ConsoleCommand
    {
        public override string Name => "tides_debug_lily";

        public override string Help => "tides debug lily";

        public override void Run(string[] args)
        {
            Console.instance.Print("tides_debug_lily command response.");
            // Passes the name "clutter_waterlilies" to TestMoveVegetation; command arguments are
            // ignored.
            VegetationSystem.TestMoveVegetation("clutter_waterlilies");
        }

        public override List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}

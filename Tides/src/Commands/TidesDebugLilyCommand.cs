/*
 * Console command, usable anywhere but the main menu, that takes no arguments and raises each
 * active instance of every "clutter_waterlilies" renderer by 2 m. VegetationSystem.Update rewrites
 * registered lily batches from their stored matrices every frame, so on those instances the shift
 * lasts only until the next update.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Tides.Core;
using Tides.Systems;
using UnityEngine;

namespace Tides.Commands;

public class TidesDebugLilyCommand : ConsoleCommand
{
    public override string Name => "tides_debug_lily";
    public override string Help => "Test Move Vegetation: raises every water lily instance by 2 m";

    public override ValidObjects Valid => ValidObjects.NotMainMenu;

    public override void Run(string[] args)
    {
        Console.instance.Print("tides_debug_lily command response.");
        VegetationSystem.TestMoveVegetation("clutter_waterlilies");
    }

    public override List<string> CommandOptionList()
    {
        return new List<string>();
    }
}

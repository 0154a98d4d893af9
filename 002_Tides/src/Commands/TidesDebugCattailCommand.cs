using Jotunn.Entities;
using Tides.Core;
using Tides.Systems;
using UnityEngine;

namespace Tides.Commands;

public class TidesDebugCattailCommand : ConsoleCommand
{
    public override string Name => "tides_debug_cattail";
    public override string Help => "Moves cattails up or down by their minOffset and maxOffset and back";

    /// <summary>
    /// Runs only in a loaded world. It calls the +2 m debug move on renderers using the cattail
    /// material.
    /// </summary>
    public override ValidObjects Valid => ValidObjects.NotMainMenu;

    public override void Run(string[] args)
    {
        // Must match the exact material name that TryRegister tracks for cattails.
        VegetationSystem.TestMoveVegetation("vass");
    }
}

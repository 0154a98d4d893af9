/*
 * BepInEx entry point. It needs Jotunn, optionally works with two seasons plugins, and requires
 * every client to run it at a matching minor version. Awake registers four console commands and
 * probes the optional plugins. It then sets up localization, config and the initial tide values,
 * and finally applies every Harmony patch in the assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Tides.Commands;
using Tides.Compatibility;
using Tides.Core;

namespace Tides
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods.Seasonality", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Tides : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bridanor.Tides";
        public const string PluginName = "Tides";
        public const string PluginVersion = "1.3.1";
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        private void Awake()
        {
            Jotunn.Logger.LogInfo("Tides has landed");
            CommandManager.Instance.AddConsoleCommand(new TidesInfoCommand());
            CommandManager.Instance.AddConsoleCommand(new TidesDiagCommand());
            CommandManager.Instance.AddConsoleCommand(new TidesDebugLilyCommand());
            CommandManager.Instance.AddConsoleCommand(new TidesDebugCattailCommand());
            SeasonsCompat.CheckForCompatibility();
            SeasonalityCompat.CheckForCompatibility();
            // Order matters here. The localized words must exist before the entries are bound,
            // because their descriptions are localized during binding. ApplyConfigModifications
            // pushes the saved values into TideSystem before any change event can. The callbacks
            // come last, because they dereference the bound entries.
            TidesConfig.SetupLocalizations();
            TidesConfig.CreateConfigValues(Config);
            Systems.TideSystem.ApplyConfigModifications();
            TidesConfig.RegisterChangeCallbacks();
            Harmony harmony = new Harmony(PluginGUID);
            harmony.PatchAll();
            SeasonalityCompat.Initialize(harmony);
        }
    }
}

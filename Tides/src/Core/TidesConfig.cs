/*
 * Defines the admin-only tide settings (amplitude, base ocean level and speed multiplier) and a
 * preset selector drawn as buttons, and keeps them in step with TideSystem. CreateConfigValues
 * binds the entries with descriptions localized from the words that SetupLocalizations adds, so
 * SetupLocalizations must run first. RegisterChangeCallbacks then hooks each value, so any change
 * calls TideSystem.ApplyConfigModifications and relabels the preset "Custom". Preset buttons write
 * a preset name and three values, and raise _isApplyingPreset around the value writes so those
 * callbacks leave the name alone.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Utils;
using Tides.Systems;
using UnityEngine;

namespace Tides.Core;

internal class TidesConfig
{
    internal static ConfigEntry<float> TideAmplitude;
    internal static ConfigEntry<float> BaseWaterLevel;
    internal static ConfigEntry<float> TideSpeedMultiplier;
    internal static ConfigEntry<string> TidePresetButtons;

    /// <summary>
    /// True only while a preset writes its values, so the per-value handlers skip MarkPresetCustom.
    /// It has to drop back to false afterwards, or later manual edits would keep the old preset
    /// name.
    /// </summary>
    private static bool _isApplyingPreset = false;
    
    internal static void CreateConfigValues(ConfigFile config)
    {
        // The stored string is the selected preset name: "Default", "Realistic", "Visuals" or
        // "Custom". The custom drawer shows buttons instead of a text field, and Order 10 keeps
        // the entry above the three values.
        TidePresetButtons = config.Bind("General", "Presets", "Default", 
            new ConfigDescription(
                Localization.instance.Localize("$tides_config_preset_desc"),
                null,
                new object[] { GetAttrWithOrder(10, DrawPresetButtonsDrawer) }
            ));
            
        // Configuration Manager lists higher Order first, so amplitude (8), base level (6) and
        // speed (4) follow the presets. ApplyConfigModifications clamps to these same ranges
        // again.
        TideAmplitude = config.Bind("General", "Tide Amplitude", 1.4f,
            new ConfigDescription(
                Localization.instance.Localize("$tides_amplitude_desc"),
                new AcceptableValueRange<float>(0f, 3f),
                GetAttrWithOrder(8)
            ));

        BaseWaterLevel = config.Bind("General", "Base Ocean Level", 30f,
            new ConfigDescription(
                Localization.instance.Localize("$tides_waterlevel_desc"),
                new AcceptableValueRange<float>(26f, 34f),
                GetAttrWithOrder(6)
            ));

        TideSpeedMultiplier = config.Bind("General", "Tide Speed Multiplier", 1f,
            new ConfigDescription(
                Localization.instance.Localize("$tides_speed_desc"),
                new AcceptableValueRange<float>(0.1f, 5f),
                GetAttrWithOrder(4)
            ));
    }

    /// <summary>
    /// Must run after CreateConfigValues, because it dereferences the entries. For example, setting
    /// amplitude to 2 makes TideSystem.TideAmplitude 2 at once, and the preset then reads "Custom".
    /// </summary>
    internal static void RegisterChangeCallbacks()
    {
        TideAmplitude.SettingChanged += (_, _) =>
        {
            TideSystem.ApplyConfigModifications();
            MarkPresetCustom();
        };
        BaseWaterLevel.SettingChanged += (_, _) =>
        {
            TideSystem.ApplyConfigModifications();
            MarkPresetCustom();
        };
        TideSpeedMultiplier.SettingChanged += (_, _) =>
        {
            TideSystem.ApplyConfigModifications();
            MarkPresetCustom();
        };
        TidePresetButtons.SettingChanged += (_, _) =>
        {
            // Only "Default" applies values here. Other names change nothing by themselves,
            // because their values come from the drawer buttons. The flag stops these three writes
            // from relabelling the preset "Custom".
            if (TidePresetButtons.Value == "Default")
            {
                _isApplyingPreset = true;
                TideAmplitude.Value = 1.4f;
                BaseWaterLevel.Value = 30f;
                TideSpeedMultiplier.Value = 1f;
                _isApplyingPreset = false;
            }
        };
    }

    /// <summary>
    /// Writing "Custom" raises the preset's own SettingChanged, which does nothing because that
    /// handler acts only on "Default".
    /// </summary>
    private static void MarkPresetCustom()
    {
        if (_isApplyingPreset) return;
        TidePresetButtons.Value = "Custom";
    }

    internal static void SetupLocalizations()
    {
        // The language is read once, when this runs. Both branches add the same keys, which the
        // $-prefixed tokens in CreateConfigValues and the drawer look up.
        if (Localization.instance.GetSelectedLanguage() == "Czech")
        {
            Localization.instance.AddWord("tides_preset_default", "Výchozí");
            Localization.instance.AddWord("tides_preset_default_desc", "Doporučená nastavení. Vyvážená primárně pro hratelnost.");
            Localization.instance.AddWord("tides_preset_realistic", "Realistické");
            Localization.instance.AddWord("tides_preset_realistic_desc", "Nejrealističtější nastavení, bez záplav, omezuje některé zajímavé herní prvky.");
            Localization.instance.AddWord("tides_preset_visuals", "Vizuály");
            Localization.instance.AddWord("tides_preset_visuals_desc", "Upřednostňuje dramatické vizuální efekty (výrazně ovlivňuje hratelnost pro bažiny, řeky a přístavy).");
            Localization.instance.AddWord("tides_config_preset_desc", "Kliknutím na předvolbu rychle nastavíte hodnoty přílivu.");
            Localization.instance.AddWord("tides_amplitude_desc", "Maximální Rozsah přílivu v metrech.\n1.4 = doporučená amplituda.\nUrčuje maximální výšku přílivu a minimální výšku odlivu od základní hladiny oceánu.\nPři hodnotě 0 nejsou žádné přílivy.");
            Localization.instance.AddWord("tides_waterlevel_desc", "Základní hladina oceánu v metrech.\n30.0 = normální hladina.\nVyšší hodnoty zvedají celkovou hladinu oceánu.");
            Localization.instance.AddWord("tides_speed_desc", "Násobí rychlost cyklu přílivu.\n1.0 = normální rychlost.\nVyšší hodnoty způsobují rychlejší změny přílivu.\nPři rychlosti 0.1x se příliv opakuje cca jednou za 5 dní.\nPři rychlosti 5x nastává příliv cca 10x za den.");
        }
        else
        {
            Localization.instance.AddWord("tides_preset_default", "Default");
            Localization.instance.AddWord("tides_preset_default_desc", "Recommended settings. Balanced primarily for gameplay.");
            Localization.instance.AddWord("tides_preset_realistic", "Realistic");
            Localization.instance.AddWord("tides_preset_realistic_desc", "The most realistic settings, without floods, limiting some interesting gameplay aspects.");
            Localization.instance.AddWord("tides_preset_visuals", "Visuals");
            Localization.instance.AddWord("tides_preset_visuals_desc", "Prioritizing dramatic visual effects (heavily affects gameplay in swamps, rivers and docks).");
            Localization.instance.AddWord("tides_config_preset_desc", "Click a preset button to quickly configure tide settings.");
            Localization.instance.AddWord("tides_amplitude_desc", "Maximum tide amplitude in meters.\n1.4 = recommended amplitude.\nDecides maximum height of high tide and minimal height of low tide from the base ocean level.\nAt value 0 there are no tides.");
            Localization.instance.AddWord("tides_waterlevel_desc", "Base ocean level in meters.\n30.0 = normal level.\nHigher values raise the whole ocean level.");
            Localization.instance.AddWord("tides_speed_desc", "Multiplies the speed of the tide cycle.\n1.0 = normal speed.\nHigher values make tides change faster.\nAt 0.1x speed high tide repeats cca once every 5 days.\nAt 5x speed high tide happens cca 10x per day.");
        }
    }

    /// <summary>
    /// Every entry built here is admin-only. A null drawer leaves Configuration Manager's standard
    /// editor for that entry.
    /// </summary>
    private static ConfigurationManagerAttributes GetAttrWithOrder(int order, Action<ConfigEntryBase> drawer = null)
    {
        return new ConfigurationManagerAttributes
        {
            IsAdminOnly = true,
            Order = order,
            CustomDrawer = drawer
        };
    }

    /// <summary>
    /// Configuration Manager calls this while it draws the settings window. GUILayout.Button
    /// returns true only on the frame of the click, and the second GUIContent string becomes the
    /// tooltip.
    /// </summary>
    private static void DrawPresetButtonsDrawer(ConfigEntryBase entry)
    {
        GUILayout.BeginHorizontal();
        
        if (GUILayout.Button(new GUIContent(
            Localization.instance.Localize("$tides_preset_default"),
            Localization.instance.Localize("$tides_preset_default_desc")
        ), GUILayout.Height(25)))
        {
            // No flag is set here. Changing the preset to "Default" fires its handler, which
            // writes these same values under the flag, so the writes below normally find nothing
            // left to change.
            TidePresetButtons.Value = "Default";
            TideAmplitude.Value = 1.4f;
            BaseWaterLevel.Value = 30f;
            TideSpeedMultiplier.Value = 1f;
        }
        
        if (GUILayout.Button(new GUIContent(
            Localization.instance.Localize("$tides_preset_realistic"),
            Localization.instance.Localize("$tides_preset_realistic_desc")
        ), GUILayout.Height(25)))
        {
            // The name is written before the flag goes up. Each value write still calls
            // ApplyConfigModifications. At speed 1, the water swings between 28.55 m and 30.05 m.
            TidePresetButtons.Value = "Realistic";
            _isApplyingPreset = true;
            TideAmplitude.Value = 0.75f;
            BaseWaterLevel.Value = 29.3f;
            TideSpeedMultiplier.Value = 1f;
            _isApplyingPreset = false;
        }
        
        if (GUILayout.Button(new GUIContent(
            Localization.instance.Localize("$tides_preset_visuals"),
            Localization.instance.Localize("$tides_preset_visuals_desc")
        ), GUILayout.Height(25)))
        {
            // Same pattern as Realistic: amplitude 2.1 around a base of 28.1 swings the water
            // between 26.0 m and 30.2 m.
            TidePresetButtons.Value = "Visuals";
            _isApplyingPreset = true;
            TideAmplitude.Value = 2.1f;
            BaseWaterLevel.Value = 28.1f;
            TideSpeedMultiplier.Value = 1f;
            _isApplyingPreset = false;
        }
        
        GUILayout.EndHorizontal();
    }
}

/*
 * Detects the Seasonality plugin and, if it is loaded, attaches prefixes by reflection to its
 * water and LOD freeze, thaw and initial-value methods. The freeze prefixes move the water volume,
 * its surface and the LOD objects to fixed heights and raise IsWaterFrozen, and the thaw prefixes
 * clear it. The SetInitialValues hook moves an LOD created in winter at once, unless freezing is
 * set to Off. Initialize must run with a Harmony instance for any of this to take effect. If the
 * plugin is absent, nothing is patched and IsWaterFrozen stays false.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Tides.Compatibility
{
    public static class SeasonalityCompat
    {
        public const string GUID = "RustyMods.Seasonality";
        /// <summary>
        /// True only after CheckForCompatibility found the GUID among the loaded BepInEx plugins.
        /// </summary>
        public static bool IsEnabled { get; private set; }
        
        /// <summary>
        /// A single flag shared by both freeze paths: any freeze sets it and any thaw clears it, so
        /// a water thaw clears it even while an LOD is still frozen.
        /// </summary>
        public static bool IsWaterFrozen { get; private set; }

        public static void CheckForCompatibility()
        {
            IsEnabled = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out _);
        }

        public static void Initialize(Harmony harmony)
        {
            CheckForCompatibility();

            if (!IsEnabled) return;

            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out PluginInfo pluginInfo))
                {
                    // The plugin instance's runtime type leads to the Seasonality assembly, so its
                    // types can be looked up by full name without a compile-time reference.
                    Assembly seasonalityAssembly = pluginInfo.Instance.GetType().Assembly;

                    // Targeted specific classes using their actual namespace structure
                    Type frozenZonesType = seasonalityAssembly.GetType("Seasonality.FrozenZones");
                    // GetType returns null for a name it cannot find, and PatchMethod then skips
                    // every patch for that type.
                    Type frozenWaterLODType = seasonalityAssembly.GetType("Seasonality.FrozenWaterLOD");

                    // Patch fields and public methods dynamically using Harmony
                    PatchMethod(harmony, frozenZonesType, "FreezeWater", "Prefix_FreezeWater");
                    PatchMethod(harmony, frozenZonesType, "ThawWater", "Prefix_ThawWater");
                    
                    PatchMethod(harmony, frozenWaterLODType, "Freeze", "Prefix_LOD_Freeze");
                    PatchMethod(harmony, frozenWaterLODType, "Thaw", "Prefix_LOD_Thaw");
                    PatchMethod(harmony, frozenWaterLODType, "SetInitialValues", "Prefix_LOD_SetInitial");

                    Jotunn.Logger.LogInfo("[Tides] Successfully bound Seasonality compatibility hooks.");
                }
            }
            catch (Exception ex)
            {
                // An exception during lookup or patching is logged and swallowed, so Tides keeps
                // loading; patches applied before the failure stay in place.
                Debug.LogWarning($"[Tides] Failed to initialize Seasonality compatibility patches: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds an instance method by name on the target and a private static method of this class
        /// by name, and attaches the latter as a Harmony prefix. If either is not found, the call
        /// does nothing, so the prefix names passed in must match the private static methods below
        /// exactly.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type targetType, string methodName, string patchMethodName)
        {
            if (targetType == null) return;

            // If the target has several overloads of this name, GetMethod throws, and Initialize's
            // catch handles it.
            var original = targetType.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var prefix = typeof(SeasonalityCompat).GetMethod(patchMethodName, BindingFlags.NonPublic | BindingFlags.Static);

            if (original != null && prefix != null)
            {
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
            }
        }

        // --- WATER REPLACEMENT PATCHES ---

        // Active intervention: Flatten the dynamic wave simulation writing path during freeze
        private static void ForceWaterFlatToBaseline(object frozenZonesInstance)
        {
            // The flag is raised before the field lookup, so it is set even when the water cannot
            // be moved.
            IsWaterFrozen = true; // Set the zone freeze flag

            try
            {
                var waterVolumeField = frozenZonesInstance.GetType().GetField("m_waterVolume", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (waterVolumeField != null)
                {
                    WaterVolume waterVolume = waterVolumeField.GetValue(frozenZonesInstance) as WaterVolume;
                    if (waterVolume != null && waterVolume != null)
                    {
                        Vector3 flatPos = waterVolume.transform.position;
                        // Only Y is changed, to 30; X and Z keep their current values.
                        flatPos.y = 30f;
                        waterVolume.transform.position = flatPos;

                        if (waterVolume.m_waterSurface != null)
                        {
                            Vector3 surfacePos = waterVolume.m_waterSurface.transform.position;
                            surfacePos.y = 30f;
                            waterVolume.m_waterSurface.transform.position = surfacePos;
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Tides] Failed to flatten water for Seasonality: {ex.Message}"); }
        }

        // Active intervention: Flatten the distant terrain LOD layers
        private static void ForceLODToBaseline(object lodInstance)
        {
            IsWaterFrozen = true; // Set the vista freeze flag

            try
            {
                var originalPosField = lodInstance.GetType().GetField("m_originalPos", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (originalPosField != null)
                {
                    // The unboxing cast throws if the field is not a Vector3; the catch then logs
                    // the failure, and the transform step is skipped.
                    Vector3 lockedPos = (Vector3)originalPosField.GetValue(lodInstance);
                    lockedPos.y = 30f;
                    originalPosField.SetValue(lodInstance, lockedPos);
                }

                if (lodInstance is MonoBehaviour lodBehaviour && lodBehaviour != null)
                {
                    Vector3 pos = lodBehaviour.transform.position;
                    // The live transform goes to 29.8, which is 0.2 below the 30 written to
                    // m_originalPos.
                    pos.y = 29.8f;
                    lodBehaviour.transform.position = pos;
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Tides] Failed to baseline Seasonality LOD: {ex.Message}"); }
        }

        // --- SEASONALITY FREEZE HOOKS ---

        private static void Prefix_FreezeWater(object __instance)
        {
            // The prefix returns void, so Seasonality's own FreezeWater still runs after it.
            ForceWaterFlatToBaseline(__instance);
        }

        private static void Prefix_ThawWater()
        {
            IsWaterFrozen = false; // Clear freeze flag when water is thawed
        }

        private static void Prefix_LOD_Freeze(object __instance)
        {
            ForceLODToBaseline(__instance);
        }

        private static void Prefix_LOD_Thaw()
        {
            IsWaterFrozen = false; // Clear freeze flag when LOD is thawed
        }

        private static void Prefix_LOD_SetInitial(object __instance)
        {
            // Seasonality's season settings are read again on each call rather than cached.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out PluginInfo pluginInfo)) return;

            try
            {
                Type configsType = pluginInfo.Instance.GetType().Assembly.GetType("Seasonality.Configs");
                if (configsType != null)
                {
                    // A field that is missing yields null through ?., and the checks below then
                    // fail.
                    object currentSeasonEnum = configsType.GetField("m_season", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                    object freezeSettingEnum = configsType.GetField("m_waterFreezes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);

                    // Using simple and safe .ToString() comparison check on enum values
                    if (currentSeasonEnum?.ToString() == "Winter")
                    {
                        // A null freeze setting is not "Off", so the LOD is moved unless the
                        // setting is explicitly Off.
                        if (freezeSettingEnum?.ToString() != "Off")
                        {
                            // In winter with freezing enabled, freeze immediately
                            ForceLODToBaseline(__instance);
                        }
                    }
                }
            }
            catch { }
        }
    }
}

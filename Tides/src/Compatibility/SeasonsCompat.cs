/*
 * Reads how frozen the water surface is from the Seasons plugin by reflection, without a
 * compile-time reference. CheckForCompatibility detects the plugin and caches its types once. On
 * its first call, GetWaterFreezeStatus resolves the method and state field again by
 * assembly-qualified name. On every call it reads the current state object, invokes the freeze
 * method on it and clamps the result to 0..1. Any failure gives 0.
 */
using BepInEx;
using UnityEngine;
using System;
using System.Reflection;

namespace Tides.Compatibility
{
    public static class SeasonsCompat
    {
        public const string GUID = "shudnal.Seasons"; 

        private static Type s_mainSeasonsType;
        private static Type s_seasonStateType;
        private static FieldInfo s_stateField;
        private static PropertyInfo s_stateProp;
        private static MethodInfo s_getFreezeStatusMethod;
        
        private static object s_seasonStateInstance;
        /// <summary>
        /// Guards CacheTypes so its reflection lookups run only once, even if CheckForCompatibility
        /// is called again.
        /// </summary>
        private static bool s_isInitialized = false;
        private static bool s_lazyResolved = false;

        public static bool IsEnabled { get; private set; }

        public static void CheckForCompatibility()
        {
            IsEnabled = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GUID, out PluginInfo pluginInfo);
            if (IsEnabled)
            {
                CacheTypes(pluginInfo);
            }
        }

        private static void CacheTypes(PluginInfo info)
        {
            if (s_isInitialized) return;
            s_isInitialized = true;

            try
            {
                Assembly shudnalAssembly = info.Instance.GetType().Assembly;

                s_mainSeasonsType = shudnalAssembly.GetType("Seasons.Seasons");
                if (s_mainSeasonsType != null)
                {
                    // The name is looked up both as a field and as a property; whichever member
                    // kind does not exist stays null.
                    s_stateField = s_mainSeasonsType.GetField("seasonState", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    s_stateProp = s_mainSeasonsType.GetProperty("seasonState", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                }

                // If the first type name is not found, an all-lowercase spelling is tried.
                s_seasonStateType = shudnalAssembly.GetType("Seasons.SeasonState") ?? shudnalAssembly.GetType("Seasons.seasonstate");
                if (s_seasonStateType != null)
                {
                    s_getFreezeStatusMethod = s_seasonStateType.GetMethod("GetWaterSurfaceFreezeStatus", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
            }
            catch (Exception ex)
            {
                // s_isInitialized is already true at this point, so a failed lookup is not
                // retried.
                Debug.LogWarning($"[Tides] Failed to cache shudnal.Seasons reflection types: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches the current freeze status (0.0 = no freeze, 1.0 = fully frozen).
        /// </summary>
        public static float GetWaterFreezeStatus()
        {
            float status = 0.0f;
            try
            {
                // Late-binding recovery of the Seasons types
                if (!s_lazyResolved)
                {
                    // Set before the lookups, so the late resolution runs once even if it finds
                    // nothing.
                    s_lazyResolved = true;
                    
                    // Type.GetType returns null rather than throwing when the assembly or type is
                    // not found, and the values cached by CacheTypes are then kept.
                    Type safeStateType = Type.GetType("Seasons.SeasonState, Seasons");
                    if (safeStateType != null) {
                        s_getFreezeStatusMethod = safeStateType.GetMethod("GetWaterSurfaceFreezeStatus", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    }

                    Type safeSeasonsType = Type.GetType("Seasons.Seasons, Seasons");
                    if (safeSeasonsType != null) {
                        s_stateField = safeSeasonsType.GetField("seasonState", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    }
                }

                // Retrieve the latest seasonState instance directly from the static Seasons class
                if (s_getFreezeStatusMethod != null && s_stateField != null)
                {
                    // The state object is read on every call, so a replaced seasonState instance
                    // is picked up.
                    object liveState = s_stateField.GetValue(null);
                    if (liveState != null)
                    {
                        // The unboxing cast throws if the method returns another type, and the
                        // catch then gives 0. Clamping turns 1.3 into 1 and -0.2 into 0.
                        status = Mathf.Clamp01((float)s_getFreezeStatusMethod.Invoke(liveState, null));
                    }
                }
            }
            catch (Exception)
            {
                // Any reflection or invocation error is reported as no freeze.
                status = 0.0f;
            }

            return status;
        }
    }
}

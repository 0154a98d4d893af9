// Replacement for Jotunn's plugin and logger: hooks the game's moments (main menu, ZNetScene and
// ObjectDB awake) with Harmony and raises the managers' events there.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.0";

        internal static Main Instance;

        /// <summary>
        /// This Awake only sets Instance and applies this assembly's Harmony patches, whereas the
        /// real Jotunn plugin also starts up its managers here.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }

        // Each handler runs on its own, so one that throws does not stop the others.
        internal static void InvokeSafe(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Exception thrown at event " + name + " in " + handler.Method.DeclaringType + "." + handler.Method.Name + ":\n" + e); }
            }
        }
    }

    [HarmonyPatch]
    internal static class GamePatches
    {
        private static bool s_vanillaPrefabsAvailable;

        [HarmonyPatch(typeof(FejdStartup), "Awake"), HarmonyPostfix]
        private static void MainMenu()
        {
            if (s_vanillaPrefabsAvailable) return;
            s_vanillaPrefabsAvailable = true;
            Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void ZNetSceneAwake(ZNetScene __instance) => Managers.PrefabManager.Instance.RegisterAll(__instance);

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void ObjectDBAwake(ObjectDB __instance) => Managers.PieceManager.Instance.RegisterAll(__instance);
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogDebug(object data) => s_log.LogDebug(data);
        public static void LogInfo(object data) => s_log.LogInfo(data);
        public static void LogMessage(object data) => s_log.LogMessage(data);
        public static void LogWarning(object data) => s_log.LogWarning(data);
        public static void LogError(object data) => s_log.LogError(data);
        public static void LogFatal(object data) => s_log.LogFatal(data);
    }
}

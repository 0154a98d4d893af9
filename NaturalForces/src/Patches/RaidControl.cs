/*
 * Reads the base game's random event system to tell whether a raid is running and what it is
 * called, and lets the server end a running raid.
 */
using HarmonyLib;
using NaturalForces.Hazards;

namespace NaturalForces.Patches
{
    internal static class RaidControl
    {
        public static bool RaidRunning =>
            RandEventSystem.instance != null &&
            RandEventSystem.instance.GetCurrentRandomEvent() != null;

        public static string CurrentRaidName => RandEventSystem.instance?.GetCurrentRandomEvent()?.m_name ?? "";

        public static void EndRunningRaid()
        {
            // Does nothing on clients or when no raid runs; on the server, the raid is logged and
            // then reset.
            if (!RaidRunning || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Plugin.Log.LogInfo($"Laufender Raid '{CurrentRaidName}' wird für die Naturgewalt beendet.");
            RandEventSystem.instance.ResetRandomEvent();
        }
    }
}

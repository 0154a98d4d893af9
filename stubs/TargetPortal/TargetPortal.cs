// Stand-in for the TargetPortal plugin (org.bepinex.plugins.targetportal): walking into a portal
// opens the large map with a pin on every portal (Map.activePins) and sets Map.Teleporting; a
// click on a pin teleports to that portal and closes the map. Its config (non-public portals, synced
// with ServerSync), and the Groups and Guilds APIs it carries: those plugins are not here, so their
// APIs answer from the state a test gives them (none: not loaded).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace TargetPortal
{
    [BepInPlugin(ModGUID, "TargetPortal", "1.1.0")]
    public class TargetPortal : BaseUnityPlugin
    {
        public const string ModGUID = "org.bepinex.plugins.targetportal";
        public enum Toggle { On = 1, Off = 0 }

        public static readonly ConfigSync configSync = new ConfigSync(ModGUID) { DisplayName = "TargetPortal", CurrentVersion = "1.1.0", MinimumRequiredVersion = "1.1.0" };
        public static ConfigEntry<Toggle> allowNonPublicPortals;

        private void Awake()
        {
            allowNonPublicPortals = configSync.AddConfigEntry(Config.Bind("1 - General", "Allow non-public portals", Toggle.On, "If on, players can make their portals private, group, admin or guild only."));
            new Harmony(ModGUID).CreateClassProcessor(typeof(Map)).Patch();
        }
    }

    [HarmonyPatch]
    public static class Map
    {
        public static bool Teleporting;
        public static readonly Dictionary<Minimap.PinData, ZDO> activePins = new Dictionary<Minimap.PinData, ZDO>();

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyPrefix]
        private static bool OpenMap(Player player)
        {
            if (player != Player.m_localPlayer) return true;
            Close();
            foreach (var zdo in ZDOMan.instance.GetPortals().Values.SelectMany(l => l))
                activePins[Minimap.instance.AddPin(zdo.GetPosition(), zdo.GetString(ZDOVars.s_tag))] = zdo;
            Teleporting = true;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            return false;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick)), HarmonyPrefix]
        private static bool Click(Minimap __instance)
        {
            if (!Teleporting) return true;
            var at = __instance.ScreenToWorldPoint(Input.mousePosition);
            float reach = __instance.m_removeRadius * __instance.m_largeZoom * 2f;
            var pin = activePins.Keys.Where(p => Utils.DistanceXZ(p.m_pos, at) < reach).OrderBy(p => Utils.DistanceXZ(p.m_pos, at)).FirstOrDefault();
            if (pin == null) return false;
            var target = activePins[pin];
            var rot = target.GetRotation();
            Player.m_localPlayer.TeleportTo(target.GetPosition() + rot * Vector3.forward + Vector3.up, rot, true);
            __instance.SetMapMode(Minimap.MapMode.Small);
            return false;
        }

        // Closing the map ends the choice.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update)), HarmonyPostfix]
        private static void MapClosed(Minimap __instance)
        {
            if (Teleporting && __instance.m_mode != Minimap.MapMode.Large) Close();
        }

        private static void Close()
        {
            foreach (var pin in activePins.Keys) Minimap.instance.RemovePin(pin);
            activePins.Clear();
            Teleporting = false;
        }
    }
}

namespace Groups
{
    public struct PlayerReference
    {
        public string id;
        public string name;
        public static PlayerReference fromPlayerInfo(ZNet.PlayerInfo playerInfo) => new PlayerReference { id = playerInfo.m_userInfo.m_id, name = playerInfo.m_name };
    }

    public static class API
    {
        // The local player's group, while the Groups plugin is loaded.
        public static List<PlayerReference> s_group;
        public static bool IsLoaded() => s_group != null;
        public static List<PlayerReference> GroupPlayers() => s_group ?? new List<PlayerReference>();
    }
}

namespace Guilds
{
    public struct PlayerReference
    {
        public string id;
        public string name;
    }

    public class Guild
    {
        public Dictionary<PlayerReference, string> Members = new Dictionary<PlayerReference, string>();
    }

    public static class API
    {
        public static bool s_loaded;
        // The local player's guild.
        public static Guild s_ownGuild;
        public static bool IsLoaded() => s_loaded;
        public static Guild GetOwnGuild() => s_ownGuild;
    }
}
